using System.Net;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Network settings of the process for the components' own web requests.
    /// </summary>
    public static class Network
    {
        /// <summary>
        /// Leaves the protocol choice to the system, or requires TLS 1.2. The setting is
        /// process-wide.
        /// </summary>
        public static void SetSecurityProtocol(bool useSystemDefault)
        {
            ServicePointManager.SecurityProtocol = useSystemDefault ? SecurityProtocolType.SystemDefault : SecurityProtocolType.Tls12;
        }
    }
}
