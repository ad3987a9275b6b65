using System;
using System.Collections.Generic;
using Lannetra.Components.ElsterInterfaces;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Full payload processor for transmission, plausibility checks, validation and decryption; the
    /// owner must dispose it.
    /// </summary>
    public interface IPayloadProcessor : IDisposable
    {
        /// <summary>
        /// isDatenabholung2ndStep defaults to false, so callers of the first step can leave it out.
        /// </summary>
        IResponse Transmit(string payload, IEnumerable<string> bereitstellungIds, IEnumerable<string> referenceIds, ITransmissionSettings settings, IEnumerable<string> transferTickets, IEnumerable<string> taxNumbers, IPdfFile pdfProtocol, Action<TransmissionStep> progressCallback, Boolean isDatenabholung2ndStep = false);

        IResponse Transmit(string payload, IEnumerable<string> bereitstellungIds, IEnumerable<string> referenceIds, ITransmissionSettings settings,
            ICertificate certificate, IEnumerable<string> transferTickets, IEnumerable<string> taxNumbers, IPdfFile pdfProtocol, Action<TransmissionStep> progressCallback, Boolean isDatenabholung2ndStep = false);

        /// <exception cref="PlausibilityException">{Thrown if any plausibility errors were found.}</exception>
        IEnumerable<IPlausibilityError> CheckPlausibilities(string payload, ITransmissionSettings settings);

        /// <exception cref="TransmissionException">{Thrown if a solid failure occured.}</exception>
        string Validate(string payload, ITransmissionSettings settings);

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

        /// <summary>
        /// Compares a local certificate with the remotely aquired (certificate credentials) and throws an exception if they don't match
        /// </summary>
        /// <param name="certificateA">Sending certificate</param>
        /// <param name="certificateB">Remote or receiving certificate</param>
        void MatchCertificates(ICertificateProperties certificateA, ICertificateProperties certificateB);
    }
}
