using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.TransmissionInterfaces.Exceptions;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    /// <summary>
    /// This is the handler class responsible for Elsterstam Abfrage Listen 2-Step transmission requests confirmations
    /// </summary>
    public class TransmissionHandlerElstamAendListAbhConfirmation : TransmissionHandler
    {
        /// <summary>
        /// Constructor, that creates a new TransmissionHandlerElstamAendListAbhConfirmation instance.
        /// </summary>
        /// <param name="processor">The payload processor</param>
        /// <param name="certificate">The payload certificate</param>
        public TransmissionHandlerElstamAendListAbhConfirmation(IPayloadProcessor processor, ICertificate certificate)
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
            // Uses the same settings type as the list request handler, built from the send case
            // type, so a confirmation goes out under matching settings.
            return new TransmissionSettingsElstamAendListAbh(sendCase.IsTestCase, sendCase.ProducerId,
                sendCase.DataTransmitter, sendCase.Type);
        }

        /// <summary>
        /// Indicating, if a transmission failure maybe is repeatable.
        /// </summary>
        /// <param name="ex">The transmission exception</param>
        /// <returns>Is this send case repeatable again after a failure</returns>
        protected override bool IsRepeatable(TransmissionException ex)
        {
            // Confirmation failures are never repeatable, as with the list request.
            return false;
        }
    }
}
