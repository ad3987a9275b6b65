/*
 * Adds an OrderBy overload that sorts XML nodes with LstbXmlNodeComparison. LINQ sorting is stable
 * and deferred, so equal nodes keep their input order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
	internal static class LstbXmlNodeSortExtension
	{
		public static IEnumerable<XmlNode> OrderBy(this IEnumerable<XmlNode> list, XmlNamespaceManager nsManager, string lstbNsPrefix, string lstbStornoNsPrefix)
		{
			return list.OrderBy(t => t, new LstbXmlNodeComparison(nsManager, lstbNsPrefix, lstbStornoNsPrefix));
		}
	}
}
