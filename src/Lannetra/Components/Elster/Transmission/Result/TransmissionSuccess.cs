/*
 * Successful transmission result: WasSuccessful is always true, and the only data kept is the
 * ELSTER info passed in.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Result
{
    public class TransmissionSuccess : ITransmissionResult
    {
        public TransmissionSuccess(string elsterInfo)
        {
            ElsterInfo = elsterInfo;
        }

        public bool WasSuccessful
        {
            get { return true; }
        }

        public string ElsterInfo { get; private set; }
    }
}
