using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterAppAdaptor;
using Lannetra.Components.ElsterAppAdaptor.Contrib;
using Microsoft.Win32;

namespace Elster.Example
{
    /// <summary>
    /// The host's part for the application adaptor (AppAdaptor) and the ELStAM adapter: the
    /// certificate set in the ELSTER settings of the data folder, the metadata with that folder,
    /// the filings from files. The ELSTER server stand-in knows only the test tax offices, so
    /// these commands run as a test installation (user option Testmerker, set for the call). A
    /// user at the screen answers the windows: the wizard with the button given by --click
    /// (default "&amp;Senden"), every message with its default button.
    /// </summary>
    public static partial class Program
    {
        /// <summary>
        /// adaptor-setdata dataDir file.pfx pin metadata.xml filing.xml [--click button]: one filing
        /// through AppAdaptor.SetData, with the wizard window (Send / Outbox / Preview).
        /// </summary>
        static int AdaptorSetData(string[] args)
        {
            var button = AdaptorClick(ref args);
            if (args.Length != 5)
            {
                Console.WriteLine("usage: Example.exe adaptor-setdata <dataDir> <file.pfx> <pin> <metadata.xml> <filing.xml> [--click button]");
                return 2;
            }
            var dataPath = AdaptorSettings(args[0], args[1], args[2]);
            string guid, errorText;
            ElsterDbDeclarations.ErrorCode errorCode;
            using (AdaptorTestInstallation())
            using (AdaptorUser(button ?? "&Senden"))
            {
                new AppAdaptor().SetData(AdaptorMetadata(args[3], dataPath, null), File.ReadAllText(args[4]), IntPtr.Zero,
                    out guid, out errorCode, out errorText);
            }
            return AdaptorResult(dataPath, guid, errorCode, errorText);
        }

        /// <summary>
        /// adaptor-setdatalist dataDir file.pfx pin metadata.xml send|outbox|preview filing.xml...:
        /// several filings through AppAdaptor.SetDataList; the host sets the metadata's Outbox or
        /// Preview flag (LStA and LStB go without the wizard).
        /// </summary>
        static int AdaptorSetDataList(string[] args)
        {
            var button = AdaptorClick(ref args);
            if (args.Length < 6 || !new[] { "send", "outbox", "preview" }.Contains(args[4]))
            {
                Console.WriteLine("usage: Example.exe adaptor-setdatalist <dataDir> <file.pfx> <pin> <metadata.xml> send|outbox|preview <filing.xml>...");
                return 2;
            }
            var dataPath = AdaptorSettings(args[0], args[1], args[2]);
            string guids, errorText;
            ElsterDbDeclarations.ErrorCode errorCode;
            using (AdaptorTestInstallation())
            using (AdaptorUser(button ?? "&Senden"))
            {
                new AppAdaptor().SetDataList(AdaptorMetadata(args[3], dataPath, args[4]), args.Skip(5).Select(File.ReadAllText).ToList(),
                    IntPtr.Zero, out guids, out errorCode, out errorText);
            }
            return AdaptorResult(dataPath, guids, errorCode, errorText);
        }

        /// <summary>
        /// adaptor-elstam dataDir file.pfx pin client.xml registration.xml employees.xml
        /// changelist.xml: the ELStAM adapter as the host uses it. An employee registration is
        /// added and sent (wizard), then the request for the change list of that registration
        /// (the host writes the registration's transfer ticket for {ticket}) is added and sent, the
        /// change list is confirmed, and the info of both cases is printed.
        /// </summary>
        static int AdaptorElstam(string[] args)
        {
            var button = AdaptorClick(ref args);
            if (args.Length != 7)
            {
                Console.WriteLine("usage: Example.exe adaptor-elstam <dataDir> <file.pfx> <pin> <client.xml> <registration.xml> <employees.xml> <changelist.xml>");
                return 2;
            }
            var dataPath = AdaptorSettings(args[0], args[1], args[2]);
            var client = XDocument.Load(args[3]);
            client.Root.SetElementValue("DataPath", dataPath);
            using (AdaptorTestInstallation())
            using (AdaptorUser(button ?? "&Senden"))
            using (var adapter = new ElsterApplicationAdapter())
            {
                adapter.Prepare(client.ToString());
                var registration = adapter.AddNew(File.ReadAllText(args[4]), File.ReadAllText(args[5]));
                adapter.Send(IntPtr.Zero, registration);
                AdaptorPrintInfo("registration", adapter.CreateInfo(registration));

                var request = File.ReadAllText(args[6]).Replace("{ticket}", adapter.CreateInfo(registration).TransferTicket);
                var changeList = adapter.AddNew(request, File.ReadAllText(args[5]));
                adapter.Send(IntPtr.Zero, changeList);
                adapter.Confirm(ElsterDbDeclarations.TaxType.ElsterAntwort, changeList);
                AdaptorPrintInfo("change list", adapter.CreateInfo(changeList));
            }
            return 0;
        }

