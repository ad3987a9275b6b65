/*
 * Builds a transmission failure from an XML data error. It takes the subcode and message from the
 * transfer header error or, when that is missing, from the first NutzdatenHeaderErrors entry, and
 * keeps the full error object.
 */
using System.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Result
{
    public class XmlDataFailure : TransmissionFailure
    {
        public static XmlDataFailure Create(
            string errorCode, string materialNumber, IXmlDataError error)
        {
            string errorSubcode = string.Empty;
            string errorMessage = string.Empty;

            // A non-empty transfer header code takes precedence. Only without it is the first
            // NutzdatenHeaderErrors entry used. If that list is empty too, the subcode and message
            // stay empty, so the base looks up the main code alone.
            if (string.IsNullOrEmpty(error.TransferHeaderErrorCode))
            {
                var firstNutzdatenHeaderError = error.NutzdatenHeaderErrors.FirstOrDefault();

                if (firstNutzdatenHeaderError != null)
                {
                    errorSubcode = firstNutzdatenHeaderError.ErrorCode;
                    errorMessage = "Fehler im Nutzdatenheader: " + firstNutzdatenHeaderError.ErrorMessage;
                }
            }
            else
            {
                errorSubcode = error.TransferHeaderErrorCode;
                errorMessage = "Fehler im Transferheader: " + error.TransferHeaderErrorMessage;
            }

            return new XmlDataFailure(errorCode, errorSubcode, errorMessage, materialNumber, error);
        }

        private XmlDataFailure(
            string errorCode, string errorSubcode, string errorMessage,
            string materialNumber, IXmlDataError error)
                : base(errorCode, errorSubcode, errorMessage, materialNumber)
        {
            Error = error;
        }

        public IXmlDataError Error { get; private set; }
    }
}
