/*
 * Outcome of one payload block. Accepted is 0 and so is the default value.
 */
namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;

public enum LstbDataBlockState
{
	Accepted,
	Rejected,
	PartiallyAccepted
}
