using System.Net.NetworkInformation;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterAppAdaptor
{
    /// <summary>
    /// Finds out on a worker thread, while the wizard opens, whether this machine has a network
    /// connection for the transmission.
    /// </summary>
    public class IsOnline
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>The result of the last DoWork.</summary>
        public bool Online { get; private set; }

        public void DoWork()
        {
            Online = NetworkInterface.GetIsNetworkAvailable();
            Log.Debug("IsOnline: network available = " + Online);
        }
    }
}
