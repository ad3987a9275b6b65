using System;

namespace Lannetra.Components.Elster.TransmissionInterfaces.Exceptions
{
    /// <summary>
    /// Raised when the certificate cannot be reached: no file at the key store path, or no token
    /// plugged in.
    /// </summary>
    [Serializable]
    public class CertificateNotConnectedException : TransmissionException
    {
        public CertificateNotConnectedException(int errorCode, string subCode, string errorMessage, string message)
            : base(errorCode, subCode, errorMessage, message)
        {
        }
    }
}
