/*
 * Rewrites ELSTER XML between the 2002-namespace header layout (called V01/V10 in the summaries)
 * and the V11 namespace, and patches related details: the NutzdatenTicket and DatenLieferant
 * header nodes, the E-Bilanz schema URI, the Datenabholung namespace and version attributes, and
 * LStA number handling chosen by reflection. AdjustNamespaceAndVersion drives the main path: it
 * takes each RealData child, hands it to the V01 or V11 string converter, then rewrites the
 * E-Bilanz URI. Each string converter parses the text, swaps the root namespace by plain string
 * replacement and reloads it. It then runs a TransferHeader pass followed by a Nutzdaten pass on
 * that same XmlDocument. Most lookups first try an unqualified Elster root and only then a
 * prefixed one, keeping the chosen prefix for every deeper XPath step. The XmlDocument passes edit
 * nodes in place and usually return the document they received.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterInternals
{
    public static partial class SendingDataXmlOperations
    {
        #region constants

        /// <summary>
        /// The 2009 E-Bilanz URI is the search text and the 2016 URI its replacement in
        /// AssureValidEbalanceNamespace2016.
        /// </summary>
        private const string ElsterEbalanceSchemeContent2009 = "http://rzf.fin-nrw.de/RMS/EBilanz/2009/XMLSchema";
        private const string ElsterEbalanceSchemeContent2016 = "http://rzf.fin-nrw.de/RMS/EBilanz/2016/XMLSchema";

        // ELSTER Lohnsteueranmeldung V2021
        private const string ElsterSchemeNameLsta2021 = "Lsta";
        private const string ElsterSchemeContentLsta2021 = "http://finkonsens.de/elster/elsteranmeldung/lsta/v";

        // ELSTER V11
        private const string ElsterSchemeNameV11 = "elsterV11";
        /// <summary>
        /// Used both as the namespace bound to the elsterV11 prefix in XPath lookups and as the
        /// text that replaces, or is added as, the root namespace during the V11 conversion.
        /// </summary>
        private const string ElsterSchemeContentV11 = "http://www.elster.de/elsterxml/schema/v11";

        // ELSTER Datenabholung V2.1
        private const string ElsterSchemeNameDatenAbholungV17 = "DatAbhV17";
        /// <summary>
        /// Prefix and URI pairs for Datenabholung. Each AssureElsterDatenabholungVersion method
        /// registers its pair on the caller's namespace manager and writes the URI into the
        /// Datenabholung element's xmlns attribute.
        /// </summary>
        private const string ElsterSchemeContentDatenAbholungV17 = "http://finkonsens.de/elster/elsterdatenabholung/v2";

        // ELSTER Datenabholung V3.1
        private const string ElsterSchemeNameDatenAbholungV31 = "DatAbhV31";
        private const string ElsterSchemeContentDatenAbholungV31 = "http://finkonsens.de/elster/elsterdatenabholung/v3";

        // Elster data structure tags
        private const string ElsdatElster = "Elster";
        private const string ElsdatElstDatenteil = "DatenTeil";
        private const string ElsdatNutzdatenblock = "Nutzdatenblock";
        private const string ElsdatNdblckNutzdaten = "Nutzdaten";
        private const string ElsdatNdblckNdAnmeldest = "Anmeldungssteuern";
        private const string ElsdatNdblckNdSteuerfall = "Steuerfall";
        private const string ElsdatLohnsteueranmeldung = "Lohnsteueranmeldung";
        private const string ElsdatNdblckNdDatenabholung = "Datenabholung";
        private const string ElsdatNdblckNdDatenabholungAbh = "Abholung";
        #endregion

        /// <summary>
        /// Adds an empty NutzdatenTicket node under Elster/DatenTeil/Nutzdatenblock/NutzdatenHeader
        /// and returns the reserialized document. If any level on that path is missing, or a
        /// NutzdatenTicket is already present, the input text is returned untouched, so calling it
        /// twice does not add a second ticket. Malformed input makes LoadXml throw XmlException,
        /// which is not caught here.
        /// </summary>
        public static string AddEmptyNutzdatenTicketNodeToNutzdatenHeader(string xmlText)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlText);

            // Stays empty when the root Elster is in no namespace. It is set to "elster2002:" when
            // the root is found only in the 2002 namespace, and is then reused for every deeper
            // step.
            var prefix = "";

            var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            // The elster2002 prefix exists only in this manager; the document itself need not use
            // it, because XPath matches the prefixed name by namespace URI.
            nsmgr.AddNamespace("elster2002", "http://www.elster.de/2002/XMLSchema");

            // Without a leading "//" the path is evaluated from the document node, so it matches
            // only a root element named Elster. In XPath an unprefixed name matches only elements
            // in no namespace, so a root in a default namespace is not found here.
            var nodeElster = xmlDoc.SelectSingleNode(ElsdatElster);
            if (nodeElster == null)
            {
                prefix = "elster2002" + ':';
                nodeElster = xmlDoc.SelectSingleNode(prefix + ElsdatElster, nsmgr);
            }

            // A root that is neither unqualified nor in the 2002 namespace, such as a V11 root,
            // leaves the text unchanged.
            if (nodeElster == null)
                return xmlText;

            var nodeElstDatenteil = nodeElster.SelectSingleNode(prefix + ElsdatElstDatenteil, nsmgr);
            if (nodeElstDatenteil == null)
                return xmlText;

            var nodeNutzdatenblock = nodeElstDatenteil.SelectSingleNode(prefix + ElsdatNutzdatenblock, nsmgr);
            if (nodeNutzdatenblock == null)
                return xmlText;

            var nodeNutzdatenheader = nodeNutzdatenblock.SelectSingleNode(prefix + "NutzdatenHeader", nsmgr);
            if (nodeNutzdatenheader == null)
                return xmlText;

            var nodeNutzdatenticket = nodeNutzdatenheader.SelectSingleNode(prefix + "NutzdatenTicket", nsmgr);
            if (nodeNutzdatenticket != null)
                return xmlText;

            // The new node is created in the 2002 namespace even when the document was matched
            // through an unqualified root. XmlUtils.CreatePrependChildNode receives the header by
            // ref, together with the name, empty text and that URI.
            XmlUtils.CreatePrependChildNode(xmlDoc, ref nodeNutzdatenheader, "NutzdatenTicket", string.Empty, "http://www.elster.de/2002/XMLSchema");

            // Unlike the early exits, this path returns the document as reserialized by
            // XmlDocument, so its formatting may differ from the input text.
            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Writes dataProvider as the text of NutzdatenHeader/DatenLieferant, looking for the root
        /// first unqualified, then in the 2002 namespace, then in V11. It never creates
        /// DatenLieferant; if that node is absent, the document is returned reserialized but
        /// otherwise unchanged. Only a missing Elster root returns the original text, while a
        /// missing DatenTeil, Nutzdatenblock or header returns xmlDoc.OuterXml.
        /// </summary>
        public static string FillDataProviderInNutzdatenHeaderDataProviderNode(string xmlText, string dataProvider)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlText);

            var prefix = "";

            var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("elster2002", "http://www.elster.de/2002/XMLSchema");
            nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);

            var nodeElster = xmlDoc.SelectSingleNode(ElsdatElster);
            if (nodeElster == null)
            {
                prefix = "elster2002" + ':';
                nodeElster = xmlDoc.SelectSingleNode(prefix + ElsdatElster, nsmgr);
            }

            // Third attempt: the prefix switches to "elsterV11:", so every later step looks in the
            // V11 namespace and the 2002 prefix from the previous attempt is dropped.
            if (nodeElster == null)
            {
                prefix = ElsterSchemeNameV11 + ':';
                nodeElster = xmlDoc.SelectSingleNode(prefix + ElsdatElster, nsmgr);
            }

            if (nodeElster == null)
                return xmlText;

            var nodeElstDatenteil = nodeElster.SelectSingleNode(prefix + ElsdatElstDatenteil, nsmgr);
            if (nodeElstDatenteil == null)
                return xmlDoc.OuterXml;

            var nodeNutzdatenblock = nodeElstDatenteil.SelectSingleNode(prefix + ElsdatNutzdatenblock, nsmgr);
            if (nodeNutzdatenblock == null)
                return xmlDoc.OuterXml;

            var nodeNutzdatenheader = nodeNutzdatenblock.SelectSingleNode(prefix + "NutzdatenHeader", nsmgr);
            if (nodeNutzdatenheader == null)
                return xmlDoc.OuterXml;

            var nodeDataProvider = nodeNutzdatenheader.SelectSingleNode(prefix + "DatenLieferant", nsmgr);
            // Assigning InnerText replaces all existing content of DatenLieferant, including any
            // child elements, with a single text node.
            if (nodeDataProvider != null)
                nodeDataProvider.InnerText = dataProvider;


            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Converts the single child of every RealData element to the requested namespace version,
        /// then replaces the 2009 E-Bilanz URI with the 2016 one. V01 selects the V01 converter,
        /// and any other enum value goes to the V11 converter. Null or empty input is returned as
        /// is, and malformed XML makes XDocument.Parse throw.
        /// </summary>
        public static string AdjustNamespaceAndVersion(string xmlDataOut, ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion)
        {
            if (string.IsNullOrEmpty(xmlDataOut))
                return xmlDataOut;

            var xDoc = XDocument.Parse(xmlDataOut);

            // Matches RealData elements in no namespace only; a RealData element in a namespace is
            // not found and stays unchanged.
            var realDatas = xDoc.Descendants("RealData");

            foreach (var realData in realDatas)
            {
                // Single throws InvalidOperationException when a RealData has no child element or
                // more than one, so each RealData must wrap exactly one element.
                var element = realData.Elements().Single().ToString();

                // The converters work on text. For example, a child rooted at a bare Elster
                // element becomes an Elster root in the 2002 namespace for V01, or in the V11
                // namespace otherwise.
                element = namespaceVersion == ElsterDbDeclarations.ElsterNamespaceVersion.V01
                    ? AssureValidElsterNamespaceVersionV01(element)
                    : AssureValidElsterNamespaceVersionV11(element);

                // Runs for both versions after the namespace step, so the E-Bilanz URI is raised
                // to 2016 whichever version was requested.
                element = AssureValidEbalanceNamespace2016(element);

                // ReplaceAll removes both the child nodes and the attributes of RealData, so any
                // attributes on RealData are dropped and it then holds only the converted element.
                realData.ReplaceAll(XElement.Parse(element));
            }

            // XDocument.ToString omits the XML declaration and indents the output, so the returned
            // text can differ from the input even where nothing was converted.
            return xDoc.ToString();
        }

        /// <summary>
        /// Converted Elster V01/V10 XmlText in Elster V11 XmlText.
        /// </summary>
        /// <param name="xmlText">Input data in V01/V10.</param>
        /// <returns>Output data in V11.</returns>
        public static string AssureValidNutzdatenForElsterNamespaceVersionV11(string xmlText)
        {
            // Null or empty input yields string.Empty rather than null.
            if (string.IsNullOrEmpty(xmlText))
                return string.Empty;

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlText);

            // If the document has no Elster element, the XmlDocument overload returns a new empty
            // document, whose OuterXml is an empty string, so the result is also empty in that
            // case.
            return AssureValidNutzdatenForElsterNamespaceVersionV11(xmlDoc).OuterXml;
        }

        #region V11

        /// <summary>
        /// Converts Elster V01/V10 XmlText in Elster V11 XmlText.
        /// </summary>
        /// <param name="doc">Input data.</param>
        /// <returns>Converted Output data.</returns>
        public static XmlDocument AssureValidNutzdatenForElsterNamespaceVersionV11(XmlDocument doc)
        {
            // Edits each Nutzdatenblock's NutzdatenHeader in place. It sets the version attribute
            // to 11, changes an Empfaenger with id L and text ND to NI, removes SigUser, and
            // removes Hersteller unless it has a non-empty ProduktName and ProduktVersion. The
            // prefix stays empty for an unqualified root and becomes "elsterV11:" otherwise.
            var prefix = "";

            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);

            // The "//" form finds an Elster element at any depth, so a wrapped message is handled;
            // only the first match in document order is processed.
            var nodeElster = doc.SelectSingleNode("//" + ElsdatElster);
            if (nodeElster == null)
            {
                prefix = ElsterSchemeNameV11 + ':';
                nodeElster = doc.SelectSingleNode("//" + prefix + ElsdatElster, nsmgr);
            }

            // With no Elster found, the method returns a fresh empty document rather than the
            // input, so callers using OuterXml get an empty string.
            if (nodeElster == null)
                return new XmlDocument();

            var nodeElstDatenteil = nodeElster.SelectSingleNode(prefix + ElsdatElstDatenteil, nsmgr);
            // An Elster without DatenTeil is returned unchanged. The TransferHeader is handled by
            // a separate pass and is not touched here.
            if (nodeElstDatenteil == null)
                return doc;

            // The prefixed step finds only direct Nutzdatenblock children of DatenTeil, and every
            // one of them is processed by the loop.
            var nodeNutzdatenblocks = nodeElstDatenteil.SelectNodes(prefix + ElsdatNutzdatenblock, nsmgr);
            if (nodeNutzdatenblocks == null)
                return doc;

            foreach (XmlNode nodeNutzdatenblock in nodeNutzdatenblocks)
            {
                if (nodeNutzdatenblock != null)
                {
                    // Changes must be made in Nutzdaten->NutzdatenHeader
                    var nodeNutzdatenheader = nodeNutzdatenblock.SelectSingleNode(prefix + "NutzdatenHeader", nsmgr);
                    if (nodeNutzdatenheader != null && nodeNutzdatenheader.Attributes != null)
                    {
                        // Change 1: Change version in Nutzdaten->NutzdatenHeader from 10/01 to 11
                        var versionAttribute = nodeNutzdatenheader.Attributes["version"];
                        if (versionAttribute != null)
                            versionAttribute.InnerText = "11";

                        // Change 2: Change empfaenger in Nutzdaten->NutzdatenHeader from ND to NI
                        var empfaengerNode = nodeNutzdatenheader.SelectSingleNode(prefix + "Empfaenger", nsmgr);
                        if (empfaengerNode != null && empfaengerNode.Attributes != null)
                        {
                            var empfaengerAttribute = empfaengerNode.Attributes["id"];
                            if (empfaengerAttribute != null)
                            {
                                // Both conditions must hold: an Empfaenger with id="L" and text ND
                                // becomes NI, while id="L" with text NW, or any other id with text
                                // ND, is left alone.
                                if (empfaengerAttribute.InnerText == "L" && empfaengerNode.InnerText == "ND")
                                {
                                    empfaengerNode.InnerText = "NI";
                                }
                            }
                        }

                        // Change 3: Remove sigUser
                        // In >= V11 SigUser Element is not needed anymore
                        var sigUserNode = nodeNutzdatenheader.SelectSingleNode(prefix + "SigUser", nsmgr);
                        if (sigUserNode != null)
                            nodeNutzdatenheader.RemoveChild(sigUserNode);


                        // Change 4: A version of the produkt is required in Nutzdaten->NutzdatenHeader->Hersteller
                        var produktNode = nodeNutzdatenheader.SelectSingleNode(prefix + "Hersteller", nsmgr);
                        if (produktNode != null)
                        {
                            var produktNameNode    = produktNode.SelectSingleNode(prefix + "ProduktName", nsmgr);
                            var produktVersionNode = produktNode.SelectSingleNode(prefix + "ProduktVersion", nsmgr);

                            // The two checks cannot both fire: the first covers a missing child,
                            // and the second runs only when both children exist and then tests for
                            // empty text. For example, ProduktName "X" with an empty
                            // ProduktVersion removes Hersteller, while "X" with "1.0" keeps it.
                            if (produktNameNode == null || produktVersionNode == null)
                                nodeNutzdatenheader.RemoveChild(produktNode);

                            if (produktNameNode != null && produktVersionNode != null)
                                if (string.IsNullOrEmpty(produktNameNode.InnerText) || string.IsNullOrEmpty(produktVersionNode.InnerText))
                                    nodeNutzdatenheader.RemoveChild(produktNode);
                        }
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// Converts Elster V11 XmlText in Elster V01/V10 XmlText.
        /// </summary>
        /// <param name="xmlText">Input data in V11.</param>
        /// <returns>Output data in V01/V10.</returns>
        public static string AssureValidTransferHeaderForElsterNamespaceVersionV01(string xmlText)
        {
            // Null or empty input yields string.Empty. LoadXml throws XmlException on malformed
            // text, and this overload does not catch it.
            if (string.IsNullOrEmpty(xmlText))
                return string.Empty;

            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlText);

            return AssureValidTransferHeaderForElsterNamespaceVersionV01(xmlDoc).OuterXml;
        }

        /// <summary>
        /// Converts Elster V11 XmlText in Elster V01/V10 XmlText.
        /// </summary>
        /// <param name="doc">Input data.</param>
        /// <returns>Converted Output data.</returns>
        public static XmlDocument AssureValidTransferHeaderForElsterNamespaceVersionV01(XmlDocument doc)
        {
            // Visits every Elster element, found unqualified or in the 2002 namespace, and edits
            // its TransferHeader. It sets the version to 8, rewrites Empfaenger from NI to ND, and
            // appends an empty TransportSchluessel to Datei when missing.
            var prefix = string.Empty;

            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("elster2002", "http://www.elster.de/2002/XMLSchema");

            // SelectNodes collects every matching Elster element, and the namespaced search runs
            // only when no unqualified one exists. A document that mixes both forms therefore has
            // only its unqualified ones processed.
            var nodeElster = doc.SelectNodes("//" + ElsdatElster);
            if (nodeElster == null || nodeElster.Count == 0)
            {
                prefix = "elster2002" + ':';
                nodeElster = doc.SelectNodes("//" + prefix + ElsdatElster, nsmgr);
            }

            if (nodeElster == null || nodeElster.Count == 0)
                return doc;

            foreach (XmlNode xmlNode in nodeElster)
            {
                // Change 1: Change version in TransferHeader from 11 to 8
                var nodeTransferHeader = xmlNode.SelectSingleNode(prefix + "TransferHeader", nsmgr);
                if (nodeTransferHeader != null)
                {
                    if (nodeTransferHeader.Attributes != null)
                    {
                        var versionAttribute = nodeTransferHeader.Attributes["version"];
                        if (versionAttribute != null)
                            versionAttribute.InnerText = "8";
                    }

                    // Change 2 Change empfaenger in TransferHeader from NI to ND
                    var empfaengerNode = nodeTransferHeader.SelectSingleNode(prefix + "Empfaenger", nsmgr);
                    if (empfaengerNode != null)
                    {
                        if (empfaengerNode.Attributes != null)
                        {
                            var empfaengerAttribute = empfaengerNode.Attributes["id"];
                            if (empfaengerAttribute != null)
                            {
                                // Two separate rewrites: an id attribute of NI becomes ND
                                // regardless of the element text, and then an element with id L
                                // and text NI gets the text ND. For an Empfaenger with id="L" and
                                // text NI only the second rewrite applies; for id="NI" only the
                                // first.
                                if (empfaengerAttribute.InnerText == "NI")
                                {
                                    empfaengerAttribute.InnerText = "ND";
                                }

                                if (empfaengerAttribute.Value == "L" && empfaengerNode.InnerText == "NI")
                                {
                                    empfaengerNode.InnerText = "ND";
                                }
                            }
                        }
                    }

                    // Change 3: Add xml tag TransportSchluessel if it doesn't exist
                    var nodeDatei = nodeTransferHeader.SelectSingleNode(prefix + "Datei", nsmgr);

                    if (nodeDatei != null)
                    {
                        var nodeTransportSchluessel = nodeDatei.SelectSingleNode(prefix + "TransportSchluessel", nsmgr);
                        if (nodeTransportSchluessel == null)
                        {
                            // Created in the 2002 namespace with no prefix and no content, and
                            // AppendChild places it as the last child of Datei. When Datei is
                            // itself in that namespace through a default declaration, no extra
                            // xmlns is serialized on the new element.
                            nodeTransportSchluessel = doc.CreateNode(XmlNodeType.Element, "TransportSchluessel", "http://www.elster.de/2002/XMLSchema");
                            nodeDatei.AppendChild(nodeTransportSchluessel);
                        }
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// Converted Elster V11 XmlText in Elster V11 XmlText.
        /// </summary>
        /// <param name="doc">Input data in V11.</param>
        /// <returns>Output data in V11.</returns>
        public static XmlDocument AssureValidTransferHeaderForElsterNamespaceVersionV11(XmlDocument doc)
        {
            // Sets the TransferHeader version to 11, removes a Testmerker that is empty or holds
            // only spaces and zeros, and rewrites Empfaenger from ND to NI, mirroring the V01 pass
            // in the other direction.
            var prefix = string.Empty;

            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);

            var nodeElster = doc.SelectNodes("//" + ElsdatElster);
            if (nodeElster == null || nodeElster.Count == 0)
            {
                prefix = ElsterSchemeNameV11 + ':';
                nodeElster = doc.SelectNodes("//" + prefix + ElsdatElster, nsmgr);
            }

            if (nodeElster == null || nodeElster.Count == 0)
                return doc;


            foreach (XmlNode xmlNode in nodeElster)
            {
                var nodeTransferHeader = xmlNode.SelectSingleNode(prefix + "TransferHeader", nsmgr);

                if (nodeTransferHeader != null)
                {
                    // Change 1: Change version in TransferHeader to 11
                    if (nodeTransferHeader.Attributes != null)
                    {
                        var versionAttribute = nodeTransferHeader.Attributes["version"];
                        if (versionAttribute != null)
                            versionAttribute.InnerText = "11";
                    }

                    // Change 2: Remove xml tag Testmerker if its inner state is empty or insignificant
                    var testmerkerNode = nodeTransferHeader.SelectSingleNode(prefix + "Testmerker", nsmgr);
                    if (testmerkerNode != null)
                    {
                        var testmerkerValue = testmerkerNode.InnerText;
                        // The pattern ^[ 0]*$ matches text made only of spaces and zeros. For
                        // example, "000000000" and " 0 " remove the node, while "700000000" keeps
                        // it. The pattern would also match an empty string, which the
                        // IsNullOrEmpty test already covers.
                        if (string.IsNullOrEmpty(testmerkerValue) || Regex.Match(testmerkerValue, @"^[ 0]*$").Success)
                            nodeTransferHeader.RemoveChild(testmerkerNode);
                    }

                    // Change 3 Change empfaenger in TransferHeader from ND to NI
                    var empfaengerNode = nodeTransferHeader.SelectSingleNode(prefix + "Empfaenger", nsmgr);
                    if (empfaengerNode != null && empfaengerNode.Attributes != null)
                    {
                        var empfaengerAttribute = empfaengerNode.Attributes["id"];
                        if (empfaengerAttribute != null)
                        {
                            // As in the V01 pass, the id attribute and the element text are
                            // checked separately: an id of ND becomes NI, and an element with id L
                            // and text ND gets the text NI.
                            if (empfaengerAttribute.InnerText == "ND")
                            {
                                empfaengerAttribute.InnerText = "NI";
                            }

                            if (empfaengerAttribute.Value == "L" && empfaengerNode.InnerText == "ND")
                            {
                                empfaengerNode.InnerText = "NI";
                            }
                        }
                    }
                }
            }
            return doc;
        }

    #endregion V11

        #region V01/V10

        /// <summary>
        /// Converts Elster V11 XmlText in Elster V01/V10 XmlText.
        /// </summary>
        /// <param name="doc">Input data.</param>
        /// <returns>Converted Output data.</returns>
        public static XmlDocument AssureValidNutzdatenForElsterNamespaceVersionV01(XmlDocument doc)
        {
            // Visits every Elster element and each Nutzdatenblock under its DatenTeil. It sets the
            // header version to 10, turns an Empfaenger with id L and text NI into ND, and makes
            // sure a Hersteller with ProduktName and ProduktVersion exists, as well as a
            // DatenLieferant. Every node created here is empty and in the 2002 namespace.
            var prefix = string.Empty;

            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("elster2002", "http://www.elster.de/2002/XMLSchema");

            var nodeElster = doc.SelectNodes("//" + ElsdatElster);
            if (nodeElster == null || nodeElster.Count == 0)
            {
                prefix = "elster2002" + ':';
                nodeElster = doc.SelectNodes("//" + prefix + ElsdatElster, nsmgr);
            }

            if (nodeElster == null || nodeElster.Count == 0)
                return doc;

            foreach (XmlNode xmlNode in nodeElster)
            {
                var nodeElstDatenteil = xmlNode.SelectSingleNode(prefix + ElsdatElstDatenteil, nsmgr);
                if (nodeElstDatenteil != null)
                {
                    var nodeNutzdatenblocks = nodeElstDatenteil.SelectNodes(prefix + ElsdatNutzdatenblock, nsmgr);
                    if (nodeNutzdatenblocks == null)
                        return doc;

                    foreach (XmlNode nodeNutzdatenblock in nodeNutzdatenblocks)
                    {
                        if (nodeNutzdatenblock != null)
                        {
                            // Changes must be made in Nutzdaten->NutzdatenHeader
                            var nodeNutzdatenheader = nodeNutzdatenblock.SelectSingleNode(prefix + "NutzdatenHeader", nsmgr);
                            if (nodeNutzdatenheader != null && nodeNutzdatenheader.Attributes != null)
                            {
                                // Change 1: Change version in Nutzdaten->NutzdatenHeader from 11 to 10
                                var versionAttribute = nodeNutzdatenheader.Attributes["version"];
                                if (versionAttribute != null)
                                    versionAttribute.InnerText = "10";

                                var empfaengerNode = nodeNutzdatenheader.SelectSingleNode(prefix + "Empfaenger", nsmgr);
                                if (empfaengerNode != null)
                                {
                                    // The continue moves on to the next Nutzdatenblock, so for
                                    // this block the Hersteller and DatenLieferant steps below are
                                    // skipped.
                                    if (empfaengerNode.Attributes == null)
                                        continue;

                                    var empfaengerAttribute = empfaengerNode.Attributes["id"];
                                    if (empfaengerAttribute != null)
                                    {
                                        if (empfaengerAttribute.Value == "L" && empfaengerNode.InnerText == "NI")
                                        {
                                            empfaengerNode.InnerText = "ND";
                                        }
                                    }
                                }

                                // Change 2: Add Hersteller with ProduktName and ProduktVersion if they don't exist
                                var produktNode = nodeNutzdatenheader.SelectSingleNode(prefix + "Hersteller", nsmgr);
                                if (produktNode == null)
                                {
                                    produktNode = doc.CreateNode(XmlNodeType.Element, "Hersteller", "http://www.elster.de/2002/XMLSchema");
                                    // InsertAfter with a null reference node inserts at the start
                                    // of the header, so when Empfaenger is missing the new
                                    // Hersteller becomes the first child.
                                    nodeNutzdatenheader.InsertAfter(produktNode, empfaengerNode);

                                    var produktNameNode    = doc.CreateNode(XmlNodeType.Element, "ProduktName", "http://www.elster.de/2002/XMLSchema");
                                    var produktVersionNode = doc.CreateNode(XmlNodeType.Element, "ProduktVersion", "http://www.elster.de/2002/XMLSchema");
                                    produktNode.AppendChild(produktNameNode);
                                    produktNode.AppendChild(produktVersionNode);
                                }
                                else
                                {
                                    var produktNameNode    = produktNode.SelectSingleNode(prefix + "ProduktName", nsmgr);
                                    var produktVersionNode = produktNode.SelectSingleNode(prefix + "ProduktVersion", nsmgr);

                                    if (produktNameNode == null)
                                    {
                                        // Four cases: with neither child present both are added in
                                        // order; with only ProduktVersion present, ProduktName is
                                        // inserted before it; with only ProduktName present,
                                        // ProduktVersion is inserted after it; with both present
                                        // nothing changes. Their text is never filled in here.
                                        if (produktVersionNode == null)
                                        {
                                            produktNameNode    = doc.CreateNode(XmlNodeType.Element, "ProduktName", "http://www.elster.de/2002/XMLSchema");
                                            produktVersionNode = doc.CreateNode(XmlNodeType.Element, "ProduktVersion", "http://www.elster.de/2002/XMLSchema");
                                            produktNode.AppendChild(produktNameNode);
                                            produktNode.AppendChild(produktVersionNode);
                                        }
                                        else
                                        {
                                            produktNameNode = doc.CreateNode(XmlNodeType.Element, "ProduktName", "http://www.elster.de/2002/XMLSchema");
                                            produktNode.InsertBefore(produktNameNode, produktVersionNode);
                                        }
                                    }
                                    else
                                    {
                                        if (produktVersionNode == null)
                                        {
                                            produktVersionNode = doc.CreateNode(XmlNodeType.Element, "ProduktVersion", "http://www.elster.de/2002/XMLSchema");
                                            produktNode.InsertAfter(produktVersionNode, produktNameNode);
                                        }
                                    }
                                }

                                // Change 3: Add DatenLieferant
                                // In V10/V01 DatenLieferant is required
                                var datenLieferantNode = nodeNutzdatenheader.SelectSingleNode(prefix + "DatenLieferant", nsmgr);
                                if (datenLieferantNode == null)
                                {
                                    datenLieferantNode = doc.CreateNode(XmlNodeType.Element, "DatenLieferant", "http://www.elster.de/2002/XMLSchema");
                                    // produktNode is never null at this point, since it was either
                                    // found or just created, so DatenLieferant is placed directly
                                    // after Hersteller.
                                    nodeNutzdatenheader.InsertAfter(datenLieferantNode, produktNode);
                                }
                            }
                        }
                    }
                }
            }

            return doc;
        }

        /// <summary>
        /// Converts Elster V11 XmlText in Elster V01/V10 XmlText.
        /// </summary>
        /// <param name="xmlText">Input data.</param>
        /// <returns>Output data in V01/V10.</returns>
        public static string AssureValidElsterNamespaceVersionV01(string xmlText)
        {
            // Null or empty input yields string.Empty.
            if (string.IsNullOrEmpty(xmlText))
                return string.Empty;

            var doc = new XmlDocument();
            // A parse failure returns the input text unchanged instead of throwing, so a caller
            // such as AdjustNamespaceAndVersion gets back the element it passed in.
            try
            {
                doc.LoadXml(xmlText);
            }
            catch (XmlException)
            {
                return xmlText;
            }

            const string namespacePrefixElster2002 = "elster2002" + ":";

            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("elster2002", "http://www.elster.de/2002/XMLSchema");
            nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);

            // Receives the namespace-rewritten text, and both header passes then work on this
            // document rather than on doc.
            var newDoc = new XmlDocument();

            // Three cases: an unqualified Elster root gets the 2002 namespace added, a
            // 2002-qualified root is returned unchanged, and a V11-qualified root has its
            // namespace URI replaced. Any other document is returned as given.
            if (doc.SelectSingleNode("//" + ElsdatElster) == null)
            {
                if (doc.SelectSingleNode("//" + namespacePrefixElster2002 + ElsdatElster, nsmgr) != null)
                {
                    // A root already in the 2002 namespace is returned as the original text, so
                    // neither header pass runs for it.
                    return xmlText;
                }

                var namespacePrefixV11 = ElsterSchemeNameV11 + ':';
                if (doc.SelectSingleNode("//" + namespacePrefixV11 + ElsdatElster, nsmgr) != null)
                {
                    // The replacement runs over the whole serialized text, so every occurrence of
                    // the V11 URI, whether in declarations or in text content, becomes the 2002
                    // URI before reloading.
                    newDoc.LoadXml(doc.OuterXml.Replace(ElsterSchemeContentV11, "http://www.elster.de/2002/XMLSchema"));
                }
                else
                {
                    return xmlText;
                }
            }
            else
            {
                // Only a start tag written exactly as a bare Elster tag gains the default 2002
                // namespace, and because a default namespace is inherited, every unprefixed
                // descendant moves into it too. A root tag carrying attributes does not match and
                // is reloaded unchanged.
                newDoc.LoadXml(doc.OuterXml.Replace("<Elster>", "<Elster xmlns=\"" + "http://www.elster.de/2002/XMLSchema" + "\">"));
            }

            // Both passes run on the rewritten document, the TransferHeader pass first and then
            // the Nutzdaten pass. Each one searches for the root again and uses the unqualified or
            // elster2002 prefix, depending on which form it finds.
            newDoc = AssureValidTransferHeaderForElsterNamespaceVersionV01(newDoc);
            newDoc = AssureValidNutzdatenForElsterNamespaceVersionV01(newDoc);

            return newDoc.OuterXml;
        }

        /// <summary>
        /// Converts Elster V01/V10 XmlText in Elster V11 XmlText.
        /// </summary>
        /// <param name="xmlText">Input data in V01/V10.</param>
        /// <returns>Output data in V11.</returns>
        public static string AssureValidElsterNamespaceVersionV11(string xmlText)
        {
            // Null or empty input yields string.Empty; malformed XML is caught just below and
            // returned as given.
            if (string.IsNullOrEmpty(xmlText))
                return string.Empty;

            var doc = new XmlDocument();
            try
            {
                doc.LoadXml(xmlText);
            }
            catch (XmlException)
            {
                return xmlText;
            }

            const string namespacePrefixElster2002 = "elster2002" + ":";

            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("elster2002", "http://www.elster.de/2002/XMLSchema");
            nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);

            var newDoc = new XmlDocument();

            // Unlike the V01 converter, this one sends all three recognized root forms through the
            // header passes. A 2002-qualified root has the 2002 URI replaced by the V11 URI
            // throughout the text, a V11-qualified root is reloaded with the same URI, and a bare
            // Elster start tag gets the V11 default namespace.
            if (doc.SelectSingleNode("//" + ElsdatElster) == null)
            {
                var namespacePrefixV11 = ElsterSchemeNameV11 + ':';

                if (doc.SelectSingleNode("//" + namespacePrefixElster2002 + ElsdatElster, nsmgr) != null)
                {
                    // Whole-text replacement: every occurrence of the 2002 URI, including any in
                    // text content, becomes the V11 URI.
                    newDoc.LoadXml(doc.OuterXml.Replace("http://www.elster.de/2002/XMLSchema", ElsterSchemeContentV11));
                }
                else if (doc.SelectSingleNode("//" + namespacePrefixV11 + ElsdatElster, nsmgr) != null)
                {
                    newDoc.LoadXml(doc.OuterXml.Replace(ElsterSchemeContentV11, ElsterSchemeContentV11));
                }
                else
                {
                    return xmlText;
                }
            }
            else
            {
                newDoc.LoadXml(doc.OuterXml.Replace("<Elster>", "<Elster xmlns=\"" + ElsterSchemeContentV11 + "\">"));
            }

            // The TransferHeader pass runs first, then the Nutzdaten pass. The Nutzdaten pass
            // returns an empty document when it finds no Elster element, in which case this method
            // returns an empty string.
            newDoc = AssureValidTransferHeaderForElsterNamespaceVersionV11(newDoc);
            newDoc = AssureValidNutzdatenForElsterNamespaceVersionV11(newDoc);

            return newDoc.OuterXml;
        }

        /// <summary>
        /// Returns the result of LstbProtocolTransformer.TransformFromV6ToV3ForNamespaceV01 for the
        /// given protocol without further processing.
        /// </summary>
        public static string AssembleV01LstbProtocol(string protocol)
        {
            return LstbProtocolTransformer.TransformFromV6ToV3ForNamespaceV01(protocol);
        }

        #endregion

        /// <summary>
        /// Assure EBalance Namespace Version 2016
        /// </summary>
        /// <param name="xmlText">XML input buffer</param>
        /// <returns>Converted XML buffer</returns>
        public static string AssureValidEbalanceNamespace2016(string xmlText)
        {
            // A plain string replacement over the whole text, so every occurrence of the 2009 URI
            // changes, including in attribute values and text content; a null xmlText throws
            // NullReferenceException.
            return xmlText.Replace(ElsterEbalanceSchemeContent2009, ElsterEbalanceSchemeContent2016);
        }

        /// <summary>
        /// Assure Elster Datenabholung Namespace Version 31
        /// </summary>
        /// <param name="doc">XML document</param>
        /// <param name="taxData">Tax data node</param>
        /// <param name="scheme">Scheme string with prefix</param>
        /// <param name="nsmgr">Namespaces of prefixes</param>
        /// <returns>Converted XmlNode</returns>
        public static XmlNode AssureElsterDatenabholungVersion31(XmlDocument doc, XmlNode taxData, string scheme,
                                                                 XmlNamespaceManager nsmgr)
        {
            // Starting the path with "//" makes XPath search the whole document that contains
            // taxData, not just its subtree, so the first DatenTeil in document order is used. The
            // scheme argument is a prefix including its colon, and it must already be registered
            // on nsmgr, otherwise the XPath call throws.
            var nodeElstDatenteil = taxData.SelectSingleNode("//" + scheme + ElsdatElstDatenteil, nsmgr);
            if (nodeElstDatenteil != null)
            {
                // Change 1: Elster Value DatAbhV31
                var lstNutzdatenblock = nodeElstDatenteil.SelectNodes(scheme + ElsdatNutzdatenblock, nsmgr);
                if (lstNutzdatenblock != null)
                {
                    // Registers the DatAbhV31 prefix on the caller's namespace manager, so the
                    // mapping stays in place after this method returns.
                    nsmgr.AddNamespace(ElsterSchemeNameDatenAbholungV31, ElsterSchemeContentDatenAbholungV31);
                    var schemeDatAbhV31 = ElsterSchemeNameDatenAbholungV31 + ':';

                    foreach (XmlNode ndNutzdatenblock in lstNutzdatenblock)
                    {
                        var lstNutzdaten = ndNutzdatenblock.SelectNodes(scheme + ElsdatNdblckNutzdaten, nsmgr);
                        if (lstNutzdaten != null)
                        {
                            foreach (XmlNode ndNutzdaten in lstNutzdaten)
                            {
                                var ndAbh = ndNutzdaten.SelectSingleNode(scheme + ElsdatNdblckNdDatenabholung, nsmgr);
                                if (ndAbh != null)
                                {
                                    var attribs = ndAbh.Attributes;
                                    if (attribs != null)
                                    {
                                        var bChangeXmlns = false;
                                        // Sets every attribute named xmlns to the V31 URI, or
                                        // appends one if none exists. Only the attribute value
                                        // changes, which alters the serialized default namespace
                                        // declaration of the Datenabholung element.
                                        for (var i = 0; i < attribs.Count; i++)
                                        {
                                            if (attribs.Item(i).Name == "xmlns")
                                            {
                                                attribs.Item(i).InnerText = ElsterSchemeContentDatenAbholungV31;
                                                bChangeXmlns = true;
                                            }
                                        }

                                        if (!bChangeXmlns)
                                        {
                                            var attribTemp = doc.CreateAttribute("xmlns");
                                            attribTemp.InnerText = ElsterSchemeContentDatenAbholungV31;
                                            attribs.Append(attribTemp);
                                        }

                                        // Change 2: Attribute version beginning with 31
                                        /*  DatenAbhV3 Schema
                                        <xs:simpleType name="NutzdatenHeaderVersionType">
                                          <xs:restriction base="xs:nonNegativeInteger">
                                            <xs:minInclusive value="7"/>
                                            <xs:maxInclusive value="31"/>
                                            <xs:enumeration value="7"/>
                                            <xs:enumeration value="8"/>
                                            <xs:enumeration value="9"/>
                                            <xs:enumeration value="10"/>
                                            <xs:enumeration value="11"/>
                                            <xs:enumeration value="12"/>
                                            <xs:enumeration value="17"/>
                                            <xs:enumeration value="31"/>
                                          </xs:restriction>
                                        </xs:simpleType>
                                        */
                                        var nodeAttrib = doc.CreateAttribute("version", ElsterSchemeContentDatenAbholungV31);
                                        // Version mapping: 7, 8, 9, 10, 12 and 17 become 31, so
                                        // version="10" turns into version="31", while 11, 31 and
                                        // any other value are left as they are. A missing version
                                        // attribute is not added.
                                        for (var i = 0; i < attribs.Count; i++)
                                        {
                                            if (attribs.Item(i).Name == "version")
                                            {
                                                nodeAttrib = (XmlAttribute)attribs.Item(i);

                                                // Changes the version if the former version is older than 31
                                                if (nodeAttrib.InnerText == "7" || nodeAttrib.InnerText == "8"  ||
                                                    nodeAttrib.InnerText == "9" || nodeAttrib.InnerText == "10" ||
                                                    nodeAttrib.InnerText == "12" || nodeAttrib.InnerText == "17")
                                                {
                                                    nodeAttrib.InnerText = "31";
                                                }
                                            }
                                        }

                                        // The Abholung child is looked up with the DatAbhV31
                                        // prefix, so it is found only when its namespace URI is
                                        // the V31 one.
                                        var ndDaten = ndAbh.SelectSingleNode(schemeDatAbhV31 +
                                                                             ElsdatNdblckNdDatenabholungAbh, nsmgr);
                                        if (ndDaten != null)
                                        {
                                            var attribsDaten = ndDaten.Attributes;
                                            if (attribsDaten != null)
                                            {
                                                var attribEncoding = doc.CreateAttribute("", "encoding", null);
                                                attribEncoding.InnerText = "UTF-8";
                                                // Adds encoding="UTF-8" with no namespace to
                                                // Abholung. XmlAttributeCollection.Append replaces
                                                // an existing attribute of the same name rather than
                                                // adding a second one.
                                                attribsDaten.Append(attribEncoding);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The same node that came in is returned, modified in place.
            return taxData;
        }

        /// <summary>
        /// Assure Elster Datenabholung Namespace Version 17
        /// </summary>
        /// <param name="doc">XML document</param>
        /// <param name="taxData">Tax data node</param>
        /// <param name="scheme">Scheme string with prefix</param>
        /// <param name="nsmgr">Namespaces of prefixes</param>
        /// <returns>Converted XmlNode</returns>
        public static XmlNode AssureElsterDatenabholungVersion17(XmlDocument doc, XmlNode taxData, string scheme,
                                                                 XmlNamespaceManager nsmgr)
        {
            // Same steps as the V31 method, but with the V17 URI and prefix: DatenTeil is searched
            // across the whole document, and the DatAbhV17 prefix is added to the caller's
            // namespace manager.
            var nodeElstDatenteil = taxData.SelectSingleNode("//" + scheme + ElsdatElstDatenteil, nsmgr);
            if (nodeElstDatenteil != null)
            {
                // Change 1: Elster Value DatAbhV17
                var lstNutzdatenblock = nodeElstDatenteil.SelectNodes(scheme + ElsdatNutzdatenblock, nsmgr);
                if (lstNutzdatenblock != null)
                {
                    nsmgr.AddNamespace(ElsterSchemeNameDatenAbholungV17, ElsterSchemeContentDatenAbholungV17);
                    var schemeDatAbhV17 = ElsterSchemeNameDatenAbholungV17 + ':';

                    foreach (XmlNode ndNutzdatenblock in lstNutzdatenblock)
                    {
                        var lstNutzdaten = ndNutzdatenblock.SelectNodes(scheme + ElsdatNdblckNutzdaten, nsmgr);
                        if (lstNutzdaten != null)
                        {
                            foreach (XmlNode ndNutzdaten in lstNutzdaten)
                            {
                                var ndAbh = ndNutzdaten.SelectSingleNode(scheme + ElsdatNdblckNdDatenabholung, nsmgr);
                                if (ndAbh != null)
                                {
                                    var attribs = ndAbh.Attributes;
                                    if (attribs != null)
                                    {
                                        var bChangeXmlns = false;
                                        for (var i = 0; i < attribs.Count; i++)
                                        {
                                            if (attribs.Item(i).Name == "xmlns")
                                            {
                                                attribs.Item(i).InnerText = ElsterSchemeContentDatenAbholungV17;
                                                bChangeXmlns = true;
                                            }
                                        }

                                        if (!bChangeXmlns)
                                        {
                                            var attribTemp = doc.CreateAttribute("xmlns");
                                            attribTemp.InnerText = ElsterSchemeContentDatenAbholungV17;
                                            attribs.Append(attribTemp);
                                        }

                                        // Change 2: Attribute version beginning with 8
                                        /*  DatenAbhV2 Schema
                                        <xs:simpleType name="NutzdatenHeaderVersionType">
                                          <xs:restriction base="xs:nonNegativeInteger">
                                            <xs:minInclusive value="7"/>
                                            <xs:maxInclusive value="17"/>
                                            <xs:enumeration value="7"/>
                                            <xs:enumeration value="8"/>
                                            <xs:enumeration value="9"/>
                                            <xs:enumeration value="10"/>
                                            <xs:enumeration value="11"/>
                                            <xs:enumeration value="12"/>
                                            <xs:enumeration value="17"/>
                                          </xs:restriction>
                                        </xs:simpleType>
                                        */
                                        var nodeAttrib = doc.CreateAttribute("version", ElsterSchemeContentDatenAbholungV17);
                                        // Version mapping: 7, 8, 9, 10 and 12 become 17, so
                                        // version="9" turns into version="17", while 11, 17 and
                                        // any other value stay unchanged.
                                        for (var i = 0; i < attribs.Count; i++)
                                        {
                                            if (attribs.Item(i).Name == "version")
                                            {
                                                nodeAttrib = (XmlAttribute)attribs.Item(i);

	                                            // Changes the version if the former version is older than 17
                                                if (nodeAttrib.InnerText == "7" || nodeAttrib.InnerText == "8" ||
                                                    nodeAttrib.InnerText == "9" || nodeAttrib.InnerText == "10" ||
                                                    nodeAttrib.InnerText == "12")
                                                {
                                                    nodeAttrib.InnerText = "17";
                                                }
                                            }
                                        }

                                        // Only an Abholung in the V17 namespace matches, and it
                                        // receives encoding="UTF-8" with no namespace.
                                        var ndDaten = ndAbh.SelectSingleNode(schemeDatAbhV17 +
                                                                             ElsdatNdblckNdDatenabholungAbh, nsmgr);
                                        if (ndDaten != null)
                                        {
                                            var attribsDaten = ndDaten.Attributes;
                                            if (attribsDaten != null)
                                            {
                                                var attribEncoding = doc.CreateAttribute("", "encoding", null);
                                                attribEncoding.InnerText = "UTF-8";
                                                attribsDaten.Append(attribEncoding);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return taxData;
        }

        /// <summary>
        /// Assure Elster Datenabholung Namespace Version 17
        /// </summary>
        /// <param name="protocol">Elster protocol</param>
        /// <returns>Converted protocol</returns>
        public static string AssureElsterDatenabholungVersion17(string protocol)
        {
            // A null or empty protocol yields string.Empty.
            if (string.IsNullOrEmpty(protocol))
                return string.Empty;

            string retValue;
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(protocol);

                var nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
                var schemeElsterV11 = ElsterSchemeNameV11 + ':';

                // Without "//", this matches only a root element Elster in the V11 namespace. If
                // the root is anything else the result is null, the call below then throws
                // NullReferenceException on taxData, and the catch returns the protocol unchanged.
                var nodeElster = doc.SelectSingleNode(schemeElsterV11 + ElsdatElster, nsmgr);

                // This is the OuterXml of the root element rather than of the document, so the
                // returned text has no XML declaration.
                retValue = AssureElsterDatenabholungVersion17(doc, nodeElster, schemeElsterV11, nsmgr).OuterXml;
            }
            catch (Exception)
            {
                // Any failure, from parsing through the rewrite, returns the original protocol
                // text.
                return protocol;
            }

            return retValue;
        }

        #region needed for Eric 22.2.2.232476 and higher
        /// <summary>
        /// Format numbers according to the data
        /// </summary>
        /// <param name="objectAsString">Parsed object to string</param>
        /// <param name="xmlValue">Tax value</param>
        /// <returns>Formatted number string</returns>
        public static string FormatNumbersProperly(string objectAsString, object xmlValue)
        {
            // Only LStA data of version 2021 or later is reformatted. DatenArt "LStA" with version
            // "2021" goes to FormatLstaCodeNumbersProperly. Version "2020", a missing version
            // (read as 0), or DatenArt "lsta" returns objectAsString unchanged, since Equals
            // compares case-sensitively.
            if (GetElsterDatenArt(xmlValue).Equals("LStA") &&
                (GetElsterLstaVersion(xmlValue) >= 2021))
            {
                return FormatLstaCodeNumbersProperly(objectAsString);
            }

            return objectAsString;
        }

        /// <summary>
        /// Round numbers according to the data
        /// </summary>
        /// <param name="xmlValue">Tax value</param>
        public static void RoundNumbersProperly(object xmlValue)
        {
            // Same gate as FormatNumbersProperly. When it holds, RoundLstaCodeNumbersToDecimal
            // receives xmlValue itself, since this method returns nothing.
            if (GetElsterDatenArt(xmlValue).Equals("LStA") &&
                (GetElsterLstaVersion(xmlValue) >= 2021))
            {
                RoundLstaCodeNumbersToDecimal(xmlValue);
            }
        }

        /// <summary>
        /// Obtain the Elster data fromt he transfer header
        /// </summary>
        /// <param name="xmlValue">Elster object</param>
        /// <returns>Elster value</returns>
        private static string GetElsterDatenArt(object xmlValue)
        {
            // Reads xmlValue.TransferHeader.DatenArt by reflection, so any type with those public
            // properties works. A missing property makes GetProperty return null and the following
            // GetValue call throw, and a null value throws in the same way; every such exception
            // yields string.Empty.
            try
            {
                var transferHeader = xmlValue.GetType().GetProperty("TransferHeader").GetValue(xmlValue, null);
                return transferHeader.GetType().GetProperty("DatenArt").GetValue(transferHeader, null).ToString();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Obtain the Elster version from the Lohnsteueranmeldung element
        /// </summary>
        /// <param name="xmlValue">Elster object</param>
        /// <returns>Elster value</returns>
        private static int GetElsterLstaVersion(object xmlValue)
        {
            // The element comes from GetAnmeldungssteuern, and its version member is read
            // dynamically. int.Parse needs a plain integer string such as "2021". Any failure,
            // including a missing member or text like "2021a", yields 0, which keeps the 2021
            // check false.
            try
            {
                dynamic anmeldungssteuern = GetAnmeldungssteuern(xmlValue);
                return int.Parse(anmeldungssteuern.version.ToString());
            }
            catch (Exception)
            {
                return 0;
            }
        }
        #endregion
    }
}
