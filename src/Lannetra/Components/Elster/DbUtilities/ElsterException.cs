using System;

namespace Lannetra.Components.Elster.DbUtilities
{
    /// <summary>
    /// Error of the ELSTER components with its numeric code (an HRESULT or an
    /// <c>ElsterDbDeclarations.ErrorCode</c>).
    /// </summary>
    [Serializable]
    public class ElsterException : Exception
    {
        public ElsterException(string message, int error)
            : base(message)
        {
            Error = error;
            HResult = error;
        }

        /// <summary>The error code given when thrown.</summary>
        public int Error { get; private set; }
    }
}
