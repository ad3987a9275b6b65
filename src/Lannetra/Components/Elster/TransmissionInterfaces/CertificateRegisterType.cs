namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// The German cryptographic keys / typesof certificates.
    /// </summary>
    public enum CertificateRegisterType
    {
        /// <summary>
        /// Zero is the default for an uninitialised value; the other members are numbered one to
        /// six in order.
        /// </summary>
        Unbekannt = 0,
        Person,
        Organisation,
        Rechteverwalter,
        BZStInland,
        BZStAusland,
        BZStKevizz
    }
}
