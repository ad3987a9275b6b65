/*
 * Keeps ELSTER tax cases and one configuration document in a single SQLite file, and answers the
 * host's numbered get and set actions against it. SetParam must supply the application id and data
 * path before Initialize opens the file, creates any missing tables and seeds the configuration
 * row. Every database access goes through the Connection property, which throws
 * InvalidOperationException before Initialize or after Dispose. Read actions return XML strings
 * and a bool. Write actions report through the errCode and errText references, and the last error
 * is also kept for GetErrorTitle and GetErrorDetails. The configuration is always loaded, changed
 * in memory and written back whole.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUtilities;
using Mono.Data.Sqlite;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.Elster.DataServer
{
    /// <summary>
    /// The ELSTER database on SQLite (file Magpie.sdb in the database folder of the data path).
    /// A tax case is kept as its Steuerdaten document; the columns next to it repeat what the
    /// queries select by. Fields that the document has no element for are kept in TaxField.
    /// The configuration (which also holds the base data and the list of cases to send) is one
    /// XML document in Config.
    /// </summary>
    public partial class MagpieDataServer : IDataServer
    {
        public const string DbName = "Magpie.sdb";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs on every Initialize; IF NOT EXISTS leaves existing tables and rows alone, so
        /// reopening a database keeps its data. The composite key of TaxField allows one value per
        /// case and name, and the CHECK on Config.Id allows only the single row with Id 1.
        /// </summary>
        private const string Schema = @"
CREATE TABLE IF NOT EXISTS TaxCase (
    Guid          TEXT PRIMARY KEY,
    TaxType       INTEGER NOT NULL,
    Status        INTEGER NOT NULL,
    CompanyGuid   TEXT NOT NULL,
    FirmaId       TEXT NOT NULL,
    Year          INTEGER NOT NULL,
    Code          INTEGER NOT NULL,
    DateDelivered TEXT NOT NULL,
    Document      TEXT NOT NULL
);
CREATE TABLE IF NOT EXISTS TaxField (
    Guid  TEXT NOT NULL,
    Name  TEXT NOT NULL,
    Value TEXT NOT NULL,
    PRIMARY KEY (Guid, Name)
);
CREATE TABLE IF NOT EXISTS Config (
    Id  INTEGER PRIMARY KEY CHECK (Id = 1),
    Xml TEXT NOT NULL
);";

        /// <summary>
        /// Seeds an empty database and serves as the fallback in LoadConfig when row 1 is missing.
        /// SendCase starts empty, so the list of cases to send is empty until SetListOfSendCases
        /// adds GUID children.
        /// </summary>
        private const string DefaultConfig =
            "<ElsterDaten><Zentrale>" +
            "<Konfiguration><ScaleOption /><Signatur>0</Signatur><SignaturType>Software</SignaturType>" +
            "<SignaturSavePin>0</SignaturSavePin><SignaturPin /><StickName /><CertificateCharacteristics />" +
            "<HistoryItemList /><ProxyHttps><UseProxy>0</UseProxy><UseURL>0</UseURL><AuthentifyProxy>0</AuthentifyProxy>" +
            "<Url /><UrlPort /><IP /><Port /></ProxyHttps></Konfiguration>" +
            "<DatenBereitsteller><Name /><Strasse /><Plz /><Ort /><Tel /><Email /><Web /><ProviderIsCompany>1</ProviderIsCompany></DatenBereitsteller>" +
            "<SendungsLieferant><Name /><Strasse /><Plz /><Ort /><Tel /><Email /></SendungsLieferant>" +
            "<SendCase />" +
            "</Zentrale></ElsterDaten>";

        /// <summary>
        /// Opened by Initialize and cleared by Dispose; always read through Connection, which turns
        /// null into an InvalidOperationException.
        /// </summary>
        private SqliteConnection _connection;
        private string _appId = string.Empty;
        private string _dataPath = string.Empty;
        /// <summary>
        /// _errorTitle and _errorDetails hold the last error written by SetError; a later
        /// successful call does not clear them.
        /// </summary>
        private string _errorTitle = string.Empty;
        private string _errorDetails = string.Empty;
        /// <summary>
        /// Once true, Initialize throws ObjectDisposedException and Dispose returns at once.
        /// </summary>
        private bool _disposed;

        /// <summary>There is no progress bar to hide; kept for the callers that set it.</summary>
        public bool HideProgressBar { get; set; }

        /// <summary>
        /// Only the application id and the data path are accepted, under any of their alias names;
        /// null is stored as an empty string. Both values take effect at the next Initialize,
        /// because the connection is opened there.
        /// </summary>
        public void SetParam(ElsterDbDeclarations.ParamIdentifier identifier, string value, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText)
        {
            errCode = ElsterDbDeclarations.ErrorCode.Success;
            errText = string.Empty;
            switch (identifier)
            {
                case ElsterDbDeclarations.ParamIdentifier.AppId:
                    _appId = value ?? string.Empty;
                    break;
                case ElsterDbDeclarations.ParamIdentifier.DataPath:
                    _dataPath = value ?? string.Empty;
                    break;
                default:
                    SetError(ElsterDbDeclarations.ErrorCode.GeneralElsterError,
                        string.Format(CultureInfo.InvariantCulture, "Param identifier {0} unknown", identifier), ref errCode, ref errText);
                    break;
            }
        }

        public void GetParam(ElsterDbDeclarations.ParamIdentifier identifier, string reserved, out string value)
        {
            // Any identifier other than AppId yields the data path.
            value = identifier == ElsterDbDeclarations.ParamIdentifier.AppId ? _appId : _dataPath;
        }

        /// <summary>
        /// Opens (and on first use creates) the database of the data path set before.
        /// </summary>
        public bool Initialize()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);

            try
            {
                var folder = ElsterDatabasePath.ValidElsterDatabasePath(_dataPath, _appId);
                // CreateDirectory does nothing when the folder already exists, so the first
                // Initialize on a new path creates the folder and later calls reuse it.
                Directory.CreateDirectory(folder);
                // Initialize may run again, for example after a new data path is set; the previous
                // connection is closed first so that only one stays open.
                _connection?.Dispose();
                _connection = new SqliteConnection("Data Source=" + Path.Combine(folder, DbName));
                _connection.Open();
                // busy_timeout makes SQLite wait up to 10000 ms for a lock held by another
                // connection instead of failing at once; it is sent in one command together with
                // the schema.
                Execute("PRAGMA busy_timeout = 10000;" + Schema);
                // INSERT OR IGNORE writes the default only when row 1 is missing, so a saved
                // configuration survives reopening.
                Execute("INSERT OR IGNORE INTO Config (Id, Xml) VALUES (1, @xml)", "@xml", DefaultConfig);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(CultureInfo.InvariantCulture, "MagpieDataServer.Initialize: {0}", e.Message);
                // Every failure, from the path check to the schema, is logged and rethrown as
                // ElsterException with AccessDatabase (13) as its code, so Initialize never
                // returns false.
                throw new ElsterException(
                    string.Format(CultureInfo.CurrentCulture, "Die ELSTER-Datenbank konnte nicht geöffnet werden:\n{0}", e.Message),
                    (int)ElsterDbDeclarations.ErrorCode.AccessDatabase);
            }
        }

        public string GetErrorTitle()
        {
            return _errorTitle;
        }

        public string GetErrorDetails()
        {
            return _errorDetails;
        }

        /// <summary>
        /// Only read actions are served here. The write actions GetTaxCase, SaveConfiguration and
        /// SET_BASE_DATA belong to SetData, and here they reach the default branch, which returns
        /// false with a message in info.
        /// </summary>
        public bool GetData(ElsterDbDeclarations.DataProviderActionType action, string guid, out string info, string reserved, out string data)
        {
            info = string.Empty;
            data = string.Empty;
            switch (action)
            {
                case ElsterDbDeclarations.DataProviderActionType.PROVIDE_TAXDATA:
                    // False tells the caller that no case was found for the guid; data is then
                    // empty.
                    var document = LoadDocument(guid);
                    data = document == null ? string.Empty : document.OuterXml;
                    return document != null;
                case ElsterDbDeclarations.DataProviderActionType.GetMaster:
                    // The guid argument may name several cases as a comma-separated list or as
                    // GuidList XML; entries that are no GUID are dropped by ParseGuids.
                    data = GetMasterData(ParseGuids(guid));
                    return true;
                case ElsterDbDeclarations.DataProviderActionType.GetProtokollXml:
                    GetField(guid, "Protocol", out data);
                    return true;
                // Configuration, base data and deliverers all live in the one configuration
                // document, so all three actions return it whole.
                case ElsterDbDeclarations.DataProviderActionType.GetConfiguration:
                case ElsterDbDeclarations.DataProviderActionType.BASE_DATA:
                case ElsterDbDeclarations.DataProviderActionType.GetAllDeliverer:
                    data = LoadConfig().OuterXml;
                    return true;
                case ElsterDbDeclarations.DataProviderActionType.GetSendCasesInformation:
                    // Only the SendCase element is returned; if it is missing, it is created in
                    // the loaded copy but not saved.
                    data = SendCaseNode(LoadConfig()).OuterXml;
                    return true;
                default:
                    info = string.Format(CultureInfo.InvariantCulture, "Action {0} cannot be read", action);
                    return false;
            }
        }

        /// <summary>
        /// The stored document as it is, whatever namespace version is asked for: cases are stored
        /// in the version the adaptor writes.
        /// </summary>
        public bool GetData(ElsterDbDeclarations.DataProviderActionType action, string guid, out string info, string reserved, out string data, ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion)
        {
            return GetData(action, guid, out info, reserved, out data);
        }

        /// <summary>
        /// GetTaxCase stores the given document and returns in guidXml a GuidList holding the
        /// case's GUID, the format ParseGuids reads back. SaveConfiguration and SET_BASE_DATA both
        /// replace the whole configuration row with the given XML.
        /// </summary>
        public void SetData(ElsterDbDeclarations.DataProviderActionType action, string guid, ref string guidXml, string reserved, string data, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText)
        {
            errCode = ElsterDbDeclarations.ErrorCode.Success;
            errText = string.Empty;
            try
            {
                switch (action)
                {
                    case ElsterDbDeclarations.DataProviderActionType.GetTaxCase:
                        guidXml = BuildGuidList(new[] { StoreTaxCase(data) });
                        break;
                    case ElsterDbDeclarations.DataProviderActionType.SaveConfiguration:
                    case ElsterDbDeclarations.DataProviderActionType.SET_BASE_DATA:
                        var config = new XmlDocument();
                        // LoadXml throws XmlException on malformed data before anything is saved;
                        // the catch below reports that as ErrInvalidTaxdata.
                        config.LoadXml(data);
                        SaveConfig(config);
                        break;
                    default:
                        SetError(ElsterDbDeclarations.ErrorCode.GeneralElsterError,
                            string.Format(CultureInfo.InvariantCulture, "Action {0} cannot be written", action), ref errCode, ref errText);
                        break;
                }
            }
            catch (Exception e)
            {
                // Every other exception, such as a database error, is reported as AccessDatabase.
                SetError(e is XmlException ? ElsterDbDeclarations.ErrorCode.ErrInvalidTaxdata : ElsterDbDeclarations.ErrorCode.AccessDatabase,
                    e.Message, ref errCode, ref errText);
            }
        }

        /// <summary>
        /// Adds the given cases (a comma-separated list or a GuidList XML) to the list of cases to
        /// send; cases already listed stay.
        /// </summary>
        public void SetListOfSendCases(string guids)
        {
            var config = LoadConfig();
            var sendCase = SendCaseNode(config);
            // Existing entries that are no GUID parse to Guid.Empty; ParseGuids never yields
            // Guid.Empty, so such entries never block a new one.
            var listed = new HashSet<Guid>(sendCase.ChildNodes.Cast<XmlNode>().Select(n => ParseGuid(n.InnerText)));
            // listed.Add returns false for GUIDs already present. Example: SendCase lists A and
            // the input is "A,B,B", so only one GUID element, for B, is appended.
            foreach (var guid in ParseGuids(guids).Where(listed.Add))
            {
                var node = config.CreateElement("GUID");
                node.InnerText = guid.ToString();
                sendCase.AppendChild(node);
            }
            // The configuration is saved even when nothing was added.
            SaveConfig(config);
        }

        public void ChangeScaleOption(string scaleOption, bool set, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText)
        {
            errCode = ElsterDbDeclarations.ErrorCode.Success;
            errText = string.Empty;
            try
            {
                var config = LoadConfig();
                // Missing Zentrale, Konfiguration or ScaleOption elements are created, so a
                // configuration without them still works.
                var node = EnsureElement(EnsureElement(EnsureElement(config.DocumentElement, "Zentrale"), "Konfiguration"), "ScaleOption");
                // Every copy of the option is removed, and when set is true one copy is appended
                // at the end. Example: "A;B;A" with "A" gives "B;A" when set and "B" when cleared;
                // empty entries from doubled semicolons are dropped.
                var options = node.InnerText.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Where(o => o != scaleOption).ToList();
                if (set)
                    options.Add(scaleOption);
                node.InnerText = string.Join(";", options);
                SaveConfig(config);
            }
            catch (Exception e)
            {
                SetError(ElsterDbDeclarations.ErrorCode.AccessDatabase, e.Message, ref errCode, ref errText);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The connection is closed only when called from Dispose(); _connection is cleared in both
        /// cases, so Connection throws afterwards.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing && _connection != null)
                _connection.Dispose();
            _connection = null;
            _disposed = true;
        }

        private SqliteConnection Connection
        {
            get
            {
                if (_connection == null)
                    throw new InvalidOperationException("The ELSTER data server is not initialized.");
                return _connection;
            }
        }

        /// <summary>
        /// Writes the caller's references and the fields behind GetErrorTitle and GetErrorDetails,
        /// using a fixed title, and logs the text as a warning.
        /// </summary>
        private void SetError(ElsterDbDeclarations.ErrorCode code, string text, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText)
        {
            Log.Warn(CultureInfo.InvariantCulture, "MagpieDataServer: {0}", text);
            errCode = code;
            errText = text;
            _errorTitle = "ELSTER-Datenbank";
            _errorDetails = text;
        }

        private XmlDocument LoadConfig()
        {
            var config = new XmlDocument();
            // ExecuteScalar gives null when row 1 is absent, and DefaultConfig is used then. Each
            // call returns a fresh document, so changes reach the database only through
            // SaveConfig.
            config.LoadXml((string)Scalar("SELECT Xml FROM Config WHERE Id = 1") ?? DefaultConfig);
            return config;
        }

        private void SaveConfig(XmlDocument config)
        {
            // Overwrites the whole XML of row 1; if that row is missing, the UPDATE changes
            // nothing.
            Execute("UPDATE Config SET Xml = @xml WHERE Id = 1", "@xml", config.OuterXml);
        }

        private static XmlElement SendCaseNode(XmlDocument config)
        {
            // //SendCase finds the first SendCase at any depth. Only when none exists is one made
            // under Zentrale, which is itself created if needed.
            var node = config.SelectSingleNode("//SendCase") as XmlElement;
            return node ?? EnsureElement(EnsureElement(config.DocumentElement, "Zentrale"), "SendCase");
        }

        private static XmlElement EnsureElement(XmlElement parent, string name)
        {
            // The indexer returns the first child element with this name, so an existing element
            // is reused and never duplicated.
            var element = parent[name];
            if (element == null)
            {
                element = parent.OwnerDocument.CreateElement(name);
                parent.AppendChild(element);
            }
            return element;
        }

        /// <summary>
        /// The GUIDs of a comma-separated list or of a GuidList XML; entries that are no GUID are
        /// left out.
        /// </summary>
        private static IEnumerable<Guid> ParseGuids(string guids)
        {
            if (string.IsNullOrWhiteSpace(guids))
                return Enumerable.Empty<Guid>();

            IEnumerable<string> items;
            // Leading whitespace is ignored when choosing between XML and a comma list; malformed
            // XML makes LoadXml throw XmlException.
            if (guids.TrimStart().StartsWith("<", StringComparison.Ordinal))
            {
                var list = new XmlDocument();
                list.LoadXml(guids);
                // GUID elements at any depth count, so the output of BuildGuidList parses back.
                items = list.SelectNodes("//GUID").Cast<XmlNode>().Select(n => n.InnerText);
            }
            else
            {
                items = guids.Split(',');
            }
            // Example: " a, 3f2504e0-4f89-11d3-9a0c-0305e82c3301 , " yields one GUID, because "a"
            // and the blank entry parse to Guid.Empty and are dropped. ToList parses once, at this
            // point.
            return items.Select(ParseGuid).Where(g => g != Guid.Empty).ToList();
        }

        private static Guid ParseGuid(string text)
        {
            Guid guid;
            // Null becomes empty. Guid.TryParse accepts the usual formats, with or without braces
            // and hyphens, and anything else yields Guid.Empty.
            return Guid.TryParse((text ?? string.Empty).Trim(), out guid) ? guid : Guid.Empty;
        }

        private static string BuildGuidList(IEnumerable<Guid> guids)
        {
            var list = new XmlDocument();
            var root = list.AppendChild(list.CreateElement("GuidList"));
            foreach (var guid in guids)
                root.AppendChild(list.CreateElement("GUID")).InnerText = guid.ToString();
            return list.OuterXml;
        }

        /// <summary>
        /// Parameters must come as name/value pairs, and a null value is bound as DBNull so that it
        /// is stored as SQL NULL. The command is disposed by Execute, Scalar and Column, not here.
        /// </summary>
        private SqliteCommand Command(string sql, object[] parameters)
        {
            var command = Connection.CreateCommand();
            command.CommandText = sql;
            for (var i = 0; i < parameters.Length; i += 2)
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            return command;
        }

        /// <summary>Runs SQL; parameters are given as name, value, name, value, ...</summary>
        private int Execute(string sql, params object[] parameters)
        {
            using (var command = Command(sql, parameters))
                return command.ExecuteNonQuery();
        }

        private object Scalar(string sql, params object[] parameters)
        {
            using (var command = Command(sql, parameters))
            {
                var result = command.ExecuteScalar();
                // DBNull becomes null so that callers can use ??, as LoadConfig does.
                return result == DBNull.Value ? null : result;
            }
        }

        private List<string> Column(string sql, params object[] parameters)
        {
            var result = new List<string>();
            using (var command = Command(sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                // Collects the first column of every row in order; no rows gives an empty list.
                while (reader.Read())
                    result.Add(reader.GetString(0));
            }
            return result;
        }
    }
}
