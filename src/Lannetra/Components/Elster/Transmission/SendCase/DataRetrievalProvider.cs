/*
 * Builds the outgoing XML messages of a mailbox data retrieval in the Elster namespace and reads
 * the answers to them. CreateRequestForLstb asks for new deliveries. The two extract pairs turn
 * the offered entries into ids, capped by count and by summed size, and CreatePayloadFor2ndStep
 * requests those ids. DecryptResponse replaces each data package's content with its decrypted XML,
 * and CreateConfirmation acknowledges ids taken from Abholung elements. Each generated
 * Nutzdatenblock gets a header built from the three constructor-set properties, which are the only
 * state the instance keeps.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Options = Lannetra.Components.ElsterUtilities.Options;

#endregion

namespace Lannetra.Components.Elster.Transmission.SendCase {
    /// <inheritdoc />
    public class DataRetrievalProvider : IDataRetrievalProvider {
        /// <summary>
        /// Used only by the two DecryptResponse overloads.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Namespace of the outer envelope, the data part and the header elements.
        /// </summary>
        private static readonly XNamespace ElsterNs = "http://www.elster.de/elsterxml/schema/v11";

        /// <summary>
        /// Namespace of the retrieval payload, and also the namespace searched when reading
        /// Bereitstellung, Datenpaket and Abholung elements from responses.
        /// </summary>
        private static readonly XNamespace DatenAbholungV31Ns =
            "http://finkonsens.de/elster/elsterdatenabholung/v3";

        private static readonly XNamespace ProtocolNsV6 =
            "http://www.elsterfachmethodik.de/protokollverfahren/version6/XMLSchema";

        /// <summary>
        ///     Initializes a new instance of the <see cref="DataRetrievalProvider" /> class.
        /// </summary>
        /// <param name="productName">Name of the product.</param>
        /// <param name="productVersion">The product version.</param>
        /// <param name="dataProvider">The data provider.</param>
        public DataRetrievalProvider(string productName, System.Version productVersion,
            IProviderInfo dataProvider) {
            // These values are read only in GenerateNutzdatenHeader, so a null version fails only
            // once a header is built.
            ProductName = productName;
            ProductVersion = productVersion;
            DataProvider = dataProvider;
        }

        /// <inheritdoc />
        /// <value>The name of the product.</value>
        public string ProductName { get; private set; }

        /// <inheritdoc />
        /// <value>The product version.</value>
        public System.Version ProductVersion { get; private set; }

        /// <inheritdoc />
        /// <value>The data provider.</value>
        public IProviderInfo DataProvider { get; private set; }

        /// <inheritdoc />
        public string CreateRequestForLstb(string transferTicket) {
            // The query asks for entries restricted to "neue", at most 1000 of them. The start
            // value comes from Options only when its registry flag is set, otherwise from the
            // fixed string.
            var payloadDoc = new XDocument(
                new XElement(ElsterNs + "Elster",
                    new XElement(ElsterNs + "DatenTeil",
                        new XElement(ElsterNs + "Nutzdatenblock",
                            GenerateNutzdatenHeader(),
                            new XElement(ElsterNs + "Nutzdaten",
                                new XElement(DatenAbholungV31Ns + "Datenabholung",
                                    new XAttribute("version", "31"),
                                    new XElement(DatenAbholungV31Ns + "PostfachAnfrage",
                                        new XAttribute("einschraenkung", "neue"),
                                        new XAttribute("max", "1000"),
                                        new XAttribute("von",
                                            Options.GetDatenabholungRequestStartDateFromRegistry
                                                ? Options.DatenabholungRequestStartDate
                                                : "20230101"),
                                        new XElement(DatenAbholungV31Ns + "DatenartBereitstellung",
                                            new XAttribute("name", "ELOProtokoll")))))))));
            // XDocument.ToString gives indented XML without an XML declaration.
            return payloadDoc.ToString();
        }

        /// <inheritdoc />
        public IEnumerable<string> ExtractBereitstellungsIds(IResponse response) {
            // Applies the class limits: 100 ids and 18874368 bytes (18 × 1024 × 1024).
            return ExtractBereitstellungsIds(response, MaxNumberOfRequestIds, MaxSizeOfRequest);
        }

        /// <inheritdoc />
        public IEnumerable<string> ExtractBereitstellungsIds(IResponse response, int maxNumberOfRequestIds,
            int maxSizeOfRequest) {
            // The counters live in the lambda's closure and change only while the returned
            // sequence is enumerated, so they carry over if the same sequence is enumerated again.
            var numberOfRequestIds = 0;

            var sizeOfRequest = 0;

            // Reads every Bereitstellung descendant in document order; the dynamic Id is cast back
            // to string.
            return ExtractRequestBlocksV31(response.MessageDocument)
                .TakeWhile(requestBlock => {
                    numberOfRequestIds++;
                    sizeOfRequest += requestBlock.Size;
                    // TakeWhile stops at the first failing entry, so later smaller entries are not
                    // taken. With limits 2 and 100 and sizes 40, 50, 30, the totals are 40 and 90,
                    // then the count reaches 3, giving two ids. With sizes 60, 50 the total
                    // becomes 110, giving one id. An entry larger than the limit on its own yields
                    // nothing.
                    return numberOfRequestIds <= maxNumberOfRequestIds && !(sizeOfRequest > maxSizeOfRequest);
                })
                .Select(requestBlock => (string)requestBlock.Id);
        }

        /// <inheritdoc />
        public IEnumerable<string> ExtractDatenabholungV31ReferenzIds(IResponse response) {
            return ExtractDatenabholungV31ReferenzIds(response, MaxNumberOfRequestIds, MaxSizeOfRequest);
        }

        /// <inheritdoc />
        public IEnumerable<string> ExtractDatenabholungV31ReferenzIds(IResponse response,
            int maxNumberOfRequestIds,
            int maxSizeOfRequest) {
            var numberOfRequestIds = 0;

            var sizeOfRequest = 0;

            // Same limit rule as above, applied to Datenpaket entries, where a missing Groesse
            // counts as 0 and a missing ReferenzId gives an empty id.
            return ExtractDatenabholungV31Blocks(response.MessageDocument)
                .TakeWhile(requestBlock => {
                    numberOfRequestIds++;
                    sizeOfRequest += requestBlock.Size;
                    return numberOfRequestIds <= maxNumberOfRequestIds && !(sizeOfRequest > maxSizeOfRequest);
                })
                .Select(requestBlock => (string)requestBlock.Id);
        }

        /// <inheritdoc />
        public string CreatePayloadFor2ndStep(IEnumerable<string> bereitstellungIds) {
            // Produces one Nutzdatenblock per id; an empty id list gives a DatenTeil with no
            // blocks.
            return GeneratePayload("Abholung", bereitstellungIds).ToString();
        }

        /// <inheritdoc />
        public IEnumerable<string> ExtractConfirmationIds(IResponse response, string confirmationId) {
            // Searches the whole response, at any depth, for Abholung elements in the retrieval
            // namespace.
            var abholungen = response.MessageDocument.Descendants(DatenAbholungV31Ns + "Abholung");

            return from collectionNode in abholungen
                   select new {
                       // confirmationId is an attribute name, not a value; the string converts to
                       // an XName without a namespace. Single throws InvalidOperationException
                       // when an Abholung lacks that attribute, and only once the result is
                       // enumerated.
                       sern = collectionNode,
                       bereitstellungsticket = collectionNode.Attributes().Single(a => a.Name == confirmationId)
                           .Value
                   }
            into a
                   select a.bereitstellungsticket;
        }

        /// <inheritdoc />
        public string CreateConfirmation(IEnumerable<string> confirmationIds) {
            // Unlike the retrieval step, every id goes into a single block.
            return GeneratePayload("PostfachBestaetigung", confirmationIds).ToString();
        }

        /// <inheritdoc />
        public void DecryptResponse(IResponse response, IPayloadProcessor processor,
            ICertificate certificate) {
            Log.Info("Decrypt response");
            // Packages are replaced one by one, so if one fails to decrypt or parse, the earlier
            // ones are already replaced and the later ones keep their encrypted content.
            foreach (var dataPackage in response.DataPackages) {
                // XElement.Parse throws XmlException unless the decrypted text is a single
                // well-formed element.
                var decryptedPackage =
                    XElement.Parse(processor.Decrypt(certificate, dataPackage.Value));
                // ReplaceAll removes the package's existing children and attributes and makes the
                // decrypted element its only child.
                dataPackage.ReplaceAll(decryptedPackage);
            }
        }

        /// <inheritdoc />
        public void DecryptResponse(IResponse response, IPayloadProcessor processor,
            ICertificate certificate, ICertificate storedSendingCertificate) {
            Log.Info("Decrypt response");
            foreach (var dataPackage in response.DataPackages) {
                // Same as the other overload, except that the stored sending certificate is also
                // passed to the processor.
                var decryptedPackage = XElement.Parse(
                    processor.Decrypt(certificate, storedSendingCertificate, dataPackage.Value));
                dataPackage.ReplaceAll(decryptedPackage);
            }
        }

        /// <summary>
        /// The anonymous objects are returned as dynamic, so callers read Id and Size late-bound.
        /// Single throws if either attribute is missing, and Convert.ToInt32 throws on a size that
        /// is not an invariant-culture integer or does not fit in an int.
        /// </summary>
        private static IEnumerable<dynamic> ExtractRequestBlocksV31(XContainer request) {
            return from bereitstellungNode in request.Descendants(DatenAbholungV31Ns + "Bereitstellung")
                   let groesse =
                       Convert.ToInt32(
                           bereitstellungNode.Attributes().Single(a => a.Name == "groesse")
                               .Value, CultureInfo.InvariantCulture)
                   select new {
                       Id = bereitstellungNode.Attributes().Single(e => e.Name == "id")
                           .Value,
                       Size = groesse
                   };
        }

        /// <summary>
        /// Unlike the Bereitstellung variant, missing child elements do not throw here; they give
        /// the defaults 0 and empty string.
        /// </summary>
        private static IEnumerable<dynamic> ExtractDatenabholungV31Blocks(XContainer request) {
            return from datenpaketNode in request.Descendants(DatenAbholungV31Ns + "Datenpaket")
                   let groesseNode = datenpaketNode.Element(DatenAbholungV31Ns + "Groesse")
                   let referenzidNode = datenpaketNode
                       .Element(DatenAbholungV31Ns + "ReferenzId")
                   let groesse = groesseNode != null
                       ? Convert.ToInt32(groesseNode.Value, CultureInfo.InvariantCulture)
                       : 0
                   let id = referenzidNode != null
                       ? referenzidNode.Value
                       : string.Empty
                   select new { Id = id, Size = groesse };
        }

        /// <summary>
        /// A PostfachBestaetigung lists every id in one block; any other payload type, such as
        /// the retrieval ("Abholung"), gets one block per id.
        /// </summary>
        private XDocument GeneratePayload(string payloadType, IEnumerable<string> ids) {
            // For example, ids "a" and "b" as an Abholung give two blocks, each with its own
            // header, while as a PostfachBestaetigung they give one block holding two
            // Bereitstellung elements.
            return new XDocument(
                new XElement(ElsterNs + "Elster",
                    new XElement(ElsterNs + "DatenTeil",
                        payloadType == "PostfachBestaetigung"
                            ? new[] { GenerateNutzdatenblockPostfachBestaetigung(payloadType, ids) }
                            : ids.Select(id => GenerateNutzdatenblock(payloadType, id)))));
        }

        /// <summary>
        /// The payload type becomes the element name, and the id becomes its attribute.
        /// </summary>
        private XElement GenerateNutzdatenblock(string payloadType, string id) {
            return new XElement(ElsterNs + "Nutzdatenblock",
                GenerateNutzdatenHeader(),
                new XElement(ElsterNs + "Nutzdaten",
                    new XElement(DatenAbholungV31Ns + "Datenabholung",
                        new XAttribute("version", "31"),
                        new XElement(DatenAbholungV31Ns + payloadType, new XAttribute("id", id)))));
        }

        private XElement
            GenerateNutzdatenblockPostfachBestaetigung(string payloadType, IEnumerable<string> ids) {
            // The element name is fixed here, whatever payloadType is passed.
            return new XElement(ElsterNs + "Nutzdatenblock",
                GenerateNutzdatenHeader(),
                new XElement(ElsterNs + "Nutzdaten",
                    new XElement(DatenAbholungV31Ns + "Datenabholung",
                        new XAttribute("version", "31"),
                        new XElement(DatenAbholungV31Ns + "PostfachBestaetigung",
                            new XElement(DatenAbholungV31Ns + "Bereitstellungen",
                                from id in ids
                                select new XElement(DatenAbholungV31Ns + "Bereitstellung",
                                    new XAttribute("id", id)))))));
        }

        /// <summary>
        /// A new GUID is created on each read, as 32 hex digits without hyphens, so each header
        /// gets a distinct ticket.
        /// </summary>
        private static string RandomString => System.Guid.NewGuid().ToString("N");

        private XElement GenerateNutzdatenHeader() {
            return new XElement(ElsterNs + "NutzdatenHeader",
                new XAttribute("version", "11"),
                new XElement(ElsterNs + "NutzdatenTicket", RandomString),
                new XElement(ElsterNs + "Empfaenger", new XAttribute("id", "L"), "CS"),
                new XElement(ElsterNs + "Hersteller",
                    new XElement(ElsterNs + "ProduktName", ProductName),
                    new XElement(ElsterNs + "ProduktVersion", ProductVersion.ToString(2))),
                new XElement(ElsterNs + "DatenLieferant", DataProvider));
        }

        /// <summary>The maximum number of result sets per query to query the protocol service.</summary>
        public const int MaxNumberOfRequestIds = 100;

        /// <summary>The maximum size of a request (in bytes) </summary>
        public const int MaxSizeOfRequest = 18874368; //18 MByte
    }
}
