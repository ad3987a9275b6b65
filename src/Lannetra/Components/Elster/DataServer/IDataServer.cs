/*
 * Declares what a data server offers on the local ELSTER store: setup and string parameters,
 * whole-case reads and writes keyed by a guid string, single fields and status, removal of cases,
 * and queries that return the guids of matching cases. Methods that take ref errCode and errText
 * report failure through that pair. Most other methods hand back their result in out or ref
 * parameters rather than as a return value.
 */
using System;
using System.Xml;
using Lannetra.Components.Elster.DbDeclarations;

namespace Lannetra.Components.Elster.DataServer
{
    /// <summary>
    /// The local ELSTER database: tax cases (Steuerdaten documents with their status and fields),
    /// the configuration XML and the list of cases to send.
    /// </summary>
    public interface IDataServer : IDisposable
    {
        bool HideProgressBar { get; set; }

        /// <summary>
        /// Parameters are passed as strings keyed by ParamIdentifier; only the setter has an error
        /// output.
        /// </summary>
        void SetParam(ElsterDbDeclarations.ParamIdentifier identifier, string value, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText);

        void GetParam(ElsterDbDeclarations.ParamIdentifier identifier, string reserved, out string value);

        bool Initialize();

        string GetErrorTitle();

        string GetErrorDetails();

        bool GetData(ElsterDbDeclarations.DataProviderActionType action, string guid, out string info, string reserved, out string data);

        bool GetData(ElsterDbDeclarations.DataProviderActionType action, string guid, out string info, string reserved, out string data, ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion);

        /// <summary>
        /// guidXml is passed by ref, so the call can return guid data as well as receive it.
        /// </summary>
        void SetData(ElsterDbDeclarations.DataProviderActionType action, string guid, ref string guidXml, string reserved, string data, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText);

        void GetField(string guid, string field, out string value);

        void GetField(string guid, ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion, string field, out string value);

        void SetSingleTaxDataField(string guid, string field, string value, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText);

        void GetStatus(string guid, out ElsterDbDeclarations.StatusIDs status, out string statusText);

        void GetStatus(string guid, ElsterDbDeclarations.ElsterNamespaceVersion namespaceVersion, out ElsterDbDeclarations.StatusIDs status, out string statusText);

        void SetStatus(string guid, ElsterDbDeclarations.StatusIDs status, string dateDelivered, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText);

        /// <summary>
        /// Takes a string that may name several guids, as do RemoveSingleTaxDataCase and
        /// SetListOfSendCases.
        /// </summary>
        ElsterDbDeclarations.ElsterNamespaceVersion GetNamespaceIdentifierFromDatabase(string guids);

        void RemoveSingleTaxDataCase(string guids, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText);

        void ChangeScaleOption(string scaleOption, bool set, ref ElsterDbDeclarations.ErrorCode errCode, ref string errText);

        void SetListOfSendCases(string guids);

        void GetTaxDataCount(out long count);

        void GetTaxType(string guid, ref ElsterDbDeclarations.TaxType taxType, ref string taxTypeText);

        void GetTaxTypeFromTaxDataNode(XmlNode taxData, ref ElsterDbDeclarations.TaxType taxType, ref string taxTypeText);

        void GetFederalTaxNr(string taxNumber, long federalState, ref string federalTaxNumber);

        /// <summary>
        /// The GetGuidList methods return their matches as XML in guidXml and the number found in
        /// count; firmaId narrows the matches by company identifier.
        /// </summary>
        void GetGuidListWithTaxType(ElsterDbDeclarations.TaxType taxType, string firmaId, out string guidXml, out int count);

        void GetGuidListWithStatus(ElsterDbDeclarations.StatusIDs status, out string guidXml, out int count);

        void GetGuidListWithStatusAndCompanyGuid(ElsterDbDeclarations.StatusIDs status, Guid companyGuid, out string guidXml, out int count);

        void GetGuidListWithStatusAndTaxType(ElsterDbDeclarations.StatusIDs status, ElsterDbDeclarations.TaxType taxType, string firmaId, out string guidXml, out int count);

        /// <summary>
        /// Unlike its neighbours, this query returns only guidXml, through ref, and no count.
        /// </summary>
        void GetGuidListWithCompanyGuidAndTaxTypeAndYearAndCode(string companyGuid, ElsterDbDeclarations.TaxType taxType, int year, int code, ref string guidXml);

        /// <summary>
        /// Returns whether any case matches, and gives the matching guids and their count in the
        /// out parameters.
        /// </summary>
        bool IsTaxCaseOfGivenCompanyTaxTypeStatusAvailable(string companyGuid, ElsterDbDeclarations.TaxType taxType, ElsterDbDeclarations.StatusIDs status, out string guids, out int count);

        void GetTaxCasesOfGivenCompanyTaxTypeSinceDate(string companyGuid, ElsterDbDeclarations.TaxType taxType, int year, int code, out string taxCaseData);

        /// <summary>
        /// Returns a single Guid rather than a list.
        /// </summary>
        Guid GetLatestSendedTaxCase(ElsterDbDeclarations.TaxType taxType, Guid companyGuid);
    }
}
