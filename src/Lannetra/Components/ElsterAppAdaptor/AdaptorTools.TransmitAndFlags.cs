/*
 * Provides the adaptor's helpers for transmission gating, test-mode flags, caller identification
 * and tolerant XML lookup. SetApplicationFlags reads the caller's metadata XML, fills AppId and
 * DataPath, runs the database update and sets the per-program flags. SetTaxTypeFlags and
 * GetHerstellerId later read those flags together with TaxTypeFlag. Before ELStAM transmission,
 * each send case is checked against the Engel rules, and blocked cases are deleted from the data
 * server. The SafelySelect* family returns an empty string or null instead of throwing, retrying
 * paths with the elsterV11 prefix when a plain lookup finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUtilities;
using Lannetra.Components.Elster.DbUpdate.Assistant;
using Lannetra.Components.ElsterAccess;
using Lannetra.Components.ElsterAppAdaptor.Properties;
using Lannetra.Components.ElsterDataServerUtilities;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterUtilities;
using Valvavel.Components.ElsterControl20;

#nullable disable

namespace Lannetra.Components.ElsterAppAdaptor;

public partial class AdaptorTools : IElsterContext
{
    /// <summary>
    /// Walks ElsterDaten/Zentrale/Konfiguration/ScaleOption in the base configuration and tests
    /// with a substring match, so an option "A" also matches a stored "AB". A missing node,
    /// unparsable XML or any exception gives false.
    /// </summary>
    public bool IsXmlScaleOptionSet(string scaleOption)
    {
        try
        {
            ElsterDataServer.GetData(ElsterDbDeclarations.DataProviderActionType.ElsterBaseConfiguration, "", out _, "", out var data);
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(data);
            XmlNode xmlNode = xmlDocument.SelectSingleNode("ElsterDaten");
            if (xmlNode != null)
            {
                XmlNode xmlNode2 = xmlNode.SelectSingleNode("Zentrale");
                if (xmlNode2 != null)
                {
                    XmlNode xmlNode3 = xmlNode2.SelectSingleNode("Konfiguration");
                    if (xmlNode3 != null)
                    {
                        XmlNode xmlNode4 = xmlNode3.SelectSingleNode("ScaleOption");
                        if (xmlNode4 != null && xmlNode4.InnerText.Contains(scaleOption))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "AdaptorTools::IsXmlScaleOptionSet");
            return false;
        }
        return false;
    }

    public string GetTaxTypeText()
    {
        // The four ELStAM kinds share one collective-transfer label when _multipleTaxCase is set.
        // Any tax type not listed falls back to the generic label.
        return TaxTypeFlag switch
        {
            ElsterDbDeclarations.TaxType.Ustva => "Umsatzsteuervoranmeldung",
            ElsterDbDeclarations.TaxType.Lsta => "Lohnsteueranmeldung",
            ElsterDbDeclarations.TaxType.Lstb => "Lohnsteuerbescheinigung",
            ElsterDbDeclarations.TaxType.Ustdv => "Dauerfristverlängerung",
            ElsterDbDeclarations.TaxType.Este => "Einkommensteuererklärung",
            ElsterDbDeclarations.TaxType.Zm => "Zusammenfassende Meldung",
            ElsterDbDeclarations.TaxType.Ebilanz => "Elektronische Bilanz",
            ElsterDbDeclarations.TaxType.Eueronline => "Einnahmen-Überschussrechnung",
            ElsterDbDeclarations.TaxType.Elstam => (_multipleTaxCase ? "ELStAM Sammelübertragung" : "ELStAM Arbeitnehmer anmelden"),
            ElsterDbDeclarations.TaxType.ElstamCancel => (_multipleTaxCase ? "ELStAM Sammelübertragung" : "ELStAM Arbeitnehmer abmelden"),
            ElsterDbDeclarations.TaxType.ElstamSwitch => (_multipleTaxCase ? "ELStAM Sammelübertragung" : "ELStAM Datenübermittler wechseln"),
            ElsterDbDeclarations.TaxType.ElstamMessage => (_multipleTaxCase ? "ELStAM Sammelübertragung" : "ELStAM Änderungsliste abholen"),
            ElsterDbDeclarations.TaxType.Ust => "Umsatzsteuererklärung",
            _ => "Steuerdatenübertragung",
        };
    }

    /// <summary>
    /// The ERIC version reported by the runtime utilities and the major.minor file version are
    /// compared as strings. Whichever one sorts later is returned.
    /// </summary>
    public string GetEricVersionInfo()
    {
        string eRICVersion;
        using (ElsterAccessCreator elsterAccessCreator = new ElsterAccessCreator())
        {
            eRICVersion = elsterAccessCreator.CreateEricUtilities().GetEricVersion();
        }
        string eRICVersionInMajorMinorFormat = EricVersion.GetEricFileVersionInMajorMinorFormat();
        if (eRICVersion.CompareTo(eRICVersionInMajorMinorFormat) > 0)
        {
            return eRICVersion;
        }
        return eRICVersionInMajorMinorFormat;
    }

    public string GetModuleVersionInfo()
    {
        Version version = Version.Parse(ElsterVersion.GetElsterLongVersion());
        return string.Format(CultureInfo.InvariantCulture, "{0:00}.{1:00}", version.Major, version.Minor);
    }

    public void OnShowTestmerkerFlag(EventArgs e)
    {
        // Copies the delegate to a local first, so that an unsubscribe between the null check and
        // the call cannot null it out.
        ElsterAppAdaptorWizardProvider.MakeTestmerkerVisible showTestmerkerFlag = this.ShowTestmerkerFlag;
        if (showTestmerkerFlag != null)
        {
            showTestmerkerFlag(this, e);
        }
    }

    /// <summary>
    /// Setting the flag always raises ShowTestmerkerFlag, so subscribers can show the test marker
    /// right away. Nothing in this class clears _testmerker.
    /// </summary>
    public void SetTestmerker()
    {
        _testmerker = true;
        OnShowTestmerkerFlag(EventArgs.Empty);
    }

    public bool IsTestmerkerSet()
    {
        return _testmerker;
    }

    public bool IsTestmerkerSetByApplication()
    {
        return _testmerkerSetByApplication;
    }

    /// <summary>
    /// Returns true only when the application marked the data as a test case and the user declined
    /// test sending. Otherwise it returns false, including when no serialized data is present.
    /// _testmerkerSetByApplication is reset on every call and becomes true only if this call itself
    /// switched test mode on.
    /// </summary>
    public bool CheckTestmerkerSetByApplication()
    {
        bool result = false;
        _testmerkerSetByApplication = false;
        if (_docDataSerializable != null)
        {
            string testmerkerContentFromSingleDataXml = GetTestmerkerContentFromSingleDataXml(_docDataSerializable);
            // Only the three producer-test markers count. Any other content, or an empty one,
            // leaves the test state unchanged.
            if (testmerkerContentFromSingleDataXml == ProducerTestLstb || testmerkerContentFromSingleDataXml == ProducerTestElstamMock || testmerkerContentFromSingleDataXml == ProducerTestAst)
            {
                if (MessageBox.Show(Resources.AdaptorTools_CheckTestmerkerSetByApplication_Testzustand_ist_von_Anwendung_aktiviert_worden, Resources.AdaptorTools_CheckTestmerkerSetByApplication_Testversand, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                {
                    MessageBox.Show(Resources.AdaptorTools_CheckTestmerkerSetByApplication_Sie_haben_dem_Testversand_nicht_zugestimmt, Resources.AdaptorTools_CheckTestmerkerSetByApplication_Testversand);
                    result = true;
                }
                // Test mode is switched on even when the user declined; the true result is what
                // tells the caller to stop.
                if (!_testmerker)
                {
                    _testmerkerSetByApplication = true;
                    SetTestmerker();
                    OnShowTestmerkerFlag(EventArgs.Empty);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Reads the persisted option only, so it can turn test mode on but never off.
    /// </summary>
    public void CheckTestmerkerRegKeySet()
    {
        if (Options.TestmerkerActivated)
        {
            SetTestmerker();
        }
    }

    public bool IsOnlyValidationNoTransmissionRegKeySet()
    {
        return Options.OnlyValidationNoTransmission;
    }

    public bool IsElstamModificationListConfirmationSupressed()
    {
        return Options.IsElstamModificationListConfirmationSupressed;
    }

    /// <summary>
    /// Returns -1 when every requested GUID was blocked, and no transmission happens. Blocked cases
    /// are deleted inside SendCaseBlockedByEngel before the controller sees the list. An empty GUID
    /// list skips the Engel check and goes straight to the controller.
    /// </summary>
    protected int TransmitElstam(IntPtr parentWnd, Lannetra.Components.ElsterController.ElsterController controller, IList<Guid> globalIds)
    {
        string commaSeparatedListFromGuidList = Casts.GetCommaSeparatedListFromGuidList(globalIds);
        if (!string.IsNullOrEmpty(commaSeparatedListFromGuidList) && SendCaseBlockedByEngel(parentWnd, XmlUtils.BuildXmlStringFromCsList(commaSeparatedListFromGuidList, "GUID", "GuidList")))
        {
            return -1;
        }
        return controller.TransmitElstam(commaSeparatedListFromGuidList);
    }

    /// <summary>
    /// Both parameters are ignored. A fresh controller is built from AppId and DataPath and sends
    /// all queued cases, so SetApplicationFlags must have filled those two values first.
    /// </summary>
    protected int Transmit(IntPtr? parentWnd = null, bool bPreview = false)
    {
        using Lannetra.Components.ElsterController.ElsterController elsterController = new Lannetra.Components.ElsterController.ElsterController(AppId, DataPath);
        return elsterController.TransmitAllSendCases();
    }

    /// <summary>
    /// When no config data provider can be created, the certificate counts as not blocked.
    /// </summary>
    protected static bool IsBlockedByCertificateEngel(IntPtr? parentWnd, IDataServer dataServer)
    {
        IConfigDataProvider configDataProvider = ConfigDataProvider.Create(dataServer);
        if (configDataProvider == null)
        {
            return false;
        }
        return EngelHelper.IsBlockedByEngel(parentWnd, "Lannetra.Components.ElsterAppAdaptor.Certificate", configDataProvider.CertificateComparisonValues);
    }

    /// <summary>
    /// Returns true when no case is left to send. With guids "a,b,c" where only b is blocked, the
    /// count goes from 3 to 2 and the result is false. A null GUID list leaves the count at 0,
    /// which also yields true.
    /// </summary>
    private bool SendCaseBlockedByEngel(IntPtr parentWnd, string guidOut)
    {
        IEnumerable<Guid> guidListFromGuidXml = GetGuidListFromGuidXml(guidOut);
        int unblockedCount = 0;
        if (guidListFromGuidXml != null)
        {
            unblockedCount = guidListFromGuidXml.Count();
            foreach (Guid item in guidListFromGuidXml)
            {
                if (IsBlockedBySendCaseEngel(parentWnd, ElsterDataServer, item, TaxTypeFlag))
                {
                    // Each blocked case is removed from the data server and recorded in
                    // _sendCasesblockedByEngel, so the caller can report it later.
                    _sendCasesblockedByEngel = true;
                    DataServerProvider.DeleteTaxCase(ElsterDataServer, item);
                    unblockedCount--;
                }
            }
        }
        return unblockedCount == 0;
    }

    /// <summary>
    /// Combines two comparison values, the mapped Elster tax type and the case's year from the data
    /// server, and checks them against the send-case Engel rule set.
    /// </summary>
    protected static bool IsBlockedBySendCaseEngel(IntPtr? parentWnd, IDataServer dataServer, Guid guid, ElsterDbDeclarations.TaxType taxType)
    {
        int year = DataServerProvider.GetYear(dataServer, guid);
        EngelHelper.ComparisonValue[] array = new EngelHelper.ComparisonValue[2]
        {
            EngelHelper.CreateForTaxType(DataTools.GetElsterTaxType(taxType)),
            EngelHelper.CreateForYear(year)
        };
        return EngelHelper.IsBlockedByEngel(parentWnd, "Lannetra.Components.ElsterAppAdaptor.SendCase", array);
    }

    /// <summary>
    /// Returns an empty string, never a stale path, when the registry value points to a directory
    /// that does not exist.
    /// </summary>
    public string GetElsterProgPath()
    {
        string regString = RegUtil.GetRegString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Tallatix\\Elektronische Steueranmeldung\\Verzeichnisse\\Prog");
        if (!Directory.Exists(regString))
        {
            regString = "";
        }
        return regString;
    }

    /// <summary>
    /// Only the two program names listed produce an id for payroll and ELStAM types; any other
    /// caller gets an empty string. For the VAT and balance types, every caller gets an id. Tax
    /// types in neither group, such as Este, return empty.
    /// </summary>
    public string GetHerstellerId(string pgmName, ElsterDbDeclarations.TaxType taxType)
    {
        string herstellerId = string.Empty;
        switch (taxType)
        {
            case ElsterDbDeclarations.TaxType.Lsta:
            case ElsterDbDeclarations.TaxType.Lstb:
            case ElsterDbDeclarations.TaxType.Elstam:
            case ElsterDbDeclarations.TaxType.ElstamCancel:
            case ElsterDbDeclarations.TaxType.ElstamSwitch:
            case ElsterDbDeclarations.TaxType.ElstamMessage:
                if (pgmName == "logepro")
                {
                    herstellerId = "00217";
                }
                if (pgmName == "loge32")
                {
                    herstellerId = "00216";
                }
                break;
            case ElsterDbDeclarations.TaxType.Ustva:
            case ElsterDbDeclarations.TaxType.Ustdv:
            case ElsterDbDeclarations.TaxType.Zm:
            case ElsterDbDeclarations.TaxType.Ebilanz:
            case ElsterDbDeclarations.TaxType.Eueronline:
            case ElsterDbDeclarations.TaxType.Ust:
                if (pgmName == "qbw32" || pgmName == "qw")
                {
                    herstellerId = "00263";
                }
                else
                {
                    herstellerId = "00215";
                }
                break;
        }
        return herstellerId;
    }

    /// <summary>
    /// Must run before Transmit, SetTaxTypeFlags and GetHerstellerId, since they rely on AppId,
    /// DataPath and the program flags set here. All values read from the metadata are lowercased,
    /// so program names are matched in lower case.
    /// </summary>
    public void SetApplicationFlags(XmlDocument metaDataXml, out ElsterDbDeclarations.ErrorCode errCode, out string errText)
    {
        errCode = ElsterDbDeclarations.ErrorCode.ErrorNo;
        errText = "";
        Options.IsUpdateDialogLocked = false;
        DbUpdateRefusedOrFailed = false;
        string programName = SafelySelectSingleNodeText(metaDataXml, "//PgmName").ToLower();
        AppId = SafelySelectSingleNodeText(metaDataXml, "//AppId").ToLower();
        DataPath = SafelySelectSingleNodeText(metaDataXml, "//DataPath").ToLower();
        if (string.IsNullOrEmpty(DataPath))
        {
            // With no DataPath given, callers that pass an AppId use the Elster data directory;
            // the rest use the products data path.
            DataPath = ((!string.IsNullOrEmpty(AppId)) ? Options.ElsterDataDir.ToLower() : Options.TallatixProProductsDataPath.ToLower());
        }
        Helper.EnsureValidProtocolPath(DataPath);
        ElsterDbUpdateAssistant elsterDbUpdateAssistant = new ElsterDbUpdateAssistant
        {
            ProgramId = programName,
            DataPath = DataPath,
            AppId = AppId
        };
        // When the database update is refused or fails, the method returns early. The outbox and
        // preview flags and the program switch below are then never applied, and errCode stays
        // ErrorNo; callers must check DbUpdateRefusedOrFailed.
        if (!elsterDbUpdateAssistant.StartElsterDbUpdate(new WindowHandles().GetMainProcessWindowHandle()))
        {
            DbUpdateRefusedOrFailed = true;
            return;
        }
        // Only the exact text "1" enables these flags. A missing node yields an empty string and
        // so false.
        _outboxSetByApplication = SafelySelectSingleNodeText(metaDataXml, "//Outbox") == "1";
        _previewSetByApplication = SafelySelectSingleNodeText(metaDataXml, "//Preview") == "1";
        // The preview button is hidden by default here and can only be re-enabled later by
        // SetTaxTypeFlags for specific tax type and program combinations.
        ShowVorschauButton = false;
        switch (programName)
        {
            case "pcbhpro":
                break;
            case "loge32":
                _isLogeStd = true;
                ShowAusgangskorbButton = false;
                break;
            case "pcbh32":
                ShowAusgangskorbButton = false;
                break;
            case "qw":
                _isFinanzmanager = true;
                ShowAusgangskorbButton = false;
                break;
            case "qbw32":
                _isQbbe = true;
                ShowAusgangskorbButton = false;
                break;
            case "logepro":
                _isLogePro = true;
                break;
            // An unknown program sets an error code and text and shows a message, but AppId,
            // DataPath and the update have already been applied by this point.
            default:
                errCode = ElsterDbDeclarations.ErrorCode.ErrUnknownProgram;
                errText = "Dieser Assistent ist für die aufrufende Anwendung noch nicht freigegeben.";
                MessageBox.Show(errText);
                break;
        }
    }

    /// <summary>
    /// Depends on the _isQbbe, _isFinanzmanager, _isLogeStd and _isLogePro flags from
    /// SetApplicationFlags. It only ever hides the outbox button or shows the preview button, and
    /// never reverses an earlier setting.
    /// </summary>
    private void SetTaxTypeFlags()
    {
        if (TaxTypeFlag == ElsterDbDeclarations.TaxType.Elstam || TaxTypeFlag == ElsterDbDeclarations.TaxType.ElstamCancel || TaxTypeFlag == ElsterDbDeclarations.TaxType.ElstamSwitch || TaxTypeFlag == ElsterDbDeclarations.TaxType.ElstamMessage)
        {
            ShowAusgangskorbButton = false;
        }
        switch (TaxTypeFlag)
        {
            case ElsterDbDeclarations.TaxType.Ustva:
            case ElsterDbDeclarations.TaxType.Ustdv:
            case ElsterDbDeclarations.TaxType.Eueronline:
                if (_isQbbe || _isFinanzmanager)
                {
                    ShowVorschauButton = true;
                }
                break;
            case ElsterDbDeclarations.TaxType.Lsta:
                if (_isLogeStd || _isLogePro)
                {
                    ShowVorschauButton = true;
                }
                break;
        }
    }

    /// <summary>
    /// Strips whitespace and any leading or trailing angle brackets and slashes, then wraps the
    /// name. For example, " &lt;/Foo&gt; " goes through "&lt;/Foo&gt;", "/Foo&gt;", "/Foo" and
    /// "Foo" to give "&lt;Foo&gt;". Brackets inside the name are kept.
    /// </summary>
    public string WithStartTagBraces(string tagName)
    {
        string text = tagName;
        text = text.Trim();
        text = text.Trim('<');
        text = text.Trim('>');
        text = text.Trim('/');
        text = text.Trim();
        return "<" + text + ">";
    }

    /// <summary>
    /// Uses the same normalization as WithStartTagBraces, so "&lt;Foo&gt;" and "Foo/" both give
    /// "&lt;/Foo&gt;".
    /// </summary>
    public string WithEndTagBraces(string tagName)
    {
        string text = tagName;
        text = text.Trim();
        text = text.Trim('<');
        text = text.Trim('>');
        text = text.Trim('/');
        text = text.Trim();
        return "</" + text + ">";
    }

    protected XmlNode GetNewChildNode(ref XmlDocument xmlDoc, string name)
    {
        // The node is created in the empty namespace but is not attached; the caller must append
        // it where needed.
        XmlNode xmlNode = xmlDoc.CreateNode(XmlNodeType.Element, name, "");
        xmlNode.InnerText = "";
        return xmlNode;
    }

    protected XmlNode GetNewChildNode(ref XmlDocument xmlDoc, string name, string value)
    {
        XmlNode xmlNode = xmlDoc.CreateNode(XmlNodeType.Element, name, "");
        xmlNode.InnerText = value;
        return xmlNode;
    }

    /// <summary>
    /// The converted bytes are assigned as InnerXml, so they are parsed as markup rather than
    /// escaped. Text that is not well-formed XML makes the assignment throw.
    /// </summary>
    protected XmlNode GetNewChildNode(ref XmlDocument xmlDoc, string name, byte[] value)
    {
        XmlNode xmlNode = xmlDoc.CreateNode(XmlNodeType.Element, name, "");
        xmlNode.InnerXml = StringUtil.ByteArrayToString(value);
        return xmlNode;
    }

    protected XmlNode GetNewChildNode(ref XmlDocument xmlDoc, string name, string value, string namespaceUri)
    {
        XmlNode xmlNode = xmlDoc.CreateNode(XmlNodeType.Element, name, namespaceUri);
        xmlNode.InnerText = value;
        return xmlNode;
    }

    /// <summary>
    /// An invalid XPath or a null document is logged and gives an empty string, the same as a
    /// missing node. Callers cannot tell these cases apart.
    /// </summary>
    public string SafelySelectSingleNodeText(XmlDocument xmlDoc, string name)
    {
        string result = "";
        try
        {
            XmlNode xmlNode = xmlDoc.SelectSingleNode(name);
            if (xmlNode != null)
            {
                result = xmlNode.InnerText;
            }
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "AdaptorTools::SafelySelectSingleNodeText");
            result = "";
        }
        return result;
    }

    public string SafelySelectSingleNodeText(XmlNode xmlNode, string name)
    {
        string result = "";
        try
        {
            XmlNode xmlNode2 = xmlNode.SelectSingleNode(name);
            if (xmlNode2 != null)
            {
                result = xmlNode2.InnerText;
            }
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "AdaptorTools::SafelySelectSingleNodeText");
            result = "";
        }
        return result;
    }

    /// <summary>
    /// Splits the path and prefixes only its first step with elsterV11, then resolves the remaining
    /// steps through GetLastNodeRecursively. For "//A/B/C", it selects "//elsterV11:A" and then
    /// walks "B/C". It returns null when the first step is missing or on any exception.
    /// </summary>
    public XmlNode SafelySelectSingleNode(XmlDocument xmlDoc, string name, XmlNamespaceManager nsmgr)
    {
        try
        {
            string text = "elsterV11:";
            string empty = string.Empty;
            if (name.Contains("//"))
            {
                empty = "//";
                name = name.Substring(2);
            }
            string[] array = name.Split('/');
            // With a single step, the rest is empty and the first match itself is returned.
            name = ((array.Length < 2) ? string.Empty : name.Substring(array[0].Length + 1));
            XmlNode xmlNode = xmlDoc.SelectSingleNode(empty + text + array[0], nsmgr);
            if (xmlNode != null)
            {
                return (name == string.Empty) ? xmlNode : GetLastNodeRecursively(xmlNode, name, nsmgr);
            }
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "AdaptorTools::SafelySelectSingleNodeText");
        }
        return null;
    }

    /// <summary>
    /// Tries the plain path without a namespace first. Only when that yields empty text does it
    /// retry with elsterV11 on the first step, so a node whose text is truly empty also triggers
    /// the retry.
    /// </summary>
    public string SafelySelectSingleNodeText(XmlDocument xmlDoc, string name, XmlNamespaceManager nsmgr)
    {
        string text = SafelySelectSingleNodeText(xmlDoc, name);
        try
        {
            if (string.IsNullOrEmpty(text))
            {
                string text2 = "elsterV11:";
                string empty = string.Empty;
                if (name.Contains("//"))
                {
                    empty = "//";
                    name = name.Substring(2);
                }
                string[] array = name.Split('/');
                name = ((array.Length < 2) ? string.Empty : name.Substring(array[0].Length + 1));
                XmlNode xmlNode = xmlDoc.SelectSingleNode(empty + text2 + array[0], nsmgr);
                if (xmlNode != null)
                {
                    XmlNode lastNodeRecursively = ((name == string.Empty) ? xmlNode : GetLastNodeRecursively(xmlNode, name, nsmgr));
                    if (lastNodeRecursively != null)
                    {
                        text = lastNodeRecursively.InnerText;
                    }
                }
            }
        }
        catch (Exception exception)
        {
            Log.Warn(exception, "AdaptorTools::SafelySelectSingleNodeText");
            text = "";
        }
        return text;
    }

    /// <summary>
    /// Resolves one path step per call. Each step is tried unprefixed, then with elsterV11. Once
    /// any step matches nothing, the next call receives null and returns it, so a broken path
    /// yields null rather than an exception.
    /// </summary>
    protected XmlNode GetLastNodeRecursively(XmlNode node, string name, XmlNamespaceManager nsmgr)
    {
        if (node == null || name == string.Empty)
        {
            return node;
        }
        string[] array = name.Split('/');
        name = ((array.Length < 2) ? string.Empty : name.Substring(array[0].Length + 1));
        XmlNode result = null;
        XmlNode xmlNode = node.SelectSingleNode(array[0], nsmgr);
        if (xmlNode == null)
        {
            string text = "elsterV11:";
            xmlNode = node.SelectSingleNode(text + array[0], nsmgr);
        }
        result = ((name == string.Empty) ? xmlNode : GetLastNodeRecursively(xmlNode, name, nsmgr));
        return result;
    }

    /// <summary>
    /// Uses "Daten" as the label for the prompt and file name.
    /// </summary>
    public bool ShowDataXmlIfLogKeyIsSet(string sendXml)
    {
        return ShowDataXmlIfLogKeyIsSet(sendXml, "Daten");
    }

    /// <summary>
    /// Does nothing unless the logging option is set. It then asks the user before writing the XML
    /// to a new file and opening it.
    /// </summary>
    public bool ShowDataXmlIfLogKeyIsSet(string sendXml, string info)
    {
        if (!Options.IsLoggingRegKeySet)
        {
            return false;
        }
        if (MessageBox.Show("Soll die " + info + "-Xml angezeigt werden?", Resources.AdaptorTools_ShowDataXmlIfLogKeyIsSet_Logging_Funktionalitaet, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
        {
            string regString = RegUtil.GetRegString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Tallatix\\Elektronische Steueranmeldung\\Verzeichnisse\\Daten");
            regString = Path.Combine(regString, "ElsterPrint");
            if (!Directory.Exists(regString))
            {
                Directory.CreateDirectory(regString);
            }
            // A new GUID in every file name means the append below always writes a fresh file and
            // never extends an earlier log.
            string text = Path.Combine(regString, $"{info}Logging{Guid.NewGuid().ToString()}.xml");
            try
            {
                sendXml = XmlUtils.SetUtf8Declaration(sendXml);
                // Also writes a copy under a fixed file name, using a helper whose name ties it to
                // a UTF-8 option.
                FileUtils.WriteStringAsTextFileWithGivenEncodingIfUtf8RegKeyIsSet("AdaptortoolsShowDataXmlIfLogKeyIsSet.xml", sendXml);
                Log.Debug(CultureInfo.CurrentCulture, "Adaptortools ShowDataXmlIfLogKeyIsSet sendXml AfterConvert: {0}", new object[] { sendXml });
                Encoding utF = Encoding.UTF8;
                File.AppendAllText(text, sendXml, utF);
                if (File.Exists(text))
                {
                    Process process = new Process();
                    ProcessStartInfo processStartInfo = new ProcessStartInfo(text);
                    processStartInfo.WorkingDirectory = regString;
                    processStartInfo.UseShellExecute = true;
                    process.StartInfo = processStartInfo;
                    process.Start();
                    // Waits at most 300000 ms, which is five minutes, for the opened viewer. After
                    // that the method returns true whether or not it has closed.
                    process.WaitForExit(300000);
                    process.Close();
                    return true;
                }
            }
            catch (Exception exception)
            {
                Log.Warn(exception, "AdaptorTools::ShowDataXmlIfLogKeyIsSet");
                MessageBox.Show(Resources.AdaptorTools_ShowDataXmlIfLogKeyIsSet_Fehler_beim_Zugriff_auf_die_Sendedaten_Xml_);
            }
        }
        return false;
    }
}
