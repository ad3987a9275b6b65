using System;
using System.Linq;
using Lannetra.Components.Elster.DbDeclarations;

namespace Lannetra.Components.Elster.DataServer
{
    /// <summary>
    /// The data server shared within the process (one data path at a time).
    /// </summary>
    public class MagpieDataServer20 : MagpieDataServer
    {
        private static readonly object Sync = new object();

        public static MagpieDataServer20 Instance { get; private set; }

        /// <summary>
        /// Opens the data server of the given application and data path as the shared one; a
        /// shared one open before is released.
        /// </summary>
        public static MagpieDataServer20 CreateInstance(string appId, string dataPath)
        {
            lock (Sync)
            {
                ReleaseInstance();
                var server = new MagpieDataServer20();
                var errorCode = default(ElsterDbDeclarations.ErrorCode);
                string errorText = null;
                server.SetParam(ElsterDbDeclarations.ParamIdentifier.AppId, appId, ref errorCode, ref errorText);
                server.SetParam(ElsterDbDeclarations.ParamIdentifier.DataPath, dataPath, ref errorCode, ref errorText);
                server.Initialize();
                Instance = server;
                return server;
            }
        }

        public static void ReleaseInstance()
        {
            lock (Sync)
            {
                Instance?.Dispose();
                Instance = null;
            }
        }

        /// <summary>Adds the cases to the list of cases to send.</summary>
        public void EnqueueTaxCases(Guid[] taxCases)
        {
            SetListOfSendCases(string.Join(",", taxCases.Select(g => g.ToString())));
        }
    }
}
