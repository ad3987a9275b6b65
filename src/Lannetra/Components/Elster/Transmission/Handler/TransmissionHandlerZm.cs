/*
 * Supplies the ZM-specific transmission settings, which, unlike the UStE and UStVA variants, take
 * no taxable period; the rest of the flow is inherited.
 */
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    public class TransmissionHandlerZm : TransmissionHandler
    {
	    public TransmissionHandlerZm(
		    IPayloadProcessor processor,
		    ICertificate certificate)
            : base(processor, certificate)
        {
        }

        protected override ITransmissionSettings GetSettings(ISendCase sendCase)
        {
            // The send case must implement ISendCaseZm; otherwise the as-cast gives null and
            // reading IsTestCase throws.
            var aSendCase = sendCase as ISendCaseZm;

            return new TransmissionSettingsZm(
				aSendCase.IsTestCase,
				sendCase.ProducerId,
				sendCase.DataTransmitter);
        }
    }
}
