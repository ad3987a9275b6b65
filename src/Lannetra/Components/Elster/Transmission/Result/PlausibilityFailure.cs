/*
 * Builds a transmission failure from a list of plausibility errors. It takes the subcode and
 * message from the first error and keeps the whole list for callers.
 */
using System.Collections.Generic;
using System.Linq;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.Elster.Transmission.Provider;

namespace Lannetra.Components.Elster.Transmission.Result
{
    public class PlausibilityFailure : TransmissionFailure
    {
        public static PlausibilityFailure Create(
            string errorCode, string materialNumber, IEnumerable<IPlausibilityError> errors)
        {
            // The sequence is materialized once, so Errors holds the same items the subcode was
            // read from. An empty list gives an empty subcode and message, which makes the base
            // look up errorCode alone.
            var rawErrors = errors.ToList();
            var first = rawErrors.FirstOrDefault();
            var subcode = first != null ? first.ErrorCode : string.Empty;
            var message = first != null ? first.ErrorMessage : string.Empty;

            return new PlausibilityFailure(errorCode, subcode, message, materialNumber, rawErrors);
        }

        private PlausibilityFailure(
            string errorCode, string errorSubcode, string errorMessage,
            string materialNumber, IEnumerable<IPlausibilityError> errors)
                : base(errorCode, errorSubcode, errorMessage, materialNumber)
        {
            Errors = errors;
        }

        public IEnumerable<IPlausibilityError> Errors { get; private set; }
    }
}
