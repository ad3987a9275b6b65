/*
 * Exercises the data server through its public calls. Each test opens a server on a fresh folder
 * with Open and stores the fixed Steuerdaten document with Store. It then checks what the read,
 * query, write, status, removal and configuration calls return. Open has to come before any other
 * call, because it sets the data path and calls Initialize. The GUID that Store reads from the
 * SetData reply is the key every later call uses. Two tests dispose the first server and open a
 * second one on the same folder, so they check what a new instance reads back.
 */
using System;
using System.IO;
using System.Linq;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterUtilities;
using Xunit;
using ErrorCode = Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.ErrorCode;
using StatusIDs = Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.StatusIDs;
using TaxType = Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.TaxType;

namespace Elster.Tests
{
    public class DataServerTests
    {
        /// <summary>
        /// Embedded as FirmaGuid in Steuerdaten; the company queries pass this same value, so they
        /// only match what the server read from the stored XML.
        /// </summary>
        private const string Company = "5f0c3c1e-7a4b-4c59-9a51-0c2e8f6d1b22";

        /// <summary>A UStVA March 2024 of company 7, as the adaptor builds it for storing.</summary>
        private const string Steuerdaten =
            "<Steuerdaten><Verwaltung><Konfiguration><PgmName>loge32</PgmName></Konfiguration>" +
            "<Parameter><Preview>N</Preview><TransferTicket /></Parameter>" +
            "<LX_Elsa><FirmaGuid>" + Company + "</FirmaGuid><FirmaId>7</FirmaId><Firma1>Muster GmbH</Firma1></LX_Elsa>" +
            "<KorbInfo><Guid /><Status>Ready</Status><DateDelivered /><Year /><Code /></KorbInfo></Verwaltung>" +
            "<RealData><Elster xmlns=\"http://www.elster.de/elsterxml/schema/v11\"><DatenTeil><Nutzdatenblock><Nutzdaten>" +
            "<Anmeldungssteuern xmlns=\"http://finkonsens.de/elster/elsteranmeldung/ustva/v2024\" version=\"2024\">" +
            "<Steuerfall><Umsatzsteuervoranmeldung><Jahr>2024</Jahr><Zeitraum>03</Zeitraum></Umsatzsteuervoranmeldung></Steuerfall>" +
            "</Anmeldungssteuern></Nutzdaten></Nutzdatenblock></DatenTeil></Elster></RealData></Steuerdaten>";

        /// <summary>
        /// The error code and text from SetParam are not checked here, so a bad path would only
        /// show up in later calls; HideProgressBar is set on construction, before Initialize runs.
        /// </summary>
        private static IDataServer Open(string dataPath)
        {
            IDataServer dataServer = new MagpieDataServer { HideProgressBar = true };
            var errorCode = default(ErrorCode);
            string errorText = null;
            dataServer.SetParam(ElsterDbDeclarations.ParamIdentifier.PI_DATAPATH, dataPath, ref errorCode, ref errorText);
            dataServer.Initialize();
            return dataServer;
        }

        private static string Store(IDataServer dataServer)
        {
            string guidXml = null;
            var errorCode = default(ErrorCode);
            string errorText = null;
            // GetTaxCase with the document stores a new case, and guidXml comes back as XML with a
            // GUID child element, whose text is returned as the case key.
            dataServer.SetData(ElsterDbDeclarations.DataProviderActionType.GetTaxCase, "", ref guidXml, "", Steuerdaten, ref errorCode, ref errorText);
            Assert.Equal(ErrorCode.Success, errorCode);
            return System.Xml.Linq.XElement.Parse(guidXml).Element("GUID").Value;
        }

