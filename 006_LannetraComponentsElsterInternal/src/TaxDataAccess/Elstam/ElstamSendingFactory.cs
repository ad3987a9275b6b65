using System;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Elstam;

/// <summary>
/// Maps a send case to the reader that counts employees for that filing kind.
/// </summary>
public static class ElstamSendingFactory
{
	public static IElstamSending Generate(string elstamSending, SendCaseType type)
	{
		switch (type)
		{
		case SendCaseType.ELSTAM:
			return new ElstamRegistrationSending(elstamSending);
		case SendCaseType.DATA_TRANSFER_REQUEST:
			return new ElstamReregistrationSending(elstamSending);
		case SendCaseType.LICENSE_REQUEST:
			return new ElstamDeregistrationSending(elstamSending);
		default:
			// Any other send case throws, so new cases must be added here.
			throw new ArgumentOutOfRangeException("type", type, null);
		}
	}
}
