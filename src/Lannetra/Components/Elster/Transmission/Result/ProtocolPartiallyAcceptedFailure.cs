/*
 * Protocol failure for a submission that was only partly processed. It is not retryable and
 * returns a fixed code and a fixed German message.
 */
namespace Lannetra.Components.Elster.Transmission.Result
{
    public class ProtocolPartiallyAcceptedFailure : LstbProtocolFailure
    {
        public ProtocolPartiallyAcceptedFailure(string elsterInfo) : base(elsterInfo)
        {
        }

        public override bool Retry
        {
            get { return false; }
        }

        public override string ErrorCode
        {
            get { return "100000001"; }
        }

        public override string ErrorMessage
        {
            get { return "Die Verarbeitung der Sendung war nur teilweise erfolgreich."; }
        }
    }
}
