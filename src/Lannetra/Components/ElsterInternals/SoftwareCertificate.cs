/*
 * Holds the public key and PIN validity from the last credentials passed to UpdateCredentials;
 * until that call, PublicKey returns null and PinIsValid false.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.ElsterInternals
{
    public class SoftwareCertificate : Certificate
    {
        bool _pinIsValid;
        string _publicKey;

        public SoftwareCertificate(string keyStore) : base(keyStore) { }
        public SoftwareCertificate(string keyStore, string pin) : base(keyStore, pin) { }
        public SoftwareCertificate(string keyStore, ICertificateProperties properties) : base(keyStore, properties) { }
        public SoftwareCertificate(string keyStore, ICertificateProperties properties, string pin) : base(keyStore, properties, pin) { }

        public override string PublicKey { get { return _publicKey; } }

        public override bool PinIsValid { get { return _pinIsValid; } }

        public override void UpdateCredentials(ICertificateCredentials credentials)
        {
            _pinIsValid = credentials.PinIsValid;
            _publicKey = credentials.PublicKey;
            // A null or empty properties string sets Properties to null instead of being parsed,
            // so properties set earlier are dropped.
            Properties = string.IsNullOrEmpty(credentials.Properties) ? null : CertificateProperties.Create(credentials.Properties);
        }
    }
}
