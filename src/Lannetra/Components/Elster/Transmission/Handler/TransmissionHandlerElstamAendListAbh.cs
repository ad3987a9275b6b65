using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    /// <summary>
    /// This is the handler class responsible for Elsterstam Abfrage Listen 2-Step transmission requests
    /// </summary>
    public class TransmissionHandlerElstamAendListAbh : TransmissionHandler
    {
        /// <summary>
        /// Namespace used by elstam payloads
        /// </summary>
        private static readonly XNamespace ElsterNs =
            "http://www.elster.de/elsterxml/schema/v11";

        /// <summary>
        /// Namespace used by the Datenabholung interface
        /// </summary>
        private static readonly XNamespace DatenAbholungV31Ns =
            "http://finkonsens.de/elster/elsterdatenabholung/v3";

        /// <summary>
        /// The data retrieval provider
        /// </summary>
        private readonly IDataRetrievalProvider _dataRetrieval;

        /// <summary>
        /// Constructor, that creates a new TransmissionHandlerElstamAendListAbh instance.
        /// </summary>
        /// <param name="processor">The payload processor</param>
        /// <param name="certificate">The payload certificate</param>
        /// <param name="dataRetrieval">The data retrieval provider</param>
        public TransmissionHandlerElstamAendListAbh(IPayloadProcessor processor, ICertificate certificate,
            IDataRetrievalProvider dataRetrieval)
            : base(processor, certificate)
        {
            _dataRetrieval = dataRetrieval;
        }

        /// <summary>
        /// Transmits a send case askig for a list and requests this list at its 2nd transmission step.
        /// </summary>
        /// <param name="sendCase">The send case to transmit</param>
        /// <param name="progressCallback">The progress callback</param>
        /// <returns>The transmission result</returns>
        protected override IResponse TransmitSendCase(ISendCase sendCase,
            Action<TransmissionStep> progressCallback)
        {
            Log.Info("Send id list request");

            Log.Info(CultureInfo.InvariantCulture, "Transmit send case {0} ({1}): {2}",
                Enum.GetName(typeof(SendCaseType), sendCase.Type),
                sendCase.Guid,
                sendCase.Payload);

            // Unauthorized namespaces are stripped before parsing, so the ticket and tax number
            // lookups below see the cleaned document.
            var payload = SendingDataXmlOperations.RemoveUnauthorizedNamespaces(sendCase.Payload);

            var xDoc = XElement.Parse(payload);

            // Tickets and tax numbers must be read before the migration, because the migration
            // replaces the Nutzdaten element that holds the Anfrage entries.
            var redundantTransferTickets = GetTransferTickets(xDoc);
            // GetTaxNumbers materializes its list, so later changes to xDoc do not alter these
            // values.
            var taxNumbers = GetTaxNumbers(xDoc);

            // The payload sent is the migrated document, not the original one passed in by the
            // caller.
            xDoc = MigratePayloadToDatenabholungV31Syntax(xDoc);
            payload = xDoc.ToString();

            // Settings and info id are reused for both steps, so both requests are validated and
            // sent under the same transfer settings.
            var settings = GetSettings(sendCase);
            var infoId = sendCase.InfoId;
            Validate(
                payload,
                settings,
                infoId);

            // The first step sends no request ids and no reference ids; those only exist after
            // this response.
            var emptyTickets = Enumerable.Empty<string>();
            var result = Processor.Transmit(payload, emptyTickets, emptyTickets, settings, Certificate,
                redundantTransferTickets, taxNumbers, sendCase.PdfProtocol, progressCallback, false);

            // Bereitstellungs ids drive the second step; the reference ids are kept separately for
            // the second transmit and for storing Otto files.
            var requestIds =
                _dataRetrieval.ExtractBereitstellungsIds(result).ToList();
            var referenceIds = _dataRetrieval.ExtractDatenabholungV31ReferenzIds(result).ToList();

            Log.Debug(CultureInfo.InvariantCulture, "{0} request ids identified", requestIds.Count);

            // An empty id list ends the flow after one step, and no confirmation is set on the
            // send case.
            if (!requestIds.Any())
            {
                Log.Info("Received no request ids. Nothing further to do.");
                return result;
            }

            Log.Info("Send request for the received ids");
            var nextPayload = _dataRetrieval.CreatePayloadFor2ndStep(requestIds);

            Log.Info(CultureInfo.InvariantCulture, "Transmit data request: {0}", nextPayload);
            Validate(nextPayload,
                settings,
                infoId);

            // Otto mode applies to every elf_st_otto transmission and to elf_ab only for LSTB
            // protocol cases. The && binds tighter than ||, so the send case type check belongs to
            // the elf_ab branch only.
            var isOttoTransmission = false;
            if (settings.ElsterTaxType == ElsterTaxType.elf_st_otto ||
                settings.ElsterTaxType == ElsterTaxType.elf_ab &&
                infoId.SendCaseType == SendCaseType.LSTB_PROTOCOL)
            {
                isOttoTransmission = true;
            }

            // The second result replaces the first, so the confirmation tickets come from the data
            // response and not from the list response.
            result = Processor.Transmit(nextPayload, requestIds, referenceIds, settings, Certificate,
                redundantTransferTickets, taxNumbers, sendCase.PdfProtocol, progressCallback,
                isOttoTransmission);

            if (isOttoTransmission)
            {
                // Follow-up files are stored against the reference ids from the first response.
                StoreOttoFiles(referenceIds, sendCase);
            }

            Log.Info("Construct the confirmation and store it in the sdb");
            // The confirmation is built from the "bereitstellungsticket" ids found in the second
            // response.
            var transferTickets = _dataRetrieval.ExtractConfirmationIds(result, "bereitstellungsticket");
            var confirmationPayload = _dataRetrieval.CreateConfirmation(transferTickets);

            Log.Info(CultureInfo.InvariantCulture, "Confirmation: {0}", confirmationPayload);

            ((ISendCaseElstamAendListAbh)sendCase).Confirmation = confirmationPayload;

            return result;
        }

        /// <summary>
        /// Migrates a payload to conform with the "Datenabholung V3.1" syntax.
        /// </summary>
        /// <param name="doc">The document</param>
        /// <returns>The ELSTAM listing request</returns>
        private XElement MigratePayloadToDatenabholungV31Syntax(XElement doc)
        {
            // Extra blocks are removed first, so the Nutzdaten rewrite only meets the single
            // remaining block.
            doc = ReduceNrOfNutzdatenblocksToOne(doc);
            doc = MutateNutzdatenToDatenabholungV31(doc);
            return doc;
        }

        /// <summary>
        /// Reduces the number of "Nutzdatenblock" elements to only one.
        /// This is mandatory for Otto request and confirmation.
        /// </summary>
        /// <param name="doc">The document</param>
        /// <returns>The transformed ELSTAM listing request</returns>
        private XElement ReduceNrOfNutzdatenblocksToOne(XElement doc)
        {
            // A document without a DatenTeil comes back unchanged.
            var teil = doc.Element(ElsterNs + "DatenTeil");
            if (teil == null)
            {
                return doc;
            }

            var nutzdatenblockCollection = teil.Elements(ElsterNs + "Nutzdatenblock").ToList();
            if (nutzdatenblockCollection.Count > 1)
            {
                // Only the first Nutzdatenblock is kept; with zero or one block nothing is
                // removed.
                teil.Elements(ElsterNs + "Nutzdatenblock").Skip(1).Remove();
            }

            return doc;
        }

        /// <summary>
        /// Transforms the xml content of "Nutzdaten" to a Datenabholung V3.1 request. 
        /// </summary>
        /// <param name="doc">The document</param>
        /// <returns>The transformed ELSTAM listing request</returns>
        private static XElement MutateNutzdatenToDatenabholungV31(XElement doc)
        {
            // Only the first Nutzdaten element is replaced; if there is none, the document comes
            // back unchanged.
            var nutzdaten = doc.Descendants(ElsterNs + "Nutzdaten").FirstOrDefault();
            if (nutzdaten != null)
            {
                nutzdaten.ReplaceWith(CreateDatenabholungV31Request());
            }

            return doc;
        }

        /// <summary>
        /// Creates a Datenabholung V3.1 request.
        /// </summary>
        /// <returns>The transformed ELSTAM listing request</returns>
        private static XElement CreateDatenabholungV31Request()
        {
            // The start date comes from the options when they enable it, otherwise the fixed value
            // is used. At most 1000 entries are asked for, limited to "neue" entries of the
            // AenderungslisteDUe data type.
            return new XElement(ElsterNs + "Nutzdaten",
                new XElement(DatenAbholungV31Ns + "Datenabholung",
                    new XAttribute("version", "31"),
                    new XElement(DatenAbholungV31Ns + "PostfachAnfrage",
                        new XAttribute("von",
                            Options.GetDatenabholungRequestStartDateFromRegistry
                                ? Options.DatenabholungRequestStartDate
                                : "20230101"),
                        new XAttribute("max", "1000"),
                        new XAttribute("einschraenkung", "neue"),
                        new XElement(DatenAbholungV31Ns + "DatenartBereitstellung",
                            new XAttribute("name", "AenderungslisteDUe")))));
        }

        /// <summary>
        /// This method gets the content of all "anforderungsticket" tags from a payload.
        /// </summary>
        /// <param name="doc">The document</param>
        /// <returns>A list of transfer tickets</returns>
        private static List<string> GetTransferTickets(XElement doc)
        {
            // Missing elements or attributes give an empty list, not an error.
            return doc.Descendants(DatenAbholungV31Ns + "Datenabholung").Elements(DatenAbholungV31Ns + "Anfrage").
                Attributes("anforderungsticket").Select(attr => attr.Value).ToList();
        }

        /// <summary>
        /// This method gets the content of all "agstnr" tags from a payload.
        /// </summary>
        /// <param name="doc">The document</param>
        /// <returns>A list of tax numbers</returns>
        private static IEnumerable<string> GetTaxNumbers(XElement doc)
        {
            return doc.Descendants(DatenAbholungV31Ns + "Datenabholung").Elements(DatenAbholungV31Ns + "Anfrage").
                Attributes("agstnr").Select(attr => attr.Value).ToList();
        }

        /// <summary>
        /// This method gets the transmission settings.
        /// </summary>
        /// <param name="sendCase">The send case</param>
        /// <returns>The transmission settings</returns>
        protected override ITransmissionSettings GetSettings(ISendCase sendCase)
        {
            return new TransmissionSettingsElstamAendListAbh(sendCase.IsTestCase, sendCase.ProducerId,
                sendCase.DataTransmitter, sendCase.Type);
        }

        /// <summary>
        /// Indicating, if a transmission failure maybe is repeatable.
        /// </summary>
        /// <param name="ex">The transmission exception</param>
        /// <returns>Is this send case repeatable again after a failure</returns>
        protected override bool IsRepeatable(TransmissionException ex)
        {
            // A failure is never repeated, whatever the exception.
            return false;
        }
    }
}
