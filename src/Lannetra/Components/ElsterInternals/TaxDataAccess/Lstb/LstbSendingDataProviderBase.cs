/*
 * Reads employees and the transfer ticket out of a wage tax certificate sending. The constructor
 * parses the string once and fixes the namespace and element name to look for. Employees is a lazy
 * query: each enumeration searches every data block for those elements and builds one LstbEmployee
 * per match through the virtual CreateEmployee. Subclasses choose the element name and override
 * CreateEmployee to fill more fields using the protected helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;

internal abstract class LstbSendingDataProviderBase
{
	private readonly EricXmlDataAccess _lstbSending;

	protected readonly XNamespace LstbNamespace;

	protected readonly string LstbNodeIdentifier;

	public string TransferTicket
	{
		get
		{
			// SingleOrDefault returns null when no ticket is present, but it throws if the header
			// holds more than one.
			XElement xElement = _lstbSending.TransferHeader.Descendants(_lstbSending.ElsterNamespace + "TransferTicket").SingleOrDefault();
			if (xElement == null)
			{
				return null;
			}
			return xElement.Value;
		}
	}

	/// <summary>
	/// Each matching element yields one employee. Its payload ticket comes from GetNutzdatenTicket,
	/// so a block holding two such elements would fail there on Single.
	/// </summary>
	public virtual IEnumerable<LstbEmployee> Employees => (from data in _lstbSending.TransferData.Select((TransferDataBlock d) => d.Data).SelectMany((XElement data) => data.Descendants(LstbNamespace + LstbNodeIdentifier), (XElement data, XElement lstb) => new
	{
		data = data,
		lstb = lstb
	})
		select new
		{
			data = data,
			nutzdatenTicket = GetNutzdatenTicket(data.lstb, _lstbSending.ElsterNamespace)
		}).Select(a => CreateEmployee(a.data.lstb, a.nutzdatenTicket));

	protected LstbSendingDataProviderBase(string lstbSending, XNamespace lstbNamespace, string lstbNodeIdentifier)
	{
		_lstbSending = EricXmlDataAccess.Create(lstbSending);
		LstbNamespace = lstbNamespace;
		LstbNodeIdentifier = lstbNodeIdentifier;
	}

	/// <summary>
	/// The base form leaves KmId unset and the personnel number empty.
	/// </summary>
	protected virtual LstbEmployee CreateEmployee(XContainer lstb, string nutzdatenTicket)
	{
		string name = GetName(lstb);
		string personnelNumber = string.Empty;
		string oM = GetOrdnungsMerkmal(lstb);
		return new LstbEmployee
		{
			PersonnelNumber = personnelNumber,
			Name = name,
			NutzdatenTicket = nutzdatenTicket,
			Ordnungsmerkmal = oM
		};
	}

	protected string GetOrdnungsMerkmal(XContainer lstb)
	{
		return lstb.Descendants(LstbNamespace + "Ordnungsmerkmal").Single().Value.Trim();
	}

	/// <summary>
	/// The search climbs two levels from the element and then looks through everything below that
	/// grandparent. An element with fewer than two ancestors gets an empty ticket.
	/// </summary>
	private static string GetNutzdatenTicket(XObject lstb, XNamespace ns)
	{
		if (lstb.Parent == null)
		{
			return string.Empty;
		}
		XElement parent = lstb.Parent;
		if (parent.Parent == null)
		{
			return string.Empty;
		}
		return parent.Parent.Descendants(ns + "NutzdatenTicket").Single().Value.Trim();
	}

	protected string GetName(XContainer lstb)
	{
		XElement familienname = lstb.Descendants(LstbNamespace + "Familienname").SingleOrDefault();
		if (familienname == null)
		{
			return string.Empty;
		}
		// Single throws if Familienname lacks exactly one Name or Vorname.
		string lastName = familienname.Descendants(LstbNamespace + "Name").Single().Value.Trim();
		string trimmedFirstName = familienname.Descendants(LstbNamespace + "Vorname").Single().Value.Trim();
		if (!string.IsNullOrEmpty(lastName) && !string.IsNullOrEmpty(trimmedFirstName))
		{
			return lastName + ", " + trimmedFirstName;
		}
		// A first name with no last name yields an empty string.
		if (!string.IsNullOrEmpty(lastName))
		{
			return lastName;
		}
		return string.Empty;
	}

	protected string GetKmId(XContainer lstb)
	{
		return lstb.Descendants(LstbNamespace + "KmId").Single().Value.Trim();
	}

	/// <summary>
	/// For example, "a-b-c-d-e-f-g-P-1" splits into 9 parts, and skipping 7 gives "P-1". With seven
	/// or fewer parts the result is empty.
	/// </summary>
	protected static string GetPersonnelNumber(string kmId)
	{
		string[] array = kmId.Split('-');
		if (array.Length <= 7)
		{
			return string.Empty;
		}
		return string.Join("-", array.Skip(7));
	}

	protected string GetRefKmId(XContainer lstb)
	{
		return lstb.Descendants(LstbNamespace + "RefKmId").Single().Value.Trim();
	}
}
