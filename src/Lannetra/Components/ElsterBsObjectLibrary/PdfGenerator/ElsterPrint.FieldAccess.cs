/*
 * Builds the employee overview XML for tax certificate (Lohnsteuerbescheinigung) printing and
 * answers the print callbacks of IElsterPrint20 on ElsterPrint. PrepareEmployeesForOverview turns
 * each certificate node into an Employee element under _nodeEmployees and sets _nrOfEmployees and
 * _nodeListEmployee. XMLLoop later reads those counts. XMLLoop and XmlLoopEx tell the caller
 * whether the section named by a print tag path should be output again. They advance shared
 * counters, one-shot flags and the current Nutzdatenblock as they go, so their results depend on
 * the order of calls. Get, GetNumeric, GetCurrencyValue, FormatCurrency and Is dispatch on
 * _taxType, and separate helpers read the data deliverer and check server replies.
 */
using System;
using System.Windows.Forms;
using System.Xml;

using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.ElsterAccess;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterInternals;
using VALVAVEL.Core.Diagnostics;

using ElsterDbDeclarations = Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator {
    public partial class ElsterPrint: IElsterPrint20 {

        /// <summary>
        /// Appends a Firma element with the sender data to _nodeEmployees, then one Employee
        /// element per node in _nodeListLstB. Sendedatum is read as yyyyMMdd and written as
        /// dd.MM.yyyy: characters 6–7 become the day, 4–5 the month and 0–3 the year, so a
        /// non-blank value needs at least 8 characters.
        /// </summary>
        private void PrepareEmployeesForOverview(string sendedatum, string abrechnungsmonat, string ort, string strasse, string name, string plz) {
            // With no _nodeEmployees the method does nothing, and _nodeFirma, _nrOfEmployees and
            // _nodeListEmployee keep their earlier values.
            if ( _nodeEmployees != null ) {
                XmlElement root = _docMa.CreateElement("Firma");
                _nodeEmployees.AppendChild(root);
                XmlNode elem = _docMa.CreateElement("Sendedatum");
                // A null or blank Sendedatum still appends the element, left empty.
                if ( string.IsNullOrWhiteSpace(sendedatum) == false )
                    elem.InnerText = string.Format("{0}.{1}.{2}", sendedatum.Substring(6, 2), sendedatum.Substring(4, 2), sendedatum.Substring(0, 4));
                root.AppendChild(elem);
                elem = _docMa.CreateElement("Abrechnungsmonat");
                elem.InnerText = abrechnungsmonat;
                root.AppendChild(elem);
                elem = _docMa.CreateElement("Ort");
                elem.InnerText = ort;
                root.AppendChild(elem);
                elem = _docMa.CreateElement("Plz");
                elem.InnerText = plz;
                root.AppendChild(elem);
                elem = _docMa.CreateElement("Strasse");
                elem.InnerText = strasse;
                root.AppendChild(elem);
                elem = _docMa.CreateElement("Name");
                elem.InnerText = name;
                root.AppendChild(elem);
                // Keeps the company element in _nodeFirma for use after this method.
                _nodeFirma = root;

                // Without a certificate list only the Firma block is built, and the employee count
                // and list are left as they were.
                if (_nodeListLstB == null) {
                    return;
                }

                // This count bounds the "Elster/Employees/Employee" case in XMLLoop.
                _nrOfEmployees = _nodeListLstB.Count;
                // Employee elements are appended in the order OrderBy yields, not in document
                // order.
                foreach ( XmlNode node in _nodeListLstB.OrderBy(_nsmgr, _scheme, LstbStornoNsPrefix) ) {
                    XmlElement employeeNode = _docMa.CreateElement("Employee");
                    _nodeEmployees.AppendChild(employeeNode);

                    // <Nutzdatenticket>
                    elem = _docMa.CreateElement("Nutzdatenticket");
                    // The ticket sits in the NutzdatenHeader of the certificate's grandparent. The
                    // Nutzdatenticket element is appended only when that header is found.
                    string xpath = string.Format("{0}NutzdatenHeader/{0}NutzdatenTicket", _schemeElsterYr);
                    XmlNode nutzdatenNode = node.ParentNode.ParentNode.SelectSingleNode(xpath, _nsmgr);
                    if ( nutzdatenNode != null ) {
                        elem.InnerText = nutzdatenNode.InnerText;
                        employeeNode.AppendChild(elem);
                    }

                    // <Nachname>
                    xpath = string.Format("{0}Allgemein/{0}Person/{0}Familienname/{0}Name", _scheme);
                    // Unlike the ticket, the name and ID elements are always appended, and stay
                    // empty when the source node is missing.
                    XmlNode elemTmp = node.SelectSingleNode(xpath, _nsmgr);
                    elem = _docMa.CreateElement("Nachname");
                    if ( elemTmp != null )
                        elem.InnerText = elemTmp.InnerText;
                    employeeNode.AppendChild(elem);

                    // <Vorname>
                    xpath = string.Format("{0}Allgemein/{0}Person/{0}Familienname/{0}Vorname", _scheme);
                    elemTmp = node.SelectSingleNode(xpath, _nsmgr);
                    elem = _docMa.CreateElement("Vorname");
                    if ( elemTmp != null )
                        elem.InnerText = elemTmp.InnerText;
                    employeeNode.AppendChild(elem);

                    // <EmployeeId>
                    elem = _docMa.CreateElement("EmployeeId");
                    elemTmp = node.SelectSingleNode(string.Format("{0}Allgemein/{0}IdNr", _scheme), _nsmgr);
                    if ( elemTmp != null )
                        elem.InnerText = elemTmp.InnerText;
                    employeeNode.AppendChild(elem);

                    // <Zeitraum>
                    var lstbType = LstbXmlNodeHelper.GetLstbType(node, _nsmgr, _scheme, LstbStornoNsPrefix);

                    // Correction, OriginProcess and any unlisted type share this branch; only
                    // Storno has its own.
                    switch ( lstbType ) {
                        case LstbXmlNodeHelper.LstbType.Correction:
                        case LstbXmlNodeHelper.LstbType.OriginProcess:
                        default:
                            XmlNode nodeDauer = node.SelectSingleNode(string.Format("{0}Dauer", _scheme), _nsmgr);

                            if ( nodeDauer != null ) {
                                // Once Dauer exists, the code reads its jahr attribute and its
                                // Anfang and Ende children without null checks.
                                string txtJahr = nodeDauer.Attributes["jahr"].Value;
                                xpath = string.Format("{0}Anfang", _scheme);
                                var anfang = nodeDauer.SelectSingleNode(xpath, _nsmgr).InnerText;
                                xpath = string.Format("{0}Ende", _scheme);
                                var ende = nodeDauer.SelectSingleNode(xpath, _nsmgr).InnerText;
                                // Anfang and Ende are read as ddMM, and only the last two digits
                                // of jahr are used for both ends. Anfang ddMM, Ende ddMM and jahr
                                // yyyy give "dd.MM.yy - dd.MM.yy".
                                string txtZraum = string.Format("{0}.{1}.{2} - {3}.{4}.{5}", anfang.Substring(0, 2), anfang.Substring(2, 2), txtJahr.Substring(2, 2),
                                    ende.Substring(0, 2), ende.Substring(2, 2), txtJahr.Substring(2, 2));

                                var childNode = employeeNode.AppendChild(_docMa.CreateElement("Zeitraum"));
                                childNode.InnerText = txtZraum;
                            }

                            // Corrections get the remark "Korrektur" after Zeitraum.
                            if ( lstbType == LstbXmlNodeHelper.LstbType.Correction ) {
                                var bemerkungNode = employeeNode.AppendChild(_docMa.CreateElement("Bemerkung"));
                                bemerkungNode.InnerText = "Korrektur";
                            }

                            // Any type other than OriginProcess gets a sent status derived from
                            // its Info data.
                            if ( lstbType != LstbXmlNodeHelper.LstbType.OriginProcess ) {
                                // There is at most one Info element under _nodeEmployees, shared
                                // with the Storno branch. The first record that reaches this point
                                // creates and fills it, and later records leave it unchanged.
                                _nodeInfo = _nodeEmployees.SelectSingleNode("Info");

                                if ( _nodeInfo == null ) {
                                    _nodeInfo = _nodeEmployees.AppendChild(_docMa.CreateElement("Info"));
                                    XmlNode isAcceptedNode = _nodeInfo.AppendChild(_docMa.CreateElement("IsAccepted"));

                                    elemTmp = node.SelectSingleNode(string.Format("./{0}Info/{0}ProtocolState", _scheme), _nsmgr);

                                    if ( elemTmp != null ) {
                                        // The overall IsAccepted is "true" for Accepted or
                                        // PartiallyAccepted. It stays empty when ProtocolState is
                                        // missing.
                                        bool isAccepted = elemTmp.InnerText == "Accepted" || elemTmp.InnerText == "PartiallyAccepted";
                                        isAcceptedNode.InnerText = isAccepted ? "true" : "false";
                                    }

                                    XmlNode isSentNode = _nodeInfo.AppendChild(_docMa.CreateElement("IsSent"));

                                    elemTmp = node.SelectSingleNode(string.Format("./{0}Info/{0}IsSent", _scheme), _nsmgr);

                                    if ( elemTmp != null ) {
                                        isSentNode.InnerText = elemTmp.InnerText;
                                    }
                                }

                                // gesendet defaults to true and only a PartiallyAccepted protocol
                                // consults the record's own IsAccepted. Exactly "true" keeps it
                                // true, and any other text or a missing node gives false. Any
                                // other ProtocolState value, or none at all, leaves it true.
                                var gesendet = true;

                                elemTmp = node.SelectSingleNode(string.Format("./{0}Info/{0}ProtocolState", _scheme), _nsmgr);

                                if ( elemTmp != null && elemTmp.InnerText == "PartiallyAccepted" ) {
                                    elemTmp = node.SelectSingleNode(string.Format("./{0}Info/{0}IsAccepted", _scheme), _nsmgr);

                                    if ( elemTmp != null )
                                        gesendet = elemTmp.InnerText == "true";
                                    else
                                        gesendet = false;
                                }

                                elem = _docMa.CreateElement("gesendet");
                                elem.InnerText = gesendet ? "true" : "false";
                                employeeNode.AppendChild(elem);
                            }
                            else { // lstbType == LstbXmlNodeHelper.LstbType.OriginProcess
                                // Original process records are always marked as sent and never
                                // create or read Info.
                                elem = _docMa.CreateElement("gesendet");
                                elem.InnerText = "true";
                                employeeNode.AppendChild(elem);
                            }
                            break;
                        case LstbXmlNodeHelper.LstbType.Storno:
                            // Storno records get the remark "Storno". Their Zeitraum is copied
                            // verbatim from Info/TimePeriod instead of being built from Dauer.
                            var stornoBemerkungNode = employeeNode.AppendChild(_docMa.CreateElement("Bemerkung"));
                            stornoBemerkungNode.InnerText = "Storno";

                            XmlNode stornoTimePeriod = node.SelectSingleNode(string.Format("./{0}:Info/{0}:TimePeriod", LstbStornoNsPrefix), _nsmgr);
                            if ( stornoTimePeriod != null ) {
                                var childNode = employeeNode.AppendChild(_docMa.CreateElement("Zeitraum"));
                                childNode.InnerText = stornoTimePeriod.InnerText;
                            }

                            _nodeInfo = _nodeEmployees.SelectSingleNode("Info");
                            if ( _nodeInfo == null ) {
                                _nodeInfo = _nodeEmployees.AppendChild(_docMa.CreateElement("Info"));
                                XmlNode isAcceptedNode = _nodeInfo.AppendChild(_docMa.CreateElement("IsAccepted"));

                                // For Storno the shared IsAccepted is copied from the record's
                                // IsAccepted text, not derived from ProtocolState as in the other
                                // branch.
                                elemTmp = node.SelectSingleNode(string.Format("./{0}:Info/{0}:IsAccepted", LstbStornoNsPrefix), _nsmgr);

                                if ( elemTmp != null ) {
                                    isAcceptedNode.InnerText = elemTmp.InnerText;
                                }

                                XmlNode isSentNode = _nodeInfo.AppendChild(_docMa.CreateElement("IsSent"));

                                elemTmp = node.SelectSingleNode(string.Format("./{0}:Info/{0}:IsSent", LstbStornoNsPrefix), _nsmgr);

                                if ( elemTmp != null ) {
                                    isSentNode.InnerText = elemTmp.InnerText;
                                }
                            }

                            // Uses the same gesendet rule as the other branch, read from the
                            // Storno namespace.
                            var stornoGesendet = true;

                            elemTmp = node.SelectSingleNode(string.Format("./{0}:Info/{0}:ProtocolState", LstbStornoNsPrefix), _nsmgr);

                            if ( elemTmp != null && elemTmp.InnerText == "PartiallyAccepted" ) {
                                elemTmp = node.SelectSingleNode(string.Format("./{0}:Info/{0}:IsAccepted", LstbStornoNsPrefix), _nsmgr);

                                if ( elemTmp != null )
                                    stornoGesendet = elemTmp.InnerText == "true";
                                else
                                    stornoGesendet = false;
                            }

                            elem = _docMa.CreateElement("gesendet");
                            elem.InnerText = stornoGesendet ? "true" : "false";
                            employeeNode.AppendChild(elem);

                            break;
                    }

                    // Personalnummer is appended last, and only when the helper returns a non-null
                    // value.
                    var personnelNumber = LstbXmlNodeHelper.GetPersonnelNumber(lstbType, node, _nsmgr, _scheme, LstbStornoNsPrefix);
                    if ( personnelNumber != null ) {
                        var childNode = employeeNode.AppendChild(_docMa.CreateElement("Personalnummer"));
                        childNode.InnerText = personnelNumber;
                    }
                }

                // "//Employee" is an absolute path, so it collects every Employee element in the
                // whole _docMa document, not only those under _nodeEmployees.
                _nodeListEmployee = _nodeEmployees.SelectNodes("//Employee");
            }
        }

        /// <summary>
        /// Loads all data deliverers from the data server and returns the first SendungsLieferant
        /// element, or null. txtErrors is not evaluated. An empty reply shows "the data deliverer
        /// could not be read" and returns null.
        /// </summary>
        XmlNode GetDataDelivererFromGeneralTable() {
            string txtAllValues = "";
            string txtErrors = "";
            ElsterDataServer.GetData(ElsterDbDeclarations.DataProviderActionType.GetAllDeliverer, "", out txtErrors, "", out txtAllValues);
            if ( txtAllValues == "" ) {
                MessageBox.Show("Der Datenübermittler konnte nicht gelesen werden.");
                return null;
            }

            try {
                // LoadXml replaces whatever _docCentral held before, so the returned node belongs
                // to this latest load.
                _docCentral.LoadXml(txtAllValues);
                return _docCentral.SelectSingleNode("//SendungsLieferant");
            } catch ( XmlException exc ) {
                MessageBox.Show("Der Zentraldatenbereich enthält keine gültigen XML-Daten.\r\n\r\n" +
                                "\tEs trat folgender Ausnahmefehler auf:\r\n\t" + exc);
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the root element is Result, it has both Code and Text children,
        /// and Code is exactly "0". The Text content is not checked.
        /// </summary>
        static bool CheckElsterServerResult(string resultXml) {
            bool bResult = false;
            // ErgebnisElster

            //<Result><Code>0</Code><Text>OK</Text></Result> OK

            XmlDocument xmlDoc = new XmlDocument();
            // This parse is not guarded, so malformed XML raises XmlException to the caller,
            // unlike in CheckGuidFromElsterServer.
            xmlDoc.LoadXml(resultXml);
            // A relative "Result" from the document node matches only a root element of that name.
            XmlNode resultNode = xmlDoc.SelectSingleNode("Result");
            if ( resultNode != null ) {
                XmlNode codeNode = resultNode.SelectSingleNode("Code");
                XmlNode textNode = resultNode.SelectSingleNode("Text");
                if ( codeNode != null && textNode != null ) {
                    if ( codeNode.InnerText == "0" ) {
                        bResult = true;
                    }
                }
            }

            return bResult;
        }

        /// <summary>
        /// Compares the first GUID element found anywhere in the reply with the requested value, by
        /// exact case-sensitive string equality. Malformed XML is logged and treated as a mismatch.
        /// </summary>
        static bool CheckGuidFromElsterServer(string requestedGuid, string receivedXml) {
            XmlDocument xmlDoc = new XmlDocument();
            try {
                xmlDoc.LoadXml(receivedXml);
                XmlNode guidNode = xmlDoc.SelectSingleNode("//GUID");

                if ( guidNode != null ) {
                    if ( guidNode.InnerText == requestedGuid )
                        return true;
                }
            } catch ( XmlException xmlException ) {
                Log.Error(xmlException.ToString());
            }

            return false;
        }

        /// <summary>
        /// Picks the lookup by tax type: UStDV and UStVA form one family, and UStE, EueR and ZM the
        /// other. Elstam returns the fixed text "8888.0" whatever the arguments. An unknown type
        /// stores the warning in _warnMsg, shows it under WarnHdr and returns an empty string.
        /// </summary>
        public string Get(string gruppe, int bereich) {
            switch ( _taxType ) {
                case "UStDV":
                case "UStVA": return GetUstVA(gruppe, bereich);
                case "UStE":
                case "EueR":
                case "ZM": return GetErklaerung(gruppe, bereich);
                case "Elstam": return "8888.0";
                default: {
                        _warnMsg = "Die Steuerart " + _taxType + " konnte nicht erkannt werden.";
                        MessageBox.Show(_warnMsg, WarnHdr);
                        return string.Empty;
                    }
            }
        }

        /// <summary>
        /// Works like Get, but Elstam yields the fixed 9999.0 and an unknown type yields 0.
        /// </summary>
        public double GetNumeric(string gruppe, int bereich) {
            switch ( _taxType ) {
                case "UStDV":
                case "UStVA":
                    return GetNumericUstVA(gruppe, bereich);
                case "UStE":
                case "EueR":
                case "ZM":
                    return GetNumericErklaerung(gruppe, bereich);
                case "Elstam":
                    return 9999.0;
                default: {
                        _warnMsg = "Die Steuerart " + _taxType + " konnte nicht erkannt werden.";
                        MessageBox.Show(_warnMsg, WarnHdr);
                        return 0;
                    }
            }
        }

        /// <summary>
        /// Only UStDV and UStVA are supported. Every other type, including UStE and Elstam, shows
        /// the unknown-type warning and returns 0.
        /// </summary>
        public double GetCurrencyValue(string gruppe, int bereich, int ccID) {
            switch ( _taxType ) {
                case "UStDV":
                case "UStVA":
                    return GetCurrencyValueUstVA(gruppe, bereich, ccID);
                default: {
                        _warnMsg = "Die Steuerart " + _taxType + " konnte nicht erkannt werden.";
                        MessageBox.Show(_warnMsg, WarnHdr);
                        return 0;
                    }
            }
        }

        /// <summary>
        /// Same restriction as GetCurrencyValue. Unsupported types warn and return an empty string.
        /// </summary>
        public string FormatCurrency(int ccID, int format, double value) {
            switch ( _taxType ) {
                case "UStDV":
                case "UStVA":
                    return FormatCurrencyUstVA(ccID, format, value);
                default: {
                        _warnMsg = "Die Steuerart " + _taxType + " konnte nicht erkannt werden.";
                        MessageBox.Show(_warnMsg, WarnHdr);
                        return "";
                    }
            }
        }

        /// <summary>
        /// The pair ("Preview", 1) is answered for every tax type: it is true unless _actionType is
        /// PrintPreviewReal. Elstam has no case here, so it gets the warning and false.
        /// </summary>
        public bool Is(string gruppe, int bereich) {
            if ( gruppe == "Preview" && bereich == 1 ) {
                return (_actionType != ElsterDbDeclarations.PrintActionType.PrintPreviewReal);
            } else {
                switch ( _taxType ) {
                    case "UStDV":
                    case "UStVA": return IsUstVA(gruppe, bereich);
                    case "UStE":
                    case "EueR":
                    case "ZM":
                        return IsUstErklaerung(gruppe, bereich);
                    default: {
                            _warnMsg = "Die Steuerart " + _taxType + " konnte nicht erkannt werden.";
                            MessageBox.Show(_warnMsg, WarnHdr);
                            return false;
                        }
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread for 200 milliseconds.
        /// </summary>
        public void XMLWait() {
            System.Threading.Thread.Sleep(200);
        }

        /// <summary>
        /// Walks the certificates of all Nutzdatenblock nodes in turn. The exact certificate tag
        /// first initializes the list and then advances it with Next. When a block is exhausted and
        /// more blocks remain, the method moves to the next block, drops _nutzdaten and calls
        /// itself to start there. Any other tag is forwarded to the current _nutzdaten, or gives
        /// false when there is none.
        /// </summary>
        public bool XmlLoopEx(string printTag) {
            bool retVal = false;

            if ( printTag == "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung" ) {
                if ( _nutzdaten == null ) {
                    // _currentNutzdatenblock is 1-based and must be at least 1 here. For the first
                    // block, _nodeNutzdaten is used as it already stands. For later blocks it is
                    // replaced by that block's last child, so block 2 uses index 1 and takes its
                    // LastChild.
                    int nodeIndex = _currentNutzdatenblock - 1;
                    XmlNode nutzdatenblockNode = _nodeListNutzdatenblock[nodeIndex];
                    if ( nodeIndex > 0 ) {
                        _nodeNutzdaten = nutzdatenblockNode.LastChild;
                    }
                    _nutzdaten = new TaxDataPrintObject("Elster/DatenTeil/Nutzdatenblock/Nutzdaten/");
                    _nutzdaten.SetNode(_nodeNutzdaten, _nsmgr);
                }

                // A count of zero is taken as "list not started", so InitList runs; otherwise Next
                // moves to the following certificate.
                if ( _nutzdaten.ObjectCount("Lohnsteuerbescheinigung") == 0 ) {
                    retVal = _nutzdaten.InitList(printTag, "Lohnsteuerbescheinigung");
                } else {
                    retVal = _nutzdaten.Next("Lohnsteuerbescheinigung");

                    // Recursion goes at most one level per remaining block. With 3 blocks,
                    // exhausting block 1 moves to block 2, and exhausting block 3 returns false.
                    if ( retVal == false && (_currentNutzdatenblock < _nodeListNutzdatenblock.Count) ) {
                        _currentNutzdatenblock++;
                        _nutzdaten = null;
                        retVal = XmlLoopEx(printTag);
                    }
                }
            } else {
                if ( _nutzdaten != null ) {
                    retVal = _nutzdaten.XmlLoop(printTag, "Lohnsteuerbescheinigung");
                }
            }

            return retVal;
        }

        /// <summary>
        /// Tells the caller whether the section for printTag should be output again. Certificate
        /// paths go to XmlLoopEx, and Protocol-prefixed tags go to _printProtocol without the
        /// prefix. The rest is decided by counters and one-shot flags in the switch below.
        /// </summary>
        public bool XMLLoop(string printTag) {
            if ( printTag.StartsWith("Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung") ) {
                if ( printTag == "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung"
                ||
                    printTag == "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/" ) {
                    // Both spellings of the top-level certificate tag advance _currentDocument,
                    // capped at _nrOfDocuments, before delegating. The result comes from
                    // XmlLoopEx, not from this counter.
                    if ( _currentDocument < _nrOfDocuments ) {
                        _currentDocument++;
                    }
                }

                return XmlLoopEx(printTag);
            }

            if ( printTag.StartsWith(Protocol) ) {
                // The prefix is cut off, so Protocol + "X" is passed on as "X".
                return _printProtocol.XMLLoop(printTag.Substring(Protocol.Length));
            }

            bool retVal = false;

            switch ( printTag ) {
                // Iterates the children of _nodeNutzdaten. The counter restarts only while
                // _nodeCurrentRequest is null. After the last child that node stays set, so
                // further calls return false instead of restarting. With 2 children the calls give
                // true, true, false.
                case "Requests":
                    if ( _nodeNutzdaten != null ) {
                        // Wird ein neuer Durchgang beim ersten Request? - Ja.
                        if ( _nodeCurrentRequest == null ) {
                            Requests = 0;
                        }
                        if ( Requests < _nodeNutzdaten.ChildNodes.Count ) {
                            _nodeCurrentRequest = _nodeNutzdaten.ChildNodes[Requests];
                            // Clearing the current employee makes the next "Arbeitnehmer" pass
                            // restart at the first child of the new request.
                            _nodeCurrentArbeitnehmer = null;
                            if ( ++Requests <= _nodeNutzdaten.ChildNodes.Count ) {
                                retVal = true;
                            }
                        }
                    }
                    break;
                // Iterates the children of the current request in the same way, restarting
                // whenever "Requests" has just cleared _nodeCurrentArbeitnehmer.
                case "Arbeitnehmer":
                    if ( _nodeCurrentRequest != null ) {
                        // Wird ein neuer Durchgang beim ersten Arbeitnehmer? - Ja.
                        if ( _nodeCurrentArbeitnehmer == null ) {
                            Arbeitnehmer = 0;
                        }
                        if ( Arbeitnehmer < _nodeCurrentRequest.ChildNodes.Count ) {
                            _nodeCurrentArbeitnehmer = _nodeCurrentRequest.ChildNodes[Arbeitnehmer];
                            if ( ++Arbeitnehmer <= _nodeCurrentRequest.ChildNodes.Count ) {
                                retVal = true;
                            }
                        }
                    }
                    break;
                case "Bericht":
                case "TaxRegistrationReport":
                    {
                        // Int32.Parse requires a numeric _steuerJahr. For years from 2006 to
                        // MaxJahr, each row counter starts one below its first row because the row
                        // cases pre-increment: 18 leads to row 19, 16 to row 17 and 22 to row 23.
                        // Other years only show a message and keep the old counters.
                        if ( Int32.Parse(_steuerJahr) >= 2006 && Int32.Parse(_steuerJahr) <= MaxJahr ) {
                            _maxKennzahlenZeilen19Bis21 = 21;
                            _maxKennzahlenZeile17Bis32 = 32;
                            _maxKennzahlenZeile23Bis30 = 30;
                            _lfdKennzahlZeile19Bis21 = 18;
                            _lfdKennzahlZeile17Bis32 = 16;
                            _lfdKennzahlZeile23Bis30 = 22;
                        } else {
                            MessageBox.Show("In XMLLoop() fehlt die Festlegung der Anzahl der Kennzahlen für das Jahr " + _steuerJahr);
                        }

                        // Post-decrement: with _nrOfDocuments 2 the calls give true (1 left), true
                        // (0), then false, and the value keeps falling below zero on later calls.
                        retVal = (_nrOfDocuments-- > 0);
                        break;
                    }
                case "Bericht/Zeilen17_32": {
                        // Starting from 16 this yields true for rows 17 through 32, 16 times, then
                        // false. The counter is not reset here.
                        retVal = (++_lfdKennzahlZeile17Bis32 <= _maxKennzahlenZeile17Bis32);
                        break;
                    }
                case "Bericht/Zeilen23_30": {
                        // Starting from 22 this yields true for rows 23 through 30, 8 times.
                        retVal = (++_lfdKennzahlZeile23Bis30 <= _maxKennzahlenZeile23Bis30);
                        break;
                    }
                case "Bericht/Zeilen19_21": {
                        // Starting from 18 this yields true for rows 19 through 21, 3 times.
                        retVal = (++_lfdKennzahlZeile19Bis21 <= _maxKennzahlenZeilen19Bis21);
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/": {
                        // Replaces any existing _nutzdaten with a new object bound to the current
                        // _nodeNutzdaten, which XmlLoopEx then uses.
                        _nutzdaten = new TaxDataPrintObject("Elster/DatenTeil/Nutzdatenblock/Nutzdaten/");
                        _nutzdaten.SetNode(_nodeNutzdaten, _nsmgr);
                        retVal = true;
                        break;
                    }
                case "Elster/TransferHeader/":
                case "Elster/DatenTeil/Nutzdatenblock/NutzdatenHeader/":
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/":
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Allgemein/Person/":
                // These structural paths always answer true and change no state.
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/": {
                        retVal = true;
                        break;
                    }
                case "Elster": {
                        // True only on the first call. _flagElster is never cleared in this
                        // method.
                        if ( _flagElster == false ) {
                            retVal = true;
                            _flagElster = true;
                        }
                        break;
                    }
                case "Elster/Employees/Employee": {
                        // Bounded by the _nrOfEmployees set in PrepareEmployeesForOverview. Each
                        // true answer advances _currentEmployee by one.
                        if ( _currentEmployee < _nrOfEmployees ) {
                            _currentEmployee++;
                            retVal = true;
                        }
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock": {
                        // Each true answer moves to the next block, up to _nrOfNutzdatenblock.
                        // This is the same 1-based counter that XmlLoopEx uses.
                        if ( _currentNutzdatenblock < _nrOfNutzdatenblock ) {
                            _currentNutzdatenblock++;
                            retVal = true;
                        }
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung":
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/": {
                        // Advances _currentDocument while documents remain, and answers false once
                        // the count is reached.
                        if ( _currentDocument < _nrOfDocuments ) {
                            _currentDocument++;
                            retVal = true;
                        }
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Kirchensteuerabzug":
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Kirchensteuerabzug": {
                        // Repeats the section as often as GetMultipleNodesRetval allows for this
                        // path.
                        retVal = GetMultipleNodesRetval(printTag);
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Steuerklasse":
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Steuerklasse": {
                        retVal = GetMultipleNodesRetval(printTag);
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Kinder":
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM/Kinder": {
                        retVal = GetMultipleNodesRetval(printTag);
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Steuerfreibetrag": {
                        retVal = GetMultipleNodesRetval(printTag);
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/Hinzurechnungsbetrag": {
                        retVal = GetMultipleNodesRetval(printTag);
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsmerkmale/ELStAM": {
                        retVal = GetMultipleNodesRetval(printTag);
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/": {
                        // Latched with _flagBestGrndl, so only the first call answers true.
                        if ( _flagBestGrndl == false ) {
                            retVal = true;
                            _flagBestGrndl = true;
                        }
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBez": {
                        // Answers true once per document. Moving to another _currentDocument
                        // re-arms the flag, so document 1 gives true then false, and document 2
                        // gives true again.
                        if ( _currentDocument != _lastDocument ) {
                            _flagStBegVBez = false;
                        }

                        if ( _flagStBegVBez == false ) {
                            retVal = true;
                            _lastDocument = _currentDocument;
                            _flagStBegVBez = true;
                        }
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/BMGVersFreibetrag": {
                        // One-shot latches for these two tags, each with its own flag.
                        if ( _flagBestGrndlBvf == false ) {
                            retVal = true;
                            _flagBestGrndlBvf = true;
                        }
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/EinmVersBezug": {
                        if ( _flagBestGrndlEvb == false ) {
                            retVal = true;
                            _flagBestGrndlEvb = true;
                        }
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/VBez": {
                        retVal = GetMultipleNodesRetval(printTag);
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/ErmStVBezMKalJahr": {
                        retVal = GetMultipleNodesRetval(printTag);
                        break;
                    }
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Wert": {
                        // If _nodeLstBBstGdl exists, this answers true once, and only when Wert or
                        // its name attribute has text. Otherwise the flag stays unset and later
                        // calls check again. Without that node it answers true once
                        // unconditionally.
                        if ( _flagBestGrndlWert == false ) {
                            if ( _nodeLstBBstGdl != null ) {
                                if ( GetNodeText("Wert", _nodeLstBBstGdl, false, "LStB") !=
                                     "" ||
                                     GetNodeText("Wert/@name", _nodeLstBBstGdl, false, "LStB") != ""
                                    ) {
                                    retVal = true;
                                    _flagBestGrndlWert = true;
                                }
                            } else {
                                retVal = true;
                                _flagBestGrndlWert = true;
                            }
                        }
                        break;
                    }
                // These two tags answer false without any message.
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/StBegVBezMKalJahr":
                case "Elster/DatenTeil/Nutzdatenblock/Nutzdaten/Lohnsteuerbescheinigung/Besteuerungsgrundlagen/Text":
                    break;
                default: {
                        // Any unknown tag shows a message naming the tag and answers false.
                        MessageBox.Show("In XMLLoop() fehlt die Auswertung für " + printTag);
                        break;
                    }
            }

            return retVal;
        }

        /// <summary>
        /// Resolves printTag step by step from _nodeRealData. Each step tries the plain name first,
        /// then the name with the _scheme prefix, then with the _schemeElsterYr prefix, through
        /// _nsmgr. If the final step cannot be resolved, the count state is reset and the result is
        /// false. Otherwise _nrOfRunningNode is advanced against _nrOfNodes. The last resolved node
        /// and its parent are left in _nodeTmp and _nodeTmpParent.
        /// </summary>
        public bool GetMultipleNodesRetval(string printTag) {
            bool retVal;
            string[] xmlNodes = printTag.Split('/');
            // The first segment, for example "Elster", is looked up directly under _nodeRealData.
            _nodeTmp = _nodeRealData.SelectSingleNode(xmlNodes[0]);
            if ( _nodeTmp == null && _scheme != "" ) {
                _nodeTmp = _nodeRealData.SelectSingleNode(_scheme + xmlNodes[0], _nsmgr);
                if ( _nodeTmp == null && _schemeElsterYr != "" ) {
                    _nodeTmp = _nodeRealData.SelectSingleNode(_schemeElsterYr + xmlNodes[0], _nsmgr);
                }
            }
            // Once a step fails, _nodeTmp stays null for every later segment, so the check on the
            // last index catches missing intermediate nodes too.
            for ( int i = 1; i < xmlNodes.Length; i++ ) {
                if ( _nodeTmp != null ) {
                    _nodeTmpParent = _nodeTmp;
                    _nodeTmp = _nodeTmpParent.SelectSingleNode(xmlNodes[i]);
                    if ( _nodeTmp == null && _scheme != "" ) {
                        _nodeTmp = _nodeTmpParent.SelectSingleNode(_scheme + xmlNodes[i], _nsmgr);
                        if ( _nodeTmp == null && _schemeElsterYr != "" ) {
                            _nodeTmp = _nodeTmpParent.SelectSingleNode(_schemeElsterYr + xmlNodes[i], _nsmgr);
                        }
                    }
                }
                if ( _nodeTmp == null && i == xmlNodes.Length - 1 ) {
                    _nrOfRunningNode = -1;
                    _nrOfNodes = 0;
                    return false;
                }
            }

            // With _nrOfNodes n greater than 0, and starting from -1, the running index takes the
            // values 0 to n-1 with true, then reaches n, resets and returns false, so the result
            // is true n times. With _nrOfNodes 0 the first call gives 0 and true, and the second
            // gives 1 and false with a reset, so the path is answered true once per cycle.
            if ( ++_nrOfRunningNode == _nrOfNodes && _nrOfNodes != 0 ) {
                _nrOfRunningNode = -1;
                _nrOfNodes = 0;
                retVal = false;
            } else if ( _nrOfRunningNode > _nrOfNodes && _nrOfNodes == 0 ) {
                _nrOfRunningNode = -1;
                _nrOfNodes = 0;
                retVal = false;
            } else {
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Every tag is first read through GetXmlValue and has its quotation marks replaced. The
        /// two row tags below discard that label and return the current row's value or text
        /// instead.
        /// </summary>
        public string XMLString(string printTag) {
            string label = ReplaceQuotationMarks(GetXmlValue(printTag));

            switch ( printTag ) {
                case "Zeilen19_21/BetragZeile":
                    return _lfdZeileKzWert;
                case "Zeilen19_21/KennzahlZeile":
                    return _lfdZeileKzText;
            }

            return label;
        }
    }
}
