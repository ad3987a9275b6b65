namespace Lannetra.Components.Elster.Transmission.SendCase
{
    /// <summary>
    /// Employee tax feature notification (registration, deregistration, change); adds nothing to
    /// ISendCase.
    /// </summary>
    public interface ISendCaseElstamNotification : ISendCase
    {
    }
}
