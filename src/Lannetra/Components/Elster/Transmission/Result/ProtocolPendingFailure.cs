/*
 * Protocol failure for a submission that is still being processed. Retry is true, and the fixed
 * message asks the user to fetch the protocol again a little later.
 */
namespace Lannetra.Components.Elster.Transmission.Result
{
    public class ProtocolPendingFailure : LstbProtocolFailure
    {
        public ProtocolPendingFailure(string elsterInfo) : base(elsterInfo)
        {
        }

        public override bool Retry
        {
            get { return true; }
        }

        public override string ErrorCode
        {
            get { return "100000003"; }
        }

        public override string ErrorMessage
        {
            get { return "Die Verarbeitung der Sendung ist noch nicht abgeschlossen. Bitte wiederholen Sie die Abholung etwas sp\x00E4ter."; }
        }
    }
}
