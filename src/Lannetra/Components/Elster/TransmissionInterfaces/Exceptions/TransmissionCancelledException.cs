using System;

namespace Lannetra.Components.Elster.TransmissionInterfaces.Exceptions
{
    /// <summary>
    /// Raised when a transmission is cancelled before anything is sent (logging switch on for a
    /// real case).
    /// </summary>
    [Serializable]
    public class TransmissionCancelledException : TransmissionException
    {
        public TransmissionCancelledException()
        {
        }
    }
}
