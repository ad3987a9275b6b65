namespace Lannetra.Components.ElsterAccess
{
    /// <summary>
    /// Outcome of an ERiC operation: 0 or an error code, its text, and what ERiC answered.
    /// </summary>
    public interface IProcessResult
    {
        int ErrorCode { get; }

        string ErrorText { get; }

        object ServerResult { get; }
    }
}
