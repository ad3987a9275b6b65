/*
 * Base of the LStB protocol failures: it always reports an unsuccessful transmission and keeps the
 * ELSTER info text, while each subclass supplies the retry flag, error code and message.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Result
{
    public abstract class LstbProtocolFailure : ITransmissionResult
    {
        public bool WasSuccessful
        {
            get { return false; }
        }

        public string ElsterInfo { get; private set; }

        public LstbProtocolFailure(string elsterInfo)
        {
            ElsterInfo = elsterInfo;
        }

        public abstract bool Retry { get; }

        public abstract string ErrorCode { get; }

        public abstract string ErrorMessage { get; }
    }
}
