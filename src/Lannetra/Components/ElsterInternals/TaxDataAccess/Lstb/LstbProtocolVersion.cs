/*
 * Known protocol layouts. None is 0, and V02, V03 and V06 follow as 1, 2 and 3.
 */
namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;

public enum LstbProtocolVersion
{
	None,
	V02,
	V03,
	V06
}
