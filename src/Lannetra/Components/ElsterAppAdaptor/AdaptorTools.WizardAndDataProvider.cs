/*
 * Prepares ELSTER tax-case XML for transmission and preview, and moves data-provider and
 * scale-option settings between the configuration, the loaded tax cases and ElsterDataServer. Most
 * lookups first try an element without a prefix and, if that fails, retry with the
 * ElsterSchemeNameV11 prefix through _nsmgr, then reuse the chosen prefix for the child lookups
 * beneath it. Methods that work on the loaded cases prefer _docDataSerializableList, or use the
 * single _docDataSerializable, depending on the method. Provider values flow from the
 * configuration held in _config into the Provider* properties, and from those or the Mandant*
 * properties into a tax case, either as separate server fields or as one semicolon-joined header
 * text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterBsObjectLibrary;
using Lannetra.Components.ElsterController;
using Lannetra.Components.ElsterUiLibrary;
using Lannetra.Components.ElsterUtilities;
using Valvavel.Components.ElsterControl20;
using LxHhlp10;
using Lannetra.Components.ElsterAppAdaptor.Properties;
using System.Windows.Forms;


namespace Lannetra.Components.ElsterAppAdaptor
{
    public partial class AdaptorTools : IElsterContext
    {
        /// <summary>
        /// Overwrites wrong entries inside datasets if new Version of Eric is used and provides related check methods
        /// </summary>
        /// <param name="steuerdaten">Document which contains the complete taxcase</param>
        private void AssureValidDataFieldsForElstam(XmlNode steuerdaten)
        {
            // A null document is left alone and nothing else runs.
            if (steuerdaten == null) return;
            // The identifier is derived from the tax data itself; its tax type selects the Elstam
            // branch below, and its Year and Code are written into the basket information further
            // down.
            var identifier = new TaxTypeIdent().GetTaxCaseIdentifierFieldsOfTaxData(steuerdaten);
            // The scheme is the prefix used for child lookups: empty for unprefixed documents, or
            // the V11 prefix plus a colon once an unprefixed search has failed.
            var scheme = string.Empty;

            // Only the ElstamAenListAbh tax type gets its Verfahren rewritten; the
            // basket-information update below runs for every tax type.
            if (identifier.ElsterTaxType == ElsterInterfaces.V2.ElsterTaxType.ElstamAenListAbh)
            { 
             scheme = string.Empty;
                // The "//" search scans the whole document and takes the first match, first
                // without a namespace.
                var nodeElster = steuerdaten.SelectSingleNode("//" + ElsdatElster);
                if (nodeElster == null)
                {
                    scheme = ElsterSchemeNameV11 + ":";
                    nodeElster = steuerdaten.SelectSingleNode("//" + scheme + ElsdatElster, _nsmgr);
                }
                if (nodeElster != null)
                {
                     var nodeTransferHeader = nodeElster.SelectSingleNode(scheme + ElsdatTransferHeader, _nsmgr);
                    if (nodeTransferHeader != null)
                    {
                        var nodeVerfahren = nodeTransferHeader.SelectSingleNode(scheme + ElsdatVerfahren, _nsmgr);
                        var nodeDatenArt = nodeTransferHeader.SelectSingleNode(scheme + ElsdatDatenArt, _nsmgr);
                        // Only the exact pair Verfahren "ElsterLohn2" with DatenArt
                        // "ElsterLohn2Daten" is changed; every other combination keeps its value.
                        if (nodeVerfahren != null && nodeDatenArt != null && nodeVerfahren.InnerText == "ElsterLohn2" && nodeDatenArt.InnerText == "ElsterLohn2Daten")
                        {
                            nodeVerfahren.InnerText = "ElsterDatenabholung";                        
                        }
                    }
                }
            }

            // The basket information is searched anywhere in the document, again unprefixed first
            // and then with the V11 prefix.
            var nodeKorbInformation = steuerdaten.SelectSingleNode("//" + ElsdatKorbInfo);
            if (nodeKorbInformation == null)
            {
                scheme = ElsterSchemeNameV11 + ":";
                nodeKorbInformation = steuerdaten.SelectSingleNode("//" + scheme + ElsdatKorbInfo, _nsmgr);
            }
            // Without basket information there is nothing more to align, but a Verfahren rewrite
            // done above stays in place.
            if (nodeKorbInformation == null) return;

            // Year and Code are overwritten only when the elements already exist; missing children
            // are not created.
            var nodeYear = nodeKorbInformation.SelectSingleNode(scheme + "Year", _nsmgr);
            if (nodeYear != null)
            {
                nodeYear.InnerText = identifier.Year.ToString();
            }
            var nodeCode = nodeKorbInformation.SelectSingleNode(scheme + "Code", _nsmgr);
            if (nodeCode != null)
            {
                nodeCode.InnerText = identifier.Code.ToString();
            }
        }


        /// <summary>
        ///     Iterates through every document in the list and modify it's entries
        /// </summary>
        /// <param name="list">XMLNodeList</param>
        /// <param name="makeEricValid">method that alloc every entry</param>
        private void ManipulateNodeListRecursive(XmlNodeList list, DelegateOnXmlNode makeEricValid)
        {
            // Walks depth-first and invokes the delegate only on nodes without children. For
            // <A><B>x</B><C/></A> it recurses through A and B, then calls the delegate on the text
            // node "x" and on the empty element C. Elements that have children are never passed to
            // the delegate themselves.
            foreach (XmlNode node in list)
            {
                if (node.HasChildNodes) ManipulateNodeListRecursive(node.ChildNodes, makeEricValid);
                else makeEricValid.Invoke(node);
            }
        }

        /// <summary>
        /// Returns true when writing failed, not on success. The marker goes to two places: the
        /// Verwaltung/Parameter entry of Steuerdaten and the TransferHeader of the Elster data
        /// inside Realdata.
        /// </summary>
        private bool SetTestmerkerStateToSingleDataXml(XmlDocument doc, string testMerker)
        {
            // A null, empty, or all-space-and-zero marker such as "000" or " 0 " leaves the
            // document untouched and reports no failure.
            if (String.IsNullOrEmpty(testMerker) || System.Text.RegularExpressions.Regex.Match(testMerker, @"^[ 0]*$").Success)
            {
                return false;
            }
            // Both flags start as failed and are cleared only by an actual write, so the result is
            // false only when both places were written.
            bool writingConfigFailed = true;
            bool writingSteuerdatenFailed = true;
            try
            {
                //Konfiguration
                XmlNode nodeSteuerdaten = doc.SelectSingleNode(ElsdatSteuerdaten);
                // If Steuerdaten is missing, neither place is written and both flags remain set,
                // so the call reports failure.
                if (nodeSteuerdaten != null)
                {
                    XmlNode nodeVerwaltung = nodeSteuerdaten.SelectSingleNode("Verwaltung");
                    if (nodeVerwaltung != null)
                    {
                        XmlNode nodeParameter = nodeVerwaltung.SelectSingleNode("Parameter");
                        if (nodeParameter != null)
                        {
                            // The configuration marker is only overwritten when present; unlike
                            // the header marker below, it is never created.
                            XmlNode nodeTestmerker = nodeParameter.SelectSingleNode(ElsdatTestmerker);
                            if (nodeTestmerker != null)
                            {
                                nodeTestmerker.InnerText = testMerker;
                                writingConfigFailed = false;
                            }
                        }
                    }
                
                //Steuerdaten
                XmlNode nodeRealdata = nodeSteuerdaten.SelectSingleNode(ElsdatRealdata);
                // Realdata is looked up directly under Steuerdaten, and only when Steuerdaten was
                // found.
                if (nodeRealdata != null)
                {
                    string scheme = "";
                    XmlNode nodeElster = nodeRealdata.SelectSingleNode(ElsdatElster);
                    if (nodeElster == null)
                    {
                        scheme = ElsterSchemeNameV11 + ":";
                        nodeElster = nodeRealdata.SelectSingleNode(scheme + ElsdatElster, _nsmgr);
                    }
                    if (nodeElster != null)
                    {
                        var nodeTransferHeader = nodeElster.SelectSingleNode(scheme + ElsdatTransferHeader, _nsmgr);
                        if (nodeTransferHeader != null)
                        {
                            // The header part succeeds whenever a TransferHeader exists: the
                            // marker is overwritten if present, otherwise appended as a new
                            // element.
                            var nodeTestmerker = nodeTransferHeader.SelectSingleNode(scheme + ElsdatTestmerker, _nsmgr);
                            if (nodeTestmerker != null)
                            {
                                nodeTestmerker.InnerText = testMerker;
                                writingSteuerdatenFailed = false;
                            }
                            else
                            {
                                // The new element always gets the V11 namespace URI, even when the
                                // header was found without a prefix.
                                var newNode = doc.CreateNode(XmlNodeType.Element, ElsdatTestmerker, ElsterSchemeContentV11);
                                nodeTransferHeader.AppendChild(newNode);
                                newNode.InnerText = testMerker;
                                writingSteuerdatenFailed = false;
                            }

                        }
                    }
                }
                }
            }
            catch (Exception e)
            {
                // Any exception counts as failure for both places, even if one of them had already
                // been written.
                Log.Warn(e, "AdaptorTools::SetTestmerkerStateToSingleDataXml");
                writingSteuerdatenFailed = true;
                writingConfigFailed = true;
            }
            return writingSteuerdatenFailed || writingConfigFailed;
        }

        /// <summary>
        /// Reads the TransferHeader marker from a tax-case document. The search starts at
        /// Steuerdaten/Realdata when that path exists, otherwise at the given node itself. Elster
        /// must be a direct child of that start node, found first unprefixed and then with the V11
        /// prefix. It returns an empty string when any element is missing or an exception occurs.
        /// </summary>
        private string GetTestmerkerContentFromSingleDataXml(XmlNode doc)
        {
            string testMerker = string.Empty;
            // The passed node is the default search context when Steuerdaten/Realdata is missing.
            XmlNode nodeContext = doc;
            try
            {
                XmlNode nodeSteuerdaten = doc.SelectSingleNode(ElsdatSteuerdaten);
                if (nodeSteuerdaten != null)
                {
                    XmlNode nodeRealdata = nodeSteuerdaten.SelectSingleNode(ElsdatRealdata);
                    if (nodeRealdata != null)
                    {
                        nodeContext = nodeRealdata;
                    }
                }
                string scheme = string.Empty;
                XmlNode nodeElster = nodeContext.SelectSingleNode(ElsdatElster);
                if (nodeElster == null)
                {
                    scheme = ElsterSchemeNameV11 + ":";
                    nodeElster = nodeContext.SelectSingleNode(scheme + ElsdatElster, _nsmgr);
                }
                if (nodeElster != null)
                {
                    XmlNode nodeTransferHeader = nodeElster.SelectSingleNode(scheme + ElsdatTransferHeader, _nsmgr);
                    if (nodeTransferHeader != null)
                    {
                        XmlNode nodeTestmerker = nodeTransferHeader.SelectSingleNode(scheme + ElsdatTestmerker, _nsmgr);
                        if (nodeTestmerker != null)
                        {
                            testMerker = nodeTestmerker.InnerText;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "AdaptorTools::GetTestmerkerContentFromSingleDataXml");
                testMerker = string.Empty;
            }
            return testMerker;
        }

        public void SetTestmerkerStateToDataXml()
        {
            bool fail = false;

            // Without the _testmerker flag the real-case marker is written; with it, the tax type
            // chooses the test marker.
            string testmerker = RealTaxcase;
            if (_testmerker)
            {
                switch (TaxTypeFlag)
                {
                    case ElsterDbDeclarations.TaxType.Lstb:
                        testmerker = ProducerTestLstb;
                        break;
                    case ElsterDbDeclarations.TaxType.EstamAenAbhAlt:
                    case ElsterDbDeclarations.TaxType.EstamAenVerhMinder:
                    case ElsterDbDeclarations.TaxType.EstamAenBetriebsstaetten:
                    // All four Estam amendment types share the Elstam test marker; every type not
                    // listed in this switch except Lstb falls to the Ast marker.
                    case ElsterDbDeclarations.TaxType.EstamAenListAbh:
                        testmerker = ProducerTestElstamMock;
                        break;
                    default:
                        testmerker = ProducerTestAst;
                        break;
                }
            }

            // A non-empty list takes precedence, and then _docDataSerializable is not touched at
            // all; the single document is used only when the list is null or empty.
            if (_docDataSerializableList != null && _docDataSerializableList.Count > 0)
            {
                foreach (var doc in _docDataSerializableList)
                {
                    // Every document in the list is processed even after one fails; fail stays
                    // true once set.
                    if (SetTestmerkerStateToSingleDataXml(doc, testmerker))
                    {
                        fail = true;
                    }
                }
            }
            else if (_docDataSerializable != null)
            {
                fail = SetTestmerkerStateToSingleDataXml(_docDataSerializable, testmerker);          
            }
            // At most one message is shown, however many documents failed. A marker that is empty
            // or all zeros produces no message, because the single-document method then reports no
            // failure.
            if (fail)
            {
                MessageBox.Show(Resources.AdaptorTools_SetTestmerkerStateToDataXml_TestmerkerNotPossible);
            }
        }

        /// <summary>
        /// Returns true only when the file exists, parses as XML and yields non-empty InnerXml. A
        /// missing file returns false without logging; a load or parse error is logged and also
        /// returns false with an empty fileContent.
        /// </summary>
        public bool GetLinkData(string linkToDataFile, out string fileContent)
        {
            fileContent = "";
            try
            {
                var fi = new System.IO.FileInfo(linkToDataFile);
                if (fi.Exists)
                {
                    var doc = new XmlDocument();
                    doc.Load(linkToDataFile);
                    fileContent = doc.InnerXml;
                }
            }
            catch(Exception e)
            {
                Log.Warn(e, "AdaptorTools::GetLinkData");
                fileContent = "";
                return false;
            }
            if (String.IsNullOrEmpty(fileContent))
            {
                return false;
            }
            return true;
        }

        //shows the wizard
        public DialogResult RunWizard(nint parentWnd)
        {
            // The wizard runs modally on top of the native parent window wrapped in Win32Window.
            // Its ShowPrintPreview event is routed to PrintPreview, and the form is disposed when
            // the dialog closes.
            using (var wizard = new ElsterAppAdaptorWizardForm(this))
            {
                var wnd = new Win32Window(parentWnd);
                wizard.ShowPrintPreview += PrintPreview;
                return wizard.ShowDialog(wnd);
            }
        }

        /// <summary>
        /// Reached only from the default branch of PrintPreview, where _docDataSerializable is
        /// known to be non-null. It hands the raw XML and the window handle, narrowed to int, to
        /// ElsterContainer.
        /// </summary>
        protected void PrintPreviewFormular(nint windowHandle)
        {
            using (var elsterContainer = new ElsterContainer())
            {
                elsterContainer.PrintPreview(_docDataSerializable.InnerXml, (int)windowHandle);
            }
        }

        /// <summary>
        /// The single document takes precedence over the list. For Ust, Lsta, Dauerfrist, Est,
        /// Koerst and Gewst it builds one repaired preview. Any other tax type is previewed through
        /// ElsterContainer and returns before the ContentDialog. List documents are all prepared
        /// regardless of tax type. A null from PreparePreview is skipped, so the dialog can receive
        /// an empty collection. If both the single document and the list are absent, an empty
        /// collection is shown.
        /// </summary>
        protected void PrintPreview(nint windowHandle)
        {
            try
            {
                var previewObjects = new System.Collections.ObjectModel.Collection<PreviewObject>();

                var previewObj = new CPrintPreview();
                ((IElsterPrintPreview)previewObj).SetContext(this);
                if (_docDataSerializable != null)
                {
                    switch (TaxTypeFlag)
                    {
                        case ElsterDbDeclarations.TaxType.Ust:
                        case ElsterDbDeclarations.TaxType.Lsta:
                        case ElsterDbDeclarations.TaxType.Dauerfrist:
                        case ElsterDbDeclarations.TaxType.Est:
                        case ElsterDbDeclarations.TaxType.Koerst:
                        case ElsterDbDeclarations.TaxType.Gewst:
                            var taxcase = _docDataSerializable.InnerXml;
                            var previewObject = PreparePreview(taxcase);
                            if (previewObject != null)
                            {
                                previewObjects.Add(previewObject);
                            }
                            break;
                        default:
                            PrintPreviewFormular(windowHandle);
                            return;
                    }
                }
                else if (_docDataSerializableList != null && _docDataSerializableList.Count > 0)
                {
                    foreach (var doc in _docDataSerializableList)
                    {
                        var taxcase = doc.InnerXml;
                        var previewObject = PreparePreview(taxcase);
                        if (previewObject != null)
                        {
                            previewObjects.Add(previewObject);
                        }
                    }
                }

                // The collected preview objects are shown modally, using the AppId and DataPath of
                // this context.
                var showPdf = new ContentDialog { AppId = AppId, DataPath = DataPath };
                showPdf.ShowModalPreview(windowHandle, previewObjects);
            }
            catch (Exception e)
            {
                Log.Warn(e, "AdaptorTools::PrintPreview");
                // Any failure while preparing or showing the preview is logged and reported to the
                // user together with the full exception text.
                MessageBox.Show("Die Druckvorschau konnte nicht angezeigt werden. Ursache: \n" + e.ToString());
            }
        }

        /// <summary>
        /// Works on a parsed copy of the tax case, so the caller's document is not changed. It
        /// returns null when Steuerdaten or its Realdata child is missing, or after an exception,
        /// which is also shown to the user.
        /// </summary>
        private PreviewObject PreparePreview(string szTaxCase)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(szTaxCase);
                // Verwaltung and Steuerdaten are searched anywhere in the copy; the Preview flag
                // is set to "Y" only if the element already exists.
                var nodeVerwaltung = doc.SelectSingleNode("//Verwaltung");
                if (nodeVerwaltung != null)
                {
                    var nodeParameter = nodeVerwaltung.SelectSingleNode("Parameter");
                    if (nodeParameter != null)
                    {
                        var nodePreview = nodeParameter.SelectSingleNode("Preview");
                        if (nodePreview != null)
                        {
                            nodePreview.InnerText = "Y";
                        }
                    }
                }

                var nodeSteuerdaten = doc.SelectSingleNode("//Steuerdaten");
                if (nodeSteuerdaten != null)
                {
                    var nodeRealdata = nodeSteuerdaten.SelectSingleNode(ElsdatRealdata);
                    if (nodeRealdata != null)
                    {
                        // The repairer receives only the inner XML of Realdata together with the
                        // ELSTER tax type mapped from TaxTypeFlag; the returned preview is built
                        // from its output.
                        var repairer = PlausibilityRepairer.Create(nodeRealdata.InnerXml, DataTools.GetElsterTaxType(TaxTypeFlag));
                        // The transmitter is filled with fixed literal values, while the provider
                        // below comes from the configured data.
                        repairer.RepairDataTransmitter(new ProviderInfo { Name  = "Name", City = "Stadt", Street ="Straße 1", ZipCode = "12345", Email ="kontakt@provider.example" });
                        // With ProviderIsCompany the Mandant* values are used, otherwise the
                        // Provider* values; in both cases the Pid value fills ZipCode.
                        repairer.RepairDataProvider(ProviderIsCompany ? new ProviderInfo { Name = MandantName, Street = MandantStreet, ZipCode = MandantPid, City = MandantTown, Email = MandantEmail } : new ProviderInfo { Name = ProviderName, Street = ProviderStreet, ZipCode = ProviderPid, City = ProviderTown, Email = ProviderEmail });
                        return PreviewObject.Create(repairer.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "AdaptorTools::PreparePreview");
                MessageBox.Show(Resources.AdaptorTools_PreparePreview_VorschauNotPossible + e.Message, Resources.AdaptorTools_PreparePreview_Elster_Datenbereitsteller);
            }
            return null;
        }

        public void GetGeneralDataProviderFields()
        {
            try
            {
                // The configuration is reloaded from the server on every call before the provider
                // fields are read.
                GetConfiguration();
                // The first Datenbereitsteller element anywhere in the configuration is used; if
                // there is none, the Provider* properties keep their previous values.
                var nodeProvider = _config.SelectSingleNode("//" + ElsdatDatenbereitsteller);
                if (nodeProvider != null)
                {
                    ProviderName = SafelySelectSingleNodeText(nodeProvider, "Name");
                    ProviderStreet = SafelySelectSingleNodeText(nodeProvider, "Strasse");
                    ProviderPid = SafelySelectSingleNodeText(nodeProvider, "Plz");
                    ProviderTown = SafelySelectSingleNodeText(nodeProvider, "Ort");
                    ProviderTel = SafelySelectSingleNodeText(nodeProvider, "Tel");
                    ProviderEmail = SafelySelectSingleNodeText(nodeProvider, "Email");
                    ProviderWeb = SafelySelectSingleNodeText(nodeProvider, "Web");
                    // Any stored value other than "0" makes ProviderIsCompany true; this is the
                    // reverse of the "1"/"0" written by SaveGeneralDataProviderFields.
                    ProviderIsCompany = SafelySelectSingleNodeText(nodeProvider, "ProviderIsCompany") != "0";
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "AdaptorTools::GetGeneralDataProviderFields");
                MessageBox.Show(
                    "Die Generaltabelle der Elster-Datenbank konnte nicht gelesen werden.\nFehlermeldung: " +
                    ex.ToString());
            }
        }

        public void SaveGeneralDataProviderFields(out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            try
            {
                // The error outputs are assigned first so that every early return below leaves
                // them as NULL and empty.
                errCode = ElsterDbDeclarations.ErrorCode.NULL;
                errText = "";
                if (_config == null) GetConfiguration();
                if (_config == null) return;
                // A configuration that is loaded but has no text is fetched again before it is
                // edited.
                if (string.IsNullOrEmpty(_config.InnerText)) GetConfiguration();
                var nodeElsterDaten = _config.SelectSingleNode(ElsdatElsterDaten);
                // If ElsterDaten or Zentrale is missing, nothing is saved and no error is
                // reported.
                if (nodeElsterDaten == null) return;
                var nodeZentrale = nodeElsterDaten.SelectSingleNode(ElsdatZentrale);
                if (nodeZentrale == null) return;
                var nodeProvider = nodeZentrale.SelectSingleNode(ElsdatDatenbereitsteller);
                // A missing Datenbereitsteller node skips the field updates, but the configuration
                // is still saved unchanged below.
                if (nodeProvider != null)
                {
                    // SafelySetNodeInnerText only overwrites children that already exist, so
                    // absent fields stay absent.
                    SafelySetNodeInnerText(nodeProvider, "Name", ProviderName);
                    SafelySetNodeInnerText(nodeProvider, "Strasse", ProviderStreet);
                    SafelySetNodeInnerText(nodeProvider, "Plz", ProviderPid);
                    SafelySetNodeInnerText(nodeProvider, "Ort", ProviderTown);
                    SafelySetNodeInnerText(nodeProvider, "Tel", ProviderTel);
                    SafelySetNodeInnerText(nodeProvider, "Email", ProviderEmail);
                    SafelySetNodeInnerText(nodeProvider, "Web", ProviderWeb);
                    SafelySetNodeInnerText(nodeProvider, "ProviderIsCompany", ProviderIsCompany ? "1" : "0");
                }
                var newConfig = _config.OuterXml;
                ShowDataXmlIfLogKeyIsSet(newConfig, "Konfigurationsdaten");

                string xmlStamp = null;
                // The whole configuration XML is written back with SaveConfiguration; errCode and
                // errText are filled by the server call.
                ElsterDataServer.SetData(ElsterDbDeclarations.DataProviderActionType.SaveConfiguration, "", ref xmlStamp, "", newConfig, ref errCode, ref errText);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "AdaptorTools::SaveGeneralDataProviderFields");
                errCode = ElsterDbDeclarations.ErrorCode.XMLView;
                errText = "Der Datenbereitsteller konnte nicht gespeichert werden.";
            }
        }

        private void GetConfiguration()
        {
            string guidConfiguration;
            string confStamp;
            // The returned stamp is not kept; the configuration XML replaces the current content
            // of the existing _config document.
            ElsterDataServer.GetData(ElsterDbDeclarations.DataProviderActionType.GetConfiguration, "", out confStamp, "", out guidConfiguration);
            _config.LoadXml(guidConfiguration);
        }

        public void SaveDataProviderToTaxCase(string guidIn, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            // guidIn may be a GUID-list document or a bare GUID; GetGuidFromGuidXml yields the
            // first listed GUID or the input unchanged.
            var guid = GetGuidFromGuidXml(guidIn);
            try
            {
                errCode = ElsterDbDeclarations.ErrorCode.NULL;
                errText = "";
                // Seven separate DatLief fields are written, each by its own server call that
                // shares the same errCode and errText; unlike the semicolon header text, these
                // include Tel and Web.
                if (ProviderIsCompany)
                {
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefName", MandantName, ref errCode, ref errText);
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefStrasse", MandantStreet, ref errCode, ref errText);
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefPlz", MandantPid, ref errCode, ref errText);
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefOrt", MandantTown, ref errCode, ref errText);
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefTel", MandantTel, ref errCode, ref errText);
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefEmail", MandantEmail, ref errCode, ref errText);
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefWeb", MandantWeb, ref errCode, ref errText);                                      
                }
                else
                {
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefName", ProviderName, ref errCode, ref errText);
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefStrasse", ProviderStreet, ref errCode, ref errText);
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefPlz", ProviderPid, ref errCode, ref errText);
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefOrt", ProviderTown, ref errCode, ref errText);
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefTel", ProviderTel, ref errCode, ref errText);
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefEmail", ProviderEmail, ref errCode, ref errText);
                    ElsterDataServer.SetSingleTaxDataField(guid, "DatLiefWeb", ProviderWeb, ref errCode, ref errText);
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "AdaptorTools::SaveDataProviderToTaxCase");
                errCode = ElsterDbDeclarations.ErrorCode.XMLView;
                errText = "Der Datenbereitsteller konnte nicht gespeichert werden.";
            }
        }

        private void SaveProtocolToTaxCase(string guidIn, string protocol, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            // No exception handling here, so failures of the GUID parse fallback aside,
            // server-call exceptions reach the caller.
            var guid = GetGuidFromGuidXml(guidIn);  
            errCode = ElsterDbDeclarations.ErrorCode.NULL;
            errText = "";
            ElsterDataServer.SetSingleTaxDataField(guid, "PdfInfoProtocol", protocol, ref errCode, ref errText);
        }

        private bool GetDataProviderFromTaxCaseXml(XmlNode doc)
        {
            if (doc == null) return false;
            Log.Info(CultureInfo.CurrentCulture, "GetDataProviderFromTaxCaseXml input doc: {0}", doc);

            try
            {
                var scheme = string.Empty;
                var nodeHeader = doc.SelectSingleNode("//" + ElsdatNdblckNdhHeader);
                if (nodeHeader == null)
                {
                    scheme = ElsterSchemeNameV11 + ":";
                    nodeHeader = doc.SelectSingleNode("//" + scheme + ElsdatNdblckNdhHeader, _nsmgr);
                }
                if (nodeHeader == null) return false;


                var nodeDataProvider = nodeHeader.SelectSingleNode(scheme + ElsdatNdblckNdhDaLi, _nsmgr);
                if (nodeDataProvider == null) return false;

                var providerText = StringUtil.GetValidEricString(nodeDataProvider.InnerText);    
                if (string.IsNullOrEmpty(providerText)) return false;

                var providerList = providerText.Split(';');
                // The Provider* properties are overwritten before validation, so a false result
                // can still leave them changed.
                ProviderName = providerList.Length > 0 ? providerList[0].Trim() : string.Empty;
                ProviderStreet = providerList.Length > 1 ? providerList[1].Trim() : string.Empty;
                ProviderPid = providerList.Length > 2 ? providerList[2].Trim() : string.Empty;
                ProviderTown = providerList.Length > 3 ? providerList[3].Trim() : string.Empty;
                ProviderEmail = providerList.Length > 4 ? providerList[4].Trim() : string.Empty;
                ProviderTel = providerList.Length > 5 ? providerList[5].Trim() : string.Empty;

                // Name, Street, Zip and Town are required; if any of them is empty the result is
                // false and ProviderIsCompany is left unchanged.
                if (ProviderName == string.Empty || ProviderStreet == string.Empty || ProviderPid == string.Empty || ProviderTown == string.Empty)
                {
                    return false;
                }
                // Because the check above has already returned on any empty field, this expression
                // is always false at this point. ProviderIsCompany then becomes true only through
                // the Mandant comparison below.
                ProviderIsCompany = ProviderName == string.Empty || ProviderStreet == string.Empty || ProviderPid == string.Empty || ProviderTown == string.Empty;

                // A provider whose four address fields all equal the Mandant values is treated as
                // the company itself.
                if (!ProviderIsCompany && (ProviderName == MandantName && ProviderStreet == MandantStreet && ProviderPid == MandantPid && ProviderTown == MandantTown))
                {
                    ProviderIsCompany = true;
                }
            }
            catch (Exception ex)
            {                        
                Log.Warn(ex, "AdaptorTools::GetDataProviderFromTaxCaseXml");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the provider as the text "Name;Street;Zip;Town;Email" into the DaLi field of
        /// every Nutzdatenblock header under Datenteil. It uses the Mandant* values when
        /// ProviderIsCompany is set, otherwise the Provider* values, and includes no Tel. The
        /// document is changed in place and the same instance is returned, except that a null
        /// document returns null.
        /// </summary>
        public XmlDocument SaveDataProviderToTaxCaseXml(XmlDocument doc, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            var newxml = doc;
            errCode = ElsterDbDeclarations.ErrorCode.NULL;
            errText = string.Empty;

            try
            {
                var dataProviderText = ProviderIsCompany ? $"{MandantName};{MandantStreet};{MandantPid};{MandantTown};{MandantEmail}" : $"{ProviderName};{ProviderStreet};{ProviderPid};{ProviderTown};{ProviderEmail}";
                dataProviderText = StringUtil.GetValidEricString(dataProviderText);

                if (doc == null)
                {
                    errCode = ElsterDbDeclarations.ErrorCode.XMLView;
                    errText = "Das Nutzdatensatz ist leer.";
                    return null;
                }
                
                var scheme = "";
                var nodeElster = newxml.SelectSingleNode("//" + scheme + ElsdatElster);
                if (nodeElster == null)
                {
                    // If no namespace manager exists yet, one is created from this document's name
                    // table and kept in the field for later calls.
                    if (_nsmgr == null)
                    {
                        _nsmgr = new XmlNamespaceManager(doc.NameTable);
                        _nsmgr.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
                    }
                    scheme = ElsterSchemeNameV11 + ":";
                    nodeElster = newxml.SelectSingleNode("//" + scheme + ElsdatElster, _nsmgr);
                }
                // Without an Elster element the document is returned unchanged with an error.
                if (nodeElster == null)
                {
                    errCode = ElsterDbDeclarations.ErrorCode.XMLView;
                    errText = "Das Nutzdatensatz ist leer.";
                    return doc;
                }
                
                var nodeDataTeil = nodeElster.SelectSingleNode(scheme + ElsdatElstDatenteil, _nsmgr);
                // If Datenteil is missing, the document comes back unchanged with ErrorCode NULL.
                if (nodeDataTeil != null)
                {

                    //We take the transmitter data as given and overwrite the provider fields 
                    //To do so, just iterate through all data blocks and append the provider header with eachother

                    var nodes = nodeDataTeil.SelectNodes(scheme + ElsdatNutzdatenblock, _nsmgr);
                    if (nodes != null)
                    {
                        foreach (XmlNode node in nodes)
                        {
                            // Blocks without a header or DaLi element are skipped; they are not
                            // created.
                            if (node == null) continue;
                            var nodeHeader = node.SelectSingleNode(scheme + ElsdatNdblckNdhHeader, _nsmgr);
                            if (nodeHeader == null) continue;
                            var nodeDaLi = nodeHeader.SelectSingleNode(scheme + ElsdatNdblckNdhDaLi, _nsmgr);
                            if (nodeDaLi == null) continue;
                            nodeDaLi.InnerText = dataProviderText;
                        }                        
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "AdaptorTools::SaveDataProviderToTaxCaseXml");
                errCode = ElsterDbDeclarations.ErrorCode.XMLView;
                errText = "Der Datenbereitsteller konnte nicht gespeichert werden.";
            }
            return newxml;
        }

        /// <summary>
        /// Returns the inner XML of the first GUID child under the ElsnodeGuidList root. In every
        /// other case it returns the input unchanged: when the root or GUID is missing, or when the
        /// string is not XML at all, such as a bare GUID, which is logged as a warning.
        /// </summary>
        public string GetGuidFromGuidXml(string guid)
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(guid);
                var nodeGuids = doc.SelectSingleNode(ElsnodeGuidList);
                if (nodeGuids != null)
                {
                    var nodeGuid = nodeGuids.SelectSingleNode("GUID");
                    if (nodeGuid != null)
                        return nodeGuid.InnerXml;
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "AdaptorTools::GetGuidFromGuidXml");
                return guid;
            }
            return guid;
        }

        /// <summary>
        /// Each GUID child is parsed with new Guid. A malformed value throws; the exception is
        /// logged and the GUIDs parsed before it are returned. Non-XML input yields an empty list.
        /// </summary>
        public IEnumerable<Guid> GetGuidListFromGuidXml(string stringOfguids)
        {
            var guidList = new List<Guid>();  
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(stringOfguids);
                var nodeGuids = doc.SelectSingleNode(ElsnodeGuidList);
                if (nodeGuids != null)
                {
                    foreach (XmlNode nodeGuid in nodeGuids.SelectNodes("GUID"))
                    {
                        guidList.Add(new Guid(nodeGuid.InnerText));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "AdaptorTools::GetGuidListFromGuidXml");
                return guidList;
            }
            return guidList;
        }

        /// <summary>
        /// The child path is evaluated relative to parentNode; a missing child is ignored, but a
        /// null parentNode throws.
        /// </summary>
        public void SafelySetNodeInnerText(XmlNode parentNode, string childNode, string innerText)
        {
            var safeProvider = parentNode.SelectSingleNode(childNode);
            if (safeProvider != null) safeProvider.InnerText = innerText;
        }

        public void ChangeScaleOption(string scaleOption, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            // Shorthand that adds the option.
            ChangeScaleOption(scaleOption, true, out errCode, out errText);
        }

        /// <summary>
        /// ScaleOption holds a semicolon-separated list. Adding appends ";" and the option unless
        /// it already occurs as a substring. Removing deletes every occurrence and collapses double
        /// semicolons. For example, removing "B" from "A;B;C" gives "A;;C" and then "A;C". Removing
        /// "A" leaves ";B;C" with its leading semicolon. The in-memory _config is used as is,
        /// without reloading.
        /// </summary>
        public void ChangeScaleOption(string scaleOption, bool set, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
        {
            string xmlStamp = null;
            try
            {
                errCode = ElsterDbDeclarations.ErrorCode.NULL;
                errText = "";

                var nodeElsterDaten = _config.SelectSingleNode(ElsdatElsterDaten);
                if (nodeElsterDaten != null)
                {
                    var nodeZentrale = nodeElsterDaten.SelectSingleNode(ElsdatZentrale);
                    if (nodeZentrale != null)
                    {
                        var nodeKonfiguration = nodeZentrale.SelectSingleNode(ElsdatKonfiguration);
                        if (nodeKonfiguration != null)
                        {
                            var nodeScaleOption = nodeKonfiguration.SelectSingleNode(ElsdatScaleOption);
                            if (nodeScaleOption != null)
                            {
                                var xml = nodeScaleOption.InnerText;
                                if (set)
                                {
                                    // Contains is a substring test, so an existing longer option
                                    // that includes scaleOption prevents adding it.
                                    if (!xml.Contains(scaleOption))
                                    {
                                        if (xml != "")
                                            xml = xml + ";";
                                        xml = xml + scaleOption;
                                    }
                                }
                                else
                                {
                                    xml = xml.Replace(scaleOption, "");
                                    while (xml.Contains(";;"))
                                        xml = xml.Replace(";;", ";");
                                    if (xml == ";")
                                        xml = "";
                                }
                                nodeScaleOption.InnerText = xml;
                            }
                        }
                        // The configuration is saved whenever Zentrale exists, even if
                        // Konfiguration or ScaleOption was missing and nothing changed.
                        var newConfig = _config.OuterXml;
                        ShowDataXmlIfLogKeyIsSet(newConfig, "Konfigurationsdaten");
                        ElsterDataServer.SetData(ElsterDbDeclarations.DataProviderActionType.SaveConfiguration, "", ref xmlStamp, "", newConfig, ref errCode, ref errText);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "AdaptorTools::ChangeScaleOption");
                errCode = ElsterDbDeclarations.ErrorCode.XMLView;
                errText = "Die Skalenoption konnte nicht gespeichert werden.\nFehlermeldung: " + ex.ToString();
            }
        }

        /// <summary>
        /// Reads a fresh configuration into a local document and leaves _config unchanged. It
        /// returns true only when ScaleOption contains the single-case option and Sendcase holds no
        /// non-empty GUID. Any exception returns false.
        /// </summary>
        public bool IsSingleTaxCaseSended()
        {
            bool setting = false;
            bool filled = false;
            try
            {
                string xmlStamp;
                string guidConfiguration;
                ElsterDataServer.GetData(ElsterDbDeclarations.DataProviderActionType.GetConfiguration, "", out xmlStamp, "", out guidConfiguration);
                var config = new XmlDocument();
                config.LoadXml(guidConfiguration);
                var nodeElsterDaten = config.SelectSingleNode(ElsdatElsterDaten);
                if (nodeElsterDaten != null)
                {
                    var nodeZentrale = nodeElsterDaten.SelectSingleNode(ElsdatZentrale);
                    if (nodeZentrale != null)
                    {
                        var nodeKonfiguration = nodeZentrale.SelectSingleNode(ElsdatKonfiguration);
                        if (nodeKonfiguration != null)
                        {
                            var nodeScaleOption = nodeKonfiguration.SelectSingleNode(ElsdatScaleOption);
                            if (nodeScaleOption != null)
                            {
                                if (nodeScaleOption.InnerText.Contains(ElsdatScaleOptionSingle))
                                    setting = true;
                            }
                        }
                        var nodeSendcase = nodeZentrale.SelectSingleNode(ElsdatSendcase);
                        if (nodeSendcase != null)
                        {
                            var nodeGuid = nodeSendcase.SelectSingleNode("GUID");
                            if (nodeGuid != null)
                            {                        
                                // The stamp variable is reused to hold the GUID text of the sent
                                // case.
                                xmlStamp = nodeGuid.InnerText;
                                if (xmlStamp != "")
                                    filled = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "AdaptorTools::IsSingleTaxCaseSended");
                return false;
            }
            if (setting)
                return !filled;
            return false;
        }
    }
}
