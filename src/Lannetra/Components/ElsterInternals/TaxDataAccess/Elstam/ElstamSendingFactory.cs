/*
 * Picks the IElstamSending implementation that matches a send case. The raw sending string is
 * handed on unparsed, so parsing and its failures happen in the chosen class's constructor.
 */
using System;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Elstam;

public static class ElstamSendingFactory
{
	public static IElstamSending Generate(string elstamSending, SendCaseType type)
	{
		switch (type)
		{
		case SendCaseType.ElstamAn:
			return new ElstamRegistrationSending(elstamSending);
		case SendCaseType.ElstamUm:
			return new ElstamReregistrationSending(elstamSending);
		case SendCaseType.ElstamAb:
			return new ElstamDeregistrationSending(elstamSending);
		default:
			// Any send case other than the three ELSTAM ones is rejected here, before any XML is
			// read.
			throw new ArgumentOutOfRangeException("type", type, null);
		}
	}
}
