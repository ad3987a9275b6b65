/*
 * Loads a tax case's XML for printing and, depending on the tax type, finds the nodes the print
 * code needs, keeping them in the class's shared fields. GetPrintXML fetches the case from the
 * data server when _xmlData is empty and parses it into _docReal. It then looks for the Elster
 * root and for payload nodes specific to the tax type, registering year- and release-specific
 * namespace prefixes in _nsmgr until one matches. It returns an empty string on success, or
 * "Error" after a message box. For LStB it also collects company address and period data, falling
 * back to GetCompanyAdressDataFromTaxDataXml, and hands them to PrepareEmployeesForOverview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterAccess;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterUtilities;
using IElsterPrint20 = Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator.IElsterPrint20;

namespace Lannetra.Components.ElsterBsObjectLibrary.PdfGenerator
{
    using static Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations;
    using static Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations.PrintActionType;

    /// <summary>
    /// Diese Klasse stellt das Interface zu Tax-Komponente bereit.
    /// </summary>
    public partial class ElsterPrint : IElsterPrint20
    {
        #region public methods

        /// <summary>
        ///     Diese Methode liefert die gewünschten Nutzdaten in einem XmlDocument zurück.
        /// </summary>
        public string GetPrintXML(string printTaxType, string printFormName)
        {
            // printGuid stays empty when _xmlData was already filled, because the load block below
            // is skipped, so later error messages then show no GUID.
            var printGuid = "";
            var cmpFirma1 = string.Empty;
            var strasse = string.Empty;
            var plz = string.Empty;
            var ort = string.Empty;
            var lieferdatum = string.Empty;
            var bisMonatUndJahr = string.Empty;
            var bisMonat = string.Empty;
            var jahr = string.Empty;
            // Only an empty _xmlData triggers loading and GUID validation. Data placed in _xmlData
            // beforehand is parsed as it is.
            if (this._xmlData == "")
            {
                var guidList = _printGuidList;
                // A bare GUID is wrapped into a one-element GuidList so that both input forms go
                // through the same XPath lookup. The first GUID element in the list is the one
                // that gets validated.
                if (System.Guid.TryParse(_printGuidList, out _))
                {
                    guidList = "<GuidList><GUID>" + _printGuidList + "</GUID></GuidList>";
                }

                var docGuid = new XmlDocument();
                docGuid.LoadXml(guidList);
                var guidNode = docGuid.SelectSingleNode("//GUID");
                printGuid = guidNode.InnerText;
                // Reset here so that only one of the success branches below can mark the data
                // valid again.
                _xmlDataIsValid = false;
                // A Guid string is 36 characters without braces and 38 with braces, for example
                // "{...}". Any other length is rejected before the database is touched.
                if (printGuid.Length != 36 && printGuid.Length != 38)
                {
                    if (printGuid == "")
                    {
                        printGuid = "- fehlt -";
                    }

                    MessageBox.Show(@"Es wurde keine gültige GUID übergeben." +
                                    "Deshalb kann kein Steuerfall angezeigt werden\r\n" +
                                    "\tGUID: " + printGuid);

                    return "Error";
                }

                // Fills _xmlData with the master record for the GUID list. An empty result is
                // treated as a load failure just below.
                ElsterDataServer.GetData(DataProviderActionType.GetMaster, _printGuidList, out _, "", out _xmlData, ElsterDataServer.GetNamespaceIdentifierFromDatabase(_printGuidList));
                if (_xmlData == "")
                {
                    MessageBox.Show(@"Der Steuerfall für GUID " + printGuid + "\r\n" +
                                    "\tkonnte nicht geladen werden.");
                    return "Error";
                }

                // The loaded XML must also pass CheckGuidFromElsterServer for the validated GUID.
                // A false result is reported as "not found".
                if (!CheckGuidFromElsterServer(printGuid, _xmlData))
                {
                    MessageBox.Show(@"Der Steuerfall für GUID " + printGuid + "\r\n" +
                                    "\twurde nicht gefunden.");
                    return "Error";
                }

                ElsterDataServer.GetStatus(printGuid, ElsterDataServer.GetNamespaceIdentifierFromDatabase(_printGuidList), out _, out var anmeldungsArt);
            }

            try
            {
                // LoadXml replaces the whole content of the shared _docReal. Malformed XML raises
                // XmlException, which the catch at the end turns into a message and "Error".
                _docReal.LoadXml(_xmlData);
                // Without a Steuerdaten element none of the branches run, and the method ends at
                // the "missing data" message.
                _nodeStDaten = _docReal.SelectSingleNode("//Steuerdaten");
                if (_nodeStDaten != null)
                {
                    _nsmgr = new XmlNamespaceManager(_docReal.NameTable);
                    // Start with no prefix so the first Elster lookup matches a document whose
                    // Elster elements sit in the default or empty namespace.
                    _schemeElsterYr = "";
                    var nodeKonfiguration = _nodeStDaten.SelectSingleNode("//Verwaltung/Konfiguration"); //temporär <Konfiguration></Konfiguration>
                    // These queries start with "//", so they search the whole document and not
                    // only below Steuerdaten.
                    _nodeParameter = _nodeStDaten.SelectSingleNode("//Verwaltung/Parameter"); // temporär <Parameter Ausgabepfad_temporär="ReadOnly/Output/G20180102-0091-00000301-6-H"/>
                    _nodeLxElsa = _nodeStDaten.SelectSingleNode("//Verwaltung/LX_Elsa");
                    _nodeIfVars = _nodeStDaten.SelectSingleNode("//Verwaltung/IF_Vars");
                    _nodeKorbInfo = _nodeStDaten.SelectSingleNode("//Verwaltung/KorbInfo");
                    _nodeSendungsLieferant = _nodeStDaten.SelectSingleNode("//Verwaltung/SendungsLieferant");
                    // A present but empty SendungsLieferant is replaced from the general table. A
                    // missing one is replaced too, and only in that case is it cleared for
                    // PrintWithoutLieferant.
                    if (_nodeSendungsLieferant != null)
                    {
                        if (string.IsNullOrEmpty(_nodeSendungsLieferant.InnerText))
                        {
                            _nodeSendungsLieferant = GetDataDelivererFromGeneralTable();
                        }
                    }
                    else
                    {
                        _nodeSendungsLieferant = GetDataDelivererFromGeneralTable();
                        if (_actionType == PrintActionType.PrintWithoutLieferant)
                        {
                            _nodeSendungsLieferant.InnerText = "";
                        }
                    }

                    _nodeRealData = _nodeStDaten.SelectSingleNode("//RealData");

                    // For LStB, company, address, delivery date and period fields are read from
                    // the data server for the first GUID in the list before any namespace is
                    // resolved.
                    if (printTaxType == "LStB")
                    {
                        var guidList = _printGuidList;
                        if (System.Guid.TryParse(_printGuidList, out _))
                        {
                            guidList = "<GuidList><GUID>" + _printGuidList + "</GUID></GuidList>";
                        }

                        var docGuid = new XmlDocument();
                        docGuid.LoadXml(guidList);
                        var guidNode = docGuid.SelectSingleNode("//GUID");

                        if (guidNode != null)
                        {
                            var guid = guidNode.InnerText;
                            ElsterDataServer.GetStatus(guid, ElsterDataServer.GetNamespaceIdentifierFromDatabase(guid), out _, out var anmeldungsArt);
                            ElsterDataServer.GetField(guid, ElsterDataServer.GetNamespaceIdentifierFromDatabase(guid), ElsterFieldConstants.Firma1, out cmpFirma1);
                            ElsterDataServer.GetField(guid, ElsterDataServer.GetNamespaceIdentifierFromDatabase(guid), ElsterFieldConstants.Strasse, out strasse);
                            ElsterDataServer.GetField(guid, ElsterDataServer.GetNamespaceIdentifierFromDatabase(guid), ElsterFieldConstants.Plz, out plz);
                            ElsterDataServer.GetField(guid, ElsterDataServer.GetNamespaceIdentifierFromDatabase(guid), ElsterFieldConstants.Ort, out ort);

                            // The address is read from the certificate XML only when all three
                            // server fields are empty. A single filled field keeps the server
                            // values.
                            if(string.IsNullOrEmpty(strasse) && string.IsNullOrEmpty(plz) && string.IsNullOrEmpty(ort))
                            {
                                this.GetCompanyAdressDataFromTaxDataXml(out strasse, out plz, out ort);
                            }

                            ElsterDataServer.GetField(guid, ElsterDataServer.GetNamespaceIdentifierFromDatabase(guid), ElsterFieldConstants.DateDelivered, out lieferdatum);
                            // A blank or whitespace-only DateDelivered falls back to DateSupplied.
                            if(string.IsNullOrWhiteSpace(lieferdatum))
                            {
                                ElsterDataServer.GetField(guid, ElsterDataServer.GetNamespaceIdentifierFromDatabase(guid), ElsterFieldConstants.DateSupplied, out lieferdatum);
                            }

                            ElsterDataServer.GetField(guid, ElsterDataServer.GetNamespaceIdentifierFromDatabase(guid), ElsterFieldConstants.BisMonat, out bisMonat);
                            ElsterDataServer.GetField(guid, ElsterDataServer.GetNamespaceIdentifierFromDatabase(guid), ElsterFieldConstants.Year, out jahr);

                            try
                            {
                                // _docMa is reset to an empty Employees root for the employee
                                // overview. If that fails, only a warning is shown and processing
                                // goes on.
                                _docMa.LoadXml("<?xml version=\"1.0\" encoding=\"iso-8859-1\"?><Employees/>");
                                _nodeEmployees = _docMa.SelectSingleNode("//Employees");
                            }
                            catch(Exception e)
                            {
                                Log.Warn(e.ToString());
                                MessageBox.Show("Auf die Mitarbeiterliste kann nicht zugegriffen werden." + 
                                    "\r\n\r\nDas Übertragungsprotokoll auf der letzten Seite kann deshalb nicht vollständig ausgefüllt\r\nwerden. Die einzelnen Lohnsteuerbescheinigungen sind aber korrekt und verwendbar.");
                            }
                        }
                    }

                    // First try the Elster root without a prefix. If that fails, bind
                    // SchemeElsterYr to SchemeElsterV11 and retry, leaving the prefix in
                    // _schemeElsterYr for every later query.
                    _nodeElster = _docReal.SelectSingleNode($"//{_schemeElsterYr}Elster", _nsmgr);
                    if (_nodeElster == null)
                    {
                        _nsmgr.AddNamespace(SchemeElsterYr, SchemeElsterV11);
                        _schemeElsterYr = SchemeElsterYr + ":";
                        _nodeElster = _docReal.SelectSingleNode($"//{_schemeElsterYr}Elster", _nsmgr);
                    }

                    // The leading "//" makes this search the whole document even though it is
                    // called on _nodeElster.
                    _nodeDatenTeil = _nodeElster.SelectSingleNode($"//{_schemeElsterYr}DatenTeil", _nsmgr);
                    _nodeTransferHeader = _docReal.SelectSingleNode($"//{_schemeElsterYr}TransferHeader", _nsmgr);

                    // If any of these four nodes is missing, no tax-type branch runs and the
                    // method reports missing data.
                    if (_nodeStDaten != null && _nodeKorbInfo != null && _nodeElster != null && _nodeDatenTeil != null)
                    {
                        // Counts only Nutzdatenblock elements that are direct children of
                        // DatenTeil.
                        _nrOfNutzdatenblock = _nodeDatenTeil.SelectNodes($"{_schemeElsterYr}Nutzdatenblock", _nsmgr).Count;
                        _nodeListNutzdatenblock = _nodeDatenTeil.SelectNodes($"{_schemeElsterYr}Nutzdatenblock", _nsmgr);

                        // Both queries return the first matching block in document order, so
                        // header data comes from the first Nutzdatenblock.
                        _nodeNutzdaten = _nodeDatenTeil.SelectSingleNode($"{_schemeElsterYr}Nutzdatenblock/{_schemeElsterYr}Nutzdaten", _nsmgr);
                        _nodeNutzdatenHeader = _nodeElster.SelectSingleNode($"{_schemeElsterYr}DatenTeil/{_schemeElsterYr}Nutzdatenblock/{_schemeElsterYr}NutzdatenHeader", _nsmgr);
                        if (_nodeNutzdatenHeader != null)
                        {
                            _nodeNutzdatenHeaderHrst = _nodeNutzdatenHeader.SelectSingleNode($"{_schemeElsterYr}Hersteller", _nsmgr);
                        }

                        if (_nodeNutzdatenHeader != null && _nodeNutzdaten != null)
                        {
                            // Each tax-type block either returns success or falls through. Because
                            // the later type checks do not match, a fall-through ends at the
                            // "missing data" message.
                            if (printTaxType == "UStVA" || printTaxType == "UStDV")
                            {
                                _nodeTransferHeader = _nodeElster.SelectSingleNode($"{_schemeElsterYr}TransferHeader", _nsmgr);
                                _nodeDatenLieferant = _nodeNutzdaten.SelectSingleNode($"{_schemeElsterYr}Anmeldungssteuern/{_schemeElsterYr}DatenLieferant", _nsmgr);
                                // If the current prefix finds no DatenLieferant, year-specific
                                // prefixes are tried from next year down to 2021. In 2025 that is
                                // Ustva2026, Ustva2025, … Ustva2021. After a miss, _schemeElsterYr
                                // keeps the last prefix tried.
                                if(_nodeDatenLieferant == null)
                                {
                                    var elsterYear = DateTime.Now;
                                    for(var ustvayear = (elsterYear.Year) + 1; ustvayear >= 2021; ustvayear--)
                                    {
                                        var ustvaName = $"Ustva{ustvayear.ToString("d4")}";
                                        var ustvaUri = $"http://finkonsens.de/elster/elsteranmeldung/ustva/v{ustvayear.ToString("d4")}";
                                        _schemeElsterYr = $"{ustvaName}:";
                                        _nsmgr.AddNamespace(ustvaName, ustvaUri);

                                        _nodeDatenLieferant = _nodeNutzdaten.SelectSingleNode($"{_schemeElsterYr}Anmeldungssteuern/{_schemeElsterYr}DatenLieferant", _nsmgr);
                                        if (_nodeDatenLieferant != null)
                                        {
                                            break;
                                        }
                                    }
                                }

                                // The prefix that found DatenLieferant is also used for the
                                // creation date and the Steuerfall lookups.
                                _nodeErstellDatum = _nodeNutzdaten.SelectSingleNode($"{_schemeElsterYr}Anmeldungssteuern/{_schemeElsterYr}Erstellungsdatum", _nsmgr);

                                // Der Steuerfall selbst liegt möglicherweise mit unterschiedlichen Namespaces vor die UStVA hatte sie bereits entfernt bevor Uste50
                                // also entweder wird in die default Ns der Dtd importiert oder es gibt mehrere Namespaces für Uste50 ...
                                _tmp = $"{_schemeElsterYr}Anmeldungssteuern/{_schemeElsterYr}Steuerfall/{_schemeElsterYr}";
                                // The Steuerfall child is tried as Umsatzsteuervoranmeldung first,
                                // then Dauerfristverlaengerung, then
                                // Umsatzsteuersondervorauszahlung.
                                _nodeSteuerDetails = _nodeNutzdaten.SelectSingleNode($"{_tmp}Umsatzsteuervoranmeldung", _nsmgr) ??
                                                     _nodeNutzdaten.SelectSingleNode($"{_tmp}Dauerfristverlaengerung", _nsmgr);
                                if(_nodeSteuerDetails == null)
                                {
                                    _nodeSteuerDetails= _nodeNutzdaten.SelectSingleNode($"{_tmp}Umsatzsteuersondervorauszahlung", _nsmgr);
                                }

                                // Success needs all four nodes plus a Jahr child. Only then are
                                // _steuerJahr, _taxType and the validity flag set.
                                if (_nodeDatenLieferant != null && _nodeErstellDatum != null && _nodeSteuerDetails != null && _nodeTransferHeader != null)
                                {
                                    _nodeSteuerJahr = _nodeSteuerDetails.SelectSingleNode($"{_schemeElsterYr}Jahr", _nsmgr);
                                    if (_nodeSteuerJahr != null)
                                    {
                                        _steuerJahr = _nodeSteuerJahr.InnerText;
                                        _taxType = printTaxType;
                                        _xmlDataIsValid = true;
                                        return "";
                                    }
                                }
                            }

                            // Annual returns take DatenLieferant from the Nutzdaten header rather
                            // than from Anmeldungssteuern.
                            if (printTaxType == "UStE" || printTaxType == "EueR")
                            {
                                _nodeTransferHeader = _nodeElster.SelectSingleNode($"{_schemeElsterYr}TransferHeader", _nsmgr);
                                _nodeDatenLieferant = _nodeNutzdatenHeader.SelectSingleNode($"{_schemeElsterYr}DatenLieferant", _nsmgr);
                                // This relative path is resolved against Steuerdaten. If it fails,
                                // the KorbInfo DateDelivered node serves as the creation date.
                                _nodeErstellDatum = _nodeStDaten.SelectSingleNode($"{_schemeElsterYr}Jahressteuererklaerung/{_schemeElsterYr}Vorsatz/{_schemeElsterYr}Erstelldatum", _nsmgr);

                                if(_nodeErstellDatum == null)
                                {
                                    _nodeErstellDatum = _nodeStDaten.SelectSingleNode("//Verwaltung/KorbInfo/DateDelivered");
                                }

                                _nodeSteuerDetails = _nodeNutzdaten.SelectSingleNode($"{_schemeElsterYr}Jahressteuererklaerung", _nsmgr);
                                var elsterYear = DateTime.Now;
                                var ustyear = (elsterYear.Year) + 1;
                                // Without a Jahressteuererklaerung, E50 is looked for under Uste
                                // prefixes from next year down to 2021. Only if that also fails is
                                // E77 looked for under Euer prefixes over the same years.
                                if (_nodeSteuerDetails == null)
                                {
                                    for (var uste50year = ustyear; uste50year >= 2021; uste50year--)
                                    {
                                        var uste50Name = $"Uste{uste50year.ToString("d4")}";
                                        var uste50Uri = $"http://finkonsens.de/elster/elstererklaerung/ust/e50/v{uste50year.ToString("d4")}";
                                        _schemeElsterYr = $"{uste50Name}:";
                                        _nsmgr.AddNamespace(uste50Name, uste50Uri);

                                        _nodeSteuerDetails = _nodeNutzdaten.SelectSingleNode($"{_schemeElsterYr}E50", _nsmgr);
                                        if (_nodeSteuerDetails != null)
                                        {
                                            break;
                                        }
                                    }
                                }

                                if (_nodeSteuerDetails == null)
                                {
                                    // This loop sets a new prefix on each pass, so the Uste prefix
                                    // left behind by the previous loop is overwritten.
                                    for (var euer77year = ustyear; euer77year >= 2021; euer77year--)
                                    {
                                        var euer77Name = $"Euer{euer77year.ToString("d4")}";
                                        var euer77Uri = $"http://finkonsens.de/elster/elstererklaerung/euer/e77/v{euer77year.ToString("d4")}";
                                        _schemeElsterYr = $"{euer77Name}:";
                                        _nsmgr.AddNamespace(euer77Name, euer77Uri);

                                        _nodeSteuerDetails = _nodeNutzdaten.SelectSingleNode($"{_schemeElsterYr}E77", _nsmgr);
                                        if (_nodeSteuerDetails != null)
                                        {
                                            break;
                                        }
                                    }
                                }

                                if (_nodeDatenLieferant != null && _nodeErstellDatum != null && _nodeSteuerDetails != null && _nodeTransferHeader != null)
                                {
                                    // For these returns the tax year comes from Vorsatz/Zeitraum
                                    // of the details node that was found.
                                    _nodeSteuerJahr = _nodeSteuerDetails.SelectSingleNode($"{_schemeElsterYr}Vorsatz/{_schemeElsterYr}Zeitraum", _nsmgr);
                                    if (_nodeSteuerJahr != null)
                                    {
                                        _steuerJahr = _nodeSteuerJahr.InnerText;
                                        _taxType = printTaxType;
                                        _xmlDataIsValid = true;
                                        return "";
                                    }
                                }
                            }

                            if (printTaxType == "ZM")
                            {
                                _nodeTransferHeader = _nodeElster.SelectSingleNode($"{_schemeElsterYr}TransferHeader", _nsmgr);
                                _nodeDatenLieferant = _nodeNutzdatenHeader.SelectSingleNode($"{_schemeElsterYr}DatenLieferant", _nsmgr);
                                // ZM takes its creation date from the KorbInfo DateSupplied node,
                                // not from the tax XML.
                                _nodeErstellDatum = _nodeStDaten.SelectSingleNode("//Verwaltung/KorbInfo/DateSupplied");
                                _nodeSteuerDetails = _nodeNutzdaten.SelectSingleNode($"{_schemeElsterYr}zm", _nsmgr);
                                if (_nodeDatenLieferant != null && _nodeErstellDatum != null && _nodeSteuerDetails != null && _nodeTransferHeader != null)
                                {
                                    // The year is read from the first mzr line of the first
                                    // unternehmer element. A ZM without lines therefore falls
                                    // through to the error message.
                                    _nodeSteuerJahr = _nodeSteuerDetails.SelectSingleNode($"{_schemeElsterYr}unternehmer/{_schemeElsterYr}zm-zeilen/{_schemeElsterYr}mzr/{_schemeElsterYr}jahr", _nsmgr);
                                    if (_nodeSteuerJahr != null)
                                    {
                                        _steuerJahr = _nodeSteuerJahr.InnerText;
                                        _taxType = printTaxType;
                                        _xmlDataIsValid = true;
                                        return "";
                                    }
                                }
                            }

                            // EBilanz only resolves the transfer header and the data supplier,
                            // then returns success without touching _xmlDataIsValid, _taxType or
                            // _steuerJahr.
                            if (printTaxType == "EBilanz")
                            {
                                _nodeTransferHeader = _nodeElster.SelectSingleNode($"{_schemeElsterYr}TransferHeader", _nsmgr);
                                _nodeDatenLieferant = _nodeNutzdaten.SelectSingleNode($"{_schemeElsterYr}Anmeldungssteuern/{_schemeElsterYr}DatenLieferant", _nsmgr);

                                return string.Empty;
                            }

                            if (printTaxType == "LStA")
                            {
                                _nodeTransferHeader = _nodeElster.SelectSingleNode($"{_schemeElsterYr}TransferHeader", _nsmgr);
                                _nodeDatenLieferant = _nodeNutzdaten.SelectSingleNode($"{_schemeElsterYr}Anmeldungssteuern/{_schemeElsterYr}DatenLieferant", _nsmgr);
                                // Same fallback as for UStVA, but with Lsta prefixes from next
                                // year down to 2021.
                                if(_nodeDatenLieferant == null)
                                {
                                    var elsterYear = DateTime.Now;
                                    for (var lstayear = (elsterYear.Year) + 1; lstayear >= 2021; lstayear--)
                                    {
                                        var lstaName = $"Lsta{lstayear.ToString("d4")}";
                                        var lstaUri = $"http://finkonsens.de/elster/elsteranmeldung/lsta/v{lstayear.ToString("d4")}";
                                        _schemeElsterYr = $"{lstaName}:";
                                        _nsmgr.AddNamespace(lstaName, lstaUri);

                                        _nodeDatenLieferant = _nodeNutzdaten.SelectSingleNode($"{_schemeElsterYr}Anmeldungssteuern/{_schemeElsterYr}DatenLieferant", _nsmgr);
                                        if (_nodeDatenLieferant != null)
                                        {
                                            break;
                                        }
                                    }
                                }
                                
                                _nodeErstellDatum = _nodeNutzdaten.SelectSingleNode($"{_schemeElsterYr}Anmeldungssteuern/{_schemeElsterYr}Erstellungsdatum", _nsmgr);
                                _nodeSteuerDetails = _nodeNutzdaten.SelectSingleNode($"{_schemeElsterYr}Anmeldungssteuern/{_schemeElsterYr}Steuerfall/{_schemeElsterYr}Lohnsteueranmeldung", _nsmgr);
                                if (_nodeDatenLieferant != null && _nodeErstellDatum != null && _nodeSteuerDetails != null && _nodeTransferHeader != null)
                                {
                                    _nodeSteuerJahr = _nodeSteuerDetails.SelectSingleNode($"{_schemeElsterYr}Jahr", _nsmgr);
                                    if (_nodeSteuerJahr != null)
                                    {
                                        _steuerJahr = _nodeSteuerJahr.InnerText;
                                        _taxType = printTaxType;
                                        _xmlDataIsValid = true;
                                        // A Lohnsteueranmeldung always counts as one printable
                                        // document.
                                        _nrOfDocuments = 1;
                                        return "";
                                    }
                                }
                            }

                            if (printTaxType == "Elstam")
                            {
                                // The "//" query takes the first Jahr element anywhere in the
                                // document. Elstam succeeds even when no year is found.
                                _nodeSteuerJahr = _nodeElster.SelectSingleNode($"//{_schemeElsterYr}Jahr", _nsmgr);
                                if (_nodeSteuerJahr != null)
                                {
                                    _steuerJahr = _nodeSteuerJahr.InnerText;
                                }
                                
                                _taxType = printTaxType;
                                _xmlDataIsValid = true;
                                _nrOfDocuments = 1;
                                return "";
                            }

                            if (printTaxType == "LStB")
                            {
                                // First look for a certificate without a namespace prefix. In that
                                // case _scheme stays empty and child lookups are unprefixed.
                                _nodeLstB = _nodeDatenTeil.SelectSingleNode($"{_schemeElsterYr}Nutzdatenblock/{_schemeElsterYr}Nutzdaten/Lohnsteuerbescheinigung", _nsmgr);
                                _scheme = string.Empty;
                                // If node "Lohnsteuerbescheinigung" was not found without namespace, look for specific namespace
                                // Brief description:
                                // Use namespaces instead of defaultnamespaces
                                //    <scheme0211:Lohnsteuerbescheinigung xmlns:scheme0211="http://www.elsterlohn.de/scheme0212-1/Lohnsteuerbescheinigung-1">
                                //      <scheme0211:Kennzahl>EJA</scheme0211:Kennzahl>
                                //      <scheme0211:Dauer>
                                //        <scheme0211:Beginn>01.01.20</scheme0211:Beginn>
                                //        <scheme0211:Ende>31.12.20</scheme0211:Ende>
                                //      </scheme0211:Dauer>
                                //      <scheme0211:Arbeitslohn>20304</scheme0211:Arbeitslohn>
                                // .....
                                if (_nodeLstB == null)
                                {
                                    var elsterYear = DateTime.Now;
                                    // New-style prefixes go from next year down to 2022 with
                                    // releases 01 and 02. In 2025 the order is Lstb202601,
                                    // Lstb202602, Lstb202501, … Lstb202202.
                                    for (var lstbyear = (elsterYear.Year) + 1; lstbyear >= 2022; lstbyear--)
                                    {
                                        for (var releasenr = 1; releasenr <= 2; releasenr++)
                                        {
                                            var lstbUri = $"http://finkonsens.de/rms/elo/lstb/v{lstbyear.ToString("d4")}{releasenr.ToString("d2")}";
                                            var lstbNs = $"Lstb{lstbyear.ToString("d4")}{releasenr.ToString("d2")}";
                                            _scheme = lstbNs + ":";
                                            _nsmgr.AddNamespace(lstbNs, lstbUri);
                                            _nodeLstB = _nodeDatenTeil.SelectSingleNode($"{_schemeElsterYr}Nutzdatenblock/{_schemeElsterYr}Nutzdaten/{_scheme}Lohnsteuerbescheinigung", _nsmgr);
                                            if (_nodeLstB != null)
                                            {
                                                break;
                                            }
                                        }

                                        if (_nodeLstB != null)
                                        {
                                            break;
                                        }
                                    }
                                }

                                const string LegacyElsterSchemeContentLstbTemplate = "http://www.elsterlohn.de/{0}-{1}/XMLSchema";
                                // Older certificates are tried with years 10 to 21 and releases 1
                                // and 2. For example, i=12 and j=2 give nsNumber 1202, prefix
                                // "scheme1202", and the template filled with "2012" and "02".
                                if (_nodeLstB == null)
                                {
                                    const int Lstb10Year = 10;
                                    const int LstbLastYear = 21;
                                    for (var i = Lstb10Year; i <= LstbLastYear; i++)
                                    {
                                        for (var j = 1; j <= 2; j++)
                                        {
                                            var nsNumber = (100 * i) + j;
                                            _scheme = "scheme" + nsNumber.ToString("d4");
                                            var lstbUri = string.Format(LegacyElsterSchemeContentLstbTemplate, (i + 2000).ToString("d4"), j.ToString("d2"));
                                            _nsmgr.AddNamespace(_scheme, lstbUri);
                                            // The colon is added only after registration, because
                                            // AddNamespace takes the bare prefix while the XPath
                                            // needs "prefix:".
                                            _scheme += ":";

                                            _nodeLstB = _nodeDatenTeil.SelectSingleNode($"{_schemeElsterYr}Nutzdatenblock/{_schemeElsterYr}Nutzdaten/{_scheme}Lohnsteuerbescheinigung", _nsmgr);
                                            if (_nodeLstB != null)
                                            {
                                                break;
                                            }
                                        }

                                        if (_nodeLstB != null)
                                        {
                                            break;
                                        }
                                    }
                                }

                                if (_nodeLstB != null)
                                {
                                    // The tax year comes from the jahr attribute of Dauer on the
                                    // first certificate found.
                                    _nodeLstBDauer = _nodeLstB.SelectSingleNode($"{_scheme}Dauer/@jahr", _nsmgr);
                                    if (_nodeLstBDauer != null)
                                    {
                                        _steuerJahr = _nodeLstBDauer.InnerText;
                                        var node = _nodeLstB.SelectSingleNode($"{_scheme}Dauer/{_scheme}Ende", _nsmgr);
                                        if (node != null)
                                        {
                                            // Ende is "ddMM", as PrepareEmployeesForOverview
                                            // reads it, so Substring(2) keeps "MM". With jahr=2020
                                            // and Ende "3112" the result is "01.12.2020". A value
                                            // shorter than 2 characters throws
                                            // ArgumentOutOfRangeException.
                                            bisMonatUndJahr = $"01.{node.InnerText.Substring(2)}.{jahr}";
                                        }
                                    }

                                    // All certificates under every Nutzdatenblock are collected,
                                    // but only with the prefix that matched the first certificate.
                                    _nodeListLstB = _nodeDatenTeil.SelectNodes($"{_schemeElsterYr}Nutzdatenblock/{_schemeElsterYr}Nutzdaten/{_scheme}Lohnsteuerbescheinigung", _nsmgr).Cast<XmlNode>().ToList();
                                }
                                else
                                {
                                    _nodeListLstB = new List<XmlNode>();
                                }

                                // Cancellation records are searched under the older storno
                                // namespace first. If none are found, the same prefix is
                                // registered again with the v2 storno URI and the search is
                                // repeated.
                                var lstbStornoNamespaceUri = "http://www.elsterlohn.de/LStBStornoV1/XMLSchema";
                                _nsmgr.AddNamespace(LstbStornoNsPrefix, lstbStornoNamespaceUri);
                                var lstbStornoNodes = _nodeDatenTeil.SelectNodes($".//{LstbStornoNsPrefix}:LStBStorno", _nsmgr);
                                if (lstbStornoNodes == null || lstbStornoNodes.Count == 0)
                                {
                                    lstbStornoNamespaceUri = "http://finkonsens.de/rms/elo/lstbstorno/v2";
                                    _nsmgr.AddNamespace(LstbStornoNsPrefix, lstbStornoNamespaceUri);
                                    lstbStornoNodes = _nodeDatenTeil.SelectNodes($".//{LstbStornoNsPrefix}:LStBStorno", _nsmgr);
                                }
                                // Cancellations are added to the same list as the certificates, so
                                // they count towards the document check below.
                                foreach (XmlNode lstbStornoNode in lstbStornoNodes)
                                {
                                    _nodeListLstB.Add(lstbStornoNode);
                                }

                                // When no Ende date yielded a period, the storno TimePeriod is
                                // used instead. Its text is split at '-' and the second part is
                                // trimmed, so "01.01.2024 - 31.12.2024" gives "31.12.2024".
                                if (string.IsNullOrEmpty(bisMonatUndJahr))
                                {
                                    var currTimePeriodNode = _nodeDatenTeil.SelectSingleNode($".//{LstbStornoNsPrefix}:Info/{LstbStornoNsPrefix}:TimePeriod", _nsmgr);
                                    if (currTimePeriodNode != null)
                                    {
                                        bisMonatUndJahr = currTimePeriodNode.InnerText.Split('-')[1].Trim();
                                    }
                                }

                                // Receives the server values collected at the start of the LStB
                                // path together with the period worked out above.
                                this.PrepareEmployeesForOverview(lieferdatum, bisMonatUndJahr, ort, strasse, cmpFirma1, plz);

                                // Succeeds when _nrOfDocuments is positive, or when it is zero and
                                // at least one certificate or cancellation was collected. This
                                // path does not set _xmlDataIsValid or _taxType.
                                if (_nrOfDocuments > 0 || (_nrOfDocuments == 0 && _nodeListLstB.Count > 0))
                                {
                                    return "";
                                }
                            }
                        }
                    }
                }
            }
            catch (XmlException e)
            {
                MessageBox.Show(@"Der Steuerfall für GUID " + printGuid + "\r\n" +
                                "\tenthält keine gültigen XML-Daten.\r\n\r\n" +
                                "\tEs trat folgender Ausnahmefehler auf:\r\n\t" + e);
                return "Error";
            }

            // Reached for a missing Steuerdaten, a failed node guard, an unknown tax type, or a
            // branch whose required nodes were incomplete.
            MessageBox.Show(@"Im Steuerfall für GUID " + printGuid + "\r\n" +
                            "\tfehlen wesentliche Angaben.");

            return "Error";
        }

        #endregion public methods

        #region private methods

        /// <summary>
        /// Reads the employer address of a wage tax certificate from _docReal using its own
        /// namespace manager, so _nsmgr and _schemeElsterYr are left as they are. It is called
        /// after GetPrintXML has loaded _docReal. On any missing node it returns the empty strings
        /// set at the start.
        /// </summary>
        private void GetCompanyAdressDataFromTaxDataXml(out string strasse, out string plz, out string ort)
        {
            strasse = string.Empty;
            plz = string.Empty;
            ort = string.Empty;
            var hausnummer = string.Empty;

            // All outputs are already empty, so an early return yields empty address fields.
            if(this._docReal == null)
            {
                return;
            }

            var docReal = this._docReal;

            var nsmgr = new XmlNamespaceManager(docReal.NameTable);
            var nsPrefix = string.Empty;
            var elsterPrefix = string.Empty;

            // As in GetPrintXML, the Elster root is tried without a prefix first and then with
            // SchemeElsterYr bound to SchemeElsterV11.
            var elster = docReal.SelectSingleNode($"//{elsterPrefix}Elster", nsmgr);
            if (elster == null)
            {
                nsmgr.AddNamespace(SchemeElsterYr, SchemeElsterV11);
                elsterPrefix = string.Concat(SchemeElsterYr, ":");
                elster = docReal.SelectSingleNode($"//{elsterPrefix}Elster", nsmgr);
            }

            if (elster == null)
            {
                return;
            }

            // An unprefixed Arbeitgeber found anywhere in the document leaves nsPrefix empty, so
            // the address children are then read without a prefix.
            var nodeArbeitgeber = elster.SelectSingleNode($"//{elsterPrefix}Arbeitgeber", nsmgr);
            if (nodeArbeitgeber == null)
            {
                var elsterYear = DateTime.Now;
                // Same order of new-style prefixes as the certificate search: from next year down
                // to 2022, with releases 01 and 02.
                for (var lstbyear = (elsterYear.Year) + 1; lstbyear >= 2022; lstbyear--)
                {
                    for (var releasenr = 1; releasenr <= 2; releasenr++)
                    {
                        var lstbUri = $"http://finkonsens.de/rms/elo/lstb/v{lstbyear.ToString("d4")}{releasenr.ToString("d2")}";
                        var lstbNs = $"Lstb{lstbyear.ToString("d4")}{releasenr.ToString("d2")}";
                        nsPrefix = lstbNs + ":";
                        nsmgr.AddNamespace(lstbNs, lstbUri);
                        nodeArbeitgeber = elster.SelectSingleNode($"{elsterPrefix}DatenTeil/{elsterPrefix}Nutzdatenblock/{elsterPrefix}Nutzdaten/{nsPrefix}Lohnsteuerbescheinigung/{nsPrefix}Besteuerungsgrundlagen/{nsPrefix}Arbeitgeber", nsmgr);
                        if (nodeArbeitgeber != null)
                        {
                            break;
                        }
                    }

                    if (nodeArbeitgeber != null)
                    {
                        break;
                    }
                }
            }

            if (nodeArbeitgeber == null)
            {
                // Legacy prefixes scheme1001 to scheme2102, with URIs built from the deprecated
                // template, the four-digit year and the two-digit release.
                var i = 21;
                for (var j = 10; j <= i; j++)
                {
                    for (var k = 1; k <= 2; k++)
                    {
                        var nsNumber = (100 * j) + k;
                        nsPrefix = "scheme" + nsNumber.ToString("d4");
                        var fullYear = j + 2000;
                        var namespaceUri = string.Format(ElsterSchemeContentLstbTemplateDeprecated, fullYear.ToString("d4"), k.ToString("d2"));
                        nsmgr.AddNamespace(nsPrefix, namespaceUri);
                        nsPrefix = nsPrefix + ":";
                        nodeArbeitgeber = elster.SelectSingleNode($"{elsterPrefix}DatenTeil/{elsterPrefix}Nutzdatenblock/{elsterPrefix}Nutzdaten/{nsPrefix}Lohnsteuerbescheinigung/{nsPrefix}Besteuerungsgrundlagen/{nsPrefix}Arbeitgeber", nsmgr);
                        if (nodeArbeitgeber != null)
                        {
                            break;
                        }
                    }

                    if (nodeArbeitgeber != null)
                    {
                        break;
                    }
                }
            }

            if (nodeArbeitgeber == null)
            {
                return;
            }

            // nsPrefix still holds the prefix that matched Arbeitgeber, so Adresse and its
            // children are read in the same namespace.
            var nodeAdresse = nodeArbeitgeber.SelectSingleNode($"{nsPrefix}Adresse", nsmgr);
            if (nodeAdresse == null)
            {
                return;
            }

            var nodeStrasse = nodeAdresse.SelectSingleNode($"{nsPrefix}Str", nsmgr);
            if (nodeStrasse != null)
            {
                strasse = nodeStrasse.InnerText;
            }

            var nodeHausnummer = nodeAdresse.SelectSingleNode($"{nsPrefix}Hausnummer", nsmgr);
            if (nodeHausnummer != null)
            {
                hausnummer = nodeHausnummer.InnerText;
            }

            // The house number is appended after a space, so Str "Musterweg" and Hausnummer "5"
            // give "Musterweg 5". Without a number the street stays as it is.
            if (!string.IsNullOrEmpty(hausnummer))
            {
                strasse = $"{strasse} {hausnummer}";
            }

            var nodePlz = nodeAdresse.SelectSingleNode($"{nsPrefix}PLZ", nsmgr);
            if (nodePlz != null)
            {
                plz = nodePlz.InnerText;
            }

            var nodeOrt = nodeAdresse.SelectSingleNode($"{nsPrefix}Ort", nsmgr);
            if (nodeOrt != null)
            {
                ort = nodeOrt.InnerText;
            }
        }
        #endregion
    }
}
