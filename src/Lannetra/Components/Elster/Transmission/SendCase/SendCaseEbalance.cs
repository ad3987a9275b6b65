/*
 * Send case for the Ebalance type that also carries the taxonomy given at construction. Its
 * producer id depends on ApplicationId.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public class SendCaseEbalance : SendCaseBase, ISendCaseEbalance
    {
        public string Taxonomy { get; private set; }

        public SendCaseEbalance(string taxonomy, bool isTestCase, string dataPath)
            : base(isTestCase, dataPath)
        {
            Taxonomy = taxonomy;
        }

        public override SendCaseType Type
        {
            get { return SendCaseType.Ebalance; }
        }

        public override string ProducerId
        {
            get
            {
                // ApplicationId must be set before this is read. Ericsbr and Ericsba give "00215",
                // Ericasbr and Ericasbra give "00263", and any other value throws
                // ArgumentOutOfRangeException.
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
