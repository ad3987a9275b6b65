using Lannetra.Components.Elster.Transmission.SendCase;
using Lannetra.Components.Elster.Transmission.Settings;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.Elster.Transmission.Handler
{
    /// <summary>
    /// This handler class is responsible for handling the jobs of an ElsterLohnsteuerbescheinigung syncronous transmission.
    /// </summary>
    public class TransmissionHandlerLstb : TransmissionHandler
    {
        /// <summary>
        /// Constructor, that creates a new TransmissionHandlerLstb instance.
        /// </summary>
        /// <param name="processor">The payload processor</param>
        /// <param name="certificate">The payload certificate</param>
        public TransmissionHandlerLstb(IPayloadProcessor processor, ICertificate certificate)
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
            return new TransmissionSettingsLstb(sendCase.IsTestCase, sendCase.ProducerId, sendCase.DataTransmitter);
        }

        /// <summary>
        /// This method handles a successful transmission. The state of the transmittable is set to "successfully transferred".
        /// </summary>
        /// <param name="sendCase">The transmission case, that has been complete</param>
        /// <param name="response">The transmission response</param>
        /// <returns>The transmission response</returns>
        protected override ITransmissionResult HandleSuccessfulTransmission(ISendCase sendCase, IResponse response)
        {
            // The base result is computed before the state is changed, so the base handler sees
            // the send case as it was before this step.
            var result = base.HandleSuccessfulTransmission(sendCase, response);

            (sendCase as ISendCaseLstb).State = SendCaseState.WaitingForProtocol;
            (sendCase as ISendCaseLstb).TransmittedPayload = response.TransmittedPayload;
            // The send case is marked transferred and keeps the payload that was actually sent. A
            // send case that is not an LSTB case gives null in the casts above and throws.
            return result;
        }
    }
}
