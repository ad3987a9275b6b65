/*
 * Wraps plausibility errors as the items an IEricBearbeiteVorgang consumer reads, mapping
 * ErrorCode to FachlicheFehlerId and ErrorMessage to Text.
 */
using System.Collections.Generic;
using System.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.ElsterAccess
{
    /// <summary>
    /// The rule-check errors the EricWrapper read from ERiC's EricBearbeiteVorgang answer.
    /// </summary>
    internal sealed class RuleCheckResult : IEricBearbeiteVorgang
    {
        private readonly IList<IPlausibilityError> _errors;

        public RuleCheckResult(IList<IPlausibilityError> errors)
        {
            // The list is kept by reference, so later changes to it show up in Items.
            _errors = errors;
        }

        public IEnumerable<object> Items()
        {
            // Null entries are skipped, and the query runs again on every enumeration.
            return _errors.Where(e => e != null).Select(e => (object)new RuleCheckError(e));
        }

        private sealed class RuleCheckError : IFehlerRegelpruefungTyp
        {
            private readonly IPlausibilityError _error;

            public RuleCheckError(IPlausibilityError error)
            {
                _error = error;
            }

            public string FachlicheFehlerId => _error.ErrorCode;

            public string Text => _error.ErrorMessage;
        }
    }
}
