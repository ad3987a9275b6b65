/*
 * Describes the read-only data of a single send case as it is consumed during transmission. It
 * covers identity (guid, type, tax type), the payload and taxable period, the application and
 * program metadata, the test and validation-only flags, and the state, sending protocol and
 * transfer ticket. It also carries the company and provider details and the certificate
 * properties. No members can be written; changes to a send case go through other types.
 */
using System;

using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.Elster.Transmission.Provider
{
    using DbDeclarations;
    using TransmissionInterfaces;

    public interface ISendCaseDataProvider
    {
        Guid Guid { get; }

        SendCaseType Type { get; }

        ElsterDbDeclarations.TaxType TaxType { get; }

        string Payload { get; }

        int TaxablePeriod { get; }

        IProviderInfo DataProvider { get; }

        ApplicationId ApplicationId { get; }

        string ApplicationName { get; }

        string ProgramIdForLexStat { get; }

        string ProgramTitle { get; }

        Version ProgramVersion { get; }

        bool IsTestCase { get; }

        bool IsOnlyValidationNoTransmission { get; }

        SendCaseState State { get; }

        string SendingProtocol { get; }

        string TransferTicket { get; }

        string ProductName { get; }

        Version ProductVersion { get; }

        Guid CompanyGuid { get; }

        string Company { get; }

        ITaxablePeriodDetails TaxablePeriodDetails { get; }

        string TaxId { get; }

        string Confirmation { get; }

        string Taxonomy { get; }

        string MaterialNumber { get; }

        FederalState FederalState { get; }

        bool ProviderIsCompany { get; }

        bool IsElstamMonthlyRetrieval { get; }

        /// <summary>
        /// The certificate properties used to transmit the send case.
        /// </summary>
        ICertificateProperties CertificateProperties { get; }
    }
}
