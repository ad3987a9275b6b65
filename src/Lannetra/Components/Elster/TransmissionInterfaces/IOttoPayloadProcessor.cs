using System;
using Lannetra.Components.ElsterInterfaces;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Payload processor without plausibility checks or validation; the owner must dispose it.
    /// </summary>
    public interface IOttoPayloadProcessor : IDisposable
    {
        /// <summary>
        /// The overload without a certificate leaves the choice of certificate to the
        /// implementation.
        /// </summary>
        IResponse Transmit(string payload, ITransmissionSettings settings, IPdfFile pdfProtocol,
            Action<TransmissionStep> progressCallback);

        IResponse Transmit(string payload, ITransmissionSettings settings, ICertificate certificate, IPdfFile pdfProtocol,
            Action<TransmissionStep> progressCallback);

        /// <summary>
        /// Decrypts data with the given certificate's private key.
        /// </summary>
        string Decrypt(ICertificate certificate, string encryptedData);

        /// <summary>
        /// Decrypts data with the given certificate's private key.
        /// The alias on the sending certificate's will be used to save the decryption key in the temporary store 
        /// and found while searching for the receiving certificate on elsterformular.
        /// </summary>
        string Decrypt(ICertificate certificate, ICertificate storesSendingCertificate, string encryptedData);
    }
}
