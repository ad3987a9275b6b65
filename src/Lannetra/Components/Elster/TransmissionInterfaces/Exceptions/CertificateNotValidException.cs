using System;

namespace Lannetra.Components.Elster.TransmissionInterfaces.Exceptions
{
    /// <summary>
    /// Raised when the certificate cannot be used for the transmission (invalid or expired).
    /// </summary>
    [Serializable]
    public class CertificateNotValidException : TransmissionException
    {
        public CertificateNotValidException(int errorCode, string subCode, string errorMessage, string message)
            : base(errorCode, subCode, errorMessage, message)
        {
        }
    }
}
