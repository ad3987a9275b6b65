// Stand-in for the product's update-news plug-in (not in the repository): keeps the update
// information of the serials the update check selects and writes it as JSON. The update-information
// server it hands the entries to is not rebuilt: DeserializeAndTriggerRequests asks nothing and
// answers nothing.
namespace Lannetra.UpdateNews.Offline
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;

    using Lannetra.Components.GlobalInterfaces.Update2X;

    [Export(typeof(IUpdatePersister))]
    public class UpdatePersister : IUpdatePersister
    {
        private const string LocalFileName = "UpdateInfoLocal.json";

        private readonly List<UpdateEntry> _entries = new List<UpdateEntry>();

        private readonly DataContractJsonSerializer _serializer = new DataContractJsonSerializer(typeof(List<UpdateEntry>));

        public string CurrentVersion { get; set; }

        public string LocalStoragePath { get; set; }

        public string RemoteStorageFile { get; set; }

        public bool IgnoreNextRequestDate { get; set; }

        public void AddInMemory(string productRegName, string serial, string materialNumber, bool isExtensionSerial, string jev, string currentVersion, bool isTerminate)
        {
            _entries.Add(new UpdateEntry
            {
                ProductRegName = productRegName,
                Serial = serial,
                MaterialNumber = materialNumber,
                IsZu = isExtensionSerial,
                Jev = jev,
                CurrentVersion = currentVersion,
                IsTerminate = isTerminate
            });
        }

        /// <summary>Writes the entries to the local file and, where set, to the shared file.</summary>
        public void Serialize()
        {
            Write(Path.Combine(LocalStoragePath, LocalFileName));
            if (!string.IsNullOrEmpty(RemoteStorageFile))
            {
                Write(RemoteStorageFile);
            }
        }

        /// <summary>Reads the shared file where it exists, else the local one.</summary>
        public IEnumerable<IUpdate20RequestData> Deserialize()
        {
            var file = !string.IsNullOrEmpty(RemoteStorageFile) && File.Exists(RemoteStorageFile)
                ? RemoteStorageFile
                : Path.Combine(LocalStoragePath, LocalFileName);
            if (!File.Exists(file))
            {
                return Enumerable.Empty<IUpdate20RequestData>();
            }

            using (var stream = File.OpenRead(file))
            {
                return (List<UpdateEntry>)_serializer.ReadObject(stream);
            }
        }

        /// <summary>Reads the entries; no update-information server is asked.</summary>
        public void DeserializeAndTriggerRequests()
        {
            Deserialize().ToList();
        }

        private void Write(string file)
        {
            using (var stream = File.Create(file))
            {
                _serializer.WriteObject(stream, _entries);
            }
        }

        [DataContract]
        public class UpdateEntry : IUpdate20RequestData
        {
            [DataMember(Order = 0)]
            public string ProductRegName { get; set; }

            [DataMember(Order = 1)]
            public string Serial { get; set; }

            [DataMember(Order = 2)]
            public string MaterialNumber { get; set; }

            [DataMember(Order = 3)]
            public bool IsZu { get; set; }

            [DataMember(Order = 4)]
            public string Jev { get; set; }

            [DataMember(Order = 5)]
            public string CurrentVersion { get; set; }

            [DataMember(Order = 6)]
            public bool IsTerminate { get; set; }
        }
    }
}
