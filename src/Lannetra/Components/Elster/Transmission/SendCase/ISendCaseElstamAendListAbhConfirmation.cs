namespace Lannetra.Components.Elster.Transmission.SendCase
{
    /// <summary>
    /// Confirmation of a retrieved change list; its payload is the stored confirmation, so it adds
    /// nothing to ISendCase.
    /// </summary>
    public interface ISendCaseElstamAendListAbhConfirmation : ISendCase
    {
    }
}
