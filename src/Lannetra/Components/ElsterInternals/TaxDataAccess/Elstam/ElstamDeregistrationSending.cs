/*
 * Counts the employee deregistration requests in an ELSTAM sending. The constructor parses the
 * sending string once, and each read of NumberOfEmployees walks the transfer data blocks again.
 */
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Elstam;

internal class ElstamDeregistrationSending : IElstamSending
{
	private static readonly XNamespace ElstamNs = "http://www.elster.de/elo2/datenuebermittler/ArbeitnehmerAbmeldenRequest/2015";

	private readonly EricXmlDataAccess _dataProvider;

	public int NumberOfEmployees => GetNumberOfEmployees(_dataProvider);

	internal ElstamDeregistrationSending(string elstamSending)
	{
		_dataProvider = EricXmlDataAccess.Create(elstamSending);
	}

	private static int GetNumberOfEmployees(EricXmlDataAccess dataProvider)
	{
		// Descendants() leaves out the data block itself, so a request element counts only if it
		// sits at least two levels below the block. Each element has one parent, so none is
		// counted twice.
		return dataProvider.TransferData.Select((TransferDataBlock d) => d.Data).Descendants().Elements(ElstamNs + "ArbeitnehmerAbmeldenRequest")
			.Count();
	}
}
