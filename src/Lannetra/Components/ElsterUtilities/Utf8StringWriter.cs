using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// A string writer that reports UTF-8, so an XML declaration written through it says
    /// encoding="utf-8" instead of utf-16.
    /// </summary>
    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        /// <summary>
        /// Writes the document as text, indented or on one line, with or without the XML
        /// declaration.
        /// </summary>
        public static string XmlToString(XDocument document, bool indent, bool omitXmlDeclaration)
        {
            var settings = new XmlWriterSettings { OmitXmlDeclaration = omitXmlDeclaration, Indent = indent };
            using (var stringWriter = new Utf8StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(stringWriter, settings))
                {
                    document.Save(xmlWriter);
                }
                return stringWriter.ToString();
            }
        }
    }
}
