/*
 * Protocol failure for a fetch made with a certificate other than the one the LStB was sent with.
 * It is retryable, and its message names both certificates.
 */
namespace Lannetra.Components.Elster.Transmission.Result
{
    public class ProtocolDifferentCertificateFailure : LstbProtocolFailure
    {
        private readonly string _primaryCertificate;
        private readonly string _activeCertificate;

        public ProtocolDifferentCertificateFailure(string elsterInfo, string primaryCertificate, string activeCertificate) : base(elsterInfo)
        {
            _primaryCertificate = primaryCertificate;
            _activeCertificate = activeCertificate;
        }

        public override bool Retry
        {
            get { return true; }
        }

        public override string ErrorCode
        {
            get { return "100000004"; }
        }

        public override string ErrorMessage
        {
            get
            {
                // Placeholder {0} is the primary certificate and appears twice; {1} is the active
                // one. The text asks the user to switch to {0} in the configuration and fetch
                // again.
                return string.Format(
                    "Beim Versand dieser LStB haben Sie das Zertifikat \"{0}\" verwendet, versuchen jetzt aber, des "
                    + "Protokoll mit dem Zertifikat \"{1}\" abzuholen. Bitte wechseln Sie in der Konfiguration auf das "
                    + "Zertifikat \"{0}\", und f\x00FChren Sie die Abholung erneut durch.",
                    _primaryCertificate, _activeCertificate);
            }
        }
    }
}
