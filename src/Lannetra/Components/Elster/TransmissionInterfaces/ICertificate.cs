using System;
using System.Security;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// Represents the actual certificate being used to send ELSTER requests
    /// </summary>
    public interface ICertificate
    {
        /// <summary>
        /// Gets the keystore path.
        /// </summary>
        /// <value>The keystore path.</value>
        string KeyStore { get; }

        /// <summary>
        /// Gets the Pin for the certificate.
        /// </summary>
        /// <value>The pin.</value>
        SecureString Pin { get; }

        /// <summary>
        /// Gets the certificate validity date.
        /// </summary>
        /// <value>The certificate validity date.</value>
        DateTime ValidityDate { get; }

        /// <summary>
        /// Gets the certificate.
        /// </summary>
        /// <value>The certificate.</value>
        string PublicKey { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is test certificate.
        /// </summary>
        /// <value><c>true</c> if this instance is test certificate; otherwise, <c>false</c>.</value>
        bool IsTestCertificate { get; }

        /// <summary>
        /// Gets a value indicating whether the pin is valid.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        bool PinIsValid { get; }

        /// <summary>
        /// Gets the certificate properties.
        /// </summary>
        /// <value>The certificate properties.</value>
        ICertificateProperties Properties { get; }

        /// <summary>
        /// Sets the Pin.
        /// </summary>
        /// <param name="pin">The pin.</param>
        void SetPin(string pin);

        /// <summary>
        /// Updates the credentials.
        /// </summary>
        /// <param name="credentials">The credentials.</param>
        void UpdateCredentials(ICertificateCredentials credentials);
    }

    /// <summary>
    /// Represents all certificate credentials.
    /// </summary>
    public interface ICertificateCredentials
    {
        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        bool PinIsValid { get; }

        /// <summary>
        /// String with properties.
        /// </summary>
        string Properties { get; }

        /// <summary>
        /// Gets the certificate.
        /// </summary>
        /// <value>The certificate.</value>
        string PublicKey { get; }
    }

    /// <summary>
    /// Represents the properties of the certificate.
    /// </summary>
    public interface ICertificateProperties
    {
        /// <summary>
        /// Signatures the MD5.
        /// </summary>
        string SignatureMd5 { get; }

        /// <summary>
        /// Signatures the SH a1.
        /// </summary>
        string SignatureSha1 { get; }

        /// <summary>
        /// Encryptions the MD5.
        /// </summary>
        string EncryptionMd5 { get; }

        /// <summary>
        /// Encryptions the SH a1.
        /// </summary>
        string EncryptionSha1 { get; }

        /// <summary>
        /// Gets the escaped properties.
        /// </summary>
        string EscapedProperties { get; }

        /// <summary>
        /// Gets the name of the certificate individual.
        /// </summary>
        string CertificateIndividualName { get; }

        /// <summary>
        /// Gets the certificate path file.
        /// </summary>
        string CertificatePathFile { get; }

        /// <summary>
        /// Gets the type of the register.
        /// </summary>
        CertificateRegisterType RegisterType { get; }

        /// <summary>
        /// Gets the validity date.
        /// </summary>
        DateTime ValidTo { get; }

        /// <summary>
        /// Gets a value indicating whether this instance is test certificate.
        /// </summary>
        bool IsTestCertificate { get; }

        /// <summary>
        /// Gets the days until certificate expires.
        /// </summary>
        int RemainingValidityInDays { get; }

        /// <summary>
        /// Determines whether the current certificate is the same as the other certificate.
        /// </summary>
        /// <param name="other">Another <see cref="ICertificateProperties" /> instance.</param>
        /// <returns><c>true</c> if the current instance is the same as the other certificate; otherwise, <c>false</c>.</returns>
        bool Equals(ICertificateProperties other);

        /// <summary>
        /// Redeclared here so that callers can ask the interface for a textual form of the
        /// certificate.
        /// </summary>
        string ToString();
    }
}
