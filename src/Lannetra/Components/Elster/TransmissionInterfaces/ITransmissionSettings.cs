/*
 * Read-only settings for one transmission: procedure, data kind and version, test flags,
 * encryption, producer, data transmitter, tax type and an optional delivery date.
 */
using System;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public interface ITransmissionSettings
    {
        string Verfahren { get; }
        string Datenart { get; }
        string DatenartVersion { get; }
        string Vorgang { get; }
        bool IsTestCase { get; }
        string Testmerker { get; }
        bool EncryptPayload { get; }
        /// <summary>
        /// A nullable handle, so the settings can also carry no transfer handle.
        /// </summary>
        IntPtr? TransferHandle { get; }
        string ProducerId { get; }
        IProviderInfo DataTransmitter { get; }
        ElsterTaxType ElsterTaxType { get; }
        DateTime? DeliveryDate { get; }
    }
}
