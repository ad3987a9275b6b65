using System.Collections.Generic;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Represents the error that occurred using the ProcessXMLData method.
    /// </summary>
    public interface IXmlDataError
    {
        /// <summary>
        /// Gets the transfer ticket.
        /// </summary>
        string TransferTicket { get; }

        /// <summary>
        /// Gets the transfer header error code.
        /// </summary>
        string TransferHeaderErrorCode { get; }

        /// <summary>
        /// Gets the transfer header error message.
        /// </summary>
        string TransferHeaderErrorMessage { get; }

        /// <summary>
        /// Gets the nutzdaten header errors.
        /// </summary>
        IEnumerable<INutzdatenHeaderError> NutzdatenHeaderErrors { get; }
    }
}
