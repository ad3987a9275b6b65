/*
 * Describes an annual VAT send case built on SendCaseBase. The constructor passes the test flag
 * and data path to the base and keeps the taxable period, while Type and ProducerId tell callers
 * which filing and which producer code apply. ProducerId reads the inherited ApplicationId on
 * every call, so its result follows whatever id is set at that moment.
 */
using System;
using Lannetra.Components.Elster.TransmissionInterfaces;
using ApplicationId = Lannetra.Components.Elster.TransmissionInterfaces.ApplicationId;
using SendCaseType = Lannetra.Components.Elster.TransmissionInterfaces.SendCaseType;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    /// <summary>
    /// Annual VAT return. Producer codes follow the same federal-state versus federal split as the
    /// advance return.
    /// </summary>
    public class SendCaseUste : SendCaseBase, ISendCaseUste
    {
        /// <summary>
        /// The taxable period is stored as given, with no range check, and the private setter keeps
        /// it fixed after construction.
        /// </summary>
        public SendCaseUste(int taxablePeriod, bool isTestCase, string dataPath) : base(isTestCase, dataPath)
        {
            TaxablePeriod = taxablePeriod;
        }

        public override SendCaseType Type
        {
            get { return SendCaseType.UstE; }
        }

        public int TaxablePeriod { get; private set; }

        public override string ProducerId
        {
            get
            {
                // Ids outside these four throw, so ApplicationId must be set first.
                switch (ApplicationId)
                {
                    // Both federal-state ids fall through to one code, so for example
                    // VollabfrageBundesstaatlich yields 00215, just as a send does.
                    case ApplicationId.UebermittlungBundesstaatlich:
                    case ApplicationId.VollabfrageBundesstaatlich:
                        return "00215";
                    case ApplicationId.UebermittlungFoederal:
                    case ApplicationId.VollabfrageFoederal:
                        return "00263";
                    default:
                        throw new ArgumentOutOfRangeException("Application", "The given application id not valid at this point");
                }
            }
        }
    }
}
