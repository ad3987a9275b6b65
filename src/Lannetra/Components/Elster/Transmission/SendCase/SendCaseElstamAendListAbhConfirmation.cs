/*
 * Send case of type ElStAMAntragslisteBestaetigung with no PDF protocol and no stored transmission
 * protocol. On success it writes only status and transfer ticket, followed by the fields Update
 * writes afterwards.
 */
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.Transmission.Provider;

namespace Lannetra.Components.Elster.Transmission.SendCase
{
    public class SendCaseElstamAendListAbhConfirmation : SendCaseBase, ISendCaseElstamAendListAbhConfirmation
    {
        public SendCaseElstamAendListAbhConfirmation(bool isTestCase, string dataPath)
            : base(isTestCase, dataPath)
        {
        }

        public override SendCaseType Type { get { return SendCaseType.ElStAMAntragslisteBestaetigung; } }

        /// <summary>
        /// Null here makes the base StoreSuccess skip the PDF step.
        /// </summary>
        public override IPdfFile PdfProtocol
        {
            get { return null; }
        }

        public override string ProducerId
        {
            get
            {
                // These ids differ from the list send case. Ericsb gives "00217", Ericasb gives
                // "00216", and anything else throws.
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

        protected override void SetTransmissionProtocol(ISendCaseRepository repository)
        {
            // Unused
        }
    }
}
