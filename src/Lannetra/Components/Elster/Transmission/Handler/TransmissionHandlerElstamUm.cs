using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    /// <summary>
    /// This handler class is responsible for handling the transmission of ElStAM UM (Ummelden)
    /// </summary>
    public class TransmissionHandlerElstamUm : TransmissionHandler
    {
        /// <summary>
        /// Constructor, that creates a new TransmissionHandlerElstamUm instance.
        /// </summary>
        /// <param name="processor">The payload processor</param>
        /// <param name="certificate">The payload certificate</param>
        public TransmissionHandlerElstamUm(IPayloadProcessor processor, ICertificate certificate)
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
            var um = sendCase as ISendCaseElstamNotification;
            return new TransmissionSettingsElstamUm(um.IsTestCase, sendCase.ProducerId,
                sendCase.DataTransmitter);
        }
    }
}
