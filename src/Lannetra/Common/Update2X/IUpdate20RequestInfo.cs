/*
 * Exposes update request data and actions to COM clients as read/write properties plus synchronous
 * and Task-returning methods. InterfaceIsIDispatch means COM clients reach these members only
 * through late binding by name.
 */
namespace Lannetra.Common.Update2X
{
    #region using

    using System;
    using System.Net.Http;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;

    using global::Lannetra.Components.GlobalInterfaces.Update2X;

    #endregion

    /// <summary>
    /// <see cref="IUpdate20RequestInfo"/> interface.
    /// </summary>
    [Guid("13BE4A14-FAD7-4D72-B84C-69AB20135AF1")]
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUpdate20RequestInfo
    {
        string ProductRegName { get; set; }

        string Serial { get; set; }

        string MaterialNumber { get; set; }

        string Jev { get; set; }

        /// <summary>
        /// Being a plain DateTime, not nullable, this always holds a value; unset it is
        /// DateTime.MinValue.
        /// </summary>
        DateTime GaranteeEndDate { get; set; }

        string CostumerId { get; set; }

        string Plz { get; set; }

        string CurrentVersion { get; set; }

        void CheckAvailableAndCreateNews();

        Task<bool> CheckAvailableAndCreateNewsAsync();

        Task<bool> CheckAvailableByCustomerAndCreateNewsIfAvailableAsync(string newsGuid);

        void CheckAvailableAndCreateNewsWithContextHelp();

        /// <summary>
        /// The persister is passed in per call, not held as a property of the request.
        /// </summary>
        Task CreateTerminateNewsAsync(string urlBuyUpdate, IUpdatePersister persister);

        void CreateNewsWithJson();

        void SetForcedFairUsePath(string path);

        /// <summary>
        /// Takes the product data as arguments, including a components string that has no matching
        /// property.
        /// </summary>
        void CheckAvailableAndCreateNewsFromParameter(
            string productRegName,
            string materialNumber,
            string jev,
            string components,
            string currentVersion);

        void CheckAvailableAndCreateNewsFromJson(string productRegName, string currentVersion);
    }
}
