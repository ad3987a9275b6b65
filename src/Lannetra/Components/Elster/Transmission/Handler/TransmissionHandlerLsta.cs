using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    /// <summary>
    /// This handler class is responsible for handling the jobs of an ElsterLohnsteuerbescheinigung syncronous transmission.
    /// </summary>
    public class TransmissionHandlerLsta : TransmissionHandler
    {
        /// <summary>
        /// Constructor, that creates a new TransmissionHandlerLsta instance.
        /// </summary>
        /// <param name="processor">The payload processor</param>
        /// <param name="certificate">The payload certificate</param>
        public TransmissionHandlerLsta(IPayloadProcessor processor, ICertificate certificate)
            : base(processor, certificate)
        {
        }

        /// <summary>
        /// This method gets the transmission settings.
        /// </summary>
        /// <param name="sendCase">The send case</param>
        /// <returns>The transmission settings</returns>
        protected override ITransmissionSettings GetSettings(ISendCase sendCase)
        {
            // The settings need the taxable period from the LSTA send case; a send case of any
            // other type gives null here and throws.
            var sendCaseLsta = sendCase as ISendCaseLsta;
            return new TransmissionSettingsLsta(sendCaseLsta.TaxablePeriod, sendCaseLsta.IsTestCase, sendCase.ProducerId,
                sendCase.DataTransmitter);
        }
    }
}
