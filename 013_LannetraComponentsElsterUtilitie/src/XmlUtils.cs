using System.Xml;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Helpers for reading and writing ELSTER XML.
    /// </summary>
    public static class XmlUtils
    {
        /// <summary>
        /// Inner text of the first node the XPath selects below the given node; string.Empty when
        /// there is none.
        /// </summary>
        public static string GetStringFromChildNode(XmlNode node, string xpath)
        {
            var child = node == null ? null : node.SelectSingleNode(xpath);
            return child == null ? string.Empty : child.InnerText;
        }
    }
}
