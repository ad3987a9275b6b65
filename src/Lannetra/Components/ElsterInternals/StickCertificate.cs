using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.ElsterInternals
{
    /// <summary>
    /// A certificate whose PIN validity, public key and properties start unset and are filled only
    /// by UpdateCredentials.
    /// </summary>
    public class StickCertificate : Certificate
    {
        /// <summary>
        /// Stays false until UpdateCredentials has run.
        /// </summary>
        private bool _pinIsValid;
        /// <summary>
        /// Stays null until UpdateCredentials has run.
        /// </summary>
        private string _publicKey;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="StickCertificate"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="keyStore">The key store.</param>
        public StickCertificate(string name, string keyStore)
            : this(name, keyStore, (string)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StickCertificate"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="pin">The pin.</param>
        public StickCertificate(string name, string keyStore, string pin)
            : base(keyStore, pin)
        {
            this.Name = name;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StickCertificate"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="properties">The properties.</param>
        public StickCertificate(string name, string keyStore, ICertificateProperties properties)
            : this(name, keyStore, properties, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="StickCertificate"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="keyStore">The key store.</param>
        /// <param name="properties">The properties.</param>
        /// <param name="pin">The pin.</param>
        public StickCertificate(string name, string keyStore, ICertificateProperties properties, string pin)
            : base(keyStore, properties, pin)
        {
            this.Name = name;
        }

        #endregion

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the public key.
        /// </summary>
        /// <value>The public key.</value>
        public override string PublicKey { get { return this._publicKey; } }

        /// <summary>
        /// Gets a value indicating whether the pin is valid.
        /// </summary>
        /// <value>
        /// <c>true</c> if [pin is valid]; otherwise, <c>false</c>.
        /// </value>
        public override bool PinIsValid { get { return this._pinIsValid; } }

        /// <summary>
        /// Updates the credentials.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        public override void UpdateCredentials(ICertificateCredentials credentials)
        {
            // A null credentials argument throws NullReferenceException here, before any field has
            // changed.
            this._pinIsValid = credentials.PinIsValid;
            this._publicKey = credentials.PublicKey;
            // A null or empty properties string clears Properties, so values set in the
            // constructor are dropped.
            this.Properties = string.IsNullOrEmpty(credentials.Properties) ? null : CertificateProperties.Create(credentials.Properties);
        }
    }
}
