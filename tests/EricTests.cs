/*
 * Drives PayloadProcessor end to end. Each fact builds an ELSTER XML filing with the private
 * builders, pairs it with a Settings object for its procedure and a TestCertificate holding a PIN,
 * and then checks one of four outcomes: the returned ticket, the files written under ServerFolder,
 * a PDF, or the exception type and its codes. The PKCS#12 certificate is written once by the
 * static lazy CertificatePath, and the constructor forces that write, so the file exists before
 * any fact runs. The download fact chains three Transmit calls. The ticket of the first call goes
 * into the second and third, and the ids found in the second answer build the third request.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.EricWrapper;
using Lannetra.Components.EricWrapper.NativeBindings.EricTypes;
using Lannetra.Components.OttoWrapper;
using Lannetra.Components.OttoWrapper.NativeBindings.OttoTypes;
using Xunit;

namespace Elster.Tests
{
    /// <summary>
    /// The ERiC and OTTO wrappers through the PayloadProcessor, against the managed stand-ins of
    /// both libraries and of the ELSTER server.
    /// </summary>
    public class EricTests
    {
        /// <summary>
        /// These namespaces must match the element names the asserts look up. They cover the ELSTER
        /// envelope, the data-retrieval requests and answers, and the version 6 protocol in the
        /// download answer.
        /// </summary>
        private static readonly XNamespace Elster = "http://www.elster.de/elsterxml/schema/v11";
        private static readonly XNamespace Abholung = "http://finkonsens.de/elster/elsterdatenabholung/v3";
        private static readonly XNamespace Protokoll = "http://www.elsterfachmethodik.de/protokollverfahren/version6/XMLSchema";

        /// <summary>
        /// Lazy creates the folder and writes the decoded bytes only on the first Value read. Later
        /// reads return the same path, so all facts and all TestCertificate instances share one
        /// file.
        /// </summary>
        private static readonly Lazy<string> CertificatePath = new Lazy<string>(() =>
        {
            var certificate = Path.Combine(TestEnvironment.NewFolder("Zertifikat"), "test.pfx");
            File.WriteAllBytes(certificate, Convert.FromBase64String(TestPfx));
            return certificate;
        });

        /// <summary>
        /// Reading Value here triggers the write before the fact body runs. If the file could not
        /// be created, the fact fails at once instead of surfacing later as a certificate error
        /// from Transmit.
        /// </summary>
        public EricTests()
        {
            Assert.True(File.Exists(CertificatePath.Value));
        }

        /// <summary>
        /// No ElsterServer setting is made, so the server stand-in keeps its data below the data
        /// folder.
        /// </summary>
        private static string ServerFolder
        {
            // Its Eingang subfolder holds one XML file per accepted transfer, named after the
            // transfer ticket. The transmit facts and the wrong-PIN fact read that subfolder.
            get { return Path.Combine(TestEnvironment.DataDir, "ElsterServer"); }
        }

        [Fact]
        public void Transmit_ReturnsTicketAndTheServerKeepsTheData()
        {
            using (var processor = new PayloadProcessor())
            {
                // Arguments two and three stay null and the tickets sequence is empty. Only the
                // download fact fills these: it passes the Bereitstellung id and the ReferenzId as
                // arrays, and the earlier ticket as the tickets sequence.
                var response = processor.Transmit(Lsta("9198", "9198012345678"), null, null, LstaSettings(), Certificate("123456"),
                    Enumerable.Empty<string>(), Enumerable.Empty<string>(), null, null);

                // The ticket must be 32 lowercase hex characters. The same string names the stored
                // file, so the ticket is the key into Eingang.
                Assert.Matches("^[0-9a-f]{32}$", response.TransferTicket);
                var kept = XDocument.Load(Path.Combine(ServerFolder, "Eingang", response.TransferTicket + ".xml"));
                // Single() also fails if the stored copy has zero or several Steuernummer
                // elements. This confirms that the one tax number arrived unchanged.
                Assert.Equal("9198012345678", kept.Descendants(Elster + "Steuernummer").Single().Value);
            }
        }

        [Fact]
        public void CreatePreview_WritesPdfWithoutSending()
        {
            // The second PdfFile argument marks the file as a preview. CreatePreview gets no
            // certificate, so the preview path runs without any PIN.
            var pdf = new PdfFile(Path.Combine(TestEnvironment.NewFolder("Vorschau"), "vorschau.pdf"), true);
            using (var processor = new PayloadProcessor())
            {
                Assert.True(processor.CreatePreview(Lsta("9198", "9198012345678"), LstaSettings(), pdf));
            }

            // The PDF is read as plain text. The checks cover only the header version, the marker
            // text and the trailer with its final newline, not the page content.
            var text = File.ReadAllText(pdf.FilePath);
            Assert.StartsWith("%PDF-1.4", text);
            Assert.Contains("Vorschau", text);
            Assert.EndsWith("%%EOF\n", text);
        }

        [Fact]
        public void Transmit_WithWrongPin_ThrowsPinErrorAndSendsNothing()
        {
            // The files in Eingang are counted before the call, giving 0 when the folder does not
            // exist yet. The final assert compares against this count to show that the failed
            // transmission stored nothing.
            var before = Directory.Exists(Path.Combine(ServerFolder, "Eingang")) ? Directory.GetFiles(Path.Combine(ServerFolder, "Eingang")).Length : 0;
            using (var processor = new PayloadProcessor())
            {
                var ex = Assert.Throws<TransmissionException>(() => processor.Transmit(Lsta("9198", "9198012345678"), null, null, LstaSettings(),
                    Certificate("654321"), Enumerable.Empty<string>(), Enumerable.Empty<string>(), null, null));

                // PIN 654321 differs from the 123456 of the PKCS#12 file. The error code is the
                // ERiC PIN code, and the message is expected in German.
                Assert.Equal((int)EricFehlerCode.ERIC_CRYPT_E_PIN_WRONG, ex.ErrorCode);
                Assert.Contains("falsche PIN", ex.ErrorMessage);
            }

            // This is the same count expression as before the call. Any file written by the
            // rejected transfer would raise it by one.
            Assert.Equal(before, Directory.Exists(Path.Combine(ServerFolder, "Eingang")) ? Directory.GetFiles(Path.Combine(ServerFolder, "Eingang")).Length : 0);
        }

        [Fact]
        public void Transmit_WithWrongTaxNumber_ThrowsPlausibilityErrors()
        {
            using (var processor = new PayloadProcessor())
            {
                // Tax number 12345 has 5 characters where the passing facts use the 13-character
                // 9198012345678, so the plausibility check rejects the Steuernummer field.
                var ex = Assert.Throws<PlausibilityException>(() => processor.Transmit(Lsta("9198", "12345"), null, null, LstaSettings(),
                    Certificate("123456"), Enumerable.Empty<string>(), Enumerable.Empty<string>(), null, null));

                // The exception's own code is Ok_KeineAntworten, while the field error comes in
                // Errors. The NutzdatenTicket value 1 is the one NutzdatenHeader always writes.
                Assert.Equal((int)EricFehlerCode.Ok_KeineAntworten, ex.ErrorCode);
                var error = ex.Errors.Single();
                Assert.Equal("1", error.NutzdatenTicket);
                Assert.Equal("610001035", error.ErrorCode);
                Assert.Equal("Steuernummer", error.ViolatedRule);
            }
        }

        [Fact]
        public void Transmit_MapsReturnCodesToExceptions()
        {
            using (var processor = new PayloadProcessor())
            {
                // Appending .fehlt to the certificate path points at a file that does not exist.
                // This yields CertificateNotConnectedException carrying Worn_NoCertificatePath.
                var missing = Assert.Throws<CertificateNotConnectedException>(() => processor.Transmit(Lsta("9198", "9198012345678"), null, null,
                    LstaSettings(), new TestCertificate(CertificatePath.Value + ".fehlt", "123456"), Enumerable.Empty<string>(), Enumerable.Empty<string>(), null, null));
                Assert.Equal((int)EricFehlerCode.Worn_NoCertificatePath, missing.ErrorCode);

                // Tax office 9999 yields XmlDataException with 610101292 as its outer code, while
                // the specific error 610001038 is reported among the NutzdatenHeaderErrors.
                var unknownOffice = Assert.Throws<XmlDataException>(() => processor.Transmit(Lsta("9999", "9198012345678"), null, null, LstaSettings(),
                    Certificate("123456"), Enumerable.Empty<string>(), Enumerable.Empty<string>(), null, null));
                Assert.Equal(610101292, unknownOffice.ErrorCode);
                Assert.Equal("610001038", unknownOffice.Error.NutzdatenHeaderErrors.Single().ErrorCode);
            }

            // These calls test OttoErrorHandler without a processor. Fehlerfrei must return
            // without throwing, and the wrong-certificate-password status maps to 610405008.
            OttoErrorHandler.ThrowIfError(OttoStatusCode.Fehlerfrei, "ok");
            var otto = Assert.Throws<TransmissionException>(() => OttoErrorHandler.ThrowIfError(OttoStatusCode.BATPLUGIN_STATUS_CODE_API_WRONG_CERTIFICATE_PASSWORD, "PIN"));
            Assert.Equal(610405008, otto.ErrorCode);
        }

        [Fact]
        public void OttoDownload_ReturnsTheProtocolTheServerHoldsForAnLstb()
        {
            using (var processor = new PayloadProcessor())
            {
                // This fact first transmits an LStB, and it is the protocol for this ticket that
                // is fetched afterwards.
                var lstb = processor.Transmit(Lstb(), null, null, LstbSettings(), Certificate("123456"),
                    Enumerable.Empty<string>(), Enumerable.Empty<string>(), null, null);
                var tickets = new[] { lstb.TransferTicket };

                // The first request asks for new mailbox items of the ELOProtokoll kind, up to
                // 1000, from a start date. The LStB ticket is passed as the tickets argument.
                var list = processor.Transmit(Request(new XElement(Abholung + "PostfachAnfrage", new XAttribute("einschraenkung", "neue"),
                        new XAttribute("max", "1000"), new XAttribute("von", "20230101"),
                        new XElement(Abholung + "DatenartBereitstellung", new XAttribute("name", "ELOProtokoll")))),
                    null, null, MailboxSettings(), Certificate("123456"), tickets, null, null, null);
                // The list answer must hold exactly one Bereitstellung. Its id attribute and its
                // ReferenzId are the two values the Abholung request needs.
                var bereitstellung = list.MessageDocument.Descendants(Abholung + "Bereitstellung").Single();
                var referenceId = bereitstellung.Descendants(Abholung + "ReferenzId").Single().Value;

                // The id is sent inside the Abholung element and again as an array, with the
                // ReferenzId array alongside. This call adds a trailing true that no other
                // Transmit call in this class passes.
                var download = processor.Transmit(Request(new XElement(Abholung + "Abholung", new XAttribute("id", bereitstellung.Attribute("id").Value))),
                    new[] { bereitstellung.Attribute("id").Value }, new[] { referenceId }, MailboxSettings(), Certificate("123456"),
                    tickets, null, null, null, true);

                // The protocol's DatenTeil must point back to the LStB ticket with code 0, which
                // ties the downloaded protocol to the transfer made at the start of this fact.
                var protocol = download.DataPackages.Descendants(Protokoll + "DatenTeil").Single();
                Assert.Equal(lstb.TransferTicket, protocol.Attribute("transferTicket").Value);
                Assert.Equal("0", protocol.Attribute("code").Value);
            }
        }

        [Fact]
        public void Validate_NamesTheXmlNodeOfEachReportedPosition()
        {
            // The same emptyBlock object is passed twice. LINQ to XML adds the first as is and
            // clones the second because it already has a parent, so the envelope holds two
            // separate empty blocks.
            var emptyBlock = new XElement(Elster + "Nutzdatenblock", new XElement(Elster + "Nutzdaten"));
            using (var processor = new PayloadProcessor())
            {
                var result = processor.Validate(new XElement(Elster + "Elster", new XElement(Elster + "DatenTeil", emptyBlock, emptyBlock)).ToString(), LstaSettings());

                // Validate returns one text with lines separated by \n. Each empty block is
                // expected to give one message line and one line naming its XML node, so two
                // blocks give exactly two of each.
                var lines = result.Split('\n');
                Assert.Equal(2, lines.Count(line => line.EndsWith("Element 'Nutzdaten' ist leer.")));
                Assert.Equal(2, lines.Count(line => line.EndsWith("entspricht Xml-Knoten <Nutzdaten />")));
            }
        }

        private static TestCertificate Certificate(string pin)
        {
            // Every fact that expects success uses the PIN 123456 that the PKCS#12 file was made
            // with.
            return new TestCertificate(CertificatePath.Value, pin);
        }

        private static string Lsta(string taxOffice, string taxNumber)
        {
            // This builds a one-block LStA. taxOffice becomes the Empfaenger with id F, and
            // taxNumber becomes the Steuernummer; these are the two values the error facts vary.
            return new XElement(Elster + "Elster", new XElement(Elster + "DatenTeil", new XElement(Elster + "Nutzdatenblock",
                NutzdatenHeader(new XElement(Elster + "Empfaenger", new XAttribute("id", "F"), taxOffice)),
                new XElement(Elster + "Nutzdaten", new XElement(Elster + "Anmeldungssteuern", new XAttribute("art", "LStA"), new XAttribute("version", "202401"),
                    new XElement(Elster + "Steuerfall", new XElement(Elster + "Lohnsteueranmeldung",
                        new XElement(Elster + "Jahr", "2024"), new XElement(Elster + "Zeitraum", "01"),
                        new XElement(Elster + "Steuernummer", taxNumber), new XElement(Elster + "Kz42", "1000.00")))))))).ToString();
        }

        private static string Lstb()
        {
            // The LStB recipient has id L and a two-letter value instead of a tax office number.
            return new XElement(Elster + "Elster", new XElement(Elster + "DatenTeil", new XElement(Elster + "Nutzdatenblock",
                NutzdatenHeader(new XElement(Elster + "Empfaenger", new XAttribute("id", "L"), "BY")),
                new XElement(Elster + "Nutzdaten", new XElement(Elster + "Lohnsteuerbescheinigung", new XAttribute("version", "2024"),
                    new XElement(Elster + "Allgemein", new XElement(Elster + "Jahr", "2024"))))))).ToString();
        }

        private static string Request(XElement request)
        {
            // NutzdatenHeader(null) writes no Empfaenger, because XElement ignores null content.
            // The request element itself sits in the data-retrieval namespace, inside a
            // Datenabholung of version 31.
            return new XElement(Elster + "Elster", new XElement(Elster + "DatenTeil", new XElement(Elster + "Nutzdatenblock",
                NutzdatenHeader(null),
                new XElement(Elster + "Nutzdaten", new XElement(Abholung + "Datenabholung", new XAttribute("version", "31"), request))))).ToString();
        }

        private static XElement NutzdatenHeader(XElement recipient)
        {
            // NutzdatenTicket is fixed at 1, which is the value the plausibility fact reads back
            // from the reported error.
            return new XElement(Elster + "NutzdatenHeader", new XAttribute("version", "11"),
                new XElement(Elster + "NutzdatenTicket", "1"), recipient,
                new XElement(Elster + "Hersteller", new XElement(Elster + "ProduktName", "Tests"), new XElement(Elster + "ProduktVersion", "1.0")),
                new XElement(Elster + "DatenLieferant", "Musterfirma GmbH"));
        }

        private static Settings LstaSettings()
        {
            // The arguments are Verfahren, Datenart, DatenartVersion, Testmerker and tax type.
            // Each of the three procedures gets its own test marker.
            return new Settings("ElsterAnmeldung", "LStA", "LStA_2024", "700000004", ElsterTaxType.Lsta);
        }

        private static Settings LstbSettings()
        {
            return new Settings("ElsterLohn", "LStB", "ElsterLohn", "220002000", ElsterTaxType.Lstb);
        }

        private static Settings MailboxSettings()
        {
            return new Settings("ElsterDatenabholung", "PostfachAnfrage", "PostfachAnfrage_31", "700000001", ElsterTaxType.LST);
        }

        /// <summary>
        /// This returns fixed values for everything not passed in: a test case, send-Auth, no
        /// payload encryption, no transfer handle and no delivery date.
        /// </summary>
        private class Settings : ITransmissionSettings
        {
            public Settings(string verfahren, string datenart, string datenartVersion, string testmerker, ElsterTaxType taxType)
            {
                Verfahren = verfahren;
                Datenart = datenart;
                DatenartVersion = datenartVersion;
                Testmerker = testmerker;
                ElsterTaxType = taxType;
            }

            public string Verfahren { get; }
            public string Datenart { get; }
            public string DatenartVersion { get; }
            public string Vorgang => "send-Auth";
            public bool IsTestCase => true;
            public string Testmerker { get; }
            public bool EncryptPayload => false;
            public IntPtr? TransferHandle => null;
            public string ProducerId => "00217";
            public IProviderInfo DataTransmitter => ProviderInfo.Create("Musterfirma GmbH;Musterweg 1;12345;Musterstadt;0123 4567;info@example.org");
            public ElsterTaxType ElsterTaxType { get; }
            public DateTime? DeliveryDate => null;
        }

        private class TestCertificate : ICertificate
        {
            /// <summary>
            /// PinIsValid is always true and the validity never ends. Therefore only the check
            /// inside the library against the PKCS#12 file can reject a wrong PIN.
            /// </summary>
            public TestCertificate(string keyStore, string pin)
            {
                KeyStore = keyStore;
                SetPin(pin);
            }

            public string KeyStore { get; }
            public SecureString Pin { get; private set; }
            public DateTime ValidityDate => DateTime.MaxValue;
            public string PublicKey => null;
            public bool IsTestCertificate => true;
            public bool PinIsValid => true;
            public ICertificateProperties Properties => null;

            public void SetPin(string pin)
            {
                // The SecureString is built one character at a time. An empty pin gives an empty
                // SecureString, and a null pin throws in the foreach.
                Pin = new SecureString();
                foreach (var c in pin)
                {
                    Pin.AppendChar(c);
                }
            }

            /// <summary>
            /// Credential updates are ignored, so the PIN stays as it was set in the constructor.
            /// </summary>
            public void UpdateCredentials(ICertificateCredentials credentials)
            {
            }
        }

        private class PdfFile : IPdfFile
        {
            /// <summary>
            /// Exists checks the disk on every read, so it becomes true only once the preview has
            /// been written.
            /// </summary>
            public PdfFile(string filePath, bool isPreview)
            {
                FilePath = filePath;
                IsPreview = isPreview;
            }

            public string FilePath { get; }
            public bool IsPreview { get; }
            public bool Exists => File.Exists(FilePath);

            /// <summary>
            /// Dispose does nothing, so the PDF stays on disk for the checks after the processor is
            /// disposed.
            /// </summary>
            public void Dispose()
            {
            }
        }

        /// <summary>
        /// A self-signed test certificate ("Testzertifikat Lohnbuero", RSA 1024, valid until
        /// 2100), PKCS#12 with PIN 123456.
        /// </summary>
        internal const string TestPfx = "MIIGcQIBAzCCBjcGCSqGSIb3DQEHAaCCBigEggYkMIIGIDCCAx8GCSqGSIb3DQEHBqCCAxAwggMMAgEAMIIDBQYJKoZIhvcNAQcB"
            + "MBwGCiqGSIb3DQEMAQMwDgQIYXYVNcYemeoCAggAgIIC2OYIt4u2yvL/d0oEimE9yCN+utTzP2BQYSAFJhBqL7zT696BKWHlBmi2"
            + "bdOgNSEkwP1qXXIhgDTUreoVLsBr/ftAKSN+Li43Lm2f59HuT9D3ocBxc3Xbi6vcIBj784lj+guqW9GRrlo8WMAnnUV23+8XdjLs"
            + "17Tlzr8Qyqht5rt/T304+ffcW7jlCDkXHY/BQM0Jf5BgDomKM3HZphIY/u7l4B7ou0E2MxNLf/NEP2uMF6o/7E6wFMxVH+dZJ4IX"
            + "YBmMz0dxawfWRPWvLU92Gvvj+Bheiu+MSSgEbq1E2STP8NedF832ChDtaWjBqufHaIVeP135XFn8t35QL0c5GWBTmJmw8MFcgOOg"
            + "fC9i4TiTBvNMfnZNTb2dliNLFMl+YEB9VDaPkcyf7BVgAF98sh5aE+Lo8SeKoPX3EBmebp/sdTwMqGcIDHkNX7OXrzpZZRvHFoZX"
            + "A3p/O3zj9BNtL2k4zbMx5VpbzrZx1PBJHY0y1TIguwUPDSwwcy0EXge2waszh8442cCNpbLJWrh5AKdnmLPfxzED3gG6dyxrwyS9"
            + "zjCnFptr8ykhfbVT2haUJVtCs61oJy8NmKb5uiUoo6f+tPFrTBxABpn0qzO8XXprBaXaPXwt9Ue3VFVZ7uh/y3pUZGcDZo12GOjs"
            + "v78aF+zzDCnh702XQbhQQPI/Q0fX1mGFZATKeZFCAy+42+ZPupWU98kwTa3cWNpNKlkUH8KkouohR/+KXl5jU/mJV20p1P/TXPTO"
            + "17KL8XL71SluXVHFxW7uPpM47YM6YSLnoroM2qqJ0dVZ/mRkRNHMcCDmRNiAvY704wG3WJjfRp7C091OYVPaMhOvwBskBQyToMPC"
            + "GbAu+V+QyeiXv0XtVTKcAb23U20Lcmp+8buWzSYezyZI/uqO7t797/Y8Q32qYe44j2v7kkhCeDSVXs3NuKE87WIzJqc/5CmobdIO"
            + "BtWE5SGphX4j8dlaMIIC+QYJKoZIhvcNAQcBoIIC6gSCAuYwggLiMIIC3gYLKoZIhvcNAQwKAQKgggKmMIICojAcBgoqhkiG9w0B"
            + "DAEDMA4ECNOwZlBPCm/5AgIIAASCAoBNbu4sLXNdhhQVHrx8GBq3Uh9moPXpfC4pOrgiZUZXeQfKR3C7Zdikf8XXpnISQ0IpOiXg"
            + "oCjp1mawXBi7iSBuOhPsKxhVuJmVQsLBEdmcag8doM7UUdjnQKAk7VtoT7JtAwbsOI8Y4G0elF3ibspzQxCiqzMjytzYCOwTidaY"
            + "MPSEOhu60VH/XUmkZ+r3MHrp3chLgNylp4nwGoy8zOOFOdBaj9QOvr4ckFFVRhhuEN+IYjJvfUrwh1rFHP9+vxN8+0TnEcEdzprf"
            + "X4HXPtiC7h1oFI7fUaAUr+ROZDQ3lhr+o3UR273QOQ4TSFcsLCyXbB5WHATHhpMzIFP7IcI8b+5MSuWbXiKr7XWItiCW0+YJ+/Al"
            + "d0spPh/bR+GoIMGJd0omUNOsbC4/4PTuBPaXWTrAq5LZZDHBwX/i2yu39BvZN93raVdi9p63y4fNb1D7ZX47t/MkGNZTNnULFZd2"
            + "2bbpgolYcz2vls9nnQzZmDMf0SinfIye4wcS4OpI+x9H8xtfdkLVOlP6QhMzl/vNMbk3EK8S/TmIkY743REGSD2Pu/oNm3fHeqxG"
            + "+nuF52mYCJyuwPGWk5Uy3bt1tNeRVvrwkUOZXjPlS0TArp0+q4rnukH4HBqQ1KI/7j1T3RzV6Cz/UmLdkNw5rd/WUtWec7Zfu9b3"
            + "zyQKXLciCcCmqRhngZTzlgmTAjHBFnJiGDQL3IPS/UM5Z2n6Zv7dTI3XluE0PTicQDzsK2yiYtLRcTxOYp2teuE609mfJdiMCLBy"
            + "V9HGq0VlV21fgleCdyvPTXzqtv/ofWB3mYB304zrwN5iNGIf0lIwCnbCw+MF9Z+4dkNH/bf96cysEIlR57sHMSUwIwYJKoZIhvcN"
            + "AQkVMRYEFHW0aZefDkuEZpLUPxtNUCZQFDJ4MDEwITAJBgUrDgMCGgUABBTEnkOVjBGGNxY4uCJOzhfkDx2bYwQIm62dTIhfsJwC"
            + "AggA";
    }
}
