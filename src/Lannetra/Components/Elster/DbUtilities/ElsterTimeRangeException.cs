using System;

namespace Lannetra.Components.Elster.DbUtilities
{
    /// <summary>
    /// A filing whose period ELSTER does not take (too early, too late, invalid, locked year); the
    /// user has been told, so callers end the filing quietly.
    /// </summary>
    [Serializable]
    public class ElsterTimeRangeException : ElsterException
    {
        public ElsterTimeRangeException(string message, int error)
            : base(message, error)
        {
        }
    }
}
