/*
 * Recognises a request to fetch change lists of ElsterLohn2Daten in ELSTER tax XML, identified by
 * a given request attribute. The private checker reads the first DatenArt element and the first
 * Anfrage element, then checks the restriction value "neue" and a non-empty value for the
 * requested attribute. The two public methods apply it to the ticket attribute and to the employer
 * tax number attribute.
 */
using System.Linq;
using System.Xml.Linq;

namespace Lannetra.Components.ElsterInternals
{
    public static class SendCaseSpecifica
    {
        private static readonly XNamespace ElsterNs = @"http://www.elster.de/elsterxml/schema/v11";
        private static readonly XNamespace DatenAbholungV31Ns = @"http://finkonsens.de/elster/elsterdatenabholung/v3";

        private const string DatenArt = "DatenArt";
        private const string Anfrage = "Anfrage";
        private const string Einschraenkung = "einschraenkung";
        private const string Anforderungsticket = "anforderungsticket";
        private const string Arbeitgebersteuernummer = "agstnr";

        /// <summary>
        /// Returns false when the Anfrage element or either attribute is missing. Any exception
        /// also gives false, including the one raised when no DatenArt element exists, because its
        /// value is read without a null check. Only the first matching element of each name is
        /// examined.
        /// </summary>
        private static bool IsElstamAenderungsListenAbholungZumAttribut(XElement taxData, string attribute)
        {
            var istElstamAenderungsAbholung = false;

            try
            {
                var xDatenArt = taxData.Descendants(ElsterNs + DatenArt).FirstOrDefault();

                var xAnfrage = taxData.Descendants(DatenAbholungV31Ns + Anfrage).FirstOrDefault();
                if (xAnfrage == null)
                    return false;

                var xEinschraenkung = xAnfrage.Attribute(Einschraenkung);
                if (xEinschraenkung == null)
                    return false;

                var xAttribut = xAnfrage.Attribute(attribute);
                if (xAttribut == null)
                    return false;

                var istElstamListenAbholung = xDatenArt.Value;
                var istAenderungsAbholung = xEinschraenkung.Value;
                var istAttributvorhanden = xAttribut.Value;
                // All three conditions must hold. An attribute that is present but empty still
                // yields false.
                if (istElstamListenAbholung == "ElsterLohn2Daten" &&
                    istAenderungsAbholung       == "neue" &&
                   !string.IsNullOrEmpty(istAttributvorhanden))
                {
                    istElstamAenderungsAbholung = true;
                }
            }
            catch
            {
                return false;
            }
            return istElstamAenderungsAbholung;
        }

        public static bool IsElstamAenderungsListenAbholungZumAnforderungsticket(XElement taxData)
        {
            return IsElstamAenderungsListenAbholungZumAttribut(taxData, Anforderungsticket);
        }

        public static bool IsElstamAenderungsListenAbholungZurArbeitgebersteuernummer(XElement taxData)
        {
            return IsElstamAenderungsListenAbholungZumAttribut(taxData, Arbeitgebersteuernummer);
        }
    }
}
