using System;
using System.Linq;
using System.Security;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Base for concrete keystore certificates; subclasses supply the public key, the PIN check and
    /// how credentials are applied.
    /// </summary>
    public abstract class Certificate : ICertificate
    {
        protected Certificate(string keyStore) : this(keyStore, null, null)
        {

        }

        protected Certificate(string keyStore, string pin) : this(keyStore, null, pin)
        {
            
        }

        protected Certificate(string keyStore, ICertificateProperties properties) : this(keyStore, properties, null)
        {
        }

        /// <summary>
        /// All other constructors funnel here, so Properties may stay null and the PIN is set only
        /// when one is given.
        /// </summary>
        protected Certificate(string keyStore, ICertificateProperties properties, string pin)
        {
            this.KeyStore = keyStore;
            this.Properties = properties;

            // set pin (saves copy as SecureString)
            if (pin != null)
                this.SetPin(pin);
        }

        /// <summary>
        /// Gets the keystore path.
        /// </summary>
        /// <value>The keystore path.</value>
        public string KeyStore { get; private set; }
        /// <summary>
        /// Gets the Pin for the certificate.
        /// </summary>
        /// <value>The pin.</value>
        public SecureString Pin { get; private set; }
        /// <summary>
        /// Gets the certificate validity date.
        /// </summary>
        /// <value>The certificate validity date.</value>
        public DateTime ValidityDate
        {
            // Throws NullReferenceException when the certificate was built without properties.
            get
            {
                return this.Properties.ValidTo;
            }
        }

        /// <summary>
        /// Gets the certificate.
        /// </summary>
        /// <value>The certificate.</value>
        public abstract string PublicKey { get; }
        /// <summary>
        /// Like ValidityDate, this depends on Properties being set.
        /// </summary>
        public bool IsTestCertificate { get { return this.Properties.IsTestCertificate; } }
        /// <summary>
        /// Gets a value indicating whether the pin is valid.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public abstract bool PinIsValid { get; }
        /// <summary>
        /// Gets the certificate properties.
        /// </summary>
        /// <value>The certificate properties.</value>
        public ICertificateProperties Properties { get; protected set; }

        /// <summary>
        /// Sets the Pin.
        /// </summary>
        /// <param name="pin">The pin.</param>
        public void SetPin(string pin)
        {
            // Every call replaces the previous SecureString, so a null or empty PIN leaves an
            // empty one behind and not a null.
            Pin = new SecureString();
            if (!string.IsNullOrEmpty(pin))
                pin.ToCharArray().ToList().ForEach(Pin.AppendChar);
        }

        /// <summary>
        /// Updates the credentials.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        public abstract void UpdateCredentials(ICertificateCredentials credentials);
    }
}
