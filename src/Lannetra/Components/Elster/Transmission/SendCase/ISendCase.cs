/*
 * Describes a case to be sent to Elster. Read-only members cover its identity, type, payload, test
 * flag, PDF protocol, IDs, data path and producer data. Settable members are the transmitter,
 * transfer ticket, transmission protocol, delivery date, state and ERiC return code, which can
 * change after the case is created.
 */
using System;
using Lannetra.Components.Elster.Transmission.Provider;
using Lannetra.Components.Elster.TransmissionInterfaces;
using ApplicationId = Lannetra.Components.Elster.TransmissionInterfaces.ApplicationId;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public interface ISendCase
    {
        /// <summary>
        /// Identity of the case.
        /// </summary>
        Guid Guid { get; }
        SendCaseType Type { get; }
        string Payload { get; }
        IProviderInfo DataTransmitter { get; set; }
        bool IsTestCase { get; }

        string TransferTicket { get; set; }
        string TransmissionProtocol { get; set; }
        DateTime DeliveryDate { get; set; }
        SendCaseState State { get; set; }
        int EricReturnCode { get; set; }

        IPdfFile PdfProtocol { get; }

        ITransmissionInfo TransmissionInfo { get; }

        IInfoId InfoId { get; }
        ApplicationId ApplicationId { get; }

        string DataPath { get; }

        string ProducerId { get; }
        string MaterialNumber { get; }

        void Update(ISendCaseRepository repository, ICertificate certificate, ITransmissionResult result);

        bool IsElstam();
    }
}
