/*
 * Send case of type Euer that carries the taxable period given at construction. Its producer id
 * depends on ApplicationId, with the same mapping as the Ebalance case.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public class SendCaseEuer : SendCaseBase, ISendCaseEuer
    {
        public int TaxablePeriod { get; private set; }

        public SendCaseEuer(int taxablePeriod, bool isTestCase, string dataPath)
            : base(isTestCase, dataPath)
        {
            TaxablePeriod = taxablePeriod;
        }

        public override SendCaseType Type
        {
            get { return SendCaseType.Euer; }
        }

        public override string ProducerId
        {
            get
            {
                // Ericsbr and Ericsba give "00215", and Ericasbr and Ericasbra give "00263". Any
                // other value throws ArgumentOutOfRangeException.
                switch (ApplicationId)
                {
                    case ApplicationId.Ericsbr:
                    case ApplicationId.Ericsba:
                        return "00215";
                    case ApplicationId.Ericasbr:
                    case ApplicationId.Ericasbra:
                        return "00263";
                    default:
                        throw new System.ArgumentOutOfRangeException("Application", "The given application id not valid at this point");
                }
            }
        }
    }
}
