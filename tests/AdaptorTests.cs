/*
 * Sends ELSTER filings through the application adaptor and the ELStAM adapter, then checks what
 * they stored by reading the data server at the test's data path. xUnit builds a new instance for
 * each test, so each test gets its own lower-case data path, whose configuration already holds a
 * copied certificate and the PIN. It also gets a DialogUser whose timer answers every dialog the
 * components open. Metadata, Client, Elster, Lsta and ElstamRegistration build the XML strings the
 * adaptor takes. Status, Field and CaseCount each open their own data server and dispose it again,
 * so they read what the adaptor has stored by then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.ElsterAppAdaptor;
using Lannetra.Components.ElsterAppAdaptor.Contrib;
using Microsoft.Win32;
using Xunit;
using ErrorCode = Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ErrorCode;
using StatusIDs = Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs;

namespace Elster.Tests
{
    /// <summary>
    /// Filings stored and sent as the host does through the application adaptor (AppAdaptor,
    /// AdaptorTools) and the ELStAM adapter, with a user who answers the dialogs.
    /// </summary>
    public class AdaptorTests : IDisposable
    {
        /// <summary>
        /// Default namespace of every Elster document that the Elster helper builds.
        /// </summary>
        private const string V11 = "http://www.elster.de/elsterxml/schema/v11";
        /// <summary>
        /// Namespace of the Anmeldungssteuern payload in Lsta.
        /// </summary>
        private const string Lsta2024 = "http://finkonsens.de/elster/elsteranmeldung/lsta/v2024";
        /// <summary>
        /// Written into the ELSTER configuration of each data path, next to the certificate.
        /// </summary>
        private const string Pin = "123456";

        /// <summary>A tax number of the Bavarian test tax office.</summary>
        private const string TestTaxNumber = "9198081508155";

        /// <summary>The test marker the application puts into test filings.</summary>
        private const string TestMarker = "700000004";

        /// <summary>
        /// Every helper that opens the data server uses this path, and Metadata and Client hand it
        /// to the components, so both sides see the same store.
        /// </summary>
        private readonly string _dataPath;
        /// <summary>
        /// Its timer starts at construction, so dialogs that come up at any point in a test are
        /// read and answered.
        /// </summary>
        private readonly DialogUser _user = new DialogUser();

        /// <summary>
        /// Registers the runtime first and then builds the data path and its configuration, before
        /// any test body runs.
        /// </summary>
        public AdaptorTests()
        {
            InstallVcRuntime();
            _dataPath = NewDataPath();
        }

        /// <summary>
        /// Only stops the dialog timer; the registry keys and folders stay behind.
        /// </summary>
        public void Dispose()
        {
            _user.Dispose();
        }

        // ---- storing and sending ----

        [Fact]
        public void LstaIsStoredAndSentWithoutTheWizard()
        {
            string guids;
            ErrorCode errorCode;
            string errorText;
            // A list is sent as test filings when the test switch of the installation is on.
            using (var options = Registry.CurrentUser.CreateSubKey(@"Software\Tallatix\Elektronische Steueranmeldung\Optionen"))
            {
                options.SetValue("Testmerker", 1);
                try
                {
                    // The filing has an empty test marker, like the one
                    // TestTaxOfficeWithoutTestMarkerIsBlocked sends, but here the test switch is
                    // set, so the same tax number leads to a successful send instead of a refusal.
                    new AppAdaptor().SetDataList(Metadata("loge32"), new[] { Lsta(string.Empty) }, IntPtr.Zero, out guids, out errorCode, out errorText);
                }
                finally
                {
                    // Done in finally so that the switch is off for later tests even when
                    // SetDataList throws; the key itself stays.
                    options.DeleteValue("Testmerker");
                }
            }

            Assert.Equal(ErrorCode.Success, errorCode);
            // The returned list holds one GUID element per stored filing; only one filing was
            // passed, so the first is the one to check.
            var guid = new Guid(XElement.Parse(guids).Element("GUID").Value);
            Assert.Equal(StatusIDs.Successful, Status(guid));
            var ticket = Field(guid, "TransferTicket");
            // The transfer ticket names the file that arrives in the server's inbox folder, which
            // shows that the filing actually went out.
            Assert.True(File.Exists(Path.Combine(TestEnvironment.DataDir, "ElsterServer", "Eingang", ticket + ".xml")));
            // The fields are joined with ";" and the email is empty, so the expected text ends in
            // ";". The values match the DatenLieferant block of Lsta and the firm data of
            // Metadata.
            Assert.Equal("Muster GmbH;Hauptstr. 1;80333;München;", Field(guid, "DatLiefName") + ";" + Field(guid, "DatLiefStrasse") + ";"
                + Field(guid, "DatLiefPlz") + ";" + Field(guid, "DatLiefOrt") + ";" + Field(guid, "DatLiefEmail"));
        }

        [Fact]
        public void LstaForTheOutboxIsStoredButNotSent()
        {
            string guid;
            ErrorCode errorCode;
            string errorText;
            // outbox: true puts "1" into the Outbox element, and the filing carries the test
            // marker.
            new AppAdaptor().SetData(Metadata("loge32", outbox: true), Lsta(TestMarker), IntPtr.Zero, out guid, out errorCode, out errorText);

            Assert.Equal(ErrorCode.Success, errorCode);
            var stored = new Guid(XElement.Parse(guid).Element("GUID").Value);
            // Ready together with an empty ticket below shows that the filing was stored but never
            // transmitted.
            Assert.Equal(StatusIDs.Ready, Status(stored));
            Assert.Equal(string.Empty, Field(stored, "TransferTicket"));
            // Both texts are only known from the dialogs that DialogUser recorded and closed.
            Assert.Contains(_user.Seen, text => text.Contains("Der Testzustand ist von der Anwendung aktiviert worden"));
            Assert.Contains(_user.Seen, text => text.Contains("in den Ausgangskorb der ELSTER Zentrale gelegt"));
        }

        // ---- refusals ----

        [Fact]
        public void FilingOfAnUnknownCallingProgramIsRefused()
        {
            string guid;
            ErrorCode errorCode;
            string errorText;
            // "wl" as program name, where the other tests use "loge32".
            new AppAdaptor().SetData(Metadata("wl"), Lsta(TestMarker), IntPtr.Zero, out guid, out errorCode, out errorText);

            Assert.Equal(ErrorCode.ErrUnknownProgram, errorCode);
            // On refusal no GUID XML comes back at all, only an empty string.
            Assert.Equal(string.Empty, guid);
            Assert.Contains(_user.Seen, text => text.Contains("für die aufrufende Anwendung noch nicht freigegeben"));
            // Nothing may be stored for a refused filing.
            Assert.Equal(0, CaseCount());
        }

        [Fact]
        public void TestTaxOfficeWithoutTestMarkerIsBlocked()
        {
            string guid;
            ErrorCode errorCode;
            string errorText;
            // A tax number of the test tax office with an empty test marker and no test switch in
            // the registry.
            new AppAdaptor().SetData(Metadata("loge32"), Lsta(string.Empty), IntPtr.Zero, out guid, out errorCode, out errorText);

            Assert.Equal(ErrorCode.UsingTestmerkerWithNoTestmarker, errorCode);
            Assert.Contains(_user.Seen, text => text.Contains("einem Testfinanzamt zugeordnet"));
            // The block happens before anything is stored.
            Assert.Equal(0, CaseCount());
        }

        // ---- ELStAM ----

        [Fact]
        public void ElstamRegistrationIsAddedSentAndReported()
        {
            // Compared with the exact button text, mnemonic ampersand included. It stays set for
            // every later dialog in this test.
            _user.Answer = "&Senden";
            using (var adapter = new ElsterApplicationAdapter())
            {
                adapter.Prepare(Client("loge32"));
                // The second argument is the employee list stored alongside the ELStAM request.
                var guid = adapter.AddNew(ElstamRegistration(), "<Employees><Employee id=\"1\"><Surname>Muster</Surname></Employee></Employees>");

                // The send dialog is answered by DialogUser through the "&Senden" button.
                adapter.Send(IntPtr.Zero, guid);

                var info = adapter.CreateInfo(guid);
                Assert.Equal(StatusIDs.Successful, info.Status);
                // A sent filing gets a ticket of 32 lower-case hex digits.
                Assert.Matches("^[0-9a-f]{32}$", info.TransferTicket);
                Assert.Contains("ArbeitnehmerAnmeldenRequest", info.Data);
            }
            // StartsWith matches the window title, because each recorded entry begins with it.
            Assert.Contains(_user.Seen, text => text.StartsWith("Tallatix ELSTER ELStAM Arbeitnehmer anmelden"));
        }

        [Fact]
        public void ElstamChangeListRequestIsStoredWithItsTaxType()
        {
            using (var adapter = new ElsterApplicationAdapter())
            {
                adapter.Prepare(Client("loge32"));
                // The adaptor stores the Datenabholung in its V3 namespace.
                var guid = adapter.AddNew(Elster("ElsterDatenabholung", "ElsterLohn2Daten", string.Empty, "<Empfaenger id=\"L\">9</Empfaenger>",
                    "<Datenabholung version=\"31\"><Anfrage anforderungsticket=\"0123\" agstnr=\"" + TestTaxNumber + "\" /></Datenabholung>"), "<Employees />");

                using (var dataServer = DataServerProvider.GetInitializedDataServer(_dataPath))
                {
                    // The tax type is read back from the store and follows from the Verfahren and
                    // DatenArt given to AddNew.
                    Assert.Equal(Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.TaxType.ElstamAenListAbh, DataServerProvider.GetTaxType(dataServer, guid));
                    // Neither the client nor the Elster document carries a year, so the stored
                    // year is expected to be the current one.
                    Assert.Equal(DateTime.Now.Year, DataServerProvider.GetYear(dataServer, guid));
                }
            }
        }

        // ---- helpers ----

        /// <summary>The Visual C++ runtime as its setup registers it.</summary>
        private static void InstallVcRuntime()
        {
            // Both platform keys get the same values.
            foreach (var platform in new[] { "x86", "x64" })
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + platform))
                {
                    key.SetValue("Installed", 1);
                    key.SetValue("Major", 14);
                    key.SetValue("Minor", 40);
                }
            }
        }

        /// <summary>A data path (lower case, as the adaptor writes it) whose ELSTER configuration holds a certificate.</summary>
        private static string NewDataPath()
        {
            var dataPath = TestEnvironment.NewFolder("adaptor").ToLowerInvariant();
            Directory.CreateDirectory(dataPath);
            var certificate = Path.Combine(dataPath, "firma.pfx");
            // The configuration below points at this copy inside the data path, not at the shared
            // test certificate.
            File.Copy(TestEnvironment.CertificateFile(), certificate);
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath))
            {
                var config = ConfigDataProvider.Create(dataServer);
                // Each certificate is a HistoryItem whose value is the file path.
                config.SetSoftwareCertificates(new[] { new XElement("HistoryItem", certificate) });
                config.Pin = Pin;
                config.Save(dataServer);
            }
            return dataPath;
        }

        /// <summary>
        /// Firma1, Strasse, Plz and Ort are what LstaIsStoredAndSentWithoutTheWizard expects in the
        /// DatLief fields. DatWVonJahr 2024 and VonMonat 3 match Jahr 2024 and Zeitraum 03 in Lsta.
        /// Outbox is the only part that changes between calls, apart from the program name.
        /// </summary>
        private string Metadata(string program, bool outbox = false)
        {
            return new XElement("ElsDat",
                new XElement("PgmName", program), new XElement("AppId", "lg"), new XElement("DataPath", _dataPath),
                new XElement("Outbox", outbox ? "1" : "0"), new XElement("Preview", "0"),
                new XElement("FirmaId", "7"), new XElement("FirmaGuid", "5f0c3c1e-7a4b-4c59-9a51-0c2e8f6d1b22"),
                new XElement("Firma1", "Muster GmbH"), new XElement("Strasse", "Hauptstr. 1"), new XElement("Plz", "80333"),
                new XElement("Ort", "München"), new XElement("SteuerNr", TestTaxNumber), new XElement("BundesLand", "1"),
                new XElement("DatWVonJahr", "2024"), new XElement("VonMonat", "3")).ToString();
        }

        /// <summary>
        /// The ELStAM adapter's equivalent of Metadata, with an empty DbUser element and a DbPwd
        /// value.
        /// </summary>
        private string Client(string program)
        {
            return new XElement("passportClient", new XElement("AppId", "lg"), new XElement("DataPath", _dataPath),
                new XElement("PgmName", program), new XElement("FirmaId", "7"), new XElement("Firma1", "Muster GmbH"),
                new XElement("Strasse", "Hauptstr. 1"), new XElement("Plz", "80333"), new XElement("Ort", "München"),
                new XElement("DbUser"), new XElement("DbPwd", "geheim")).ToString();
        }

        /// <summary>
        /// Built by string concatenation without escaping: testMarker goes in as element text,
        /// while empfaenger and nutzdaten go in as raw markup and must be well-formed fragments.
        /// </summary>
        private static string Elster(string verfahren, string datenArt, string testMarker, string empfaenger, string nutzdaten)
        {
            return "<Elster xmlns=\"" + V11 + "\"><TransferHeader version=\"11\"><Verfahren>" + verfahren + "</Verfahren><DatenArt>" + datenArt +
                   "</DatenArt><Vorgang>send-Auth</Vorgang><Testmerker>" + testMarker + "</Testmerker><HerstellerID /><DatenLieferant /></TransferHeader>" +
                   "<DatenTeil><Nutzdatenblock><NutzdatenHeader version=\"11\"><NutzdatenTicket>1</NutzdatenTicket>" + empfaenger +
                   "<Hersteller><ProduktName>Lohn</ProduktName><ProduktVersion>24.1</ProduktVersion></Hersteller><DatenLieferant /></NutzdatenHeader>" +
                   "<Nutzdaten>" + nutzdaten + "</Nutzdaten></Nutzdatenblock></DatenTeil></Elster>";
        }

        /// <summary>
        /// A March 2024 wage tax filing for TestTaxNumber with Kz86 1 and Kz42 1000.00. The caller
        /// chooses the test marker.
        /// </summary>
        private static string Lsta(string testMarker)
        {
            return Elster("ElsterAnmeldung", "LStA", testMarker, "<Empfaenger id=\"F\" />", "<Anmeldungssteuern xmlns=\"" + Lsta2024 + "\" version=\"2024\"><DatenLieferant><Name>Muster GmbH</Name>" +
                          "<Strasse>Hauptstr. 1</Strasse><PLZ>80333</PLZ><Ort>München</Ort><Email /></DatenLieferant><Erstellungsdatum />" +
                          "<Steuerfall><Lohnsteueranmeldung><Jahr>2024</Jahr><Zeitraum>03</Zeitraum><Steuernummer>" + TestTaxNumber +
                          "</Steuernummer><Kz86>1</Kz86><Kz42>1000.00</Kz42></Lohnsteueranmeldung></Steuerfall></Anmeldungssteuern>");
        }

        /// <summary>
        /// An ELStAM registration of a single IdNr with an empty test marker, addressed to
        /// recipient L with the value 9.
        /// </summary>
        private static string ElstamRegistration()
        {
            return Elster("ElsterLohn2", "ElstamAn", string.Empty, "<Empfaenger id=\"L\">9</Empfaenger>", "<ArbeitnehmerAnmeldenRequest xmlns=\"http://www.elster.de/elo2/datenuebermittler/ArbeitnehmerAnmeldenRequest/2015\">" +
                                              "<IdNr>12345678903</IdNr></ArbeitnehmerAnmeldenRequest>");
        }

        /// <summary>
        /// Opens its own data server for the one read and disposes it afterwards.
        /// </summary>
        private StatusIDs Status(Guid guid)
        {
            using (var dataServer = DataServerProvider.GetInitializedDataServer(_dataPath))
            {
                return DataServerProvider.GetStatus(dataServer, guid);
            }
        }

        private string Field(Guid guid, string field)
        {
            using (var dataServer = DataServerProvider.GetInitializedDataServer(_dataPath))
            {
                return DataServerProvider.GetField(dataServer, guid, field);
            }
        }

        private int CaseCount()
        {
            using (var dataServer = DataServerProvider.GetInitializedDataServer(_dataPath))
            {
                long count;
                // The data server reports the count through a long out parameter, which is
                // narrowed to int for Assert.Equal(0, ...).
                dataServer.GetTaxDataCount(out count);
                return (int)count;
            }
        }

        /// <summary>
        /// The user at the screen: each dialog the components open is read (window title and
        /// texts) and answered with the button named by Answer when it has one, otherwise with
        /// the default button (OK) or by closing it.
        /// </summary>
        private sealed class DialogUser : IDisposable
        {
            /// <summary>
            /// Respond adds entries on the dialogs' UI thread while tests read Seen on their own
            /// thread, so every access locks the list.
            /// </summary>
            private readonly List<string> _seen = new List<string>();
            /// <summary>
            /// Forms stay in the set after they close, so each form is answered at most once.
            /// </summary>
            private readonly HashSet<Form> _answered = new HashSet<Form>();
            private readonly System.Threading.Timer _timer;

            public DialogUser()
            {
                // Looks first after 300 ms and then every 300 ms, on a thread-pool thread.
                _timer = new System.Threading.Timer(Look, null, 300, 300);
            }

            public string Answer { get; set; }

            public IList<string> Seen
            {
                // Returns a copy taken under the lock, so a test can enumerate it while new
                // dialogs are still being recorded.
                get { lock (_seen) return _seen.ToList(); }
            }

            public void Dispose()
            {
                _timer.Dispose();
            }

            private void Look(object state)
            {
                try
                {
                    // ToArray takes a snapshot of the open forms before filtering; forms that are
                    // not yet visible are left for a later tick.
                    foreach (var form in Application.OpenForms.Cast<Form>().ToArray().Where(f => f.Visible && !_answered.Contains(f)))
                    {
                        // Marked before BeginInvoke, so the next tick does not queue the same form
                        // again while its response is still pending.
                        _answered.Add(form);
                        // Controls must be touched on the form's own thread, and BeginInvoke
                        // returns at once, so the timer thread does not wait on a modal message
                        // loop.
                        form.BeginInvoke((Action)(() => Respond(form)));
                    }
                }
                catch (Exception)
                {
                    // The forms changed meanwhile; look again next time.
                }
            }

            private void Respond(Form form)
            {
                // A message box draws its text itself (Mono keeps it in a field).
                var message = form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Collects the Text of every descendant control plus the message-box field, where
                // it exists. A null field value and empty texts are dropped by the filter.
                var texts = All(form).Select(c => c.Text).Concat(new[] { message == null ? null : (string)message.GetValue(form) })
                    .Where(t => !string.IsNullOrEmpty(t));
                lock (_seen)
                    _seen.Add(form.Text + "\n" + string.Join("\n", texts));

                var buttons = All(form).OfType<Button>().Where(b => b.Visible).ToList();
                // Chosen in this order: a visible button whose text equals Answer, then the form's
                // AcceptButton, then a visible yes/OK button. For example, with Answer "&Senden"
                // and buttons "&Senden" and "Abbrechen", "&Senden" is clicked. With Answer null no
                // text matches, so the default button decides.
                var button = buttons.FirstOrDefault(b => b.Text == Answer) ?? form.AcceptButton as Button
                             ?? buttons.FirstOrDefault(b => new[] { "Yes", "&Yes", "Ja", "&Ja", "OK" }.Contains(b.Text));
                if (button != null)
                    button.PerformClick();
                else
                    form.Close();
            }

            /// <summary>
            /// Depth-first, each control before its children, so nested buttons and labels are
            /// found too.
            /// </summary>
            private static IEnumerable<Control> All(Control control)
            {
                foreach (Control child in control.Controls)
                {
                    yield return child;
                    foreach (var grandChild in All(child))
                        yield return grandChild;
                }
            }
        }
    }
}
