using System;
using Lannetra.Components.Elster.DataProvider;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.ElsterDataServerUtilities
{
    /// <summary>
    /// Single reads and writes on the ELSTER database of a data path, each on its own data server
    /// that is opened for the call and closed after it.
    /// </summary>
    public static class DataServerTools
    {
        /// <summary>
        /// The stored value of one field of a tax case; string.Empty when the case has no such
        /// field or the database cannot be opened.
        /// </summary>
        public static string GetSingleFieldFromElsterDatabase(Guid taxCaseGuid, string fieldName, string dataPath, string appId)
        {
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath, appId))
            {
                if (dataServer == null)
                {
                    return string.Empty;
                }

                string value;
                dataServer.GetField(taxCaseGuid.ToString(), fieldName, out value);
                return value ?? string.Empty;
            }
        }

        /// <summary>
        /// Writes one field of a tax case; a database that cannot be opened or refuses the value
        /// throws.
        /// </summary>
        public static void SetSingleFieldToElsterDatabase(Guid taxCaseGuid, string fieldName, string value, string dataPath, string appId)
        {
            using (var dataServer = DataServerProvider.GetInitializedDataServer(dataPath, appId))
            {
                if (dataServer == null)
                {
                    throw new InvalidOperationException("The ELSTER database of " + dataPath + " cannot be opened.");
                }

                DataServerProvider.SetField(dataServer, taxCaseGuid, fieldName, value);
            }
        }

        /// <summary>
        /// True when the configuration names a certificate type the components know; an empty or
        /// unknown type means the configuration is not done yet.
        /// </summary>
        public static bool CertificateTypeIsValid(IConfigDataProvider configDataProvider)
        {
            if (configDataProvider == null)
            {
                return false;
            }

            try
            {
                return Enum.IsDefined(typeof(CertificateType), configDataProvider.ActiveCertificateType);
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
