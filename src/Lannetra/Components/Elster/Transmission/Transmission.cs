/*
 * Declares the info id record that travels with a sending, plus two small enums used by it.
 * Handlers write results into it through the send case's InfoId. The LStB protocol handler sets
 * TransferTicket, ErrorCode and ErrorOutput from the protocol state, and reads SendCaseType to
 * choose how the second request is sent.
 */
using System;

using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.Transmission.Handler;
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;
using Lannetra.Components.ElsterService;

namespace Lannetra.Components.Elster.Transmission
{
    using Provider;

    /// <summary>
    /// The choice between a Mandant and a Company, stored in IInfoId.SelectedDataProvider.
    /// </summary>
    public enum DataProviderType { Mandant, Company }

    public interface IInfoId
    {
        Version ElsterVersion { get; }

        string ProgramId { get; set; }

        Version ProgramVersion { get; set; }

        /// <summary>
        /// The LStB protocol handler reads this value, not the send case's own Type, when deciding
        /// the flag for its second transmission.
        /// </summary>
        SendCaseType SendCaseType { get; set; }

        string CertificateId { get; set; }

        string OS { get; }

        /// <summary>
        /// Handlers store numeric return codes here as invariant-culture strings, for example
        /// 100000002 for a rejected protocol.
        /// </summary>
        string ErrorCode { get; set; }

        Guid UserId { get; }

        int OfflineCounter { get; }

        string TaxablePeriodInfo { get; set; }

        int? NumberOfEmployees { get; set; }

        string ErrorSubCode { get; set; }

        string ErrorOutput { get; set; }

        string EricLog { get; set; }

        string MaterialNumber { get; set; }

        Guid CompanyId { get; set; }

        string PublicKey { get; set; }

        TransmissionType TransmissionType { get; set; }

        string FederalState { get; set; }

        string Engine { get; }

        string Taxonomy { get; set; }

        string CheckXml { get; set; }

        Guid SendingGuid { get; set; }

        bool IsTestSending { get; }

        string TransferTicket { get; set; }

        string ElsterControlEvaluation { get; }

        string DialogType { get; }

        DataProviderType SelectedDataProvider { get; set; }

        string EchoPosition { get; }

        string Comment { get; set; }

        void Send();
    }

    /// <summary>
    /// The two transmission routes, Direct or Outbox, held in IInfoId.TransmissionType.
    /// </summary>
    public enum TransmissionType { Direct, Outbox }
}
