/*
 * Send case for LStB submissions. It picks a producer id from the application id. Once a
 * transmission succeeds, it stores the transmitted payload after inserting the transfer ticket and
 * delivery date into its TransferHeader. It writes no transmission protocol and offers no PDF
 * protocol.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.Elster.Transmission.Provider;
using SendCaseType = Lannetra.Components.Elster.TransmissionInterfaces.SendCaseType;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public class SendCaseLstb : SendCaseBase, ISendCaseLstb
    {
        public SendCaseLstb(bool isTestCase, string dataPath) : base(isTestCase, dataPath)
        {
        }

        public override SendCaseType Type
        {
            get { return SendCaseType.Lstb; }
        }

        public override TransmissionInterfaces.IPdfFile PdfProtocol
        {
            get { return null; }
        }

        public override string ProducerId
        {
            get
            {
                // Only the two application ids below are valid; any other value throws when the
                // producer id is read.
                switch (ApplicationId)
                {
                    case TransmissionInterfaces.ApplicationId.Uebermittlung:
                        return "20217";
                    case TransmissionInterfaces.ApplicationId.AbfrageDfv:
                        return "20216";
                    default:
                        throw new ArgumentOutOfRangeException("Application", "The given application id not valid at this point");
                }
            }
        }

        /// <summary>
        /// This value is parsed in StoreSuccess; a null or non-XML value makes XDocument.Parse
        /// throw there.
        /// </summary>
        public string TransmittedPayload { get; set; }

        protected override void SetTransmissionProtocol(ISendCaseRepository repository)
        {
        }

        protected override void StoreSuccess(ISendCaseRepository repository)
        {
            base.StoreSuccess(repository);
            // The base success handling runs first, and then the payload is stored in the version
            // that carries the ticket and delivery date.
            repository.SetPayload(Guid, ProcessTransmittedPayload(TransmittedPayload, TransferTicket, DeliveryDate));
        }

        private static readonly XNamespace ElsterNs = "http://www.elster.de/elsterxml/schema/v11";

        private static string ProcessTransmittedPayload(string payload, string transferTicket, DateTime deliveryDate)
        {
            Log.Debug("Process transmitted LStB payload (due to compatibility with the old Elster.exe)");
            Log.Debug(CultureInfo.InvariantCulture, "Transferticket: {0}, delivery datetime: {1}", transferTicket,
                deliveryDate.ToString("u", CultureInfo.InvariantCulture));

            var doc = XDocument.Parse(payload);

            // Single throws unless exactly one TransferHeader exists in the ELSTER namespace. The
            // same holds below for its Vorgang and Datei children.
            var transferHeaderNode = doc.Descendants(ElsterNs + "TransferHeader").Single();

            // ReSharper disable ReturnValueOfPureMethodIsNotUsed
            transferHeaderNode.Elements().Single(n => n.Name == ElsterNs + "Vorgang")
                .AddAfterSelf(new XElement(ElsterNs + "TransferTicket", transferTicket));
            // The ticket is placed directly after Vorgang. The date is appended as the last child
            // of Datei, as 14 digits running from year to second with no separators.
            transferHeaderNode.Elements().Single(n => n.Name == ElsterNs + "Datei")
                .Add(new XElement(ElsterNs + "EingangsDatum", deliveryDate.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)));
            // ReSharper restore ReturnValueOfPureMethodIsNotUsed

            payload = Utf8StringWriter.XmlToString(doc, false, true);

            Log.Debug(CultureInfo.InvariantCulture, "Processed payload: {0}", payload);

            return payload;
        }
    }
}
