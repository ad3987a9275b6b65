/*
 * Provides two string-to-string rewrites of an XML submission document. Both parse the text into
 * an XmlDocument, find the root element with or without a mapped prefix, edit nodes in place, and
 * return the re-serialized OuterXml. FormatLstaCodeNumbersProperly walks from the root down to the
 * Lohnsteueranmeldung element and passes a fixed list of Kz child names to
 * XmlUtils.SetInnerStringToTwoDecimals. RemoveUnauthorizedNamespaces strips the xsi and xsd
 * namespace declaration attributes from the root and the data-part element. Neither method depends
 * on the other, since each starts again from the string it is given.
 */
using System;
using System.Xml;

using Lannetra.Components.ElsterAccess;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterInternals
{
    public static partial class SendingDataXmlOperations
    {
        /// <summary>
        /// Walks root, data part, Nutzdatenblock, Nutzdaten, the tax-type node, Steuerfall and
        /// Lohnsteueranmeldung, and stops quietly at the first level that is missing. When any
        /// level is absent, no field is touched and the input comes back only re-serialized.
        /// Malformed input makes LoadXml throw an XmlException before anything else runs.
        /// </summary>
        public static string FormatLstaCodeNumbersProperly(string objectAsString)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(objectAsString);

            // Prefix used for the envelope levels. It stays empty when the root matches without a
            // namespace, and becomes the V11 prefix plus ":" otherwise.
            string xmlNamespaceName = string.Empty;

            // in 2017 gab es noch ein Namespace-Prefix wie "elsterV10:".
            // Die L-Stb-Version v15 unterstützt diesen korrekterweise nicht.
            // Wir prüfen aber zunächst die Root-Datei auf einen derartigen
            // Namespace-Prefix und fügen diesen in der Funktion
            // TransferticketToUploadXmlManager hinzu, falls er nicht vorhanden ist
            // an dieser Stelle brauchen wir den aber nicht, jedoch für Namespace-Manager!
            XmlDocument nodeDoc = new XmlDocument();
            // nodeDoc only supplies the name table for the namespace manager. The manager starts
            // with no custom prefixes, and the V11 and year prefixes are added to it on demand
            // below.
            XmlNamespaceManager manager = new XmlNamespaceManager(nodeDoc.NameTable);

            // Under XPath 1.0, an unprefixed name test matches only elements in no namespace. This
            // lookup therefore succeeds only when the root carries no default namespace.
            XmlNode node = xmlDocument.SelectSingleNode(ElsdatElster);

            if (node == null)
            {
                // The root is in a namespace, so the V11 URI is mapped to its prefix and the
                // lookup is retried. The same prefix is then reused for every envelope level
                // below.
                manager.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
                xmlNamespaceName = ElsterSchemeNameV11 + ":";

                node = xmlDocument.SelectSingleNode(xmlNamespaceName + ElsdatElster, manager);
            }

            if (node != null)
            {
                XmlNode datenTeil = node.SelectSingleNode(xmlNamespaceName + ElsdatElstDatenteil, manager);

                if (datenTeil != null)
                {
                    XmlNode nutzdatenblock = datenTeil.SelectSingleNode(xmlNamespaceName + ElsdatNutzdatenblock, manager);

                    if (nutzdatenblock != null)
                    {
                        XmlNode nutzdaten = nutzdatenblock.SelectSingleNode(xmlNamespaceName + ElsdatNdblckNutzdaten, manager);

                        if (nutzdaten != null)
                        {
                            // usedNamespace starts equal to the envelope prefix. It is replaced
                            // only if the tax-type node has to be found under a year-specific
                            // namespace.
                            string usedNamespace = xmlNamespaceName;

                            XmlNode steuerArt = nutzdaten.SelectSingleNode(xmlNamespaceName + ElsdatNdblckNdAnmeldest, manager);

                            // The tax-type node was not found under the envelope prefix, so its
                            // content is assumed to sit in a separate namespace whose prefix and
                            // URI end in a year.
                            if (steuerArt == null)
                            {
                                int year = DateTime.Now.Year;

                                // Tries years from next year down to 2021, newest first. For
                                // example, if the clock says 2024, the loop tries 2025, 2024,
                                // 2023, 2022 and 2021, and it ends at the first year whose
                                // namespace yields the node.
                                for (int checkYear = year + 1; checkYear >= 2021; checkYear--)
                                {
                                    string checkYearText = checkYear.ToString();
                                    // Prefix and URI are built by appending the year digits to the
                                    // base constants, so each year gets its own distinct prefix in
                                    // the shared manager.
                                    string actualLoopingVersionAddNamespaceName = ElsterSchemeNameLsta2021 + checkYearText;
                                    string actualLoopingVersionAddNamespaceTarget = ElsterSchemeContentLsta2021 + checkYearText;

                                    manager.AddNamespace(actualLoopingVersionAddNamespaceName, actualLoopingVersionAddNamespaceTarget);
                                    // This prefix is kept for every lookup below the tax-type
                                    // node, even though the levels above it used xmlNamespaceName.
                                    // If no year matches, it holds the 2021 prefix, but steuerArt
                                    // stays null and nothing further happens.
                                    usedNamespace = actualLoopingVersionAddNamespaceName + ":";

                                    steuerArt = nutzdaten.SelectSingleNode(usedNamespace + ElsdatNdblckNdAnmeldest, manager);

                                    if (steuerArt != null)
                                        break;
                                }
                            }

                            // From here on, all lookups use usedNamespace, so Steuerfall,
                            // Lohnsteueranmeldung and the Kz fields must share the namespace in
                            // which the tax-type node was found.
                            if (steuerArt != null)
                            {
                                XmlNode steuerFall = steuerArt.SelectSingleNode(usedNamespace + ElsdatNdblckNdSteuerfall, manager);

                                if (steuerFall != null)
                                {
                                    XmlNode lohnsteuerAnmeldung = steuerFall.SelectSingleNode(
                                        usedNamespace + ElsdatLohnsteueranmeldung, manager);

                                    if (lohnsteuerAnmeldung != null)
                                    {
                                        // Each call receives the parent element, the child name,
                                        // the active prefix and the manager. The call order
                                        // follows the listed field names and has no dependencies
                                        // between fields.
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz33", usedNamespace, manager);

                                        // Kz35 is processed only when the ERiC main version
                                        // reported at run time is 36 or higher. With a version of
                                        // 35 or lower, that element is left exactly as it came in.
                                        if (EricVersion.GetEricMainVersionAsInt() >= 36)
                                            XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz35", usedNamespace, manager);

                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz41", usedNamespace, manager);
                                        // For Kz42 and the other numbers with year variants, the
                                        // _Vorjahr, _lfdJahr and _Folgejahr elements are handled
                                        // as separate children next to the plain field. Each name
                                        // is passed as its own call.
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz42_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz42_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz42_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz42", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz43", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz44", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz45", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz47", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz48", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz49_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz49_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz49_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz49", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz61_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz61_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz61_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz61", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz62_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz62_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz62_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz62", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz63_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz63_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz63_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz63", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz64_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz64_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz64_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz64", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz65_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz65_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz65_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz65", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz66_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz66_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz66_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz66", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz67_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz67_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz67_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz67", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz68_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz68_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz68_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz68", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz70", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz72_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz72_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz72_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz72", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz73_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz73_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz73_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz73", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz74_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz74_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz74_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz74", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz78_Vorjahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz78_lfdJahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz78_Folgejahr", usedNamespace, manager);
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz78", usedNamespace, manager);
                                        // This is the last field in the list. Any Kz child not
                                        // named in these calls keeps its original text.
                                        XmlUtils.SetInnerStringToTwoDecimals(lohnsteuerAnmeldung, "Kz83", usedNamespace, manager);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Returns the whole document, not just the edited element. PreserveWhitespace keeps
            // its default of false, so insignificant whitespace from the input may not survive
            // this round trip.
            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// Strips only the "xmlns:xsi" and "xmlns:xsd" attributes, and only on the root element and
        /// its data-part child. Declarations on deeper elements stay in place.
        /// </summary>
        public static string RemoveUnauthorizedNamespaces(string objectAsString)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(objectAsString);

            // Same root-prefix detection as in FormatLstaCodeNumbersProperly: this stays empty for
            // a namespace-free root and becomes the V11 prefix plus ":" otherwise.
            string xmlNamespaceName = string.Empty;

            // in 2017 gab es noch ein Namespace-Prefix wie "elsterV10:".
            // Die L-Stb-Version v15 unterstützt diesen korrekterweise nicht.
            // Wir prüfen aber zunächst die Root-Datei auf einen derartigen
            // Namespace-Prefix und fügen diesen in der Funktion
            // TransferticketToUploadXmlManager hinzu, falls er nicht vorhanden ist
            // an dieser Stelle brauchen wir den aber nicht, jedoch für Namespace-Manager!
            XmlDocument nodeDoc = new XmlDocument();
            // As above, the separate document only lends its name table to the manager.
            XmlNamespaceManager manager = new XmlNamespaceManager(nodeDoc.NameTable);

            // This succeeds only for a root in no namespace. Otherwise the V11 mapping below is
            // tried, and if that also fails, the document is returned unchanged apart from
            // re-serialization.
            XmlNode node = xmlDocument.SelectSingleNode(ElsdatElster);

            if (node == null)
            {
                manager.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
                xmlNamespaceName = ElsterSchemeNameV11 + ":";

                node = xmlDocument.SelectSingleNode(xmlNamespaceName + ElsdatElster, manager);
            }

            if (node != null)
            {
                // Namespaces am Root-Element löschen:
                XmlAttributeCollection attributes = node.Attributes;
                // For an element node, Attributes is not null. The check guards the generic
                // XmlNode API.
                if (attributes != null)
                {
                    // The indexer looks the attributes up by their qualified names. An attribute
                    // that is absent yields null.
                    attributes.Remove(attributes["xmlns:xsi"]);
                    attributes.Remove(attributes["xmlns:xsd"]);
                }

                // The data part is looked up with the same envelope prefix as the root. When it is
                // missing, only the root's attributes are removed.
                XmlNode dataPart = node.SelectSingleNode(xmlNamespaceName + ElsdatElstDatenteil, manager);

                if (dataPart != null)
                {
                    // Namespaces am DatenTeil-Element löschen:
                    attributes = dataPart.Attributes;
                    if (attributes != null)
                    {
                        // Same pair of removals as on the root. Other attributes on the data part,
                        // including any default xmlns declaration, stay in place.
                        attributes.Remove(attributes["xmlns:xsi"]);
                        attributes.Remove(attributes["xmlns:xsd"]);
                    }
                }
            }

            // Returns the re-serialized document, including when nothing was found or removed.
            return xmlDocument.OuterXml;
        }
    }
}
