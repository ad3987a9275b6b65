using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    /// <summary>
    /// This handler class is responsible for handling the transmission of ElStAM AB (Abfrage)
    /// </summary>
    public class TransmissionHandlerElstamAb : TransmissionHandler
    {
        /// <summary>
        /// Constructor, that creates a new TransmissionHandlerElstamAb instance.
        /// </summary>
        /// <param name="processor">The payload processor</param>
        /// <param name="certificate">The payload certificate</param>
        public TransmissionHandlerElstamAb(IPayloadProcessor processor, ICertificate certificate)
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
            // Read IsTestCase through the notification interface; a send case that does not
            // implement it becomes null and throws here.
            var ab = sendCase as ISendCaseElstamNotification;
            // Producer id and data transmitter come from the plain send case, so only the test
            // flag depends on the cast.
            return new TransmissionSettingsElstamAb(ab.IsTestCase, sendCase.ProducerId, sendCase.DataTransmitter);
        }
    }
}
