/*
 * Supplies the UStVA/DFV-specific transmission settings, built from the taxable period, the test
 * flag, the producer and the data transmitter, and leaves everything else to TransmissionHandler.
 */
using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    public class TransmissionHandlerUstvaDfv : TransmissionHandler
    {
	    public TransmissionHandlerUstvaDfv(
		    IPayloadProcessor processor,
		    ICertificate certificate)
            : base(processor, certificate)
        {
        }

        protected override ITransmissionSettings GetSettings(ISendCase sendCase)
        {
            // The send case must implement ISendCaseUstvaDfv; otherwise the as-cast gives null and
            // reading TaxablePeriod throws.
            var aSendCase = sendCase as ISendCaseUstvaDfv;

            return new TransmissionSettingsUstvaDfv(
				aSendCase.TaxablePeriod,
                aSendCase.IsTestCase,
                sendCase.ProducerId,
                sendCase.DataTransmitter);
        }
    }
}
