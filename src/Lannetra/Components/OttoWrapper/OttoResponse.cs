using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.OttoWrapper;

/// <summary>
/// Parses both XML strings in the constructor, so malformed XML throws during construction instead
/// of on later property access.
/// </summary>
internal class OttoResponse : IResponse
{
    private readonly XNamespace _namespaceV11 = "http://www.elster.de/elsterxml/schema/v11";
    private readonly XNamespace _namespaceDatenAbholungV31 = "http://finkonsens.de/elster/elsterdatenabholung/v3";
    private readonly XNamespace _namespaceEricBearbeiteVorgang = "http://www.elster.de/EricXML/1.1/OttoBearbeiteVorgang";

    public OttoResponse(string message, string result) : this(message, result, null)
    {
    }

    public OttoResponse(string message, string result, string transmittedPayload)
    {
        MessageDocument = XDocument.Parse(message);
        // A null or empty result yields an empty document, so queries on ResultDocument return no
        // elements instead of throwing.
        ResultDocument = string.IsNullOrEmpty(result) ? new XDocument() : XDocument.Parse(result);
        TransmittedPayload = transmittedPayload;
    }

    /// <summary>
    /// Gibt eine für Menschen lesbare Darstellung des XDocuments (MessageDocument) zurück.
    /// </summary>
    /// <returns>Endgültige Zeichenfolgenwert der analysierten XML</returns>
    public override string ToString()
    {
        return MessageDocument.ToString();
    }

    /// <summary>
    /// Das Ergebnis eines Übertragungsaufrufes an die Beigetriebsanwendung in Form eines XML-Dokuments.
    /// </summary>
    public XDocument MessageDocument { get; private set; }

    /// <summary>
    /// das Ergebnis nach Entschlüsselung der Rückgabedaten
    /// </summary>
    public XDocument ResultDocument { get; private set; }

    public string TransferTicket
    {
        get
        {
            string transferTicket;
            try
            {
                // Single throws when there are zero or several tickets; both cases fall back to an
                // empty string and then to the result document.
                transferTicket = MessageDocument.Descendants(_namespaceV11 + "TransferTicket").Single().Value;
            }
            catch
            {
                transferTicket = String.Empty;
            }

            if(String.IsNullOrEmpty(transferTicket))
            {
                try
                {
                    transferTicket = ResultDocument.Descendants(_namespaceEricBearbeiteVorgang + "TransferTicket").Single().Value;
                }
                catch
                {
                    transferTicket = String.Empty;
                }
            }

            return transferTicket;
        }
    }

    /// <summary>
    /// Ruft die Zusatzinformationen der Datenübertragung ab, sofern im Nachrichten-Dokument verfügbar.
    /// </summary>
    public string ElsterInfo
    {
        get
        {
            var result = string.Empty;
            var count = 0;
            try
            {
                var elsterInfoElements = new StringBuilder();
                foreach (var elsterInfo in MessageDocument.Descendants(_namespaceV11 + "Zusatz").Elements(_namespaceV11 + "ElsterInfo"))
                {
                    if (elsterInfo != null && !string.IsNullOrEmpty(elsterInfo.Value))
                    {
                        elsterInfoElements.AppendLine(elsterInfo.Value);
                    }
                }
                // A length of 0 means no non-empty ElsterInfo was found, and the property then
                // returns null rather than an empty string.
                count = elsterInfoElements.Length;
                result = elsterInfoElements.ToString();
            }
            catch (OutOfMemoryException)
            {
                //we can just ignore it in this context.
            }
            return count == 0 ? null : result;
        }
    }

    /// <summary>
    /// Der übertragene Datenblock
    /// </summary>
    public string TransmittedPayload { get; private set; }

    /// <summary>
    /// Ruft die literalen Zeitangaben der Datenübertragung ab, sofern im Nachrichten-Dokument verfügbar.
    /// </summary>
    public DateTime DeliveryTimestamp
    {
        get
        {
            // Throws when EingangsDatum is missing, duplicated or not exactly 14 digits, for
            // example 20210501000000 is read as midnight on 1 May 2021.
            return DateTime.ParseExact(MessageDocument.Descendants(_namespaceV11 + "EingangsDatum").Single().Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Enthält alle [Nutzdaten] Inhalte
    /// </summary>
    public IEnumerable<XElement> Nutzdaten
    {
        get
        {
            return MessageDocument.Descendants(_namespaceV11 + "Nutzdaten");
        }
    }

    /// <summary>
    /// Liest die Inhalte 'Datenpaket' aus dem MessageDocument und setzt das Attribut 'version' auf '31'
    /// </summary>
    public IEnumerable<XElement> DataPackages
    {
        get
        {
            // The sequence is lazy; the foreach sets the attribute on the live elements, and each
            // later enumeration by the caller queries the document again.
            IEnumerable<XElement> dataPackages =
                Nutzdaten.SelectMany(nutzdaten => nutzdaten.Descendants(
                    _namespaceDatenAbholungV31 + "Datenpaket"),
                    (nutzdaten, dataPackage) => dataPackage);

            foreach (var dataPackage in dataPackages)
            {
                // Changes the MessageDocument in place, so every read of DataPackages sets version
                // to 31 on the stored elements again.
                dataPackage.SetAttributeValue("version", "31");
            }

            return dataPackages;
        }
    }
}
