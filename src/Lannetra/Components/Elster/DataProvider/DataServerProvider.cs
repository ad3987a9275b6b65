using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUtilities;
using Lannetra.Components.Elster.TransmissionInterfaces;
using Lannetra.Components.ElsterInternals;
using Lannetra.Components.ElsterInternals.TaxDataAccess.Lstb;
using System;
using System.Globalization;

namespace Lannetra.Components.Elster.DataProvider
{
    /// <summary>
    /// extending the ElsterDataServer with some domain specific methods around business logic
    /// </summary>
    public class DataServerProvider
    {
        /// <summary>
        /// Get an initialized data server with a path where the database file is located
        /// </summary>
        /// <returns>The ElsterDataServerObject that announced itself to be initialized</returns>
        /// <param name="dataPath">Path of database file</param>
        public static IDataServer GetInitializedDataServer(string dataPath)
        {
            return GetInitializedDataServer(dataPath, string.Empty);
        }

        /// <summary>
        /// Get an initialized data server with a path where the database file is located and an ApplicationId
        /// </summary>
        /// <returns>The ElsterDataServerObject that announced itself to be initialized</returns>
        /// <param name="dataPath">Path of database file</param>
        /// <param name="appId">ApplicationId string</param>
        public static IDataServer GetInitializedDataServer(string dataPath, string appId)
        {
            // The server is disposed in the finally block on every early return or exception;
            // clearing this variable before the successful return keeps the returned instance
            // alive.
            IDataServer dataServer = null;

            try
            {
                dataServer = new MagpieDataServer();

                // An empty path skips SetParam, so the server starts with its own default data
                // path.
                if (!string.IsNullOrEmpty(dataPath))
                {
                    ElsterDbDeclarations.ErrorCode errorCode = default(ElsterDbDeclarations.ErrorCode);
                    string error = string.Empty;
                    dataServer.SetParam(ElsterDbDeclarations.ParamIdentifier.PARAM_DataPath, dataPath,
                        ref errorCode, ref error);
                    if (errorCode != ElsterDbDeclarations.ErrorCode.Ok)
                    {
                        // Any error from SetParam ends set-up and returns null, and the finally
                        // block disposes the half-configured server.
                        return null;
                    }
                }

                if (!string.IsNullOrEmpty(appId))
                {
                    ElsterDbDeclarations.ErrorCode errorCode = default(ElsterDbDeclarations.ErrorCode);
                    string error = string.Empty;
                    dataServer.SetParam(ElsterDbDeclarations.ParamIdentifier.PARAM_ApplicationID, appId, ref errorCode,
                        ref error);
                    if (errorCode != ElsterDbDeclarations.ErrorCode.Ok)
                    {
                        return null;
                    }
                }

                if (!dataServer.Initialize())
                {
                    return null;
                }

                var result = dataServer;
                // Ownership moves to the caller here, so the finally block leaves the returned
                // server undisposed.
                dataServer = null;
                return result;
            }
            finally
            {
                dataServer?.Dispose();
            }
        }

        /// <summary>
        /// Sets a string field within the data server
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="guid">GUID of the FieldCase</param>
        /// <param name="fieldName">Name of Field</param>
        /// <param name="value">value to save in Field</param>
        public static void SetField(IDataServer dataServer, Guid guid, string fieldName, string value)
        {
            ElsterDbDeclarations.ErrorCode errorCode = default(ElsterDbDeclarations.ErrorCode);
            string error = string.Empty;

            //set field value
            dataServer.SetSingleTaxDataField(guid.ToString(), fieldName,
                string.IsNullOrEmpty(value) ? string.Empty : value, ref errorCode, ref error);

            if (errorCode != ElsterDbDeclarations.ErrorCode.Ok)
            {
                // Failures are thrown with the server's message and its error code as an int.
                throw new ElsterException(error, (int)errorCode);
            }
        }

        /// <summary>
        /// Sets the HideTaxCase field for given tax case ID
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="taxCaseId">Tax case ID</param>
        public static void SetHideTaxCase(IDataServer dataServer, Guid taxCaseId)
        {
            SetField(dataServer, taxCaseId, "HideTaxCase", "1");
        }

        /// <summary>
        /// Sets the state for the given tax case ID and its date delivered
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="taxCaseId">Tax case ID</param>
        /// <param name="state">The new state</param>
        /// <param name="dateDelivered">The new date delivered value</param>
        public static void SetStateAndDateDelivered(IDataServer dataServer, Guid taxCaseId,
            ElsterDbDeclarations.StatusIDs state, DateTime dateDelivered)
        {
            ElsterDbDeclarations.ErrorCode errorCode = default(ElsterDbDeclarations.ErrorCode);
            string error = string.Empty;
            dataServer.SetStatus(taxCaseId.ToString(), state, 
                dateDelivered.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), 
                ref errorCode, ref error);

