/*
 * Takes tax-data XML from a calling application and runs it through the ELSTER adaptor to the data
 * server. ExecSetData loads the metadata and every data stream, runs the prerequisite checks,
 * prepares each document for storage and then hands the batch to ExecSetDataMultiCase.
 * ExecSetDataSingleCase is a separate entry point for one document. Both case methods load the
 * configuration, pick a result (from the wizard, or from the application flags for LStA/LStB),
 * then store, transmit or preview. The instance fields shared between them (_config,
 * _docDataSerializable, _docDataSerializableList, _taxTypeText, the outbox and preview flags) make
 * the order of calls matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using Lannetra.Common.UI.TaskDialog;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUtilities;
using Lannetra.Components.ElsterAppAdaptor.Properties;
using Lannetra.Components.ElsterBsObjectLibrary;
using Lannetra.Components.ElsterDataServerUtilities;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterUiLibrary;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Valvavel.Components.ElsterControl20;
using Tallatix.WizardFramework;

namespace Lannetra.Components.ElsterAppAdaptor
{
    public partial class AdaptorTools : IElsterContext
    {
        #region Schnittstellenfunktionen

        /// <summary>
        /// ExecSetData of old ExecSetData to enable a new .Net interface.
        /// </summary>
        /// <param name="inMetaDataXml">XML-Dokument mit den Metadaten der Steuerdaten</param>
        /// <param name="inListDataXml">XML-Dokumente mit den anwendungsspezifischen Steuerdaten</param>
        /// <param name="parentWnd">Handle des aufrufenden Fensters</param>
        /// <param name="guidOut">Liste der Vorgangs-IDs im XML-Format</param>
        /// <param name="errCode">Fehlercode</param>
        /// <param name="errText">Fehlertext</param>
        /// <param name="protocols">Protokolle 1:1 zu den Datasets.</param>
        public void ExecSetData(
            Stream inMetaDataXml,
            IList<Stream> inListDataXml,
            IntPtr parentWnd,
            out string guidOut,
            out ElsterDbDeclarations.ErrorCode errCode,
            out string errText,
            IList<string> protocols = null)
        {
            // The redistributable check comes first, so a missing runtime returns before any
            // stream is read or any out value other than these three is set.
            if (!EnsureVcRedist22IsInstalled(parentWnd))
            {
                guidOut = string.Empty;
                errCode = ElsterDbDeclarations.ErrorCode.VcRedistNotInstalled;
                errText = "Visual C++ Redistributable 22 is not installed";
                return;
            }

            guidOut = "";
            try
            {
                XmlDocument docMetaData = new XmlDocument();
                // Rewinds each stream before loading, because the caller may already have read it;
                // the streams must therefore be seekable.
                inMetaDataXml.Seek(0, SeekOrigin.Begin);
                docMetaData.Load(inMetaDataXml);

                ShowDataXmlIfLogKeyIsSet(docMetaData.OuterXml, @"Metadaten");

                // Reads the application flags (outbox, preview and similar) from the metadata;
                // later branches in both case methods depend on them, so this must run before
                // anything else reads those fields.
                SetApplicationFlags(docMetaData, out errCode, out errText);
                if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                {
                    return;
                }

                if (!DataServerTools.CertificateTypeIsValid(ConfigDataProvider.Create(ElsterDataServer)))
                {
                    // The parameter name doubles as a marker: the single-string
                    // ArgumentOutOfRangeException constructor sets ParamName, which the catch
                    // block below checks to tell a missing configuration apart from other range
                    // errors.
                    throw new ArgumentOutOfRangeException("MissingConfigurationType");
                }

                // The certificate-engel check only runs when ContextHelpActivationState is true; a
                // blocked certificate ends the call with an empty GUID string.
                if (ContextHelpActivationState && IsBlockedByCertificateEngel(parentWnd, ElsterDataServer))
                {
                    guidOut = string.Empty;
                    errCode = ElsterDbDeclarations.ErrorCode.CertificateEngel;
                    errText = "Das ausgewählte Zertifikat ist für die Übertragung nicht zugelassen.";
                    return;
                }

                if (!ElsterTaskDialogs.UserDidReadEricDataProtectionNote(Control.FromHandle(parentWnd)))
                {
                    guidOut = string.Empty;
                    errCode = ElsterDbDeclarations.ErrorCode.EricDataProtectionNoteWasNotRead;
                    errText = "Der Anwender hat die ERiC-Datenschutzerklärung nicht bestätigt.";
                    return;
                }

                IList<XmlDocument> docDataSerializableList = new List<XmlDocument>();

                // Counts documents only so each logged data dump gets a running number, starting
                // at 0.
                int tmpCountOfLoops = 0;
                foreach (Stream t in inListDataXml)
                {
                    XmlDocument docData = new XmlDocument();
                    t.Seek(0, SeekOrigin.Begin);
                    docData.Load(t);

                    ShowDataXmlIfLogKeyIsSet(docData.OuterXml, $@"Sendedaten mit lfd.Nr. {tmpCountOfLoops}");

                    // Any document that fails preparation stops the whole batch; documents already
                    // prepared are dropped and nothing is stored.
                    docDataSerializableList.Add(ProcessDataXmlForSerialization(docMetaData, docData, out errCode, out errText));
                    if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                    {
                        return;
                    }

                    tmpCountOfLoops++;
                }

                // TaxTypeFlag is only valid after this call, so the Ust note and the later case
                // methods must come after it.
                SetTaxTypeFlags();

                if (TaxTypeFlag == ElsterDbDeclarations.TaxType.Ust)
                {
                    // The result of the note dialog is not checked; the run continues whatever the
                    // user answers.
                    ElsterTaskDialogs.UserDidReadTemporaryCertificateStoringNote(Control.FromHandle(parentWnd));
                }

                // Without rights the user only sees a message; guidOut stays empty and errCode
                // keeps the Success left by the earlier steps.
                if (!HasRight)
                {
                    MessageBox.Show(GetMissingRightsText(), ElsterRightsCheckCaption,
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                else
                {
                    ExecSetDataMultiCase(docMetaData, docDataSerializableList, parentWnd, out guidOut,
                        out errCode, out errText, protocols);
                }
            }
            catch (ElsterTimeRangeException ex)
            {
                // A time-range exception ends the call silently: the caller gets Success and an
                // empty guidOut.
                Log.Debug(ex, "AdaptorTools::ExecSetData");
                errCode = ElsterDbDeclarations.ErrorCode.Success;
                errText = string.Empty; // abort execution quietly without showing any error message
            }
            catch (ArgumentOutOfRangeException ex)
            {
                if (ex.ParamName == "MissingConfigurationType")
                {
                    ElsterTaskDialogs.ShowMissingConfigurationTaskDialogAndStartConfig(AppId, DataPath);
                    errCode = ElsterDbDeclarations.ErrorCode.Success;
                    errText = string.Empty; // abort execution quietly without showing any error message
                }
                else
                {
                    // Unlike the general catch below, this appends the whole exception text (type
                    // and stack trace), not just the message.
                    errCode = ElsterDbDeclarations.ErrorCode.InvalidData;
                    errText = "Die Steuerdaten sind unvollständig oder fehlerhaft.\n";
                    errText += ex;
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "AdaptorTools::ExecSetData");
                errCode = ElsterDbDeclarations.ErrorCode.InvalidData;
                errText = "Die Steuerdaten sind unvollständig oder fehlerhaft.\n";
                errText += ex.Message;
            }
        }

        /// <summary>
        /// Builds the rights message from TaxText and CompanyName. The outbox flag takes
        /// precedence; otherwise the preview flag chooses "cannot be displayed" and its absence
        /// chooses "cannot be sent".
        /// </summary>
        private string GetMissingRightsText()
        {
            string missingRightsText;
            if (_outboxSetByApplication)
            {
                missingRightsText = "Die " + TaxText + " der Firma \"" + CompanyName
                    + "\" kann nicht in den Ausgangskorb gelegt werden, weil Sie nicht über die nötige Berechtigung verfügen.";
            }
            else
            {
                missingRightsText = "Die " + TaxText + " der Firma \"" + CompanyName
                    + (_previewSetByApplication
                        ? "\" kann nicht angezeigt werden, weil Sie nicht über die nötige Berechtigung verfügen."
                        : "\" kann nicht versendet werden, weil Sie nicht über die nötige Berechtigung verfügen.");
            }

            return missingRightsText;
        }

        /// <summary>
        /// Handles one data document. It prepares the document into _docDataSerializable, checks
        /// program rights and configuration, then either confirms an ELSTAM list or stores the case
        /// and, depending on the chosen result, transmits it or opens a preview. Out values start
        /// as empty guid and are left as set by the last step that ran.
        /// </summary>
        public void ExecSetDataSingleCase(XmlDocument metaDataXml, XmlDocument dataXml, IntPtr parentWnd,
            out string guidOut, out ElsterDbDeclarations.ErrorCode errCode, out string errText, string protocol)
        {
            guidOut = "";
            Log.Info(CultureInfo.CurrentCulture, "ExecSetDataSingleCase Input metaDataXML {0}", metaDataXml);
            Log.Info(CultureInfo.CurrentCulture, "ExecSetDataSingleCase Input dataXml {0}", dataXml);
            try
            {
                // Process DataXml for serialization
                _docDataSerializable = ProcessDataXmlForSerialization(metaDataXml, dataXml, out errCode, out errText);
                if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                {
                    return;
                }
            }
            catch (ElsterTimeRangeException ex)
            {
                Log.Debug(ex, "AdaptorTools::ExecSetDataSingleCase");
                errCode = ElsterDbDeclarations.ErrorCode.Success;
                errText = string.Empty; // abort execution quietly without showing any error message
                return;
            }

            // Rechteprüfung
            if (!GetProgramRights(SafelySelectSingleNodeText(metaDataXml, "//PgmName"),
                SafelySelectSingleNodeText(metaDataXml, "//FirmaId"), MandantName, TaxTypeFlag))
            {
                MessageBox.Show(GetMissingRightsText(), ElsterRightsCheckCaption,
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Loads the configuration on demand. If it is still null afterwards the method returns
            // with the Success code from preparation; a loaded but empty configuration is fetched
            // once more.
            if (_config == null)
            {
                GetConfiguration();
            }
            if (_config == null)
            {
                return;
            }
            if (String.IsNullOrEmpty(_config.InnerText))
            {
                GetConfiguration();
            }

            // Sets TaxTypeFlag here, because the KapESt test just below reads it.
            SetTaxTypeFlags();

            // Provider fields come from the tax-case XML when it carries them; otherwise from the
            // general fields. KapESt always reloads the general fields, even when the XML supplied
            // them.
            if (!GetDataProviderFromTaxCaseXml(_docDataSerializable))
            {
                GetGeneralDataProviderFields();
            }
            if (TaxTypeFlag == ElsterDbDeclarations.TaxType.KapESt)
            {
                GetGeneralDataProviderFields();
            }

            if (IsTestTaxNumberUsedWithoutTestmarker(Control.FromHandle(parentWnd), metaDataXml))
            {
                errCode = ElsterDbDeclarations.ErrorCode.UsingTestmerkerWithNoTestmarker;
                errText = "Transmitting a tax case containing a test tax number without an activated testmerker is not permitted";
                return;
            }

            // ELSTAM confirmation path: it needs a TaxCaseGuid in the metadata and the realdata
            // node in the prepared document, and it never goes on to the wizard or the storing
            // branches below.
            if (IsElstamEmpfangsbestaetigung)
            {
                string taxCaseGuid = string.Empty;
                var taxCaseGuidXmlNode = metaDataXml.SelectSingleNode("//TaxCaseGuid");
                if (taxCaseGuidXmlNode != null)
                {
                    taxCaseGuid = taxCaseGuidXmlNode.InnerText;
                }
                if (taxCaseGuid == string.Empty)
                {
                    MessageBox.Show(Resources.AdaptorTools_ExecSetDataSingleCase_Beim_Bestaetigen_der_Aenderungsliste_ist_ein_Fehler_aufgetreten);
                    return;
                }

                var xmlNode = _docDataSerializable.SelectSingleNode("//" + ElsdatRealdata);
                if (xmlNode != null)
                {
                    // Writes the inner XML of the realdata node into the ElstamListenabhBest field
                    // of the existing case. Only on success is the case marked Successful with its
                    // existing DateDelivered, listed to send and transmitted.
                    ElsterDataServer.SetSingleTaxDataField(taxCaseGuid, "ElstamListenabhBest", xmlNode.InnerXml, ref errCode,
                        ref errText);
                    if (errCode == ElsterDbDeclarations.ErrorCode.Success)
                    {
                        ElsterDataServer.GetField(taxCaseGuid, "DateDelivered", out var deliveredDate);
                        ElsterDataServer.SetStatus(taxCaseGuid, ElsterDbDeclarations.StatusIDs.Successful, deliveredDate, ref errCode,
                            ref errText);
                        ElsterDataServer.SetListOfSendCases(taxCaseGuid);

                        Transmit(parentWnd, false);
                    }
                }

                // One error message covers both a failed server call and a missing realdata node;
                // errCode is returned as the server left it.
                if (errCode != ElsterDbDeclarations.ErrorCode.Success || xmlNode == null)
                {
                    MessageBox.Show(Resources.AdaptorTools_ExecSetDataSingleCase_Beim_Bestaetigen_der_Aenderungsliste_ist_ein_Fehler_aufgetreten);
                }

                return;
            }

            DialogResult resultRun;
            // LStA and LStB skip the wizard. The result starts as OK (store and transmit), becomes
            // Yes (store to outbox only) when the outbox flag is set, and becomes No (preview)
            // when the preview flag is set, so preview wins when both flags are set.
            switch (_taxTypeText)
            {
                case "LStA":
                case "LStB":
                    CheckTestmerkerRegKeySet();
                    CheckTestmerkerSetByApplication();
                    if (IsTestmerkerSet() || IsTestmerkerSetByApplication())
                    {
                        SetTestmerkerStateToDataXml();
                    }
                    resultRun = DialogResult.OK;
                    if (_outboxSetByApplication)
                    {
                        resultRun = DialogResult.Yes;
                        // The codes from these scale-option calls are not checked in this branch;
                        // later steps overwrite them.
                        ChangeScaleOption(ElsdatScaleOptionConfig, false, out errCode, out errText);
                        ChangeScaleOption(ElsdatScaleOptionSingle, out errCode, out errText);
                    }
                    if (_previewSetByApplication)
                    {
                        resultRun = DialogResult.No;
                    }
                    break;
                default:
                    resultRun = RunWizard(parentWnd);
                    break;
            }

            switch (resultRun)
            {
                // Yes stores the case in the database without transmitting it.
                case DialogResult.Yes:

                    SaveGeneralDataProviderFields(out errCode, out errText);
                    var xmlConfigDataProvider = SaveDataProviderToTaxCaseXml(_docDataSerializable, out errCode, out errText);
                    ShowDataXmlIfLogKeyIsSet(xmlConfigDataProvider.InnerXml, ElsdatSteuerdaten);

                    // Stores the case; the server writes the new case GUID XML into guidOut.
                    ElsterDataServer.SetData(ElsterDbDeclarations.DataProviderActionType.GetTaxCase, "", ref guidOut, "",
                        xmlConfigDataProvider.InnerXml, ref errCode, ref errText);

                    if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                    {
                        // A critical send error is shown to the user and then reported as Success
                        // with an empty error text, so the calling application shows nothing
                        // further.
                        if (errCode == ElsterDbDeclarations.ErrorCode.TaxCaseHasCriticalSendError)
                        {
                            ElsterTaskDialogs.ShowTaxCaseSendCheckTaskDialogOk(parentWnd, errText, "ELSTER",
                                ElsterDataServer.GetErrorTitle(), ElsterDataServer.GetErrorDetails());
                            errCode = ElsterDbDeclarations.ErrorCode.Success;
                            errText = string.Empty;
                            return;
                        }

                        // For a non-critical error the user decides; any answer other than Yes
                        // removes the case just stored, and the removal's own error code is
                        // ignored.
                        if (errCode == ElsterDbDeclarations.ErrorCode.TaxCaseHasNonCriticalSendError)
                        {
                            var result = ElsterTaskDialogs.ShowTaxCaseSendCheckTaskDialogYesNo(parentWnd,
                                errText, "ELSTER",
                                ElsterDataServer.GetErrorTitle(), ElsterDataServer.GetErrorDetails());
                            errCode = ElsterDbDeclarations.ErrorCode.Success;
                            errText = string.Empty;

                            if (result != DialogResult.Yes)
                            {
                                var tmpErrCode = ElsterDbDeclarations.ErrorCode.Success;
                                var tmpErrText = string.Empty;
                                ElsterDataServer.RemoveSingleTaxDataCase(
                                    Casts.GetCommaSeparatedSendCaseString(guidOut),
                                    ref tmpErrCode, ref tmpErrText);
                                return;
                            }
                        }
                        else
                        {
                            // Any other server error is returned to the caller unchanged.
                            return;
                        }
                    }

                    // Provider data can only be attached once guidOut holds the stored case's
                    // GUID.
                    SaveDataProviderToTaxCase(guidOut, out errCode, out errText);

                    if (SendCaseBlockedByEngel(parentWnd, guidOut))
                    {
                        return;
                    }

                    if (!string.IsNullOrEmpty(protocol))
                    {
                        SaveProtocolToTaxCase(guidOut, protocol, out errCode, out errText);
                    }

                    try
                    {
                        // Signals the named event ElsterZentrale when it exists; OpenExisting
                        // throws when no such event exists, which is only logged at debug level.
                        var evtWaitHandleElsterZentrale = EventWaitHandle.OpenExisting("ElsterZentrale");
                        evtWaitHandleElsterZentrale.Set();
                    }
                    catch (Exception ex)
                    {
                        Log.Debug(ex, "AdaptorTools::ExecSetDataSingleCase");
                    }

                    // Errors from saving provider data or the protocol are reported only after the
                    // event has been signalled.
                    if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                    {
                        return;
                    }
                    
                    // For LStA/LStB the outbox dialog appears only when the application set the
                    // outbox flag; for other types only when it did not. Example: LStB with outbox
                    // set shows it, and a wizard Yes for another type with no outbox flag also
                    // shows it.
                    if ((!_outboxSetByApplication && (!(_taxTypeText == "LStB") && !(_taxTypeText == "LStA"))) || (_outboxSetByApplication && ((_taxTypeText == "LStA") || (_taxTypeText == "LStB"))))
                    {
                        ElsterTaskDialogs.ShowTaxCasePutToOutboxTaskDialog(parentWnd, TextSuccess, Resources.AdaptorTools_ELSTER, "");
                    }
                    break;

                // OK switches the scale options first, then stores the case, lists it and
                // transmits it.
                case DialogResult.OK:

                    ChangeScaleOption(ElsdatScaleOptionConfig, false, out errCode, out errText);
                    if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                    {
                        return;
                    }

                    ChangeScaleOption(ElsdatScaleOptionSingle, out errCode, out errText);
                    if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                    {
                        return;
                    }

                    SaveGeneralDataProviderFields(out errCode, out errText);
                    var xmlConfigDataProvider2 = SaveDataProviderToTaxCaseXml(_docDataSerializable, out errCode,
                        out errText);
                    ShowDataXmlIfLogKeyIsSet(xmlConfigDataProvider2.InnerXml, ElsdatSteuerdaten);

                    ElsterDataServer.SetData(ElsterDbDeclarations.DataProviderActionType.GetTaxCase, "", ref guidOut, "",
                        xmlConfigDataProvider2.InnerXml, ref errCode, ref errText);

                    if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                    {
                        if (errCode == ElsterDbDeclarations.ErrorCode.TaxCaseHasCriticalSendError)
                        {
                            ElsterTaskDialogs.ShowTaxCaseSendCheckTaskDialogOk(parentWnd, errText, "ELSTER",
                                ElsterDataServer.GetErrorTitle(), ElsterDataServer.GetErrorDetails());
                            errCode = ElsterDbDeclarations.ErrorCode.Success;
                            errText = string.Empty;
                            return;
                        }

                        if (errCode == ElsterDbDeclarations.ErrorCode.TaxCaseHasNonCriticalSendError)
                        {
                            var result = ElsterTaskDialogs.ShowTaxCaseSendCheckTaskDialogYesNo(parentWnd,
                                errText, "ELSTER",
                                ElsterDataServer.GetErrorTitle(), ElsterDataServer.GetErrorDetails());
                            errCode = ElsterDbDeclarations.ErrorCode.Success;
                            errText = string.Empty;

                            if (result != DialogResult.Yes)
                            {
                                var tmpErrCode = ElsterDbDeclarations.ErrorCode.Success;
                                var tmpErrText = string.Empty;
                                ElsterDataServer.RemoveSingleTaxDataCase(
                                    Casts.GetCommaSeparatedSendCaseString(guidOut),
                                    ref tmpErrCode, ref tmpErrText);
                                return;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }

                    SaveDataProviderToTaxCase(guidOut, out errCode, out errText);

                    if (SendCaseBlockedByEngel(parentWnd, guidOut))
                    {
                        return;
                    }
                    
                    if (!String.IsNullOrEmpty(protocol))
                    {
                        // When a protocol is given, an error from saving provider data stops here;
                        // send-check errors are shown in a plain message box and turned into
                        // Success.
                        if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                        {
                            if (errCode == ElsterDbDeclarations.ErrorCode.TaxCaseHasNonCriticalSendError ||
                                errCode == ElsterDbDeclarations.ErrorCode.TaxCaseHasCriticalSendError)
                            {
                                MessageBox.Show(errText);
                                errCode = ElsterDbDeclarations.ErrorCode.Success;
                                errText = string.Empty;
                            }

                            return;
                        }

                        SaveProtocolToTaxCase(guidOut, protocol, out errCode, out errText);
                    }
                    if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                    {
                        return;
                    }

                    // The stored case is listed to send, as the multi-case path does; the
                    // controller sends the listed cases.
                    ElsterDataServer.SetListOfSendCases(guidOut);
                    // The transmit result decides below whether a second transmit may run.
                    var eRoutCode = Transmit(parentWnd, false);
                    // Ends here once the single case has been sent.
                    if (IsSingleTaxCaseSended())
                    {
                        return;
                    }

                    // An incomplete configuration ends with a message chosen by caller: AppId "lg"
                    // (compared in lower case, which also rewrites AppId) gets the LgStd text, any
                    // other AppId with a DataPath gets the default text, and anything else gets
                    // the Pro text.
                    if (IsXmlScaleOptionSet(ElsdatScaleOptionConfig))
                    {
                        if (!string.IsNullOrEmpty(AppId) && !string.IsNullOrEmpty(DataPath))
                        {
                            AppId = AppId.ToLower();
                            if (AppId == "lg")
                            {
                                MessageBox.Show(TextIncompleteLgStd);
                                return;
                            }
                            MessageBox.Show(TextIncompleteDefault);
                            return;
                        }
                        MessageBox.Show(TextIncompletePro);
                        return;
                    }

                    // Transmits a second time only when the logging key is not set and the first
                    // transmit returned zero or more.
                    if (!Options.IsLoggingRegKeySet && eRoutCode >= 0)
                    {
                        Transmit(parentWnd, false);
                    }
                    break;

                // No only opens the preview; nothing is stored.
                case DialogResult.No:
                    GetPreviewCalledByApplication(parentWnd, out errCode, out errText);
                    break;
            }
        }
        #endregion

        #region Internal helper functions

        /// <summary>
        /// Handles a batch of prepared documents, usually from ExecSetData. guidOut starts as an
        /// empty GUID list sized to the batch, so early returns still hand the caller a list of the
        /// expected shape. The first document supplies the provider fields for the whole batch.
        /// </summary>
        public void ExecSetDataMultiCase(XmlDocument metaDataXml, IList<XmlDocument> serializableXml, IntPtr parentWnd,
            out string guidOut, out ElsterDbDeclarations.ErrorCode errCode, out string errText, IList<string> protocols = null)
        {
            guidOut = EmptyGuidListXmlDocument(serializableXml.Count);
            errCode = ElsterDbDeclarations.ErrorCode.Success;
            errText = string.Empty;

            Log.Info(CultureInfo.CurrentCulture, "ExecSetDataMultiCase Input metaDataXML {0}", metaDataXml);

            // Marks the run as multi-case only for a non-empty batch; the list itself is stored in
            // the field in any case.
            if (serializableXml.Count > 0)
                _multipleTaxCase = true;
            _docDataSerializableList = serializableXml;

            if (_config == null)
            {
                GetConfiguration();
            }
            if (_config == null)
            {
                return;
            }
            if (String.IsNullOrEmpty(_config.InnerText))
            {
                GetConfiguration();
            }

            // The list must not be empty here, because First throws on an empty list.
            if (!GetDataProviderFromTaxCaseXml(_docDataSerializableList.First()))
            {
                GetGeneralDataProviderFields();
            }
            // Besides KapESt, ELSTAM batches also always reload the general provider fields.
            if (TaxTypeFlag == ElsterDbDeclarations.TaxType.KapESt || TaxTypeFlag == ElsterDbDeclarations.TaxType.Elstam)
            {
                GetGeneralDataProviderFields();
            }

            if (IsTestTaxNumberUsedWithoutTestmarker(Control.FromHandle(parentWnd), metaDataXml))
            {
                errCode = ElsterDbDeclarations.ErrorCode.UsingTestmerkerWithNoTestmarker;
                errText = "Transmitting a tax case containing a test tax number without an activated testmerker is not permitted";
                return;
            }

            DialogResult resultRun;
            // Chooses the result the same way as the single-case method: LStA/LStB default to OK,
            // become Yes with the outbox flag, and become No with the preview flag.
            switch (_taxTypeText)
            {
                case "LStA":
                case "LStB":
                    CheckTestmerkerRegKeySet();
                    CheckTestmerkerSetByApplication();
                    if (IsTestmerkerSet() || IsTestmerkerSetByApplication())
                    {
                        SetTestmerkerStateToDataXml();
                    }
                    resultRun = DialogResult.OK;
                    if (_outboxSetByApplication)
                    {
                        resultRun = DialogResult.Yes;
                        ChangeScaleOption(ElsdatScaleOptionConfig, false, out errCode, out errText);
                        ChangeScaleOption(ElsdatScaleOptionSingle, out errCode, out errText);
                    }
                    if (_previewSetByApplication)
                    {
                        resultRun = DialogResult.No;
                    }
                    break;
                default:
                    resultRun = RunWizard(parentWnd);
                    break;
            }

            switch (resultRun)
            {
                case DialogResult.Yes:

                    AddTaxCaseListToElsterDatabase(serializableXml, parentWnd, out guidOut, out errCode, out errText, protocols);
                    // The codes checked here are those left by the last pass of the storing loop.
                    if (errCode == ElsterDbDeclarations.ErrorCode.TaxCaseHasNonCriticalSendError
                        || errCode == ElsterDbDeclarations.ErrorCode.TaxCaseHasCriticalSendError)
                    {
                        return;
                    }

                    if (SendCaseBlockedByEngel(parentWnd, guidOut))
                    {
                        return;
                    }

                    ElsterDataServer.SetListOfSendCases(guidOut);
                    // Same outbox-dialog rule as in the single case, with an added return for an
                    // empty batch. Example: three stored LStA cases with the outbox flag show the
                    // plural success text.
                    if (!((!_outboxSetByApplication && (!(_taxTypeText == "LStB") && !(_taxTypeText == "LStA"))) || (_outboxSetByApplication && ((_taxTypeText == "LStA") || (_taxTypeText == "LStB")))) || serializableXml.Count <= 0)
                    {
                        return;
                    }

                    ElsterTaskDialogs.ShowTaxCasePutToOutboxTaskDialog(parentWnd, serializableXml.Count == 1 ? TextSuccess : TextSuccesses, Resources.AdaptorTools_ELSTER, "");
                    break;

                case DialogResult.OK:

                    AddTaxCaseListToElsterDatabase(serializableXml, parentWnd, out guidOut, out errCode, out errText, protocols);

                    if (errCode == ElsterDbDeclarations.ErrorCode.TaxCaseHasNonCriticalSendError
                        || errCode == ElsterDbDeclarations.ErrorCode.TaxCaseHasCriticalSendError)
                    {
                        return;
                    }

                    if (SendCaseBlockedByEngel(parentWnd, guidOut))
                    {
                        return;
                    }

                    // Unlike the single case, the scale options are switched only after all cases
                    // have been stored.
                    ChangeScaleOption(ElsdatScaleOptionConfig, false, out errCode, out errText);
                    if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                    {
                        return;
                    }

                    ChangeScaleOption(ElsdatScaleOptionSingle, out errCode, out errText);
                    if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                    {
                        return;
                    }

                    ElsterDataServer.SetListOfSendCases(guidOut);
                    RunElsterExeWithDifferentConditions(parentWnd);
                    break;

                case DialogResult.No:
                    GetPreviewCalledByApplication(parentWnd, out errCode, out errText);
                    break;
            }
        }

        /// <summary>
        /// Stores each prepared document as its own tax case and collects the returned GUIDs into
        /// guidOut through AddGuidToGuidlist. Send-check errors are handled per document, so one
        /// failed document does not stop the others.
        /// </summary>
        private void AddTaxCaseListToElsterDatabase(IList<XmlDocument> serializableXml, IntPtr parentWnd,
            out string guidOut, out ElsterDbDeclarations.ErrorCode errCode, out string errText,
            IList<string> protocols)
        {
            // This sized empty list is what the caller receives if saving the general fields
            // fails; otherwise guidOut is rebuilt from empty below.
            guidOut = EmptyGuidListXmlDocument(serializableXml.Count);


            SaveGeneralDataProviderFields(out errCode, out errText);
            if (errCode != ElsterDbDeclarations.ErrorCode.Success)
            {
                return;
            }

            guidOut = string.Empty;

            for (var counter = 0; counter < serializableXml.Count; counter++) // cannot use foreach because counter is used to match protocols
            {
                var tmpGuidOut = EmptyGuidXmlDocument();
                var tmpInDoc = serializableXml[counter];
                // Protocols are matched by index; a null or shorter list leaves the remaining
                // documents without a protocol. Example: 3 documents and 2 protocols, so the third
                // gets none.
                var tmpProtocol = protocols == null || counter >= protocols.Count ? string.Empty : protocols[counter];

                var docConfigDataProvider = SaveDataProviderToTaxCaseXml(tmpInDoc, out errCode, out errText);
                // On failure the document's empty GUID document still passes through
                // AddGuidToGuidlist before the loop moves on.
                if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                {
                    AddGuidToGuidlist(tmpGuidOut, ref guidOut);
                    continue;
                }

                ShowDataXmlIfLogKeyIsSet(docConfigDataProvider.InnerXml, ElsdatSteuerdaten);

                try
                {
                    ElsterDataServer.SetData(ElsterDbDeclarations.DataProviderActionType.GetTaxCase, "", ref tmpGuidOut, "",
                        docConfigDataProvider.InnerXml, ref errCode, ref errText);
                }
                catch (Exception ex)
                {
                    // A throwing server call is only logged, and this document's GUID is reset to
                    // the empty GUID document.
                    Log.Warn(ex, "AdaptorTools::AddTaxCaseListToElsterDatabase");
                    tmpGuidOut = EmptyGuidXmlDocument();
                }
                
                // Starts as No, so only an explicit Yes on a non-critical error lets that case
                // keep its provider data and protocol.
                var result = DialogResult.No;
                if (errCode != ElsterDbDeclarations.ErrorCode.Success)
                {
                    if (errCode == ElsterDbDeclarations.ErrorCode.TaxCaseHasCriticalSendError)
                    {
                        ElsterTaskDialogs.ShowTaxCaseSendCheckTaskDialogOk(parentWnd, errText, Resources.AdaptorTools_ELSTER,
                            ElsterDataServer.GetErrorTitle(), ElsterDataServer.GetErrorDetails());
                    }

                    if (errCode == ElsterDbDeclarations.ErrorCode.TaxCaseHasNonCriticalSendError)
                    {
                        result = ElsterTaskDialogs.ShowTaxCaseSendCheckTaskDialogYesNo(parentWnd, errText,
                            Resources.AdaptorTools_ELSTER, ElsterDataServer.GetErrorTitle(),
                            ElsterDataServer.GetErrorDetails());

                        if (result == DialogResult.No)
                        {
                            tmpGuidOut = EmptyGuidXmlDocument();
                        }
                    }
                }

                if (tmpGuidOut != EmptyGuidXmlDocument())
                {
                    // Since && binds before ||, this saves when there was no send-check error, or
                    // when the user answered Yes. A critical error leaves result at No, so that
                    // case gets neither provider data nor protocol.
                    if (errCode != ElsterDbDeclarations.ErrorCode.TaxCaseHasNonCriticalSendError
                        && errCode != ElsterDbDeclarations.ErrorCode.TaxCaseHasCriticalSendError
                        || result == DialogResult.Yes)
                    {
                        SaveDataProviderToTaxCase(tmpGuidOut, out errCode, out errText);

                        if (!string.IsNullOrEmpty(tmpProtocol))
                        {
                            SaveProtocolToTaxCase(tmpGuidOut, tmpProtocol, out errCode, out errText);
                        }
                    }
                }

                AddGuidToGuidlist(tmpGuidOut, ref guidOut);
            }
        }

        /// <summary>
        /// Tail of the multi-case OK path. It transmits once, stops if a single case was sent,
        /// reports an incomplete configuration, and otherwise may transmit a second time.
        /// </summary>
        private void RunElsterExeWithDifferentConditions(IntPtr parentWnd)
        {
            var eRoutCode = Transmit(parentWnd, false);
            if (IsSingleTaxCaseSended())
            {
                return;
            }

            if (IsXmlScaleOptionSet(ElsdatScaleOptionConfig))
            {
                if (!string.IsNullOrEmpty(AppId) && !string.IsNullOrEmpty(DataPath))
                {
                    AppId = AppId.ToLower();
                    if (AppId == "lg")
                    {
                        MessageBox.Show(TextIncompleteLgStd);
                        return;
                    }
                    MessageBox.Show(TextIncompleteDefault);
                    return;
                }
                MessageBox.Show(TextIncompletePro);
                return;
            }

            // No second transmit when the logging key is set or the first transmit returned a
            // negative code.
            if (Options.IsLoggingRegKeySet || eRoutCode < 0)
            {
                return;
            }

            // For LohnSt, a set _sendCasesblockedByEngel also suppresses the second transmit.
            if (TaxTypeFlag == ElsterDbDeclarations.TaxType.LohnSt && _sendCasesblockedByEngel)
            {
                return;
            }

            Transmit(parentWnd, false);
        }

        /// <summary>
        /// Switches both scale options, stopping at the first failure, then opens the print preview
        /// if the user has the right. Otherwise it shows a fixed-caption message; errCode stays
        /// Success in that case.
        /// </summary>
        private void GetPreviewCalledByApplication(IntPtr parentWindow, out ElsterDbDeclarations.ErrorCode errCode,
            out string errText)
        {
            ChangeScaleOption(ElsdatScaleOptionConfig, false, out errCode, out errText);
            if (errCode != ElsterDbDeclarations.ErrorCode.Success)
            {
                return;
            }

            ChangeScaleOption(ElsdatScaleOptionSingle, out errCode, out errText);
            if (errCode != ElsterDbDeclarations.ErrorCode.Success)
            {
                return;
            }

            if (HasRight)
            {
                PrintPreview(parentWindow);
            }
            else
            {
                MessageBox.Show(
                    "Die " + TaxText + " der Firma \"" + CompanyName + "\" kann nicht angezeigt werden, weil Sie nicht über die nötige Berechtigung verfügen.",
                    "Tallatix ELSTER Anwendungsadapter",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        #endregion

        /// <summary>
        /// Merges one GUID XML document into the accumulated GUID list XML in guidOut. The list
        /// node is found via ElsnodeGuidList, and a GUID child holding the single document's //GUID
        /// text is appended to it.
        /// </summary>
        protected void AddGuidToGuidlist(string singleGuid, ref string guidOut)
        {
            //Konstruktion der Guid-Liste
            if (singleGuid == "")
            {
                // der Vorgang existiert nicht.
                guidOut = "";
                return;
            }

            if (guidOut == "")
            {
                // die erste Guid bzw. der erste Vorgang.
                guidOut = singleGuid;
                return;
            }

            // die Ausgangsliste ist nicht mehr leer, die Guidliste muss erweitert werden.
            Log.Info(CultureInfo.CurrentCulture,
                "AddGuidToGuidlist input singleGuid: {0}", singleGuid);

            // Example: guidOut holding a list with GUID A and a single document with GUID B gives
            // a list with A and B. A parse failure is only logged and leaves guidOut as it was.
            try
            {
                var docGuidList = new XmlDocument();
                docGuidList.LoadXml(guidOut);

                var docSingleGuid = new XmlDocument();
                docSingleGuid.LoadXml(singleGuid);

                var tmpNode = docGuidList.SelectSingleNode(ElsnodeGuidList);
                if (tmpNode != null)
                {
                    var tmpNewNode =
                        GetNewChildNode(ref docGuidList, "GUID", SafelySelectSingleNodeText(docSingleGuid, "//GUID"));
                    if (tmpNewNode.InnerText != "")
                    {
                        // nur wenn der GUID-Knoten Inhalt hatte wird der Knoten angehängt, leere Knoten werden NICHT angehängt
                        tmpNode.AppendChild(tmpNewNode);
                    }
                }
                // Written back even when the list node is missing, in which case the content is
                // unchanged.
                guidOut = docGuidList.InnerXml;
                Log.Info(CultureInfo.CurrentCulture,
                    "AddGuidToGuidlist output guidOut: {0}", guidOut);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "AdaptorTools::AddGuidToGuidlist");
            }
        }
    }
}
