namespace Lannetra.Components.GlobalInterfaces.Update2X
{
    using System.Collections.Generic;

    /// <summary>
    /// The MEF contract of the update plug-ins: they keep the update information of the installed
    /// serials (UpdateInfoLocal.json, UpdateInfo.json) and trigger the update requests from it.
    /// </summary>
    public interface IUpdatePersister
    {
        string CurrentVersion { get; set; }

        string LocalStoragePath { get; set; }

        string RemoteStorageFile { get; set; }

        bool IgnoreNextRequestDate { get; set; }

        void AddInMemory(string productRegName, string serial, string materialNumber, bool isExtensionSerial, string jev, string currentVersion, bool isTerminate);

        void Serialize();

        IEnumerable<IUpdate20RequestData> Deserialize();

        void DeserializeAndTriggerRequests();
    }
}
