namespace Lannetra.Common.Update2X
{
    using System;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;

    using Lannetra.Common.Update2X.Serial;
    using Lannetra.Components.GlobalInterfaces.Update2X;

    using VALVAVEL.Core.Diagnostics.LoggingV4;

    /// <summary>
    /// The COM class behind <see cref="IUpdate20RequestInfo"/>: it has Update20Connection build the
    /// update-info JSON from the installed serials and trigger the update plug-ins' requests.
    /// The parameterless checks take the product data from the properties.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class Update20RequestInfo : IUpdate20RequestInfo
    {
        private static readonly Logger HmgLogger = LogManager.GetCurrentClassLogger();

        public string ProductRegName { get; set; }

        public string Serial { get; set; }

        public string MaterialNumber { get; set; }

        public string Jev { get; set; }

        public DateTime GaranteeEndDate { get; set; }

        public string CostumerId { get; set; }

        public string Plz { get; set; }

        public string CurrentVersion { get; set; }

        public void CheckAvailableAndCreateNews()
        {
            CheckAvailableAndCreateNewsFromParameter(ProductRegName, MaterialNumber, Jev, string.Empty, CurrentVersion);
        }

        public Task<bool> CheckAvailableAndCreateNewsAsync()
        {
            return Task.Run(() =>
            {
                CheckAvailableAndCreateNews();
                return true;
            });
        }

        /// <summary>No customer lookup is part of this code, so nothing is found for the customer.</summary>
        public Task<bool> CheckAvailableByCustomerAndCreateNewsIfAvailableAsync(string newsGuid)
        {
            HmgLogger.Debug("Update20: no news by customer for '" + newsGuid + "'");
            return Task.FromResult(false);
        }

        public void CheckAvailableAndCreateNewsWithContextHelp()
        {
            CheckAvailableAndCreateNews();
        }

        /// <summary>No terminate news are part of this code; the request is only logged.</summary>
        public Task CreateTerminateNewsAsync(string urlBuyUpdate, IUpdatePersister persister)
        {
            HmgLogger.Debug("Update20: terminate news for '" + urlBuyUpdate + "' not created");
            return Task.FromResult(0);
        }

        public void CreateNewsWithJson()
        {
            CheckAvailableAndCreateNewsFromJson(ProductRegName, CurrentVersion);
        }

        public void SetForcedFairUsePath(string path)
        {
            SerialNumber.ForcedFairUsepath = path;
        }

        public void CheckAvailableAndCreateNewsFromParameter(
            string productRegName,
            string materialNumber,
            string jev,
            string components,
            string currentVersion)
        {
            var connection = new Update20Connection();
            connection.CreateUpdateDataJson(productRegName, materialNumber, jev, components, currentVersion);
            connection.TriggerAllRequests(false);
        }

        public void CheckAvailableAndCreateNewsFromJson(string productRegName, string currentVersion)
        {
            var connection = new Update20Connection { Currentversion = currentVersion, ProductRegName = productRegName };
            connection.TriggerAllRequests(false);
        }
    }
}
