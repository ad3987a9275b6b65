/*
 * Builds a list of ElsterTaxView entries for a preview, print or save front end. Each entry stands
 * for one tax form, one employee certificate, an error list or a transfer overview. Input comes in
 * three forms: raw Elster XML through Init2 and Init4, prepared preview objects through Init3, or
 * stored tax cases looked up by GUID on the data server through Load. The XML paths split each
 * DatenTeil into single-payload copies and take names and folders from them by probing
 * year-versioned namespaces. In the Init2 path, wage tax certificates are also classified and
 * annotated with an Info block. A data server can be passed to Init; otherwise one is created on
 * first use and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Xml;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;
using Lannetra.Components.ElsterUtilities;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using static Lannetra.Components.Elster.DbDeclarations.ElsterDbDeclarations;

namespace Lannetra.Components.ElsterBsObjectLibrary
{
    /// <summary>
    /// Holds the result list and caption, plus state shared across calls: the data server, the
    /// cached protocol XML and the namespace manager read by the LSTB helpers. Every Init and Load
    /// call appends to ListTaxViews, and nothing in the class clears it, so calling several entry
    /// points on one instance accumulates their views.
    /// </summary>
    public class ElsterBSView : IDisposable
    {
        #region Members

        /// <summary>
        /// Used only in the OutOfMemoryException handlers, which trace at most the first 30
        /// characters of a message naming the method that failed.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Caption
        /// </summary>
        private const string ErrorCaption = "Vorschau oder Versand ist wegen inhaltlicher Fehler nicht möglich";

        /// <summary>
        /// Prefix and URI registered when a document keeps its elements in the Elster v11
        /// namespace. Each parsing path first tries an unqualified //DatenTeil and registers this
        /// pair only when that finds nothing. From then on every XPath is built with this prefix
        /// followed by a colon.
        /// </summary>
        private const string ElsterSchemeNameV11 = "elsterSchemaV11";
        private const string ElsterSchemeContentV11 = @"http://www.elster.de/elsterxml/schema/v11";
        /// <summary>
        /// Year-versioned templates where {0} takes a four-digit year. The probing loops format one
        /// prefix and one URI per candidate year and stop at the first one under which the payload
        /// matches.
        /// </summary>
        private const string ElsterSchemeNameUstvaTemplate = "Ustva{0}";
        private const string ElsterSchemeContentUstvaTemplate = @"http://finkonsens.de/elster/elsteranmeldung/ustva/v{0}";
        private const string ElsterSchemeNameLstaTemplate = "Lsta{0}";
        private const string ElsterSchemeContentLstaTemplate = @"http://finkonsens.de/elster/elsteranmeldung/lsta/v{0}";
        /// <summary>
        /// Older LSTB URI form, formatted with a four-digit year and a two-digit version.
        /// GetLstbType uses it for years before 2022. The name helpers pair it with synthetic
        /// prefixes made of the word scheme and a four-digit code.
        /// </summary>
        private const string ElsterSchemeContentLstbTemplateDeprecated = @"http://www.elsterlohn.de/{0}-{1}/XMLSchema";
        /// <summary>
        /// {0} is a four-digit year and {1} a two-digit version, so year Y with version 1 gives the
        /// prefix Lstb followed by Y and 01. GetLstbType uses this form from 2022 on.
        /// </summary>
        private const string ElsterSchemeNameLstbTemplate = "Lstb{0}{1}";
        private const string ElsterSchemeContentLstbTemplate = @"http://finkonsens.de/rms/elo/lstb/v{0}{1}";
        /// <summary>
        /// Indexed by the quarter code minus 41, so codes 41 to 44 map to entries 0 to 3. Both
        /// GetZeitraum overloads index it only after checking that range.
        /// </summary>
        private static readonly string[] Roemisch = new string[] { "I", "II", "III", "IV" };

        /// <summary>
        /// Shared between the LSTB helpers. The splitting loops point it at their Elster manager.
        /// GetLstbType then rebinds LstbNewNsPrefix on it to the namespace it detected.
        /// EmployeeProtocolIsRejected, SetLstbInfo and the cancellation branch of
        /// GetSubDirectoryNameLstb resolve their prefixed XPath through it, so they depend on that
        /// assignment and binding having happened first.
        /// </summary>
        private XmlNamespaceManager _lstbNewNsManager;
        /// <summary>
        /// One prefix rebound to different URIs over time. The KmId and RefKmId lookups resolve
        /// against whatever URI GetLstbType bound last.
        /// </summary>
        private const string LstbNewNsPrefix = "lstbNsPrefix";

        /// <summary>
        /// Result of GetLstbType for one LSTB payload. LstbBefore2016 means no Anweisung element
        /// matched any probed namespace; such payloads skip the protocol lookup, the Info block and
        /// the rejection check.
        /// </summary>
        private enum LstbType
        {
            LstbBefore2016,
            New,
            Correction,
            Storno
        }

        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ust")]
        public const string TaxtextUstVa = "Umsatzsteuervoranmeldung";
        public const string TaxtextLstA = "Lohnsteueranmeldung";
        public const string TaxtextLstB = "Lohnsteuerbescheinigung";
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Ust")]
        public const string TaxtextUstDv = "Dauerfristverlängerung";
        public const string TaxtextEste = "Einkommensteuererklärung";
        public const string TaxtextZm = "Zusammenfassende Meldung";
        public const string TaxtextEbilanz = "Elektronische Bilanz";
        public const string TaxtextEueR = "Einnahmen-Überschussrechnung";
        public const string TaxtextElstamAn = "ELStAM Arbeitnehmer-Anmeldung";
        public const string TaxtextElstamAb = "ELStAM Arbeitnehmer-Abmeldung";
        public const string TaxtextElstamUm = "ELStAM Arbeitnehmer-Ummeldung";
        public const string TaxtextElstamAenListAbh = "ELStAM Änderungslisten-Abholung";
        public const string TaxtextUste = "Umsatzsteuererklärung";
        public const string TaxtextDefault = "Steuerdaten-Zusammenstellung";

        /// <summary> gets a value that indicates the list of result messages</summary>
        private const string ElsnodeResult = "Result";
        /// <summary> gets a value that indicates if all details were shown </summary>
        private const string ElsdatResultStatustextLog = "StatusTextLog";
        /// <summary> gets a value that indicates the list of result messages </summary>
        private const string ElsdatResultEntry = "Entry";
        /// <summary> gets a value that indicates the message issued-by </summary>
        private const string ElsdatResultStatustextIssuedby = "IssuedBy";
        /// <summary> gets a value that indicates the message </summary>
        private const string ElsdatResultStatustextMessage = "Message";
        /// <summary> gets a value that indicates the message-line </summary>
        private const string ElsdatResultStatustextLine = "Line";
        /// <summary> gets a value that indicates the return-code </summary>
        private const string ElsdatResultStatustextReturnCode = "ReturnCode";

        /// <summary>
        /// Red fallback line. FillMsgListFromXml shows it when no Result node exists, when reading
        /// throws, and in place of any message line that contains the text Ursache followed by a
        /// colon.
        /// </summary>
        private const string MissingResults = "Es konnten keine Informationen ausgelesen werden.";

        private IDataServer _dataServer;
        /// <summary>
        /// True only when the DataServer getter created the server itself. Dispose releases the
        /// server only in that case, so a server handed in through Init stays with whoever passed
        /// it.
        /// </summary>
        private bool _isLocalDataServer;

        private bool _disposed;

        /// <summary>
        /// The result list. Per-payload views are appended, while transfer overviews and every
        /// entry from Init3 are inserted at index 0. As a result, those entries end up ahead of
        /// what was already in the list.
        /// </summary>
        public Collection<ElsterTaxView> ListTaxViews { get; private set; }

        /// <summary>
        /// AppId and DataPath reach a lazily created server only when AppId is not blank. A blank
        /// AppId leaves both parameters unset before Initialize runs.
        /// </summary>
        public string AppId { get; set; }

        public string DataPath { get; set; }

        /// <summary>
        /// Heading for the whole list. Init2 and Init4 overwrite it on every call, while Init3 and
        /// CreateTaxView set it only while it is still empty. The Init2 and Init3 error branches
        /// replace it with ErrorCaption.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Returns the injected server or, on first access without one, creates, configures and
        /// initializes a local one. The field is set only after Initialize returns. If SetParam or
        /// Initialize throws, the finally block disposes the half-built instance and the exception
        /// reaches the caller, so the next access starts over.
        /// </summary>
        public IDataServer DataServer
        {
            get
            {
                if (_dataServer == null)
                {
                    IDataServer server = null;

                    try
                    {
                        server = new MagpieDataServer();
                        if (!string.IsNullOrWhiteSpace(AppId))
                        {
                            ErrorCode errorCode = default;
                            string errorData = null;
                            server.SetParam(ParamIdentifier.ParamId, AppId, ref errorCode, ref errorData);
                            server.SetParam(ParamIdentifier.ParamDataPath, DataPath, ref errorCode, ref errorData);
                        }

                        server.Initialize();
                        _dataServer = server;
                        _isLocalDataServer = true;
                        // Clearing the local keeps the finally block from disposing the server
                        // that was just stored in the field.
                        server = null;
                    }
                    finally
                    {
                        if (server != null)
                        {
                            server.Dispose();
                        }
                    }
                }

                return _dataServer;
            }
        }

        /// <summary>
        /// When set, the Init2, Init4 and AddTaxViews views copy it, as do the LSTB certificate
        /// views. CreateLstbErrorProtocol fills it from the data server when it is empty. The
        /// fetched protocol therefore stays on the instance and is copied into views built
        /// afterwards.
        /// </summary>
        public string ProtocolXml { get; set; }

        #endregion

        /// <summary>
        /// Only the list is created here. AppId, DataPath and the server come from Init, or are
        /// left for lazy creation by the DataServer getter.
        /// </summary>
        public ElsterBSView()
        {
            ListTaxViews = new Collection<ElsterTaxView>();
        }

        /// <summary>
        /// Stores the application id and data path for a server that may be created later. It
        /// adopts dataServerIn only if that object implements IDataServer; any other object becomes
        /// null through the as cast, so the getter later builds its own server. A null argument
        /// keeps whatever server was set before. An adopted server is not marked local and is never
        /// disposed by this class.
        /// </summary>
        public void Init(string appId, string dataPath, object dataServerIn)
        {
            try
            {

                AppId = appId;
                DataPath = dataPath;
                if (dataServerIn != null)
                {
                    _dataServer = dataServerIn as IDataServer;
                }
            }
            catch (Exception ex)
            {
                throw new TypeInitializationException("Lannetra.Components.Elster.DataServer", ex);
            }
        }

        private DateTime _showAcceptedInHistoryBeforeTime = DateTime.Now;

        #region Init2 - Überladung für ElsterUpdateOffline

        /// <summary>
        /// Entry point for one raw Elster XML string. It returns without adding anything when
        /// taxtype, displayDate, actionType or xmlData is missing. actionType must unbox to
        /// PrintActionType. Every exception, including XML parse errors and invalid casts, is
        /// rethrown wrapped in a TypeInitializationException.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public void Init2(string xmlData, string formularName, string taxtype, string displayDate, object actionType)
        {
            try
            {
                if (string.IsNullOrEmpty(taxtype) || string.IsNullOrEmpty(displayDate) || actionType == null || string.IsNullOrEmpty(xmlData))
                {
                    return;
                }

                XmlDocument doc = new XmlDocument();
                // Fragments without the ElsterDaten root are wrapped so that the absolute paths
                // below, which start at ElsterDaten, can match. The check is a plain substring
                // test, so any occurrence of that text anywhere counts as a root.
                if (!xmlData.Contains("<ElsterDaten"))
                {
                    xmlData = "<ElsterDaten>" + xmlData + "</ElsterDaten>";
                }
                doc.LoadXml(xmlData);

                // The double slashes allow any nesting between the named elements. A missing
                // Firma1 leaves the company name empty for every view built below.
                var nodeFirma = doc.SelectSingleNode("//ElsterDaten//Steuerdaten//Verwaltung//LX_Elsa//Firma1");
                string companyName = string.Empty;
                if (nodeFirma != null)
                {
                    companyName = nodeFirma.InnerText;
                }

                // Caption follows the status stored in the document, not the one on the data
                // server.
                Caption = GetDisplayCaption(doc, displayDate);
                // A missing or unparsable GUID yields Guid.Empty, which is then passed on as the
                // sending id.
                var sendingId = TransformToGuid(doc.SelectSingleNode("//ElsterDaten/Steuerdaten/GUID"));

                // Change-list downloads are not split. The whole XML string, including the wrapper
                // added above, becomes one print view.
                if (taxtype.ToLower(CultureInfo.CurrentCulture) == "elstamaenlistabh")
                {
                    ElsterTaxView objView = new()
                    {
                        Id = Guid.NewGuid(),
                        PrintForm = formularName,
                        Content = xmlData,
                        ViewType = TaxViewType.DruckNT,
                        DisplayName = "ELSTAM Änderungsprotokoll",
                        SaveName = "ELSTAM Änderungsprotokoll",
                        ActionType = (PrintActionType)actionType,
                        SendingId = sendingId.ToString(),
                        CompanyName = companyName,
                        ProtocolXml = !string.IsNullOrEmpty(ProtocolXml) ? ProtocolXml : null
                    };
                    ListTaxViews.Add(objView);
                    return;
                }

                // A Displayable action marks an error result. One text view holds the whole
                // document, and the form name is passed through in ProtocolXml instead of
                // PrintForm.
                if ((PrintActionType)actionType == PrintActionType.Displayable)
                {
                    Caption = ErrorCaption;
                    ElsterTaxView objView = new()
                    {
                        Id = Guid.NewGuid(),
                        Content = doc.OuterXml,
                        ViewType = TaxViewType.Text,
                        DisplayName = "Fehlerprotokoll",
                        SaveName = "Fehlerprotokoll",
                        ProtocolXml = formularName,
                        ActionType = (PrintActionType)actionType,
                        SendingId = sendingId.ToString()
                    };
                    ListTaxViews.Add(objView);
                    return;
                }

                // Only the lower-cased type picks the branch. AddTaxViews still receives taxtype
                // as given, and its name helpers compare against lower-case literals.
                if (taxtype.ToLower(CultureInfo.CurrentCulture) == "lstb")
                {
                    AddLstbTaxViews(doc, formularName, sendingId, companyName, (PrintActionType)actionType);
                }
                else
                {
                    AddTaxViews(doc, formularName, taxtype, sendingId, companyName, (PrintActionType)actionType);
                }
            }
            catch (Exception ex)
            {
                throw new TypeInitializationException("Lannetra.Components.Elster.DataServer", ex);
            }
        }

        /// <summary>
        /// Reads the status code stored in the document. Enum.TryParse ignores case here. An empty
        /// or unknown code becomes UNDEFINED, which produces the erstellt am wording.
        /// </summary>
        private static string GetDisplayCaption(XmlNode doc, string displayDate)
        {
            var nodeStatus = doc.SelectSingleNode("//ElsterDaten//Steuerdaten//Verwaltung//KorbInfo//Status");
            string statusCode = string.Empty;
            if (nodeStatus != null)
            {
                statusCode = nodeStatus.InnerText;
            }

            if (!Enum.TryParse(statusCode, true, out StatusIDs status))
            {
                status = StatusIDs.UNDEFINED;
            }

            return GetDisplayCaption(status, displayDate);
        }

        /// <summary>
        /// Überschrift zusammensetzen
        /// </summary>
        /// <param name="taxCaseId"></param>
        /// <returns></returns>
        private string GetDisplayCaption(Guid taxCaseId, string displayDate)
        {
            // A case id of Guid.Empty skips the data server and is treated as UNDEFINED. Any other
            // id asks the server for the current status.
            if (taxCaseId.Equals(Guid.Empty))
            {
                return GetDisplayCaption(StatusIDs.UNDEFINED, displayDate);
            }

            StatusIDs status = DataServerProvider.GetStatus(DataServer, taxCaseId);
            return GetDisplayCaption(status, displayDate);
        }

        /// <summary>
        /// Maps a status to one of three German prefixes. UNDEFINED and RECOVERED share the CREATED
        /// wording, all SENT variants share the versendet wording, and any unlisted status gets the
        /// combined wording. The date part always comes from GetDisplayDateString.
        /// </summary>
        private static string GetDisplayCaption(StatusIDs status, string displayDate)
        {
            switch (status)
            {
                case StatusIDs.CREATED:
                    return string.Format(CultureInfo.CurrentCulture, "erstellt am: {0}", GetDisplayDateString(displayDate));
                case StatusIDs.SENT:
                case StatusIDs.SENT_AND_ACCEPTED:
                case StatusIDs.SENT_AND_NOT_ACCEPTED:
                case StatusIDs.SENT_WITH_RESTRICTIONS:
                case StatusIDs.SENT_AND_ACCEPTED_WITH_COPY:
                case StatusIDs.SENT_AND_ACCEPTED_WITH_COPY_WITH_RESTRICTIONS:
                    return string.Format(CultureInfo.CurrentCulture, "versendet am: {0}", GetDisplayDateString(displayDate));
                case StatusIDs.UNDEFINED:
                case StatusIDs.RECOVERED:
                    return string.Format(CultureInfo.CurrentCulture, "erstellt am: {0}", GetDisplayDateString(displayDate));
                default:
                    return string.Format(CultureInfo.CurrentCulture, "erstellt/versendet am: {0}", GetDisplayDateString(displayDate));
            }
        }

        /// <summary>
        /// Returns Guid.Empty both for a missing node and for text that Guid.TryParse rejects, so
        /// callers cannot tell the two cases apart.
        /// </summary>
        private static Guid TransformToGuid(XmlNode nodeGuid)
        {
            Guid sendingId;
            if (nodeGuid != null)
            {
                if (!Guid.TryParse(nodeGuid.InnerText, out sendingId))
                {
                    sendingId = Guid.Empty;
                }
            }
            else
            {
                sendingId = Guid.Empty;
            }

            return sendingId;
        }

        /// <summary>
        /// Splits the document into one view per child element of each Nutzdaten. docBlock is a
        /// full copy of the input that serves as a reusable template. For each child, its DatenTeil
        /// is emptied and rebuilt with the block header and a Nutzdaten holding only that child,
        /// and then its OuterXml is stored. Data is read from doc and copied into docBlock through
        /// CreateElement and InnerXml strings, because nodes of one XmlDocument cannot be appended
        /// to another directly.
        /// </summary>
        private void AddTaxViews(XmlDocument doc, string formularName, string taxtype, Guid taxCaseId, string companyName, PrintActionType actionType)
        {
            XmlDocument docBlock = new XmlDocument();
            docBlock.LoadXml(doc.OuterXml);
            XmlNode nodeDatenTeil = doc.SelectSingleNode("//DatenTeil");
            XmlNode nodeDatenTeilBlock = docBlock.SelectSingleNode("//DatenTeil");
            XmlNamespaceManager nsmgrElster = new XmlNamespaceManager(doc.NameTable);
            XmlNamespaceManager nsmgrBlock = new XmlNamespaceManager(docBlock.NameTable);
            string schemeElster = null;
            // Unqualified documents match //DatenTeil directly and leave schemeElster null, so the
            // format strings below insert nothing. Otherwise both managers get the v11 prefix, and
            // every later path is prefixed.
            if (nodeDatenTeil == null)
            {
                nsmgrElster.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
                nsmgrBlock.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);

                schemeElster = ElsterSchemeNameV11 + ":";
                nodeDatenTeil = doc.SelectSingleNode("//" + schemeElster + "DatenTeil", nsmgrElster);
                nodeDatenTeilBlock = docBlock.SelectSingleNode("//" + schemeElster + "DatenTeil", nsmgrBlock);
            }

            // Without a DatenTeil in either form, no view is added.
            if (nodeDatenTeil == null)
            {
                return;
            }

            // Path strings for blocks, payload and header. With the v11 prefix they read
            // //elsterSchemaV11:Nutzdatenblock and so on. The leading double slash finds blocks at
            // any depth below DatenTeil.
            string nn = string.Format(CultureInfo.CurrentCulture, "//{0}Nutzdatenblock", schemeElster);
            string nnd = string.Format(CultureInfo.CurrentCulture, "{0}Nutzdaten", schemeElster);
            string nndh = string.Format(CultureInfo.CurrentCulture, "{0}NutzdatenHeader", schemeElster);
            XmlNodeList nodeNntzdatenBlockElster = nodeDatenTeil.SelectNodes(nn, nsmgrElster);
            if (nodeDatenTeilBlock == null || nodeNntzdatenBlockElster == null)
            {
                return;
            }

            foreach (XmlNode nodeNutzdatenblockElster in nodeNntzdatenBlockElster)
            {
                // The header is optional; without one, the rebuilt Nutzdatenblock holds only the
                // payload. A block without Nutzdaten is skipped.
                XmlNode nodeNutzdatenHeader = nodeNutzdatenblockElster.SelectSingleNode(nndh, nsmgrBlock);
                XmlNode nodeNutzdatenElster = nodeNutzdatenblockElster.SelectSingleNode(nnd, nsmgrElster);
                if (nodeNutzdatenElster == null)
                {
                    continue;
                }

                // One view per child node. A Nutzdaten holding three certificates yields three
                // views, each with its own single-child copy of the document.
                foreach (XmlNode nodeNutzdatenElsterChild in nodeNutzdatenElster.ChildNodes)
                {
                    // XmlNamespaceManager for specific functions
                    _lstbNewNsManager = nsmgrElster;

                    // RemoveAll clears both the children and the attributes of DatenTeil. Each
                    // pass therefore starts from an empty container, and earlier payloads never
                    // appear in the next view.
                    nodeDatenTeilBlock.RemoveAll();
                    XmlElement elBlock = docBlock.CreateElement(nodeNutzdatenblockElster.Name, nodeNutzdatenblockElster.NamespaceURI);
                    if (nodeNutzdatenHeader != null)
                    {
                        elBlock.InnerXml = nodeNutzdatenHeader.OuterXml;
                    }
                    // The new block is attached first and then filled; the payload goes in through
                    // elNutzdaten below.
                    nodeDatenTeilBlock.AppendChild(elBlock);

                    XmlElement elNutzdaten = docBlock.CreateElement(nodeNutzdatenElster.Name, nodeNutzdatenElster.NamespaceURI);
                    XmlElement el = docBlock.CreateElement(nodeNutzdatenElsterChild.Name, nodeNutzdatenElsterChild.NamespaceURI);
                    // Only the inner XML of the child is copied. A newly created element has no
                    // attributes, so the loop below adds the original ones.
                    el.InnerXml = nodeNutzdatenElsterChild.InnerXml;

                    #region Namensraumänderung für Stornobearbeitung bei LSTB
                    // Die Attribute für Storno haben Prefixe, es muss in den xml-Dokument neue Attribute dinamisch erstellt werden.
                    XmlAttributeCollection xmlAttribs = nodeNutzdatenElsterChild.Attributes;
                    if (xmlAttribs != null)
                    {
                        for (int i = 0; i < xmlAttribs.Count; i++)
                        {
                            string attrName = xmlAttribs.Item(i).Name;
                            if (string.IsNullOrEmpty(attrName))
                            {
                                continue;
                            }
                            // Namespace declarations become plain attributes: xmlns:abc becomes
                            // abc holding the URI, and the default xmlns is skipped. Ordinary
                            // attribute names pass through unchanged.
                            attrName = attrName.Replace("xmlns:", "");
                            if (attrName == "xmlns")
                            {
                                continue;
                            }
                            // Each copy is created with an empty prefix and no namespace, and then
                            // given the source value.
                            XmlAttribute stickyAttribute = docBlock.CreateAttribute("", attrName, null);
                            stickyAttribute.InnerText = xmlAttribs.Item(i).InnerText;
                            el.Attributes.Append(stickyAttribute);
                        }
                    }
                    #endregion
                    elNutzdaten.AppendChild(el);
                    elBlock.AppendChild(elNutzdaten);

                    // SubdirectoryName here is simply the upper-cased tax type, not the year-based
                    // name used on the other paths. Display and save names are read from the
                    // copied element inside docBlock.
                    ElsterTaxView objView = new()
                    {
                        Id = Guid.NewGuid(),
                        PrintForm = formularName,
                        Content = docBlock.OuterXml,
                        ViewType = TaxViewType.DruckNT,
                        ProtocolXml = !string.IsNullOrEmpty(ProtocolXml) ? ProtocolXml : null,
                        CompanyName = companyName,
                        DisplayName = GetDisplayName(taxtype, el, schemeElster, nsmgrBlock),
                        SaveName = GetSaveName(taxtype, el, schemeElster, nsmgrBlock),
                        SubdirectoryName = taxtype.ToUpper(CultureInfo.InvariantCulture),
                        SendingId = taxCaseId.ToString(),
                        ActionType = actionType
                    };
                    ListTaxViews.Add(objView);
                }
            }
        }

        /// <summary>
        /// LSTB version of the splitting loop. It also classifies each payload, annotates the
        /// source document and decides for each employee whether a view is produced. The protocol
        /// is fetched from the data server at most once per call, and only when a payload newer
        /// than the pre-2016 form appears. At the end, the transfer overview is inserted first,
        /// using the last subdirectory computed in the loop, or null when there was no payload.
        /// </summary>
        private void AddLstbTaxViews(XmlDocument doc, string formularName, Guid taxCaseId, string companyName, PrintActionType actionType)
        {
            ILstbProtocol protocol = null;
            XmlDocument docBlock = new XmlDocument();
            docBlock.LoadXml(doc.OuterXml);
            XmlNode nodeDatenTeil = doc.SelectSingleNode("//DatenTeil");
            XmlNode nodeDatenTeilBlock = docBlock.SelectSingleNode("//DatenTeil");
            XmlNamespaceManager nsmgrElster = new XmlNamespaceManager(doc.NameTable);
            XmlNamespaceManager nsmgrBlock = new XmlNamespaceManager(docBlock.NameTable);
            string schemeElster = null;
            if (nodeDatenTeil == null)
            {
                nsmgrElster.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
                nsmgrBlock.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);

                schemeElster = ElsterSchemeNameV11 + ":";
                nodeDatenTeil = doc.SelectSingleNode("//" + schemeElster + "DatenTeil", nsmgrElster);
                nodeDatenTeilBlock = docBlock.SelectSingleNode("//" + schemeElster + "DatenTeil", nsmgrBlock);
            }

            // Without a DatenTeil the method returns before the overview step, so such input adds
            // nothing at all.
            if (nodeDatenTeil == null)
            {
                return;
            }

            // Overwritten for each payload, so the overview gets the folder of the last payload
            // processed.
            string subDirectoryName = null;
            string nn = string.Format(CultureInfo.CurrentCulture, "//{0}Nutzdatenblock", schemeElster);
            string nnd = string.Format(CultureInfo.CurrentCulture, "{0}Nutzdaten", schemeElster);
            string nndh = string.Format(CultureInfo.CurrentCulture, "{0}NutzdatenHeader", schemeElster);
            XmlNodeList nodeNntzdatenBlockElster = nodeDatenTeil.SelectNodes(nn, nsmgrElster);
            if (nodeDatenTeilBlock != null && nodeNntzdatenBlockElster != null)
            {
                foreach (XmlNode nodeNutzdatenblockElster in nodeNntzdatenBlockElster)
                {
                    XmlNode nodeNutzdatenHeader = nodeNutzdatenblockElster.SelectSingleNode(nndh, nsmgrBlock);
                    XmlNode nodeNutzdatenElster = nodeNutzdatenblockElster.SelectSingleNode(nnd, nsmgrElster);
                    if (nodeNutzdatenElster == null)
                    {
                        continue;
                    }

                    foreach (XmlNode nodeNutzdatenElsterChild in nodeNutzdatenElster.ChildNodes)
                    {
                        // XmlNamespaceManager for specific functions
                        _lstbNewNsManager = nsmgrElster;

                        // Check Lstb Änderung and add additional lstbNew Nodes
                        LstbType lstbType = GetLstbType(nodeNutzdatenElsterChild);
                        // if before LSTB 2016 (else part) do not add any nodes
                        if (lstbType != LstbType.LstbBefore2016)
                        {
                            // create Lstb Protocol after first changes are found in Lstb Protocol to prevent unnecessary instantiations
                            if (protocol == null)
                            {
                                // The first classified payload triggers one data server request;
                                // later payloads in the same call reuse the parsed protocol. The
                                // helpers accept a null protocol: it counts as not rejected and
                                // not accepted.
                                protocol = LstbProtocolProvider.Create(DataServerProvider.GetProtocol(DataServer, taxCaseId)).Protocol;
                            }
                            // A new DatenTeilBlock element of type LSTB has been found, add the new nodes
                            SetLstbInfo(doc, nodeNutzdatenElsterChild, protocol, schemeElster ?? string.Empty, lstbType);
                        }

                        // SetLstbInfo above has already appended its Info element to the payload
                        // in doc. The InnerXml copy below runs afterwards, so each per-employee
                        // document carries that Info. Reversing the order would leave the views
                        // without it.
                        nodeDatenTeilBlock.RemoveAll();
                        XmlElement elBlock = docBlock.CreateElement(nodeNutzdatenblockElster.Name, nodeNutzdatenblockElster.NamespaceURI);
                        if (nodeNutzdatenHeader != null)
                        {
                            elBlock.InnerXml = nodeNutzdatenHeader.OuterXml;
                        }
                        nodeDatenTeilBlock.AppendChild(elBlock);

                        XmlElement elNutzdaten = docBlock.CreateElement(nodeNutzdatenElster.Name, nodeNutzdatenElster.NamespaceURI);
                        XmlElement el = docBlock.CreateElement(nodeNutzdatenElsterChild.Name, nodeNutzdatenElsterChild.NamespaceURI);
                        el.InnerXml = nodeNutzdatenElsterChild.InnerXml;

                        // Die lstbNew Attribute in ein neu erstelltes xml-Dokument kopieren
                        XmlAttributeCollection xmlAttribs = nodeNutzdatenElsterChild.Attributes;
                        // Unlike AddTaxViews, attribute names are passed through unchanged here;
                        // only the default xmlns is left out.
                        if (xmlAttribs != null)
                        {
                            for (int i = 0; i < xmlAttribs.Count; i++)
                            {
                                if (string.IsNullOrEmpty(xmlAttribs.Item(i).Name) || xmlAttribs.Item(i).Name == "xmlns")
                                {
                                    continue;
                                }
                                XmlAttribute stickyAttribute = docBlock.CreateAttribute("", xmlAttribs.Item(i).Name, null);
                                stickyAttribute.InnerText = xmlAttribs.Item(i).InnerText;
                                el.Attributes.Append(stickyAttribute);
                            }
                        }
                        elNutzdaten.AppendChild(el);
                        elBlock.AppendChild(elNutzdaten);

                        // Find correct Directory Names (einmal aus dem docBlock die Nutzdaten finden, bei Stornos den LstbNS nehmen,
                        // sonst die naechste Nameraumsversion 2022/2*/2.* oder neuer
                        if (lstbType != LstbType.LstbBefore2016 && EmployeeProtocolIsRejected(nodeNutzdatenElsterChild, schemeElster, protocol))
                        {
                            // A payload whose data block the protocol marks as rejected gets no
                            // view of its own. Only its year, read from KmId through the LSTB
                            // prefix, is kept for the overview folder.
                            subDirectoryName = GetSubDirectoryNameLstb(nodeNutzdatenElsterChild, _lstbNewNsManager, LstbType.Storno);
                        }
                        else if (lstbType != LstbType.Storno)
                        {
                            // New, correction and pre-2016 payloads each produce a view, and
                            // corrections get (Korrektur) appended to the employee name. The
                            // folder year comes from the Dauer element of the certificate.
                            subDirectoryName = GetSubDirectoryNameLstb(nodeNutzdatenElsterChild, nsmgrBlock, lstbType);
                            // Add Original or Correction DisplayName
                            var displayName = GetDisplayName("lstb", el, schemeElster, nsmgrBlock);
                            ListTaxViews.Add(new ElsterTaxView
                            {
                                Id = Guid.NewGuid(),
                                PrintForm = formularName,
                                Content = docBlock.OuterXml,
                                ViewType = TaxViewType.DruckNT,
                                CompanyName = companyName,
                                DisplayName = lstbType == LstbType.Correction ? displayName + " (Korrektur)" : displayName,
                                SaveName = GetSaveName("lstb", el, schemeElster, nsmgrBlock),
                                SubdirectoryName = subDirectoryName,
                                SendingId = taxCaseId.ToString(),
                                ActionType = actionType,
                                ProtocolXml = !string.IsNullOrEmpty(ProtocolXml) ? ProtocolXml : null
                            });
                        }
                        else
                        {
                            // A storno can not be rejected by the system, a storno-part is placed in same directory as its original part
                            subDirectoryName = GetSubDirectoryNameLstb(nodeNutzdatenElsterChild, _lstbNewNsManager, LstbType.Storno);
                        }
                    }
                }
            }
            AddLstbTaxOverview(formularName, doc, taxCaseId, companyName, schemeElster, nsmgrElster, subDirectoryName, actionType);
        }

        /// <summary>
        /// Check if the LSTB protocol exists for the specific child node (employee) and is rejected by the Elster system
        /// </summary>
        /// <param name="nodeNutzdaten"></param>
        /// <param name="scheme"></param>
        /// <param name="lstbProtocol"></param>
        /// <returns></returns>
        private bool EmployeeProtocolIsRejected(XmlNode nodeNutzdaten, string scheme, ILstbProtocol lstbProtocol)
        {
            // Climbs from the payload two levels up to its Nutzdatenblock and reads the
            // NutzdatenTicket from the header there, which is the key into the protocol. Only a
            // data block in state Rejected returns true. No protocol, no block or any other state
            // returns false. scheme is the Elster prefix with a colon, or null, in line with how
            // the other path strings are built.
            var nodeNutzdatenTicket = nodeNutzdaten.SelectSingleNode($"./../../{scheme}NutzdatenHeader/{scheme}NutzdatenTicket", _lstbNewNsManager);
            string nutzdatenTicket = null;
            if (nodeNutzdatenTicket != null)
            {
                nutzdatenTicket = nodeNutzdatenTicket.InnerText;
            }
            // When protocol exists
            if (lstbProtocol != null)
            {
                // Check the dataBlock and its state (value may be empty!!!)
                ILstbDataBlock lstbDataBlock = lstbProtocol.GetDataBlock(nutzdatenTicket);
                if (null == lstbDataBlock)
                {
                    return false;
                }
                if (lstbDataBlock.State == LstbDataBlockState.Rejected)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the transfer overview over the whole annotated document. Nothing is added when
        /// Path.GetDirectoryName gives null for formularName, or when the document has no
        /// TransferHeader.
        /// </summary>
        private void AddLstbTaxOverview(string formularName, XmlNode doc, Guid taxCaseId, string companyName, string scheme, XmlNamespaceManager nsmgrElster, string subdirectory, PrintActionType actionType)
        {
            string path = Path.GetDirectoryName(formularName);
            if (path == null)
            {
                return;
            }

            if (doc.SelectSingleNode("//" + scheme + "TransferHeader", nsmgrElster) == null)
            {
                return;
            }

            // The overview form is looked up in the same directory as the payload form.
            string formularLSTB = Path.Combine(path, "elsLStBOverview.vmb");
            ElsterTaxView objView = new()
            {
                Id = Guid.NewGuid(),
                PrintForm = formularLSTB,
                Content = doc.OuterXml,
                ViewType = TaxViewType.DruckNT,
                DisplayName = "Übertragungsprotokoll",
                SaveName = "Übertragungsprotokoll",
                SubdirectoryName = subdirectory,
                SendingId = taxCaseId.ToString(),
                CompanyName = companyName,
                ActionType = actionType
            };
            // Inserted at index 0 so the overview comes before the per-employee views.
            ListTaxViews.Insert(0, objView);
        }
        #endregion

        #region Init3 - Überladung für ElsterUpdate

        /// <summary>
        /// Builds PDF, plausibility-error and text views from prepared preview objects for one tax
        /// case. Each entry is inserted at index 0, so the list ends up in reverse order of
        /// dataList. An entry with empty Data can still reach the error and text branches, but
        /// never the PDF branch, which needs a DatenTeil. A null or empty list does nothing, and
        /// XML errors here are not wrapped.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public void Init3(Collection<PreviewObject> dataList, string displayDate, Guid taxCase)
        {
            if (dataList == null || dataList.Count == 0)
            {
                return;
            }

            foreach (var pdo in dataList)
            {
                XmlDocument doc = new XmlDocument();
                if (!string.IsNullOrEmpty(pdo.Data))
                {
                    doc.LoadXml(pdo.Data);
                }
                // Caption is fetched at most once, from the tax case status, and only when a
                // display date is given. A taxCase of Guid.Empty gives the UNDEFINED wording
                // without a server call.
                if (string.IsNullOrEmpty(Caption) && !string.IsNullOrEmpty(displayDate))
                {
                    Caption = GetDisplayCaption(taxCase, displayDate);
                }

                // Empty data leaves both nodes null and skips the namespace probing below. LoadXml
                // is never called with an empty string.
                XmlNode nodeDatenteil = string.IsNullOrEmpty(pdo.Data) ? null : doc.SelectSingleNode("//DatenTeil");
                XmlNode nodeTransferHeader = string.IsNullOrEmpty(pdo.Data) ? null : doc.SelectSingleNode("//TransferHeader");
                XmlNamespaceManager nsmgrElster = new XmlNamespaceManager(doc.NameTable);
                // Both managers share the name table of doc here, because Init3 works on one
                // document without a block copy.
                XmlNamespaceManager nsmgrBlock = new XmlNamespaceManager(doc.NameTable);
                string schemeElster = null;

                if (!string.IsNullOrEmpty(pdo.Data))
                {
                    if (nodeDatenteil == null)
                    {
                        nsmgrElster.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
                        nsmgrBlock.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);

                        schemeElster = ElsterSchemeNameV11 + ":";
                        nodeDatenteil = doc.SelectSingleNode("//" + schemeElster + "DatenTeil", nsmgrElster);
                    }

                    // When schemeElster is still null this repeats the unprefixed TransferHeader
                    // search. With the v11 prefix it searches the qualified form.
                    if (nodeTransferHeader == null)
                    {
                        nodeTransferHeader = doc.SelectSingleNode("//" + schemeElster + "TransferHeader", nsmgrElster);
                    }
                }

                // Plausibility errors carry their error XML in pdo.Pdf, which becomes FehlerXml.
                // Unless the preview supplies a display name, the name is derived as if the
                // payload were an lsta document. The view is save-only.
                if (pdo.ViewType == TaxViewType.PlausibilityError)
                {
                    Caption = ErrorCaption;
                    string datenart = "lsta";
                    string displayname;
                    if (nodeDatenteil != null)
                    {
                        displayname = string.IsNullOrEmpty(pdo.DisplayName) ? GetDisplayName(datenart, nodeDatenteil.FirstChild, schemeElster, nsmgrBlock) : pdo.DisplayName;
                    }
                    else
                    {
                        displayname = string.IsNullOrEmpty(pdo.DisplayName) ? "Fehler" : pdo.DisplayName;
                    }
                    ElsterTaxView obj = new()
                    {
                        Id = Guid.NewGuid(),
                        FehlerXml = pdo.Pdf,
                        ViewType = pdo.ViewType,
                        DisplayName = displayname,
                        SendingId = Guid.Empty.ToString(),
                        ActionType = PrintActionType.SaveOnly
                    };
                    ListTaxViews.Insert(0, obj);
                }
                else if (pdo.ViewType == TaxViewType.Text)
                {
                    // Text errors keep the raw data as content and pass pdo.Pdf on through
                    // ProtocolXml, shown as Displayable.
                    Caption = ErrorCaption;
                    ElsterTaxView obj = new()
                    {
                        Id = Guid.NewGuid(),
                        Content = pdo.Data,
                        ViewType = pdo.ViewType,
                        DisplayName = string.IsNullOrEmpty(pdo.DisplayName) ? "Fehler" : pdo.DisplayName,
                        SendingId = Guid.Empty.ToString(),
                        ActionType = PrintActionType.Displayable,
                        ProtocolXml = pdo.Pdf
                    };
                    ListTaxViews.Insert(0, obj);
                }

                else if (nodeDatenteil != null)
                {
                    // The data kind defaults to lsta. The leading double slash makes the DatenArt
                    // search cover the whole document even though it starts from TransferHeader.
                    // The text is lower-cased so that it matches the literals used by the name
                    // helpers.
                    string art = "lsta";
                    if (nodeTransferHeader != null)
                    {
                        var nodeArt = nodeTransferHeader.SelectSingleNode("//" + schemeElster + "DatenArt", nsmgrElster);
                        if (nodeArt != null)
                        {
                            art = nodeArt.InnerText.ToLower(CultureInfo.CurrentCulture);
                        }
                    }

                    // The first child of DatenTeil is passed to the helpers as the block. If it
                    // has no Nutzdaten child, they return the plain type string for the name and
                    // folder, and an empty company name.
                    var firstChild = nodeDatenteil.FirstChild;
                    if (firstChild != null)
                    {
                        string companyName = GetCompanyName(art, firstChild, schemeElster, nsmgrBlock);
                        string displayname = string.IsNullOrEmpty(pdo.DisplayName) ? GetDisplayName(art, firstChild, schemeElster, nsmgrBlock) : pdo.DisplayName;
                        // For a bilanz entry with its own SaveName, the save name and path from
                        // the preview are used. Otherwise the names come from the XML, and for
                        // lsta and bilanz the display name is appended to the save name as a
                        // suffix.
                        ElsterTaxView obj = new()
                        {
                            Id = Guid.NewGuid(),
                            Content = pdo.Pdf,
                            ViewType = TaxViewType.Pdf,
                            DisplayName = displayname,
                            SaveName = art == "bilanz" && !string.IsNullOrEmpty(pdo.SaveName) ? pdo.SaveName : GetSaveName(art, firstChild, schemeElster, nsmgrBlock, displayname),
                            SubdirectoryName = art == "bilanz" && !string.IsNullOrEmpty(pdo.SaveName) ? pdo.SavePath : GetSubDirectoryName(art, firstChild, schemeElster, nsmgrBlock),
                            SendingId = Guid.Empty.ToString(),
                            ActionType = PrintActionType.SaveOnly,
                            CompanyName = companyName
                        };
                        ListTaxViews.Insert(0, obj);
                    }
                }
            }
        }

        #endregion

        #region Init4 - Überladung für ElsterUpdateOffline

        /// <summary>
        /// Works like Init2, but puts a separate error XML into FehlerXml on every view and keeps
        /// the document GUID as text without parsing it. LSTB error results get a generated error
        /// protocol. Other results are split per Nutzdaten child without the LSTB classification or
        /// Info block that the Init2 path adds. The transfer overview is added only when a
        /// TransferTicket is present. All exceptions are wrapped in TypeInitializationException.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public void Init4(string xmlData, string formularName, string taxtype, string displayDate, object actionType, string fehlerXml)
        {
            try
            {
                if (string.IsNullOrEmpty(taxtype) || string.IsNullOrEmpty(displayDate) || actionType == null || string.IsNullOrEmpty(xmlData))
                {
                    return;
                }

                XmlDocument doc = new XmlDocument();
                if (!xmlData.Contains("<ElsterDaten"))
                {
                    xmlData = "<ElsterDaten>" + xmlData + "</ElsterDaten>";
                }
                doc.LoadXml(xmlData);

                var nodeFirma = doc.SelectSingleNode("//ElsterDaten//Steuerdaten//Verwaltung//LX_Elsa//Firma1");
                string companyName = string.Empty;
                if (nodeFirma != null)
                {
                    companyName = nodeFirma.InnerText;
                }

                Caption = GetDisplayCaption(doc, displayDate);

                var nodeGuid = doc.SelectSingleNode("//ElsterDaten/Steuerdaten/GUID");
                // A missing GUID gives an empty sending id, and any other text is passed on
                // unchanged.
                string sendingId = nodeGuid != null ? nodeGuid.InnerText : string.Empty;
                if (taxtype.ToLower(CultureInfo.CurrentCulture) == "elstamaenlistabh")
                {
                    ListTaxViews.Add(new ElsterTaxView
                    {
                        Id = Guid.NewGuid(),
                        PrintForm = formularName,
                        Content = xmlData,
                        ViewType = TaxViewType.Text,
                        DisplayName = "ELSTAM Änderungsprotokoll",
                        SaveName = "ELSTAM Änderungsprotokoll",
                        FehlerXml = fehlerXml,
                        ActionType = (PrintActionType)actionType,
                        SendingId = sendingId,
                        CompanyName = companyName,
                        ProtocolXml = !string.IsNullOrEmpty(ProtocolXml) ? ProtocolXml : null
                    });
                    return;
                }

                ElsterTaxView objView;
                // Error result: one text view over the whole document, with the form name moved
                // into ProtocolXml.
                if ((PrintActionType)actionType == PrintActionType.Displayable)
                {
                    if (string.IsNullOrEmpty(Caption))
                    {
                        Caption = ErrorCaption;
                    }

                    objView = new ElsterTaxView
                    {
                        Id = Guid.NewGuid(),
                        Content = doc.OuterXml,
                        ViewType = TaxViewType.Text,
                        DisplayName = "Fehlerprotokoll",
                        SaveName = "Fehlerprotokoll",
                        FehlerXml = fehlerXml,
                        ProtocolXml = formularName,
                        ActionType = (PrintActionType)actionType,
                        SendingId = sendingId
                    };

                    // For LSTB the generated error protocol replaces the form name in ProtocolXml.
                    // Guid.Parse throws on an empty or malformed sending id, and the outer catch
                    // wraps that exception.
                    if (taxtype.ToLower(CultureInfo.CurrentCulture) == "lstb")
                    {
                        var errorProtocol = CreateLstbErrorProtocol(xmlData, Guid.Parse(sendingId));
                        objView.ProtocolXml = errorProtocol != null ? errorProtocol.Create() :
                            // if the error protocol could not be created, return an empty string to stop the print prewiev rather than falling into an exception
                            string.Empty;
                    }

                    ListTaxViews.Add(objView);
                    return;
                }

                // docBlock is parsed from the same string as doc and serves as the reusable
                // single-payload template, as in AddTaxViews. Unlike the other two loops, no
                // attributes of the payload are copied here.
                XmlDocument docBlock = new XmlDocument();
                docBlock.LoadXml(xmlData);
                XmlNode nodeDatenTeil = doc.SelectSingleNode("//DatenTeil");
                XmlNode nodeDatenTeilBlock = docBlock.SelectSingleNode("//DatenTeil");
                XmlNamespaceManager nsmgrElster = new XmlNamespaceManager(doc.NameTable);
                XmlNamespaceManager nsmgrBlock = new XmlNamespaceManager(docBlock.NameTable);
                string schemeElster = null;
                if (nodeDatenTeil == null)
                {
                    nsmgrElster.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);
                    nsmgrBlock.AddNamespace(ElsterSchemeNameV11, ElsterSchemeContentV11);

                    schemeElster = ElsterSchemeNameV11 + ":";
                    nodeDatenTeil = doc.SelectSingleNode("//" + schemeElster + "DatenTeil", nsmgrElster);
                    nodeDatenTeilBlock = docBlock.SelectSingleNode("//" + schemeElster + "DatenTeil", nsmgrBlock);
                }

                if (nodeDatenTeil == null)
                {
                    return;
                }

                // Set on each pass, so the overview below gets the folder of the last payload.
                string subdirectory = null;
                string nn = string.Format(CultureInfo.CurrentCulture, "//{0}Nutzdatenblock", schemeElster);
                string nnd = string.Format(CultureInfo.CurrentCulture, "{0}Nutzdaten", schemeElster);
                string nndh = string.Format(CultureInfo.CurrentCulture, "{0}NutzdatenHeader", schemeElster);
                XmlNodeList nodeNntzdatenBlockElster = nodeDatenTeil.SelectNodes(nn, nsmgrElster);
                if (nodeDatenTeilBlock != null && nodeNntzdatenBlockElster != null)
                {
                    foreach (XmlNode nodeNutzdatenblockElster in nodeNntzdatenBlockElster)
                    {
                        XmlNode nodeNutzdatenHeader = nodeNutzdatenblockElster.SelectSingleNode(nndh, nsmgrBlock);
                        XmlNode nodeNutzdatenElster = nodeNutzdatenblockElster.SelectSingleNode(nnd, nsmgrElster);
                        if (nodeNutzdatenElster == null)
                        {
                            continue;
                        }

                        // One view per child node of Nutzdaten, each with its own rebuilt copy of
                        // docBlock.
                        foreach (XmlNode nodeNutzdatenElsterChild in nodeNutzdatenElster.ChildNodes)
                        {
                            nodeDatenTeilBlock.RemoveAll();
                            XmlElement elBlock = docBlock.CreateElement(nodeNutzdatenblockElster.Name, nodeNutzdatenblockElster.NamespaceURI);
                            if (nodeNutzdatenHeader != null)
                            {
                                elBlock.InnerXml = nodeNutzdatenHeader.OuterXml;
                            }
                            nodeDatenTeilBlock.AppendChild(elBlock);

                            XmlElement elNutzdaten = docBlock.CreateElement(nodeNutzdatenElster.Name, nodeNutzdatenElster.NamespaceURI);
                            XmlElement el = docBlock.CreateElement(nodeNutzdatenElsterChild.Name, nodeNutzdatenElsterChild.NamespaceURI);
                            el.InnerXml = nodeNutzdatenElsterChild.InnerXml;
                            elNutzdaten.AppendChild(el);
                            elBlock.AppendChild(elNutzdaten);

                            ElsterTaxView obj = new()
                            {
                                Id = Guid.NewGuid()
                            };
                            if ((PrintActionType)actionType == PrintActionType.Displayable)
                            {
                                obj.Content = FillMsgListFromXml(doc);
                                obj.ViewType = TaxViewType.Text;
                            }
                            else
                            {
                                // The view prints the single-payload copy with the given form, and
                                // picks up the cached ProtocolXml when one is set.
                                obj.PrintForm = formularName;
                                obj.Content = docBlock.OuterXml;
                                obj.ViewType = TaxViewType.DruckNT;
                                obj.ProtocolXml = !string.IsNullOrEmpty(ProtocolXml) ? ProtocolXml : null;
                            }
                            obj.CompanyName = companyName;
                            obj.DisplayName = GetDisplayName(taxtype, el, schemeElster, nsmgrBlock);
                            obj.SaveName = GetSaveName(taxtype, el, schemeElster, nsmgrBlock);
                            // The folder comes from GetSubDirectoryName. For the lower-case types
                            // it recognizes, this gives the year-based folder instead of the
                            // upper-cased type that AddTaxViews uses.
                            obj.SubdirectoryName = GetSubDirectoryName(taxtype, el, schemeElster, nsmgrBlock);
                            subdirectory = obj.SubdirectoryName;
                            obj.FehlerXml = fehlerXml;
                            obj.SendingId = sendingId;
                            obj.ActionType = (PrintActionType)actionType;

                            ListTaxViews.Add(obj);
                        }
                    }
                }

                // The overview needs both a directory for the form and a non-empty TransferTicket.
                // The ticket path is relative to TransferHeader, while the header itself is
                // searched anywhere in the document.
                if (taxtype.ToLower(CultureInfo.CurrentCulture) == "lstb")
                {
                    string path = Path.GetDirectoryName(formularName);
                    if (path != null)
                    {
                        var nodeTransferHeader = doc.SelectSingleNode("//" + schemeElster + "TransferHeader", nsmgrElster);
                        string xpathTransferTicket = string.Format(CultureInfo.CurrentCulture, "{0}TransferTicket", schemeElster);
                        string transferTicket = null;
                        if (nodeTransferHeader != null)
                        {
                            var node = nodeTransferHeader.SelectSingleNode(xpathTransferTicket, nsmgrElster);
                            if (node != null)
                            {
                                transferTicket = node.InnerText;
                            }
                        }
                        if (!string.IsNullOrEmpty(transferTicket))
                        {
                            string formularLSTB = Path.Combine(path, "elsLStBOverview.vmb");
                            objView = new()
                            {
                                Id = Guid.NewGuid(),
                                PrintForm = formularLSTB,
                                Content = doc.OuterXml,
                                ViewType = TaxViewType.DruckNT,
                                DisplayName = "Übertragungsprotokoll",
                                SaveName = "Übertragungsprotokoll",
                                SubdirectoryName = subdirectory,
                                FehlerXml = fehlerXml,
                                SendingId = sendingId,
                                CompanyName = companyName,
                                ActionType = (PrintActionType)actionType
                            };
                            // Inserted first, ahead of the per-payload views.
                            ListTaxViews.Insert(0, objView);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new TypeInitializationException("Tallatix.Elster.DataServer", ex);
            }
        }

        /// <summary>
        /// the lstb error protocol
        /// </summary>
        private LstbErrorProtocol CreateLstbErrorProtocol(string xmlData, Guid taxCaseId)
        {
            // Builds the LSTB error protocol from the sending XML, the tax year on the server and
            // the stored protocol. A null sending from the factory gives null. Fetching the
            // protocol also stores it in ProtocolXml, so views built later on this instance carry
            // it too.
            int taxYear = DataServerProvider.GetYear(DataServer, taxCaseId);
            ILstbSending sending = LstbSendingFactory.Generate(xmlData, taxYear);
            if (null == sending)
            {
                return null;
            }

            if (string.IsNullOrEmpty(ProtocolXml))
            {
                ProtocolXml = DataServerProvider.GetProtocol(DataServer, taxCaseId);
            }
            ILstbProtocol protocol = LstbProtocolProvider.Create(ProtocolXml).Protocol;
            // An error protocol is only built for rejected or partially accepted transfers. Any
            // other state returns null, and the caller then shows an empty protocol.
            if (null == protocol || (protocol.State != LstbProtocolState.Rejected && protocol.State != LstbProtocolState.PartiallyAccepted))
            {
                return null;
            }

            return new (sending, protocol);
        }

        /// <summary>
        /// Liste für Datanview erstellen
        /// </summary>
        /// <param name="doc"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static List<DetailsModel> FillMsgListFromXml(XmlDocument doc)
        {
            // Turns the first Result/StatusTextLog into coloured lines for a text view. For each
            // Entry, the lines are: each Line of its Message, the Methode line, an empty spacer,
            // and the ReturnCode if present. An Entry without a Message adds nothing, not even the
            // method line. A missing Result gives a single red line; a Result without
            // StatusTextLog or entries gives an empty list. Any exception appends the red line to
            // whatever was collected.
            List<DetailsModel> lstDetails = new List<DetailsModel>();
            try
            {
                // Result is searched anywhere in the document; the deeper steps are relative child
                // paths.
                string nodeName = string.Format(CultureInfo.CurrentCulture, "//{0}", ElsnodeResult);
                var nodeResult = doc.SelectSingleNode(nodeName);
                if (nodeResult != null)
                {
                    nodeName = string.Format(CultureInfo.CurrentCulture, "{0}", ElsdatResultStatustextLog);
                    var nodeStatustextLog = nodeResult.SelectSingleNode(nodeName);
                    if (nodeStatustextLog != null)
                    {
                        nodeName = string.Format(CultureInfo.CurrentCulture, "{0}", ElsdatResultEntry);
                        var nodelistEntry = nodeStatustextLog.SelectNodes(nodeName);
                        if (nodelistEntry != null && nodelistEntry.Count > 0)
                        {
                            // add all at once:
                            foreach (XmlNode nodeEntry in nodelistEntry)
                            {
                                // Methode zusammensetzen
                                string messageMethod = string.Empty;
                                var nodeEntryIssuedby = nodeEntry.SelectSingleNode(ElsdatResultStatustextIssuedby);
                                if (nodeEntryIssuedby != null)
                                {
                                    messageMethod = string.Format(CultureInfo.CurrentCulture, "Methode: {0}", nodeEntryIssuedby.InnerText);
                                }

                                // Nachricht zusammensetzen
                                var nodeEntryMessage = nodeEntry.SelectSingleNode(ElsdatResultStatustextMessage);
                                if (nodeEntryMessage != null)
                                {
                                    var nodelistMsgLine = nodeEntryMessage.SelectNodes(ElsdatResultStatustextLine);
                                    if (nodelistMsgLine != null && nodelistMsgLine.Count > 0)
                                    {
                                        // Formatting with {0} leaves each line text unchanged.
                                        IEnumerable<string> enumMsgLines = nodelistMsgLine.Cast<XmlNode>()
                                            .Select(nodeLine => string.Format(CultureInfo.CurrentCulture, "{0}", nodeLine.InnerText));
                                        // A line containing Ursache followed by a colon is
                                        // replaced by the red MissingResults text; all other lines
                                        // stay black. Example: a message of two lines, the second
                                        // holding that marker, gives one black line followed by
                                        // one red line.
                                        lstDetails.AddRange(enumMsgLines.Select(msg =>
                                        {
                                            if (msg.Contains("Ursache: "))
                                            {
                                                return new DetailsModel
                                                {
                                                    Text = MissingResults,
                                                    Color = Color.Red
                                                };
                                            }

                                            return new DetailsModel
                                            {
                                                Text = msg,
                                                Color = Color.Black
                                            };
                                        }));
                                    }

                                    lstDetails.Add(new DetailsModel
                                    {
                                        Text = messageMethod,
                                        Color = Color.Black
                                    });

                                    lstDetails.Add(new DetailsModel
                                    {
                                        Text = string.Empty,
                                        Color = Color.Black
                                    });

                                    var nodeReturnCode = nodeEntryMessage.SelectSingleNode(ElsdatResultStatustextReturnCode);
                                    if (nodeReturnCode != null)
                                    {
                                        lstDetails.Add(new DetailsModel
                                        {
                                            Text = nodeReturnCode.InnerText,
                                            Color = Color.Black
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    lstDetails.Add(new DetailsModel
                    {
                        Text = MissingResults,
                        Color = Color.Red
                    });
                }
            }
            catch (Exception)
            {
                lstDetails.Add(new DetailsModel
                {
                    Text = MissingResults,
                    Color = Color.Red
                });
            }
            return lstDetails;
        }

        #endregion

        #region Load

        /// <summary>
        /// Controls liste laden
        /// </summary>
        /// <param name="guidListIn"></param>
        public void Load(string guidListIn)
        {
            // Accepts either a bare GUID or XML holding GUID elements at any depth. A bare GUID is
            // first wrapped into a small document, so both forms take the same path. Elements
            // whose text is not a GUID are skipped, and malformed XML makes LoadXml throw. Each
            // valid id appends one view built from the data server, in document order.
            if (guidListIn == null)
            {
                throw new ArgumentNullException("guidListIn");
            }
            Guid tempguid;
            string xmlGuidlist = guidListIn;
            if (Guid.TryParse(guidListIn, out tempguid))
            {
                xmlGuidlist = "<guidListIn><GUID>" + guidListIn + "</GUID></guidListIn>";
            }
            XmlDocument guidListDoc = new XmlDocument();
            guidListDoc.LoadXml(xmlGuidlist);
            XmlNodeList guidNodeList = guidListDoc.SelectNodes("//GUID");
            if (guidNodeList == null)
            {
                return;
            }
            foreach (XmlNode guidNode in guidNodeList)
            {
                Guid taxCaseId;
                if (Guid.TryParse(guidNode.InnerText, out taxCaseId))
                {
                    ElsterTaxView objView = CreateTaxView(taxCaseId);
                    ListTaxViews.Add(objView);
                }
            }
        }

        /// <summary>
        /// Edit Guid 
        /// </summary>
        public void Load(Collection<Guid> guidList)
        {
            // A null collection does nothing; the string overload throws instead. Duplicate ids
            // produce duplicate views that share the same Id.
            if (guidList == null)
            {
                return;
            }

            foreach (Guid taxCaseId in guidList)
            {
                ElsterTaxView objView = CreateTaxView(taxCaseId);
                ListTaxViews.Add(objView);
            }
        }

        /// <summary>
        /// Load binary data for a specific taxCaseId.
        /// </summary>
        private ElsterTaxView CreateTaxView(Guid taxCaseId)
        {
            // sendingId for all cases
            string sendingId = taxCaseId.ToString();
            // Builds one view for a stored tax case, using the case id as the view Id. Metadata
            // comes from the data server, and the save name has the form TaxType_period_ddMMyyyy
            // with the current date. For example, a USTVA case with code 41 and year Y gives
            // USTVA_I. Quartal Y_ followed by the date. The status then selects the content: text
            // for accepted cases, PDF or protocol bytes for the other listed states, and nothing
            // for statuses not listed.
            ElsterTaxView objView = new()
            {
                Id = taxCaseId,
                SendingId = sendingId
            };

            // The tax type is read before the try block, so GetZeitraum and GetPrintForm below
            // still have it if the block stops early.
            TaxType taxType = DataServerProvider.GetTaxType(DataServer, taxCaseId);
            StatusIDs status = StatusIDs.UNDEFINED;
            string strCode = string.Empty;
            int strJahr = 0;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(taxType);

                status = DataServerProvider.GetStatus(DataServer, taxCaseId);
                strCode = DataServerProvider.GetCodeAsString(DataServer, taxCaseId);
                strJahr = DataServerProvider.GetYear(DataServer, taxCaseId);
                objView.CompanyName = DataServerProvider.GetCompany(DataServer, taxCaseId);
                // The folder is the enum name and the year, for example LSTA followed by the year.
                objView.SubdirectoryName = string.Format(CultureInfo.CurrentCulture, "{0} {1}", taxType, strJahr);

                objView.ActionType = PrintActionType.Display;
                string strZeitraum = GetZeitraum(taxType, strCode, strJahr);
                sb.AppendFormat("_{0}_", strZeitraum);
                sb.Append(DateTime.Today.ToString("ddMMyyyy", CultureInfo.CurrentCulture));
                objView.SaveName = sb.ToString();
            }
            catch (OutOfMemoryException)
            {
                // Only OutOfMemoryException is caught. Status, code and year then keep their
                // defaults, UNDEFINED, empty and 0, and the method carries on with them.
                string s = string.Format("OutOfMem: {0}", MethodInfo.GetCurrentMethod().Name);
                Log.Trace(s.Substring(0, Math.Min(30, s.Length)));
            }

            // The display name is the period text alone, for example a month name and the year for
            // codes 1 to 12.
            objView.DisplayName = GetZeitraum(taxType, strCode, strJahr);
            // The form is chosen with the action type at this point, normally Display. Later
            // changes from the preview flag and the status switch do not change which form file is
            // used.
            objView.PrintForm = GetPrintForm(taxType, strJahr, objView.ActionType);

            // Preview cases are save-only. The status switch below can still overwrite this; an
            // accepted case, for example, becomes Displayable.
            if (DataServerProvider.IsPreview(DataServer, taxCaseId))
            {
                objView.ActionType = PrintActionType.SaveOnly;
            }

            // Caption is set once per instance, from the first case loaded. The delivery date is
            // formatted in the 14-character form that GetDisplayDateString parses, and a missing
            // date shows DateTime.MinValue in the caption.
            if (string.IsNullOrEmpty(Caption))
            {
                DateTime? dateDelivered = DataServerProvider.GetDateDelivered(DataServer, taxCaseId);
                Caption = GetDisplayCaption(taxCaseId, dateDelivered.HasValue ? dateDelivered.Value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) : string.Empty);
            }
            // Statuses not listed keep the action type from above and get no content.
            switch (status)
            {
                case StatusIDs.SENT_AND_ACCEPTED:
                case StatusIDs.SENT_AND_ACCEPTED_WITH_COPY:
                    // text mit meldungen holen, anzeigen, dann return
                    objView.ActionType = PrintActionType.Displayable;
                    PrepareText(sendingId, objView);
                    break;
                case StatusIDs.CREATED:
                case StatusIDs.RECOVERED:
                    // pdf laden, anzeigen, drucken oder speichern
                    objView.ActionType = PrintActionType.SaveOnly;
                    PreparePdf(sendingId, objView);
                    break;
                case StatusIDs.UNDEFINED:
                case StatusIDs.SENT:
                case StatusIDs.SENT_AND_NOT_ACCEPTED:
                case StatusIDs.SENT_WITH_RESTRICTIONS:
                case StatusIDs.SENT_AND_ACCEPTED_WITH_COPY_WITH_RESTRICTIONS:
                    PreparePdf(sendingId, objView);
                    break;
            }

            return objView;
        }

        /// <summary>
        /// Prepares text.
        /// </summary>
        /// <param name="guid">The GUID.</param>
        /// <param name="obj">The obj.</param>
        protected void PrepareText(string guid, ElsterTaxView obj)
        {
            // Fills the view with the stored Result field as raw text; a null view is ignored. No
            // message list is built here, unlike the Init4 error path.
            if (obj == null)
            {
                return;
            }

            obj.ViewType = TaxViewType.Text;
            string strResult;
            DataServer.GetField(guid, ElsnodeResult, out strResult);
            obj.Content = strResult;
        }

        /// <summary>
        /// Prepares the PDF.
        /// </summary>
        /// <param name="guid">The GUID.</param>
        /// <param name="obj">The obj.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected void PreparePdf(string guid, ElsterTaxView obj)
        {
            // Prefers the stored PdfProtocol2 field. It falls back to the printable protocol when
            // that field is blank or reading it throws. The chosen text is stored as UTF-8 bytes.
            // The Pdf view type set here is replaced by DruckNT in the fallback.
            if (obj == null)
            {
                return;
            }

            string pdfProtocol2 = string.Empty;
            obj.ViewType = TaxViewType.Pdf;
            try
            {
                DataServer.GetField(guid, "PdfProtocol2", out pdfProtocol2);
            }
            catch
            {
                // ignored
            }
            if (string.IsNullOrWhiteSpace(pdfProtocol2))
            {
                PrepareDruckNT(guid, obj);
                return;
            }
            UTF8Encoding encoding = new UTF8Encoding();
            obj.Content = encoding.GetBytes(pdfProtocol2);
        }
        /// <summary>
        /// Prepares the DruckNT.
        /// </summary>
        /// <param name="guid">The GUID.</param>
        /// <param name="obj">The obj.</param>
        protected void PrepareDruckNT(string guid, ElsterTaxView obj)
        {
            // Loads the stored protocol XML for the print form and stores it as UTF-8 bytes. For
            // LSTB cases the text first passes through the transformer. Only if the result is
            // blank is the protocol requested a second time through GetData.
            if (obj == null)
            {
                return;
            }

            obj.ViewType = TaxViewType.DruckNT;
            string protocol;
            DataServer.GetField(guid, "Protocol", out protocol);
            TaxType taxType = default;
            string hint = null;
            // The tax type is read directly from the server here, separately from the type read in
            // CreateTaxView.
            DataServer.GetTaxType(guid, ref taxType, ref hint);
            if (taxType == TaxType.LSTB)
            {
                // For backward compatability only!
                // This fixes the problem that old datatransfers can not be printed
                // because the ProtokollXML only contains a error message for namespace V3.
                // The NS V3 is not supported by the updated PDF templates ELS 5.2.x
                protocol = LstbProtocolTransformer.TransformFromV3ToV6ForNamespaceV11(protocol);
            }
            if (string.IsNullOrWhiteSpace(protocol))
            {
                string dataResult = null;
                DataServer.GetData(DataProviderActionType.GetProtokollXml, guid, out dataResult, "", out protocol);
            }

            UTF8Encoding encodingDruckNT = new UTF8Encoding();
            obj.Content = encodingDruckNT.GetBytes(protocol);
        }

        /// <summary>
        /// Zeitraum bestimmen
        /// </summary>
        /// <param name="taxType"></param>
        /// <param name="strCode"></param>
        /// <param name="strJahr"></param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static string GetZeitraum(TaxType taxType, string strCode, int strJahr)
        {
            // LSTB?
            if (taxType == TaxType.LSTB)
            {
                // Turns a period code and a year into readable text. For LSTB the code is
                // left-padded to eight digits and its last two digits are taken as the month. For
                // example, code 305 becomes 00000305, month 5, which gives the fifth month name of
                // the current culture and the year. If those digits fall outside 1 to 12, the
                // result is unbekannt.
                strCode = strCode.PadLeft(8, '0');
                // Jahreslohnsteuerbescheinigung:
                if (strCode == "01013112")
                {
                    return $"{strJahr}";
                }

                int month = int.Parse(strCode.Substring(6), CultureInfo.CurrentCulture);
                if (month is >= 1 and <= 12)
                {
                    DateTimeFormatInfo dtfi = DateTimeFormatInfo.GetInstance(CultureInfo.CurrentCulture);
                    if (dtfi != null)
                    {
                        return dtfi.MonthNames[month - 1] + " " + strJahr;
                    }
                }
            }
            else
            {
                int strMonth;
                try
                {
                    // For other tax types, a code that does not parse is returned unchanged
                    // instead of unbekannt.
                    strMonth = int.Parse(strCode, CultureInfo.CurrentCulture);
                }
                catch (Exception)
                {
                    return strCode;
                }

                // Monate?
                if (strMonth is >= 1 and <= 12)
                {
                    // Codes 1 to 12 are months; for example, 3 gives the third month name of the
                    // current culture followed by the year.
                    DateTimeFormatInfo dtfi = DateTimeFormatInfo.GetInstance(CultureInfo.CurrentCulture);
                    if (dtfi != null)
                    {
                        return dtfi.MonthNames[strMonth - 1] + " " + strJahr;
                    }
                }
                // Quartale?
                if (strMonth is >= 41 and <= 44)
                {
                    // Codes 41 to 44 are quarters; for example, 43 gives III. Quartal followed by
                    // the year.
                    return Roemisch[strMonth - 41] + ". Quartal " + strJahr;
                }
                // Jahreserklärung?
                if (strMonth == 19)
                {
                    return strJahr.ToString();
                }
                // Zusammenfassende Meldung
                if (taxType == TaxType.ZM && strMonth is >= 51 and <= 54)
                {
                    // Codes 51 to 54 count only for ZM and map to fixed two-month spans. For any
                    // other type they fall through to unbekannt.
                    switch (strMonth)
                    {
                        case 51:
                            return "Jan-Feb " + strJahr;
                        case 52:
                            return "April-Mai " + strJahr;
                        case 53:
                            return "Juli-Aug " + strJahr;
                        case 54:
                            return "Okt-Nov " + strJahr;
                        default:
                            return "unbekannt";
                    }
                }
            }
            return "unbekannt";
        }

        /// <summary>
        /// gets the print form
        /// </summary>
        /// <param name="taxtype">the tax type</param>
        /// <param name="taxYear">the tax year</param>
        /// <param name="actionType">the action type</param>
        /// <returns>the absolute path or empty</returns>
        protected static string GetPrintForm(TaxType taxtype, int taxYear, PrintActionType actionType)
        {
            // init
            string printForm = string.Empty;

            // Resolves the print form file from a directory stored in the local machine registry.
            // It returns an empty string for TaxType.None, for a missing or nonexistent directory,
            // for action types other than SaveOnly, Display or Displayable, and when no file
            // exists. A year-specific file is preferred: for USTVA and year Y it tries elsUStVA,
            // then Y, then .vmb, before elsUStVA.vmb. A tax year of 0 is replaced by the current
            // local year.
            if (taxtype == TaxType.None)
            {
                return printForm;
            }

            DateTime actualLocalTime = DateTime.Now;
            int actualLocalYear = actualLocalTime.Year;
            if (taxYear == 0)
            {
                taxYear = actualLocalYear;
            }
            string strYear = taxYear.ToString(CultureInfo.InvariantCulture);

            string pathForm = RegUtil.GetRegString("HKEY_LOCAL_MACHINE\\SOFTWARE\\Tallatix\\Elektronische Steueranmeldung\\Verzeichnisse\\Formulare");
            if (string.IsNullOrEmpty(pathForm))
            {
                return printForm;
            }
            if (!Directory.Exists(pathForm))
            {
                return printForm;
            }
            string filenameTemplate = string.Empty;
            switch (actionType)
            {
                case PrintActionType.SaveOnly:
                case PrintActionType.Display:
                    switch (taxtype)
                    {
                        case TaxType.USTVA:
                            filenameTemplate = Path.Combine(pathForm, "elsUStVA");
                            break;
                        case TaxType.LSTA:
                            filenameTemplate = Path.Combine(pathForm, "elsLStA");
                            break;
                        case TaxType.LSTB:
                            filenameTemplate = Path.Combine(pathForm, "elsLStB");
                            break;
                        case TaxType.USTDV:
                            filenameTemplate = Path.Combine(pathForm, "elsUStDV");
                            break;
                        case TaxType.ESTE:
                            filenameTemplate = Path.Combine(pathForm, "elsEstE");
                            break;
                        case TaxType.ZM:
                            filenameTemplate = Path.Combine(pathForm, "elsZm");
                            break;
                        case TaxType.EBILANZ:
                            filenameTemplate = Path.Combine(pathForm, "elsEbilanz");
                            break;
                        case TaxType.EUER:
                            filenameTemplate = Path.Combine(pathForm, "elsEueR");
                            break;
                        case TaxType.ELSTAMAN:
                            filenameTemplate = Path.Combine(pathForm, "elsElstamMeldung");
                            break;
                        case TaxType.ELSTAMAB:
                            filenameTemplate = Path.Combine(pathForm, "elsElstamMeldung");
                            break;
                        case TaxType.ELSTAMUM:
                            filenameTemplate = Path.Combine(pathForm, "elsElstamMeldung");
                            break;
                        case TaxType.ELSTAMAENLISTABH:
                            filenameTemplate = Path.Combine(pathForm, "elsElstamListe");
                            break;
                        case TaxType.USTE:
                            filenameTemplate = Path.Combine(pathForm, "elsUStE");
                            break;
                    }
                    break;
                // Displayable results use the generic protocol form, whatever the tax type.
                case PrintActionType.Displayable:
                    filenameTemplate = Path.Combine(pathForm, "elsprot");
                    break;
                default:
                    return printForm;
            }

            // The year-specific file wins when both exist; the plain template file is the second
            // choice.
            string filenameTaxYear = filenameTemplate + strYear + ".vmb";
            if (File.Exists(filenameTaxYear))
            {
                return filenameTaxYear;
            }
            string filename = filenameTemplate + ".vmb";
            if (File.Exists(filename))
            {
                return filename;
            }

            return printForm;
        }

        /// <summary>
        /// Gets the name of the display.
        /// </summary>
        /// <param name="taxtype">The taxtype.</param>
        /// <param name="nodeNutzdaten">The node nutzdaten.</param>
        /// <param name="scheme">The Elster scheme of the node taxcollection.</param>
        /// <param name="nms">The nms.</param>
        /// <returns></returns>
        private string GetDisplayName(string taxtype, XmlNode nodeNutzdaten, string scheme, XmlNamespaceManager nms)
        {
            // Dispatches on the lower-case tax type. Matching is case-sensitive, so any other
            // spelling or type returns the tax type string itself.
            switch (taxtype)
            {
                case "lstb":
                    return GetDisplayNameLstb(nodeNutzdaten, nms);
                case "lsta":
                case "ustva":
                case "ustdv":
                case "euer":
                case "zm":
                    return GetDisplayNameLsta(taxtype, nodeNutzdaten, scheme, nms);
            }
            return taxtype;
        }

        /// <summary>
        /// Gets the display name lstb.
        /// </summary>
        /// <param name="nodeNutzdaten">The node nutzdaten.</param>
        /// <param name="nms">The nms.</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private string GetDisplayNameLstb(XmlNode nodeNutzdaten, XmlNamespaceManager nms)
        {
            // Finds the Lohnsteuerbescheinigung element by probing namespaces, then returns the
            // family name, a comma and the first name, or only the family name when there is no
            // first name. It returns empty when nothing matches. Probing adds prefixes to the
            // manager passed in, so they stay registered for later calls that use it.
            string displayName = string.Empty;

            try
            {
                StringBuilder sb = new StringBuilder();
                string scheme = "";
                if (nodeNutzdaten != null)
                {
                    XmlNode node = null;

                    #region New and old versions of namespaces are handled

                    // Newest first: from next year down to 2022, with versions 01 and 02 for each
                    // year. The first match ends both loops and leaves scheme set to that prefix
                    // plus a colon.
                    int currentYear = DateTime.Now.Year + 1;

                    //2. and newer namespaces
                    for (int elsterschemeVersion = currentYear; elsterschemeVersion >= 2022; elsterschemeVersion--)
                    {
                        for (int lstbNamespaceVersion = 1; lstbNamespaceVersion <= 2; lstbNamespaceVersion++)
                        {
                            string schemecontent = string.Format(ElsterSchemeContentLstbTemplate, elsterschemeVersion.ToString(@"d4"), lstbNamespaceVersion.ToString(@"d2"));
                            string schemename = string.Format(ElsterSchemeNameLstbTemplate, elsterschemeVersion.ToString(@"d4"), lstbNamespaceVersion.ToString(@"d2"));
                            scheme = schemename + ":";
                            nms.AddNamespace(schemename, schemecontent);
                            // Searching from the parent finds the payload when it is itself the
                            // certificate element. The second search covers a certificate one
                            // level below it.
                            if (nodeNutzdaten.ParentNode != null)
                            {
                                node = nodeNutzdaten.ParentNode.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}Lohnsteuerbescheinigung", scheme), nms);
                            }
                            if (node == null)
                            {
                                node = nodeNutzdaten.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}Lohnsteuerbescheinigung", scheme), nms);
                            }

                            if (node != null)
                            {
                                break;
                            }
                        }

                        if (node != null)
                        {
                            break;
                        }
                    }

                    //old versions deprecated for a few years now (don't have neither Stornos nor Corrections)
                    if (node == null)
                    {

                        // Deprecated range: year codes 10 to 21, each with versions 1 and 2. The
                        // prefix is scheme plus the four-digit value of 100 times the year code
                        // plus the version; for example, 15 and 2 give scheme1502, bound to the
                        // URI for 2015 and version 02. Existing bindings are left as they are, so
                        // repeated calls do not add them again.
                        currentYear = 21;
                        for (int elsterschemeVersion = 10; elsterschemeVersion <= currentYear; elsterschemeVersion++)
                        {
                            for (int lstbNamespaceVersion = 1; lstbNamespaceVersion <= 2; lstbNamespaceVersion++)
                            {
                                int nms1 = 100 * elsterschemeVersion + lstbNamespaceVersion;
                                scheme = "scheme" + nms1.ToString(@"d4", CultureInfo.CurrentCulture);
                                string schemecontent = string.Format(CultureInfo.CurrentCulture, ElsterSchemeContentLstbTemplateDeprecated, (2000 + elsterschemeVersion).ToString(@"d4", CultureInfo.CurrentCulture), lstbNamespaceVersion.ToString(@"d2", CultureInfo.CurrentCulture));
                                if (string.IsNullOrEmpty(nms.LookupNamespace(scheme)))
                                {
                                    nms.AddNamespace(scheme, schemecontent);
                                }
                                scheme += ":";
                                if (nodeNutzdaten.ParentNode != null)
                                {
                                    node = nodeNutzdaten.ParentNode.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}Lohnsteuerbescheinigung", scheme), nms);
                                }
                                if (node == null)
                                {
                                    node = nodeNutzdaten.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}Lohnsteuerbescheinigung", scheme), nms);
                                }
                                if (node != null)
                                {
                                    break;
                                }
                            }

                            if (node != null)
                            {
                                break;
                            }
                        }
                    }
                    #endregion

                    // check that node was found and add name of employee to Document display name
                    if (node != null)
                    {
                        // Paths starting with a double slash search the whole owner document from
                        // its root, not only below node. In the single-payload copies built by the
                        // splitting loops that document holds one employee, so the name found
                        // belongs to this payload.
                        var xpathFamilyName = $"//{scheme}Allgemein/{scheme}Person/{scheme}Familienname/{scheme}Name";
                        XmlNode nodeTemp = node.SelectSingleNode(xpathFamilyName, nms);
                        if (nodeTemp != null)
                        {
                            sb.Append(nodeTemp.InnerText);
                        }

                        xpathFamilyName = $"//{scheme}Allgemein/{scheme}Person/{scheme}Familienname/{scheme}Vorname";
                        nodeTemp = node.SelectSingleNode(xpathFamilyName, nms);
                        if (nodeTemp != null)
                        {
                            sb.Append(string.Format(CultureInfo.CurrentCulture, ", {0}", nodeTemp.InnerText));
                        }
                    }
                }

                displayName = sb.ToString();
            }
            catch (OutOfMemoryException)
            {
                string s = string.Format("OutOfMem: {0}", MethodInfo.GetCurrentMethod().Name);
                Log.Trace(s.Substring(0, Math.Min(30, s.Length)));
            }
            return displayName;
        }

        /// <summary>
        /// Gets the display name lsta.
        /// </summary>
        /// <param name="taxtype">The taxtype.</param>
        /// <param name="nodeNutzdatenBlock">The node nutzdaten block.</param>
        /// <param name="scheme">The node NutzdatenBlock of the Elster scheme.</param>
        /// <param name="nms">The nms.</param>
        /// <returns></returns>
        private static string GetDisplayNameLsta(string taxtype, XmlNode nodeNutzdatenBlock, string scheme, XmlNamespaceManager nms)
        {
            // Looks for Nutzdaten/Anmeldungssteuern below the given block, first with the prefix
            // passed in and then with LSTA namespaces from next year down to 2021. It turns the
            // Jahr and Zeitraum found there into a period through the string GetZeitraum. If
            // nothing matches, the tax type string itself is returned. Only LSTA namespaces are
            // probed here, while the save name and company name helpers also try USTVA.
            if (nodeNutzdatenBlock != null)
            {
                string xpath = string.Format(CultureInfo.CurrentCulture, "{0}Nutzdaten", scheme);
                var nodeNutzdaten = nodeNutzdatenBlock.SelectSingleNode(xpath, nms);
                if (nodeNutzdaten != null)
                {
                    xpath = string.Format(CultureInfo.CurrentCulture, "{0}Anmeldungssteuern", scheme);
                    var node = nodeNutzdaten.SelectSingleNode(xpath, nms);
                    if (node == null)
                    {
                        int currentYear = DateTime.Now.Year + 1;
                        for (int elsterschemeVersion = currentYear; elsterschemeVersion >= 2021; elsterschemeVersion--)
                        {
                            string schemecontent = string.Format(ElsterSchemeContentLstaTemplate, elsterschemeVersion.ToString(@"d4"));
                            string schemename = string.Format(ElsterSchemeNameLstaTemplate, elsterschemeVersion.ToString(@"d4"));
                            scheme = schemename + ":";
                            xpath = string.Format(CultureInfo.CurrentCulture, "{0}Anmeldungssteuern", scheme);
                            nms.AddNamespace(schemename, schemecontent);
                            node = nodeNutzdaten.SelectSingleNode(xpath, nms);
                            if (node != null)
                            {
                                break;
                            }
                        }
                    }
                    if (node != null)
                    {
                        string strJahr = string.Empty;
                        string strCode = string.Empty;
                        // The leading double slash makes the Jahr and Zeitraum searches cover the
                        // whole document.
                        xpath = string.Format(CultureInfo.CurrentCulture, "//{0}Jahr", scheme);
                        var node2 = node.SelectSingleNode(xpath, nms);
                        if (node2 != null)
                        {
                            strJahr = node2.InnerText;
                        }
                        xpath = string.Format(CultureInfo.CurrentCulture, "//{0}Zeitraum", scheme);
                        node2 = node.SelectSingleNode(xpath, nms);
                        if (node2 != null)
                        {
                            strCode = node2.InnerText;
                        }
                        return GetZeitraum(taxtype, strCode, strJahr);
                    }
                }
            }
            return taxtype;
        }
        /// <summary>
        /// Gets the name of the save.
        /// </summary>
        /// <param name="taxtype">The taxtype.</param>
        /// <param name="nodeNutzdaten">The node nutzdaten.</param>
        /// <param name="scheme">The Elster cheme to be used.</param>
        /// <param name="nms">The nms.</param>
        /// <param name="suffix">Text to be added to the name for Lsta and Bilanz.</param>
        /// <returns>filename</returns>
        private string GetSaveName(string taxtype, XmlNode nodeNutzdaten, string scheme, XmlNamespaceManager nms, string suffix = null)
        {
            // Routes to the LSTB builder or the generic one. The suffix is passed on only for lsta
            // and bilanz, and unrecognized types return the tax type string.
            switch (taxtype)
            {
                case "lstb":
                    return GenerateSaveNameLstb(nodeNutzdaten, nms);
                case "lsta":
                case "bilanz":
                    return GenerateSaveName(taxtype, nodeNutzdaten, scheme, nms, suffix);
                case "euer":
                case "ustva":
                case "ustdv":
                case "zm":
                    return GenerateSaveName(taxtype, nodeNutzdaten, scheme, nms);
            }
            return taxtype;
        }

        /// <summary>
        /// Generates the name of the save name lstb.
        /// </summary>
        /// <param name="nodeNutzdaten">The node nutzdaten.</param>
        /// <param name="nms">The nms.</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private string GenerateSaveNameLstb(XmlNode nodeNutzdaten, XmlNamespaceManager nms)
        {
            // Uses the same namespace probing as GetDisplayNameLstb and builds LSTB_year_, then
            // the family name, a comma, the first name and an underscore, followed by the current
            // date as ddMMyyyy. Parts whose nodes are missing are left out; without a first name
            // the date follows the family name with no separator. If no certificate element is
            // found, the name is empty.
            string saveName = string.Empty;

            try
            {
                StringBuilder sb = new StringBuilder();
                string scheme = "";
                if (nodeNutzdaten != null)
                {
                    XmlNode node = null;

                    #region New and old versions of namespaces are handled

                    int currentYear = DateTime.Now.Year + 1;

                    //2. and newer namespaces
                    for (int elsterschemeVersion = currentYear; elsterschemeVersion >= 2022; elsterschemeVersion--)
                    {
                        for (int lstbNamespaceVersion = 1; lstbNamespaceVersion <= 2; lstbNamespaceVersion++)
                        {
                            string schemecontent = string.Format(ElsterSchemeContentLstbTemplate, elsterschemeVersion.ToString(@"d4"), lstbNamespaceVersion.ToString(@"d2"));
                            string schemename = string.Format(ElsterSchemeNameLstbTemplate, elsterschemeVersion.ToString(@"d4"), lstbNamespaceVersion.ToString(@"d2"));
                            scheme = schemename + ":";
                            nms.AddNamespace(schemename, schemecontent);
                            if (nodeNutzdaten.ParentNode != null)
                            {
                                node = nodeNutzdaten.ParentNode.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}Lohnsteuerbescheinigung", scheme), nms);
                            }
                            if (node == null)
                            {
                                node = nodeNutzdaten.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}Lohnsteuerbescheinigung", scheme), nms);
                            }

                            if (node != null)
                            {
                                break;
                            }
                        }

                        if (node != null)
                        {
                            break;
                        }
                    }

                    //old versions deprecated for a few years now (don't have neither Stornos nor Corrections)
                    if (node == null)
                    {

                        currentYear = 21;
                        for (int elsterschemeVersion = 10; elsterschemeVersion <= currentYear; elsterschemeVersion++)
                        {
                            for (int lstbNamespaceVersion = 1; lstbNamespaceVersion <= 2; lstbNamespaceVersion++)
                            {
                                int nms1 = 100 * elsterschemeVersion + lstbNamespaceVersion;
                                scheme = "scheme" + nms1.ToString(@"d4", CultureInfo.CurrentCulture);
                                string schemecontent = string.Format(CultureInfo.CurrentCulture, ElsterSchemeContentLstbTemplateDeprecated, (2000 + elsterschemeVersion).ToString(@"d4", CultureInfo.CurrentCulture), lstbNamespaceVersion.ToString(@"d2", CultureInfo.CurrentCulture));
                                if (string.IsNullOrEmpty(nms.LookupNamespace(scheme)))
                                {
                                    nms.AddNamespace(scheme, schemecontent);
                                }
                                scheme += ":";
                                if (nodeNutzdaten.ParentNode != null)
                                {
                                    node = nodeNutzdaten.ParentNode.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}Lohnsteuerbescheinigung", scheme), nms);
                                }
                                if (node == null)
                                {
                                    node = nodeNutzdaten.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}Lohnsteuerbescheinigung", scheme), nms);
                                }
                                if (node != null)
                                {
                                    break;
                                }
                            }

                            if (node != null)
                            {
                                break;
                            }
                        }
                    }

                    #endregion
                    //check that node was found, add all relevant Attributes for the Filename
                    if (node != null)
                    {
                        // jahr is read only as an unprefixed attribute of Dauer.
                        // GetSubDirectoryNameLstb also tries the prefixed form; this method does
                        // not.
                        string xpathJahr = string.Format(CultureInfo.CurrentCulture, "//{0}Dauer/@jahr", scheme);
                        XmlNode node2 = node.SelectSingleNode(xpathJahr, nms);
                        if (node2 != null)
                        {
                            sb.AppendFormat("LSTB_{0}_", node2.InnerText);
                        }

                        var xpathFamilyName = $"//{scheme}Allgemein/{scheme}Person/{scheme}Familienname/{scheme}Name";
                        node2 = node.SelectSingleNode(xpathFamilyName, nms);
                        if (node2 != null)
                        {
                            sb.Append(node2.InnerText);
                        }

                        xpathFamilyName = $"//{scheme}Allgemein/{scheme}Person/{scheme}Familienname/{scheme}Vorname";
                        node2 = node.SelectSingleNode(xpathFamilyName, nms);
                        if (node2 != null)
                        {
                            sb.Append(string.Format(CultureInfo.CurrentCulture, ",{0}_", node2.InnerText));
                        }

                        sb.Append(DateTime.Today.ToString("ddMMyyyy", CultureInfo.CurrentCulture));
                    }
                }
                saveName = sb.ToString();
            }
            catch (OutOfMemoryException)
            {
                string s = string.Format("OutOfMem: {0}", MethodInfo.GetCurrentMethod().Name);
                Log.Trace(s.Substring(0, 30));
            }
            return saveName;
        }
        /// <summary>
        /// Generates the name of the save.
        /// </summary>
        /// <param name="taxtype">The taxtype.</param>
        /// <param name="nodeNutzdatenBlock">The node nutzdaten block.</param>
        /// <param name="scheme">The scheme</param>
        /// <param name="nms">The nms.</param>
        /// <param name="suffix">Text to added to the name for Bilanz.</param>
        /// <returns></returns>
        private static string GenerateSaveName(string taxtype, XmlNode nodeNutzdatenBlock, string scheme, XmlNamespaceManager nms, string suffix = null)
        {
            // Starts with the upper-cased tax type. When an Anmeldungssteuern element is found
            // under the prefix passed in, an LSTA namespace or a USTVA namespace, it appends an
            // underscore, the period, an underscore and the current date. A non-empty suffix goes
            // after one more underscore. Example: lsta, code 41, year Y and suffix S give LSTA_I.
            // Quartal Y_, the date, then _S.
            string saveName = string.Empty;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(taxtype.ToUpper(CultureInfo.CurrentCulture));

                if (nodeNutzdatenBlock != null)
                {
                    string xpath = string.Format(CultureInfo.CurrentCulture, "{0}Nutzdaten", scheme);
                    var nodeNutzdaten = nodeNutzdatenBlock.SelectSingleNode(xpath, nms);
                    if (nodeNutzdaten != null)
                    {
                        xpath = string.Format(CultureInfo.CurrentCulture, "{0}Anmeldungssteuern", scheme);
                        var node = nodeNutzdaten.SelectSingleNode(xpath, nms);
                        if (node == null)
                        {
                            int currentYear = DateTime.Now.Year + 1;
                            for (int elsterschemeVersion = currentYear; elsterschemeVersion >= 2021; elsterschemeVersion--)
                            {
                                string schemecontent = string.Format(ElsterSchemeContentLstaTemplate, elsterschemeVersion.ToString(@"d4"));
                                string schemename = string.Format(ElsterSchemeNameLstaTemplate, elsterschemeVersion.ToString(@"d4"));
                                scheme = schemename + ":";
                                xpath = string.Format(CultureInfo.CurrentCulture, "{0}Anmeldungssteuern", scheme);
                                nms.AddNamespace(schemename, schemecontent);
                                node = nodeNutzdaten.SelectSingleNode(xpath, nms);
                                if (node != null)
                                {
                                    break;
                                }
                            }
                        }
                        // The USTVA loop runs only after every LSTA namespace has failed. scheme
                        // keeps the last prefix tried, which is the one used below when a match is
                        // found.
                        if (node == null)
                        {
                            int currentYear = DateTime.Now.Year + 1;
                            for (int elsterschemeVersion = currentYear; elsterschemeVersion >= 2021; elsterschemeVersion--)
                            {
                                string schemecontent = string.Format(ElsterSchemeContentUstvaTemplate, elsterschemeVersion.ToString(@"d4"));
                                string schemename = string.Format(ElsterSchemeNameUstvaTemplate, elsterschemeVersion.ToString(@"d4"));
                                scheme = schemename + ":";
                                xpath = string.Format(CultureInfo.CurrentCulture, "{0}Anmeldungssteuern", scheme);
                                nms.AddNamespace(schemename, schemecontent);
                                node = nodeNutzdaten.SelectSingleNode(xpath, nms);
                                if (node != null)
                                {
                                    break;
                                }
                            }
                        }
                        if (node != null)
                        {
                            string strJahr = string.Empty;
                            string strCode = string.Empty;
                            xpath = string.Format(CultureInfo.CurrentCulture, "//{0}Jahr", scheme);
                            var node2 = node.SelectSingleNode(xpath, nms);
                            if (node2 != null)
                            {
                                strJahr = node2.InnerText;
                            }
                            xpath = string.Format(CultureInfo.CurrentCulture, "//{0}Zeitraum", scheme);
                            node2 = node.SelectSingleNode(xpath, nms);
                            if (node2 != null)
                            {
                                strCode = node2.InnerText;
                            }

                            string strZeitraum = GetZeitraum(taxtype, strCode, strJahr);
                            sb.AppendFormat("_{0}_", strZeitraum);
                            sb.Append(DateTime.Today.ToString("ddMMyyyy", CultureInfo.CurrentCulture));
                        }
                    }
                }
                if (!string.IsNullOrEmpty(suffix))
                {
                    sb.Append("_");
                    sb.Append(suffix);
                }
                saveName = sb.ToString();
            }
            catch (OutOfMemoryException)
            {
                string s = string.Format("OutOfMem: {0}", MethodInfo.GetCurrentMethod().Name);
                Log.Trace(s.Substring(0, Math.Min(30, s.Length)));
            }

            return saveName;
        }
        /// <summary>
        /// Gets the name of the sub directory.
        /// </summary>
        /// <param name="taxtype">The taxtype.</param>
        /// <param name="nodeNutzdaten">The node nutzdaten.</param>
        /// <param name="scheme">The scheme to be used.</param>
        /// <param name="nms">The nms.</param>
        /// <returns></returns>
        private string GetSubDirectoryName(string taxtype, XmlNode nodeNutzdaten, string scheme, XmlNamespaceManager nms)
        {
            // lstb goes to the year-based LSTB folder, the listed declaration types give the type
            // and year, and anything else returns the tax type unchanged.
            switch (taxtype)
            {
                case "lstb":
                    return GetSubDirectoryNameLstb(nodeNutzdaten, nms);
                case "lsta":
                case "ustva":
                case "ustdv":
                case "euer":
                case "zm":
                    return GetSubDirectoryNameLsta(taxtype, nodeNutzdaten, scheme, nms);
            }
            return taxtype;
        }

        /// <summary>
        /// Gets the name of the sub directory lstb.
        /// </summary>
        /// <param name="nodeNutzdaten">The node nutzdaten.</param>
        /// <param name="nms">The nms.</param>
        /// <returns></returns>
        private string GetSubDirectoryNameLstb(XmlNode nodeNutzdaten, XmlNamespaceManager nms, LstbType? lstbType = null)
        {
            // Returns LSTB, a space and a year; when no year is found, the result is LSTB with a
            // trailing space. For anything but a cancellation, the year is the jahr attribute of
            // Dauer on the certificate found by the same namespace probing as the name helpers. A
            // null lstbType, as passed by GetSubDirectoryName, takes that path.
            string jahr = null;

            if (lstbType != LstbType.Storno)
            {
                string scheme = "";
                if (nodeNutzdaten != null)
                {
                    XmlNode node = null;

                    #region New and old versions of namespaces are handled

                    int currentYear = DateTime.Now.Year + 1;

                    //2. and newer namespaces
                    for (int elsterschemeVersion = currentYear; elsterschemeVersion >= 2022; elsterschemeVersion--)
                    {
                        for (int lstbNamespaceVersion = 1; lstbNamespaceVersion <= 2; lstbNamespaceVersion++)
                        {
                            string schemecontent = string.Format(ElsterSchemeContentLstbTemplate, elsterschemeVersion.ToString(@"d4"), lstbNamespaceVersion.ToString(@"d2"));
                            string schemename = string.Format(ElsterSchemeNameLstbTemplate, elsterschemeVersion.ToString(@"d4"), lstbNamespaceVersion.ToString(@"d2"));
                            scheme = schemename + ":";
                            nms.AddNamespace(schemename, schemecontent);
                            if (nodeNutzdaten.ParentNode != null)
                            {
                                node = nodeNutzdaten.ParentNode.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}Lohnsteuerbescheinigung", scheme), nms);
                            }
                            if (node == null)
                            {
                                node = nodeNutzdaten.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}Lohnsteuerbescheinigung", scheme), nms);
                            }

                            if (node != null)
                            {
                                break;
                            }
                        }

                        if (node != null)
                        {
                            break;
                        }
                    }

                    //old versions deprecated for a few years now (don't have neither Stornos nor Corrections)
                    if (node == null)
                    {

                        currentYear = 21;
                        for (int elsterschemeVersion = 10; elsterschemeVersion <= currentYear; elsterschemeVersion++)
                        {
                            for (int lstbNamespaceVersion = 1; lstbNamespaceVersion <= 2; lstbNamespaceVersion++)
                            {
                                int nms1 = 100 * elsterschemeVersion + lstbNamespaceVersion;
                                scheme = "scheme" + nms1.ToString(@"d4", CultureInfo.CurrentCulture);
                                string schemecontent = string.Format(CultureInfo.CurrentCulture, ElsterSchemeContentLstbTemplateDeprecated, (2000 + elsterschemeVersion).ToString(@"d4", CultureInfo.CurrentCulture), lstbNamespaceVersion.ToString(@"d2", CultureInfo.CurrentCulture));
                                if (string.IsNullOrEmpty(nms.LookupNamespace(scheme)))
                                {
                                    nms.AddNamespace(scheme, schemecontent);
                                }
                                scheme += ":";
                                if (nodeNutzdaten.ParentNode != null)
                                {
                                    node = nodeNutzdaten.ParentNode.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}Lohnsteuerbescheinigung", scheme), nms);
                                }
                                if (node == null)
                                {
                                    node = nodeNutzdaten.SelectSingleNode(string.Format(CultureInfo.CurrentCulture, "{0}Lohnsteuerbescheinigung", scheme), nms);
                                }
                                if (node != null)
                                {
                                    break;
                                }
                            }

                            if (node != null)
                            {
                                break;
                            }
                        }
                    }

                    #endregion

                    // check that node was found and extract the year (when available),
                    // future stuff, -> new namespace providing the year as a child-element to LSTB node
                    if (node != null)
                    {
                        // The unprefixed attribute is tried first and the prefixed form second.
                        string xpath = string.Format(CultureInfo.CurrentCulture, "//{0}Dauer/@jahr", scheme);
                        var node2 = node.SelectSingleNode(xpath, nms);
                        if (node2 != null)
                        {
                            jahr = node2.InnerText;
                        }
                        else
                        {
                            xpath = string.Format(CultureInfo.CurrentCulture, "//{0}Dauer/@{0}jahr", scheme);
                            node2 = node.SelectSingleNode(xpath, nms);
                            if (node2 != null)
                            {
                                jahr = node2.InnerText;
                            }
                        }
                    }
                }
            }
            else
            {
                // if LSTB-storno: need to use namespace for Storno. Inside nodeNutzdaten (the user-data) all attributes are being taken from second (newest) version
                // the child-node KmId holds the correct value! => example 2022204-51795-202111-92304-UZ-446
                var xmlChildNodeKmId = nodeNutzdaten.SelectSingleNode(String.Format(CultureInfo.InvariantCulture, ".//{0}:KmId", LstbNewNsPrefix), nms);
                // The year is the text before the first dash of KmId. The lookup uses
                // LstbNewNsPrefix on the manager passed in, so GetLstbType must have bound that
                // prefix beforehand. Without a KmId the folder name has no year.
                if (xmlChildNodeKmId != null)
                {
                    jahr = xmlChildNodeKmId.InnerText.Split(new char[] { '-' })[0];
                }
            }

            return string.Format(CultureInfo.InvariantCulture, "LSTB {0}", jahr);
        }

        /// <summary>
        /// Gets the name of the sub directory lsta.
        /// </summary>
        /// <param name="taxtype">The taxtype.</param>
        /// <param name="nodeNutzdatenBlock">The node nutzdaten block.</param>
        /// <param name="nms">The nms.</param>
        /// <param name="scheme">The elsterScheme</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static string GetSubDirectoryNameLsta(string taxtype, XmlNode nodeNutzdatenBlock, string scheme, XmlNamespaceManager nms)
        {
            // Produces the upper-cased tax type, a space and the Jahr value; for example, ustva
            // and year Y give USTVA Y. If no Anmeldungssteuern element is found, only the type is
            // returned. If one is found without a Jahr, the result is the type with a trailing
            // space. Only LSTA namespaces are probed.
            string subdirectoryName = string.Empty;

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(taxtype.ToUpper(CultureInfo.CurrentCulture));
                if (nodeNutzdatenBlock != null)
                {
                    string xpath = string.Format(CultureInfo.CurrentCulture, "{0}Nutzdaten", scheme);
                    var nodeNutzdaten = nodeNutzdatenBlock.SelectSingleNode(xpath, nms);
                    if (nodeNutzdaten != null)
                    {
                        xpath = string.Format(CultureInfo.CurrentCulture, "{0}Anmeldungssteuern", scheme);
                        var node = nodeNutzdaten.SelectSingleNode(xpath, nms);
                        if (node == null)
                        {
                            DateTime currentTime = DateTime.Now;
                            for (int elsterschemeVersion = currentTime.Year + 1; elsterschemeVersion >= 2021; elsterschemeVersion--)
                            {
                                string schemecontent = string.Format(ElsterSchemeContentLstaTemplate, elsterschemeVersion.ToString(@"d4"));
                                string schemename = string.Format(ElsterSchemeNameLstaTemplate, elsterschemeVersion.ToString(@"d4"));
                                scheme = schemename + ":";
                                xpath = string.Format(CultureInfo.CurrentCulture, "{0}Anmeldungssteuern", scheme);
                                nms.AddNamespace(schemename, schemecontent);
                                node = nodeNutzdaten.SelectSingleNode(xpath, nms);
                                if (node != null)
                                {
                                    break;
                                }
                            }
                        }

                        if (node != null)
                        {
                            string strJahr = string.Empty;
                            xpath = string.Format(CultureInfo.CurrentCulture, "//{0}Jahr", scheme);
                            var node2 = node.SelectSingleNode(xpath, nms);
                            if (node2 != null)
                            {
                                strJahr = node2.InnerText;
                            }
                            sb.AppendFormat(" {0}", strJahr);
                        }
                    }
                }
                subdirectoryName = sb.ToString();
            }
            catch (OutOfMemoryException)
            {
                string s = string.Format("OutOfMem: {0}", MethodInfo.GetCurrentMethod().Name);
                Log.Trace(s.Substring(0, 30));
            }
            return subdirectoryName;
        }

        /// <summary>
        /// Gets the name of the company.
        /// </summary>
        /// <param name="taxtype">The taxtype.</param>
        /// <param name="nodeNutzdatenBlock">The node nutzdaten block.</param>
        /// <param name="nms">The nms.</param>
        /// <param name="scheme">the Elster scheme to be used</param>
        /// <returns></returns>
        private static string GetCompanyName(string taxtype, XmlNode nodeNutzdatenBlock, string scheme, XmlNamespaceManager nms)
        {
            // Once an Anmeldungssteuern element is located, returns the first Name element found
            // anywhere in the document, or an empty string otherwise. The probing order is the
            // same as in GenerateSaveName: the prefix passed in, then LSTA years, then USTVA
            // years.
            string companyName = string.Empty;
            if (nodeNutzdatenBlock != null)
            {
                string xpath = string.Format(CultureInfo.CurrentCulture, "{0}Nutzdaten", scheme);
                var nodeNutzdaten = nodeNutzdatenBlock.SelectSingleNode(xpath, nms);
                if (nodeNutzdaten != null)
                {
                    xpath = string.Format(CultureInfo.CurrentCulture, "{0}Anmeldungssteuern", scheme);
                    var node = nodeNutzdaten.SelectSingleNode(xpath, nms);
                    if (node == null)
                    {
                        int currentYear = DateTime.Now.Year + 1;
                        for (int elsterschemeVersion = currentYear; elsterschemeVersion >= 2021; elsterschemeVersion--)
                        {
                            string schemecontent = string.Format(ElsterSchemeContentLstaTemplate, elsterschemeVersion.ToString(@"d4"));
                            string schemename = string.Format(ElsterSchemeNameLstaTemplate, elsterschemeVersion.ToString(@"d4"));
                            scheme = schemename + ":";
                            xpath = string.Format(CultureInfo.CurrentCulture, "{0}Anmeldungssteuern", scheme);
                            nms.AddNamespace(schemename, schemecontent);
                            node = nodeNutzdaten.SelectSingleNode(xpath, nms);
                            if (node != null)
                            {
                                break;
                            }
                        }
                    }
                    if (node == null)
                    {
                        int currentYear = DateTime.Now.Year + 1;
                        for (int elsterschemeVersion = currentYear; elsterschemeVersion >= 2021; elsterschemeVersion--)
                        {
                            string schemecontent = string.Format(ElsterSchemeContentUstvaTemplate, elsterschemeVersion.ToString(@"d4"));
                            string schemename = string.Format(ElsterSchemeNameUstvaTemplate, elsterschemeVersion.ToString(@"d4"));
                            scheme = schemename + ":";
                            xpath = string.Format(CultureInfo.CurrentCulture, "{0}Anmeldungssteuern", scheme);
                            nms.AddNamespace(schemename, schemecontent);
                            node = nodeNutzdaten.SelectSingleNode(xpath, nms);
                            if (node != null)
                            {
                                break;
                            }
                        }
                    }
                    if (node != null)
                    {
                        xpath = string.Format(CultureInfo.CurrentCulture, "//{0}Name", scheme);
                        var node2 = node.SelectSingleNode(xpath, nms);
                        if (node2 != null)
                        {
                            companyName = node2.InnerText;
                        }
                    }
                }
            }
            return companyName;
        }

        /// <summary>
        /// String counterpart of the TaxType overload, used for values read from XML. Its fallbacks
        /// differ: a code that does not parse or has no known meaning returns the tax type and the
        /// year. For example, ustva with code 99 and year Y gives ustva Y, and an empty code gives
        /// the same result.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private static string GetZeitraum(string strTaxType, string strCode, string strJahr)
        {

            // LSTB?
            if (strTaxType == "lstb")
            {
                // Padding and month extraction work as in the other overload. The annual code
                // returns the year exactly as it was read from the XML.
                strCode = strCode.PadLeft(8, '0');
                // Jahreslohnsteuerbescheinigung:
                if (strCode == "01013112")
                {
                    return strJahr;
                }

                int month = int.Parse(strCode.Substring(6), CultureInfo.CurrentCulture);
                if (month is >= 1 and <= 12)
                {
                    DateTimeFormatInfo dtfi = DateTimeFormatInfo.GetInstance(CultureInfo.CurrentCulture);
                    if (dtfi != null)
                    {
                        return dtfi.MonthNames[month - 1] + " " + strJahr;
                    }
                }
            }
            else
            {
                int strMonth;
                try
                {
                    strMonth = int.Parse(strCode, CultureInfo.CurrentCulture);
                }
                catch (Exception)
                {
                    return strTaxType + " " + strJahr;
                }

                // Monate?
                if (strMonth is >= 1 and <= 12)
                {
                    DateTimeFormatInfo dtfi = DateTimeFormatInfo.GetInstance(CultureInfo.CurrentCulture);
                    if (dtfi != null)
                    {
                        return dtfi.MonthNames[strMonth - 1] + " " + strJahr;
                    }
                }
                // Quartale?
                if (strMonth is >= 41 and <= 44)
                {
                    return Roemisch[strMonth - 41] + ". Quartal " + strJahr;
                }
                // Jahreserklärung?
                if (strMonth == 19)
                {
                    return strJahr;
                }
                // Zusammenfassende Meldung
                if (strTaxType == "zm" && strMonth is >= 51 and <= 54)
                {
                    switch (strMonth)
                    {
                        case 51:
                            return "Jan-Feb " + strJahr;
                        case 52:
                            return "April-Mai " + strJahr;
                        case 53:
                            return "Juli-Aug " + strJahr;
                        case 54:
                            return "Okt-Nov " + strJahr;
                        default:
                            return strTaxType + " " + strJahr;
                    }
                }
            }
            return strTaxType + " " + strJahr;
        }

        /// <summary>
        /// Gets the display date.
        /// </summary>
        /// <param name="valueDateTime">The localizable value date time.</param>
        /// <returns>The formatted display date.</returns>
        private static string GetDisplayDateString(string valueDateTime)
        {
            // Accepts only yyyyMMdd or yyyyMMddHHmmss, chosen by a length of 8 or 14. Any other
            // length, empty input or a failed parse leaves DateTime.MinValue. The result uses the
            // general G pattern of the current culture, so the text shown follows the user's
            // locale even though parsing uses de-DE.
            DateTime displayDateTime = DateTime.MinValue;
            if (!string.IsNullOrEmpty(valueDateTime))
            {
                IFormatProvider fmtProvider = new CultureInfo("de-DE", true);
                if (valueDateTime.Length == 8)
                {
                    if (!DateTime.TryParseExact(valueDateTime, "yyyyMMdd", fmtProvider, DateTimeStyles.None, out displayDateTime))
                    {
                        displayDateTime = DateTime.MinValue;
                    }
                }

                if (valueDateTime.Length == 14)
                {
                    if (!DateTime.TryParseExact(valueDateTime, "yyyyMMddHHmmss", fmtProvider, DateTimeStyles.None, out displayDateTime))
                    {
                        displayDateTime = DateTime.MinValue;
                    }
                }
            }

            return string.Format(CultureInfo.CurrentCulture, "{0:G}", displayDateTime);
        }

        /// <summary>
        /// Parse the nodes of the Lstb XML to determine the type of change. Feature LSTB correction and cancellation
        /// </summary>
        /// <param name="xmlNodeLstb"></param>
        /// <returns>New, Correction, Cancellation</returns>
        private LstbType GetLstbType (XmlNode xmlNodeLstb)
        {
            // Identify the schemaversion for version 1.2 and 2.2 (current schemaversion)

            string lstbNamespaceString;
            // Detects which Anweisung the payload carries by trying URIs under the shared
            // LstbNewNsPrefix. The outer loop runs over versions 1 to 3 and the inner loop over
            // years 2016 to next year. Each candidate first checks art Neu, then art Korrektur,
            // and only afterwards are the two cancellation namespaces tried for art Storno. The
            // prefix stays bound to the URI that matched, for the later KmId and RefKmId lookups.
            // With no match it is bound to an empty string and LstbBefore2016 is returned.
            int currentYear = DateTime.Now.Year + 1;
            for (int lstbNamespaceVersion = 1; lstbNamespaceVersion <= 3; lstbNamespaceVersion++)
            {
                for (int elsterschemeVersion = 2016; elsterschemeVersion <= currentYear; elsterschemeVersion++)
                {
                    // Years from 2022 on use the newer template and earlier years the deprecated
                    // one; both take the four-digit year and the two-digit version.
                    lstbNamespaceString = string.Format(CultureInfo.InvariantCulture, elsterschemeVersion >= 2022 ? ElsterSchemeContentLstbTemplate : ElsterSchemeContentLstbTemplateDeprecated, elsterschemeVersion.ToString(@"d4"), lstbNamespaceVersion.ToString(@"d2"));
                    _lstbNewNsManager.AddNamespace(LstbNewNsPrefix, lstbNamespaceString);

                    // The path is relative to the payload, so only a direct Anweisung child
                    // counts.
                    var xmlChildNodeLstbNew = xmlNodeLstb.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "./{0}:Anweisung[@art='Neu']", LstbNewNsPrefix), _lstbNewNsManager);
                    if (xmlChildNodeLstbNew != null)
                    {
                        return LstbType.New;
                    }

                    // No Lstb new namepace found: try Lstb correction namespace
                    _lstbNewNsManager.AddNamespace(LstbNewNsPrefix, lstbNamespaceString);

                    var xmlChildNodeLstbCorrection = xmlNodeLstb.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "./{0}:Anweisung[@art='Korrektur']", LstbNewNsPrefix), _lstbNewNsManager);
                    if (xmlChildNodeLstbCorrection != null)
                    {
                        return LstbType.Correction;
                    }
                }
            }

            // No Lstb new namepace found: try Lstb storno namespace version 1
            lstbNamespaceString = "http://www.elsterlohn.de/LStBStornoV1/XMLSchema";
            _lstbNewNsManager.AddNamespace(LstbNewNsPrefix, lstbNamespaceString);
            var xmlChildNodeLstbStorno = xmlNodeLstb.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "./{0}:Anweisung[@art='Storno']", LstbNewNsPrefix), _lstbNewNsManager);

            // If the first cancellation namespace finds nothing, the prefix is rebound to the
            // second before retrying. On success the binding is the namespace that matched.
            if (xmlChildNodeLstbStorno == null)
            {
                //no result try 2.0 (NS 2022 Schema) https://finkonsens.de/rms/elo/lstbstorno/v2/
                lstbNamespaceString = "http://finkonsens.de/rms/elo/lstbstorno/v2";
                _lstbNewNsManager.AddNamespace(LstbNewNsPrefix, lstbNamespaceString);
                xmlChildNodeLstbStorno = xmlNodeLstb.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "./{0}:Anweisung[@art='Storno']", LstbNewNsPrefix), _lstbNewNsManager);
            }

            if (xmlChildNodeLstbStorno != null)
            {
                return LstbType.Storno;
            }

            _lstbNewNsManager.AddNamespace(LstbNewNsPrefix, string.Empty);
            return LstbType.LstbBefore2016;
        }

        /// <summary>
        /// Appends an Info element to the payload in the source document, in the namespace bound to
        /// LstbNewNsPrefix, and fills it from the surrounding XML and the protocol. It must run
        /// after GetLstbType, whose binding supplies both the namespace and the KmId or RefKmId
        /// lookup. Children come in this order: the correction or cancellation flag,
        /// NutzdatenTicket, then the transfer fields or IsSent false, then PersonnelNumber and, for
        /// cancellations, TimePeriod. It returns early when there is no TransferHeader or no KmId
        /// or RefKmId.
        /// </summary>
        private void SetLstbInfo(XmlDocument xmlDoc, XmlNode xmlNodeLstb, ILstbProtocol protocol, string elsterXmlNsPrefix, LstbType lstbType)
        {
            string lstbNewNsString;
            // LstbBefore2016 adds nothing; any value outside the enum throws
            // ArgumentOutOfRangeException.
            switch (lstbType)
            {
                case LstbType.LstbBefore2016:
                    return;
                case LstbType.New:
                    // keine weiteren Nodes bei neuen anlegen
                    break;
                case LstbType.Correction:
                    //Correct=true,Storno=false
                    break;
                case LstbType.Storno:
                    //Correct=false,Storno=true
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(lstbType));
            }

            // Beginn der ZusatzNodes 
                lstbNewNsString = _lstbNewNsManager.LookupNamespace(LstbNewNsPrefix);
            // Each call appends a new Info element, so calling twice for the same payload leaves
            // two.
            var lstbNewInfo = xmlNodeLstb.AppendChild(xmlDoc.CreateElement("Info", lstbNewNsString));

            if (lstbType is LstbType.Correction or LstbType.Storno)
            {
                XmlNode nodeIsCorrectionOrStorno = lstbNewInfo.AppendChild(xmlDoc.CreateElement(lstbType == LstbType.Correction ? "IsCorrection" : "IsStorno", lstbNewNsString));
                nodeIsCorrectionOrStorno.InnerText = "true";
            }

            // The ticket sits in the Nutzdatenblock header two levels up. An empty ticket is not
            // written, and the protocol lookup below then receives null.
            var nutzdatenblockTicketNode = xmlNodeLstb.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "./../../{0}NutzdatenHeader/{0}NutzdatenTicket", elsterXmlNsPrefix), _lstbNewNsManager);
            string nutzdatenblockTicket = null;
            if (nutzdatenblockTicketNode != null && !string.IsNullOrEmpty(nutzdatenblockTicketNode.InnerText))
            {
                var protocolNodeTicket = lstbNewInfo.AppendChild(xmlDoc.CreateElement("NutzdatenTicket", lstbNewNsString));
                nutzdatenblockTicket = nutzdatenblockTicketNode.InnerText;
                protocolNodeTicket.InnerText = nutzdatenblockTicket;
            }

            // Four steps up from the payload reach the parent of DatenTeil, where TransferHeader
            // sits. Without it, the Info keeps only the flag and ticket added so far.
            var nodeTransferHeader = xmlNodeLstb.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "./../../../../{0}TransferHeader", elsterXmlNsPrefix), _lstbNewNsManager);
            if (nodeTransferHeader == null)
            {
                return;
            }

            var transferTicketNode = nodeTransferHeader.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "./{0}TransferTicket", elsterXmlNsPrefix), _lstbNewNsManager);
            // A TransferTicket element marks the data as sent even when its text is empty. Without
            // the element, IsSent is false.
            if (transferTicketNode != null)
            {
                if (!string.IsNullOrEmpty(transferTicketNode.InnerText))
                {
                    var transferNodeTicket = lstbNewInfo.AppendChild(xmlDoc.CreateElement("TransferTicket", lstbNewNsString));
                    transferNodeTicket.InnerText = transferTicketNode.InnerText;
                }

                var nodeIsSend = lstbNewInfo.AppendChild(xmlDoc.CreateElement("IsSent", lstbNewNsString));
                nodeIsSend.InnerText = "true";
                var nodeSendingDate = lstbNewInfo.AppendChild(xmlDoc.CreateElement("SendingDate", lstbNewNsString));

                // The first eight characters of EingangsDatum are parsed as yyyyMMdd and rewritten
                // day first with dots. If parsing fails, SendingDate stays empty.
                var nodeEingangsDatum = nodeTransferHeader.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, "./{0}EingangsDatum", elsterXmlNsPrefix), _lstbNewNsManager);
                if (nodeEingangsDatum != null)
                {
                    //Try to format the date to dots as separators in case of elsterlohn2022
                    if (DateTime.TryParseExact(nodeEingangsDatum.InnerText.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))                    
                    {
                        nodeSendingDate.InnerText = parsedDate.ToString("dd.MM.yyyy",CultureInfo.InvariantCulture);
                    }
                }

                // Written only for sent data. The accepted flag below comes from the data block
                // for this ticket, not from the overall protocol state.
                var nodeProtocolState = lstbNewInfo.AppendChild(xmlDoc.CreateElement("ProtocolState", lstbNewNsString));
                // A missing protocol shows as None instead of leaving the element empty.
                nodeProtocolState.InnerText = protocol?.State.ToString() ?? LstbProtocolState.None.ToString();

                var nodeIsAccepted = lstbNewInfo.AppendChild(xmlDoc.CreateElement("IsAccepted", lstbNewNsString));
                // if protocol is not found, default to not accepted
                if (null == protocol)
                {
                    nodeIsAccepted.InnerText = "false";
                }
                else
                {
                    // A null ticket from above is passed on unchanged.
                    ILstbDataBlock lstbDataBlock = protocol.GetDataBlock(nutzdatenblockTicket);
                    // The block counts as accepted only when the protocol holds a data block for
                    // this ticket with state Accepted. A missing ticket or a missing block both
                    // give "false".
                    nodeIsAccepted.InnerText = (null != lstbDataBlock && lstbDataBlock.State == LstbDataBlockState.Accepted) ? "true" : "false";
                }

                // IsReplaced is true only for cancellations.
                var nodeIsReplaced = lstbNewInfo.AppendChild(xmlDoc.CreateElement("IsReplaced", lstbNewNsString));
                nodeIsReplaced.InnerText = lstbType == LstbType.Storno ? "true" : "false";
            }
            else
            {
                var nodeIsSent = lstbNewInfo.AppendChild(xmlDoc.CreateElement("IsSent", lstbNewNsString));
                nodeIsSent.InnerText = "false";
            }

            // Füge die Chiffre hinzu
            var xmlCipherNode = lstbType == LstbType.Storno ?
                 xmlNodeLstb.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, ".//{0}:RefKmId", LstbNewNsPrefix), _lstbNewNsManager) :
                 xmlNodeLstb.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, ".//{0}:KmId", LstbNewNsPrefix), _lstbNewNsManager);

            // Cancellations take the referenced RefKmId and other types their own KmId, both
            // searched anywhere below the payload. Without either, no PersonnelNumber or
            // TimePeriod is added.
            if (xmlCipherNode == null)
            {
                return;
            }

            // Füge die Mitarbeiter-Nr. hinzu
            var xmlMitarbeiterNode = lstbNewInfo.AppendChild(xmlDoc.CreateElement("PersonnelNumber", lstbNewNsString));

            // KmId ist wie folgt aufgebaut: Zertifikatsnummer,KZ,Datum1,Datum2,Bearbeitungsnummer,PersonalnummerID,Mitarbeiter-NR
            var xmlCipherNodeStringSplitted = xmlCipherNode.InnerText.Split(new char[] { '-' });
            // The personnel number is everything after the seventh dash-separated part, so it may
            // itself contain dashes. For a-b-c-d-e-f-g-h-i the seventh part g starts at index 12,
            // so the cut starts at 14, past g and its dash, and gives h-i. Ids with seven or fewer
            // parts leave PersonnelNumber empty.
            if (xmlCipherNodeStringSplitted.Length > 7)
            {
                //Position finden, um das rechte Ende der Mitarbeiter-Nr. zu finden, d.h. danach kommt der Randstring
                int posOfMitarbeiterNrEnd = xmlCipherNode.InnerText.IndexOf(xmlCipherNodeStringSplitted[6], StringComparison.CurrentCulture) + xmlCipherNodeStringSplitted[6].Length + 1;
                xmlMitarbeiterNode.InnerText = xmlCipherNode.InnerText.Substring(posOfMitarbeiterNrEnd);
            }

            // if the xml is a new Storno (The Zeitraum audgebe is left out at every correction and new and from the older Storno version)
            // add the important change date
            if (lstbType == LstbType.Storno)
            {
                // The period is built from the fourth part, eight characters d1 to d8, and from
                // characters 3 and 4 of the first part, YY. The result reads d1d2.d3d4.YY -
                // d5d6.d7d8.YY.
                string changedate = xmlCipherNodeStringSplitted[3];
                string year = xmlCipherNodeStringSplitted[0];
                string freeZeitRaumNodeValue = string.Format(CultureInfo.InvariantCulture, "{1}.{2}.{0} - {3}.{4}.{0}", year.Substring(2, 2), changedate.Substring(0, 2), changedate.Substring(2, 2), changedate.Substring(4, 2), changedate.Substring(6, 2));

                var nodeTimePeriodTypeStorno = lstbNewInfo.AppendChild(xmlDoc.CreateElement("TimePeriod", lstbNewNsString));
                nodeTimePeriodTypeStorno.InnerText = freeZeitRaumNodeValue;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public void Dispose()
        {
            // Releases a locally created data server; further calls do nothing.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the locally created data server.
        /// </summary>
        /// <param name="disposing" />.
        protected virtual void Dispose(bool disposing)
        {
            // The _disposed flag makes repeated calls return at once. Only a server created by the
            // DataServer getter is disposed and cleared, and a server passed to Init is left
            // untouched.
            if (_disposed)
            {
                return;
            }
            if (disposing && _dataServer != null && _isLocalDataServer)
            {
                _dataServer.Dispose();
                _dataServer = null;
            }
            _disposed = true;
        }

        #endregion
    }
}
