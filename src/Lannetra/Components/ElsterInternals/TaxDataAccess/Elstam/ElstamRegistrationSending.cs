/*
 * Counts the employee registration requests in an ELSTAM sending. The sending string is parsed
 * once in the constructor, and every read of NumberOfEmployees recounts from the parsed transfer
 * data.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Elstam;

internal class ElstamRegistrationSending : IElstamSending
{
	private static readonly XNamespace ElstamNs = "http://www.elster.de/elo2/datenuebermittler/ArbeitnehmerAnmeldenRequest/2015";

	private readonly EricXmlDataAccess _dataProvider;

	public int NumberOfEmployees => GetNumberOfEmployees(_dataProvider);

	internal ElstamRegistrationSending(string elstamSending)
	{
		_dataProvider = EricXmlDataAccess.Create(elstamSending);
	}

	private static int GetNumberOfEmployees(EricXmlDataAccess dataProvider)
	{
		// A request element counts only when it is a child of some descendant of a data block, not
		// a direct child of the block. An empty data set yields 0.
		return dataProvider.TransferData.Select((TransferDataBlock d) => d.Data).Descendants().Elements(ElstamNs + "ArbeitnehmerAnmeldenRequest")
			.Count();
	}
}
