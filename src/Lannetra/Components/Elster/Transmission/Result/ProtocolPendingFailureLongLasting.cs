/*
 * Pending failure variant whose retry flag, code and message are identical to its base; only its
 * type differs.
 */
namespace Lannetra.Components.Elster.Transmission.Result
{
    public class ProtocolPendingFailureLongLasting : ProtocolPendingFailure
    {
        public ProtocolPendingFailureLongLasting(string elsterInfo) : base(elsterInfo)
        {
        }
    }
}
