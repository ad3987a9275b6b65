/*
 * Adds a settable TransmittedPayload, kept apart from the read-only Payload.
 */
namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public interface ISendCaseLstb : ISendCase
    {
        string TransmittedPayload { get; set; }
    }
}