            if (errorCode != ElsterDbDeclarations.ErrorCode.Ok)
            {
                throw new ElsterException(error, (int)errorCode);
            }
        }

        /// <summary>
        /// Gets a string field from the data server
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="guid">GUID of the FieldCase</param>
        /// <param name="fieldName">Name of the field</param>
        public static string GetField(IDataServer dataServer, Guid guid, string fieldName)
        {
            var result = string.Empty;
            // Whatever the server writes into result is returned unchanged; no error code is read,
            // so a missing field cannot be told apart from an empty one by this method.
            dataServer.GetField(guid.ToString(), fieldName, out result);

            return result;
        }

        /// <summary>
        /// Gets the status from a transmitted field
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="guid">GUID of the FieldCase</param>
        public static ElsterDbDeclarations.StatusIDs GetStatus(IDataServer dataServer, Guid guid)
        {
            ElsterDbDeclarations.StatusIDs result = default(ElsterDbDeclarations.StatusIDs);
            string error = string.Empty;
            // Errors are not checked, so a failed lookup gives the enum's default value.
            dataServer.GetStatus(guid.ToString(), out result, out error);

            return result;
        }

        /// <summary>
        /// Gets the field for Date Delivered from the data server
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="guid">GUID of the FieldCase</param>
        public static string GetDateDeliveredAsString(IDataServer dataServer, Guid guid)
        {
            return GetField(dataServer, guid, "DateDelivered");
        }

        /// <summary>
        /// Gets the date of sending a case from the data server as DateTime? object
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="guid">GUID of the FieldCase</param>
        public static DateTime? GetDateDelivered(IDataServer dataServer, Guid guid)
        {
            DateTime dateTime;

            // An empty or badly formatted field gives null instead of an exception.
            return DateTime.TryParseExact(GetDateDeliveredAsString(dataServer, guid), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime) 
                ? dateTime 
                : (DateTime?)null;
        }

        /// <summary>
        /// Gets the field for Date Supplied from the data server
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="guid">GUID of the FieldCase</param>
        public static string GetDateSuppliedAsString(IDataServer dataServer, Guid guid)
        {
            return GetField(dataServer, guid, "DateSupplied");
        }

        /// <summary>
        /// Get the field for Calculation date from the data server
        /// </summary>
        public static DateTime? GetCalculationDate(IDataServer dataServer, Guid guid)
        {
            var calculationDateAsString = GetField(dataServer, guid, "DateAbrech");

            // The calculation date holds only a day, in the format yyyyMMdd; "20240305" becomes 5
            // March 2024 at midnight.
            if (string.IsNullOrEmpty(calculationDateAsString))
            {
                return null;
            }

            DateTime calculationDate;

            return DateTime.TryParseExact(calculationDateAsString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out calculationDate) 
                ? calculationDate 
                : (DateTime?)null;
        }

        /// <summary>
        /// Gets the protocol pdf from the data server
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="guid">GUID of the FieldCase</param>
        public static string GetPdfProtocol(IDataServer dataServer, Guid guid)
        {
            return GetField(dataServer, guid, "PdfProtocol");
        }

        /// <summary>
        /// Gets the hidden flag from field case
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="guid">The tax case id</param>
        public static bool GetHiddenFlag(IDataServer dataServer, Guid guid)
        {
            return GetField(dataServer, guid, "HideTaxCase") == "1";
        }

        /// <summary>
        /// Gets the certificate properties that were active on creation of the given send case
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="sendCaseId">Transmission GUID of the send case</param>
        /// <returns></returns>
        public static ICertificateProperties GetCertificatePropertiesFromSendCase(IDataServer dataServer, Guid sendCaseId)
        {
            return CertificateProperties.Create(ReadCertificateInfoFromTaxCase(dataServer, sendCaseId));
        }

        /// <summary>
        /// Gets the field protocol from taxcase
        /// If tax type equals to LSTB (3), the Lstb contract version is transformed from v3 to v6 for namespace version 1.1
        /// </summary>
        /// <returns></returns>
        public static string GetProtocol(IDataServer dataServer, Guid guid)
        {
            var protocol = GetField(dataServer, guid, "Protocol");

            // The protocol is only transformed for the LOHNST tax type; every other type gets the
            // stored text unchanged.
            return GetTaxType(dataServer, guid) == ElsterDbDeclarations.TaxType.LOHNST
                ? LstbProtocolTransformer.TransformFromV3ToV6ForNamespaceV11(protocol)
                : protocol;
        }