        /// <summary>The certificate and its PIN in the ELSTER settings of the data folder (lower case, as the adaptor writes paths).</summary>
        private static string AdaptorSettings(string dataDir, string certificate, string pin)
        {
            var dataPath = Path.GetFullPath(dataDir).ToLowerInvariant();
            Directory.CreateDirectory(dataPath);
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath))
            {
                var config = ConfigDataProvider.Create(dataServer);
                config.SetSoftwareCertificates(new[] { new XElement("HistoryItem", Path.GetFullPath(certificate)) });
                config.Pin = pin;
                config.Save(dataServer);
            }
            return dataPath;
        }

        /// <summary>The metadata file with the data folder and, for a list, its Outbox/Preview flags.</summary>
        private static string AdaptorMetadata(string file, string dataPath, string mode)
        {
            var metadata = XDocument.Load(file);
            metadata.Root.SetElementValue("DataPath", dataPath);
            if (mode != null)
            {
                metadata.Root.SetElementValue("Outbox", mode == "outbox" ? "1" : "0");
                metadata.Root.SetElementValue("Preview", mode == "preview" ? "1" : "0");
            }
            return metadata.ToString();
        }

        private static int AdaptorResult(string dataPath, string guids, ElsterDbDeclarations.ErrorCode errorCode, string errorText)
        {
            Console.WriteLine("errCode: " + errorCode + (string.IsNullOrEmpty(errorText) ? string.Empty : " " + errorText));
            Console.WriteLine("guidOut: " + guids);
            if (!string.IsNullOrEmpty(guids))
            {
                using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath))
                {
                    foreach (var guid in XElement.Parse(guids).DescendantsAndSelf("GUID").Select(g => new Guid(g.Value)).Where(g => g != Guid.Empty))
                        Console.WriteLine(guid + " " + DataServerProvider.GetStatus(dataServer, guid) + " " + DataServerProvider.GetField(dataServer, guid, "TransferTicket"));
                }
            }
            return errorCode == ElsterDbDeclarations.ErrorCode.Success ? 0 : 1;
        }

        private static void AdaptorPrintInfo(string title, TaxCaseInfo info)
        {
            Console.WriteLine(title + " " + info.GlobalId + ": " + info.Status + ", transfer ticket " + info.TransferTicket);
        }

        /// <summary>The test switch of the installation (user option Testmerker) for the call.</summary>
        private static IDisposable AdaptorTestInstallation()
        {
            var options = Registry.CurrentUser.CreateSubKey(@"Software\Tallatix\Elektronische Steueranmeldung\Optionen");
            options.SetValue("Testmerker", 1);
            return new AdaptorReset(() =>
            {
                options.DeleteValue("Testmerker", false);
                options.Dispose();
            });
        }

        /// <summary>
        /// The user at the screen: the wizard is answered with the button of that text, every
        /// other window (notes, messages, the preview) with its default button, else closed. What
        /// they show is printed.
        /// </summary>
        private static IDisposable AdaptorUser(string button)
        {
            var answered = new HashSet<Form>();
            var timer = new System.Threading.Timer(state =>
            {
                try
                {
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && answered.Add(f)).ToList())
                        form.BeginInvoke((Action)(() => AdaptorAnswer(form, button)));
                }
                catch (InvalidOperationException)
                {
                    // the list of open windows changed meanwhile: look again at the next tick
                }
            }, null, 1000, 1000);
            return new AdaptorReset(timer.Dispose);
        }

        private static void AdaptorAnswer(Form form, string button)
        {
            Func<Control, IEnumerable<Control>> all = null;
            all = control => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(all(c)));
            // A message box draws its text itself (Mono keeps it in a field).
            var message = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var texts = all(form).Where(c => c.Visible && !(c is Button)).Select(c => c.Text)
                .Concat(new[] { message == null ? null : (string)message.GetValue(form) })
                .Where(t => !string.IsNullOrEmpty(t)).Select(t => t.Replace("\r", string.Empty).Replace("\n", " "));
            var buttons = all(form).OfType<Button>().Where(b => b.Visible).ToList();
            var target = buttons.FirstOrDefault(b => b.Text == button) ?? form.AcceptButton as Button
                         ?? buttons.FirstOrDefault(b => new[] { "Yes", "&Yes", "OK" }.Contains(b.Text));
            Console.WriteLine("[window] " + form.Text + " | " + string.Join(" | ", texts));
            Console.WriteLine("[window] buttons: " + string.Join(", ", buttons.Select(b => b.Text)) + " -> " + (target == null ? "closed" : target.Text));
            if (target != null)
                target.PerformClick();
            else
                form.Close();
        }

        /// <summary>Takes "--click button" off the arguments; the button, or null without it.</summary>
        private static string AdaptorClick(ref string[] args)
        {
            var index = Array.IndexOf(args, "--click");
            if (index < 0 || index + 1 >= args.Length)
                return null;
            var button = args[index + 1];
            args = args.Take(index).Concat(args.Skip(index + 2)).ToArray();
            return button;
        }

        private sealed class AdaptorReset : IDisposable
        {
            private readonly Action _reset;

            public AdaptorReset(Action reset)
            {
                _reset = reset;
            }

            public void Dispose()
            {
                _reset();
            }
        }
    }
}
