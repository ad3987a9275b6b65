/*
 * Send case of type Lsta that carries the taxable period given at construction. Unlike the ELSTAM
 * cases, it is not stored after a repeatable failure.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public class SendCaseLsta : SendCaseBase, ISendCaseLsta
    {
        public int TaxablePeriod { get; private set; }

        public SendCaseLsta(int taxablePeriod, bool isTestCase, string dataPath)
            : base(isTestCase, dataPath)
        {
            TaxablePeriod = taxablePeriod;
        }

        public override SendCaseType Type
        {
            get { return SendCaseType.Lsta; }
        }

        public override string ProducerId
        {
            get
            {
                // Ericsb gives "00217" and Ericasb gives "00216". Other ApplicationId values throw
                // ArgumentOutOfRangeException.
                switch (ApplicationId)
                {
                    case ApplicationId.Ericsb:
                        return "00217";
                    case ApplicationId.Ericasb:
                        return "00216";
                    default:
                        throw new System.ArgumentOutOfRangeException("Application", "The given application id not valid at this point");
                }
            }
        }
    }
}
