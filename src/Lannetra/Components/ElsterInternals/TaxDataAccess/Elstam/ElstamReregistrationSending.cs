/*
 * Counts the requests in an ELSTAM sending that move employees between data transmitters. The
 * parse happens once at construction, and the count is recomputed on each property read.
 */
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Elstam;

internal class ElstamReregistrationSending : IElstamSending
{
	private static readonly XNamespace ElstamNs = "http://www.elster.de/elo2/datenuebermittler/DatenuebermittlerWechselRequest/2015";

	private readonly EricXmlDataAccess _dataProvider;

	public int NumberOfEmployees => GetNumberOfEmployees(_dataProvider);

	internal ElstamReregistrationSending(string elstamSending)
	{
		_dataProvider = EricXmlDataAccess.Create(elstamSending);
	}

	private static int GetNumberOfEmployees(EricXmlDataAccess dataProvider)
	{
		// Because Elements follows Descendants, a matching element sitting directly under a data
		// block is not counted. Nesting at least two levels down is required.
		return dataProvider.TransferData.Select((TransferDataBlock d) => d.Data).Descendants().Elements(ElstamNs + "DatenuebermittlerWechselRequest")
			.Count();
	}
}
