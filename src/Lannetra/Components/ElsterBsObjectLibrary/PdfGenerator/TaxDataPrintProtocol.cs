/*
 * Loads a protocol XML string and serves values from it through three nested cursors.
 * XMLLoop("Nutzdatenblock") steps through the Nutzdatenblock elements under DatenTeil,
 * XMLLoop("Arbeitgeber") through the child nodes of the current block's Aenderungsliste, and
 * XMLLoop("Arbeitnehmer") through the Arbeitnehmer elements of the current Arbeitgeber. Advancing
 * an outer cursor clears the inner cursors and the cached nodes. GetString and the other getters
 * read relative to the nodes the cursors point at. Nutzdaten and NutzdatenHeader dereference the
 * current block, so a block must be selected before any getter that reaches them runs.
 */
using System;

using System.Globalization;
using System.Xml;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
    /** @brief Implementierung des Abgabeprotokolls für das OS-Reporting.
     *
     *  Über das Abgabeprotokoll können die ECR-Daten an das OS-Reporting zur Drucklaufzeit
     *  zur Verfügung gestellt werden.
     */
    internal class TaxDataPrintProtocol
    {
        #region Memberfunktionen
        /// <summary>
        /// Maps the fixed prefixes ns11, ns10, ns2, schemeElsterYr, nsAbholungV31 and nsAbholungV17
        /// to their namespaces; every prefixed XPath in this class depends on it.
        /// </summary>
        private readonly XmlNamespaceManager _nsmgrProtocol;			

        #endregion

        #region Membervariable

        private readonly XmlDocument _docProtocol = new XmlDocument();

        /// <summary>
        /// Per-block caches, filled on first access by the properties below and cleared by XMLLoop
        /// when the next Nutzdatenblock is selected.
        /// </summary>
        private XmlNode _nodeNutzdaten ;
        private XmlNode _nodeNutzdatenHeader ;
        /// <summary>
        /// Cursor positions at each level; null means the loop at that level has not started.
        /// </summary>
        private XmlNode _nodeCurrentNutzdatenblock ;
        private XmlNode _nodeAenderungsliste ;
        private XmlNode _nodeCurrentArbeitgeber ;
        private XmlNode _nodeCurrentArbeitnehmer ;
        private XmlNode _nodeElstam;            // Der Elstam-Knoten anhand der noch genutzt werden kann, falls kein StSt Knoten enthalten ist

        /// <summary>
        /// Index of the next node each loop will take, incremented right after the node at that
        /// index is taken.
        /// </summary>
        private int Nutzdatenblock { get; set; }
        private int Arbeitgeber { get; set; }
        private int Arbeitnehmer { get; set; }
        private XmlNodeList NodeListArbeitnehmer { get; set; }
        private XmlNodeList NodeListNutzdatenblock { get; set; }

        /// <summary>
        /// Prefixes for the Arbeitgeber and Arbeitnehmer lookups. The Aenderungsliste property
        /// replaces both with "ns2" when the list is not found under ns11, and nothing in this
        /// class sets them back.
        /// </summary>
        private string _namespaceIdent = "ns11";
        private string _namespaceIdentNodeElstam = "ns10";

        /// <summary>
        /// Name prefixes put in front of every Arbeitgeber or Arbeitnehmer tag. They are empty by
        /// default and become "AG-" and "AN-" after the ns2 switch, so tag "Name" is then looked up
        /// as "ns2:AG-Name".
        /// </summary>
        private string _verfahrenshinweisPrefixAg = string.Empty;
        private string _verfahrenshinweisPrefixAn = string.Empty;


        #endregion

        /// <summary>
        /// </summary>
        /// <param name="szProtocolXml">Das übergebene Abgabeprotokoll als XML-String</param>
        public TaxDataPrintProtocol(string szProtocolXml)
        {			
            try
            {
                // Any exception raised while loading or registering the namespaces is caught, and
                // the object is still created.
                _docProtocol.LoadXml(szProtocolXml);

                _nsmgrProtocol = new XmlNamespaceManager(_docProtocol.NameTable);
                _nsmgrProtocol.AddNamespace("ns11", "http://www.elster.de/elo2/datenuebermittler");
                _nsmgrProtocol.AddNamespace("ns10", "http://www.elster.de/elo2/datenuebermittler/Steuerdaten");
                _nsmgrProtocol.AddNamespace("ns2", "http://www.elster.de/elo2/datenuebermittler/aenderungsliste/2015");
                _nsmgrProtocol.AddNamespace("schemeElsterYr", "http://www.elster.de/elsterxml/schema/v11");
                _nsmgrProtocol.AddNamespace("nsAbholungV31", "http://finkonsens.de/elster/elsterdatenabholung/v3");
                _nsmgrProtocol.AddNamespace("nsAbholungV17", "http://finkonsens.de/elster/elsterdatenabholung/v2");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the art attribute, followed by month/year when laufendeNummer is present. For
        /// art "X" and laufendeNummer "123407…" the result is "X 7/1234", since int.Parse drops the
        /// month's leading zero. laufendeNummer must start with six digits, or Substring or
        /// int.Parse throws.
        /// </summary>
        public string GetListenArt()
        {
            string szRet = GetAenderungslisteAttribute("art");

            string szLaufendeNummer = GetAenderungslisteAttribute("laufendeNummer");

            if (!string.IsNullOrEmpty(szLaufendeNummer))
            {
                int lJahr = int.Parse(szLaufendeNummer.Substring(0, 4));
                int lMonat = int.Parse(szLaufendeNummer.Substring(4, 2));

                szRet = string.Format("{0} {1}/{2}", szRet, lMonat, lJahr);
            }

            return szRet;

        }

        public string GetDatenLieferant()
        {
            string szRet = string.Empty;
            
            // Requires a current block. Returns the text before the first ';', so "abc;def" gives
            // "abc", and text without ';' gives an empty string.
            XmlNode nodeTmp = NutzdatenHeader.SelectSingleNode("schemeElsterYr:DatenLieferant", _nsmgrProtocol);
            if (nodeTmp != null)
            {
                int lFind = nodeTmp.InnerText.IndexOf(';');
                if (lFind >= 0)
                    szRet = nodeTmp.InnerText.Substring(0, lFind);

            }
            return szRet;
        }

        /// <summary>
        /// Reads stnrAG from the current Arbeitgeber, so an Arbeitgeber loop must already have
        /// selected one.
        /// </summary>
        public string GetSteuernummerAG()
        {
            return GetArbeitgeberAttribute("stnrAG");
        }

        /// <summary>
        /// Only tags starting with "Anfrage/" give a value: the rest names an attribute of the
        /// Anfrage element under Datenabholung, so "Anfrage/x" reads attribute x. Requires a
        /// current block, because it goes through Nutzdaten.
        /// </summary>
        public string GetDatenabholungElement(string tag)
        {
            string szRet = string.Empty;
            XmlNode nodeData = Nutzdaten.SelectSingleNode("schemeElsterYr:Datenabholung", _nsmgrProtocol);
            if (nodeData != null)
            {
                //Shorten the search to just the substring
                string myTag = tag;
                if (tag.StartsWith("Anfrage/"))
                {  //Shorten Tag check
                    int pos = "Anfrage/".Length;
                    myTag = tag.Substring(pos);

                    XmlNode anfrageNode = nodeData.SelectSingleNode("schemeElsterYr:Anfrage", _nsmgrProtocol);
                    if ((anfrageNode != null) && (anfrageNode.Attributes != null))
                    {
                        XmlAttribute attribute = anfrageNode.Attributes[myTag];
                        if (attribute != null)
                            szRet = attribute.InnerText;
                    }
                }
            }
            return szRet;
        }

        /// <summary>
        /// Advances the cursor named by tag and returns true when it now points at a node; unknown
        /// tags return false and change nothing.
        /// </summary>
        public bool XMLLoop(string tag)
        {
            bool res = false;

            switch (tag)
            {
                case "Nutzdatenblock":
                    {
                        // A null current block means the loop has not started, so the counter and
                        // the inner cursors start over.
                        if (_nodeCurrentNutzdatenblock == null)
                        {
                            Nutzdatenblock = 0;
                            NodeListArbeitnehmer = null;
                            _nodeCurrentArbeitgeber = null;
                        }

                        // Taking a block clears the inner cursors and the per-block caches, so
                        // Nutzdaten, NutzdatenHeader and Aenderungsliste are looked up again in
                        // the new block. After the last block the call returns false and the last
                        // block stays current.
                        if (Nutzdatenblockliste != null && Nutzdatenblock < Nutzdatenblockliste.Count)
                        {
                            _nodeCurrentNutzdatenblock = Nutzdatenblockliste[Nutzdatenblock];
                            Nutzdatenblock++;

                            NodeListArbeitnehmer = null;
                            _nodeCurrentArbeitgeber = null;
                            _nodeAenderungsliste  = null;
                            _nodeNutzdaten = null;
                            _nodeNutzdatenHeader = null;
                            Arbeitgeber = 0;

                            if (Nutzdatenblock <= Nutzdatenblockliste.Count)
                                res = true;
                        }
                    }
                    break;
                case "Arbeitgeber":
                    {
                        // XMLLoop("Nutzdatenblock") sets the Arbeitgeber node to null, so each new
                        // block starts again at its first Arbeitgeber.
                        if (_nodeCurrentArbeitgeber == null)
                        {
                            Arbeitgeber = 0;
                            NodeListArbeitnehmer = null;
                        }

                        // Every child node of the Aenderungsliste counts as one Arbeitgeber, in
                        // document order. Reading Aenderungsliste here also settles the namespace
                        // prefixes that the Arbeitnehmer lookups use.
                        if (Aenderungsliste != null && Arbeitgeber < Aenderungsliste.ChildNodes.Count)
                        {
                            _nodeCurrentArbeitgeber = Aenderungsliste.ChildNodes[Arbeitgeber];
                            // Clearing the Arbeitnehmer node and list makes the next Arbeitnehmer
                            // loop start at index 0 under the new Arbeitgeber.
                            _nodeCurrentArbeitnehmer = null;

                            NodeListArbeitnehmer = null ;

                            Arbeitgeber++;          // Zum nächsten wechseln

                            if (Arbeitgeber <= Aenderungsliste.ChildNodes.Count)
                                res = true;
                        }
                    }
                    break;
                case "Arbeitnehmer":
                    {

                        // Without a current Arbeitgeber this case returns false.
                        if (_nodeCurrentArbeitgeber != null)
                        {
                            if (_nodeCurrentArbeitnehmer == null)
                                Arbeitnehmer = 0;

                            if (NodeListArbeitnehmer == null)
                            {
                                // Built once for each Arbeitgeber, using the _namespaceIdent
                                // prefix in effect at that moment.
                                NodeListArbeitnehmer = _nodeCurrentArbeitgeber.SelectNodes(string.Format(CultureInfo.CurrentCulture, "{0}:Arbeitnehmer", _namespaceIdent), _nsmgrProtocol);
                            }

                            if (NodeListArbeitnehmer != null && Arbeitnehmer < NodeListArbeitnehmer.Count)
                            {
                                _nodeCurrentArbeitnehmer = NodeListArbeitnehmer[Arbeitnehmer];
                                // The ELStAM child of each Arbeitnehmer is cached for the fallback
                                // reads in GetArbeitnehmerElement, and is null when the
                                // Arbeitnehmer has none.
                                _nodeElstam = _nodeCurrentArbeitnehmer.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}:ELStAM", _namespaceIdentNodeElstam), _nsmgrProtocol);
                                Arbeitnehmer++;

                                if (Arbeitnehmer <= NodeListArbeitnehmer.Count)
                                    res = true;
                            }
                        }
                    }
                    break;
            }

            return res;
        }

        #region Zugriffsfunitonen

        /// <summary>
        /// Routes by path prefix: for example, "Datenabholung/Anfrage/x" reads attribute x of the
        /// Anfrage element, and "Arbeitgeber/" or "Arbeitnehmer/" tags read from the current node
        /// at that level. TransferTicket and NutzdatenTicket come from Aenderungsliste attributes
        /// only when no branch above gave a value. Unmatched tags give an empty string.
        /// </summary>
        public string GetString (string tag)
        {
            int pos = 0;
            string szRet = string.Empty;

            //Shorten the search to just the substring
            if (tag.StartsWith("Datenabholung/"))
            {
                pos = "Datenabholung/".Length;
                string myTag = tag.Substring(pos);
                szRet = GetDatenabholungElement(myTag);
            }

            if (tag.StartsWith("Arbeitgeber/"))
            {
                // Element im Arbeitgeber Knoten finden
                pos = "Arbeitgeber/".Length;
                string myTag = tag.Substring(pos);
                szRet = GetArbeitgeberElement(myTag);
            }
            else if (tag.StartsWith("Arbeitnehmer/"))
            {
                // Element im Arbeitnehmer Knoten finden
                pos = "Arbeitnehmer/".Length;
                string myTag = tag.Substring(pos);

                szRet = GetArbeitnehmerElement(myTag);
            }

            if (string.IsNullOrEmpty(szRet))
            {               

                switch (tag)
                {
                    case "TransferTicket":
                        szRet = GetAenderungslisteAttribute("transferTicket");
                        break;
                    case "NutzdatenTicket":
                        szRet = GetAenderungslisteAttribute("nutzdatenTicket");
                        break;
                }            
            }

            return szRet;
        }

        /// <summary>
        /// Empty when there is no current block, no Aenderungsliste or no such attribute.
        /// </summary>
        private string GetAenderungslisteAttribute(string szAttribute)
        {
            string szRet = string.Empty;

            if (Aenderungsliste != null && Aenderungsliste.Attributes != null)
            {
                    XmlAttribute attribute = Aenderungsliste.Attributes[szAttribute];
                    if (attribute != null)
                        szRet = attribute.InnerText;
            }

            return szRet;
        }

        /// <summary>
        /// Empty when no Arbeitgeber is current or the attribute is missing.
        /// </summary>
        private string GetArbeitgeberAttribute(string szAttribute)
        {
            string szRet = string.Empty;

            if (_nodeCurrentArbeitgeber != null && _nodeCurrentArbeitgeber.Attributes != null)
            {
                XmlAttribute attribute = _nodeCurrentArbeitgeber.Attributes[szAttribute];
                if (attribute != null)
                    szRet = attribute.InnerText;
            }

            return szRet;
        }

        private string GetArbeitnehmerAttribute(string szAttribute)
        {
            string szRet = string.Empty;

            if (_nodeCurrentArbeitnehmer != null && _nodeCurrentArbeitnehmer.Attributes != null)
            {
                XmlAttribute attribute = _nodeCurrentArbeitnehmer.Attributes[szAttribute];
                if (attribute != null)
                    szRet = attribute.InnerText;
            }

            return szRet;
        }


        /// <summary>
        /// Alle <ELStAM-Eigenschaften> abfragen. Diese sind nicht mehr im StSt-Element enthalten
        /// </summary>
        /// <param name="szAttribute">der Name des Attributes</param>
        /// <returns>Namen</returns>
        private string GetElstamAttribute(string szAttribute)
        {
            string szRet = string.Empty;

            if (_nodeElstam != null && _nodeElstam.Attributes != null)
            {
                XmlAttribute attribute = _nodeElstam.Attributes[szAttribute];
                if (attribute != null)
                    szRet = attribute.InnerText;
            }
            return szRet;
        }

        /// <summary>
        /// Alle <ELStAM-Eigenschaften> abfragen. Diese sind nicht mehr im StSt-Element enthalten
        /// </summary>
        /// <param name="szElement">Der Tagname</param>
        /// <param name="szAttribute">Die Eingeschaft von dem Element m0/-Wert, aus der Wert gelesen werden soll</param>
        /// <returns>Der fehormatierte Wert</returns>
        private string GetElstamElement(string szElement, string szAttribute)
        {
            string szRet = string.Empty;

            if (_nodeElstam != null)
            {
                // The element name takes the ELStAM prefix, which is ns10 or, after the switch,
                // ns2; the value is the named attribute of that element.
                XmlNode nodeTmp = _nodeElstam.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}:{1}", _namespaceIdentNodeElstam, szElement), _nsmgrProtocol);
                if (nodeTmp != null && nodeTmp.Attributes != null)
                {
                    XmlAttribute attribute = nodeTmp.Attributes[szAttribute];
                    if (attribute != null)
                        szRet = attribute.InnerText;
                }
            }
            return szRet;
        }

        private string GetArbeitgeberElement(string szTag)
        {
            string szRet = string.Empty;

            if (_nodeCurrentArbeitgeber != null)
            {
                // Looks up prefix, AG prefix and tag under the current Arbeitgeber and returns its
                // text. For Verfahrenshinweis it returns "code - message" from the attributes, so
                // code "C1" and message "m" give "C1 - m"; a missing attribute leaves its side
                // empty.
                XmlNode nodeTmp = _nodeCurrentArbeitgeber.SelectSingleNode(string.Format(CultureInfo.CurrentCulture,"{0}:{1}{2}", _namespaceIdent, _verfahrenshinweisPrefixAg, szTag), _nsmgrProtocol);
                if (nodeTmp != null)
                {
                    if (szTag == "Verfahrenshinweis")
                    {
                        // Spezialfall Verfahrenshinweis
                        string szCode = string.Empty;
                        string szMessage = string.Empty;

                        if (nodeTmp.Attributes != null)
                        {
                            XmlAttribute attribute = nodeTmp.Attributes["message"];
                            if (attribute != null)
                                szMessage = attribute.InnerText;

                            attribute = nodeTmp.Attributes["code"];
                            if (attribute != null)
                                szCode = attribute.InnerText;

                            szRet = string.Format("{0} - {1}", szCode, szMessage);
                        }

                    }
                    else
                        szRet = nodeTmp.InnerText;
                }
            }

            return szRet;
        }

        private string GetArbeitnehmerElement(string szTag)
        {
            string szRet = string.Empty;

            if (_nodeCurrentArbeitnehmer != null)
            {
                // IDNR ist ein Sonderfall, da es ein Attribute ist
                if (szTag == "idnr")
                {
                    szRet = GetArbeitnehmerAttribute(szTag);
                }
                else
                {
                    // Tried first with the ELStAM prefix, then with _namespaceIdent, both with the
                    // AN prefix in front of the tag; only when neither exists do the ELStAM
                    // fallbacks below apply.
                    XmlNode nodeTmp = _nodeCurrentArbeitnehmer.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}:{1}{2}", _namespaceIdentNodeElstam, _verfahrenshinweisPrefixAn, szTag), _nsmgrProtocol) ??
                                      _nodeCurrentArbeitnehmer.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}:{1}{2}", _namespaceIdent, _verfahrenshinweisPrefixAn, szTag), _nsmgrProtocol);
                    if (nodeTmp != null)
                    {
                        // Same "code - message" format as for the Arbeitgeber.
                        if (szTag == "Verfahrenshinweis")
                        {
                            // Spezialfall Verfahrenshinweis
                            string szCode = string.Empty;
                            string szMessage = string.Empty;

                            if (nodeTmp.Attributes != null)
                            {
                                XmlAttribute attribute = nodeTmp.Attributes["message"];
                                if (attribute != null)
                                    szMessage = attribute.InnerText;

                                attribute = nodeTmp.Attributes["code"];
                                if (attribute != null)
                                    szCode = attribute.InnerText;

                                szRet = string.Format("{0} - {1}", szCode, szMessage);
                            }

                        }
                        else
                            szRet = nodeTmp.InnerText;
                    }
                    else
                    {
                         // Jetzt noch die Eigenschaften, welche mehr so in der ELStAM sind
                        switch (szTag)
                        {
                            case "gueltigAb":
                                {
                                    // Reorders the characters from yyyyMMdd to dd.MM.yyyy, so
                                    // "12345678" gives "78.56.1234". A non-blank value shorter
                                    // than eight characters makes Substring throw.
                                    string szValue = GetElstamAttribute(szTag);
                                    if (!string.IsNullOrWhiteSpace(szValue))
                                        szRet = string.Format("{0}.{1}.{2}", szValue.Substring(6, 2), szValue.Substring(4, 2), szValue.Substring(0, 4));
                                }
                                break;
                            // Each of these ELStAM elements carries its value in one attribute:
                            // nummer, wert or anzahl.
                            case "Steuerklasse":
                                {
                                    szRet = GetElstamElement(szTag, "nummer");                                    
                                }
                                break;
                            case "Faktor":
                                {
                                    szRet = GetElstamElement(szTag, "wert");
                                }
                                break;
                            case "Kinderfreibetrag":
                                {
                                    szRet = GetElstamElement(szTag, "anzahl");
                                }
                                break;

                            case "Kirchensteuer":
                                {
                                    // A missing value is shown as "-" instead of being left blank,
                                    // both here and for KirchensteuerEhegatte.
                                    szRet = GetElstamElement(szTag, "konfession");
                                    if (szRet == string.Empty)
                                        szRet = "-";
                                }
                                break;
                            case "KirchensteuerEhegatte":
                                {
                                    szRet = GetElstamElement(szTag, "konfession");
                                    if (szRet == string.Empty)
                                        szRet = "-";
                                }
                                break;
                            case "Freibetrag":
                            case "Hinzurechnung":
                                {
                                    // Joined as "jahr/monat" when at least one part exists, so "1"
                                    // and "2" give "1/2", and jahr "1" alone gives "1/".
                                    string szJahr = GetElstamElement(szTag, "jahr");
                                    string szMonat = GetElstamElement(szTag, "monat");
                                    if (!string.IsNullOrEmpty(szJahr) || !string.IsNullOrEmpty(szMonat))
                                        szRet = string.Format("{0}/{1}", szJahr, szMonat);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            return szRet;
        }
        #endregion



        #region Properties

        /// <summary>
        /// Tried with the schemeElsterYr prefix, then without a prefix. A block must be current,
        /// because _nodeCurrentNutzdatenblock is dereferenced without a null check.
        /// </summary>
        private XmlNode Nutzdaten
        {
            get
            {
                return _nodeNutzdaten ??
                       (_nodeNutzdaten = _nodeCurrentNutzdatenblock.SelectSingleNode("schemeElsterYr:Nutzdaten", _nsmgrProtocol) ??
                        _nodeCurrentNutzdatenblock.SelectSingleNode("Nutzdaten", _nsmgrProtocol) ??
                        _nodeCurrentNutzdatenblock.SelectSingleNode("Nutzdaten"));
            }
        }

        /// <summary>
        /// Same lookup order and cache rules as Nutzdaten.
        /// </summary>
        private XmlNode NutzdatenHeader
        {
            get
            {
                return _nodeNutzdatenHeader ??
                       (_nodeNutzdatenHeader = _nodeCurrentNutzdatenblock.SelectSingleNode("schemeElsterYr:NutzdatenHeader", _nsmgrProtocol) ??
                        _nodeCurrentNutzdatenblock.SelectSingleNode("NutzdatenHeader", _nsmgrProtocol) ??
                        _nodeCurrentNutzdatenblock.SelectSingleNode("NutzdatenHeader"));
            }
        }

        /// <summary>
        /// Looks for the path Datenabholung/Abholung/Datenpaket under the v3 namespace. The
        /// "nsAbholungV17" fallback prefix finds a protocol that was converted to data retrieval
        /// version 1.7.
        /// </summary>
        private XmlNode Aenderungsliste
        {
            get
            {
                // Resolved once per block. The null check on the block makes the property return
                // null, instead of reaching Nutzdaten, when no block is current.
                if (_nodeAenderungsliste == null && _nodeCurrentNutzdatenblock != null)
                {
                    string nsAbholung = "nsAbholungV31";

                    XmlNode nodeDatenabholung = Nutzdaten.SelectSingleNode(string.Format("{0}:Datenabholung", nsAbholung), _nsmgrProtocol);
                    if (nodeDatenabholung == null)
                    {
                        nsAbholung = "nsAbholungV17";
                        nodeDatenabholung = Nutzdaten.SelectSingleNode(string.Format("{0}:Datenabholung", nsAbholung), _nsmgrProtocol);
                    }


                    XmlNode nodeDatapacket = null;
                    if (nodeDatenabholung != null)
                        nodeDatenabholung = nodeDatenabholung.SelectSingleNode(string.Format("{0}:Abholung", nsAbholung), _nsmgrProtocol);
                    if (nodeDatenabholung != null)
                        nodeDatapacket = nodeDatenabholung.SelectSingleNode(string.Format("{0}:Datenpaket", nsAbholung), _nsmgrProtocol);
                    if (nodeDatapacket != null)
                    {
                        // If the list is not found under ns11, the ns2 form is assumed and the
                        // Arbeitgeber and Arbeitnehmer prefixes are switched. The switch lasts for
                        // the rest of this object's life, because taking the next block does not
                        // reset it.
                        _nodeAenderungsliste = nodeDatapacket.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}:Aenderungsliste", _namespaceIdent), _nsmgrProtocol);
                        if (_nodeAenderungsliste == null)
                        {
                            // Ist die Änderungsliste im selben Namespace zu finden?
                            _namespaceIdent = "ns2";
                            _namespaceIdentNodeElstam = "ns2";
                            _verfahrenshinweisPrefixAg = "AG-";
                            _verfahrenshinweisPrefixAn = "AN-";

                            _nodeAenderungsliste = nodeDatapacket.SelectSingleNode("ns2:Aenderungsliste", _nsmgrProtocol);
                        }
                    }
                }
                return _nodeAenderungsliste;
            }
        }
     
        /// <summary>
        /// DatenTeil is searched anywhere in the document, first with the prefix and then without.
        /// Its Nutzdatenblock children are tried unprefixed, then with schemeElsterYr. Once a
        /// non-null list is stored it is kept; a null result is searched again on the next access.
        /// </summary>
        private XmlNodeList Nutzdatenblockliste
        {
            get
            {
                if (NodeListNutzdatenblock == null)
                {
                    XmlNode nodeDatenteil = _docProtocol.SelectSingleNode("//schemeElsterYr:DatenTeil", _nsmgrProtocol) ??
                                            _docProtocol.SelectSingleNode("//DatenTeil", _nsmgrProtocol) ??
                                            _docProtocol.SelectSingleNode("//DatenTeil");

                    if (nodeDatenteil != null)
                    {
                        NodeListNutzdatenblock = nodeDatenteil.SelectNodes("Nutzdatenblock");
                        if (NodeListNutzdatenblock == null || NodeListNutzdatenblock.Count == 0)
                            NodeListNutzdatenblock = nodeDatenteil.SelectNodes("Nutzdatenblock", _nsmgrProtocol);

                        if (NodeListNutzdatenblock == null || NodeListNutzdatenblock.Count == 0)
                            NodeListNutzdatenblock = nodeDatenteil.SelectNodes("schemeElsterYr:Nutzdatenblock", _nsmgrProtocol);
                    }
                }
                return NodeListNutzdatenblock;
            }
        }
        #endregion

    }
}
