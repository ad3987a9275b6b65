using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.ElsterModuleWrapper;
using ModuleWrapper = Lannetra.Components.ElsterModuleWrapper.Main;
using Lannetra.Components.ElsterUtilities;

namespace Elster.Example
{
    /// <summary>
    /// The host's part for the module wrapper Main: each command reads the `application` XML (a
    /// parent of &lt;ElsterApplication&gt;), send cases and other arguments from files or the command
    /// line, calls Main as the host does and prints what comes back.
    /// </summary>
    public static partial class Program
    {
        /// <summary>The ELSTER version this host was built against.</summary>
        private static readonly Version ExpectedMinimumElsterVersion = new Version(1, 0);

        /// <summary>The members of the host's send case objects (all read by Main).</summary>
        private static readonly string[] SendCaseMembers =
        {
            "TaxTypeString", "TaxStatus", "TaxCaseGuid", "Protocol", "PdfProtocol", "DataProvider", "TaxCase", "Testmerker",
            "ActiveCompanyId", "CompanyGuid", "Phone", "Email", "TaxNumber", "TaxIdentNumber", "FederalStateId",
            "CalculationDate", "UserName", "Outbox", "Preview"
        };

        /// <summary>
        /// elster-settings application.xml certificate.pfx pin: what the user sets once in the
        /// ELSTER settings of the data path (software certificate and its PIN) and the data
        /// protection note taken note of.
        /// </summary>
        static int ElsterSettings(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: Example.exe elster-settings <application.xml> <certificate.pfx> <pin>");
                return 2;
            }
            var dataPath = LoadApplication(args[0]).SelectSingleNode("//DataPath").InnerText;
            Directory.CreateDirectory(dataPath);
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath))
            {
                var config = ConfigDataProvider.Create(dataServer);
                config.SetSoftwareCertificates(new[] { new XElement("HistoryItem", Path.GetFullPath(args[1])) });
                config.Pin = args[2];
                config.Save(dataServer);
            }
            Options.UserDidReadEricDataProtectionNote = true;
            Console.WriteLine("certificate " + Path.GetFullPath(args[1]) + " set for " + dataPath);
            return 0;
        }

        /// <summary>
        /// send application.xml sendcase.xml... [Member=value...] [--click button]: SendTaxCases
        /// with the send cases (a member given on the command line replaces the one of every
        /// file), the user pressing the button (e.g. "&amp;Senden") in the windows that open; prints
        /// each case returned with its GUID and status.
        /// </summary>
        static int Send(string[] args)
        {
            var button = Click(ref args);
            if (args.Length < 2)
            {
                Console.WriteLine("usage: Example.exe send <application.xml> <sendcase.xml>... [Member=value...] [--click <button>]");
                return 2;
            }
            var application = LoadApplication(args[0]);
            var rest = args.Skip(1);
            var members = rest.Where(a => a.Contains("=")).Select(a => a.Split(new[] { '=' }, 2)).ToList();
            var sendCases = rest.Where(a => !a.Contains("=")).Select(file => LoadSendCase(file, members)).ToList();
            using (User(button))
            using (var main = new ModuleWrapper())
            {
                foreach (var sendCase in main.SendTaxCases(application, sendCases, ExpectedMinimumElsterVersion, IntPtr.Zero))
                {
                    Console.WriteLine(sendCase.TaxTypeString + " " + sendCase.TaxCaseGuid + " " + main.GetStatus(application, (Guid)sendCase.TaxCaseGuid));
                }
            }
            return 0;
        }

        /// <summary>
        /// collect-lstb application.xml sendcase.xml guid: the LStB the host sent before is passed
        /// again as waiting for its protocol; SendTaxCases then collects the protocol.
        /// </summary>
        static int CollectLstb(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: Example.exe collect-lstb <application.xml> <sendcase.xml> <guid>");
                return 2;
            }
            return Send(new[] { args[0], args[1], "TaxCaseGuid=" + args[2] });
        }

        /// <summary>
        /// read application.xml guid: the stored case (Fetch, FetchStatusInfoLstb, GetProtocol,
        /// GetStatus), the LStB waiting for a protocol, the number of cases and the last ELStAM
        /// data collection.
        /// </summary>
        static int Read(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example.exe read <application.xml> <guid>");
                return 2;
            }
            var application = LoadApplication(args[0]);
            var guids = new[] { Guid.Parse(args[1]) };
            using (var main = new ModuleWrapper())
            {
                foreach (var taxCase in main.Fetch(application, guids))
                    PrintObject("Fetch", taxCase);
                foreach (var info in main.FetchStatusInfoLstb(application, guids))
                    PrintObject("FetchStatusInfoLstb", info);
                Console.WriteLine("GetProtocol: " + main.GetProtocol(application, guids).Single());
                Console.WriteLine("GetStatus: " + main.GetStatus(application, guids[0]));
                foreach (var waiting in main.GetLstbProtocolState(application, Guid.Empty, "ElsterNamespaceV11"))
                    Console.WriteLine("GetLstbProtocolState: " + ((DatabaseTaxCase)waiting).TaxCaseGuid);
                Console.WriteLine("GetTaxDataCount: " + main.GetTaxDataCount(application));
                Console.WriteLine("GetLastDataCollection: " + main.GetLastDataCollection(application));
            }
            return 0;
        }

        /// <summary>
        /// query application.xml companyGuid taxType status year code: the GUIDs of the cases of a
        /// company, tax type and status, of a tax type and status, those sent for the year and
        /// code, and the data of the company's cases since then.
        /// </summary>
        static int Query(string[] args)
        {
            if (args.Length != 6)
            {
                Console.WriteLine("usage: Example.exe query <application.xml> <companyGuid> <taxType> <status> <year> <code>");
                return 2;
            }
            var application = LoadApplication(args[0]);
            var company = Guid.Parse(args[1]);
            int year = int.Parse(args[4], CultureInfo.InvariantCulture), code = int.Parse(args[5], CultureInfo.InvariantCulture);
            using (var main = new ModuleWrapper())
            {
                Console.WriteLine("company, tax type, status: " + string.Join(" ", main.GetTaxCaseGuidsWithGivenCompanyGuidAndTaxTypeAndStatus(application, company, args[2], args[3])));
                Console.WriteLine("tax type, status: " + string.Join(" ", main.GetTaxCaseGuidsWithGivenTaxTypeAndStatus(application, args[2], args[3])));
                Console.WriteLine("sent for year and code: " + string.Join(" ", main.GetSendedTaxCaseGuidsWithGivenCompanyGuidAndTaxTypeAndYearAndCode(application, company, args[2], year, code)));
                Console.WriteLine("data since year and code: " + main.GetTaxCaseDataWithGivenCompanyGuidAndTaxTypeSinceDate(application, company, args[2], year, code));
            }
            return 0;
        }

        /// <summary>
        /// edit application.xml guid Field=value | remove: sets one field of a stored case, or
        /// removes the case; prints the status afterwards (empty once removed).
        /// </summary>
        static int Edit(string[] args)
        {
            if (args.Length != 3 || (args[2] != "remove" && !args[2].Contains("=")))
            {
                Console.WriteLine("usage: Example.exe edit <application.xml> <guid> <Field=value|remove>");
                return 2;
            }
            var application = LoadApplication(args[0]);
            var guid = Guid.Parse(args[1]);
            using (var main = new ModuleWrapper())
            {
                if (args[2] == "remove")
                {
                    Console.WriteLine("RemoveTaxCase: " + main.RemoveTaxCase(application, new[] { guid }).Single());
                }
                else
                {
                    var field = args[2].Split(new[] { '=' }, 2);
                    main.SetSingleTaxDataField(application, guid, field[0], field[1]);
                    Console.WriteLine(field[0] + " set");
                }
                Console.WriteLine("GetStatus: " + main.GetStatus(application, guid));
            }
            return 0;
        }

        /// <summary>
        /// elstam application.xml metadata.xml payload.xml [--click button]: adds the ELStAM
        /// request, sends it (the user pressing the button in the send wizard), shows its info,
        /// confirms the answer and shows the info again.
        /// </summary>
        static int Elstam(string[] args)
        {
            var button = Click(ref args);
            if (args.Length != 3)
            {
                Console.WriteLine("usage: Example.exe elstam <application.xml> <metadata.xml> <payload.xml> [--click <button>]");
                return 2;
            }
            var application = LoadApplication(args[0]);
            var metadata = LoadApplication(args[1]).OuterXml;
            using (var main = new ModuleWrapper())
            {
                var guid = main.AddNewElstamTaxCase(metadata, File.ReadAllText(args[2]));
                Console.WriteLine("AddNewElstamTaxCase: " + guid);
                using (User(button))
                    main.SendElstamTaxCase(metadata, guid, IntPtr.Zero);
                Console.WriteLine("SendElstamTaxCase: " + main.GetElstamTaxCaseInfo(application, guid));
                main.ConfirmElstamTaxCase(metadata, guid);
                Console.WriteLine("ConfirmElstamTaxCase: " + main.GetElstamTaxCaseInfo(application, guid));
            }
            return 0;
        }

        /// <summary>
        /// data-provider application.xml [provider.xml]: sets the data provider of the ELSTER
        /// settings when a file is given, then prints the one stored.
        /// </summary>
        static int DataProvider(string[] args)
        {
            if (args.Length < 1 || args.Length > 2)
            {
                Console.WriteLine("usage: Example.exe data-provider <application.xml> [provider.xml]");
                return 2;
            }
            var application = LoadApplication(args[0]);
            using (var main = new ModuleWrapper())
            {
                if (args.Length == 2)
                {
                    var provider = new XmlDocument();
                    provider.Load(args[1]);
                    main.SetDataProvider(application, provider.DocumentElement);
                }
                Console.WriteLine(main.GetDataProvider(application).OuterXml);
            }
            return 0;
        }

        /// <summary>
        /// certificate application.xml guid: whether the certificate of the settings is the one
        /// the case was sent with, and the characteristics of that certificate.
        /// </summary>
        static int Certificate(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Example.exe certificate <application.xml> <guid>");
                return 2;
            }
            var application = LoadApplication(args[0]);
            using (var main = new ModuleWrapper())
            {
                Console.WriteLine("matches: " + main.CurrentCertificateMatchesCertificateUsedInSpecificTaxCase(application, Guid.Parse(args[1])));
                var characteristics = main.GetCertificateCharacteristics(application);
                Console.WriteLine(characteristics == null ? "no certificate" : characteristics.OuterXml);
            }
            return 0;
        }

        /// <summary>versions: the ELSTER version, its long form and as Version.</summary>
        static int Versions(string[] args)
        {
            using (var main = new ModuleWrapper())
            {
                Console.WriteLine("GetElsterVersion: " + main.GetElsterVersion());
                Console.WriteLine("GetElsterLongVersion: " + main.GetElsterLongVersion());
                Console.WriteLine("ElsterVersionTyped: " + main.ElsterVersionTyped());
            }
            return 0;
        }

        /// <summary>
        /// tax-office bulaNr federalStateIndex taxNumber: the nationwide tax number from the state
        /// number and from the state index, the data of its tax office (the first four digits)
        /// and the tax offices of the state.
        /// </summary>
        static int TaxOffice(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: Example.exe tax-office <bulaNr> <federalStateIndex> <taxNumber>");
                return 2;
            }
            using (var main = new ModuleWrapper())
            {
                Console.WriteLine("GetBundessteuerNr: " + main.GetBundessteuerNr(long.Parse(args[0], CultureInfo.InvariantCulture), args[2]));
                var federalTaxNumber = main.GetBundessteuerNrWithIndex(long.Parse(args[1], CultureInfo.InvariantCulture), args[2]);
                Console.WriteLine("GetBundessteuerNrWithIndex: " + federalTaxNumber);
                PrintObject("GetFinanzamtsdaten", main.GetFinanzamtsdaten(federalTaxNumber.Substring(0, Math.Min(4, federalTaxNumber.Length))));
                Console.WriteLine("GetAllFinAmtDataForBula: " + main.GetAllFinAmtDataForBula(int.Parse(args[1], CultureInfo.InvariantCulture)));
            }
            return 0;
        }

        /// <summary>db-update application.xml: runs the database update of the data path (if due).</summary>
        static int DbUpdate(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Example.exe db-update <application.xml>");
                return 2;
            }
            using (var main = new ModuleWrapper())
            {
                Console.WriteLine("ElsterDatabaseUpdateRanSuccessfully: " + main.ElsterDatabaseUpdateRanSuccessfully(LoadApplication(args[0])));
            }
            return 0;
        }

        /// <summary>
        /// The user at the screen while a call runs: each window the components open (the send
        /// wizard, messages) is answered by pressing the button with the given text, else its
        /// default button, else it is closed.
        /// </summary>
        private static IDisposable User(string button)
        {
            var answered = new HashSet<Form>();
            return new System.Threading.Timer(state =>
            {
                try
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(answered.Add).ToList())
                        form.BeginInvoke((Action)(() => Answer(form, button)));
                }
                catch (InvalidOperationException)
                {
                    // the list of open windows changed meanwhile: look again at the next tick
                }
            }, null, 500, 500);
        }

        /// <summary>Takes "--click button" off the arguments; the button, or null without it.</summary>
        private static string Click(ref string[] args)
        {
            var index = Array.IndexOf(args, "--click");
            if (index < 0 || index + 1 >= args.Length)
                return null;
            var button = args[index + 1];
            args = args.Take(index).Concat(args.Skip(index + 2)).ToArray();
            return button;
        }

        private static void Answer(Form form, string button)
        {
            Func<Control, IEnumerable<Control>> all = null;
            all = control => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(all(c)));
            var target = all(form).OfType<Button>().FirstOrDefault(b => b.Visible && b.Text == button) ?? form.AcceptButton as Button;
            Console.WriteLine("[user] " + form.Text + ": " + (target == null ? "closed" : target.Text));
            if (target != null)
                target.PerformClick();
            else
                form.Close();
        }

        /// <summary>
        /// The application XML (or ELStAM metadata) of the file; a relative DataPath is taken below
        /// the example root (ELSTER_EXAMPLE_ROOT, as in Install).
        /// </summary>
        private static XmlNode LoadApplication(string file)
        {
            var application = new XmlDocument();
            application.Load(file);
            var dataPath = application.SelectSingleNode("//DataPath");
            if (dataPath != null && dataPath.InnerText.Length > 0 && !Path.IsPathRooted(dataPath.InnerText))
            {
                var root = Environment.GetEnvironmentVariable("ELSTER_EXAMPLE_ROOT") ?? Path.Combine(Path.GetTempPath(), "elster-example");
                dataPath.InnerText = Path.Combine(root, dataPath.InnerText);
            }
            return application.DocumentElement;
        }

        /// <summary>
        /// A send case as the host passes it: an object with every member Main reads, typed as the
        /// host's; the tax case is the XML-serializable &lt;Elster&gt; element of the file.
        /// </summary>
        private static dynamic LoadSendCase(string file, IEnumerable<string[]> members)
        {
            var root = XElement.Load(file);
            IDictionary<string, object> sendCase = new ExpandoObject();
            foreach (var name in SendCaseMembers)
            {
                var element = root.Element(name);
                sendCase[name] = element == null ? null : SendCaseValue(element);
            }
            foreach (var member in members)
            {
                sendCase[member[0]] = SendCaseValue(new XElement(member[0], member[1]));
            }
            return sendCase;
        }

        private static object SendCaseValue(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "TaxCase": return new XElement(element.Elements().Single());
                case "TaxCaseGuid":
                case "CompanyGuid": return Guid.Parse(element.Value);
                case "Testmerker":
                case "Outbox":
                case "Preview": return bool.Parse(element.Value);
                case "ActiveCompanyId":
                case "FederalStateId": return int.Parse(element.Value, CultureInfo.InvariantCulture);
                case "CalculationDate": return DateTime.Parse(element.Value, CultureInfo.InvariantCulture);
                default: return element.Value;
            }
        }

        /// <summary>
        /// Prints the public properties and fields of a result object, one per line (long texts
        /// such as the tax data cut after 200 characters).
        /// </summary>
        private static void PrintObject(string title, object result)
        {
            Console.WriteLine(title + ":");
            var values = result.GetType().GetProperties().Select(p => Tuple.Create(p.Name, p.GetValue(result, null)))
                .Concat(result.GetType().GetFields().Select(f => Tuple.Create(f.Name, f.GetValue(result))));
            foreach (var value in values)
            {
                var text = Convert.ToString(value.Item2, CultureInfo.InvariantCulture) ?? string.Empty;
                Console.WriteLine("  " + value.Item1 + ": " + (text.Length > 200 ? text.Substring(0, 200) + "..." : text));
            }
        }
    }
}
