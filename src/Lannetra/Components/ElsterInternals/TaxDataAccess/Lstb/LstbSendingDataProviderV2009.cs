/*
 * Reads Lohnsteuerbescheinigung elements with the base CreateEmployee, so its employees carry no
 * KmId and an empty personnel number.
 */
using System.Xml.Linq;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;

internal class LstbSendingDataProviderV2009 : LstbSendingDataProviderBase
{
	public LstbSendingDataProviderV2009(string lstbSending, XNamespace lstbNamespace)
		: base(lstbSending, lstbNamespace, "Lohnsteuerbescheinigung")
	{
	}
}
