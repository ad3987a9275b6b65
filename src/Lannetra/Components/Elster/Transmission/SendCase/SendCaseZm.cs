/*
 * Send case for the Zm type. It only fixes its type and maps the application id to a producer id,
 * with one value shared by the two Bundesstaatlich ids and another shared by the two Foederal ids.
 */
using System;
using Lannetra.Components.Elster.TransmissionInterfaces;
using ApplicationId = Lannetra.Components.Elster.TransmissionInterfaces.ApplicationId;
using SendCaseType = Lannetra.Components.Elster.TransmissionInterfaces.SendCaseType;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public class SendCaseZm : SendCaseBase, ISendCaseZm
    {
        public SendCaseZm(bool isTestCase, string dataPath) : base(isTestCase, dataPath)
        {
        }

        public override SendCaseType Type
        {
            get { return SendCaseType.Zm; }
        }

        public override string ProducerId
        {
            get
            {
                // Same mapping as the Ustdv send case; any other application id throws an
                // ArgumentOutOfRangeException when read.
                switch (ApplicationId)
                {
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
