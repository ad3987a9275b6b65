using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    /// <summary>
    /// This handler class is responsible for handling the transmission of ElStAM AN (Anmeldung)
    /// </summary>
    public class TransmissionHandlerElstamAn : TransmissionHandler
    {
        /// <summary>
        /// Constructor, that creates a new TransmissionHandlerElstamAn instance.
        /// </summary>
        /// <param name="processor">The payload processor</param>
        /// <param name="certificate">The payload certificate</param>
        public TransmissionHandlerElstamAn(IPayloadProcessor processor, ICertificate certificate)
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
            // A send case that does not implement the notification interface becomes null here and
            // throws on the next line.
            var an = sendCase as ISendCaseElstamNotification;
            return new TransmissionSettingsElstamAn(an.IsTestCase, sendCase.ProducerId,
                sendCase.DataTransmitter);
        }
    }
}
