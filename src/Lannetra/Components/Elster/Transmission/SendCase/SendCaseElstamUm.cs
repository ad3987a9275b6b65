/*
 * Send case of type ElstamUm whose only behaviour of its own is a producer id chosen by
 * ApplicationId. As one of the types IsElstam accepts, its repeatable failures are still stored by
 * Update.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public class SendCaseElstamUm : SendCaseBase, ISendCaseElstamNotification
    {
        public SendCaseElstamUm(bool isTestCase, string dataPath)
            : base(isTestCase, dataPath)
        {
        }

        public override SendCaseType Type { get { return SendCaseType.ElstamUm; } }

        public override string ProducerId
        {
            get
            {
                // Only Ericsb and Ericasb are accepted. Any other ApplicationId throws
                // ArgumentOutOfRangeException.
                switch (ApplicationId)
                {
                    case ApplicationId.Ericsb:
                        return "20217";
                    case ApplicationId.Ericasb:
                        return "20216";
                    default:
                        throw new System.ArgumentOutOfRangeException("Application", "The given application id not valid at this point");
                }
            }
        }
    }
}
