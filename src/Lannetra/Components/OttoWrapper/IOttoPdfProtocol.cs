using System;

namespace Lannetra.Components.OttoWrapper
{
    /// <summary>
    /// Represents a temporarily created data protocol containing data details of a transmission to OTTO/ELSTER.
    /// </summary>
    public interface IOttoPdfProtocol : IDisposable 
    {
        /// <summary>
        /// Path of the temporarily created PDF file containing the data protocol.
        /// </summary>
        string FilePath
        {
            // Read the path before disposing; disposal lets the temporary file be removed, so the
            // path may no longer exist.
            get;
        }

    }
}
