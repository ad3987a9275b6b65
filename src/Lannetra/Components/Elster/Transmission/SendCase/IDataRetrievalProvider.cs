using Lannetra.Components.Elster.TransmissionInterfaces;
using System.Collections.Generic;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    /// <summary>
    /// Special provider which handles data retrieval suitable for 2 step deliveries.
    /// </summary>
    public interface IDataRetrievalProvider
    {
        /// <summary>
        /// Product name reported with follow-up requests, together with ProductVersion.
        /// </summary>
        string ProductName { get; }

        /// <summary>
        /// Version for client side products.
        /// </summary>
        System.Version ProductVersion { get; }

        /// <summary>
        /// Provider that asks for the data. This is separate from the transmitter of a send case.
        /// </summary>
        IProviderInfo DataProvider { get; }

        /// <summary>
        /// Creates the 2nd step request.
        /// </summary>
        string CreateRequestForLstb(string transferTicket);

        /// <summary>
        /// Extract the 'datenabholung' reference ids. Used for v2 or 'legacy' processes. 
        /// NOTE: Only suitable with data &lt;= 1 MB.
        /// </summary>
        IEnumerable<string> ExtractBereitstellungsIds(IResponse response);

        /// <summary>
        /// Extract the 'datenabholung' reference ids. Used for v3.1.
        /// NOTE: Only suitable with data &lt;= 1 MB.
        /// </summary>
        IEnumerable<string> ExtractDatenabholungV31ReferenzIds(IResponse response);

        /// <summary>
        /// Extract the 'datenabholung' reference ids. Used for v2 or 'legacy' processes.
        /// </summary>
        IEnumerable<string> ExtractBereitstellungsIds(IResponse response, int maxNumberOfBereitstellungIds, int maxSizeOfRequest);

        /// <summary>
        /// Extract the 'datenabholung' reference ids. Used for v3.1
        /// </summary>
        IEnumerable<string> ExtractDatenabholungV31ReferenzIds(IResponse response, int maxNumberOfReferenceIds, int maxSizeOfRequest);

        /// <summary>
        /// Creates the payload for the bulk data request. Used for v2 or 'legacy' processes.
        /// </summary>
        string CreatePayloadFor2ndStep(IEnumerable<string> bereitstellungIds);

        /// <summary>
        /// Receives the confirmation ids which must be confirmed. Used for v2 or 'legacy' processes.
        /// </summary>
        IEnumerable<string> ExtractConfirmationIds(IResponse response, string confirmationId);

        /// <summary>
        /// Create the confirm response. Used for v2 or 'legacy' processes.
        /// </summary>
        string CreateConfirmation(IEnumerable<string> confirmationIds);

        /// <summary>
        /// Decrypts the data. Used for v2 or 'legacy' processes.
        /// </summary>
        void DecryptResponse(IResponse response, IPayloadProcessor processor, ICertificate certificate);

        /// <summary>
        /// Decrypts the data. Used for v3.1 processes.
        /// </summary>
        /// <param name="storedSendingCertificate">Elster's certificate used when payload was sent</param>
        void DecryptResponse(IResponse response, IPayloadProcessor processor, ICertificate certificate, ICertificate storedSendingCertificate);
    }
}
