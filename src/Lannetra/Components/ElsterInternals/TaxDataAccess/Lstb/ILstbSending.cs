/*
 * Describes a wage tax certificate sending as its transfer ticket plus the employees it covers.
 */
using System.Collections.Generic;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;

public interface ILstbSending
{
	IEnumerable<LstbEmployee> Employees { get; }

	string TransferTicket { get; }
}
