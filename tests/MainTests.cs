/*
 * Drives Main end to end the way its host does, with sample inputs from example/data. Each test
 * first builds an application XML through Application, which gives it a fresh data path and,
 * unless told otherwise, stores the sample certificate and PIN there. It then passes send cases
 * built as ExpandoObjects by SendCase to SendTaxCases through Send. While Main runs, a timer from
 * User clicks through any windows that open. Results are read back through Main's query methods or
 * straight from the data server at that data path. The constructor writes registry values that
 * every test relies on.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.ElsterModuleWrapper;
using Lannetra.Components.EricWrapper.NativeBindings.EricTypes;
using Microsoft.Win32;
using Xunit;

namespace Elster.Tests
{
    /// <summary>
    /// The module wrapper Main as the host calls it: the `application` XML, send cases as dynamic
    /// objects (the sample inputs of example/data), the user answering the windows that open.
    /// </summary>
    public class MainTests
    {
        /// <summary>
        /// Company GUID the tests expect on stored cases. It must equal the CompanyGuid in the
        /// sample send-case files, because StoredCaseIsReadBack and
        /// CasesAreFoundByCompanyTaxTypeAndStatus compare stored or queried cases against it.
        /// </summary>
        private const string Company = "5f0c3c1e-7a4b-4c59-9a51-0c2e8f6d1b22";

        /// <summary>
        /// xUnit creates a new MainTests instance for each Fact, so each test gets its own Main and
        /// no state carries over in this field.
        /// </summary>
        private readonly Main _main = new Main();

        /// <summary>
        /// Runs before every test because of the per-test instance. CreateSubKey opens a key that
        /// already exists, so repeated runs just overwrite the same values.
        /// </summary>
        public MainTests()
        {
            // What setup and the user did before: the VC++ runtime, the data protection note read.
            foreach (var platform in new[] { "x86", "x64" })
            {
                // Both platform subkeys get identical values. SetValue with an int stores a
                // REG_DWORD. Writing under HKLM needs rights to change the machine hive.
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + platform))
                {
                    key.SetValue("Installed", 1);
                    key.SetValue("Major", 14);
                    key.SetValue("Minor", 40);
                }
            }
            using (var options = Registry.CurrentUser.CreateSubKey(@"Software\Tallatix\Elektronische Steueranmeldung\Optionen"))
            {
                // The same per-user options key is also written by
                // TransmissionTests.UsageDataOfASentCaseGoOnlyToTheConfiguredAddress, which adds
                // and removes its own values there.
                options.SetValue("EricDataProtectionNoteRead", 1);
            }
        }

        // ---- the jobs ----

        [Fact]
        public void UstvaAndLstaAreSentWithTickets()
        {
            // Two applications with separate data paths, so each keeps its own cases, statuses and
            // tickets.
            var quickbooks = Application("application-quickbooks.xml");
            var lohn = Application("application-lohn.xml");

            // The first send expects a window with a &Senden button. The second passes null, so
            // any window that opens gets its default button clicked or is closed.
            var ustva = Send(quickbooks, "&Senden", SendCase("sendcase-ustva.xml"));
            var lsta = Send(lohn, null, SendCase("sendcase-lsta.xml"));

            // Each GUID is checked against the application it was sent with, because status and
            // info are looked up per data path.
            foreach (var sent in new[] { Tuple.Create(quickbooks, ustva), Tuple.Create(lohn, lsta) })
            {
                Assert.Equal("Successful", _main.GetStatus(sent.Item1, sent.Item2));
                // Item2 of GetElstamTaxCaseInfo must be exactly 32 lower-case hex digits. Upper
                // case or braces would fail this pattern.
                Assert.Matches("^[0-9a-f]{32}$", _main.GetElstamTaxCaseInfo(sent.Item1, sent.Item2).Item2);
            }
        }

        [Fact]
        public void ProtocolOfAnLstbWaitingForItIsCollected()
        {
            var lohn = Application("application-lohn.xml");
            // The LStB sample goes in with Outbox overridden to true and the user answering OK.
            // The case is therefore stored as Ready instead of being sent.
            var guid = Send(lohn, "OK", SendCase("sendcase-lstb.xml", "Outbox", true));
            Assert.Equal("Ready", _main.GetStatus(lohn, guid));

            // Collecting sends what lies in the outbox first; the next call collects the protocol.
            Send(lohn, null, SendCase("sendcase-lstb-waiting.xml", "TaxCaseGuid", guid));
            Assert.Equal("WaitingForProtocol", _main.GetStatus(lohn, guid));
            // The waiting send case carries the GUID from the first Send through SendCase's member
            // override, so both collecting calls act on the same stored case.
            Send(lohn, null, SendCase("sendcase-lstb-waiting.xml", "TaxCaseGuid", guid));

            Assert.Equal("Successful", _main.GetStatus(lohn, guid));
            // The ticket from the LStB status info must show up as a transferTicket attribute in
            // the collected protocol, which ties that protocol to this case.
            var ticket = ((DatabaseStatusInfoLstb)_main.FetchStatusInfoLstb(lohn, new[] { guid }).Single()).TransferTicket;
            Assert.Contains("transferTicket=\"" + ticket + "\"", _main.GetProtocol(lohn, new[] { guid }).Single());
        }

        [Fact]
        public void StoredCaseIsReadBack()
        {
            var lohn = Application("application-lohn.xml");
            // Without the Outbox override, the LStB sample is sent at once and reads back as
            // Successful.
            var guid = Send(lohn, null, SendCase("sendcase-lstb.xml"));

            var taxCase = (DatabaseTaxCase)_main.Fetch(lohn, new[] { guid }).Single();
            Assert.Equal("LStB", taxCase.TaxTypeString);
            Assert.Equal("Successful", taxCase.TaxStatusString);
            Assert.Equal(new Guid(Company), taxCase.CompanyGuid);
            Assert.Matches("^[0-9a-f]{32}$", taxCase.TransferTicket);
            Assert.NotNull(taxCase.DeliveryDate);
            Assert.Equal("Successful", _main.GetStatus(lohn, guid));
            Assert.Equal(taxCase.TransferTicket, ((DatabaseStatusInfoLstb)_main.FetchStatusInfoLstb(lohn, new[] { guid }).Single()).TransferTicket);
            Assert.NotEmpty(_main.GetProtocol(lohn, new[] { guid }).Single());
            // One Send on a fresh data path leaves exactly one stored case.
            Assert.Equal(1, _main.GetTaxDataCount(lohn));
            // For the empty GUID the LStB protocol state comes back empty. With no collection made
            // on this data path, GetLastDataCollection returns null.
            Assert.Empty(_main.GetLstbProtocolState(lohn, Guid.Empty, "ElsterNamespaceV11"));
            Assert.Null(_main.GetLastDataCollection(lohn));
        }

        [Fact]
        public void FetchedLstaKeepsItsStatus()
        {
            var lohn = Application("application-lohn.xml");
            var guid = Send(lohn, null, SendCase("sendcase-lsta.xml"));

            // Its protocol is no LStB protocol, so the stored status stands.
            Assert.Equal("Successful", ((DatabaseTaxCase)_main.Fetch(lohn, new[] { guid }).Single()).TaxStatusString);
            Assert.Equal("Successful", _main.GetStatus(lohn, guid));
        }

        [Fact]
        public void CasesAreFoundByCompanyTaxTypeAndStatus()
        {
            var lohn = Application("application-lohn.xml");
            var guid = Send(lohn, null, SendCase("sendcase-lsta.xml"));

            // The data path holds one LStA case, sent Successful. Asking for Ready must yield
            // nothing. The year and code passed must match the sample's period, or the third
            // lookup finds nothing.
            Assert.Equal(new[] { guid }, _main.GetTaxCaseGuidsWithGivenCompanyGuidAndTaxTypeAndStatus(lohn, new Guid(Company), "LStA", "Successful"));
            Assert.Equal(new[] { guid }, _main.GetTaxCaseGuidsWithGivenTaxTypeAndStatus(lohn, "LStA", "Successful"));
            Assert.Empty(_main.GetTaxCaseGuidsWithGivenTaxTypeAndStatus(lohn, "LStA", "Ready"));
            Assert.Equal(new[] { guid }, _main.GetSendedTaxCaseGuidsWithGivenCompanyGuidAndTaxTypeAndYearAndCode(lohn, new Guid(Company), "LStA", 2024, 3));
            // Returns XML text; the check only looks for the LStaListe and LSta start tags in
            // direct sequence.
            Assert.Contains("<LStaListe><LSta>", _main.GetTaxCaseDataWithGivenCompanyGuidAndTaxTypeSinceDate(lohn, new Guid(Company), "LStA", 2024, 1));
        }

        [Fact]
        public void FieldIsSetAndCaseRemoved()
        {
            var lohn = Application("application-lohn.xml");
            var guid = Send(lohn, null, SendCase("sendcase-lsta.xml"));

            // The field is written through Main and read back through DataServerProvider on the
            // same data path. The using block closes that data server before RemoveTaxCase runs.
            _main.SetSingleTaxDataField(lohn, guid, "HideTaxCase", "1");
            using (var dataServer = DataServerProvider.GetInitializedDataServer(DataPath(lohn)))
            {
                Assert.Equal("1", DataServerProvider.GetField(dataServer, guid, "HideTaxCase"));
            }

            // RemoveTaxCase gives one bool per GUID passed. Afterwards the count falls from 1 to
            // 0.
            Assert.Equal(new[] { true }, _main.RemoveTaxCase(lohn, new[] { guid }));
            Assert.Equal(0, _main.GetTaxDataCount(lohn));
        }

        [Fact]
        public void ElstamRegistrationIsAddedSentConfirmedAndReported()
        {
            var lohn = Application("application-lohn.xml");
            // The ELSTAM calls take metadata instead of the application XML. The sample's DataPath
            // is replaced with this test's path so they work on the same store. Replace needs the
            // exact text "<DataPath>lg</DataPath>"; if the sample is formatted differently,
            // nothing changes.
            var metadata = File.ReadAllText(Sample("elstam-metadata.xml")).Replace("<DataPath>lg</DataPath>", "<DataPath>" + DataPath(lohn) + "</DataPath>");

            var guid = _main.AddNewElstamTaxCase(metadata, File.ReadAllText(Sample("elstam-payload.xml")));
            // SendElstamTaxCase is not called through Send, so the User timer is set up here to
            // press &Senden.
            using (User("&Senden"))
            {
                _main.SendElstamTaxCase(metadata, guid, IntPtr.Zero);
            }
            // Read between sending and confirming; after confirming, Item1 must still be true.
            var sent = _main.GetElstamTaxCaseInfo(lohn, guid);
            _main.ConfirmElstamTaxCase(metadata, guid);

            Assert.True(sent.Item1);
            Assert.Matches("^[0-9a-f]{32}$", sent.Item2);
            Assert.True(_main.GetElstamTaxCaseInfo(lohn, guid).Item1);
        }

        [Fact]
        public void DataProviderIsSetAndRead()
        {
            var lohn = Application("application-lohn.xml");
            var provider = new XmlDocument();
            provider.Load(Sample("data-provider.xml"));

            _main.SetDataProvider(lohn, provider.DocumentElement);

            // XmlElement's string indexer returns null for a missing child. A missing Name, Street
            // or PostalCode would therefore end in a NullReferenceException, not a failed Assert.
            var read = _main.GetDataProvider(lohn).DocumentElement;
            Assert.Equal("Steuerbüro Beispiel", read["Name"].InnerText);
            Assert.Equal("Am Markt 5", read["Street"].InnerText);
            Assert.Equal("80331", read["PostalCode"].InnerText);
        }

        [Fact]
        public void CertificateOfTheSettingsMatchesTheOneTheCaseWasSentWith()
        {
            var lohn = Application("application-lohn.xml");
            var guid = Send(lohn, null, SendCase("sendcase-lsta.xml"));

            // The settings certificate and the one the case was sent with are the same sample
            // file, so the match must hold. The characteristics come back as a document whose root
            // is EricHoleZertifikatEigenschaften.
            Assert.True(_main.CurrentCertificateMatchesCertificateUsedInSpecificTaxCase(lohn, guid));
            Assert.Equal("EricHoleZertifikatEigenschaften", _main.GetCertificateCharacteristics(lohn).DocumentElement.LocalName);
        }

        [Fact]
        public void VersionsAreThoseOfTheComponents()
        {
            // All three version calls are compared against the Main assembly version. The long
            // form must start with it followed by a dot.
            var version = typeof(Main).Assembly.GetName().Version;
            Assert.Equal(version.ToString(), _main.GetElsterVersion());
            Assert.StartsWith(version + ".", _main.GetElsterLongVersion());
            Assert.Equal(version, _main.ElsterVersionTyped());
        }

        [Fact]
        public void TaxOfficeDataForAFederalTaxNumber()
        {
            // Index 0 and state 28 give the same result for this input, so index 0 maps to 28
            // here.
            var federalTaxNumber = _main.GetBundessteuerNrWithIndex(0, "9881508155");
            Assert.Equal("2898081508155", federalTaxNumber);
            Assert.Equal(federalTaxNumber, _main.GetBundessteuerNr(28, "9881508155"));
            Assert.Equal("3101012345678", _main.GetBundessteuerNr(31, "10112345678"));

            // The first four digits of the result, 2898, key the tax office lookup. The same
            // number appears as BuFaNummer in the list for index 0.
            var office = (Finanzamtsdaten)_main.GetFinanzamtsdaten(federalTaxNumber.Substring(0, 4));
            Assert.Equal("Testfinanzamt Baden-Württemberg", office.Finanzamtsname);
            Assert.Equal("70173", office.PLZ);
            Assert.Equal("DE08100000000000102898", office.IBAN_1);
            Assert.Contains("<BuFaNummer>2898</BuFaNummer>", _main.GetAllFinAmtDataForBula(0));
        }

        [Fact]
        public void UpdateCheckOnANewDataPathCreatesTheDatabase()
        {
            // With settings false no certificate is stored and the test never opens a data server.
            // ElsterDatabaseUpdateRanSuccessfully is therefore what creates Magpie.sdb under the
            // Elster folder.
            var lohn = Application("application-lohn.xml", settings: false);

            Assert.True(_main.ElsterDatabaseUpdateRanSuccessfully(lohn));
            Assert.True(File.Exists(Path.Combine(DataPath(lohn), "Elster", "Magpie.sdb")));
        }

        // ---- what the code refuses ----

        [Fact]
        public void SendingWithoutApplicationIsRefused()
        {
            // The checks compare ParamName, so renaming SendTaxCases' parameters breaks these
            // tests.
            var error = Assert.Throws<ArgumentNullException>(() => _main.SendTaxCases(null, new[] { SendCase("sendcase-lsta.xml") }, new Version(1, 0), IntPtr.Zero));
            Assert.Equal("application", error.ParamName);
        }

        [Fact]
        public void SendingWithoutSendCaseListIsRefused()
        {
            var error = Assert.Throws<ArgumentNullException>(() => _main.SendTaxCases(Application("application-lohn.xml"), null, new Version(1, 0), IntPtr.Zero));
            Assert.Equal("sendCases", error.ParamName);
        }

        [Fact]
        public void SendingRefusesAMinimumVersionAboveTheInstalledOne()
        {
            var lohn = Application("application-lohn.xml");
            // One major version above the Main assembly's. A count of 0 after the throw shows
            // nothing was stored before the refusal.
            var above = new Version(typeof(Main).Assembly.GetName().Version.Major + 1, 0);

            Assert.Throws<NotSupportedException>(() => _main.SendTaxCases(lohn, new[] { SendCase("sendcase-lsta.xml") }, above, IntPtr.Zero));
            Assert.Equal(0, _main.GetTaxDataCount(lohn));
        }

        // ---- helpers ----

        /// <summary>A sample input of the example.</summary>
        private static string Sample(string name, [CallerFilePath] string thisFile = "")
        {
            // CallerFilePath is filled at compile time with this source file's path. Samples are
            // found relative to the source tree, whatever the working directory, but only where
            // the sources are present.
            return Path.Combine(Path.GetDirectoryName(thisFile), "..", "example", "data", name);
        }

        /// <summary>
        /// The sample application XML on a new data path (lower case, as the adaptor writes it)
        /// whose ELSTER settings hold the sample certificate and its PIN.
        /// </summary>
        private static XmlNode Application(string name, bool settings = true)
        {
            var application = new XmlDocument();
            application.Load(Sample(name));
            var dataPath = application.SelectSingleNode("//DataPath");
            // Only an application with both a DataPath and an ElsterApplication element gets a new
            // data path. Any other sample is returned as loaded.
            if (dataPath != null && application.SelectSingleNode("//ElsterApplication") != null)
            {
                dataPath.InnerText = TestEnvironment.NewFolder("main").ToLowerInvariant();
                if (settings)
                {
                    // Settings are written through a data server opened on the new path and
                    // disposed before Main uses that path.
                    using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath.InnerText))
                    {
                        var config = ConfigDataProvider.Create(dataServer);
                        // GetFullPath turns the relative path from Sample, which contains "..",
                        // into an absolute one before it is stored.
                        config.SetSoftwareCertificates(new[] { new XElement("HistoryItem", Path.GetFullPath(Sample("certificate-pin-123456.pfx"))) });
                        config.Pin = "123456";
                        config.Save(dataServer);
                    }
                }
            }
            return application.DocumentElement;
        }

        private static string DataPath(XmlNode application)
        {
            // Throws NullReferenceException if the application has no DataPath element.
            return application.SelectSingleNode("//DataPath").InnerText;
        }

        /// <summary>
        /// A send case as the host passes it: every member Main reads, typed as the host's, from the
        /// sample file; the tax case is its XML-serializable &lt;Elster&gt; element.
        /// </summary>
        private static object SendCase(string name, string member = null, object value = null)
        {
            // Every member Main reads is set to null first. Reading a member the sample leaves out
            // then gives null instead of a RuntimeBinderException on the dynamic object.
            IDictionary<string, object> sendCase = new ExpandoObject();
            foreach (var property in new[] { "TaxTypeString", "TaxStatus", "TaxCaseGuid", "Protocol", "PdfProtocol", "DataProvider", "TaxCase", "Testmerker",
                         "ActiveCompanyId", "CompanyGuid", "Phone", "Email", "TaxNumber", "TaxIdentNumber", "FederalStateId", "CalculationDate", "UserName", "Outbox", "Preview" })
            {
                sendCase[property] = null;
            }
            // Each child of the sample's root becomes one member. Names outside the list are added
            // too, as strings.
            foreach (var element in XElement.Load(Sample(name)).Elements())
            {
                var text = element.Value;
                switch (element.Name.LocalName)
                {
                    // TaxCase must have exactly one child element, or Single throws. The copy
                    // detaches the member from the loaded sample.
                    case "TaxCase": sendCase["TaxCase"] = new XElement(element.Elements().Single()); break;
                    case "CompanyGuid": sendCase["CompanyGuid"] = new Guid(text); break;
                    case "Testmerker":
                    case "Outbox":
                    // bool.Parse accepts only true or false, in any case, and throws on 1 or 0.
                    case "Preview": sendCase[element.Name.LocalName] = bool.Parse(text); break;
                    case "ActiveCompanyId":
                    case "FederalStateId": sendCase[element.Name.LocalName] = int.Parse(text, CultureInfo.InvariantCulture); break;
                    case "CalculationDate": sendCase["CalculationDate"] = DateTime.Parse(text, CultureInfo.InvariantCulture); break;
                    default: sendCase[element.Name.LocalName] = text; break;
                }
            }
            // The override runs last, so it replaces the file's value. For example, Outbox set to
            // true makes an LStB case stay Ready.
            if (member != null)
            {
                sendCase[member] = value;
            }
            return sendCase;
        }

        /// <summary>SendTaxCases with one case, the user answering with the button; the GUID it returns.</summary>
        private Guid Send(XmlNode application, string button, object sendCase)
        {
            using (User(button))
            {
                // The result is read dynamically for its TaxCaseGuid and unboxed, which throws if
                // that value is not a Guid. Leaving the using block stops the timer.
                return (Guid)((dynamic)_main.SendTaxCases(application, new[] { sendCase }, new Version(1, 0), IntPtr.Zero).Single()).TaxCaseGuid;
            }
        }

        /// <summary>
        /// The user at the screen: each window that opens is answered with the button of that
        /// text, else its default button, else closed.
        /// </summary>
        private static IDisposable User(string button)
        {
            // Where(answered.Add) passes only forms not seen before, so a window that stays open
            // across ticks is answered once.
            var answered = new HashSet<Form>();
            // Fires every 300 ms on a thread-pool thread, so each form is touched only through
            // BeginInvoke on its own UI thread.
            return new System.Threading.Timer(state =>
            {
                try
                {
                    foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(answered.Add).ToList())
                    {
                        form.BeginInvoke((Action)(() =>
                        {
                            Func<Control, IEnumerable<Control>> all = null;
                            // Recursive walk that yields each control and then all its
                            // descendants, depth first, so buttons inside panels are found.
                            all = control => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(all(c)));
                            // Matches the exact text, including the & mnemonic, as in "&Senden".
                            // With a null button no text matches and the AcceptButton is used.
                            var target = all(form).OfType<Button>().FirstOrDefault(b => b.Visible && b.Text == button) ?? form.AcceptButton as Button;
                            if (target != null)
                                target.PerformClick();
                            else
                                form.Close();
                        }));
                    }
                }
                catch (InvalidOperationException)
                {
                    // the open windows changed meanwhile: look again at the next tick
                }
            }, null, 300, 300);
        }
    }
}
