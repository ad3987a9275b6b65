using System.Collections.Generic;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Represents the error that occurred using the ProcessXMLData method.
    /// </summary>
    public class XmlDataError : IXmlDataError
    {
        /// <summary>
        /// Gets or sets the transfer ticket.
        /// </summary>
        public string TransferTicket { get; set; }

        /// <summary>
        /// Gets or sets the transfer header error code.
        /// </summary>
        public string TransferHeaderErrorCode { get; set; }

        /// <summary>
        /// Gets or sets the transfer header error message.
        /// </summary>
        public string TransferHeaderErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the nutzdaten header errors.
        /// </summary>
        public IEnumerable<INutzdatenHeaderError> NutzdatenHeaderErrors { get; set; }

        #region Nested type: NutzdatenHeaderError

        /// <summary>
        /// Concrete entry for NutzdatenHeaderErrors.
        /// </summary>
        public class NutzdatenHeaderError : INutzdatenHeaderError
        {
            /// <summary>
            /// Gets or sets the error code.
            /// </summary>
            public string ErrorCode { get; set; }

            /// <summary>
            /// Gets or sets the error message.
            /// </summary>
            public string ErrorMessage { get; set; }
        }

        #endregion
    }
}
