using System;

namespace Lannetra.Components.Elster.TransmissionInterfaces.Exceptions
{
    /// <summary>
    /// Raised when the test switch lets transmissions only be checked, not sent.
    /// </summary>
    [Serializable]
    public class OnlyValidationNoTransmissionException : TransmissionException
    {
        public OnlyValidationNoTransmissionException(string message)
            : base(message)
        {
        }
    }
}