        [Fact]
        public void StoredCaseIsReadBackByFieldAndFoundByTheQueries()
        {
            // NewFolder gives a unique empty folder, so this test sees no data from any other
            // test.
            var dataPath = TestEnvironment.NewFolder("data");
            string guid;
            using (var dataServer = Open(dataPath))
                guid = Store(dataServer);

            // The database file is expected at Elster/DbName below the data path once the first
            // server is disposed, so the second server has to read the case back from disk.
            Assert.True(File.Exists(Path.Combine(dataPath, "Elster", MagpieDataServer.DbName)));
            using (var dataServer = Open(dataPath))
            {
                string firma, year, code, data, taxType = null;
                dataServer.GetField(guid, "Firma1", out firma);
                dataServer.GetField(guid, "Year", out year);
                dataServer.GetField(guid, "Code", out code);
                dataServer.GetField(guid, "Data", out data);
                var type = TaxType.Undefined;
                dataServer.GetTaxType(guid, ref type, ref taxType);
                // Firma1 and Year come from the stored XML, and Code is expected as "3" although
                // Zeitraum holds "03", so the period is read back without its leading zero.
                Assert.Equal(new[] { "Muster GmbH", "2024", "3", "UStVA" }, new[] { firma, year, code, taxType });
                Assert.Equal(TaxType.Ustva, type);
                // Data is expected to start with the Elster element, that is, the content of
                // RealData rather than the whole Steuerdaten document.
                Assert.StartsWith("<Elster", data);

                string guids;
                int count;
                // The company GUID, UStVA and Ready all match the stored case, so exactly one case
                // is found and guids holds its bare GUID.
                Assert.True(dataServer.IsTaxCaseOfGivenCompanyTaxTypeStatusAvailable(Company, TaxType.Ustva, StatusIDs.Ready, out guids, out count));
                Assert.Equal(guid, guids);
                // Here the company is given by its FirmaId 7, not its GUID, and only containment
                // is checked on the returned text.
                dataServer.GetGuidListWithTaxType(TaxType.Ustva, "7", out guids, out count);
                Assert.Contains(guid, guids);
                // No Lstb case was stored, so with an empty company filter the count is 0.
                dataServer.GetGuidListWithStatusAndTaxType(StatusIDs.Ready, TaxType.Lstb, "", out guids, out count);
                Assert.Equal(0, count);
            }
        }

        [Fact]
        public void FieldsAndStatusAreWrittenIntoTheCase()
        {
            using (var dataServer = Open(TestEnvironment.NewFolder("data")))
            {
                var guid = Store(dataServer);
                var errorCode = default(ErrorCode);
                string errorText = null;
                // errorCode is shared by the three writes and is checked once, after SetStatus.
                dataServer.SetSingleTaxDataField(guid, "TransferTicket", "tt-1", ref errorCode, ref errorText);
                dataServer.SetSingleTaxDataField(guid, "PdfProtocol", "protocol.pdf", ref errorCode, ref errorText);
                // The delivery time is passed as yyyyMMddHHmmss text and is expected back
                // unchanged in the DateDelivered element of the stored document.
                dataServer.SetStatus(guid, StatusIDs.Successful, "20240411093000", ref errorCode, ref errorText);
                Assert.Equal(ErrorCode.Success, errorCode);

                string pdf, document, info, statusText;
                StatusIDs status;
                dataServer.GetField(guid, "PdfProtocol", out pdf);
                dataServer.GetStatus(guid, out status, out statusText);
                // PROVIDE_TAXDATA returns the whole stored document as text, so both written
                // values can be checked inside it.
                dataServer.GetData(ElsterDbDeclarations.DataProviderActionType.PROVIDE_TAXDATA, guid, out info, "", out document);
                Assert.Equal("protocol.pdf", pdf);
                Assert.Equal(StatusIDs.Successful, status);
                // The status text is expected to equal the enum member name.
                Assert.Equal("Successful", statusText);
                Assert.Contains("<TransferTicket>tt-1</TransferTicket>", document);
                Assert.Contains("<DateDelivered>20240411093000</DateDelivered>", document);

                // Sent now: found by the period query and as the latest sent case.
                var guids = string.Empty;
                // Year and period are passed as the numbers 2024 and 3, matching Jahr 2024 and
                // Zeitraum 03; guids is filled through ref.
                dataServer.GetGuidListWithCompanyGuidAndTaxTypeAndYearAndCode(Company, TaxType.Ustva, 2024, 3, ref guids);
                Assert.Contains(guid, guids);
                // Both sides are compared as Guid values, so the text format of the returned GUID
                // does not matter.
                Assert.Equal(new Guid(guid), dataServer.GetLatestSendedTaxCase(TaxType.Ustva, new Guid(Company)));
            }
        }

