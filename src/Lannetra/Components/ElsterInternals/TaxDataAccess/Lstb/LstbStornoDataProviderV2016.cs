/*
 * Reads LStBStorno elements as cancellation employees. Each one gets a fixed placeholder name,
 * since no name is read from the XML.
 */
using System.Xml.Linq;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;

internal class LstbStornoDataProviderV2016 : LstbSendingDataProviderBase
{
	public LstbStornoDataProviderV2016(string lstbSending, XNamespace lstbNamespace)
		: base(lstbSending, lstbNamespace, "LStBStorno")
	{
	}

	protected override LstbEmployee CreateEmployee(XContainer lstb, string nutzdatenTicket)
	{
		string kmId = GetKmId(lstb);
		// The personnel number comes from RefKmId, not from the element's own KmId. Single throws
		// if RefKmId is missing.
		string personnelNumber = LstbSendingDataProviderBase.GetPersonnelNumber(GetRefKmId(lstb));
		string oM = GetOrdnungsMerkmal(lstb);
		return new LstbEmployee
		{
			KmId = kmId,
			Name = "Stornierter Mitarbeiter",
			PersonnelNumber = personnelNumber,
			NutzdatenTicket = nutzdatenTicket,
			Ordnungsmerkmal = oM,
			IsCancellation = true
		};
	}
}
