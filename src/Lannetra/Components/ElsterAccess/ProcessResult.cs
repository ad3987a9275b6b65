/*
 * Carries a numeric error code, its text and the object the server returned, all set once in the
 * constructor and read-only afterwards.
 */
namespace Lannetra.Components.ElsterAccess
{
    internal sealed class ProcessResult : IProcessResult
    {
        public ProcessResult(int errorCode, string errorText, object serverResult)
        {
            ErrorCode = errorCode;
            ErrorText = errorText;
            ServerResult = serverResult;
        }

        public int ErrorCode { get; }

        public string ErrorText { get; }

        public object ServerResult { get; }
    }
}
