/*
 * Overall protocol state. The values count up from -3, so TechnicalError is -2, None is -1,
 * Accepted is 0 and WaitingForProtocol is 3.
 */
namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;

public enum LstbProtocolState
{
	XmlCorrupted = -3,
	TechnicalError,
	None,
	Accepted,
	PartiallyAccepted,
	Rejected,
	WaitingForProtocol
}
