/*
 * The three validity states of a certificate date. Valid is zero, the default value.
 */
namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public enum CertificateValidationDateState
    {
        Valid = 0,
        Invalid,
        InvalidityClose
    }
}
