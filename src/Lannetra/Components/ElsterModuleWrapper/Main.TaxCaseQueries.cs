/*
 * Public methods on the partial Main class that answer queries about tax cases in the ELSTER
 * database, and that look up tax office data through the ERIC native bindings. Most database
 * methods first clear Options.IsUpdateDialogLocked and call
 * RunDbUpdateWithDataPathFromApplication. When that call returns false, they return an empty
 * result or null without opening the database. Otherwise each one opens a data server with
 * GetInitializedDataServer(application) inside a using block, so the server lives for a single
 * call. The server's string out-parameters are then turned into guids, strings or tuples. The tax
 * office methods skip the database, create a short-lived EricFacade, and parse its XML with
 * FillFinanzamtsdatenFromXml.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUtilities;
using Lannetra.Components.ElsterAppAdaptor;
using Lannetra.Components.ElsterController;
using Lannetra.Components.ElsterInterfaces.V2;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.EricWrapper;
using Lannetra.Components.EricWrapper.NativeBindings;
using EricTypes = Lannetra.Components.EricWrapper.NativeBindings.EricTypes;

namespace Lannetra.Components.ElsterModuleWrapper
{
    public partial class Main : IDisposable
    {
        /// <summary>
        /// Gets the registration state, the transfer ticket and the protocol of a given tax case.
        /// </summary>
        /// <param name="application">Specifica module data from the specifica store</param>
        /// <param name="taxCase">The guid of the tax case.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public Tuple<bool, string, string> GetElstamTaxCaseInfo(XmlNode application, Guid taxCase)
        {
            Lannetra.Components.ElsterUtilities.Options.IsUpdateDialogLocked = false;
            // The || short-circuits: while DatabaseUpdateSuppressedWhileSendingElstam is set, the
            // update is not even attempted. Both the suppressed case and a failed update return
            // (false, "", ""), which callers see as an unregistered case with no ticket and no
            // protocol.
            if (this.DatabaseUpdateSuppressedWhileSendingElstam || !Main.RunDbUpdateWithDataPathFromApplication(application))
            {
                return new Tuple<bool, string, string>(false, string.Empty, string.Empty);
            }
            ElsterDbDeclarations.StatusIDs dbStatus;
            string status, regNr, protocol;
            bool isRegistered = false;
            // The server is created only after the update check has passed. The status read and
            // both field reads go through this one instance before it is disposed.
            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                // The guid is passed as its default ToString() form, lowercase with hyphens. Every
                // data server call in this file keys tax cases by that string form.
                dataServer.GetStatus(taxCase.ToString(), out dbStatus, out status);
                // Only Successful counts as registered. Every other status yields false,
                // while the ticket and protocol are still returned.
                if (dbStatus == ElsterDbDeclarations.StatusIDs.Successful)
                {
                    isRegistered = true;
                }

                // The ticket and the protocol are read by field name whatever the status is.
                // Whatever the server writes into the out parameters is passed through unchanged.
                dataServer.GetField(taxCase.ToString(), "TransferTicket", out regNr);
                dataServer.GetField(taxCase.ToString(), "Protocol", out protocol);
            }
            // Item1 is the registration flag, Item2 the transfer ticket and Item3 the protocol.
            return new Tuple<bool, string, string>(isRegistered, regNr, protocol);
        }

        /// <summary>
        /// This overload runs the database update and then delegates with "ElsterNamespaceV01". Its
        /// callers therefore always get the list adjusted to V01.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public string GetTaxCaseDataWithGivenCompanyGuidAndTaxTypeSinceDate(XmlNode application, Guid company,
            string taxType, int year, int code)
        {
            Lannetra.Components.ElsterUtilities.Options.IsUpdateDialogLocked = false;
            // A failed update returns string.Empty here. The delegated overload's own check would
            // instead throw an ElsterException.
            if (!Main.RunDbUpdateWithDataPathFromApplication(application))
            {
                return string.Empty;
            }
            return this.GetTaxCaseDataWithGivenCompanyGuidAndTaxTypeSinceDate(application, company, taxType, year, code,
               "ElsterNamespaceV01");
        }

        /// <summary>
        /// Unlike the overload above, this one does not run the update itself. It only checks that
        /// the update ran or that the database is new, and it throws if neither holds.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "elsterNamespaceVersion")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public string GetTaxCaseDataWithGivenCompanyGuidAndTaxTypeSinceDate(XmlNode application, Guid company,
            string taxType, int year, int code, string elsterNamespaceVersion)
        {
            // Both the data path and the program id are taken from the application node through
            // Specifica.
            if (!ElsterDbUpdateRanSuccessfullyOrMagpieDbIsNew(Specifica.GetDataPath(application),
                Specifica.GetProgramId(application)))
            {
                // The German message states that the ELSTER database update has not been carried
                // out yet. The numeric argument becomes the exception's error code.
                throw new ElsterException("Das ELSTER-Datenbankupdate wurde noch nicht durchgeführt.",
                  -2147220971);
            }
            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                string taxCaseData;
                // The taxType string is mapped to the server's tax type id, while year and code
                // are passed unchanged. The whole result arrives as one string in taxCaseData.
                dataServer.GetTaxCasesOfGivenCompanyTaxTypeSinceDate(company.ToString(),
                    DataTools.GetTaxTypeFromTaxTypeString(taxType), year, code, out taxCaseData);

                // A null or empty result becomes string.Empty. Callers therefore never receive
                // null, and the namespace adjustment never runs on empty input.
                if (string.IsNullOrEmpty(taxCaseData))
                {
                    return string.Empty;
                }

                // Only the exact, case-sensitive text "ElsterNamespaceV01" triggers
                // AdjustToNamespaceV01ForLstaList. Any other version string returns the server
                // data unchanged.
                if (elsterNamespaceVersion == "ElsterNamespaceV01")
                {
                    taxCaseData = AdjustToNamespaceV01ForLstaList(taxCaseData);
                }

                return taxCaseData;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public IEnumerable<Guid> GetTaxCaseGuidsWithGivenCompanyGuidAndTaxTypeAndStatus(XmlNode application, Guid company, string taxType, string status)
        {
            Lannetra.Components.ElsterUtilities.Options.IsUpdateDialogLocked = false;
            if (!Main.RunDbUpdateWithDataPathFromApplication(application))
            {
                return Enumerable.Empty<Guid>();
            }

            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                // Both string inputs are converted to the server's ids before the query. What
                // happens on an unknown text depends on DataTools.
                var taxTypeId = DataTools.GetTaxTypeFromTaxTypeString(taxType);
                var statusId = DataTools.GetStatusEnum(status);
                string guids;
                int count;
                // The server returns a comma-separated guid list together with a count. Only the
                // list is used to build the result, and the count is ignored.
                dataServer.IsTaxCaseOfGivenCompanyTaxTypeStatusAvailable(company.ToString(), taxTypeId, statusId,
                    out guids, out count);
                // The conversion reads only the guids string, so disposing the server at the end
                // of the using block does not affect the returned sequence.
                return Casts.GetGuidEnumeratorFromCommaSeparatedList(guids);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public IEnumerable<Guid> GetSendedTaxCaseGuidsWithGivenCompanyGuidAndTaxTypeAndYearAndCode(XmlNode application, Guid company, string taxType, int year, int code)
        {
            Lannetra.Components.ElsterUtilities.Options.IsUpdateDialogLocked = false;
            if (!Main.RunDbUpdateWithDataPathFromApplication(application))
            {
                return Enumerable.Empty<Guid>();
            }

            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                var taxTypeId = DataTools.GetTaxTypeFromTaxTypeString(taxType);
                // guids starts as an empty string because it is passed by ref and the server
                // overwrites it.
                var guids = string.Empty;
                dataServer.GetGuidListWithCompanyGuidAndTaxTypeAndYearAndCode(company.ToString(), taxTypeId, year, code, ref guids);
                // The raw list is reshaped by GetCommaSeparatedSendCaseString before it is parsed
                // into guids.
                guids = Casts.GetCommaSeparatedSendCaseString(guids);
                return Casts.GetGuidEnumeratorFromCommaSeparatedList(guids);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public IEnumerable<string> GetProtocol(XmlNode application, IEnumerable<Guid> guids)
        {
            Lannetra.Components.ElsterUtilities.Options.IsUpdateDialogLocked = false;
            if (!Main.RunDbUpdateWithDataPathFromApplication(application))
            {
                return Enumerable.Empty<string>();
            }

            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                // The Select is copied into a list inside the using block. This makes every
                // protocol read run while the data server is still open, because a lazy sequence
                // returned as is would be enumerated only after disposal. The result holds one
                // protocol per input guid, in input order.
                var protocols = new List<string>();
                protocols.AddRange(guids.Select(guid => DataServerProvider.GetProtocol(dataServer, guid)));
                return protocols;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public IEnumerable<bool> RemoveTaxCase(XmlNode application, IEnumerable<Guid> guids)
        {
            Lannetra.Components.ElsterUtilities.Options.IsUpdateDialogLocked = false;
            if (!Main.RunDbUpdateWithDataPathFromApplication(application))
            {
                return Enumerable.Empty<bool>();
            }

            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                // As in GetProtocol, the deletions run eagerly here, before the server is
                // disposed. The result holds one bool per guid, in input order. An empty result
                // can mean either that no guids were given or that the update failed.
                var removals = new List<bool>();
                removals.AddRange(
                    guids.Select(guid => DataServerProvider.DeleteTaxCase(dataServer, guid)));
                return removals;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Member has to be dynamically accessible")]
        public IEnumerable<Guid> GetTaxCaseGuidsWithGivenTaxTypeAndStatus(
            XmlNode application, string taxType, string status)
        {
            Lannetra.Components.ElsterUtilities.Options.IsUpdateDialogLocked = false;
            if (!Main.RunDbUpdateWithDataPathFromApplication(application))
            {
                return Enumerable.Empty<Guid>();
            }

            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                // The status text and the tax type text are converted to server enums. Note that
                // the status comes first in the call below.
                var statCode = DataTools.GetStatusEnum(status);
                var taxTypeId = DataTools.GetTaxTypeFromTaxTypeString(taxType);
                string guids;
                int count;
                dataServer.GetGuidListWithStatusAndTaxType(statCode, taxTypeId, string.Empty, out guids, out count);
                // Unlike the company lookups, this list is XML and is parsed only when count is
                // above zero. A count of 0 yields an empty Collection<Guid> without touching the
                // guids string.
                return count > 0 ? Casts.GetGuidCollectionFromXml(guids) : new Collection<Guid>();
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Member has to be dynamically accessible")]
        public void SetSingleTaxDataField(XmlNode application, Guid taxCase, string field, string value)
        {
            Lannetra.Components.ElsterUtilities.Options.IsUpdateDialogLocked = false;
            if (!Main.RunDbUpdateWithDataPathFromApplication(application))
            {
                return;
            }

            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                // errorCode starts as ERR_NO_ERROR and is passed by ref. If the server throws
                // before setting it, the wrapped exception carries the no-error code.
                var errorCode = ElsterDbDeclarations.ErrorCode.ERR_NO_ERROR;
                string additionalInfo = null;

                try
                {
                    dataServer.SetSingleTaxDataField(taxCase.ToString(), field, value, ref errorCode, ref additionalInfo);
                }
                catch (Exception ex)
                {
                    // Every exception is rewrapped as an ElsterException whose message names the
                    // value, the field and the original message. The original exception is not
                    // attached as an inner exception, so only its message survives.
                    throw new ElsterException(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            "The value {0} of field {1} could not be set. {2}",
                            value,
                            field,
                            ex.Message),
                        (int)errorCode);
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "application")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "dataProvider")]
        public void SetDataProvider(
            XmlNode application, XmlNode dataProvider)
        {
            Lannetra.Components.ElsterUtilities.Options.IsUpdateDialogLocked = false;
            if (!Main.RunDbUpdateWithDataPathFromApplication(application))
            {
                return;
            }

            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                var errorCode = ElsterDbDeclarations.ErrorCode.ERR_NO_ERROR;

                try
                {
                    string additionalInfo;
                    string addInfoData;
                    string setDataInfo = null;
                    // The BASE_DATA read returns the configuration XML in additionalInfo plus a
                    // second value in addInfoData. addInfoData is handed back to SetData by ref
                    // without being changed.
                    dataServer.GetData(
                        ElsterDbDeclarations.DataProviderActionType.BASE_DATA,
                        string.Empty, out addInfoData, string.Empty, out additionalInfo);

                    var configXml = new XmlDocument();
                    // LoadXml throws on null or malformed text. That exception is caught below and
                    // wrapped just like a server error.
                    configXml.LoadXml(additionalInfo);

                    // The provider node is written into the loaded configuration document, and its
                    // InnerXml becomes the complete configuration string sent back.
                    var newConfigXml = WriteDataProviderToConfigData(dataProvider, configXml).InnerXml;

                    // The whole base configuration is written back in one SET_BASE_DATA call, so
                    // this is a read-modify-write across two server calls.
                    dataServer.SetData(
                        ElsterDbDeclarations.DataProviderActionType.SET_BASE_DATA,
                        string.Empty,
                        ref addInfoData,
                        string.Empty,
                        newConfigXml,
                        ref errorCode,
                        ref setDataInfo);
                }
                catch (Exception ex)
                {
                    // errorCode holds whatever SetData left in it, or ERR_NO_ERROR if the failure
                    // happened during the read or the parse.
                    throw new ElsterException(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            "The data provider could not be set. {0}",
                            ex.Message),
                        (int)errorCode);
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "application")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public XmlDocument GetDataProvider(XmlNode application)
        {
            Lannetra.Components.ElsterUtilities.Options.IsUpdateDialogLocked = false;
            if (!Main.RunDbUpdateWithDataPathFromApplication(application))
            {
                // A failed update returns null here rather than an empty document, so callers must
                // check for null.
                return null;
            }

            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                try
                {
                    string dataAdditionalInfo;
                    string addInfoData;
                    // This is the same BASE_DATA read as in SetDataProvider. Only the
                    // configuration XML in dataAdditionalInfo is used.
                    dataServer.GetData(
                      ElsterDbDeclarations.DataProviderActionType.BASE_DATA,
                      string.Empty, out addInfoData, string.Empty, out dataAdditionalInfo);

                    var configXml = new XmlDocument();
                    configXml.LoadXml(dataAdditionalInfo);
                    return GetDataProviderFromConfigData(configXml);
                }
                catch (Exception ex)
                {
                    // Read and parse failures surface as an IOException that keeps the original as
                    // its inner exception. The setters above use ElsterException instead.
                    throw new IOException(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            "The data provider could not be read. {0}",
                            ex.Message),
                        ex);
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public string GetStatus(XmlNode application, Guid taxCase)
        {
            // status is declared outside the using block so that it can be returned after the
            // server is disposed. The numeric statusId is discarded.
            string status;
            ElsterDbDeclarations.StatusIDs statusId;
            Lannetra.Components.ElsterUtilities.Options.IsUpdateDialogLocked = false;
            if (!Main.RunDbUpdateWithDataPathFromApplication(application))
            {
                // A failed update gives an empty string, which callers cannot tell apart from an
                // empty status text.
                return string.Empty;
            }
            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                try
                {
                    dataServer.GetStatus(taxCase.ToString(), out statusId, out status);
                }
                catch (Exception ex)
                {
                    // Server failures are rethrown as an IOException that keeps the original
                    // exception as inner.
                    throw new IOException(
                        string.Format(CultureInfo.CurrentCulture,
                        "The data provider could not be read. {0}",
                        ex.Message),
                        ex);
                }
            }
            return status;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "company")]
        public IEnumerable<object> GetLstbProtocolState(XmlNode application, Guid company, string elsterNamespaceVersion)
        {
            Lannetra.Components.ElsterUtilities.Options.IsUpdateDialogLocked = false;
            if (!Main.RunDbUpdateWithDataPathFromApplication(application))
            {
                return Enumerable.Empty<object>();
            }

            using (IDataServer dataServer = GetInitializedDataServer(application))
            {
                // These locals are given initial values, but both branches below overwrite guids
                // and count through their out parameters.
                string guids = string.Empty;
                IEnumerable<Guid> guidsEnumerator = null;
                int count = 0;
                // Guid.Empty selects WaitingForProtocol cases of all companies; any other value
                // narrows the list to that company.
                if (company == Guid.Empty)
                {
                    dataServer.GetGuidListWithStatus(ElsterDbDeclarations.StatusIDs.WaitingForProtocol, out guids, out count);
                }
                else
                {
                    dataServer.GetGuidListWithStatusAndCompanyGuid(ElsterDbDeclarations.StatusIDs.WaitingForProtocol, company, out guids, out count);
                }
                guids = Casts.GetCommaSeparatedSendCaseString(guids);
                guidsEnumerator = Casts.GetGuidEnumeratorFromCommaSeparatedList(guids);
                // Fetch is handed only the guids of WaitingForProtocol cases, after the same
                // conversion as in the send-case lookup.
                return this.Fetch(application, guidsEnumerator, elsterNamespaceVersion);
            }
        }

        /// <summary>
        /// Retrieve the latest general Elster version.
        /// </summary>
        /// <returns>General version in form Major.Minor.TechnicalBuild.BuildNumber</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public string GetElsterVersion()
        {
            // This delegates straight to ElsterVersion without checking the database update,
            // unlike ElsterVersionTyped.
            return ElsterVersion.GetElsterVersion();
        }

        /// <summary>
        /// Retrieve the latest general Elster version with product version suffix.
        /// </summary>
        /// <returns>General version in form Major.Minor.TechnicalBuild.BuildNumber.ProductVersion</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public string GetElsterLongVersion()
        {
            return ElsterVersion.GetElsterLongVersion();
        }

        /// <summary>
        /// Gets Elster version as typed object.
        /// </summary>
        /// <returns>Elster version as typed object or an empty version if update wasn't done</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public Version ElsterVersionTyped()
        {
            // Empty strings are passed for the data path and the program id. If the update has not
            // run, the result is new Version(), which is 0.0.
            if (!ElsterDbUpdateRanSuccessfullyOrMagpieDbIsNew(string.Empty, string.Empty))
            {
                return new Version();
            }

            ////To update LOG if Elster DBUpdate was performed already and user prints Elster version
            Lannetra.Components.ElsterUtilities.Options.ElsterDbUpdateRanButLogeNotInitialized = false;

            return new Version(ElsterVersion.GetElsterVersion());
        }

        /// <summary>
        /// Gets Bundessteuer Nr from the given Bundesland Nr.
        /// </summary>
        /// <param name="bulaNr">Bundesland Nr</param>
        /// <param name="steuerNr">Steuer Nr</param>
        /// <returns>Bundessteuer Nr</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public string GetBundessteuerNr(long bulaNr, string steuerNr)
        {
            FederalState bulaNr2;
            // Enum.TryParse accepts any numeric string that fits FederalState's underlying type,
            // even one with no named member. For example, "99" parses successfully, so the check
            // mainly filters numbers that are out of range.
            if (Enum.TryParse(bulaNr.ToString(CultureInfo.InvariantCulture), out bulaNr2))
            {
                string bundessteuerNr;
                // The federal state actually used is resolved again by TaxNumber.GetFederalState
                // from the same number string, not taken from the parsed enum value.
                var federalState = TaxNumber.GetFederalState(bulaNr.ToString(CultureInfo.InvariantCulture));
                bundessteuerNr = TaxNumber.GetFederalTaxNumber(steuerNr, federalState);

                // A null from GetFederalTaxNumber becomes string.Empty, the same result as an
                // unparsable state number.
                return bundessteuerNr ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets Bundessteuer Nr from the given Bundesland Nr index
        /// </summary>
        /// <param name="index">Bundesland Nr Index</param>
        /// <param name="steuerNr">Steuer Nr</param>
        /// <returns>Bundessteuer Nr</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public string GetBundessteuerNrWithIndex(long index, string steuerNr)
        {
            FederalState bulaNr;
            // Here the parsed value is used directly as the FederalState. For example, index 3
            // selects the member whose numeric value is 3.
            if (Enum.TryParse(index.ToString(CultureInfo.InvariantCulture), out bulaNr))
            {
                string bundessteuerNr;
                bundessteuerNr = TaxNumber.GetFederalTaxNumber(steuerNr, bulaNr);
                return bundessteuerNr ?? string.Empty;
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets Finanzamtsdaten for the given Bundessteuer Nr.
        /// </summary>
        /// <param name="bundessteuerNr">Bundessteuer Nr</param>
        /// <returns>Finanzamtsdaten</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public object GetFinanzamtsdaten(string bundessteuerNr)
        {
            // A new EricFacade is created for each lookup and is disposed after the XML has been
            // parsed into the result.
            using (var eric = new EricFacade())
            {
                string retXml;
                // The native call's return value is not checked. An empty or missing retXml still
                // produces a default Finanzamtsdaten through the parser.
                eric.NativeBindings.EricHoleFinanzamtsdaten(
                    bundessteuerNr,
                    out retXml);

                return Main.FillFinanzamtsdatenFromXml(retXml);
            }
        }

        /// <summary>
        /// This parser is static and public, so it turns raw ERIC tax office XML into the typed
        /// result without needing a Main instance.
        /// </summary>
        public static EricTypes.Finanzamtsdaten FillFinanzamtsdatenFromXml(string xml)
        {
            // See EricTypes.cs: EricTypes.Finanzamtsdaten for further information
            EricTypes.Finanzamtsdaten finAmt = new EricTypes.Finanzamtsdaten();

            // Null or empty input returns an object with all fields left at their defaults.
            if (string.IsNullOrEmpty(xml))
            {
                return finAmt;
            }

            // This pattern removes every xmlns and xsi attribute, with or without a prefix, so
            // that the unqualified XPath names below can match. Without it, a root such as
            // <EricHoleFinanzamtsdaten xmlns="..."> sits in a default namespace, and
            // SelectSingleNode("EricHoleFinanzamtsdaten") would find nothing.
            string removeAttributesPattern = @"xmlns(:\w+)?=""([^""]+)""|xsi(:\w+)?=""([^""]+)""";
            // Only the exact attribute text version="1" is removed. Other version values stay in
            // the XML.
            string versionPattern = @"version=""1""";

            xml = Regex.Replace(xml, removeAttributesPattern, "");
            xml = Regex.Replace(xml, versionPattern, "");
            var retDoc = new XmlDocument();
            // LoadXml throws on malformed XML. That exception is not caught here and reaches the
            // caller.
            retDoc.LoadXml(xml);

            // The root element must carry exactly this name. Otherwise the default object is
            // returned.
            XmlNode rootXml = retDoc.SelectSingleNode("EricHoleFinanzamtsdaten");

            if (rootXml == null)
            {
                return finAmt;
            }

            ////-- Daten des Finanzamts
            XmlNode corporateDataXml = rootXml.GetNodeFromXmlPath("Finanzamtsdaten");
            // Without a Finanzamtsdaten node, nothing else is read, even when the address, contact
            // or bank lists are present.
            if (corporateDataXml == null)
            {
                return finAmt;
            }

            finAmt.BUFA_NR = corporateDataXml.GetStringFromChildNode("BuFaNr");
            finAmt.Finanzamtsname = corporateDataXml.GetStringFromChildNode("Name");

            XmlNode addressListXml = rootXml.GetNodeFromXmlPath("AdresseListe");
            if (addressListXml != null)
            {
                ////-- Adressdaten
                ////-- Hausanschrift
                XmlNode addressInfoXml = addressListXml.SelectSingleNode("Adresse[@typ=\"Hausanschrift\"]");
                if (addressInfoXml != null)
                {
                    finAmt.Strasse = addressInfoXml.GetStringFromChildNode("Strasse");
                    finAmt.PLZ = addressInfoXml.GetStringFromChildNode("PLZ");
                    finAmt.Ort = addressInfoXml.GetStringFromChildNode("Ort");
                }

                ////-- Postfach
                XmlNode pOBoxInfoXml = addressListXml.SelectSingleNode("Adresse[@typ=\"Postfachadresse\"]");
                if (pOBoxInfoXml != null)
                {
                    finAmt.PLZ_Postfach = pOBoxInfoXml.GetStringFromChildNode("PLZ");
                    finAmt.Postfach_Nr = pOBoxInfoXml.GetStringFromChildNode("Postfachnummer");
                }
            }

            XmlNode contactListXml = rootXml.GetNodeFromXmlPath("KontaktListe");
            if (contactListXml != null)
            {
                ////-- Kommunikationsverbindung
                XmlNodeList contactInfoXmlList = contactListXml.SelectNodes(@"Kontakt");
                if (contactInfoXmlList != null)
                {
                    // Each Kontakt is matched by its Bezeichnung, ignoring case. When two entries
                    // share a label, such as two "Tel" entries, the later one overwrites the
                    // earlier one.
                    foreach (XmlNode contactInfoXml in contactInfoXmlList)
                    {
                        if (contactInfoXml != null)
                        {
                            string bezeichnung = contactInfoXml.GetStringFromChildNode("Bezeichnung");
                            if (string.Compare(bezeichnung, "Tel", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                finAmt.Telefon = contactInfoXml.GetStringFromChildNode("Inhalt");
                            }

                            if (string.Compare(bezeichnung, "Fax", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                finAmt.FAX = contactInfoXml.GetStringFromChildNode("Inhalt");
                            }

                            if (string.Compare(bezeichnung, "URL", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                finAmt.URL = contactInfoXml.GetStringFromChildNode("Inhalt");
                            }
                        }
                    }
                }
            }

            XmlNode bankConnectionsListXml = rootXml.GetNodeFromXmlPath("BankverbindungListe");
            if (bankConnectionsListXml != null)
            {
                ////-- Bankverbindung
                XmlNodeList bankConnectionInfoXmlList = bankConnectionsListXml.SelectNodes(@"Bankverbindung");
                if (bankConnectionInfoXmlList != null)
                {
                    foreach (XmlNode bankConnectionInfoXml in bankConnectionInfoXmlList)
                    {
                        if (bankConnectionInfoXml != null)
                        {
                            var financeInstitution = bankConnectionInfoXml.GetStringFromChildNode("Finanzinstitut");
                            // An entry whose institution is "Deutsche Bundesbank", compared
                            // without regard to case, fills slot 1. Every other institution goes
                            // to the local slot, where the last such entry wins.
                            if (string.Compare(financeInstitution, "Deutsche Bundesbank", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                finAmt.Bankbezeichnung_1 = bankConnectionInfoXml.GetStringFromChildNode("Finanzinstitut");
                                finAmt.IBAN_1 = bankConnectionInfoXml.GetStringFromChildNode("IBAN");
                                finAmt.BIC_1 = bankConnectionInfoXml.GetStringFromChildNode("BIC");
                            }
                            else
                            {
                                finAmt.Bankbezeichnung_oertlich = bankConnectionInfoXml.GetStringFromChildNode("Finanzinstitut");
                                finAmt.IBAN_oertlich = bankConnectionInfoXml.GetStringFromChildNode("IBAN");
                                finAmt.BIC_oertlich = bankConnectionInfoXml.GetStringFromChildNode("BIC");
                            }
                        }
                    }

                    // If no Bundesbank entry was found, slot 1 copies the local values. With a
                    // single entry for another institution, slot 1 and the local slot therefore
                    // hold the same name, IBAN and BIC.
                    if (string.IsNullOrEmpty(finAmt.Bankbezeichnung_1))
                    {
                        finAmt.Bankbezeichnung_1 = finAmt.Bankbezeichnung_oertlich;
                        finAmt.IBAN_1 = finAmt.IBAN_oertlich;
                        finAmt.BIC_1 = finAmt.BIC_oertlich;
                    }
                }
            }

            XmlNode openingHoursListXml = rootXml.GetNodeFromXmlPath("OeffnungszeitListe");
            if (openingHoursListXml != null)
            {
                // Only the Oeffnungszeit child value read by GetStringFromChildNode is stored.
                // Further opening time entries are not collected.
                finAmt.Oeffnungszeiten = openingHoursListXml.GetStringFromChildNode("Oeffnungszeit");
            }

            ////--  Bemerkungsdaten zum Finanzamt
            XmlNode remarksListXml = rootXml.GetNodeFromXmlPath("BemerkungListe");
            if (remarksListXml != null)
            {
                finAmt.Bemerkung = remarksListXml.GetStringFromChildNode("Bemerkung");
            }

            ////--  Sonstige Daten zum Finanzamt
            finAmt.Hauptstelle_Aussenstellen = corporateDataXml.GetStringFromChildNode("Aussenstellen");

            return finAmt;
        }

        /// <summary>
        /// Gets all Finanzamtsdaten for the given Bundesland Nr.
        /// </summary>
        /// <param name="bulaNr">Bundesland Nr</param>
        /// <returns>Finanzamtsdaten</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public string GetAllFinAmtDataForBula(int bulaNr)
        {
            // The facade is created and disposed even when the state number fails to parse. In
            // that case the method returns an empty string without calling ERIC.
            using (var eric = new EricFacade())
            {
                var finAmt = string.Empty;
                FederalState fedState;
                // The same Enum.TryParse rule as in GetBundessteuerNr applies.
                // GetEricFederalStateCode converts the enum to the code passed to ERIC, and ERIC's
                // raw result string is returned without parsing.
                if (Enum.TryParse(bulaNr.ToString(CultureInfo.InvariantCulture), out fedState))
                {
                    eric.NativeBindings.EricHoleFinanzaemter(
                        TaxNumber.GetEricFederalStateCode(fedState),
                        out finAmt);
                }

                return finAmt;
            }
        }
    }
}
