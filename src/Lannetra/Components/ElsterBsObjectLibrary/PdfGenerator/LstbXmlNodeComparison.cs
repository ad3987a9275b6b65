/*
 * Orders LStB XML nodes for printing, first by personnel number. For equal numbers it orders by
 * kind: New first, then Storno, with Correction and pre-2016 nodes equal to each other. Each
 * node's kind and number are read through LstbXmlNodeHelper, using the namespace manager and
 * prefixes given to the constructor.
 */
using System.Collections.Generic;
using System.Xml;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
	class LstbXmlNodeComparison : IComparer<XmlNode>
	{
		private readonly XmlNamespaceManager _nsManager;
		private readonly string _lstbNsPrefix;
		private readonly string _lstbStornoNsPrefix;

		public LstbXmlNodeComparison(XmlNamespaceManager nsManager, string lstbNsPrefix, string lstbStornoNsPrefix)
		{
			_nsManager = nsManager;
			_lstbNsPrefix = lstbNsPrefix;
			_lstbStornoNsPrefix = lstbStornoNsPrefix;
		}

		/// <summary>
		/// Both nodes are classified and their numbers read on every call, so a sort repeats the
		/// XPath lookups for each comparison.
		/// </summary>
		public int Compare(XmlNode x, XmlNode y)
		{
			var lstbTypeX = LstbXmlNodeHelper.GetLstbType(x, _nsManager, _lstbNsPrefix, _lstbStornoNsPrefix);
            var personnelNumberX = LstbXmlNodeHelper.GetPersonnelNumber(lstbTypeX, x, _nsManager, _lstbNsPrefix, _lstbStornoNsPrefix);

			var lstbTypeY = LstbXmlNodeHelper.GetLstbType(y, _nsManager, _lstbNsPrefix, _lstbStornoNsPrefix);
            var personnelNumberY = LstbXmlNodeHelper.GetPersonnelNumber(lstbTypeY, y, _nsManager, _lstbNsPrefix, _lstbStornoNsPrefix);

			var compObj = new LogicalStringComparer();

			if (compObj.Compare(personnelNumberX, personnelNumberY) < 0)
			{
				return -1;
			}
			if (compObj.Compare(personnelNumberX, personnelNumberY) > 0)
			{
				return 1;
			}
			if (compObj.Compare(personnelNumberX, personnelNumberY) == 0)
			{
				if (lstbTypeX == lstbTypeY)
				{
					return 0;
				}
			}
			// Example: two nodes with the same number, X Correction and Y Storno, pass the New
			// checks and reach the Storno check on Y, which returns 1 and puts Y first.
			if (lstbTypeX == LstbXmlNodeHelper.LstbType.New)
			{
				return -1;
			}
			if (lstbTypeY == LstbXmlNodeHelper.LstbType.New)
			{
				return 1;
			}
			if (lstbTypeX == LstbXmlNodeHelper.LstbType.Storno)
			{
				return -1;
			}
			if (lstbTypeY == LstbXmlNodeHelper.LstbType.Storno)
			{
				return 1;
			}
			return 0;
		}
	}
}
