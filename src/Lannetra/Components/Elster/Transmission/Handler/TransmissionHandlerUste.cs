/*
 * Supplies the UStE-specific transmission settings for the shared TransmissionHandler flow;
 * sending and result handling come entirely from the base class.
 */
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    public class TransmissionHandlerUste : TransmissionHandler
    {
	    public TransmissionHandlerUste(
		    IPayloadProcessor processor,
		    ICertificate certificate)
            : base(processor, certificate)
        {
        }

        protected override ITransmissionSettings GetSettings(ISendCase sendCase)
        {
            // The send case must implement ISendCaseUste; otherwise the as-cast gives null and
            // reading TaxablePeriod throws.
            var aSendCase = sendCase as ISendCaseUste;

            return new TransmissionSettingsUste(
				aSendCase.TaxablePeriod,
				aSendCase.IsTestCase,
				sendCase.ProducerId,
				sendCase.DataTransmitter);
        }
    }
}