        /// <summary>
        /// Gets the field year from taxcase
        /// </summary>
        /// <returns></returns>
        public static int GetYear(IDataServer dataServer, Guid guid)
        {
            // int.Parse throws when the Year field is empty or not a number.
            return int.Parse(GetField(dataServer, guid, "Year"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the field taxtype from taxcase
        /// </summary>
        /// <returns></returns>
        public static ElsterDbDeclarations.TaxType GetTaxType(IDataServer dataServer, Guid guid)
        {
            ElsterDbDeclarations.TaxType taxTypeResult;

            // Parsing ignores case, and an empty or unknown value maps to UNDEFINED; TaxCaseExists
            // depends on this.
            return Enum.TryParse(GetField(dataServer, guid, "TaxType"), true, out taxTypeResult)
                ? taxTypeResult
                : ElsterDbDeclarations.TaxType.UNDEFINED;
        }

        /// <summary>
        /// Gets the field "Company" from taxcase
        /// </summary>
        public static string GetCompany(IDataServer dataServer, Guid guid)
        {
            return GetField(dataServer, guid, "Firma1");
        }

        /// <summary>
        /// Gets the field "Preview" from taxcase
        /// </summary>
        public static bool IsPreview(IDataServer dataServer, Guid guid)
        {
            return GetField(dataServer, guid, "Preview") == "1";
        }

        /// <summary>
        /// Gets the field code as string from taxcase
        /// </summary>
        public static string GetCodeAsString(IDataServer dataServer, Guid guid)
        {
            return GetField(dataServer, guid, "Code");
        }

        /// <summary>
        /// Gets the field code from taxcase
        /// </summary>
        /// <returns>The field code. If the field contents are not an integer value, an exception is thrown</returns>
        public static int GetCode(IDataServer dataServer, Guid guid)
        {
            return int.Parse(GetCodeAsString(dataServer, guid), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the field Payload from taxcase
        /// </summary>
        public static string GetPayload(IDataServer dataServer, Guid guid)
        {
            return GetField(dataServer, guid, "Data");
        }

        /// <summary>
        /// Gets the field TaxNr from taxcase
        /// </summary>
        public static string GetTaxNumber(IDataServer dataServer, Guid guid)
        {
            return GetField(dataServer, guid, "SteuerNr");
        }

        /// <summary>
        /// Gets the field TaxIdentNr from taxcase
        /// </summary>
        public static string GetTaxIdentNumber(IDataServer dataServer, Guid guid)
        {
            return GetField(dataServer, guid, "TaxIdentNr");
        }

        /// <summary>
        /// Gets the field FederalState from taxcase
        /// </summary>
        public static long GetFederalStateId(IDataServer dataServer, Guid guid)
        {
            // Convert.ToInt64 turns a null string into 0 but throws on an empty or non-numeric
            // string.
            return Convert.ToInt64(GetField(dataServer, guid, "BundesLand"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the field CompanyGuid from taxcase
        /// </summary>
        public static Guid GetCompanyGuid(IDataServer dataServer, Guid guid)
        {
            // Guid.Parse throws when the field is empty or not a valid GUID.
            return Guid.Parse(GetField(dataServer, guid, "CompanyGuid"));
        }

        /// <summary>
        /// Gets the field FirmaId from taxcase
        /// </summary>
        public static long GetCompanyId(IDataServer dataServer, Guid guid)
        {
            return Convert.ToInt64(GetField(dataServer, guid, "FirmaId"), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets the field TransferTicket from the taxcase
        /// </summary>
        public static string GetTransferTicket(IDataServer dataServer, Guid guid)
        {
            return GetField(dataServer, guid, "TransferTicket");
        }

        /// <summary>
        /// Retrieves a IProviderInfo object of our data as defined in the taxcase
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="guid">The taxcase ID</param>
        /// <returns>An instance of the IProviderInfo interface with our data as defined in the taxcase</returns>
        public static IProviderInfo GetDataProvider(IDataServer dataServer, Guid guid)
        {
            var name = string.Empty;
            var street = string.Empty;
            var zip = string.Empty;
            var city = string.Empty;
            var email = string.Empty;
            // Each field is read straight from the server, so a field it does not set stays an
            // empty string; unlike the config version, no phone number is read.
            dataServer.GetField(guid.ToString(), "DatLiefName", out name);
            dataServer.GetField(guid.ToString(), "DatLiefStrasse", out street);
            dataServer.GetField(guid.ToString(), "DatLiefPlz", out zip);
            dataServer.GetField(guid.ToString(), "DatLiefOrt", out city);
            dataServer.GetField(guid.ToString(), "DatLiefEmail", out email);

            return new ProviderInfo
            {
                Name = name,
                City = city,
                Email = email,
                Street = street,
                ZipCode = zip
            };
        }

        /// <summary>
        /// Gets the data of a taxcase
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="guid">The taxcase ID</param>
        public static string GetTaxCaseData(IDataServer dataServer, Guid guid)
        {
            var unusedValue = string.Empty;
            var tmpData = string.Empty;
            // Only the tax data output is used; the first out value is ignored, and the V11
            // namespace version is requested explicitly.
            dataServer.GetData(ElsterDbDeclarations.DataProviderActionType.PROVIDE_TAXDATA, guid.ToString(), out unusedValue,
                              string.Empty, out tmpData, ElsterDbDeclarations.ElsterNamespaceVersion.V11);

            return tmpData;
        }

        /// <summary>
        /// Gets the number of tax data
        /// </summary>
        /// <returns>The tax data count</returns>
        public static int GetNumberOfTaxData(IDataServer dataServer)
        {
            long taxDataCount;
            dataServer.GetTaxDataCount(out taxDataCount);

            // The cast does not check for overflow, so a count above int.MaxValue wraps around.
            return (int)taxDataCount;
        }

        /// <summary>
        /// Gets config data
        /// </summary>
        /// <returns>The config data</returns>
        public static string GetConfigData(IDataServer dataServer)
        {
            var data = string.Empty;
            var unusedValue = string.Empty;

            // Config data is not tied to a case, so the case and extra arguments are passed as
            // empty strings.
            dataServer.GetData(ElsterDbDeclarations.DataProviderActionType.PROVIDE_CONFIG, "", out unusedValue, "", out data);

            return data;
        }

        /// <summary>
        /// Writes config data
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="data">the xml config string</param>
        public static void WriteConfigData(IDataServer dataServer, string data)
        {
            ElsterDbDeclarations.ErrorCode errorCode = default(ElsterDbDeclarations.ErrorCode);
            string error = string.Empty;
            var unusedValue = string.Empty;

            // The error code and message are filled in but never checked, so a failed save passes
            // without notice.
            dataServer.SetData(ElsterDbDeclarations.DataProviderActionType.SAVE_CONFIG, "", ref unusedValue, "", data, ref errorCode, ref error);
        }

        /// <summary>
        /// Removes the single tax data case
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="taxCaseId">The tax case id</param>
        /// <returns>True, if successful, else false</returns>
        public static bool DeleteTaxCase(IDataServer dataServer, Guid taxCaseId)
        {
            ElsterDbDeclarations.ErrorCode errorCode = default(ElsterDbDeclarations.ErrorCode);
            string error = string.Empty;
            dataServer.RemoveSingleTaxDataCase(taxCaseId.ToString(), ref errorCode, ref error);

            // The method returns false on failure instead of throwing, unlike SetField and
            // SetStateAndDateDelivered.
            return errorCode == ElsterDbDeclarations.ErrorCode.Ok;
        }

        /// <summary>
        /// Checks if a tax case exists
        /// </summary>
        public static bool TaxCaseExists(IDataServer dataServer, Guid guid)
        {
            // A case counts as existing only when its TaxType field parses to a known type other
            // than UNDEFINED.
            return GetTaxType(dataServer, guid) != ElsterDbDeclarations.TaxType.UNDEFINED;
        }

        /// <summary>
        /// Changes the ChangeScaleOption (for the taxfield data) to true or false
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <param name="scaleOption">The key of the scale option</param>
        /// <param name="value">True, if the scale option should be enabled, else false</param>
        public static void SetChangeScaleOption(IDataServer dataServer, string scaleOption, bool value)
        {
            ElsterDbDeclarations.ErrorCode errorCode = default(ElsterDbDeclarations.ErrorCode);
            string error = string.Empty;
            // The error code is not checked, so a failed change is not reported.
            dataServer.ChangeScaleOption(scaleOption, value, ref errorCode, ref error);
        }

        /// <summary>
        /// Gets the data store path that has been set to the data server
        /// </summary>
        /// <param name="dataServer">The data server</param>
        /// <returns>A string containing the data path</returns>
        public static string GetDefinedDataPath(IDataServer dataServer)
        {
            var path = string.Empty;
            dataServer.GetParam(ElsterDbDeclarations.ParamIdentifier.PARAM_DataPath, null, out path);
            return path;
        }
        
        private static string ReadCertificateInfoFromTaxCase(IDataServer dataServer, Guid taxCaseGuid)
        {
            var value = string.Empty;
            dataServer.GetField(taxCaseGuid.ToString(), "SendCaseCertificateCharacteristics", out value);

            // An empty field gives null, which CertificateProperties.Create then receives for a
            // case stored without certificate data.
            return !string.IsNullOrEmpty(value) ? CertificateProperties.RemoveEscapedSpecialChars(value) : null;
        }
    }
}
