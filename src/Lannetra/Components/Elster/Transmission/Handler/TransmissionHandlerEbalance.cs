/*
 * Builds the transmission settings for Ebalance send cases from the case's taxonomy, test flag,
 * producer id and data transmitter. The processor and certificate go straight to the base
 * TransmissionHandler.
 */
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    public class TransmissionHandlerEbalance : TransmissionHandler
    {
        public TransmissionHandlerEbalance(IPayloadProcessor processor, ICertificate certificate)
            : base(processor, certificate)
        {
        }

        protected override ITransmissionSettings GetSettings(ISendCase sendCase)
        {
            // The send case must implement ISendCaseEbalance. For any other object the as-cast
            // gives null, and reading Taxonomy throws.
            var sendCaseEbalance = sendCase as ISendCaseEbalance;
            return new TransmissionSettingsEbalance(sendCaseEbalance.Taxonomy, sendCaseEbalance.IsTestCase, sendCase.ProducerId,
                sendCase.DataTransmitter);
        }
    }
}
