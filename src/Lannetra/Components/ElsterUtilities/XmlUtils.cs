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
        public static string GetStringFromChildNode(this XmlNode node, string xpath)
        {
            var child = node == null ? null : node.SelectSingleNode(xpath);
            return child == null ? string.Empty : child.InnerText;
        }

        /// <summary>
        /// The first node at the path anywhere below the given node (e.g. "AdresseListe" below
        /// EricHoleFinanzamtsdaten/Finanzamtsdaten); null when there is none.
        /// </summary>
        public static XmlNode GetNodeFromXmlPath(this XmlNode node, string xpath)
        {
            return node == null ? null : node.SelectSingleNode(".//" + xpath);
        }

        /// <summary>
        /// The first node at the path anywhere in the XML text (e.g. "ElsDat", the root of the
        /// ELStAM metadata); null when there is none.
        /// </summary>
        public static XmlNode GetNodeFromXmlPath(string xml, string xpath)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.SelectSingleNode("//" + xpath);
        }

        /// <summary>
        /// Creates an element with the value as its text and appends it to the parent node.
        /// </summary>
        public static void CreateAppendChildNode(XmlDocument doc, ref XmlNode parentNode, string name, string value)
        {
            var node = doc.CreateNode(XmlNodeType.Element, name, string.Empty);
            node.InnerText = value;
            parentNode.AppendChild(node);
        }

        /// <summary>
        /// Copies the text of the child sourceName of the source node into a new element
        /// targetName appended to the parent node; a missing source child adds no element.
        /// </summary>
        public static void CreateAppendChildNodeFromGivenSourceParentNodeAndSourceNodeName(XmlDocument doc, XmlNode sourceParentNode, ref XmlNode parentNode, string sourceName, string targetName)
        {
            var source = sourceParentNode.SelectSingleNode(sourceName);
            if (source != null)
            {
                CreateAppendChildNode(doc, ref parentNode, targetName, source.InnerText);
            }
        }

        /// <summary>
        /// Joins the texts of the nodes the XPath selects in the XML text with the separator:
        /// "&lt;GuidList&gt;&lt;GUID&gt;a&lt;/GUID&gt;&lt;GUID&gt;b&lt;/GUID&gt;&lt;/GuidList&gt;" with "GuidList/GUID" and ","
        /// gives "a,b"; empty text gives string.Empty.
        /// </summary>
        public static string BuildCsListFromXmlString(string xml, string xpath, string separator)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return string.Empty;
            }

            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return string.Join(separator, System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<XmlNode>(doc.SelectNodes(xpath)), n => n.InnerText));
        }

        /// <summary>
        /// A date stored as "yyyyMMddHHmmss" (e.g. DateDelivered); DateTime.MinValue for an empty
        /// or other text.
        /// </summary>
        public static System.DateTime GetDateFromString(string text)
        {
            System.DateTime date;
            return System.DateTime.TryParseExact(text, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out date) ? date : System.DateTime.MinValue;
        }

        /// <summary>
        /// True when the text is a well-formed XML document.
        /// </summary>
        public static bool IsXml(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            try
            {
                System.Xml.Linq.XDocument.Parse(text);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Puts the declaration &lt;?xml version="1.0" encoding="UTF-8"?&gt; in front of the XML text,
        /// in place of any declaration it has; the rest of the text stays as it is.
        /// </summary>
        public static string SetUtf8Declaration(string xml)
        {
            var rest = System.Text.RegularExpressions.Regex.Replace(xml.TrimStart('\uFEFF'), @"^\s*<\?xml[^>]*\?>\s*", string.Empty);
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + rest;
        }

        /// <summary>
        /// Removes the child element of the given name (with the schema prefix, e.g. "elsterV11:")
        /// when the node has one; nothing happens otherwise.
        /// </summary>
        public static void RemoveChildSafely(ref XmlNode parentNode, string childName, string prefix, XmlNamespaceManager nsmgr)
        {
            var child = parentNode == null ? null : parentNode.SelectSingleNode(prefix + childName, nsmgr);
            if (child != null)
            {
                parentNode.RemoveChild(child);
            }
        }

        /// <summary>
        /// Builds a list document from comma-separated values: "a,b" with "GUID" and "GuidList"
        /// gives &lt;GuidList&gt;&lt;GUID&gt;a&lt;/GUID&gt;&lt;GUID&gt;b&lt;/GUID&gt;&lt;/GuidList&gt;. Empty entries are skipped.
        /// </summary>
        public static string BuildXmlStringFromCsList(string csList, string itemName, string listName)
        {
            var list = new System.Xml.Linq.XElement(listName);
            foreach (var item in (csList ?? string.Empty).Split(','))
            {
                if (item.Trim().Length > 0)
                {
                    list.Add(new System.Xml.Linq.XElement(itemName, item.Trim()));
                }
            }
            return list.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Value of an attribute of the first element with the given name in the XML text;
        /// string.Empty when there is none.
        /// </summary>
        public static string GetAttributeStringFromFirstChildNode(this string xml, string nodeName, string attributeName, System.Xml.Linq.XNamespace ns)
        {
            var node = System.Linq.Enumerable.FirstOrDefault(System.Xml.Linq.XDocument.Parse(xml).Descendants(ns + nodeName));
            return (string)node?.Attribute(attributeName) ?? string.Empty;
        }

        /// <summary>
        /// Text of the first element with the given name in the XML text; string.Empty when there
        /// is none.
        /// </summary>
        public static string GetStringFromFirstChildNode(this string xml, string nodeName, System.Xml.Linq.XNamespace ns)
        {
            var node = System.Linq.Enumerable.FirstOrDefault(System.Xml.Linq.XDocument.Parse(xml).Descendants(ns + nodeName));
            return node?.Value ?? string.Empty;
        }

        /// <summary>
        /// Text of the first element named grandChildName below the first element named childName
        /// in the XML text; string.Empty when there is none.
        /// </summary>
        public static string GetStringFromGrandChildNodeOfChildNode(this string xml, string childName, string grandChildName, System.Xml.Linq.XNamespace ns)
        {
            var child = System.Linq.Enumerable.FirstOrDefault(System.Xml.Linq.XDocument.Parse(xml).Descendants(ns + childName));
            var node = child == null ? null : System.Linq.Enumerable.FirstOrDefault(child.Descendants(ns + grandChildName));
            return node?.Value ?? string.Empty;
        }

        /// <summary>
        /// Creates an element in the given namespace with the value as its text and puts it before
        /// the other children of the parent node.
        /// </summary>
        public static void CreatePrependChildNode(XmlDocument doc, ref XmlNode parentNode, string name, string value, string namespaceUri)
        {
            var node = doc.CreateNode(XmlNodeType.Element, name, namespaceUri);
            node.InnerText = value;
            parentNode.PrependChild(node);
        }

        /// <summary>
        /// Writes the number in the child element prefix + name with two decimals ("1234.5" gives
        /// "1234.50"); a missing element or a text that is no number stays as it is.
        /// </summary>
        public static void SetInnerStringToTwoDecimals(XmlNode node, string name, string prefix, XmlNamespaceManager nsmgr)
        {
            var child = node.SelectSingleNode(prefix + name, nsmgr);
            decimal value;
            if (child != null && decimal.TryParse(child.InnerText, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                child.InnerText = value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
