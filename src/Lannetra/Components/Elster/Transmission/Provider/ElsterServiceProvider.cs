/*
 * Looks up explanatory details for an error code from the data service and keeps each answer in a
 * static table for the rest of the process. The two-part overload folds code and subcode into one
 * key. The one-key overload checks the table, calls the service on a miss, trims the returned
 * texts and stores the result.
 */
using System.Collections;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Lannetra.Components.ElsterService;

namespace Lannetra.Components.Elster.Transmission.Provider
{
    internal class ElsterServiceProvider
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        private static readonly DataServiceClient DataServiceClientInstance = new DataServiceClient();
        /// <summary>
        /// Maps an error key to its ErrorInfo. Null values are stored too, so a key whose lookup
        /// once failed is never sent to the service again.
        /// </summary>
        private static readonly Hashtable ErrorInfos = new Hashtable();

        public static ErrorInfo GetErrorInfo(string errorCode, string errorSubcode)
        {
            const string keyFormat = "{0}_{1}";
            // Example: code "123" with subcode "4" gives the key "123_4". With a null or empty
            // subcode, the key is just "123".
            return GetErrorInfo(string.IsNullOrEmpty(errorSubcode) ? errorCode : string.Format(keyFormat, errorCode, errorSubcode));
        }

        public static ErrorInfo GetErrorInfo(string errorId)
        {
            ErrorInfo errorInfo;

            if (ErrorInfos.Contains(errorId))
            {
                errorInfo = ErrorInfos[errorId] as ErrorInfo;
            }
            else
            {
                try
                {
                    errorInfo = DataServiceClientInstance.GetErrorInfo(errorId);

                    if (errorInfo != null)
                    {
                        errorInfo.AdditionalInfo = errorInfo.AdditionalInfo != null ? errorInfo.AdditionalInfo.Trim() : null;
                        errorInfo.Explanation = errorInfo.Explanation != null ? errorInfo.Explanation.Trim() : null;
                        errorInfo.Workaround = errorInfo.Workaround != null ? errorInfo.Workaround.Trim() : null;
                    }
                }
                catch (ServiceException exception)
                {
                    // A service failure is logged and then cached as null, exactly like a code the
                    // service does not know.
                    errorInfo = null;
                    Log.Error(exception.ToString());
                }

                ErrorInfos[errorId] = errorInfo;
            }

            return errorInfo;
        }
    }
}
