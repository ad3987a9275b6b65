/*
 * Pairs an employee with its errors; LstbErrorProtocol later replaces Errors with a filtered list.
 */
using System.Collections.Generic;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb
{
    public class LstbEmployeeWithErrors
    {
        public LstbEmployee Employee { get; set; }
        public IEnumerable<LstbError> Errors { get; set; }
    }
}
