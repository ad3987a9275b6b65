/*
 * Stores ELSTER tax cases as Steuerdaten XML documents in a TaxCase table and keeps extra named
 * fields in a TaxField table. The columns used for queries (tax type, status, company, FirmaId,
 * year, code, delivery date) are copied out of the document's Verwaltung part on every save. Load
 * turns a row into a StoredCase, callers change its XML in memory, and SaveCase writes the whole
 * row back, so every change to a document must end in SaveCase for the columns to stay in step.
 * StoreTaxCase brings new documents in, and the query methods select guids by column and format
 * them through BuildGuidList.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.Elster.DataServer
{
    /// <summary>
    /// The tax cases: stored documents, their fields, status and the queries.
    /// </summary>
    public partial class MagpieDataServer
    {
        /// <summary>
        /// The first element in RealData must be in this namespace for data to count as V11;
        /// anything else counts as V0_1.
        /// </summary>
        private const string ElsterNamespaceV11 = "http://www.elster.de/elsterxml/schema/v11";

        /// <summary>
        /// Prefix for the guid queries; each caller appends its own condition and parameters.
        /// </summary>
        private const string SelectGuids = "SELECT Guid FROM TaxCase WHERE ";

        /// <summary>
        /// A loaded case. The tax type lives only in its column, not in the document. Document is
        /// the root Steuerdaten element of a parsed copy, so edits stay in memory until SaveCase.
        /// </summary>
        private sealed class StoredCase
        {
            public Guid Guid;
            public ElsterDbDeclarations.TaxType TaxType;
            public XmlElement Document;
        }

        public void GetField(string guid, string field, out string value)
        {
            // Unknown cases and missing fields both yield an empty string.
            value = string.Empty;
            var stored = Load(guid);
            if (stored == null)
                return;

            // Two pseudo-fields come from outside Verwaltung: Data is the inner XML of RealData,
            // and TaxType is the text form of the stored tax type.
            switch (field)
            {
                case "Data":
                    value = stored.Document["RealData"]?.InnerXml ?? string.Empty;
                    return;
                case "TaxType":
                    value = DataTools.GetTaxTypeAsString(stored.TaxType);
                    return;
            }

            // Other names are looked up in Verwaltung first, with CompanyGuid read as FirmaGuid,
            // and only then in TaxField, so a document element hides a TaxField row with the same
            // name.
            var element = DocumentField(stored.Document, FieldElement(field));
            value = element != null
                ? element.InnerText
                : (string)Scalar("SELECT Value FROM TaxField WHERE Guid = @guid AND Name = @name", "@guid", stored.Guid.ToString(), "@name", field) ?? string.Empty;
        }

        public void GetField(string guid, ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion, string field, out string value)
        {
            GetField(guid, field, out value);
        }

        public void SetSingleTaxDataField(string guid, string field, string value, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText)
        {
            // errCode and errText are reset first, so a call that succeeds clears an earlier
            // error.
            errCode = ElsterDbDeclarations.ErrorCode.Success;
            errText = string.Empty;
            try
            {
                var stored = Load(guid);
                if (stored == null)
                {
                    SetUnknownCaseError(guid, ref errCode, ref errText);
                    return;
                }

                // A null value is stored as an empty string.
                value = value ?? string.Empty;
                var element = DocumentField(stored.Document, FieldElement(field));
                // Data replaces the whole RealData content, creating RealData if needed; malformed
                // XML in the value raises XmlException, which is reported as ErrInvalidTaxdata.
                if (field == "Data")
                {
                    EnsureElement(stored.Document, "RealData").InnerXml = value;
                }
                else if (field == "TaxType")
                {
                    // TaxType changes only the in-memory tax type, which SaveCase then writes to
                    // the column; unknown text gives Undefined.
                    stored.TaxType = DataTools.GetTaxTypeFromTaxTypeString(value);
                }
                else if (element != null)
                {
                    element.InnerText = value;
                }
                else
                {
                    // Names with no Verwaltung element go to TaxField and return early, because
                    // the document itself is unchanged and needs no save.
                    Execute("INSERT OR REPLACE INTO TaxField (Guid, Name, Value) VALUES (@guid, @name, @value)",
                        "@guid", stored.Guid.ToString(), "@name", field, "@value", value);
                    return;
                }
                SaveCase(stored);
            }
            catch (Exception e)
            {
                // XML errors become ErrInvalidTaxdata, and all other failures AccessDatabase.
                SetError(e is XmlException ? ElsterDbDeclarations.ErrorCode.ErrInvalidTaxdata : ElsterDbDeclarations.ErrorCode.AccessDatabase,
                    e.Message, ref errCode, ref errText);
            }
        }

        public void GetStatus(string guid, out ElsterDbDeclarations.StatusIDs status, out string statusText)
        {
            var stored = Load(guid);
            // The status comes from the text of the document's Status element, not from the Status
            // column; an unknown case gives empty text and UNDEFINED.
            statusText = stored == null ? string.Empty : Text(stored.Document, "Status");
            status = DataTools.GetStatusEnum(statusText);
        }

        public void GetStatus(string guid, ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion, out ElsterDbDeclarations.StatusIDs status, out string statusText)
        {
            GetStatus(guid, out status, out statusText);
        }

        /// <summary>
        /// Sets the status and, unless null, the delivery date ("yyyyMMddHHmmss").
        /// </summary>
        public void SetStatus(string guid, ElsterDbDeclarations.StatusIDs status, string dateDelivered, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText)
        {
            errCode = ElsterDbDeclarations.ErrorCode.Success;
            errText = string.Empty;
            try
            {
                var stored = Load(guid);
                if (stored == null)
                {
                    SetUnknownCaseError(guid, ref errCode, ref errText);
                    return;
                }

                // The status is written as the enum name so that GetStatusEnum reads it back.
                // KorbInfoField uses an existing Status element anywhere in Verwaltung, or else
                // places it under Verwaltung/KorbInfo.
                KorbInfoField(stored.Document, "Status").InnerText = status.ToString();
                // null keeps the stored delivery date, while an empty string clears it; that drops
                // the case from the queries that require DateDelivered <> ''.
                if (dateDelivered != null)
                    KorbInfoField(stored.Document, "DateDelivered").InnerText = dateDelivered;
                SaveCase(stored);
            }
            catch (Exception e)
            {
                SetError(ElsterDbDeclarations.ErrorCode.AccessDatabase, e.Message, ref errCode, ref errText);
            }
        }

        /// <summary>
        /// The namespace version of the ELSTER data of the first case listed; Unknown when there
        /// is no such case.
        /// </summary>
        public ElsterDbDeclarations.ElsterNamespaceVersion GetNamespaceIdentifierFromDatabase(string guids)
        {
            // Only the first guid counts; an empty list yields Guid.Empty, which StoreTaxCase
            // never stores, so the result is Unknown.
            var stored = Load(ParseGuids(guids).FirstOrDefault().ToString());
            if (stored == null)
                return ElsterDbDeclarations.ElsterNamespaceVersion.Unknown;

            // V11 requires the first child of RealData to be an element in that namespace; a
            // missing RealData, or any other first node, gives V0_1.
            var elster = stored.Document["RealData"]?.FirstChild as XmlElement;
            return elster != null && elster.NamespaceURI == ElsterNamespaceV11
                ? ElsterDbDeclarations.ElsterNamespaceVersion.V11
                : ElsterDbDeclarations.ElsterNamespaceVersion.V0_1;
        }

        public void RemoveSingleTaxDataCase(string guids, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText)
        {
            errCode = ElsterDbDeclarations.ErrorCode.Success;
            errText = string.Empty;
            try
            {
                var removed = new HashSet<Guid>();
                foreach (var guid in ParseGuids(guids))
                {
                    // Field rows are deleted first and without condition. A case counts as removed
                    // only when deleting its TaxCase row affected a row; an unknown guid sets an
                    // error, but the loop goes on.
                    Execute("DELETE FROM TaxField WHERE Guid = @guid", "@guid", guid.ToString());
                    if (Execute("DELETE FROM TaxCase WHERE Guid = @guid", "@guid", guid.ToString()) > 0)
                        removed.Add(guid);
                    else
                        SetUnknownCaseError(guid.ToString(), ref errCode, ref errText);
                }

                // Send-list entries of removed cases are dropped; ToList copies them first,
                // because removing nodes while enumerating ChildNodes would disturb the
                // enumeration.
                var config = LoadConfig();
                foreach (var node in SendCaseNode(config).ChildNodes.Cast<XmlNode>().Where(n => removed.Contains(ParseGuid(n.InnerText))).ToList())
                    node.ParentNode.RemoveChild(node);
                SaveConfig(config);
            }
            catch (Exception e)
            {
                SetError(ElsterDbDeclarations.ErrorCode.AccessDatabase, e.Message, ref errCode, ref errText);
            }
        }

        public void GetTaxDataCount(out long count)
        {
            // Convert accepts whatever integer type the COUNT scalar comes back as.
            count = Convert.ToInt64(Scalar("SELECT COUNT(*) FROM TaxCase"), CultureInfo.InvariantCulture);
        }

        public void GetTaxType(string guid, ref ElsterDbDeclarations.TaxType taxType, ref string taxTypeText)
        {
            var stored = Load(guid);
            taxType = stored == null ? ElsterDbDeclarations.TaxType.Undefined : stored.TaxType;
            taxTypeText = DataTools.GetTaxTypeAsString(taxType);
        }

        /// <summary>
        /// The tax type of the ELSTER data in or below the given node.
        /// </summary>
        public void GetTaxTypeFromTaxDataNode(XmlNode taxData, ref ElsterDbDeclarations.TaxType taxType, ref string taxTypeText)
        {
            // Identify finds the Elster element at or below taxData; an unrecognised tax type, or
            // no Elster element at all, gives Undefined.
            taxType = ToTaxType(Identify(taxData).ElsterTaxType);
            taxTypeText = DataTools.GetTaxTypeAsString(taxType);
        }

        public void GetFederalTaxNr(string taxNumber, long federalState, ref string federalTaxNumber)
        {
            // The federal state is passed as a number string in invariant culture; when no tax
            // number can be built, the result is an empty string.
            var number = TaxNumber.CreateFromAny(taxNumber, federalState.ToString(CultureInfo.InvariantCulture));
            federalTaxNumber = number == null ? string.Empty : number.FederalTaxNumber;
        }

        public void GetGuidListWithTaxType(ElsterDbDeclarations.TaxType taxType, string firmaId, out string guidXml, out int count)
        {
            // Status and TaxType are stored as enum numbers; a null or empty firmaId disables the
            // FirmaId filter through the @firmaId = '' test.
            var guids = Column(SelectGuids + "TaxType = @taxType AND (@firmaId = '' OR FirmaId = @firmaId)",
                "@taxType", (int)taxType, "@firmaId", firmaId ?? string.Empty);
            guidXml = BuildGuidList(guids.Select(Guid.Parse));
            count = guids.Count;
        }

        public void GetGuidListWithStatus(ElsterDbDeclarations.StatusIDs status, out string guidXml, out int count)
        {
            var guids = Column(SelectGuids + "Status = @status", "@status", (int)status);
            guidXml = BuildGuidList(guids.Select(Guid.Parse));
            count = guids.Count;
        }

        public void GetGuidListWithStatusAndCompanyGuid(ElsterDbDeclarations.StatusIDs status, Guid companyGuid, out string guidXml, out int count)
        {
            // CompanyKey normalises the guid the same way SaveCase does when it writes the
            // CompanyGuid column, so both sides compare in one form.
            var guids = Column(SelectGuids + "Status = @status AND CompanyGuid = @company",
                "@status", (int)status, "@company", CompanyKey(companyGuid.ToString()));
            guidXml = BuildGuidList(guids.Select(Guid.Parse));
            count = guids.Count;
        }

        public void GetGuidListWithStatusAndTaxType(ElsterDbDeclarations.StatusIDs status, ElsterDbDeclarations.TaxType taxType, string firmaId, out string guidXml, out int count)
        {
            var guids = Column(SelectGuids + "Status = @status AND TaxType = @taxType AND (@firmaId = '' OR FirmaId = @firmaId)",
                "@status", (int)status, "@taxType", (int)taxType, "@firmaId", firmaId ?? string.Empty);
            guidXml = BuildGuidList(guids.Select(Guid.Parse));
            count = guids.Count;
        }

        /// <summary>The sent (delivered) cases of a company, tax type and period.</summary>
        public void GetGuidListWithCompanyGuidAndTaxTypeAndYearAndCode(string companyGuid, ElsterDbDeclarations.TaxType taxType, int year, int code, ref string guidXml)
        {
            // Only delivered cases match, because SaveCase stores an empty DateDelivered for cases
            // that have not been delivered.
            var guids = Column(SelectGuids + "CompanyGuid = @company AND TaxType = @taxType AND Year = @year AND Code = @code AND DateDelivered <> ''",
                "@company", CompanyKey(companyGuid), "@taxType", (int)taxType, "@year", year, "@code", code);
            guidXml = BuildGuidList(guids.Select(Guid.Parse));
        }

        /// <summary>The cases as a comma-separated list; true when there is one.</summary>
        public bool IsTaxCaseOfGivenCompanyTaxTypeStatusAvailable(string companyGuid, ElsterDbDeclarations.TaxType taxType, ElsterDbDeclarations.StatusIDs status, out string guids, out int count)
        {
            var found = Column(SelectGuids + "CompanyGuid = @company AND TaxType = @taxType AND Status = @status",
                "@company", CompanyKey(companyGuid), "@taxType", (int)taxType, "@status", (int)status);
            // Joins the raw column strings with commas and no spaces; no matches give an empty
            // string and false.
            guids = string.Join(",", found);
            count = found.Count;
            return count > 0;
        }

        /// <summary>
        /// The ELSTER data of the company's cases of the tax type from the given period on, as
        /// &lt;LStaListe&gt;&lt;LSta&gt;data&lt;/LSta&gt;...; empty when there is none.
        /// </summary>
        public void GetTaxCasesOfGivenCompanyTaxTypeSinceDate(string companyGuid, ElsterDbDeclarations.TaxType taxType, int year, int code, out string taxCaseData)
        {
            // Selects from the given period on: for year Y and code 3, this takes year Y with
            // codes 3 and above, plus every later year whatever its code.
            var guids = Column(SelectGuids + "CompanyGuid = @company AND TaxType = @taxType AND (Year > @year OR (Year = @year AND Code >= @code))",
                "@company", CompanyKey(companyGuid), "@taxType", (int)taxType, "@year", year, "@code", code);
            var list = new XmlDocument();
            var root = list.AppendChild(list.CreateElement("LStaListe"));
            foreach (var guid in guids)
            {
                // Each case is reloaded through GetField, and its RealData content becomes one
                // LSta element; the wrapper is always LStaListe, whatever the tax type.
                string data;
                GetField(guid, "Data", out data);
                root.AppendChild(list.CreateElement("LSta")).InnerXml = data;
            }
            // When nothing matches, the result is an empty string rather than an empty LStaListe
            // element.
            taxCaseData = guids.Count > 0 ? list.OuterXml : string.Empty;
        }

        /// <summary>
        /// The last delivered case of the tax type (of the company unless Guid.Empty); Guid.Empty
        /// when there is none.
        /// </summary>
        public Guid GetLatestSendedTaxCase(ElsterDbDeclarations.TaxType taxType, Guid companyGuid)
        {
            // Sorting DateDelivered as text in descending order finds the latest case, because the
            // yyyyMMddHHmmss format sorts in time order; Guid.Empty as company drops the company
            // filter.
            var guids = Column(SelectGuids + "TaxType = @taxType AND DateDelivered <> '' AND (@company = '' OR CompanyGuid = @company) ORDER BY DateDelivered DESC LIMIT 1",
                "@taxType", (int)taxType, "@company", companyGuid == Guid.Empty ? string.Empty : CompanyKey(companyGuid.ToString()));
            return guids.Count > 0 ? Guid.Parse(guids[0]) : Guid.Empty;
        }

        /// <summary>
        /// Parses the data and stores it as a new or replaced case; malformed XML, or a root other
        /// than Steuerdaten, throws XmlException to the caller.
        /// </summary>
        private Guid StoreTaxCase(string data)
        {
            var xml = new XmlDocument();
            xml.LoadXml(data);
            var document = xml.DocumentElement;
            if (document == null || document.Name != "Steuerdaten")
                throw new XmlException("The tax case is no Steuerdaten document.");

            // A missing Guid element, or one that parses to Guid.Empty, gets a new guid. The guid
            // is written back only when the element exists, so a document without one is known
            // only by the returned guid.
            var guidNode = DocumentField(document, "Guid");
            var guid = guidNode == null ? Guid.Empty : ParseGuid(guidNode.InnerText);
            if (guid == Guid.Empty)
                guid = Guid.NewGuid();
            if (guidNode != null)
                guidNode.InnerText = guid.ToString();

            var ident = Identify(document);
            // Year and Code from the ELSTER data fill only existing empty elements, and only with
            // non-negative values.
            FillIfEmpty(document, "Year", ident.Year);
            FillIfEmpty(document, "Code", ident.Code);
            // The tax type is derived from the ELSTER data and is Undefined when it falls outside
            // the shared range.
            SaveCase(new StoredCase { Guid = guid, TaxType = ToTaxType(ident.ElsterTaxType), Document = document });
            // A tax id found in the data is kept as the TaxField row TaxIdentNr, written after the
            // case row.
            if (!string.IsNullOrEmpty(ident.TaxId))
            {
                Execute("INSERT OR REPLACE INTO TaxField (Guid, Name, Value) VALUES (@guid, 'TaxIdentNr', @value)",
                    "@guid", guid.ToString(), "@value", ident.TaxId);
            }
            return guid;
        }

        private void SaveCase(StoredCase stored)
        {
            int year, code;
            // Missing or unparsable Year and Code are stored as 0, since TryParse leaves 0 on
            // failure.
            int.TryParse(Text(stored.Document, "Year"), NumberStyles.Integer, CultureInfo.InvariantCulture, out year);
            int.TryParse(Text(stored.Document, "Code"), NumberStyles.Integer, CultureInfo.InvariantCulture, out code);
            // Every query column is rebuilt from the document, so a save always brings the columns
            // in line with the XML; INSERT OR REPLACE lets the same call both add and overwrite.
            Execute("INSERT OR REPLACE INTO TaxCase (Guid, TaxType, Status, CompanyGuid, FirmaId, Year, Code, DateDelivered, Document) " +
                    "VALUES (@guid, @taxType, @status, @company, @firmaId, @year, @code, @delivered, @document)",
                "@guid", stored.Guid.ToString(),
                "@taxType", (int)stored.TaxType,
                "@status", (int)DataTools.GetStatusEnum(Text(stored.Document, "Status")),
                "@company", CompanyKey(Text(stored.Document, "FirmaGuid")),
                "@firmaId", Text(stored.Document, "FirmaId"),
                "@year", year,
                "@code", code,
                "@delivered", Text(stored.Document, "DateDelivered"),
                "@document", stored.Document.OuterXml);
        }

        private StoredCase Load(string guid)
        {
            // The guid is normalised before the lookup, so any form that ParseGuid accepts finds
            // the row.
            var key = ParseGuid(guid);
            using (var command = Command("SELECT TaxType, Document FROM TaxCase WHERE Guid = @guid", new object[] { "@guid", key.ToString() }))
            using (var reader = command.ExecuteReader())
            {
                // Returns null when no row matches; callers treat that as an unknown case.
                if (!reader.Read())
                    return null;

                var xml = new XmlDocument();
                xml.LoadXml(reader.GetString(1));
                return new StoredCase { Guid = key, TaxType = (ElsterDbDeclarations.TaxType)reader.GetInt32(0), Document = xml.DocumentElement };
            }
        }

        private XmlElement LoadDocument(string guid)
        {
            var stored = Load(guid);
            return stored == null ? null : stored.Document;
        }

        private string GetMasterData(IEnumerable<Guid> guids)
        {
            var list = new XmlDocument();
            var root = list.AppendChild(list.CreateElement("TaxCaseList"));
            // Each case becomes a TaxCase element with a GUID element and a deep copy of its
            // document; unknown guids are skipped, and if no case is found the result is an empty
            // string.
            foreach (var guid in guids)
            {
                var document = LoadDocument(guid.ToString());
                if (document == null)
                    continue;
                var item = root.AppendChild(list.CreateElement("TaxCase"));
                item.AppendChild(list.CreateElement("GUID")).InnerText = guid.ToString();
                item.AppendChild(list.ImportNode(document, true));
            }
            return root.HasChildNodes ? list.OuterXml : string.Empty;
        }

        private void SetUnknownCaseError(string guid, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText)
        {
            // Reported as GeneralElsterError, with a German message that names the guid.
            SetError(ElsterDbDeclarations.ErrorCode.GeneralElsterError,
                string.Format(CultureInfo.CurrentCulture, "Der Steuerfall {0} ist nicht in der ELSTER-Datenbank.", guid), ref errCode, ref errText);
        }

        private static TaxCaseIdentifier Identify(XmlNode taxData)
        {
            // The Elster element is matched by local name, so any namespace works; the node itself
            // is used when it is that element, otherwise its first such descendant in document
            // order.
            var elster = taxData.LocalName == "Elster" ? taxData : taxData.SelectSingleNode("descendant::*[local-name()='Elster']");
            // Without an Elster element, a default TaxCaseIdentifier is returned.
            return elster == null ? new TaxCaseIdentifier() : new TaxTypeIdent().GetTaxCaseIdentifierFieldsOfTaxData(elster);
        }

        private static ElsterDbDeclarations.TaxType ToTaxType(ElsterTaxType elsterTaxType)
        {
            // Keeps the cast only when it round-trips through GetElsterTaxType, that is, when it
            // lies in the shared range; anything above becomes Undefined.
            var taxType = (ElsterDbDeclarations.TaxType)(int)elsterTaxType;
            return DataTools.GetElsterTaxType(taxType) == elsterTaxType ? taxType : ElsterDbDeclarations.TaxType.Undefined;
        }

        /// <summary>The field "CompanyGuid" is the document's FirmaGuid.</summary>
        private static string FieldElement(string field)
        {
            return field == "CompanyGuid" ? "FirmaGuid" : field;
        }

        /// <summary>The first element of that name in the document's Verwaltung part.</summary>
        private static XmlElement DocumentField(XmlElement document, string name)
        {
            // GetElementsByTagName searches all depths below Verwaltung, so a name is found in
            // KorbInfo or in any other sub-part; a document without Verwaltung gives null.
            var found = document["Verwaltung"]?.GetElementsByTagName(name);
            return found != null && found.Count > 0 ? (XmlElement)found[0] : null;
        }

        private static string Text(XmlElement document, string name)
        {
            var element = DocumentField(document, name);
            return element == null ? string.Empty : element.InnerText;
        }

        private static XmlElement KorbInfoField(XmlElement document, string name)
        {
            // An existing element anywhere in Verwaltung wins; otherwise the field is placed under
            // Verwaltung/KorbInfo through EnsureElement.
            return DocumentField(document, name) ?? EnsureElement(EnsureElement(EnsureElement(document, "Verwaltung"), "KorbInfo"), name);
        }

        private static void FillIfEmpty(XmlElement document, string name, int value)
        {
            var element = DocumentField(document, name);
            // Never creates an element: a missing one stays missing, and a negative value leaves
            // an empty element empty.
            if (element != null && element.InnerText.Length == 0 && value >= 0)
                element.InnerText = value.ToString(CultureInfo.InvariantCulture);
        }

        private static string CompanyKey(string companyGuid)
        {
            var guid = ParseGuid(companyGuid);
            // Values that parse to a guid are stored in Guid's standard string form, so different
            // spellings of one guid match; other text is kept trimmed, and null becomes an empty
            // string.
            return guid == Guid.Empty ? (companyGuid ?? string.Empty).Trim() : guid.ToString();
        }
    }
}
