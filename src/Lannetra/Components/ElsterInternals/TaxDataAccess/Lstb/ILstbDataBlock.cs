/*
 * Describes one payload block of a wage tax certificate protocol: its outcome, its ticket and the
 * errors reported for it.
 */
using System.Collections.Generic;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;

public interface ILstbDataBlock
{
	LstbDataBlockState State { get; }

	string NutzdatenTicket { get; }

	IEnumerable<ILstbDataBlockError> Errors { get; }
}
