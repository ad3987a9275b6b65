/*
 * Builds the transmission settings for EueR send cases from the case's taxable period, test flag,
 * producer id and data transmitter. The processor and certificate go unchanged to the base
 * TransmissionHandler.
 */
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    public class TransmissionHandlerEuer : TransmissionHandler
    {
        public TransmissionHandlerEuer(IPayloadProcessor processor, ICertificate certificate)
            : base(processor, certificate)
        {
        }

        protected override ITransmissionSettings GetSettings(ISendCase sendCase)
        {
            // The send case must implement ISendCaseEuer. Otherwise the as-cast yields null and
            // reading TaxablePeriod throws.
            var sendCaseEuer = sendCase as ISendCaseEuer;
            return new TransmissionSettingsEuer(sendCaseEuer.TaxablePeriod, sendCaseEuer.IsTestCase, sendCase.ProducerId,
                sendCase.DataTransmitter);
        }
    }
}
