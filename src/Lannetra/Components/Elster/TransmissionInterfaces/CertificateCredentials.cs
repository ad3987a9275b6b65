namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Mutable carrier used to hand credentials to ICertificate.UpdateCredentials.
    /// </summary>
    public class CertificateCredentials : ICertificateCredentials
    {
        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        public bool PinIsValid { get; set; }
        /// <summary>
        /// String with properties.
        /// </summary>
        public string Properties { get; set; }
        /// <summary>
        /// Gets the certificate.
        /// </summary>
        /// <value>The certificate.</value>
        public string PublicKey { get; set; }
    }
}
