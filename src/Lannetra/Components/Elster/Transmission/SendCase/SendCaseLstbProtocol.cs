/*
 * Send case for fetching an LStB protocol. GetProtocolState finds the protocol element inside the
 * data fetch response and maps its DatenTeil code to a ProtocolState; a missing protocol counts as
 * rejected. Storage skips the transfer ticket, result XML and certificate properties. On an LStB
 * protocol failure it also writes the transmission protocol, if one is present.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.Transmission.Result;
using Lannetra.Components.Elster.Transmission.Provider;
using SendCaseType = Lannetra.Components.Elster.TransmissionInterfaces.SendCaseType;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public class SendCaseLstbProtocol : SendCaseBase, ISendCaseLstbProtocol
    {

        /// <summary>
        /// The fetch envelope and the protocol use separate XML namespaces, and each must match
        /// exactly for the lookups below to find anything.
        /// </summary>
        private static readonly XNamespace DatenAbholungV31Ns = "http://finkonsens.de/elster/elsterdatenabholung/v3";
        private static readonly XNamespace LstbProtocolNs = "http://www.elsterfachmethodik.de/protokollverfahren/version6/XMLSchema";

        public SendCaseLstbProtocol(bool isTestCase, string dataPath) : base(isTestCase, dataPath)
        {
        }

        public override SendCaseType Type
        {
            get { return SendCaseType.LstBProtocol; }
        }

        public override IPdfFile PdfProtocol
        {
            get { return null; }
        }

        public override string ProducerId
        {
            get
            {
                // Same mapping as the LStB send case: only these two application ids are accepted,
                // and any other throws when read.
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

        public int TaxablePeriod { get; set; }

        public string ProductName { get; set; }

        public Version ProductVersion { get; set; }

        public IProviderInfo DataProvider { get; set; }

        public ICertificateProperties CertificateProperties { get; set; }

        public static ProtocolState GetProtocolState(IResponse response)
        {
            // A response with no Protokoll element counts as rejected; more than one makes
            // SingleOrDefault throw.
            if (!ContainsTheLstbProtocol(response))
                return ProtocolState.Rejected;

            return TransformToProtocolState(GetRawProtocolState(response));
        }

        protected override void StoreFailure(ISendCaseRepository repository, ITransmissionResult result)
        {
            base.StoreFailure(repository, result);

            // Only LStB protocol failures with a protocol available store it; other failures get
            // the base handling alone.
            if (result is LstbProtocolFailure && TransmissionProtocol != null)
            {
                SetTransmissionProtocol(repository);
            }
        }

        protected override void SetTransferTicket(ISendCaseRepository repository)
        {
            // Do nothing
        }

        protected override void SetResultXml(ISendCaseRepository repository, ITransmissionResult result)
        {
            // Do nothing
        }

        protected override void SetCertificateProperties(ISendCaseRepository repository, ICertificate certificate)
        {
            // Do nothing
        }

        private static XElement GetProtocolNode(IResponse response)
        {
            // Path: Datenabholung, then its direct Abholung children, then any Protokoll below
            // them. The node is searched again on each call, so GetProtocolState walks the
            // document twice.
            return response.MessageDocument
                .Descendants(DatenAbholungV31Ns + "Datenabholung")
                .Elements(DatenAbholungV31Ns + "Abholung")
                .Descendants(LstbProtocolNs + "Protokoll")
                .SingleOrDefault();
        }

        private static bool ContainsTheLstbProtocol(IResponse response)
        {
            return GetProtocolNode(response) != null;
        }

        private static string GetRawProtocolState(IResponse response)
        {
            // Reads the code attribute of DatenTeil under the protocol and relies on the caller
            // having checked that the protocol exists. Single throws unless exactly one such
            // attribute exists, for example when there is none or when two DatenTeil elements each
            // carry one.
            return GetProtocolNode(response)
                .Elements(LstbProtocolNs + "DatenTeil")
                .Attributes()
                .Single(a => a.Name == (XName)"code").Value;
        }

        /// <summary>
        /// Codes 0 to 3 map from accepted to rejected; 1 is accepted but still in process, so the
        /// protocol is pending. Any other value throws.
        /// </summary>
        private static ProtocolState TransformToProtocolState(string rawProtocolState)
        {
            // Matching is exact and ordinal, so values such as "01" or " 1" reach the throw.
            switch (rawProtocolState)
            {
                case "3": return ProtocolState.Rejected;
                case "2": return ProtocolState.PartiallyAccepted;
                case "1": return ProtocolState.Pending;
                case "0": return ProtocolState.Accepted;
            }

            throw new ArgumentException("state");
        }
    }
}
