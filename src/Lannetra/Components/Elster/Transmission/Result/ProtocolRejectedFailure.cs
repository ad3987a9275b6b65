/*
 * Protocol failure for a submission whose processing failed. It is not retryable and returns a
 * fixed code and a fixed German message.
 */
namespace Lannetra.Components.Elster.Transmission.Result
{
    public class ProtocolRejectedFailure : LstbProtocolFailure
    {
        public ProtocolRejectedFailure(string elsterInfo) : base(elsterInfo)
        {
        }

        public override bool Retry
        {
            get { return false; }
        }

        public override string ErrorCode
        {
            get { return "100000002"; }
        }

        public override string ErrorMessage
        {
            get { return "Die Verarbeitung der Sendung war nicht erfolgreich!"; }
        }
    }
}
