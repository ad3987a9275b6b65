/*
 * Tests the ELSTER helper library directly, without a transmission. The areas covered are
 * namespace conversion between the 2002 and v11 envelopes, the certificate name, amount formatting
 * during XML serialization, reading and converting LStB protocols in versions 3 and 6, employee
 * counts of LStB, ELStAM and LStA filings, and the sending lock that ties a period to program and
 * ERiC versions. Most filings are built as literal strings through Doc, while the serialization
 * facts use the nested XmlSerializer classes declared here. ProtocolV3 and ProtocolV6 encode the
 * same rejected block N1, so one assertion helper checks both readers and both transformers.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterInternals.TaxDataAccess;
using Lannetra.Components.ElsterInternals.TaxDataAccess.Elstam;
using Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;
using Xunit;

namespace Elster.Tests
{
    public class InternalsTests
    {
        /// <summary>
        /// These are constants rather than XNamespace values because the InlineData attributes
        /// concatenate them and attribute arguments must be compile-time constants.
        /// </summary>
        private const string V11 = "http://www.elster.de/elsterxml/schema/v11";
        private const string V01 = "http://www.elster.de/2002/XMLSchema";
        private const string P6 = "http://www.elsterfachmethodik.de/protokollverfahren/version6/XMLSchema";

        /// <summary>ERiC (its stand-in) is found through the install settings.</summary>
        public InternalsTests()
        {
            // The constructor fails every fact at once when ProgDir is absent, before a helper
            // call could fail for that reason with a less direct error.
            Assert.True(System.IO.Directory.Exists(TestEnvironment.ProgDir));
        }

        private static string Doc(string ns, string header, string blocks)
        {
            // Nothing is escaped, and header may be empty. For example, Doc(V11, "", "<X/>") gives
            // an Elster root in that namespace with only a DatenTeil holding <X/>.
            return "<Elster xmlns=\"" + ns + "\">" + header + "<DatenTeil>" + blocks + "</DatenTeil></Elster>";
        }

        // ---- namespace version of a transfer header ----

        [Fact]
        public void V01FilingIsConvertedToV11()
        {
            // The input has a version 8 TransferHeader with a Testmerker and the recipient ND,
            // plus a version 10 NutzdatenHeader that also carries Hersteller and SigUser.
            var v01 = Doc(V01,
                "<TransferHeader version=\"8\"><Testmerker>000000000</Testmerker><Empfaenger id=\"L\">ND</Empfaenger></TransferHeader>",
                "<Nutzdatenblock><NutzdatenHeader version=\"10\"><Empfaenger id=\"L\">ND</Empfaenger><Hersteller><ProduktName>X</ProduktName><ProduktVersion/></Hersteller>" +
                "<SigUser/></NutzdatenHeader></Nutzdatenblock>");

            // The conversion is expected to switch the namespace, raise both versions to 11, drop
            // Testmerker, replace ND with NI in both headers and keep only Empfaenger in the
            // NutzdatenHeader.
            var doc = XDocument.Parse(SendingDataXmlOperations.AssureValidElsterNamespaceVersionV11(v01));

            XNamespace ns = V11;
            var header = doc.Root.Element(ns + "TransferHeader");
            Assert.Equal(ns, doc.Root.Name.Namespace);
            Assert.Equal("11", (string)header.Attribute("version"));
            Assert.Null(header.Element(ns + "Testmerker"));
            Assert.Equal("NI", header.Element(ns + "Empfaenger").Value);
            var ndh = doc.Descendants(ns + "NutzdatenHeader").Single();
            Assert.Equal("11", (string)ndh.Attribute("version"));
            Assert.Equal("NI", ndh.Element(ns + "Empfaenger").Value);
            Assert.Equal(new[] { "Empfaenger" }, ndh.Elements().Select(e => e.Name.LocalName));
        }

        [Fact]
        public void V11FilingIsConvertedToV01()
        {
            // The v11 input has an empty Datei element and a NutzdatenHeader holding only
            // Empfaenger.
            var v11 = Doc(V11,
                "<TransferHeader version=\"11\"><Empfaenger id=\"L\">NI</Empfaenger><Datei/></TransferHeader>",
                "<Nutzdatenblock><NutzdatenHeader version=\"11\"><Empfaenger id=\"L\">NI</Empfaenger></NutzdatenHeader></Nutzdatenblock>");

            // The reverse conversion lowers the versions to 8 and 10 and replaces NI with ND. It
            // also adds a TransportSchluessel under Datei, and a Hersteller and DatenLieferant
            // after Empfaenger.
            var doc = XDocument.Parse(SendingDataXmlOperations.AssureValidElsterNamespaceVersionV01(v11));

            XNamespace ns = V01;
            var header = doc.Root.Element(ns + "TransferHeader");
            Assert.Equal("8", (string)header.Attribute("version"));
            Assert.Equal("ND", header.Element(ns + "Empfaenger").Value);
            Assert.NotNull(header.Element(ns + "Datei").Element(ns + "TransportSchluessel"));
            var ndh = doc.Descendants(ns + "NutzdatenHeader").Single();
            Assert.Equal("10", (string)ndh.Attribute("version"));
            // Assert.Equal on sequences compares order, so the added elements must follow
            // Empfaenger in exactly this order.
            Assert.Equal(new[] { "Empfaenger", "Hersteller", "DatenLieferant" }, ndh.Elements().Select(e => e.Name.LocalName));
        }

        [Fact]
        public void TextThatIsNoXmlIsNotConverted()
        {
            // Text that does not parse comes back unchanged, and null becomes an empty string. A
            // root other than Elster is returned as given in both directions.
            Assert.Equal("<Elster", SendingDataXmlOperations.AssureValidElsterNamespaceVersionV11("<Elster"));
            Assert.Equal(string.Empty, SendingDataXmlOperations.AssureValidElsterNamespaceVersionV01(null));
            Assert.Equal("<RealData />", SendingDataXmlOperations.AssureValidElsterNamespaceVersionV01("<RealData />"));
            Assert.Equal("<RealData />", SendingDataXmlOperations.AssureValidElsterNamespaceVersionV11("<RealData />"));
        }

        [Fact]
        public void CertificateNameIsTheCommonNameOfItsSubject()
        {
            XNamespace ns = "http://www.elster.de/EricXML/1.0/EricHoleZertifikatEigenschaften";
            Func<string, string, XElement> name = (kind, cn) => new XElement(ns + kind, new XElement(ns + "Info", new XElement(ns + "Name", "CN"), new XElement(ns + "Wert", cn)));
            // Both Issuer and Subjekt carry a CN entry with different values. The fact proves that
            // the name comes from Subjekt and not from the first CN in the document.
            var info = new XElement(ns + "EricHoleZertifikatEigenschaften",
                new XElement(ns + "Signaturzertifikateigenschaften", new XElement(ns + "GueltigBis", "20301231"), new XElement(ns + "Registrierertyp", "Person"), name("Issuer", "ELSTER CA"), name("Subjekt", "Max Muster")));

            Assert.Equal("Max Muster", CertificateProperties.Create(info.ToString()).CertificateIndividualName);
        }

        // ---- LStA amounts of a serialized tax case ----

        [XmlRoot(Namespace = V11)]
        public class Elster
        {
            public TransferHeader TransferHeader { get; set; }
            /// <summary>
            /// XmlArrayItem makes DatenTeil a wrapper element with one Nutzdatenblock child per
            /// array item, which matches the ELSTER layout.
            /// </summary>
            [XmlArrayItem("Nutzdatenblock")] public Nutzdatenblock[] DatenTeil { get; set; }
        }

        public class TransferHeader { public string DatenArt { get; set; } }

        public class Nutzdatenblock { public Nutzdaten Nutzdaten { get; set; } }

        public class Nutzdaten
        {
            /// <summary>
            /// Only from Anmeldungssteuern downward do the elements get the yearly LStA namespace.
            /// The fact reads Lohnsteueranmeldung and its Kz elements in that namespace.
            /// </summary>
            [XmlElement(Namespace = "http://finkonsens.de/elster/elsteranmeldung/lsta/v2025")]
            public Anmeldungssteuern Anmeldungssteuern { get; set; }
        }

        public class Anmeldungssteuern { [XmlAttribute] public string version { get; set; } public Steuerfall Steuerfall { get; set; } }

        public class Steuerfall { public Lohnsteueranmeldung Lohnsteueranmeldung { get; set; } }

        /// <summary>
        /// A decimal keeps the scale it was written with. Without rounding or formatting, 1234.565m
        /// and 1200m serialize as 1234.565 and 1200, as the other-filings theory expects.
        /// </summary>
        public class Lohnsteueranmeldung { public decimal Kz42 { get; set; } public decimal Kz83 { get; set; } public decimal Kz10 { get; set; } }

        /// <summary>
        /// DatenArt and version are the only varied inputs, and they decide whether the helper
        /// treats the case as a yearly LStA and reformats its amounts.
        /// </summary>
        private static Elster LstaCase(string datenArt, string version)
        {
            return new Elster
            {
                TransferHeader = new TransferHeader { DatenArt = datenArt },
                DatenTeil = new[] { new Nutzdatenblock { Nutzdaten = new Nutzdaten { Anmeldungssteuern = new Anmeldungssteuern
                {
                    version = version,
                    Steuerfall = new Steuerfall { Lohnsteueranmeldung = new Lohnsteueranmeldung { Kz42 = 1234.565m, Kz83 = 1200m, Kz10 = 1.005m } }
                } } } }
            };
        }

        [Fact]
        public void LstaCaseIsSerializedWithAmountsInTwoDecimals()
        {
            // The output starts with a UTF-8 XML declaration and has no xsi namespace declaration.
            var xml = Casts.GetStringFromXmlObjectViaSerialization(LstaCase("LStA", "2025"));

            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", xml);
            Assert.DoesNotContain("xmlns:xsi", xml);
            XNamespace lsta = "http://finkonsens.de/elster/elsteranmeldung/lsta/v2025";
            var lstaXml = XDocument.Parse(xml).Descendants(lsta + "Lohnsteueranmeldung").Single();
            // 1234.565 becomes 1234.57 and 1200 becomes 1200.00. Together with 1.005 becoming
            // 1.01, the expected values show midpoints rounding away from zero, where banker's
            // rounding would give 1234.56 and 1.00.
            Assert.Equal("1234.57", lstaXml.Element(lsta + "Kz42").Value);
            Assert.Equal("1200.00", lstaXml.Element(lsta + "Kz83").Value);
            // Kz10 is not among the formatted amounts: only the rounding before serializing shortens it.
            Assert.Equal("1.01", lstaXml.Element(lsta + "Kz10").Value);
        }

        [Theory]
        [InlineData("LStA", "2020")]
        [InlineData("UStVA", "2025")]
        public void AmountsOfOtherFilingsAreWrittenAsTheyAre(string datenArt, string version)
        {
            // For an LStA of version 2020 or an UStVA, the amounts keep their written scale:
            // 1234.565 and 1200 appear unchanged.
            var xml = Casts.GetStringFromXmlObjectViaSerialization(LstaCase(datenArt, version));

            Assert.Contains(">1234.565<", xml);
            Assert.Contains(">1200<", xml);
        }

        // ---- LStB protocols ----

        private static readonly string ProtocolV3 = Doc(V11, "",
            "<Nutzdatenblock><NutzdatenHeader version=\"11\"/><Nutzdaten><Protokoll version=\"3\"><ZeitStempel>20260105120000</ZeitStempel>" +
            "<DatenTeilStatus transferTicket=\"TT1\"><DTStatus code=\"1\">teilweise</DTStatus>" +
            "<NutzdatenBlockStatus nutzdatenTicket=\"N1\"><NdBStatus code=\"2\">fehlerhaft</NdBStatus>" +
            "<NdSFehler ordnungsMerkmal=\"OM1\" fehlerNummer=\"610301\" lfdNr=\"1\">IdNr fehlt</NdSFehler>" +
            "<NdSFehler ordnungsMerkmal=\"OM9\" fehlerNummer=\"610999\" lfdNr=\"2\">Kopf fehlerhaft</NdSFehler></NutzdatenBlockStatus>" +
            "<NutzdatenBlockStatus nutzdatenTicket=\"N2\"><NdBStatus code=\"0\">korrekt</NdBStatus></NutzdatenBlockStatus>" +
            "</DatenTeilStatus></Protokoll></Nutzdaten></Nutzdatenblock>");

        /// <summary>
        /// Version 6 nests the protocol inside Datenabholung, Abholung and a Datenpaket in its own
        /// namespace, and it moves codes and texts into attributes. Block N1 carries the same error
        /// as in ProtocolV3, and DatenTeil code 2 marks the whole transfer as rejected.
        /// </summary>
        private static readonly string ProtocolV6 = Doc(V11, "",
            "<Nutzdatenblock><NutzdatenHeader version=\"11\"/><Nutzdaten><Datenabholung version=\"10\"><Abholung id=\"1\">" +
            "<Datenpaket xmlns=\"" + P6 + "\"><Protokoll version=\"6\"><ZeitStempel>20260105120000</ZeitStempel>" +
            "<DatenTeil transferTicket=\"TT6\" code=\"2\" text=\"abgelehnt\"><Nutzdatenblock nutzdatenTicket=\"N1\" code=\"3\" text=\"fehlerhaft\">" +
            "<NdSFehler ordnungsMerkmal=\"OM1\" fehlerNummer=\"610301\" lfdNr=\"1\" fehlerText=\"IdNr fehlt\"/></Nutzdatenblock></DatenTeil>" +
            "</Protokoll></Datenpaket></Abholung></Datenabholung></Nutzdaten></Nutzdatenblock>");

        /// <summary>
        /// Both readers must map N1 to Rejected and return the error fields in this order. In V3
        /// the error text is element content; in V6 it is the fehlerText attribute.
        /// </summary>
        private static void AssertRejectedBlockN1(ILstbProtocol protocol)
        {
            var block = protocol.GetDataBlock("N1");
            Assert.Equal(LstbDataBlockState.Rejected, block.State);
            var error = block.Errors.First();
            Assert.Equal(new[] { "OM1", "610301", "1", "IdNr fehlt" },
                new[] { error.Ordnungsmerkmal, error.Fehlernummer, error.LfdNr, error.Description });
        }

        [Fact]
        public void ProtocolV3IsRead()
        {
            // DatenTeil code 1 makes the whole protocol PartiallyAccepted, and N2 with code 0 has
            // no errors. The time stamp is parsed into a DateTime.
            var provider = LstbProtocolProvider.Create(ProtocolV3);

            Assert.Equal(LstbProtocolVersion.V03, provider.ProtocolVersion);
            Assert.Equal(LstbProtocolState.PartiallyAccepted, provider.State);
            Assert.Equal("TT1", provider.Protocol.TransferTicket);
            Assert.Equal(new DateTime(2026, 1, 5, 12, 0, 0), provider.Protocol.Timestamp);
            AssertRejectedBlockN1(provider.Protocol);
            Assert.Empty(provider.Protocol.GetDataBlock("N2").Errors);
        }

        [Fact]
        public void ProtocolV6IsRead()
        {
            // DatenTeil code 2 gives Rejected. The time stamp is also available unparsed as a
            // string.
            var provider = LstbProtocolProvider.Create(ProtocolV6);

            Assert.Equal(LstbProtocolVersion.V06, provider.ProtocolVersion);
            Assert.Equal(LstbProtocolState.Rejected, provider.State);
            Assert.Equal("TT6", provider.Protocol.TransferTicket);
            Assert.Equal("20260105120000", provider.Protocol.GetTimestampAsString());
            AssertRejectedBlockN1(provider.Protocol);
        }

        [Theory]
        [InlineData("", LstbProtocolState.None)]
        [InlineData("<Elster", LstbProtocolState.XmlCorrupted)]
        [InlineData("<Elster xmlns=\"" + V11 + "\"><DatenTeil/></Elster>", LstbProtocolState.TechnicalError)]
        [InlineData("<Elster xmlns=\"" + V11 + "\"><DatenTeil><Nutzdatenblock/></DatenTeil></Elster>", LstbProtocolState.XmlCorrupted)]
        public void ResponseWithoutProtocolGivesNoProtocol(string response, LstbProtocolState state)
        {
            // Empty text gives None, and text that does not parse gives XmlCorrupted. A DatenTeil
            // without a block gives TechnicalError, and a block without a protocol gives
            // XmlCorrupted. Protocol is null in all four cases.
            var provider = LstbProtocolProvider.Create(response);
            Assert.Equal(state, provider.State);
            Assert.Null(provider.Protocol);
        }

        [Fact]
        public void EmptyRequestMeansWaitingForTheProtocol()
        {
            // A block holding only an Anfrage with a lieferticket means the protocol is not yet
            // available. The provider still returns a protocol that carries that ticket and has no
            // data blocks.
            var provider = LstbProtocolProvider.Create(Doc(V11, "",
                "<Nutzdatenblock><Nutzdaten><Anfrage lieferticket=\"TT9\"/></Nutzdaten></Nutzdatenblock>"));

            Assert.Equal(LstbProtocolState.WaitingForProtocol, provider.State);
            Assert.Equal("TT9", provider.Protocol.TransferTicket);
            Assert.Empty(provider.Protocol.DataBlocks);
        }

        [Fact]
        public void ProtocolV3IsTransformedToV6AndKeepsTheErrors()
        {
            // After the V3 to V6 conversion, N2 with code 0 reads as Accepted and the N1 error
            // survives. The overall state stays PartiallyAccepted.
            var provider = LstbProtocolProvider.Create(LstbProtocolTransformer.TransformFromV3ToV6ForNamespaceV11(ProtocolV3));

            Assert.Equal(LstbProtocolVersion.V06, provider.ProtocolVersion);
            Assert.Equal(LstbProtocolState.PartiallyAccepted, provider.State);
            Assert.Equal("TT1", provider.Protocol.TransferTicket);
            AssertRejectedBlockN1(provider.Protocol);
            Assert.Equal(LstbDataBlockState.Accepted, provider.Protocol.GetDataBlock("N2").State);
        }

        [Fact]
        public void ProtocolV6IsTransformedToV3()
        {
            // The V6 to V3 conversion keeps the Rejected state, the ticket and the N1 error.
            var provider = LstbProtocolProvider.Create(LstbProtocolTransformer.TransformFromV6ToV3ForNamespaceV11(ProtocolV6));

            Assert.Equal(LstbProtocolVersion.V03, provider.ProtocolVersion);
            Assert.Equal(LstbProtocolState.Rejected, provider.State);
            Assert.Equal("TT6", provider.Protocol.TransferTicket);
            AssertRejectedBlockN1(provider.Protocol);

            // For the V01 namespace the same protocol goes into the 2002 envelope.
            var v01 = XDocument.Parse(SendingDataXmlOperations.AssembleV01LstbProtocol(ProtocolV6));
            Assert.Equal(V01, v01.Root.Name.NamespaceName);
            // The Protokoll element in that envelope must carry version 3, so the V6 input was
            // converted as well as rewrapped.
            Assert.Equal("3", (string)v01.Descendants((XNamespace)V01 + "Protokoll").Single().Attribute("version"));
        }

        [Fact]
        public void ProtocolInTheTargetVersionIsLeftAsItIs()
        {
            // Assert.Same checks reference identity: input already in the target version must come
            // back as the very same string instance, not a re-serialized copy.
            Assert.Same(ProtocolV6, LstbProtocolTransformer.TransformFromV3ToV6ForNamespaceV11(ProtocolV6));
            Assert.Same(ProtocolV3, LstbProtocolTransformer.TransformFromV6ToV3ForNamespaceV11(ProtocolV3));
        }

        // ---- employee counts ----

        private static readonly string LstbSending2024 = Doc(V11,
            "<TransferHeader version=\"11\"><TransferTicket>TT1</TransferTicket></TransferHeader>",
            "<Nutzdatenblock><NutzdatenHeader><NutzdatenTicket>N1</NutzdatenTicket></NutzdatenHeader><Nutzdaten>" +
            "<Lohnsteuerbescheinigung xmlns=\"http://finkonsens.de/rms/elo/lstb/v202401\"><KmId>1-2-3-4-5-6-7-P-1</KmId>" +
            "<Ordnungsmerkmal>OM1</Ordnungsmerkmal><Familienname><Name>Muster</Name><Vorname>Max</Vorname></Familienname>" +
            "</Lohnsteuerbescheinigung></Nutzdaten></Nutzdatenblock>" +
            "<Nutzdatenblock><NutzdatenHeader><NutzdatenTicket>N2</NutzdatenTicket></NutzdatenHeader><Nutzdaten>" +
            "<LStBStorno xmlns=\"http://finkonsens.de/rms/elo/lstbstorno/v2\"><KmId>S-1</KmId><RefKmId>1-2-3-4-5-6-7-P-2</RefKmId>" +
            "<Ordnungsmerkmal>OM2</Ordnungsmerkmal></LStBStorno></Nutzdaten></Nutzdatenblock>");

        [Fact]
        public void LstbSendingListsCertificatesThenCancellations()
        {
            // In the 2024 layout, the expected personnel number is the part of the KmId after its
            // seventh dash-separated segment. 1-2-3-4-5-6-7-P-1 gives P-1, and the cancellation's
            // RefKmId gives P-2.
            var sending = LstbSendingFactory.Generate(LstbSending2024, 2024);

            var employees = sending.Employees.ToList();
            Assert.Equal("TT1", sending.TransferTicket);
            // Certificates come first, named as surname, comma, first name. Cancellations follow
            // with a fixed German label and IsCancellation true.
            Assert.Equal(new[] { "Muster, Max|P-1|N1|False", "Stornierter Mitarbeiter|P-2|N2|True" },
                employees.Select(e => e.Name + "|" + e.PersonnelNumber + "|" + e.NutzdatenTicket + "|" + e.IsCancellation));
            // Year 2008 has no reader and throws NotImplementedException. With the 2009 namespace
            // the employee keeps its name and ticket, and the personnel number is empty.
            Assert.Throws<NotImplementedException>(() => LstbSendingFactory.Generate(LstbSending2024, 2008));
            // The 2009 layout has no personnel number in the KmId.
            var sending2009 = LstbSendingFactory.Generate(LstbSending2024.Replace("http://finkonsens.de/rms/elo/lstb/v202401", "http://www.elsterlohn.de/2009-01/XMLSchema"), 2009);
            Assert.Equal("Muster, Max||N1", sending2009.Employees.Select(e => e.Name + "|" + e.PersonnelNumber + "|" + e.NutzdatenTicket).Single());
        }

        [Fact]
        public void LstbErrorProtocolSplitsEmployeeAndCommonErrors()
        {
            var sending = LstbSendingFactory.Generate(LstbSending2024, 2024);
            var protocol = LstbProtocolProvider.Create(ProtocolV3).Protocol;

            // OM1 matches the certificate's Ordnungsmerkmal, so that error goes under employee
            // P-1. OM9 matches no employee and lands in CommonErrors.
            var xml = XDocument.Parse(new LstbErrorProtocol(sending, protocol).Create());

            Assert.Equal("TT1", xml.Root.Element("TransferTicket").Value);
            Assert.Equal("610999", xml.Root.Element("CommonErrors").Element("Error").Element("ErrorCode").Value);
            var employee = xml.Root.Element("EmployeeErrors").Elements("Employee").Single();
            Assert.Equal("P-1", employee.Element("PersonnelNumber").Value);
            Assert.Equal("IdNr fehlt", employee.Descendants("Explanation").Single().Value);
        }

        [Theory]
        [InlineData(SendCaseType.ElstamAn, 2)]
        [InlineData(SendCaseType.ElstamAb, 0)]
        public void ElstamSendingCountsTheRequestsOfItsType(SendCaseType type, int expected)
        {
            const string block = "<Nutzdatenblock><Nutzdaten><ArbeitnehmerAnmeldenRequest " +
                "xmlns=\"http://www.elster.de/elo2/datenuebermittler/ArbeitnehmerAnmeldenRequest/2015\"/></Nutzdaten></Nutzdatenblock>";

            // Two ArbeitnehmerAnmeldenRequest blocks count as two for ElstamAn and as zero for
            // ElstamAb. LstA is refused as an ELStAM type with ArgumentOutOfRangeException.
            Assert.Equal(expected, ElstamSendingFactory.Generate(Doc(V11, "", block + block), type).NumberOfEmployees);
            Assert.Throws<ArgumentOutOfRangeException>(() => ElstamSendingFactory.Generate(block, SendCaseType.LstA));
        }

        [Theory]
        [InlineData("http://finkonsens.de/elster/elsteranmeldung/lsta/v2025")]
        [InlineData(V11)]
        public void LstaSendingCountsEmployeesOfTheYearlyOrTheElsterNamespace(string lstaNamespace)
        {
            var lsta = Doc(V11, "", "<Nutzdatenblock><Nutzdaten><Anmeldungssteuern xmlns=\"" + lstaNamespace +
                "\"><Steuerfall><Lohnsteueranmeldung><Kz86>7</Kz86></Lohnsteueranmeldung></Steuerfall></Anmeldungssteuern></Nutzdaten></Nutzdatenblock>");

            // Kz86 supplies the count. The value 7 is read whether Anmeldungssteuern uses the
            // yearly LStA namespace or the Elster namespace itself.
            Assert.Equal(7, new LstaSending(lsta).NumberOfEmployees);
        }

        // ---- sending lock ----

        [Fact]
        public void SendingLockHoldsFilingsForAnOlderProgramVersion()
        {
            // The running program's major version (0 under Mono) is below the one the period needs.
            string message;
            var result = ElsterSendingLock.CheckLock("lg", DateTime.Now.Year, ElsterTaxType.LohnsteuerAnmeldung, out message);

            // Under this program version a current-year LStA is locked, and the message names the
            // periods that are still possible.
            Assert.Equal(ElsterSendingLock.LockResult.VersionExpired, result);
            Assert.Contains("oder früher möglich", message);
        }

        [Fact]
        public void SendingLockHoldsAFuturePeriodExceptForDataRetrieval()
        {
            string message;
            var period = DateTime.Now.Year + 1;

            // A period next year is locked for LStB until its first of January. ELStAM master data
            // retrieval passes with an empty message. The unknown application id xx throws
            // ArgumentException.
            Assert.Equal(ElsterSendingLock.LockResult.FutureSending,
                ElsterSendingLock.CheckLock("lg", period, ElsterTaxType.Lohnsteuerbescheinigung, out message));
            Assert.Contains("Veranlagungszeitraum " + period + " erst ab dem 01.01." + period, message);
            Assert.Equal(ElsterSendingLock.LockResult.NoLock,
                ElsterSendingLock.CheckLock("lg", period, ElsterTaxType.ElsterStammDatenAbholung, out message));
            Assert.Equal(string.Empty, message);
            Assert.Throws<ArgumentException>(() => ElsterSendingLock.CheckLock("xx", period, ElsterTaxType.Lohnsteuerbescheinigung, out message));
        }

        [Fact]
        public void SendingLockAsksForTheEricVersionOfThePeriod()
        {
            // A period needs ERiC 21 for 2015 and 2 more for each later year; the ERiC stand-in is 41.
            string message;
            // 2015 needs 21, which 41 covers, so there is no lock. Each later year adds 2, so
            // eleven years after 2015 the requirement reaches 43 and exceeds 41; the current year
            // then yields NewEricRequired.
            Assert.Equal(ElsterSendingLock.LockResult.NoLock,
                ElsterSendingLock.CheckLock("lg", 2015, ElsterTaxType.Lohnsteuerbescheinigung, out message));
            Assert.Equal(ElsterSendingLock.LockResult.NewEricRequired,
                ElsterSendingLock.CheckLock("lg", DateTime.Now.Year, ElsterTaxType.Lohnsteuerbescheinigung, out message));
            Assert.Contains("Veranlagungszeitraum " + DateTime.Now.Year + " mit der aktuell installierten ELSTER-Version", message);
        }
    }
}