        [Fact]
        public void RemovedCaseLeavesTheDatabaseAndTheSendList()
        {
            using (var dataServer = Open(TestEnvironment.NewFolder("data")))
            {
                var guid = Store(dataServer);
                var other = Store(dataServer);
                // The send list is set once from GuidList XML and once from a bare GUID; after the
                // removal the list still holds other, so the bare form was taken as well.
                dataServer.SetListOfSendCases("<GuidList><GUID>" + guid + "</GUID></GuidList>");
                dataServer.SetListOfSendCases(other);

                var errorCode = default(ErrorCode);
                string errorText = null;
                dataServer.RemoveSingleTaxDataCase(guid, ref errorCode, ref errorText);
                Assert.Equal(ErrorCode.Success, errorCode);

                long count;
                string info, sendCases;
                dataServer.GetTaxDataCount(out count);
                dataServer.GetData(ElsterDbDeclarations.DataProviderActionType.GetSendCasesInformation, "", out info, "", out sendCases);
                Assert.Equal(1, count);
                // The send list comes back in SendCase/GUID form and holds only the case that was
                // not removed.
                Assert.Equal("<SendCase><GUID>" + other + "</GUID></SendCase>", sendCases);

                // Removing the same GUID a second time fails with GeneralElsterError instead of
                // passing silently.
                dataServer.RemoveSingleTaxDataCase(guid, ref errorCode, ref errorText);
                Assert.Equal(ErrorCode.GeneralElsterError, errorCode);
            }
        }

        [Fact]
        public void ConfigurationIsSavedAndLoadedWithItsPin()
        {
            var dataPath = TestEnvironment.NewFolder("data");
            using (var dataServer = Open(dataPath))
            {
                string info, config;
                // The configuration XML needs exactly one SignaturSavePin and one SignaturPin
                // element, because Single throws otherwise.
                dataServer.GetData(ElsterDbDeclarations.DataProviderActionType.PROVIDE_CONFIG, "", out info, "", out config);
                var xml = System.Xml.Linq.XDocument.Parse(config);
                xml.Descendants("SignaturSavePin").Single().Value = "1";
                // The PIN is stored as the output of EncryptString, as a caller would supply it.
                xml.Descendants("SignaturPin").Single().Value = ElsterEncryption.EncryptString("4711");

                var errorCode = default(ErrorCode);
                string errorText = null, unused = null;
                // SAVE_CONFIG takes the edited XML as its data; the ref result argument is not
                // read afterwards.
                dataServer.SetData(ElsterDbDeclarations.DataProviderActionType.SAVE_CONFIG, "", ref unused, "", xml.ToString(), ref errorCode, ref errorText);
                Assert.Equal(ErrorCode.Success, errorCode);
            }

            using (var dataServer = Open(dataPath))
            {
                string info, config;
                // A new instance reads the saved configuration: the plain PIN 4711 must not appear
                // anywhere in it, only an encrypted value that decrypts back to 4711.
                dataServer.GetData(ElsterDbDeclarations.DataProviderActionType.GetConfiguration, "", out info, "", out config);
                var pin = System.Xml.Linq.XDocument.Parse(config).Descendants("SignaturPin").Single().Value;
                Assert.DoesNotContain("4711", config);
                Assert.Equal("4711", ElsterEncryption.DecryptString(pin));
            }
        }

        [Fact]
        public void UnknownGuidReadsEmptyAndCannotBeWritten()
        {
            using (var dataServer = Open(TestEnvironment.NewFolder("data")))
            {
                // A random GUID that was never stored.
                var guid = Guid.NewGuid().ToString();
                string value, statusText;
                StatusIDs status;
                dataServer.GetField(guid, "TransferTicket", out value);
                dataServer.GetStatus(guid, out status, out statusText);
                Assert.Equal(string.Empty, value);
                Assert.Equal(StatusIDs.UNDEFINED, status);
                // Reads of an unknown case do not fail: the field is an empty string rather than
                // null, the status is UNDEFINED and the namespace is Unknown.
                Assert.Equal(ElsterDbDeclarations.ElsterNamespaceVersion.Unknown, dataServer.GetNamespaceIdentifierFromDatabase(guid));

                var errorCode = default(ErrorCode);
                string errorText = null;
                dataServer.SetSingleTaxDataField(guid, "TransferTicket", "tt-1", ref errorCode, ref errorText);
                // Writing to the unknown case fails with GeneralElsterError, and GetErrorDetails
                // is expected to name the GUID.
                Assert.Equal(ErrorCode.GeneralElsterError, errorCode);
                Assert.Contains(guid, dataServer.GetErrorDetails());
            }
        }
    }
}
