/*
 * Progress steps passed to progress callbacks, from Start at zero to Finished.
 */
namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public enum TransmissionStep
    {
        Start = 0,
        Preparation,
        Transmission,
        Finished
    }
}
