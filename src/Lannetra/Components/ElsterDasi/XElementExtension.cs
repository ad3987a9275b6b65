/*
 * Reads a child element's or attribute's value with line breaks removed, returning null when it is
 * absent.
 */
using System;
using System.Xml.Linq;

namespace Lannetra.Components.ElsterDasi
{
  internal static class XElementExtension
  {
    public static string TryGetElementValue(this XElement parent, string elementName)
    {
      XElement element = parent.Element(elementName);
      if (element == null)
      {
        return null;
      }
      // The platform newline is removed first, then any remaining bare "\n"; attribute values lose
      // only the platform newline.
      return element.Value.Replace(Environment.NewLine, string.Empty).Replace("\n", string.Empty);
    }

    public static string TryGetAttributeValue(this XElement element, string attributeName)
    {
      XAttribute attribute = element.Attribute(attributeName);
      if (attribute == null)
      {
        return null;
      }
      return attribute.Value.Replace(Environment.NewLine, string.Empty);
    }
  }
}
