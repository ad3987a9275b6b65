namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// The type of the keystore.
    /// </summary>
    public enum CertificateType
    {
        /// <summary>
        /// Software-certificates.
        /// </summary>
        [BridgeAs("software")]
        Software,
        /// <summary>
        /// Hardware-certificates saved on an external cryptographic device.
        /// </summary>
        [BridgeAs("stick")]
        Stick
    }
}
