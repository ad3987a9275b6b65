/*
 * Turns the field tags of a print template into text, one tag per call, drawing on XML nodes and
 * helper objects that the rest of the partial class loads before printing. The tag's prefix picks
 * a branch. Each branch either writes a literal into outValue or names a field and a search node.
 * A shared lookup through GetNodeText then reads that field whenever no literal was written.
 * Several class fields carry state from one call to the next: the three running row counters set
 * by the row Text tags, the tax year taken from the year tag, the repeat count _nrOfNodes, and the
 * certificate sub-nodes refreshed for the current document. The order in which the template asks
 * for tags therefore changes the result. A final pass then rewrites some results: the period code,
 * delivery dates, the ticket placeholder, the test marker, the phone label and escaped angle
 * brackets.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.ElsterBsObjectLibrary;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
    public partial class ElsterPrint : IElsterPrint20
    {
        /// <summary>
        /// Resolves one template field tag to the text printed in its place. The tag's prefix picks
        /// the source: "Parameter/" reads the parameter node, "ElstamArt/" the protocol or the
        /// current registration request, "KorbInfo/" the basket info, "Bericht/" and
        /// "TaxRegistrationReport/" the payroll tax return data, "Zentrale/" the data supplier, and
        /// "Elster/" the wage tax certificate or employee list. Any lookup that finds nothing gives
        /// an empty string, and an empty string prints as a blank field. An unknown tag shows a
        /// message box and also gives an empty string, so a missing mapping appears on screen
        /// rather than as silent wrong data.
        /// </summary>
        private string GetXmlValue(string inTag)
        {
            // Holds the tag without its prefix, for example "Rows/Row27/Row/Value" for
            // "TaxRegistrationReport/Rows/Row27/Row/Value". The post-processing near the end
            // compares against it, so it must keep that form.
            string strOutput = "";
            // Name of the element or relative XPath read from nodeSearch. An empty fieldName skips
            // the generic lookup at the end.
            string fieldName = "";
            // A case that fills outValue directly also skips the generic lookup, because that
            // lookup runs only while outValue is still empty.
            string outValue = "";
            // Context node for the generic lookup. It stays null when a case only produces a
            // literal, and a null node also skips the lookup.
            XmlNode nodeSearch = null;
            // Set by the amount fields only, and passed to GetNodeText together with fieldName and
            // nodeSearch.
            bool formatAsMoney = false;

            // Certificate tags under this prefix go to GetXmlValueEx, so none of the
            // Lohnsteuerbescheinigung cases in the "Elster/" branch below run for tags spelled
            // exactly this way.
            if (inTag.StartsWith("Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung"))
            {
                // The tag goes over unchanged, prefix included, and its result is returned as is.
                // So for these tags the state code lookup, the Debug output and every
                // post-processing step at the end of this method are skipped.
                return GetXmlValueEx(inTag);
            }

            // The trailing "{0}" is written as part of the text. No format argument is passed.
            Debug.WriteLine("GetXmlValue " + inTag + " {0}");

            // State code read from the BundesLand element. It picks the line number mapping for
            // rows 20 and 25 to 31 below. It stays empty when there is no such data, and an empty
            // code takes the default of each state switch, which mostly gives no field.
            string strFlag = "";

            // Flag für je nach Land abweichenden Texte
            if (_nodeLxElsa != null)
            {
                // This overwrites the shared working node _nodeWrk. The KorbInfo cases below reuse
                // the same field, so nothing may rely on its value across calls.
                _nodeWrk = GetNodeNsIndependent(_nodeLxElsa, "BundesLand");
                // The element's text is used exactly as found. It is not trimmed or checked, so a
                // code with surrounding whitespace matches none of the state cases below and takes
                // each switch's default.
                if (_nodeWrk != null)
                {
                    // InnerText joins the text of all descendants. A BundesLand element with child
                    // elements would therefore give their joined text as the state code.
                    strFlag = _nodeWrk.InnerText;
                }
                    else
                {
                    // With state data present but no BundesLand, and no certificate node loaded,
                    // there is nothing to print, so the tag resolves to empty before any further
                    // lookup.
                    if (_nodeLstB == null)
                    {
                        // This exit comes before the Parameter check below. In this state,
                        // parameter tags print blank as well, even when the parameter node holds
                        // the value.
                        return "";
                    }
                }
            }


            // Ist es ein Parameter?
            string aktTag = "";
            // Length of the recognised prefix, or 0 when none matched. With 0 the whole tag counts
            // as the remainder, and the aktTag check below then fails and reports the tag.
            int position = 0;
            // Parameter tags return at once, so the post-processing at the end (test marker
            // banner, "Tel: " prefix, entity replacement) never applies to them. The remainder is
            // used as an XPath relative to _nodeParameter.
            if (inTag.StartsWith("Parameter/"))
            {
                // For example "Parameter/Testmerker" selects the child "Testmerker" of the
                // parameter node.
                string parmName = inTag.Substring("Parameter/".Length);
                // No namespace manager is passed, so the remainder can only name elements without
                // a namespace prefix. A remainder that is not a valid XPath expression makes
                // SelectSingleNode throw. A null _nodeParameter would throw here too, because the
                // call is made on it directly.
                XmlNode xnParameter = _nodeParameter.SelectSingleNode(parmName);
                if (xnParameter != null)
                {
                    // The text is returned without the angle bracket replacement or any other
                    // post-processing. Escaped brackets in a parameter value therefore stay
                    // escaped on the form.
                    return xnParameter.InnerText;
                }
                else
                {
                    // A missing parameter and a parameter with empty text give the same result, so
                    // the template cannot tell them apart.
                    return "";
                }
            }
            // These prefix checks run in sequence and the last match wins. None of the prefixes is
            // a prefix of another, so at most one matches.
            if (inTag.StartsWith("Bericht/"))
            {
                // For this prefix position becomes 8. For example, "Bericht/Steuernummer" later
                // gives Substring(8) = "Steuernummer".
                position = "Bericht/".Length;
                // aktTag keeps the prefix with its slash. The outer switch, the choice of form
                // kind for GetNodeText and the message texts all compare against or print this
                // exact form.
                aktTag = "Bericht/";
            }
            if (inTag.StartsWith("TaxRegistrationReport/"))
            {
                // For this prefix position becomes 22. For example,
                // "TaxRegistrationReport/Misc/CurrentYear" gives the remainder "Misc/CurrentYear".
                position = "TaxRegistrationReport/".Length;
                aktTag = "TaxRegistrationReport/";
            }
            if (inTag.StartsWith("Elster/"))
            {
                // For this prefix position becomes 7. Certificate tags under the long
                // Lohnsteuerbescheinigung path have already returned above, so only the other
                // Elster tags and other spellings of those paths get this far.
                position = "Elster/".Length;
                aktTag = "Elster/";
            }
            if (inTag.StartsWith("ElstamArt/"))
            {
                // For this prefix position becomes 10. For example, "ElstamArt/Type" gives the
                // remainder "Type".
                position = "ElstamArt/".Length;
                aktTag = "ElstamArt/";
            }
            if (inTag.StartsWith("KorbInfo/"))
            {
                // For this prefix position becomes 9, so "KorbInfo/Year" gives the remainder
                // "Year".
                position = "KorbInfo/".Length;
                aktTag = "KorbInfo/";
            }
            if (inTag.StartsWith("Zentrale/"))
            {
                // For this prefix position becomes 9, so "Zentrale/AbsenderTel" gives the
                // remainder "AbsenderTel".
                position = "Zentrale/".Length;
                aktTag = "Zentrale/";
            }

            // A tag that is only a prefix, for example "Bericht/", skips this block and reaches
            // the else-if below, which prints "true" for it.
            if (inTag.Length > position)
            {
                // When a prefix matched, this is everything after its slash. When none matched,
                // position is 0 and strOutput is the whole tag, which the outer default then shows
                // in its message as is.
                strOutput = inTag.Substring(position);

                // Always true when a prefix matched. When none matched, aktTag is "" and the
                // compared substring is "", so this is also true and the switch's default case
                // reports the missing conversion.
                if (aktTag == inTag.Substring(0, position))
                {
                    // The ElstamArt and KorbInfo branches read their data straight away. The other
                    // branches mostly set fieldName, nodeSearch and formatAsMoney for the shared
                    // lookup after this switch. A branch may also place a literal in outValue, and
                    // that stops the lookup.
                    switch (aktTag)
                    {
                        #region ElstamArt
                        // Registration list tags. Protocol fields come first. After that a few
                        // fixed names are asked of the protocol, and only if that gives nothing is
                        // the current request node read.
                        case "ElstamArt/":
                            // Protocol is a prefix inside the remainder. What follows it is passed
                            // unchanged as the field name to _printProtocol.GetString.
                            if (strOutput.StartsWith(Protocol))
                            {
                                // position is not read again after strOutput was cut, so
                                // overwriting it with the length of Protocol only affects the
                                // substring on the next line.
                                position = Protocol.Length;
                                // fieldName is set here, but nodeSearch stays null. The shared
                                // lookup therefore never runs for protocol tags, even when the
                                // protocol returns an empty string.
                                fieldName = strOutput.Substring(position);
                                // The protocol's answer goes straight into outValue. It then
                                // passes through the post-processing at the end, which is where
                                // the ticket placeholder check below can replace it.
                                outValue = _printProtocol.GetString(fieldName);
                            }
                            else
                            {
                                #region Logik für den speziellen Fall "UDF: Artikel" (FB 44-23) ob Anfrage oder Bescheid
                                // These three names are answered by the protocol object. Any other
                                // name leaves outValue empty here and falls through to the request
                                // lookup.
                                switch (strOutput)
                                {
                                    case "Listenart":
                                        // A blank or whitespace-only result from the protocol lets
                                        // the request lookup below run as well. That lookup has no
                                        // case for Listenart, so with a request node set the
                                        // protocol's text stays unchanged.
                                        outValue = _printProtocol.GetListenArt();
                                        break;
                                    case "DatenLieferant":
                                        outValue = _printProtocol.GetDatenLieferant();
                                        break;
                                    case "stnrAG":
                                        // The protocol answers the name stnrAG, while the request
                                        // lookup below answers SteuernummerAG from the request's
                                        // stnrAG attribute. The two tag spellings can therefore
                                        // print values from different sources.
                                        outValue = _printProtocol.GetSteuernummerAG();
                                        break;
                                    // Any other name, including every request and employee
                                    // attribute name handled below, leaves outValue empty here.
                                    default:
                                        break;
                                }
                                // The request lookup runs only when Nutzdaten is loaded and the
                                // protocol gave no text, so a protocol value always wins over the
                                // request attributes.
                                if (_nodeNutzdaten != null && string.IsNullOrWhiteSpace(outValue))
                                {
                                    // The request currently being printed. All attribute reads
                                    // below depend on the caller having set it, along with
                                    // _nodeCurrentArbeitnehmer, before this call.
                                    XmlNode nodeRequest = _nodeCurrentRequest;
                                    // With a request node set, only the names listed in the switch
                                    // below produce text. The XPath search in the else branch is
                                    // used only when no request node is set.
                                    if (nodeRequest != null)
                                    {
                                        switch (strOutput)
                                        {
                                            // Gives the printed kind of registration for the
                                            // current request, worked out from the request
                                            // element's name alone.
                                            case "Type":
                                                // Maps the request element name to the printed kind
                                                // of registration. An unknown request kind prints
                                                // its raw element name.
                                                switch (nodeRequest.Name)
                                                {
                                                    // The element names are compared exactly and
                                                    // case-sensitively. XmlNode.Name includes any
                                                    // namespace prefix, so a prefixed request element
                                                    // matches none of these and prints its full name.
                                                    case "ArbeitnehmerAnmeldenRequest":
                                                        outValue = "Anmeldung";
                                                        break;
                                                    case "ArbeitnehmerAbmeldenRequest":
                                                        outValue = "Abmeldung";
                                                        break;
                                                    case "ArbeitnehmerUmmeldenRequest":
                                                        outValue = "Ummeldung";
                                                        break;
                                                    default:
                                                        outValue = nodeRequest.Name;
                                                        break;
                                                }
                                                break;
                                            case "SteuernummerAG":
                                                // The employer tax number comes from the stnrAG
                                                // attribute of the request, not from the protocol. A
                                                // missing attribute leaves the field blank.
                                                if (nodeRequest.Attributes != null)
                                                {
                                                    // The attribute indexer looks the attribute up by
                                                    // its qualified name. Only an attribute written
                                                    // exactly as stnrAG, with no prefix, is read.
                                                    XmlAttribute xaStnrAG = nodeRequest.Attributes["stnrAG"];
                                                    if (xaStnrAG != null)
                                                    {
                                                        outValue = xaStnrAG.InnerText;
                                                    }
                                                }
                                                break;
                                            // The employee attributes from here on come from
                                            // _nodeCurrentArbeitnehmer, not from the request node.
                                            // When no employee node is set, every one of these
                                            // fields prints blank, even though a request is set.
                                            case "idnr":
                                                if (_nodeCurrentArbeitnehmer != null && _nodeCurrentArbeitnehmer.Attributes != null)
                                                {
                                                    XmlAttribute xaIdnr = _nodeCurrentArbeitnehmer.Attributes["idnr"];
                                                    if (xaIdnr != null)
                                                    {
                                                        outValue = xaIdnr.InnerText;
                                                    }
                                                }
                                                break;
                                            // The birth date is printed exactly as stored in the
                                            // attribute. Unlike the DateDelivered tags, it gets no
                                            // date formatting.
                                            case "gebdat":
                                                if (_nodeCurrentArbeitnehmer != null && _nodeCurrentArbeitnehmer.Attributes != null)
                                                {
                                                    XmlAttribute xaGebdat = _nodeCurrentArbeitnehmer.Attributes["gebdat"];
                                                    if (xaGebdat != null)
                                                    {
                                                        outValue = xaGebdat.InnerText;
                                                    }
                                                }
                                                break;
                                            case "AnmeldungZum":
                                                // A registration date is printed only on
                                                // registration requests. On other request kinds the
                                                // field stays blank, even if refDatumAG is present.
                                                if (_nodeCurrentArbeitnehmer != null && _nodeCurrentRequest.Name == "ArbeitnehmerAnmeldenRequest" && _nodeCurrentArbeitnehmer.Attributes != null)
                                                {
                                                    // refDatumAG is the registration date here.
                                                    // AbmeldungZum below uses the same attribute as its
                                                    // fallback.
                                                    XmlAttribute xaAnmeldeDatumAG = _nodeCurrentArbeitnehmer.Attributes["refDatumAG"];
                                                    if (xaAnmeldeDatumAG != null)
                                                    {
                                                        outValue = xaAnmeldeDatumAG.InnerText;
                                                    }
                                                }
                                                break;
                                            case "AbmeldungZum":
                                                // A deregistration date is printed only on
                                                // deregistration requests. The employee's
                                                // abmeldeDatum wins, and refDatumAG is the fallback.
                                                if (_nodeCurrentArbeitnehmer != null && _nodeCurrentRequest.Name == "ArbeitnehmerAbmeldenRequest" && _nodeCurrentArbeitnehmer.Attributes != null)
                                                {
                                                    XmlAttribute xaAbmeldeDatumAN = _nodeCurrentArbeitnehmer.Attributes["abmeldeDatum"];
                                                    if (xaAbmeldeDatumAN != null)
                                                    {
                                                        outValue = xaAbmeldeDatumAN.InnerText;
                                                    }
                                                    // Also reached when abmeldeDatum exists but is
                                                    // empty, so an empty attribute counts as missing.
                                                    if (outValue == string.Empty)
                                                    {
                                                        // For example, an employee with no abmeldeDatum but
                                                        // with refDatumAG prints refDatumAG. When both are
                                                        // present and not empty, abmeldeDatum is printed and
                                                        // refDatumAG is never read.
                                                        XmlAttribute xaAbmeldeDatumAG = _nodeCurrentArbeitnehmer.Attributes["refDatumAG"];
                                                        if (xaAbmeldeDatumAG != null)
                                                        {
                                                            outValue = xaAbmeldeDatumAG.InnerText;
                                                        }
                                                    }
                                                }
                                                break;
                                            // The employment start is printed as stored and for
                                            // every request kind, unlike the two date cases above,
                                            // which check the request name first.
                                            case "Eintritt":
                                                if (_nodeCurrentArbeitnehmer != null && _nodeCurrentArbeitnehmer.Attributes != null)
                                                {
                                                    XmlAttribute xaBeschaeftigungsbeginn = _nodeCurrentArbeitnehmer.Attributes["beschaeftigungsbeginn"];
                                                    if (xaBeschaeftigungsbeginn != null)
                                                    {
                                                        outValue = xaBeschaeftigungsbeginn.InnerText;
                                                    }
                                                }
                                                break;
                                            case "AGStatus":
                                                if (_nodeCurrentArbeitnehmer != null && _nodeCurrentArbeitnehmer.Attributes != null)
                                                {
                                                    // When the istHauptarbeitgeber attribute is missing,
                                                    // neither label is chosen and the field stays blank.
                                                    XmlAttribute xaHaupt = _nodeCurrentArbeitnehmer.Attributes["istHauptarbeitgeber"];
                                                    if (xaHaupt != null)
                                                    {
                                                        // Only the exact text "false" gives the secondary
                                                        // employer label. Any other value, including "0" or
                                                        // "False", prints the main employer label.
                                                        outValue = xaHaupt.InnerText == "false" ? "Nebenarbeitgeber" : "Hauptarbeitgeber";
                                                    }
                                                }
                                                break;
                                            case "Freibetrag":
                                                if (_nodeCurrentArbeitnehmer != null && _nodeCurrentArbeitnehmer.Attributes != null)
                                                {
                                                    // The attribute name is case-sensitive here:
                                                    // "Freibetrag" with a capital F, unlike the
                                                    // lowercase attributes above.
                                                    XmlAttribute xaFreibetrag = _nodeCurrentArbeitnehmer.Attributes["Freibetrag"];
                                                    if (xaFreibetrag != null)
                                                    {
                                                        // The allowance is printed as stored. Money
                                                        // formatting happens only in the shared lookup,
                                                        // which never runs for this prefix.
                                                        outValue = xaFreibetrag.InnerText;
                                                    }
                                                }
                                                break;
                                            // A name that reaches this switch without a case keeps
                                            // whatever outValue the protocol gave, possibly
                                            // whitespace.
                                            default:
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        // When no request node is set, the tag is turned into a
                                        // namespaced XPath under DatenTeil. For example
                                        // "ElstamArt/A/B" becomes "A/" + prefix + "B", and the
                                        // prefix is then placed in front of the whole path as
                                        // well.
                                        string xpath = inTag.Replace("ElstamArt/", "");
                                        // Replace removes every occurrence of "ElstamArt/", not
                                        // just the leading one, and then puts the prefix after
                                        // every remaining slash. A remainder with no slash, such
                                        // as "Listenart", gets the prefix only once, in front of
                                        // the whole path.
                                        xpath = xpath.Replace("/", "/" + _schemeElsterYr);
                                        // SelectNodes returns an empty list rather than null when
                                        // nothing matches, so in that case addQuestion stays false
                                        // and the field stays blank.
                                        XmlNodeList xnl = _nodeDatenTeil.SelectNodes(_schemeElsterYr + xpath, _nsmgr);
                                        // When _schemeElsterYr carries a namespace prefix, _nsmgr
                                        // must define it. SelectNodes throws on an undefined
                                        // prefix, and that also applies to the Abholung and
                                        // Anfrage searches in the loop.
                                        if (xnl != null)
                                        {
                                            // The flag starts false. When no matched node has an
                                            // Anfrage or an Abholung child, the field stays blank.
                                            bool addQuestion = false;
                                            // The nodes come in document order. For example, three
                                            // matches where the first has Anfrage, the second
                                            // neither child and the third Abholung end with the
                                            // flag false. The same three without the Abholung
                                            // child end with it true.
                                            foreach (XmlNode xn in xnl)
                                            {
                                                // One matching node with an Abholung child settles
                                                // the result and stops the loop, so "Anfrage" is
                                                // printed only when no node up to that point had
                                                // Abholung and at least one had Anfrage.
                                                if (xn.SelectSingleNode(_schemeElsterYr + "Abholung", _nsmgr) != null)
                                                {
                                                    addQuestion = false;
                                                    break;
                                                }
                                                if (xn.SelectSingleNode(_schemeElsterYr + "Anfrage", _nsmgr) != null)
                                                {
                                                    // This does not break, because a later node with
                                                    // Abholung must still be able to clear the flag.
                                                    addQuestion = true;
                                                }
                                            }
                                            // "Anfrage" is the only text this search can produce.
                                            // A result settled by Abholung has no text of its own
                                            // and prints blank.
                                            if (addQuestion)
                                            {
                                                outValue = "Anfrage";
                                            }
                                        }
                                    }
                                }
                                #endregion
                            }
                            // No path under this prefix sets nodeSearch. The shared lookup after
                            // the switch therefore never runs, and an empty outValue prints as a
                            // blank field.
                            break;
                        #endregion
                        // Only DateDelivered and Year are known here. This switch has no default,
                        // so any other name prints blank without the missing-conversion message
                        // the other prefixes show.
                        case "KorbInfo/":
                            switch (strOutput)
                            {
                                #region DateDelivered
                                case "DateDelivered":
                                    // Lookup is namespace-independent. A missing element leaves
                                    // the field blank.
                                    _nodeWrk = GetNodeNsIndependent(_nodeKorbInfo, "DateDelivered");
                                    if (_nodeWrk == null)
                                    {
                                        // A missing element leaves outValue empty, and with
                                        // nodeSearch null nothing else fills it.
                                        break;
                                    }
                                    // The delivery date is formatted here, and formatted again in
                                    // the DateDelivered post-processing at the end. FormatDateTime
                                    // therefore has to accept its own output.
                                    outValue = FormatDateTime(_nodeWrk.InnerText);
                                    // fieldName stays empty under this prefix. The DateDelivered
                                    // step at the end tests fieldName, so it does not run for this
                                    // value, and FormatDateTime is applied to it only once, here.
                                    break;
                                #endregion
                                #region Year
                                case "Year":
                                    _nodeWrk = GetNodeNsIndependent(_nodeKorbInfo, "Year");
                                    if (_nodeWrk == null)
                                    {
                                        break;
                                    }
                                    // The year is printed as stored. It does not update
                                    // _steuerJahr, because that update at the end requires
                                    // fieldName "Jahr" and the remainder "AktuellesJahr".
                                    outValue = _nodeWrk.InnerText;
                                    break;
                                #endregion
                            }
                            break;
                        #region Bericht
                        // Lookups under this prefix pass the form kind "LStA" to GetNodeText.
                        // Unlike TaxRegistrationReport, they print postcode and place as separate
                        // fields.
                        case "Bericht/":
                            switch (strOutput)
                            {
                                #region Textzeilen
                                // Text rows use the running row counter that the
                                // TaxRegistrationReport Text cases set. Under this prefix the
                                // counter is only read, so the template must request the rows in
                                // an order that sets it first.
                                case "Zeilen19_21/TextZeile":
                                    // The text is taken from LstAGetZeilenText for whatever value
                                    // the counter holds at this moment. The same counter then also
                                    // picks the field for the amount and ID tags of this block.
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile19Bis21);
                                    break;
                                // Value and ID tags share one mapping from row number to field.
                                // The value form reads the amount, and the ID form prints the two
                                // digits after "Kz" of the mapped field. For example, "Kz44" gives
                                // "44".
                                case "Zeilen19_21/BetragZeile":
                                case "Zeilen19_21/KennzahlZeile":
                                    // Only the amount form is formatted as money. The ID form is a
                                    // code and must stay unformatted.
                                    if (strOutput == "Zeilen19_21/BetragZeile")
                                    {
                                        // The money flag matters only while fieldName is still set
                                        // when the lookup runs. The ID form clears fieldName
                                        // below, so the flag only affects the amount form.
                                        formatAsMoney = true;
                                    }
                                    // For example, with the counter at 20 and _steuerJahr "2007"
                                    // the field is Kz46, so the ID form prints "46". With "2012"
                                    // the field is Kz43 and the ID form prints "43".
                                    switch (_lfdKennzahlZeile19Bis21)
                                    {
                                        case 19:
                                            // The tax year is compared as text against the years
                                            // listed. Any other year, including an empty one,
                                            // takes the default mapping.
                                            switch (_steuerJahr)
                                            {
                                                // The years are matched as exact strings, so a value
                                                // such as " 2007" or "07" falls through to the
                                                // default mapping.
                                                case "2006":
                                                case "2007":
                                                case "2008":
                                                    fieldName = "Kz43";
                                                    break;
                                                default:
                                                    fieldName = "Kz44";
                                                    break;
                                            }
                                            break;
                                        case 20:
                                            switch (_steuerJahr)
                                            {
                                                case "2006":
                                                case "2007":
                                                case "2008":
                                                    fieldName = "Kz46";
                                                    break;
                                                default:
                                                    fieldName = "Kz43";
                                                    break;
                                            }
                                            break;
                                        case 21:
                                            // Row 21 maps to Kz33 for every tax year.
                                            fieldName = "Kz33";
                                            break;
                                        default:
                                            // An unexpected row counter shows a message and leaves
                                            // fieldName empty, so the row prints blank.
                                            System.Windows.Forms.MessageBox.Show("Konvertierung für " + aktTag + "Zeilen19_21/TextZeile   lfdKennzahlZeile = " + _lfdKennzahlZeile19Bis21.ToString() + " fehlt");
                                            // After the message the method goes on as usual:
                                            // nodeSearch is still set below, but with fieldName
                                            // empty the lookup does not run and the row prints
                                            // blank.
                                            break;
                                    }
                                    // Clearing fieldName after taking the digits stops the generic
                                    // lookup from replacing the line number with an amount.
                                    if (strOutput == "Zeilen19_21/KennzahlZeile")
                                    {
                                        // Field names shorter than four characters, including the
                                        // empty ones used for rows without a field, give an empty
                                        // ID.
                                        outValue = fieldName.Length >= 4 ? fieldName.Substring(2, 2) : "";
                                        fieldName = "";
                                    }
                                    // The ID form sets nodeSearch too, but its fieldName has been
                                    // cleared, so the lookup is skipped and only the two digits
                                    // are printed.
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "Zeilen23_30/TextZeile":
                                    // The texts for rows 23 to 30 use their own counter,
                                    // _lfdKennzahlZeile23Bis30, which the TaxRegistrationReport
                                    // Text tags for those rows set.
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile23Bis30);
                                    break;
                                case "Zeilen23_30/BetragZeile":
                                case "Zeilen23_30/KennzahlZeile":
                                    if (strOutput == "Zeilen23_30/BetragZeile")
                                    {
                                        formatAsMoney = true;
                                    }
                                    // Rows 27 to 30 have no field in this block, so both their ID
                                    // and value print blank.
                                    switch (_lfdKennzahlZeile23Bis30)
                                    {
                                        // For example, a counter of 24 maps to Kz47, so the ID
                                        // form prints "47" and the amount form reads Kz47 from the
                                        // tax details as money.
                                        case 23:
                                            fieldName = "Kz49";
                                            break;
                                        case 24:
                                            fieldName = "Kz47";
                                            break;
                                        // In this block rows 25 and 26 always map to Kz61 and
                                        // Kz62. The Zeilen17_32 block and the
                                        // TaxRegistrationReport rows blank them for state code "8"
                                        // up to 2011.
                                        case 25:
                                            fieldName = "Kz61";
                                            break;
                                        case 26:
                                            fieldName = "Kz62";
                                            break;
                                        case 27:
                                            fieldName = "";
                                            break;
                                        case 28:
                                            fieldName = "";
                                            break;
                                        case 29:
                                            fieldName = "";
                                            break;
                                        case 30:
                                            fieldName = "";
                                            break;
                                        default:
                                            System.Windows.Forms.MessageBox.Show("Konvertierung für " + aktTag + "Zeilen19_21/TextZeile   lfdKennzahlZeile = " + _lfdKennzahlZeile23Bis30.ToString() + " fehlt");
                                            break;
                                    }
                                    if (strOutput == "Zeilen23_30/KennzahlZeile")
                                    {
                                        outValue = fieldName.Length >= 4 ? fieldName.Substring(2, 2) : "";
                                        fieldName = "";
                                    }
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                // Full row range 17 to 32. Rows 20 and 25 to 31 depend on the
                                // state code as well as on the tax year.
                                case "Zeilen17_32/TextZeile":
                                    // This text uses the third counter, _lfdKennzahlZeile17Bis32.
                                    // The TaxRegistrationReport Text tags give that counter only
                                    // the values 17, 18, 22, 31 and 32.
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile17Bis32);
                                    break;
                                case "Zeilen17_32/BetragZeile":
                                case "Zeilen17_32/KennzahlZeile":
                                    if (strOutput == "Zeilen17_32/BetragZeile")
                                    {
                                        formatAsMoney = true;
                                    }
                                    // For example, with state code "8" and year "2011", row 27
                                    // maps to Kz76 and row 28 to Kz77. With year "2012", row 27
                                    // maps to Kz63 and row 28 has no field.
                                    switch (_lfdKennzahlZeile17Bis32)
                                    {
                                        case 17:
                                            // Rows 17 and 18 map to Kz42 and Kz41 for every state
                                            // code and tax year.
                                            fieldName = "Kz42";
                                            break;
                                        case 18:
                                            fieldName = "Kz41";
                                            break;
                                        case 19:
                                            switch (_steuerJahr)
                                            {
                                                case "2006":
                                                case "2007":
                                                case "2008":
                                                    fieldName = "Kz43";
                                                    break;
                                                default:
                                                    fieldName = "Kz44";
                                                    break;
                                            }
                                            break;
                                        case 20:
                                            switch (_steuerJahr)
                                            {
                                                case "2006":
                                                case "2007":
                                                case "2008":
                                                    // For these years, state code "4" has no row 20
                                                    // field.
                                                    if (strFlag == "4")
                                                    {
                                                        // The empty field name blanks both the ID and the
                                                        // amount of row 20 for state code "4".
                                                        fieldName = "";
                                                    }
                                                    else
                                                    {
                                                        fieldName = "Kz46";
                                                    }
                                                    break;
                                                default:
                                                    // For any tax year other than the three listed, row
                                                    // 20 maps to Kz43. For those three years, Kz43 is
                                                    // the field of row 19.
                                                    fieldName = "Kz43";
                                                    break;
                                            }
                                            break;
                                        case 21:
                                            fieldName = "Kz33";
                                            break;
                                        case 22:
                                            // Row 22 maps to Kz48 for every state code and year.
                                            fieldName = "Kz48";
                                            break;
                                        case 23:
                                            fieldName = "Kz49";
                                            break;
                                        case 24:
                                            fieldName = "Kz47";
                                            break;
                                        case 25:
                                            // Only state code "8" is checked here. Every other
                                            // code, including an empty one, maps row 25 to Kz61
                                            // without reading the year, so int.Parse is never
                                            // called for those codes.
                                            switch (strFlag)
                                            {
                                                case "8":
                                                    // int.Parse throws on an empty or non-numeric tax
                                                    // year. The tax year is only set by the
                                                    // "AktuellesJahr" tag, so that tag must be resolved
                                                    // before any state-"8" row is printed.
                                                    if (int.Parse(_steuerJahr) <= 2011)
                                                    {
                                                        // For example, year "2011" is not above 2011 and
                                                        // blanks row 25, while "2012" maps it to Kz61.
                                                        fieldName = "";
                                                    }
                                                    else
                                                    {
                                                        fieldName = "Kz61";
                                                    }
                                                    break;
                                                default:
                                                    fieldName = "Kz61";
                                                    break;
                                            }
                                            break;
                                        case 26:
                                            switch (strFlag)
                                            {
                                                case "8":
                                                    // Row 26 follows the same rule as row 25, with Kz62
                                                    // in place of Kz61.
                                                    if (int.Parse(_steuerJahr) <= 2011)
                                                    {
                                                        fieldName = "";
                                                    }
                                                    else
                                                    {
                                                        fieldName = "Kz62";
                                                    }
                                                    break;
                                                default:
                                                    fieldName = "Kz62";
                                                    break;
                                            }
                                            break;
                                        case 27:
                                            switch (strFlag)
                                            {
                                                // The same row number maps to different fields per
                                                // state code. A state code that is not listed prints
                                                // nothing in this row.
                                                case "0":
                                                    fieldName = "Kz78";
                                                    break;
                                                case "11":
                                                case "14":
                                                case "1":
                                                case "3":
                                                case "5":
                                                    fieldName = "Kz64";
                                                    break;
                                                case "2":
                                                    fieldName = "Kz63";
                                                    break;
                                                case "4":
                                                    fieldName = "Kz68";
                                                    break;
                                                case "6":
                                                    fieldName = "Kz66";
                                                    break;
                                                case "8":
                                                    // Year "2011" or earlier gives Kz76. Later years
                                                    // give Kz63, the same field state code "2" uses for
                                                    // this row.
                                                    if (int.Parse(_steuerJahr) <= 2011)
                                                    {
                                                        fieldName = "Kz76";
                                                    }
                                                    else
                                                    {
                                                        fieldName = "Kz63";
                                                    }
                                                    break;
                                                case "10":
                                                case "9":
                                                    // Codes "10" and "9" map to Kz64, the same field as
                                                    // the group above. They only sit in a case of their
                                                    // own.
                                                    fieldName = "Kz64";
                                                    break;
                                                default:
                                                    fieldName = "";
                                                    break;
                                            }
                                            break;
                                        case 28:
                                            switch (strFlag)
                                            {
                                                case "0":
                                                    fieldName = "Kz67";
                                                    break;
                                                case "11":
                                                case "14":
                                                case "1":
                                                case "5":
                                                case "9":
                                                    fieldName = "Kz63";
                                                    break;
                                                case "3":
                                                case "6":
                                                    fieldName = "Kz65";
                                                    break;
                                                case "8":
                                                    // Year "2011" or earlier gives Kz77. Later years
                                                    // leave row 28 without a field for this state code.
                                                    if (int.Parse(_steuerJahr) <= 2011)
                                                    {
                                                        fieldName = "Kz77";
                                                    }
                                                    else
                                                    {
                                                        fieldName = "";
                                                    }
                                                    break;
                                                case "10":
                                                    // State code "10" maps row 28 to Kz68, the field
                                                    // that state code "4" uses in row 27.
                                                    fieldName = "Kz68";
                                                    break;
                                                default:
                                                    fieldName = "";
                                                    break;
                                            }
                                            break;
                                        case 29:
                                            switch (strFlag)
                                            {
                                                case "0":
                                                    // Row 29 has a field only for state codes "0", "3",
                                                    // "6", "10" and "11". Every other code prints it
                                                    // blank.
                                                    fieldName = "Kz73";
                                                    break;
                                                case "3":
                                                    fieldName = "Kz74";
                                                    break;
                                                case "6":
                                                    fieldName = "Kz64";
                                                    break;
                                                case "10":
                                                    fieldName = "Kz65";
                                                    break;
                                                case "11":
                                                    fieldName = "Kz70";
                                                    break;
                                                default:
                                                    fieldName = "";
                                                    break;
                                            }
                                            break;
                                        case 30:
                                            switch (strFlag)
                                            {
                                                case "0":
                                                case "3":
                                                    // Row 30 has a field only for state codes "0", "3",
                                                    // "6" and "10". Codes "0" and "3" share Kz63.
                                                    fieldName = "Kz63";
                                                    break;
                                                case "6":
                                                    fieldName = "Kz74";
                                                    break;
                                                case "10":
                                                    fieldName = "Kz72";
                                                    break;
                                                default:
                                                    fieldName = "";
                                                    break;
                                            }
                                            break;
                                        case 31:
                                            switch (strFlag)
                                            {
                                                case "6":
                                                    // Row 31 has a field only for state codes "6" and
                                                    // "10", and both map to Kz63.
                                                    fieldName = "Kz63";
                                                    break;
                                                case "10":
                                                    fieldName = "Kz63";
                                                    break;
                                                default:
                                                    fieldName = "";
                                                    break;
                                            }
                                            break;
                                        case 32:
                                            // Row 32 maps to Kz83 for every state code and year.
                                            fieldName = "Kz83";
                                            break;
                                        default:
                                            // An unlisted counter value shows this message once
                                            // for each amount or ID tag that reads it, and the row
                                            // prints blank.
                                            System.Windows.Forms.MessageBox.Show("Konvertierung für " + aktTag + "Zeilen17_32/TextZeile   lfdKennzahlZeile = " + _lfdKennzahlZeile17Bis32.ToString() + " fehlt");
                                            break;
                                    }
                                    // Like the 19-to-21 and 23-to-30 blocks under this prefix,
                                    // this block sets the search node, so these rows can read
                                    // an amount through the generic lookup.
                                    if (strOutput == "Zeilen17_32/KennzahlZeile")
                                    {
                                        outValue = fieldName.Length >= 4 ? fieldName.Substring(2, 2) : "";
                                        fieldName = "";
                                    }
                                    // The amount is read from the tax details node. Without this
                                    // assignment, nodeSearch stays null and the generic lookup is
                                    // skipped.
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                #endregion
                                // Constant flags. Setting outValue while fieldName is empty means
                                // no XML lookup takes place.
                                case "BenoetigtHinweis":
                                    fieldName = "";
                                    outValue = "true";
                                    break;
                                // The full tax number comes from the tax details. "KurzSteuerNr"
                                // below reads SteuerNr from the state data instead.
                                case "Steuernummer":
                                    fieldName = "Steuernummer";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "FinanzamtName":
                                    // The tax office and company fields read from _nodeLxElsa, the
                                    // node that also supplies the state code. When that node is
                                    // null, nodeSearch is null, the lookup is skipped, and these
                                    // fields print blank.
                                    fieldName = "FaName";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "FinanzamtStrasse":
                                    fieldName = "FaStrasse";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "FinanzamtPlz":
                                    fieldName = "FaPlz";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "FinanzamtOrt":
                                    fieldName = "FaOrt";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "FirmaName":
                                    // The printed name tags read elements Firma1 and Firma2. The
                                    // tag name and the element name differ, so a new company field
                                    // needs its own case.
                                    fieldName = "Firma1";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "FirmaName2":
                                    fieldName = "Firma2";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "FirmaStrasse":
                                    fieldName = "Strasse";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "FirmaPlz":
                                    fieldName = "Plz";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "FirmaOrt":
                                    // Under this prefix the postcode and the place print as
                                    // separate fields. Only the TaxRegistrationReport lookup joins
                                    // Ort with Plz.
                                    fieldName = "Ort";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "KurzSteuerNr":
                                    fieldName = "SteuerNr";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                // After the generic lookup, the value read here is stored as the
                                // tax year for later row mappings, so the template should resolve
                                // it before the rows.
                                case "AktuellesJahr":
                                    // The stored year is whatever the lookup returns. A missing
                                    // Jahr element, or a null tax details node, resets _steuerJahr
                                    // to an empty string rather than keeping the year from an
                                    // earlier call.
                                    fieldName = "Jahr";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                // The period code is turned into display text after the lookup,
                                // using the tax year stored so far.
                                case "Anmeldezeitraum":
                                    fieldName = "Zeitraum";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "Korrektur":
                                    // Kz10, Kz29 and Kz26 are read without money formatting and
                                    // printed as stored.
                                    fieldName = "Kz10";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "VerrechnungErstattungsbetrag":
                                    fieldName = "Kz29";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "EinzugsermaechtigungWiderrufen":
                                    fieldName = "Kz26";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "SenderName":
                                    // Sender details under this prefix come from _nodeIfVars. The
                                    // Zentrale tags read them from the data supplier node instead.
                                    fieldName = "IFSenderName";
                                    nodeSearch = _nodeIfVars;
                                    break;
                                case "SenderStrasse":
                                    fieldName = "IFSenderStrasse";
                                    nodeSearch = _nodeIfVars;
                                    break;
                                case "SenderPlz":
                                    fieldName = "IFSenderPlz";
                                    nodeSearch = _nodeIfVars;
                                    break;
                                case "SenderOrt":
                                    fieldName = "IFSenderOrt";
                                    nodeSearch = _nodeIfVars;
                                    break;
                                case "SenderTel":
                                    // When IFSenderTel is not empty, the step at the end puts
                                    // "Tel: " in front of it.
                                    fieldName = "IFSenderTel";
                                    nodeSearch = _nodeIfVars;
                                    break;
                                case "SenderEmail":
                                    fieldName = "IFSenderEmail";
                                    nodeSearch = _nodeIfVars;
                                    break;
                                case "Status":
                                    // Status and DateDelivered read the basket info node through
                                    // the shared lookup with form kind "LStA". The KorbInfo prefix
                                    // reads the same node with GetNodeNsIndependent instead.
                                    fieldName = "Status";
                                    nodeSearch = _nodeKorbInfo;
                                    break;
                                case "DateDelivered":
                                    // Here fieldName is "DateDelivered", so the formatting step at
                                    // the end applies to this value, once.
                                    fieldName = "DateDelivered";
                                    nodeSearch = _nodeKorbInfo;
                                    break;
                                case "MitarbeiterAnzahl":
                                    // The employee count comes from Kz86 and is printed without
                                    // money formatting.
                                    fieldName = "Kz86";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                // The raw marker value is replaced at the end by either a test
                                // banner or nothing. It is never printed as is.
                                case "Testmerker":
                                    fieldName = "Testmerker";
                                    nodeSearch = _nodeParameter;
                                    break;
                                case "TransferTicket":
                                    // This reads the parameter node through the shared lookup.
                                    // Unlike a Parameter/ tag, the value therefore passes through
                                    // the post-processing at the end, angle bracket replacement
                                    // included.
                                    fieldName = "TransferTicket";
                                    nodeSearch = _nodeParameter;
                                    break;
                                // Every company is reported as using euros. No data is read.
                                case "IstFirmaWaehrungEuro":
                                    fieldName = "";
                                    outValue = "true";
                                    break;
                                default:
                                    // After the message, outValue and fieldName are still empty,
                                    // so the tag prints blank.
                                    MessageBox.Show("Konvertierung für " + aktTag + strOutput + " fehlt");
                                    break;
                            }
                            break;
                        #endregion
                        #region TaxRegistrationReport
                        // The cases mirror the Bericht cases under structured names. Here, though,
                        // place fields get the postcode prepended in the lookup, and neither the
                        // year tag nor the period tag is post-processed.
                        case "TaxRegistrationReport/":
                            switch (strOutput)
                            {
                                #region Textzeilen
                                // Each Text tag sets its block's running row counter, and the
                                // Value and ID tags that follow use it. The template must
                                // therefore place a row's Text before its Value and ID.
                                case "Rows/Row19/Row/Text":
                                    // The counter is set and the row text read in the same call.
                                    // The Value and ID tags that follow therefore refer to this
                                    // row until another Text tag changes the counter.
                                    _lfdKennzahlZeile19Bis21 = 19;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile19Bis21);
                                    break;
                                case "Rows/Row20/Row/Text":
                                    _lfdKennzahlZeile19Bis21 = 20;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile19Bis21);
                                    break;
                                case "Rows/Row21/Row/Text":
                                    _lfdKennzahlZeile19Bis21 = 21;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile19Bis21);
                                    break;
                                case "Rows/Row19/Row/Value":
                                case "Rows/Row20/Row/Value":
                                case "Rows/Row21/Row/Value":
                                case "Rows/Row19/Row/ID":
                                case "Rows/Row20/Row/ID":
                                case "Rows/Row21/Row/ID":
                                    // The Value tags of rows 19 to 21 are formatted as money. The
                                    // ID tags are not.
                                    if (strOutput == "Rows/Row19/Row/Value" || strOutput == "Rows/Row20/Row/Value" || strOutput == "Rows/Row21/Row/Value")
                                    {
                                        formatAsMoney = true;
                                    }
                                    // The counter, not the row named in the tag, decides the
                                    // field. For example, "Rows/Row21/Row/Value" read while the
                                    // counter is 19 prints row 19's amount.
                                    switch (_lfdKennzahlZeile19Bis21)
                                    {
                                        // For example, the Text tag of row 19 followed by its
                                        // Value tag with _steuerJahr "2010" reads Kz44 from the
                                        // tax details as money.
                                        case 19:
                                            switch (_steuerJahr)
                                            {
                                                case "2006":
                                                case "2007":
                                                case "2008":
                                                    fieldName = "Kz43";
                                                    break;
                                                default:
                                                    fieldName = "Kz44";
                                                    break;
                                            }
                                            break;
                                        case 20:
                                            switch (_steuerJahr)
                                            {
                                                case "2006":
                                                case "2007":
                                                case "2008":
                                                    // Unlike the Bericht Zeilen19_21 block, row 20 here
                                                    // also leaves state code "4" without a field for the
                                                    // years 2006 to 2008.
                                                    if (strFlag == "4")
                                                    {
                                                        fieldName = "";
                                                    }
                                                    else
                                                    {
                                                        fieldName = "Kz46";
                                                    }
                                                    break;
                                                default:
                                                    fieldName = "Kz43";
                                                    break;
                                            }
                                            break;
                                        case 21:
                                            fieldName = "Kz33";
                                            break;
                                        default:
                                            System.Windows.Forms.MessageBox.Show("Konvertierung für " + aktTag + "Zeilen19_21/TextZeile   lfdKennzahlZeile = " + _lfdKennzahlZeile19Bis21.ToString() + " fehlt");
                                            break;
                                    }
                                    // The ID gives the digits of the field. For example, "Kz33"
                                    // gives "33". Clearing fieldName stops the amount lookup.
                                    if (strOutput == "Rows/Row19/Row/ID" || strOutput == "Rows/Row20/Row/ID" || strOutput == "Rows/Row21/Row/ID")
                                    {
                                        outValue = fieldName.Length >= 4 ? fieldName.Substring(2, 2) : "";
                                        fieldName = "";
                                    }
                                    // All three row blocks under this prefix read amounts from the
                                    // tax details node.
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "Rows/Row23/Row/Text":
                                    // Each of these eight Text tags sets the counter to its own
                                    // row. Rows may come in any order, as long as each row's Text
                                    // comes before its Value and ID.
                                    _lfdKennzahlZeile23Bis30 = 23;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile23Bis30);
                                    break;
                                case "Rows/Row24/Row/Text":
                                    _lfdKennzahlZeile23Bis30 = 24;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile23Bis30);
                                    break;
                                case "Rows/Row25/Row/Text":
                                    _lfdKennzahlZeile23Bis30 = 25;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile23Bis30);
                                    break;
                                case "Rows/Row26/Row/Text":
                                    _lfdKennzahlZeile23Bis30 = 26;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile23Bis30);
                                    break;
                                case "Rows/Row27/Row/Text":
                                    _lfdKennzahlZeile23Bis30 = 27;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile23Bis30);
                                    break;
                                case "Rows/Row28/Row/Text":
                                    _lfdKennzahlZeile23Bis30 = 28;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile23Bis30);
                                    break;
                                case "Rows/Row29/Row/Text":
                                    _lfdKennzahlZeile23Bis30 = 29;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile23Bis30);
                                    break;
                                case "Rows/Row30/Row/Text":
                                    _lfdKennzahlZeile23Bis30 = 30;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile23Bis30);
                                    break;
                                case "Rows/Row23/Row/Value":
                                case "Rows/Row24/Row/Value":
                                case "Rows/Row25/Row/Value":
                                case "Rows/Row26/Row/Value":
                                case "Rows/Row27/Row/Value":
                                case "Rows/Row28/Row/Value":
                                case "Rows/Row29/Row/Value":
                                case "Rows/Row30/Row/Value":
                                case "Rows/Row23/Row/ID":
                                case "Rows/Row24/Row/ID":
                                case "Rows/Row25/Row/ID":
                                case "Rows/Row26/Row/ID":
                                case "Rows/Row27/Row/ID":
                                case "Rows/Row28/Row/ID":
                                case "Rows/Row29/Row/ID":
                                case "Rows/Row30/Row/ID":
                                    if (strOutput == "Rows/Row23/Row/Value" || strOutput == "Rows/Row24/Row/Value" || strOutput == "Rows/Row25/Row/Value" || strOutput == "Rows/Row26/Row/Value" || strOutput == "Rows/Row27/Row/Value" || strOutput == "Rows/Row28/Row/Value" || strOutput == "Rows/Row29/Row/Value" || strOutput == "Rows/Row30/Row/Value")
                                    {
                                        formatAsMoney = true;
                                    }
                                    // Unlike the Bericht block for these rows, rows 25 to 30 here
                                    // depend on the state code and the tax year.
                                    switch (_lfdKennzahlZeile23Bis30)
                                    {
                                        // Rows 23 and 24 map to Kz49 and Kz47 for every state
                                        // code.
                                        case 23:
                                            fieldName = "Kz49";
                                            break;
                                        case 24:
                                            fieldName = "Kz47";
                                            break;
                                        case 25:
                                            // Rows 25 to 30 here follow the same state and year
                                            // rules as the Bericht Zeilen17_32 block.
                                            switch (strFlag)
                                            {
                                                case "8":
                                                    // The year used here is the one stored by the
                                                    // Bericht AktuellesJahr tag. A template that only
                                                    // uses Misc/CurrentYear never stores a year for
                                                    // these state "8" rows.
                                                    if (int.Parse(_steuerJahr) <= 2011)
                                                    {
                                                        fieldName = "";
                                                    }
                                                    else
                                                    {
                                                        fieldName = "Kz61";
                                                    }
                                                    break;
                                                default:
                                                    fieldName = "Kz61";
                                                    break;
                                            }
                                            break;
                                        case 26:
                                            switch (strFlag)
                                            {
                                                case "8":
                                                    if (int.Parse(_steuerJahr) <= 2011)
                                                    {
                                                        fieldName = "";
                                                    }
                                                    else
                                                    {
                                                        fieldName = "Kz62";
                                                    }
                                                    break;
                                                default:
                                                    fieldName = "Kz62";
                                                    break;
                                            }
                                            break;
                                        case 27:
                                            switch (strFlag)
                                            {
                                                case "0":
                                                    fieldName = "Kz78";
                                                    break;
                                                case "11":
                                                case "14":
                                                case "1":
                                                case "3":
                                                case "5":
                                                    fieldName = "Kz64";
                                                    break;
                                                case "2":
                                                    fieldName = "Kz63";
                                                    break;
                                                case "4":
                                                    fieldName = "Kz68";
                                                    break;
                                                case "6":
                                                    fieldName = "Kz66";
                                                    break;
                                                case "8":
                                                    if (int.Parse(_steuerJahr) <= 2011)
                                                    {
                                                        fieldName = "Kz76";
                                                    }
                                                    else
                                                    {
                                                        fieldName = "Kz63";
                                                    }
                                                    break;
                                                case "10":
                                                case "9":
                                                    fieldName = "Kz64";
                                                    break;
                                                default:
                                                    fieldName = "";
                                                    break;
                                            }
                                            break;
                                        case 28:
                                            // For example, state code "3" maps row 28 to Kz65, and
                                            // the next switch maps row 29 to Kz74.
                                            switch (strFlag)
                                            {
                                                case "0":
                                                    fieldName = "Kz67";
                                                    break;
                                                case "11":
                                                case "14":
                                                case "1":
                                                case "5":
                                                case "9":
                                                    fieldName = "Kz63";
                                                    break;
                                                case "3":
                                                case "6":
                                                    fieldName = "Kz65";
                                                    break;
                                                case "8":
                                                    if (int.Parse(_steuerJahr) <= 2011)
                                                    {
                                                        fieldName = "Kz77";
                                                    }
                                                    else
                                                    {
                                                        fieldName = "";
                                                    }
                                                    break;
                                                case "10":
                                                    fieldName = "Kz68";
                                                    break;
                                                default:
                                                    fieldName = "";
                                                    break;
                                            }
                                            break;
                                        case 29:
                                            switch (strFlag)
                                            {
                                                case "0":
                                                    fieldName = "Kz73";
                                                    break;
                                                case "3":
                                                    fieldName = "Kz74";
                                                    break;
                                                case "6":
                                                    fieldName = "Kz64";
                                                    break;
                                                case "10":
                                                    fieldName = "Kz65";
                                                    break;
                                                case "11":
                                                    fieldName = "Kz70";
                                                    break;
                                                default:
                                                    fieldName = "";
                                                    break;
                                            }
                                            break;
                                        case 30:
                                            switch (strFlag)
                                            {
                                                case "0":
                                                case "3":
                                                    fieldName = "Kz63";
                                                    break;
                                                case "6":
                                                    fieldName = "Kz74";
                                                    break;
                                                case "10":
                                                    fieldName = "Kz72";
                                                    break;
                                                default:
                                                    fieldName = "";
                                                    break;
                                            }
                                            break;
                                        default:
                                            System.Windows.Forms.MessageBox.Show("Konvertierung für " + aktTag + "Zeilen19_21/TextZeile   lfdKennzahlZeile = " + _lfdKennzahlZeile23Bis30.ToString() + " fehlt");
                                            break;
                                    }
                                    if (strOutput == "Rows/Row23/Row/ID" || strOutput == "Rows/Row24/Row/ID" || strOutput == "Rows/Row25/Row/ID" || strOutput == "Rows/Row26/Row/ID" || strOutput == "Rows/Row27/Row/ID" || strOutput == "Rows/Row28/Row/ID" || strOutput == "Rows/Row29/Row/ID" || strOutput == "Rows/Row30/Row/ID")
                                    {
                                        outValue = fieldName.Length >= 4 ? fieldName.Substring(2, 2) : "";
                                        fieldName = "";
                                    }
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "Rows/Row17/Row/Text":
                                    // The remaining rows 17, 18, 22, 31 and 32 share the third
                                    // counter, _lfdKennzahlZeile17Bis32, which the Bericht
                                    // Zeilen17_32 tags read as well.
                                    _lfdKennzahlZeile17Bis32 = 17;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile17Bis32);
                                    break;
                                case "Rows/Row18/Row/Text":
                                    _lfdKennzahlZeile17Bis32 = 18;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile17Bis32);
                                    break;
                                case "Rows/Row22/Row/Text":
                                    _lfdKennzahlZeile17Bis32 = 22;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile17Bis32);
                                    break;
                                case "Rows/Row31/Row/Text":
                                    _lfdKennzahlZeile17Bis32 = 31;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile17Bis32);
                                    break;
                                case "Rows/Row32/Row/Text":
                                    _lfdKennzahlZeile17Bis32 = 32;
                                    outValue = LstAGetZeilenText(_lfdKennzahlZeile17Bis32);
                                    break;
                                case "Rows/Row17/Row/Value":
                                case "Rows/Row18/Row/Value":
                                case "Rows/Row22/Row/Value":
                                case "Rows/Row31/Row/Value":
                                case "Rows/Row32/Row/Value":
                                case "Rows/Row17/Row/ID":
                                case "Rows/Row18/Row/ID":
                                case "Rows/Row22/Row/ID":
                                case "Rows/Row31/Row/ID":
                                case "Rows/Row32/Row/ID":
                                    if (strOutput == "Rows/Row17/Row/Value" || strOutput == "Rows/Row18/Row/Value" || strOutput == "Rows/Row22/Row/Value" || strOutput == "Rows/Row31/Row/Value" || strOutput == "Rows/Row32/Row/Value")
                                    {
                                        formatAsMoney = true;
                                    }
                                    // Only rows 17, 18, 22, 31 and 32 are handled here. Rows 19 to
                                    // 21 and 23 to 30 have their own counters above.
                                    switch (_lfdKennzahlZeile17Bis32)
                                    {
                                        // The rows that have their own counters are not listed
                                        // here. A counter holding one of them, for example 19,
                                        // takes the default and shows the message.
                                        case 17:
                                            fieldName = "Kz42";
                                            break;
                                        case 18:
                                            fieldName = "Kz41";
                                            break;
                                        case 22:
                                            fieldName = "Kz48";
                                            break;
                                        case 31:
                                            // Row 31 uses the same rule as in the Bericht block:
                                            // only state codes "6" and "10" give a field, Kz63.
                                            switch (strFlag)
                                            {
                                                case "6":
                                                    fieldName = "Kz63";
                                                    break;
                                                case "10":
                                                    fieldName = "Kz63";
                                                    break;
                                                default:
                                                    fieldName = "";
                                                    break;
                                            }
                                            break;
                                        case 32:
                                            fieldName = "Kz83";
                                            break;
                                        default:
                                            System.Windows.Forms.MessageBox.Show("Konvertierung für " + aktTag + "Zeilen17_32/TextZeile   lfdKennzahlZeile = " + _lfdKennzahlZeile17Bis32.ToString() + " fehlt");
                                            break;
                                    }
                                    if (strOutput == "Rows/Row17/Row/ID" || strOutput == "Rows/Row18/Row/ID" || strOutput == "Rows/Row22/Row/ID" || strOutput == "Rows/Row31/Row/ID" || strOutput == "Rows/Row32/Row/ID")
                                    {
                                        outValue = fieldName.Length >= 4 ? fieldName.Substring(2, 2) : "";
                                        fieldName = "";
                                    }
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                #endregion
                                // A constant, like BenoetigtHinweis under Bericht. No data is
                                // read, and the value stays "true" through the post-processing.
                                case "Misc/IsAdviceNecessary":
                                    fieldName = "";
                                    outValue = "true";
                                    break;
                                case "TaxOfficeInfo/TaxNumber":
                                    fieldName = "Steuernummer";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "TaxOfficeInfo/Name":
                                    fieldName = "FaName";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "TaxOfficeInfo/Street":
                                    fieldName = "FaStrasse";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                // This case name has no section path, unlike the neighbouring
                                // cases. Only the exact remainder "FinanzamtPlz" reaches it.
                                case "FinanzamtPlz":
                                    fieldName = "FaPlz";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                // The generic lookup below puts the tax office postal code in
                                // front of this value, with a space between them.
                                case "TaxOfficeInfo/ZipCodeAndLocation":
                                    fieldName = "FaOrt";
                                    // The lookup afterwards reads FaPlz from this same node,
                                    // _nodeLxElsa, so both parts of the place line come from one
                                    // element set.
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "CompanyAddressInfo/Name1":
                                    fieldName = "Firma1";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "CompanyAddressInfo/Name2":
                                    fieldName = "Firma2";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "CompanyAddressInfo/Street":
                                    fieldName = "Strasse";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                // Like FinanzamtPlz, this case has no section path. It reads
                                // element Plz, the same element the joined company place line puts
                                // in front.
                                case "FirmaPlz":
                                    fieldName = "Plz";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                // The company postal code is put in front of this value in the
                                // same way.
                                case "CompanyAddressInfo/ZipCodeAndLocation":
                                    fieldName = "Ort";
                                    nodeSearch = _nodeLxElsa;
                                    break;
                                case "Misc/CurrentYear":
                                    // This reads the same Jahr element as the Bericht year tag.
                                    // The value is only printed, so row mappings read later still
                                    // use whatever year was stored before.
                                    fieldName = "Jahr";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "Misc/TimeSpan":
                                    fieldName = "Zeitraum";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "Misc/Corrected":
                                    fieldName = "Kz10";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "Misc/TransferRefund":
                                    fieldName = "Kz29";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "Misc/RecallDirectDebitAuth":
                                    fieldName = "Kz26";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "SenderName":
                                    // The sender cases repeat the Bericht ones with the same names
                                    // and the same node, _nodeIfVars.
                                    fieldName = "IFSenderName";
                                    nodeSearch = _nodeIfVars;
                                    break;
                                case "SenderStrasse":
                                    fieldName = "IFSenderStrasse";
                                    nodeSearch = _nodeIfVars;
                                    break;
                                case "SenderPlz":
                                    fieldName = "IFSenderPlz";
                                    nodeSearch = _nodeIfVars;
                                    break;
                                case "SenderOrt":
                                    fieldName = "IFSenderOrt";
                                    nodeSearch = _nodeIfVars;
                                    break;
                                case "SenderTel":
                                    fieldName = "IFSenderTel";
                                    nodeSearch = _nodeIfVars;
                                    break;
                                case "SenderEmail":
                                    fieldName = "IFSenderEmail";
                                    nodeSearch = _nodeIfVars;
                                    break;
                                case "Status":
                                    fieldName = "Status";
                                    nodeSearch = _nodeKorbInfo;
                                    break;
                                case "DateDelivered":
                                    fieldName = "DateDelivered";
                                    nodeSearch = _nodeKorbInfo;
                                    break;
                                case "Misc/EmployeeCount":
                                    fieldName = "Kz86";
                                    nodeSearch = _nodeSteuerDetails;
                                    break;
                                case "Testmerker":
                                    // The marker goes through the same banner rule at the end as
                                    // under Bericht, so its raw value never prints here either.
                                    fieldName = "Testmerker";
                                    nodeSearch = _nodeParameter;
                                    break;
                                case "IstFirmaWaehrungEuro":
                                    fieldName = "";
                                    outValue = "true";
                                    break;
                                default:
                                    MessageBox.Show("Konvertierung für " + aktTag + strOutput + " fehlt");
                                    break;
                            }
                            break;
                        #endregion
                        #region Zentrale
                        // _nodeSendungsLieferant is the only source for this prefix. When it is
                        // null, every sender field prints blank and no message is shown.
                        case "Zentrale/":
                            switch (strOutput)
                            {
                                // Sender details come from the data supplier node. The phone
                                // number gets the "Tel: " prefix at the end.
                                case "AbsenderName":
                                    // AbsenderName reads element Name. The other sender tags also
                                    // map to shorter element names.
                                    fieldName = "Name";
                                    nodeSearch = _nodeSendungsLieferant;
                                    break;
                                case "AbsenderStrasse":
                                    fieldName = "Strasse";
                                    nodeSearch = _nodeSendungsLieferant;
                                    break;
                                case "AbsenderPlz":
                                    fieldName = "Plz";
                                    nodeSearch = _nodeSendungsLieferant;
                                    break;
                                case "AbsenderOrt":
                                    fieldName = "Ort";
                                    nodeSearch = _nodeSendungsLieferant;
                                    break;
                                case "AbsenderTel":
                                    // The Tel value gets the "Tel: " label at the end, the same as
                                    // IFSenderTel under the report prefixes.
                                    fieldName = "Tel";
                                    nodeSearch = _nodeSendungsLieferant;
                                    break;
                                case "AbsenderEmail":
                                    fieldName = "Email";
                                    nodeSearch = _nodeSendungsLieferant;
                                    break;
                                default:
                                    MessageBox.Show("Konvertierung für " + aktTag + strOutput + " fehlt");
                                    break;
                            }
                            break;
                        #endregion
                        #region Elster
                        case "Elster/":
                            // A trailing "/." is stripped, so "X/." resolves the same as "X".
                            if (strOutput.EndsWith("/."))
                            {
                                // For example,
                                // "DatenTeil/Nutzdatenblock/NutzdatenHeader/NutzdatenTicket/."
                                // becomes the path without "/.". Only one trailing "/." is
                                // removed.
                                strOutput = strOutput.Substring(0, strOutput.Length - 2);
                            }
                            // The certificate nodes are refreshed for the current document on each
                            // call. _currentDocument is 1-based, and 0 or any value above
                            // _nrOfDocuments keeps the nodes from the previous call.
                            if (_currentDocument > 0 && _currentDocument <= _nrOfDocuments)
                            {
                                // Each sub-node is null when its element is missing. The cases
                                // below then get a null search node and print blank.
                                _nodeLstB = _nodeListLstB[_currentDocument - 1];
                                // The index used above is _currentDocument minus one, so document
                                // 1 reads the first certificate. Dauer and every node below are
                                // searched relative to it with _scheme and _nsmgr.
                                _nodeLstBDauer = _nodeLstB.SelectSingleNode(_scheme + "Dauer", _nsmgr);
                                _nodeLstBAllg = _nodeLstB.SelectSingleNode(_scheme + "Allgemein", _nsmgr);
                                // Person and its name and address nodes are refreshed only when
                                // Allgemein exists. Otherwise those fields keep the nodes found
                                // for an earlier document.
                                if (_nodeLstBAllg != null)
                                {
                                    // When Person is missing, the name and address nodes likewise
                                    // keep their earlier values instead of becoming null.
                                    _nodeLstBAllgPers = _nodeLstBAllg.SelectSingleNode(_scheme + "Person", _nsmgr);
                                    if (_nodeLstBAllgPers != null)
                                    {
                                        _nodeLstBAllgPersFamNam = _nodeLstBAllgPers.SelectSingleNode(_scheme + "Familienname", _nsmgr);
                                        _nodeLstBAllgPersAdress = _nodeLstBAllgPers.SelectSingleNode(_scheme + "Adresse", _nsmgr);
                                    }
                                }
                                _nodeLstBBstMkl = _nodeLstB.SelectSingleNode(_scheme + "Besteuerungsmerkmale", _nsmgr);
                                // Without Besteuerungsmerkmale, _nodeListLstBBstMklElstam keeps
                                // the list of the previous document, so the ELStAM cases may still
                                // read it.
                                if (_nodeLstBBstMkl != null)
                                {
                                    // Every ELStAM element of the certificate. The ELStAM cases
                                    // index this list with _nrOfRunningNode.
                                    _nodeListLstBBstMklElstam = _nodeLstBBstMkl.SelectNodes(_scheme + "ELStAM", _nsmgr);
                                }
                                _nodeLstBBstGdl = _nodeLstB.SelectSingleNode(_scheme + "Besteuerungsgrundlagen", _nsmgr);
                                // The employer node and its address are refreshed only when their
                                // parent elements exist, so they carry over from earlier documents
                                // in the same way.
                                if (_nodeLstBBstGdl != null)
                                {
                                    _nodeLstBBstGdlAbg = _nodeLstBBstGdl.SelectSingleNode(_scheme + "Arbeitgeber", _nsmgr);
                                    if (_nodeLstBBstGdlAbg != null)
                                    {
                                        _nodeLstBBstGdlAbgAdr = _nodeLstBBstGdlAbg.SelectSingleNode(_scheme + "Adresse", _nsmgr);
                                    }
                                }
                            }
                            switch (strOutput)
                            {
                                #region TransferHeader
                                case "TransferHeader/TransferTicket":
                                    // Without a transfer header the tag returns at once and skips
                                    // the post-processing.
                                    if (_nodeTransferHeader != null)
                                    {
                                        fieldName = "TransferTicket";
                                        nodeSearch = _nodeTransferHeader;
                                    }
                                    else
                                    {
                                        return "";
                                    }
                                    break;
                                #endregion
                                #region NutzdatenHeader
                                case "DatenTeil/Nutzdatenblock/NutzdatenHeader/NutzdatenTicket":
                                    // The header nodes _nodeNutzdatenHeader and
                                    // _nodeNutzdatenHeaderHrst are not refreshed by the
                                    // per-document block above. They stay the same for every
                                    // document.
                                    fieldName = "NutzdatenTicket";
                                    nodeSearch = _nodeNutzdatenHeader;
                                    break;
                                case "DatenTeil/Nutzdatenblock/NutzdatenHeader/Hersteller/ProduktName":
                                    fieldName = "ProduktName";
                                    nodeSearch = _nodeNutzdatenHeaderHrst;
                                    break;
                                case "DatenTeil/Nutzdatenblock/NutzdatenHeader/Hersteller/ProduktVersion":
                                    fieldName = "ProduktVersion";
                                    nodeSearch = _nodeNutzdatenHeaderHrst;
                                    break;
                                #endregion
                                #region LohnsteuerbescheinigungArt
                                // Tags spelled with this prefix return through GetXmlValueEx at
                                // the top, so these certificate cases run only for variants of the
                                // tag that pass that check.
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Dauer/@jahr":
                                    // The field name is a relative path with an attribute step, so
                                    // the jahr attribute of Dauer is read from the certificate
                                    // node.
                                    fieldName = "Dauer/@jahr";
                                    nodeSearch = _nodeLstB;
                                    break;
                                // The double-slash spelling is accepted as an alias of the
                                // single-slash path.
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person//@geschlecht":
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/@geschlecht":
                                    fieldName = "Person/@geschlecht";
                                    nodeSearch = _nodeLstBAllg;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Familienname/Namenszusatz":
                                    // The name parts are read from the Familienname node found for
                                    // the current document, or carried over as described above.
                                    fieldName = "Namenszusatz";
                                    nodeSearch = _nodeLstBAllgPersFamNam;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Familienname/Titel":
                                    fieldName = "Titel";
                                    nodeSearch = _nodeLstBAllgPersFamNam;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Familienname/Vorname":
                                    fieldName = "Vorname";
                                    nodeSearch = _nodeLstBAllgPersFamNam;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Familienname/Namensvorsatz":
                                    fieldName = "Namensvorsatz";
                                    nodeSearch = _nodeLstBAllgPersFamNam;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Familienname/Name":
                                    fieldName = "Name";
                                    nodeSearch = _nodeLstBAllgPersFamNam;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/Anschriftenzusatz":
                                    fieldName = "Anschriftenzusatz";
                                    nodeSearch = _nodeLstBAllgPersAdress;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/Str":
                                    fieldName = "Str";
                                    nodeSearch = _nodeLstBAllgPersAdress;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/Hausnummer":
                                    fieldName = "Hausnummer";
                                    nodeSearch = _nodeLstBAllgPersAdress;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/HNrZusatz":
                                    fieldName = "HNrZusatz";
                                    nodeSearch = _nodeLstBAllgPersAdress;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/PLZ":
                                    fieldName = "PLZ";
                                    nodeSearch = _nodeLstBAllgPersAdress;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/AuslandsPLZ":
                                    fieldName = "AuslandsPLZ";
                                    nodeSearch = _nodeLstBAllgPersAdress;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/AuslandsPLZ/@laenderkennzeichen":
                                    // The country code is an attribute of AuslandsPLZ and is read
                                    // from the same address node as the postcode.
                                    fieldName = "AuslandsPLZ/@laenderkennzeichen";
                                    nodeSearch = _nodeLstBAllgPersAdress;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Adresse/Ort":
                                    fieldName = "Ort";
                                    nodeSearch = _nodeLstBAllgPersAdress;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/ETIN":
                                    fieldName = "ETIN";
                                    nodeSearch = _nodeLstBAllg;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/IdNr":
                                    fieldName = "IdNr";
                                    nodeSearch = _nodeLstBAllg;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Ordnungsmerkmal":
                                    fieldName = "Ordnungsmerkmal";
                                    nodeSearch = _nodeLstBAllg;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/Geburtsdatum":
                                    // The birth date is read from the Person node itself, not from
                                    // Allgemein like ETIN and IdNr above.
                                    fieldName = "Geburtsdatum";
                                    nodeSearch = _nodeLstBAllgPers;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Steuerklasse":
                                    fieldName = "Steuerklasse";
                                    nodeSearch = _nodeLstBBstMkl;
                                    // _nrOfNodes tells the caller how many times to repeat this
                                    // field. Non-ELStAM variants always report 1.
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Steuerklasse":
                                    fieldName = "Steuerklasse";
                                    // Without ELStAM data, nodeSearch stays null, the field prints
                                    // blank and _nrOfNodes keeps its earlier value.
                                    if (_nodeListLstBBstMklElstam == null)
                                    {
                                        break;
                                    }
                                    // _nrOfRunningNode is the 0-based index of the repetition.
                                    // Item returns null past the end, which prints blank.
                                    nodeSearch = _nodeListLstBBstMklElstam.Item(_nrOfRunningNode);
                                    // For example, three ELStAM blocks make the caller print this
                                    // field three times, with indexes 0 to 2.
                                    _nrOfNodes = _nodeListLstBBstMklElstam.Count;
                                    break;

                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Kinder":
                                    // The plain Kinder tag reads below Besteuerungsmerkmale and
                                    // resets the repeat count to 1, so it prints once.
                                    fieldName = "Kinder";
                                    nodeSearch = _nodeLstBBstMkl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Kinder":
                                    // For example, with two ELStAM blocks and _nrOfRunningNode 1,
                                    // Kinder is read from the second block and _nrOfNodes becomes
                                    // 2.
                                    fieldName = "Kinder";
                                    if (_nodeListLstBBstMklElstam == null)
                                    {
                                        break;
                                    }
                                    nodeSearch = _nodeListLstBBstMklElstam.Item(_nrOfRunningNode);
                                    _nrOfNodes = _nodeListLstBBstMklElstam.Count;
                                    break;

                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Steuerfreibetrag":
                                    fieldName = "Steuerfreibetrag";
                                    nodeSearch = _nodeLstBBstMkl;
                                    _nrOfNodes = 1;
                                    break;
                                // The "Jahr" element spelling and the "@jahr" attribute spelling
                                // both read the attribute.
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Steuerfreibetrag/Jahr":
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Steuerfreibetrag/@jahr":
                                    // The attribute path Steuerfreibetrag/@jahr is read inside the
                                    // ELStAM block picked by _nrOfRunningNode.
                                    fieldName = "Steuerfreibetrag/@jahr";
                                    if (_nodeListLstBBstMklElstam == null)
                                    {
                                        break;
                                    }
                                    nodeSearch = _nodeListLstBBstMklElstam.Item(_nrOfRunningNode);
                                    _nrOfNodes = _nodeListLstBBstMklElstam.Count;
                                    break;

                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Hinzurechnungsbetrag":
                                    fieldName = "Hinzurechnungsbetrag";
                                    nodeSearch = _nodeLstBBstMkl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Hinzurechnungsbetrag/Jahr":
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Hinzurechnungsbetrag/@jahr":
                                    fieldName = "Hinzurechnungsbetrag/@jahr";
                                    if (_nodeListLstBBstMklElstam == null)
                                    {
                                        break;
                                    }
                                    nodeSearch = _nodeListLstBBstMklElstam.Item(_nrOfRunningNode);
                                    _nrOfNodes = _nodeListLstBBstMklElstam.Count;
                                    break;

                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Kirchensteuerabzug/@konfession":
                                    // The denomination is the konfession attribute of
                                    // Kirchensteuerabzug, read below Besteuerungsmerkmale with a
                                    // repeat count of 1.
                                    fieldName = "Kirchensteuerabzug/@konfession";
                                    nodeSearch = _nodeLstBBstMkl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Kirchensteuerabzug/@konfession":
                                    fieldName = "Kirchensteuerabzug/@konfession";
                                    if (_nodeListLstBBstMklElstam == null)
                                    {
                                        break;
                                    }
                                    nodeSearch = _nodeListLstBBstMklElstam.Item(_nrOfRunningNode);
                                    _nrOfNodes = _nodeListLstBBstMklElstam.Count;
                                    break;

                                // This case does not set _nrOfNodes, so the count from an earlier
                                // tag stays in effect.
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/KirchensteuerabzugEheg/@konfession":
                                    fieldName = "KirchensteuerabzugEheg/@konfession";
                                    nodeSearch = _nodeLstBBstMkl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Kirchensteuerabzug/@ehegkonfession":
                                    fieldName = "Kirchensteuerabzug/@ehegkonfession";
                                    nodeSearch = _nodeLstBBstMkl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Kirchensteuerabzug/@ehegkonfession":
                                    fieldName = "Kirchensteuerabzug/@ehegkonfession";
                                    if (_nodeListLstBBstMklElstam == null)
                                    {
                                        break;
                                    }
                                    nodeSearch = _nodeListLstBBstMklElstam.Item(_nrOfRunningNode);
                                    _nrOfNodes = _nodeListLstBBstMklElstam.Count;
                                    break;

                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Steuerklasse/@faktor":
                                    // The factor is the faktor attribute of Steuerklasse, read
                                    // outside the ELStAM blocks. The ELStAM spelling below reads
                                    // it per repetition.
                                    fieldName = "Steuerklasse/@faktor";
                                    nodeSearch = _nodeLstBBstMkl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Steuerklasse/@faktor":
                                    fieldName = "Steuerklasse/@faktor";
                                    if (_nodeListLstBBstMklElstam == null)
                                    {
                                        break;
                                    }
                                    nodeSearch = _nodeListLstBBstMklElstam.Item(_nrOfRunningNode);
                                    _nrOfNodes = _nodeListLstBBstMklElstam.Count;
                                    break;
                                // The ELStAM element's own gueltig_ab is read from the first match
                                // under Besteuerungsmerkmale, not from the indexed repetition.
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/@gueltig_ab":
                                    fieldName = "ELStAM/@gueltig_ab";
                                    nodeSearch = _nodeLstBBstMkl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Steuerklasse/@gueltig_ab":
                                    // These gueltig_ab attributes are looked up relative to
                                    // Besteuerungsmerkmale, not inside the indexed ELStAM block,
                                    // and each resets _nrOfNodes to 1.
                                    fieldName = "Steuerklasse/@gueltig_ab";
                                    nodeSearch = _nodeLstBBstMkl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Kinder/@gueltig_ab":
                                    fieldName = "Kinder/@gueltig_ab";
                                    nodeSearch = _nodeLstBBstMkl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Steuerfreibetrag/@gueltig_ab":
                                    fieldName = "Steuerfreibetrag/@gueltig_ab";
                                    nodeSearch = _nodeLstBBstMkl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Hinzurechnungsbetrag/@gueltig_ab":
                                    fieldName = "Hinzurechnungsbetrag/@gueltig_ab";
                                    nodeSearch = _nodeLstBBstMkl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Kirchensteuerabzug/@gueltig_ab":
                                    fieldName = "Kirchensteuerabzug/@gueltig_ab";
                                    nodeSearch = _nodeLstBBstMkl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/BruttoArbLohn/@lStTab":
                                    // This attribute prints without money formatting, unlike the
                                    // BruttoArbLohn element further down.
                                    fieldName = "BruttoArbLohn/@lStTab";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Grossbuchstaben":
                                    fieldName = "Grossbuchstaben";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/AGS":
                                    fieldName = "AGS";
                                    nodeSearch = _nodeLstBAllg;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/ArbGName":
                                    // The employer fields read _nodeLstBBstGdlAbg, and the address
                                    // fields below read its Adresse node.
                                    fieldName = "ArbGName";
                                    nodeSearch = _nodeLstBBstGdlAbg;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/ArbGStNr":
                                    fieldName = "ArbGStNr";
                                    nodeSearch = _nodeLstBBstGdlAbg;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/Adresse/Str":
                                    fieldName = "Str";
                                    nodeSearch = _nodeLstBBstGdlAbgAdr;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/Adresse/Hausnummer":
                                    fieldName = "Hausnummer";
                                    nodeSearch = _nodeLstBBstGdlAbgAdr;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/Adresse/HNrZusatz":
                                    fieldName = "HNrZusatz";
                                    nodeSearch = _nodeLstBBstGdlAbgAdr;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/Adresse/PLZ":
                                    fieldName = "PLZ";
                                    nodeSearch = _nodeLstBBstGdlAbgAdr;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/Adresse/Ort":
                                    fieldName = "Ort";
                                    nodeSearch = _nodeLstBBstGdlAbgAdr;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Dauer/Anfang":
                                    // The start and end come from Dauer and are printed as stored,
                                    // with no date formatting.
                                    fieldName = "Anfang";
                                    nodeSearch = _nodeLstBDauer;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Dauer/Ende":
                                    fieldName = "Ende";
                                    nodeSearch = _nodeLstBDauer;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/AnzahlU":
                                    // AnzahlU is printed unformatted, like the counts, years and
                                    // codes in this branch.
                                    fieldName = "AnzahlU";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                // Amount fields are formatted as money. Plain counts, years and
                                // dates below are not.
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/BruttoArbLohn":
                                    fieldName = "BruttoArbLohn";
                                    // The amount cases from here on set formatAsMoney, which
                                    // GetNodeText receives together with the form kind "LStB".
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/LSteuer":
                                    fieldName = "LSteuer";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Soli":
                                    fieldName = "Soli";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbnKiSteuer":
                                    fieldName = "ArbnKiSteuer";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/EhegKiSteuer":
                                    fieldName = "EhegKiSteuer";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBez":
                                    fieldName = "StBegVBez";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBezMKalJahr":
                                    fieldName = "StBegVBezMKalJahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ErmStBetrMKalJahr":
                                    fieldName = "ErmStBetrMKalJahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/LSteuerMKalJahr":
                                    fieldName = "LSteuerMKalJahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/SoliMKalJahr":
                                    fieldName = "SoliMKalJahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/KiSteuerArbnMKalJahr":
                                    fieldName = "KiSteuerArbnMKalJahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/KiSteuerEhegMKalJahr":
                                    fieldName = "KiSteuerEhegMKalJahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/KurzArbGeld":
                                    fieldName = "KurzArbGeld";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiArbLohnDBA":
                                    fieldName = "StFreiArbLohnDBA";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiArbLohnATE":
                                    fieldName = "StFreiArbLohnATE";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiArbgLeistg":
                                    fieldName = "StFreiArbgLeistg";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/PauschArbgLeistg":
                                    fieldName = "PauschArbgLeistg";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiArbgLeistgPens":
                                    fieldName = "StFreiArbgLeistgPens";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StPflichtArbLohnMKalJahr":
                                    fieldName = "StPflichtArbLohnMKalJahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiVerpfleg":
                                    fieldName = "StFreiVerpfleg";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiDopHaushalt":
                                    fieldName = "StFreiDopHaushalt";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbgAnteilRenVers":
                                    fieldName = "ArbgAnteilRenVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbgAnteilBerufsVers":
                                    fieldName = "ArbgAnteilBerufsVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbnAnteilRenVers":
                                    fieldName = "ArbnAnteilRenVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbnAnteilBerufsVers":
                                    fieldName = "ArbnAnteilBerufsVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiArbgZuschKrankVers":
                                    fieldName = "StFreiArbgZuschKrankVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiArbgZuschBerufsVers":
                                    fieldName = "StFreiArbgZuschBerufsVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiGeKrankVers":
                                    fieldName = "StFreiGeKrankVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiPrKrankVers":
                                    fieldName = "StFreiPrKrankVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StFreiGePflegeVers":
                                    fieldName = "StFreiGePflegeVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbnAnteilSozVers":
                                    fieldName = "ArbnAnteilSozVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/AusgezKinderGeld":
                                    fieldName = "AusgezKinderGeld";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                // Not formatted as money, unlike the surrounding amounts.
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Kammerbeitrag":
                                    fieldName = "Kammerbeitrag";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBez/@bmgfreibetrag":
                                    // This attribute is formatted as money. The @jahr, @beginn and
                                    // @ende attributes of StBegVBez below are printed as stored.
                                    fieldName = "StBegVBez/@bmgfreibetrag";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBez/@jahr":
                                    fieldName = "StBegVBez/@jahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBez/@beginn":
                                    fieldName = "StBegVBez/@beginn";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBez/@ende":
                                    fieldName = "StBegVBez/@ende";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBez/@einmversbezug":
                                    // This attribute is formatted as money, unlike the
                                    // EinmVersBezug element further down, which prints
                                    // unformatted.
                                    fieldName = "StBegVBez/@einmversbezug";
                                    nodeSearch = _nodeLstBBstGdl;
                                    formatAsMoney = true;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBezMKalJahr/@jahr":
                                    fieldName = "StBegVBezMKalJahr/@jahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/BMGVersFreibetrag":
                                    // BMGVersFreibetrag prints unformatted, although the
                                    // bmgfreibetrag attribute of StBegVBez above is formatted as
                                    // money.
                                    fieldName = "BMGVersFreibetrag";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/BMGVersFreibetrag/@beginn":
                                    fieldName = "BMGVersFreibetrag/@beginn";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/BMGVersFreibetrag/@jahr":
                                    fieldName = "BMGVersFreibetrag/@jahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;

                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/EinmVersBezug":
                                    fieldName = "EinmVersBezug";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/EinmVersBezug/@jahr":
                                    fieldName = "EinmVersBezug/@jahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;

                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Wert/@name":
                                    // Wert and Text are read relative to Besteuerungsgrundlagen
                                    // with no index, so unlike the ELStAM cases they have no
                                    // repetition.
                                    fieldName = "Wert/@name";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Wert":
                                    fieldName = "Wert";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Text/@name":
                                    fieldName = "Text/@name";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Text":
                                    fieldName = "Text";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;

                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez":
                                    // The VBez tags reset _nrOfNodes to 1, so they print once per
                                    // certificate.
                                    fieldName = "VBez";
                                    nodeSearch = _nodeLstBBstGdl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez/@bmgfreibetrag":
                                    fieldName = "VBez/@bmgfreibetrag";
                                    nodeSearch = _nodeLstBBstGdl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez/@ende":
                                    fieldName = "VBez/@ende";
                                    nodeSearch = _nodeLstBBstGdl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez/@beginn":
                                    fieldName = "VBez/@beginn";
                                    nodeSearch = _nodeLstBBstGdl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez/@jahr":
                                    fieldName = "VBez/@jahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez/@einmversbezug":
                                    fieldName = "VBez/@einmversbezug";
                                    nodeSearch = _nodeLstBBstGdl;
                                    _nrOfNodes = 1;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ErmStVBezMKalJahr":
                                    // This field and its year attribute print unformatted.
                                    fieldName = "ErmStVBezMKalJahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ErmStVBezMKalJahr/@jahr":
                                    fieldName = "ErmStVBezMKalJahr/@jahr";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbnAnteilKrankVers":
                                    // These three shares are read without money formatting, unlike
                                    // ArbnAnteilRenVers and ArbnAnteilSozVers above.
                                    fieldName = "ArbnAnteilKrankVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbnAnteilPflegVers":
                                    fieldName = "ArbnAnteilPflegVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ArbnAnteilArblVers":
                                    fieldName = "ArbnAnteilArblVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;

                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/BeitrPrKrankVers":
                                    // BeitrPrKrankVers also prints without money formatting.
                                    fieldName = "BeitrPrKrankVers";
                                    nodeSearch = _nodeLstBBstGdl;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/ArbGFAName":
                                    // The employer's tax office name and number read the
                                    // Arbeitgeber node, not its address.
                                    fieldName = "ArbGFAName";
                                    nodeSearch = _nodeLstBBstGdlAbg;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Arbeitgeber/ArbGFANr":
                                    fieldName = "ArbGFANr";
                                    nodeSearch = _nodeLstBBstGdlAbg;
                                    break;
                                #endregion
                                // These fields are read directly below the certificate node.
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/IstKammerbeitrag":
                                    fieldName = "IstKammerbeitrag";
                                    nodeSearch = _nodeLstB;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/KammerbeitragText":
                                    fieldName = "KammerbeitragText";
                                    nodeSearch = _nodeLstB;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Kammerbeitrag":
                                    fieldName = "Kammerbeitrag";
                                    nodeSearch = _nodeLstB;
                                    break;
                                case "DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Info/PersonnelNumber":
                                    // Info/PersonnelNumber is a relative path below the
                                    // certificate node, read like the other fields that sit
                                    // directly under it.
                                    fieldName = "Info/PersonnelNumber";
                                    nodeSearch = _nodeLstB;
                                    break;
                                #region Employees
                                case "Employees/Firma/NameZeile1":
                                    // The company header fields for the employee list read
                                    // _nodeFirma, which the per-document block above does not
                                    // refresh.
                                    fieldName = "NameZeile1";
                                    nodeSearch = _nodeFirma;
                                    break;
                                case "Employees/Firma/NameZeile2":
                                    fieldName = "NameZeile2";
                                    nodeSearch = _nodeFirma;
                                    break;
                                case "Employees/Firma/Name":
                                    fieldName = "Name";
                                    nodeSearch = _nodeFirma;
                                    break;
                                case "Employees/Firma/Strasse":
                                    fieldName = "Strasse";
                                    nodeSearch = _nodeFirma;
                                    break;
                                case "Employees/Firma/Plz":
                                    fieldName = "Plz";
                                    nodeSearch = _nodeFirma;
                                    break;
                                case "Employees/Firma/Ort":
                                    fieldName = "Ort";
                                    nodeSearch = _nodeFirma;
                                    break;
                                case "Employees/Firma/Abrechnungsmonat":
                                    fieldName = "Abrechnungsmonat";
                                    nodeSearch = _nodeFirma;
                                    break;
                                case "Employees/Firma/Sendedatum":
                                    fieldName = "Sendedatum";
                                    nodeSearch = _nodeFirma;
                                    break;
                                case "Employees/Info/IsSent":
                                    // The IsSent and IsAccepted flags are printed exactly as
                                    // _nodeInfo stores them.
                                    fieldName = "IsSent";
                                    nodeSearch = _nodeInfo;
                                    break;
                                case "Employees/Info/IsAccepted":
                                    fieldName = "IsAccepted";
                                    nodeSearch = _nodeInfo;
                                    break;
                                case "Employees/Employee/gesendet":
                                    fieldName = "gesendet";
                                    // _currentEmployee is 1-based. Item returns null when the
                                    // index is out of range, which leaves the field blank. A null
                                    // _nodeListEmployee would throw here.
                                    nodeSearch = _nodeListEmployee.Item(_currentEmployee - 1);
                                    break;
                                case "Employees/Employee/Personalnummer":
                                    fieldName = "Personalnummer";
                                    // For example, _currentEmployee 3 reads the employee at index
                                    // 2.
                                    nodeSearch = _nodeListEmployee.Item(_currentEmployee - 1);
                                    break;
                                case "Employees/Employee/Nachname":
                                    fieldName = "Nachname";
                                    nodeSearch = _nodeListEmployee.Item(_currentEmployee - 1);
                                    break;
                                case "Employees/Employee/Vorname":
                                    fieldName = "Vorname";
                                    nodeSearch = _nodeListEmployee.Item(_currentEmployee - 1);
                                    break;
                                case "Employees/Employee/Zeitraum":
                                    fieldName = "Zeitraum";
                                    nodeSearch = _nodeListEmployee.Item(_currentEmployee - 1);
                                    break;
                                case "Employees/Employee/Nutzdatenticket":
                                    fieldName = "Nutzdatenticket";
                                    nodeSearch = _nodeListEmployee.Item(_currentEmployee - 1);
                                    break;
                                case "Employees/Employee/Bemerkung":
                                    fieldName = "Bemerkung";
                                    nodeSearch = _nodeListEmployee.Item(_currentEmployee - 1);
                                    break;
                                #endregion
                                default:
                                    MessageBox.Show("Konvertierung für " + aktTag + strOutput + " fehlt");
                                    break;
                            }
                            break;
                        #endregion
                        default:
                            // Reached only when no prefix matched. aktTag is then empty, so the
                            // message shows the whole tag.
                            MessageBox.Show("Konvertierung für " + aktTag + strOutput + " fehlt");
                            break;
                    }
                }
                else
                {
                    // Unreachable in practice: a prefix that did not match gives "", and "" always
                    // equals the substring compared above.
                    MessageBox.Show("Konvertierung für " + inTag + " fehlt");
                }
                // Wurde der Wert noch nicht bestimmt, jetzt ermitteln
                if (outValue.Equals("") && !fieldName.Equals("") && nodeSearch != null)
                {
                    // The last argument names the form kind for GetNodeText: "LStA" for the
                    // payroll tax return prefixes, "LStB" for "Elster/", and empty for the other
                    // prefixes.
                    switch (aktTag)
                    {
                        case "Bericht/":
                            // For example, "Bericht/Steuernummer" arrives here with fieldName
                            // "Steuernummer" and nodeSearch _nodeSteuerDetails.
                            outValue = GetNodeText(fieldName, nodeSearch, formatAsMoney, "LStA");
                            break;
                        case "Elster/":
                            // Elster tags use "LStB" and keep the money flag their case set.
                            // Attributes and codes arrive with it false.
                            outValue = GetNodeText(fieldName, nodeSearch, formatAsMoney, "LStB");
                            break;
                        case "TaxRegistrationReport/":
                            outValue = GetNodeText(fieldName, nodeSearch, formatAsMoney, "LStA");
                            // Place fields on the return are printed as "postcode place". For
                            // example, Plz "12345" and Ort "Musterstadt" print as "12345
                            // Musterstadt". When the postcode is missing, the result starts with a
                            // space.
                            if (fieldName == "Ort")
                            {
                                // The postcode is read with the same money flag, which is false
                                // for both place fields.
                                outValue = GetNodeText("Plz", nodeSearch, formatAsMoney, "LStA") + " " + outValue;
                            }
                            else if (fieldName == "FaOrt")
                            {
                                outValue = GetNodeText("FaPlz", nodeSearch, formatAsMoney, "LStA") + " " + outValue;
                            }
                            break;
                        default:
                            // Only Zentrale tags reach this default. The ElstamArt and KorbInfo
                            // branches leave nodeSearch null, and unmatched tags have no field.
                            outValue = GetNodeText(fieldName, nodeSearch, formatAsMoney, "");
                            break;
                    }
                }
            }
            else if (inTag.Equals(aktTag))
            {
                // A bare prefix tag resolves to "true". The template can use it as a flag to show
                // that section.
                outValue = "true";
            }

            // Stores the return year for the row mappings and the period text. Only the
            // "AktuellesJahr" tag updates it; the "Misc/CurrentYear" tag does not.
            if (fieldName.Equals("Jahr") && strOutput.Equals("AktuellesJahr"))
            {
                // _steuerJahr keeps this value for every later call until the next AktuellesJahr
                // tag replaces it.
                _steuerJahr = outValue;
            }

            // Only the Bericht period tag is converted. "Misc/TimeSpan" prints the raw code.
            if (fieldName.Equals("Zeitraum") && strOutput.Equals("Anmeldezeitraum"))
            {
                // GetZeitanzeige receives the period code as read and the stored year. A missing
                // period element is passed in as an empty string.
                outValue = GetZeitanzeige(outValue, _steuerJahr);
            }

            // This covers the KorbInfo date as well, which was already formatted above.
            if (fieldName.Equals("DateDelivered"))
            {
                // This runs for the Bericht and TaxRegistrationReport DateDelivered tags, where
                // fieldName is set. A missing date is passed to FormatDateTime as an empty string.
                outValue = FormatDateTime(outValue);
            }
            // The placeholder ticket is replaced by the NutzdatenTicket stored on the data server
            // under the first GUID in the print GUID list. If the list has no GUID or the field is
            // empty, the result is blank.
            if (strOutput.Equals("Protocol/NutzdatenTicket") && outValue == "@NDTicket@")
            {
                // Pruefmitteilung
                string sGuid = string.Empty;
                // Only an ElstamArt tag can reach here with the placeholder. Every other prefix
                // shows a message for this remainder and leaves outValue empty.
                XmlDocument xmlDoc = new System.Xml.XmlDocument();
                // LoadXml throws if _printGuidList is not well-formed XML, and this branch
                // requires it to hold a GuidList root.
                xmlDoc.LoadXml(_printGuidList);
                // Only the first GUID child of the GuidList root is used. When the list holds
                // several GUIDs, the ticket of the first one is printed.
                XmlNode nodeGuid = xmlDoc.SelectSingleNode("GuidList/GUID");
                if (nodeGuid != null)
                {
                    sGuid = nodeGuid.InnerText;
                }
                string sNutzdatenTicket = string.Empty;
                if (!string.IsNullOrEmpty(sGuid))
                {
                    // The return value of GetField is not checked. Only the out value decides what
                    // is printed.
                    ElsterDataServer.GetField(sGuid, "NutzdatenTicket", out sNutzdatenTicket);
                }

                // A null ticket from GetField becomes an empty string, so the field prints blank
                // rather than failing later.
                outValue = string.IsNullOrEmpty(sNutzdatenTicket) ? "" : sNutzdatenTicket;
            }
            // Only the three marker values listed produce the test banner. Any other marker value,
            // including an empty one, blanks the field, so the raw marker never appears on the
            // form.
            if (fieldName.Equals("Testmerker"))
            {
                if (outValue.Equals("700000004") || outValue.Equals("220000000") || outValue.Equals("220002000"))
                {
                    outValue = "***Testfall***   ***Testfall***   ***Testfall***";
                }
                else
                {
                    outValue = "";
                }
            }
            // The label is added only when there is a number, so an empty phone field prints
            // nothing rather than a bare "Tel: ".
            if (fieldName.Equals("IFSenderTel") || fieldName.Equals("Tel"))
            {
                if (!outValue.Equals(""))
                {
                    outValue = "Tel: " + outValue;
                }
            }

            // Only the escaped angle brackets are turned back into characters. Other entities,
            // such as &amp;, stay as they are.
            outValue = outValue.Replace(@"&gt;", ">");
            // For example, "A &lt;B&gt;" prints as "A <B>". Text such as "&amp;lt;" contains no
            // "&lt;" and stays unchanged.
            outValue = outValue.Replace(@"&lt;", "<");

            return outValue;
        }
    }
}
