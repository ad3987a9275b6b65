using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Completes an ELSTER payload before it is checked: values with surrounding blanks, which the
    /// schema check rejects, are trimmed, and an empty data provider is filled in. The same repairs
    /// apply to every tax type. A payload that is no XML passes unchanged, so the check reports it.
    /// </summary>
    public class PlausibilityRepairer
    {
        private readonly string _payload;
        private readonly XDocument _document;
        private bool _changed;

        private PlausibilityRepairer(string payload)
        {
            _payload = payload;
            try
            {
                _document = XDocument.Parse(payload, LoadOptions.PreserveWhitespace);
            }
            catch (XmlException)
            {
                _document = null;
            }
        }

        public static PlausibilityRepairer Create(string payload, ElsterTaxType taxType)
        {
            return new PlausibilityRepairer(payload);
        }

        public void RepairTransferHeader()
        {
            TrimValues("TransferHeader");
        }

        public void RepairTaxData()
        {
            TrimValues("Nutzdaten");
        }

        /// <summary>
        /// Writes the data provider into every NutzdatenHeader whose DatenLieferant is empty.
        /// </summary>
        public void RepairDataProvider(IProviderInfo dataProvider)
        {
            foreach (var provider in Elements("NutzdatenHeader").Elements().Where(e => e.Name.LocalName == "DatenLieferant" && e.Value.Trim().Length == 0).ToList())
            {
                provider.Value = dataProvider.ToString();
                _changed = true;
            }
        }

        /// <summary>
        /// Writes the transmitter into every TransferHeader whose DatenLieferant is empty (Name,
        /// Strasse, PLZ, Ort, Email, in the namespace of the header).
        /// </summary>
        public void RepairDataTransmitter(IProviderInfo transmitter)
        {
            foreach (var sender in Elements("TransferHeader").Elements().Where(e => e.Name.LocalName == "DatenLieferant" && e.Value.Trim().Length == 0).ToList())
            {
                var ns = sender.Name.Namespace;
                sender.RemoveNodes();
                sender.Add(new XElement(ns + "Name", transmitter.Name), new XElement(ns + "Strasse", transmitter.Street),
                    new XElement(ns + "PLZ", transmitter.ZipCode), new XElement(ns + "Ort", transmitter.City),
                    new XElement(ns + "Email", transmitter.Email));
                _changed = true;
            }
        }

        /// <summary>
        /// The repaired payload; the original text when nothing was repaired.
        /// </summary>
        public string GetInnerPayload()
        {
            if (!_changed)
            {
                return _payload;
            }

            return (_document.Declaration == null ? string.Empty : _document.Declaration.ToString()) + _document.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>The repaired payload, as <see cref="GetInnerPayload"/>.</summary>
        public override string ToString()
        {
            return GetInnerPayload();
        }

        private void TrimValues(string parentName)
        {
            foreach (var leaf in Elements(parentName).Descendants().Where(e => !e.HasElements && e.Value != e.Value.Trim()).ToList())
            {
                leaf.Value = leaf.Value.Trim();
                _changed = true;
            }
        }

        private System.Collections.Generic.IEnumerable<XElement> Elements(string localName)
        {
            return _document == null ? Enumerable.Empty<XElement>() : _document.Descendants().Where(e => e.Name.LocalName == localName);
        }
    }
}
