using System;
using System.Collections.Generic;

using Lannetra.Components.Elster.DbDeclarations;

namespace Lannetra.Components.Elster.Transmission.Provider
{
    using TransmissionInterfaces;

    /// <summary>
    /// Persistent store for send cases, keyed by the send case guid; the setters write single
    /// fields of one case.
    /// </summary>
    public interface ISendCaseRepository
    {
        IEnumerable<Guid> SendCaseGuids { get; }

        IProviderInfo DataTransmitterFromConfig { get; }

        IProxySettings Proxy { get; }

        string GetTaxCaseData(Guid guid);

        ElsterDbDeclarations.TaxType GetTaxType(Guid guid);

        string GetSendingProtocolFromDataServer(Guid guid);

        string GetTransferTicket(Guid guid);

        string ElstamListenabhBest(Guid guid);

        /// <summary>
        /// Returns the certificate properties for the send case.
        /// </summary>
        /// <param name="guid">The send case guid.</param>
        /// <returns>Certificate properties from DB or <c>null</c> if properties don't exist e.g.
        /// the send case is a certificate retrieval case.</returns>
        ICertificateProperties GetCertificateProperties(Guid guid);

        bool ProviderIsCompany { get; }

        /// <summary>
        /// The state and the delivery date are written together so the stored date always belongs
        /// to the stored state.
        /// </summary>
        void SetStatus(Guid guid, SendCaseState state, DateTime deliveryDate);

        void SetTransmissionProtocol(Guid guid, string sendingProtocol);

        void SetPdfProtocol(Guid guid, string pdfProtocolFilePath);

        void SetTransferTicket(Guid guid, string transferTicket);

        void SetConfirmation(Guid guid, string confirmation);

        void SetPayload(Guid guid, string payload);

        /// <summary>
        /// The handlers compare these stored properties against the certificate in use when
        /// retrieving a protocol, so changing them affects that comparison.
        /// </summary>
        void SetCertificateProperties(Guid guid, ICertificateProperties properties);

        void SetDataTransmitter(Guid guid, IProviderInfo dataTransmitter);

        void SetEricReturnCode(Guid guid, int returnCode);

        void SetResultXml(Guid guid, string resultXml);

        /// <summary>
        /// Sets the certificate properties for each send case in given account in Elster DB.
        /// </summary>
        /// <param name="properties">New cert information</param>
        void SetActiveCertificateProperties(ICertificateProperties properties);
    }
}
