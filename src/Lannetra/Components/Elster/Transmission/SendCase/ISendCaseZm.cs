namespace Lannetra.Components.Elster.Transmission.SendCase
{
    /// <summary>
    /// Submission kind that adds nothing to ISendCase; the recapitulative statement has no taxable
    /// period.
    /// </summary>
    public interface ISendCaseZm : ISendCase
    {
    }
}
