/*
 * Tests how stored tax cases and filings become preview items, print field values and PDFs. Each
 * test gets a fresh data server in its own folder and German culture, and Dispose undoes both.
 * Helpers build the case XML the data server stores, from an administration part and ELSTER data
 * blocks, and write empty form files under Formulare for tests that expect a form path. The amount
 * and date strings in the assertions depend on that culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterBsObjectLibrary;
using Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator;
using Xunit;

namespace Elster.Tests
{
    /// <summary>
    /// The preview/print item list (ElsterBSView) of stored cases and filings, the print data the
    /// print engine's form fields get (ElsterPrint), and the PDF export through the print-engine
    /// stand-in.
    /// </summary>
    public class BsObjectTests : IDisposable
    {
        /// <summary>
        /// Namespaces of the ELSTER envelope and of the two payload schemas that the block helpers
        /// use.
        /// </summary>
        private const string V11 = "http://www.elster.de/elsterxml/schema/v11";
        private const string Ustva2024 = "http://finkonsens.de/elster/elsteranmeldung/ustva/v2024";
        private const string Lstb2024 = "http://finkonsens.de/rms/elo/lstb/v202401";

        private readonly IDataServer _dataServer;
        /// <summary>
        /// Field initialisers run before the constructor body, so this holds the culture from
        /// before the switch, which Dispose puts back.
        /// </summary>
        private readonly CultureInfo _culture = Thread.CurrentThread.CurrentCulture;

        public BsObjectTests()
        {
            // The host runs with German regional settings; amounts are formatted for them.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            // xUnit builds a new instance per test, so each test gets its own folder and data
            // server.
            _dataServer = DataServerProvider.GetInitializedDataServer(TestEnvironment.NewFolder("bsobject"));
        }

        public void Dispose()
        {
            _dataServer.Dispose();
            Thread.CurrentThread.CurrentCulture = _culture;
        }

        [Fact]
        public void Load_AcceptedCase_GivesTheResultTextView()
        {
            // The case status and the Result field select the text item, whose content is the
            // Result text word for word.
            var guid = StoreCase("SENT_AND_ACCEPTED", UstvaBlock("NT1", "1000", "190.00"));
            SetField(guid, "Result", "Die Daten wurden angenommen.");
            var form = Placeholder("elsUStVA.vmb");

            using (var view = new ElsterBSView())
            {
                view.Init("", "", _dataServer);
                view.Load(guid);

                var item = Assert.Single(view.ListTaxViews);
                Assert.Equal(TaxViewType.Text, item.ViewType);
                Assert.Equal(ElsterDbDeclarations.PrintActionType.Displayable, item.ActionType);
                Assert.Equal("Die Daten wurden angenommen.", item.Content);
                // PrintForm is the path that Placeholder wrote under Formulare.
                Assert.Equal(form, item.PrintForm);
                Assert.Equal(guid, item.SendingId);
                // The caption is built from KorbInfo/DateDelivered in Case, formatted as day,
                // month and year.
                Assert.StartsWith("versendet am: 10.04.2024", view.Caption);
            }
        }

        [Fact]
        public void Load_CaseWithStoredPdfProtocol_GivesThePdfView()
        {
            var guid = StoreCase("SENT_AND_NOT_ACCEPTED", UstvaBlock("NT1", "1000", "190.00"));
            SetField(guid, "PdfProtocol2", "%PDF-1.4 Protokoll");

            using (var view = new ElsterBSView())
            {
                view.Init("", "", _dataServer);
                // Load also accepts a GuidList XML with GUID elements, not only a bare GUID.
                view.Load("<GuidList><GUID>" + guid + "</GUID></GuidList>");

                var item = Assert.Single(view.ListTaxViews);
                Assert.Equal(TaxViewType.Pdf, item.ViewType);
                // The stored PdfProtocol2 text comes back as its UTF-8 bytes.
                Assert.Equal(Encoding.UTF8.GetBytes("%PDF-1.4 Protokoll"), (byte[])item.Content);
            }
        }

        [Fact]
        public void Load_CaseWithoutPdfProtocol_GivesTheProtocolForThePrintEngine()
        {
            var guid = StoreCase("SENT_AND_NOT_ACCEPTED", UstvaBlock("NT1", "1000", "190.00"));
            SetField(guid, "Protocol", "<Protokoll>abgelehnt</Protokoll>");

            using (var view = new ElsterBSView())
            {
                view.Init("", "", _dataServer);
                view.Load(guid);

                var item = Assert.Single(view.ListTaxViews);
                Assert.Equal(TaxViewType.DruckNT, item.ViewType);
                // Without a PDF protocol, the Protocol XML goes to the print engine as UTF-8 bytes
                // in a DruckNT item.
                Assert.Equal("<Protokoll>abgelehnt</Protokoll>", Encoding.UTF8.GetString((byte[])item.Content));
            }
        }

        [Fact]
        public void Init2_SplitsAFilingIntoOneItemPerReturn()
        {
            // Two Nutzdatenblock elements in one filing, and the view makes one item for each.
            var filing = Filing("CREATED", UstvaBlock("NT1", "1000", "190.00") + UstvaBlock("NT2", "2000", "380.00"));

            using (var view = new ElsterBSView())
            {
                view.Init("", "", _dataServer);
                view.Init2(filing, "elsUStVA.vmb", "ustva", "20240410120000", ElsterDbDeclarations.PrintActionType.Display);

                Assert.Equal(2, view.ListTaxViews.Count);
                Assert.All(view.ListTaxViews, item => Assert.Equal(TaxViewType.DruckNT, item.ViewType));
                Assert.Contains("<NutzdatenTicket>NT1</NutzdatenTicket>", (string)view.ListTaxViews[0].Content);
                Assert.Contains("<Kz81>2000</Kz81>", (string)view.ListTaxViews[1].Content);
                // Each item holds only its own block: the second has the NT2 amounts and no trace
                // of the first ticket.
                Assert.DoesNotContain("NT1", (string)view.ListTaxViews[1].Content);
                // For a created filing the caption comes from the timestamp argument to Init2, not
                // from the stored case.
                Assert.Equal("erstellt am: 10.04.2024 12:00:00", view.Caption);
            }
        }

        [Fact]
        public void Init2_SplitsAnLstbFilingIntoOneItemPerCertificateAfterTheOverview()
        {
            // The second certificate's Anweisung art is Korrektur, which adds the suffix to its
            // display name and sets IsCorrection.
            var filing = Filing("SENT", LstbBlock("NT1", "Neu", "Muster", "Max", "4711") + LstbBlock("NT2", "Korrektur", "Beispiel", "Erika", "4712"));
            var form = Path.Combine(FormsFolder, "elsLStB.vmb");

            using (var view = new ElsterBSView())
            {
                view.Init("", "", _dataServer);
                view.Init2(filing, form, "lstb", "20250210093000", ElsterDbDeclarations.PrintActionType.Display);

                Assert.Equal(new[] { "Übertragungsprotokoll", "Muster, Max", "Beispiel, Erika (Korrektur)" }, view.ListTaxViews.Select(i => i.DisplayName));
                // The overview item uses a form from the same folder, with Overview added to the
                // file name.
                Assert.Equal(Path.Combine(FormsFolder, "elsLStBOverview.vmb"), view.ListTaxViews[0].PrintForm);
                Assert.Equal(form, view.ListTaxViews[2].PrintForm);
                // 4712 appears in the block only at the end of the KmId, so the personnel number
                // is taken from there.
                Assert.Contains("<PersonnelNumber>4712</PersonnelNumber>", (string)view.ListTaxViews[2].Content);
                Assert.Contains("<IsCorrection>true</IsCorrection>", (string)view.ListTaxViews[2].Content);
            }
        }

        [Fact]
        public void ElsterPrint_GivesTheFormFieldsOfAnUstvaTheirValues()
        {
            var print = new ElsterPrint(Guid.NewGuid().ToString(), _dataServer);
            // The case XML goes straight to SetPrintData without being stored first.
            print.SetPrintData(Case(Guid.NewGuid(), "SENT", UstvaBlock("NT1", "12345", "2345.67")).ToString());

            // An empty string is the expected GetPrintXML result for this form.
            Assert.Equal("", print.GetPrintXML("UStVA", "elsUStVA.vmb"));
            Assert.Equal("Muster GmbH", print.Get("F", 1));
            // Built from the block's Jahr and Zeitraum, with the month named in German.
            Assert.Equal("März 2024", print.Get("B", 11));
            Assert.False(print.XMLBool("Bericht/BenoetigtHinweis"));
            // The order matters: the flag under Bericht/BenoetigtHinweis is false before this call
            // and true after it, so GetZeitanzeige sets it.
            Assert.Equal("1. Quartal 2024", print.GetZeitanzeige("41", "2024"));
            Assert.True(print.XMLBool("Bericht/BenoetigtHinweis"));
            // Kz83 comes back formatted for de-DE, with a thousands dot and a decimal comma.
            Assert.Equal("2.345,67", print.FormatCurrency(0, 0, print.GetCurrencyValue("U", 83, 0)));
            // For this case, P 99 is the banner repeated three times.
            Assert.Equal("***Testfall***   ***Testfall***   ***Testfall***", print.Get("P", 99));
            Assert.False(print.IsOption("IsSupervisor"));
        }

        [Fact]
        public void ExportPdf_PrintsAStoredCaseThroughThePrintEngine()
        {
            var guid = StoreCase("SENT", UstvaBlock("NT1", "12345", "2345.67"));
            Placeholder("elsUStVA.vmb");
            var pdf = Path.Combine(TestEnvironment.NewFolder("pdf"), "ustva.pdf");

            // Needs both the stored case and the blank form file written just above.
            Assert.True(new PdfGenerator().ExportPdf(guid, pdf, ElsterDbDeclarations.TaxType.Ustva, ElsterDbDeclarations.PrintActionType.Send, _dataServer));

            // Read as ISO-8859-1 so that each byte maps to one character and the umlaut in the
            // period text can be matched.
            var text = Encoding.GetEncoding("iso-8859-1").GetString(File.ReadAllBytes(pdf));
            Assert.StartsWith("%PDF-1.4", text);
            Assert.Contains("(Unternehmen: Muster GmbH) '", text);
            // Kz81 12345 is printed in de-DE form as 12.345,00.
            Assert.Contains("(Kz81: 12.345,00) '", text);
            Assert.Contains("(Zeitraum: März 2024) '", text);
            Assert.EndsWith("%%EOF\n", text);
        }

        [Fact]
        public void PreviewObject_GivesEricsPreviewPdf()
        {
            // With a 13-digit tax number the filing is expected to pass ERiC's check, so a PDF
            // preview is produced.
            var preview = PreviewObject.Create(Payload("9198011310010"));

            Assert.Equal(TaxViewType.Pdf, preview.ViewType);
            Assert.StartsWith(Path.Combine(TestEnvironment.DataDir, "ElsterPrint"), preview.Pdf);
            Assert.StartsWith("%PDF", File.ReadAllText(preview.Pdf));
        }

        [Fact]
        public void PreviewObject_ListsTheRuleCheckErrorsWhenEricRefusesThePreview()
        {
            // A 5-digit tax number fails the rule check, and the HTML error list then sits in the
            // Pdf property instead of a file path.
            var preview = PreviewObject.Create(Payload("12345"));

            Assert.Equal(TaxViewType.PlausibilityError, preview.ViewType);
            Assert.Contains("<LI>610001035, <STRONG><FONT color=\"red\">Die Steuernummer muss aus 13 Ziffern bestehen.</FONT></STRONG></LI>", preview.Pdf);
        }

        private static string FormsFolder
        {
            get { return Path.Combine(TestEnvironment.Root, "Formulare"); }
        }

        /// <summary>The engine's form templates are not shipped: a blank file stands in for one.</summary>
        private static string Placeholder(string name)
        {
            var path = Path.Combine(FormsFolder, name);
            File.WriteAllText(path, string.Empty);
            return path;
        }

        private string StoreCase(string status, string blocks)
        {
            // A case built with Guid.Empty has no GUID element, so the data server assigns one and
            // reports it in guidXml.
            string guidXml = null, errorText = null;
            var errorCode = default(ElsterDbDeclarations.ErrorCode);
            _dataServer.SetData(ElsterDbDeclarations.DataProviderActionType.GetTaxCase, "", ref guidXml, "",
                Case(Guid.Empty, status, blocks).ToString(), ref errorCode, ref errorText);
            Assert.Equal(ElsterDbDeclarations.ErrorCode.Success, errorCode);
            // The reply is XML with a GUID child element.
            return XElement.Parse(guidXml).Element("GUID").Value;
        }

        private void SetField(string guid, string field, string value)
        {
            string errorText = null;
            var errorCode = default(ElsterDbDeclarations.ErrorCode);
            // Writes one field of the stored case; the tests check its effect through the view
            // rather than through the error outputs.
            _dataServer.SetSingleTaxDataField(guid, field, value, ref errorCode, ref errorText);
        }

        private static string Filing(string status, string blocks)
        {
            // A filing is the case wrapped in ElsterDaten, with a new GUID of its own.
            return new XElement("ElsterDaten", Case(Guid.NewGuid(), status, blocks)).ToString();
        }

        /// <summary>A tax case as the host stores it: administration data and the ELSTER data.</summary>
        private static XElement Case(Guid guid, string status, string blocks)
        {
            // DatenArt follows the blocks: any block containing Lohnsteuerbescheinigung makes it
            // LStB, otherwise UStVA. The status goes into KorbInfo/Status.
            return XElement.Parse(
                "<Steuerdaten>" + (guid == Guid.Empty ? "" : "<GUID>" + guid + "</GUID>") +
                "<Verwaltung><LX_Elsa><Firma1>Muster GmbH</Firma1><SteuerNr>11310010</SteuerNr><FaName>Finanzamt Musterstadt</FaName><BundesLand>5</BundesLand></LX_Elsa>" +
                "<KorbInfo><Status>" + status + "</Status><DateDelivered>20240410120000</DateDelivered><Year>2024</Year><Code>3</Code></KorbInfo>" +
                "<Parameter><Testmerker>700000004</Testmerker></Parameter>" +
                "<SendungsLieferant><Name>Muster GmbH</Name><Strasse>Hauptstr. 1</Strasse><Plz>12345</Plz><Ort>Musterstadt</Ort></SendungsLieferant></Verwaltung>" +
                "<RealData><Elster xmlns=\"" + V11 + "\"><TransferHeader version=\"11\"><Verfahren>ElsterAnmeldung</Verfahren><DatenArt>" +
                (blocks.Contains("Lohnsteuerbescheinigung") ? "LStB" : "UStVA") + "</DatenArt><Vorgang>send-Auth</Vorgang>" +
                "<TransferTicket>et4711</TransferTicket><Testmerker>700000004</Testmerker><HerstellerID>74931</HerstellerID><EingangsDatum>20250210093000</EingangsDatum></TransferHeader>" +
                "<DatenTeil>" + blocks + "</DatenTeil></Elster></RealData></Steuerdaten>");
        }

        /// <summary>A filing as the adaptor hands it to the preview: the ELSTER data with its headers.</summary>
        private static string Payload(string steuernummer)
        {
            // Unlike Case, there is no administration part, only the ELSTER envelope with a
            // DatenLieferant line and one UStVA block whose tax number varies.
            return "<Elster xmlns=\"" + V11 + "\"><TransferHeader version=\"11\"><Verfahren>ElsterAnmeldung</Verfahren><DatenArt>UStVA</DatenArt>" +
                "<Vorgang>send-Auth</Vorgang><Testmerker>700000004</Testmerker><HerstellerID>74931</HerstellerID><DatenLieferant>Muster GmbH;Hauptstr. 1;12345;Musterstadt;;</DatenLieferant></TransferHeader>" +
                "<DatenTeil>" + UstvaBlock("1", "1000", "190.00", steuernummer) + "</DatenTeil></Elster>";
        }

        /// <summary>
        /// Jahr and Zeitraum are the same in every block, while the ticket, Kz81, Kz83 and tax
        /// number vary.
        /// </summary>
        private static string UstvaBlock(string ticket, string kz81, string kz83, string steuernummer = "9198011310010")
        {
            return Header(ticket) + "<Nutzdaten><Anmeldungssteuern xmlns=\"" + Ustva2024 + "\" version=\"2024\">" +
                "<DatenLieferant><Name>Muster GmbH</Name><Strasse>Hauptstr. 1</Strasse><PLZ>12345</PLZ><Ort>Musterstadt</Ort></DatenLieferant>" +
                "<Erstellungsdatum>20240410</Erstellungsdatum><Steuerfall><Umsatzsteuervoranmeldung><Jahr>2024</Jahr><Zeitraum>03</Zeitraum>" +
                "<Steuernummer>" + steuernummer + "</Steuernummer><Kz09>74931</Kz09><Kz81>" + kz81 + "</Kz81><Kz83>" + kz83 + "</Kz83>" +
                "</Umsatzsteuervoranmeldung></Steuerfall></Anmeldungssteuern></Nutzdaten></Nutzdatenblock>";
        }

        private static string LstbBlock(string ticket, string instruction, string name, string firstName, string personnelNumber)
        {
            // The personnel number goes only into the last KmId segment, and the Anweisung art
            // carries the instruction, such as Neu or Korrektur.
            return Header(ticket) + "<Nutzdaten><Lohnsteuerbescheinigung xmlns=\"" + Lstb2024 + "\" version=\"202401\">" +
                "<Anweisung art=\"" + instruction + "\"><KmId>2024204-51795-202401-92304-UZ-446-K9-" + personnelNumber + "</KmId></Anweisung>" +
                "<Allgemein><Person><Familienname><Name>" + name + "</Name><Vorname>" + firstName + "</Vorname></Familienname></Person><IdNr>02476291358</IdNr></Allgemein>" +
                "<Dauer jahr=\"2024\"><Anfang>0101</Anfang><Ende>3112</Ende></Dauer></Lohnsteuerbescheinigung></Nutzdaten></Nutzdatenblock>";
        }

        private static string Header(string ticket)
        {
            // Every block starts with the same header apart from its ticket; the Nutzdatenblock
            // opened here is closed by the block helpers.
            return "<Nutzdatenblock><NutzdatenHeader version=\"11\"><NutzdatenTicket>" + ticket + "</NutzdatenTicket>" +
                "<Empfaenger id=\"F\">9198</Empfaenger><Hersteller><ProduktName>Lohn</ProduktName><ProduktVersion>1.0</ProduktVersion></Hersteller></NutzdatenHeader>";
        }
    }
}
