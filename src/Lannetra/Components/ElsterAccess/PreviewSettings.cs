/*
 * Builds transmission settings for a complete ELSTER XML payload by reading the TransferHeader
 * fields and the version attribute of the first payload element. Elements are matched by local
 * name only, so the namespace the payload uses does not matter. Encryption is always off, and
 * transfer handle and delivery date are always null.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.ElsterAccess
{
    /// <summary>
    /// Transmission settings of a complete ELSTER document, read from its TransferHeader; the
    /// version of the data kind is the version attribute of the first Nutzdaten element.
    /// </summary>
    internal sealed class PreviewSettings : ITransmissionSettings
    {
        public string Verfahren { get; private set; }
        public string Datenart { get; private set; }
        public string DatenartVersion { get; private set; }
        public string Vorgang { get; private set; }
        /// <summary>
        /// Any non-empty Testmerker makes this a test case, whatever its value.
        /// </summary>
        public bool IsTestCase => !string.IsNullOrEmpty(Testmerker);
        public string Testmerker { get; private set; }
        public bool EncryptPayload => false;
        public IntPtr? TransferHandle => null;
        public string ProducerId { get; private set; }
        public IProviderInfo DataTransmitter { get; private set; }
        public ElsterTaxType ElsterTaxType { get; private set; }
        public DateTime? DeliveryDate => null;

        public static PreviewSettings FromPayload(string payload)
        {
            // XDocument.Parse throws XmlException for a malformed payload; missing elements only
            // leave the matching properties null.
            var doc = XDocument.Parse(payload);
            var header = Child(doc.Root, "TransferHeader");
            var datenart = Text(header, "DatenArt");
            var nutzdaten = Child(Child(Child(doc.Root, "DatenTeil"), "Nutzdatenblock"), "Nutzdaten");
            // Follows Root, DatenTeil, Nutzdatenblock and Nutzdaten to its first child element.
            // Child returns null at any missing step, and the ?. chain then leaves version null.
            var version = (string)nutzdaten?.Elements().FirstOrDefault()?.Attribute("version");
            // Case is ignored; if DatenArt is missing or not a member name, taxType keeps the
            // enum's zero value.
            Enum.TryParse(datenart, true, out ElsterTaxType taxType);
            // Example: DatenArt "UStVA" with version "000001" gives DatenartVersion
            // "UStVA_000001"; without a version attribute, the plain DatenArt is used.
            return new PreviewSettings
            {
                Verfahren = Text(header, "Verfahren"),
                Datenart = datenart,
                DatenartVersion = string.IsNullOrEmpty(version) ? datenart : datenart + "_" + version,
                Vorgang = Text(header, "Vorgang"),
                Testmerker = Text(header, "Testmerker"),
                ProducerId = Text(header, "HerstellerID"),
                DataTransmitter = ProviderInfo.Create(Text(header, "DatenLieferant")),
                ElsterTaxType = taxType
            };
        }

        private static XElement Child(XElement parent, string localName)
        {
            if (parent == null)
            {
                return null;
            }
            // Only direct children are searched, and the first one with a matching local name
            // wins.
            foreach (var element in parent.Elements())
            {
                if (element.Name.LocalName == localName)
                {
                    return element;
                }
            }
            return null;
        }

        private static string Text(XElement parent, string localName)
        {
            var element = Child(parent, localName);
            // Value joins the text of all descendants.
            return element == null ? null : element.Value;
        }
    }
}
