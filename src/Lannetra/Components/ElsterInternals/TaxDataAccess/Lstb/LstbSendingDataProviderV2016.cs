/*
 * Reads Lohnsteuerbescheinigung elements and also fills KmId. It takes the personnel number from
 * the KmId's eighth dash-separated part onward.
 */
using System.Xml.Linq;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;

internal class LstbSendingDataProviderV2016 : LstbSendingDataProviderBase
{
	public LstbSendingDataProviderV2016(string lstbSending, XNamespace lstbNamespace)
		: base(lstbSending, lstbNamespace, "Lohnsteuerbescheinigung")
	{
	}

	protected override LstbEmployee CreateEmployee(XContainer lstb, string nutzdatenTicket)
	{
		string kmId = GetKmId(lstb);
		string name = GetName(lstb);
		// If the KmId has seven or fewer dash-separated parts, the personnel number is empty.
		string personnelNumber = LstbSendingDataProviderBase.GetPersonnelNumber(kmId);
		string oM = GetOrdnungsMerkmal(lstb);
		return new LstbEmployee
		{
			PersonnelNumber = personnelNumber,
			Name = name,
			NutzdatenTicket = nutzdatenTicket,
			KmId = kmId,
			Ordnungsmerkmal = oM,
			IsCancellation = false
		};
	}
}
