/*
 * Proxy settings built only through two factory methods. They differ in UseUrl: true marks Host as
 * a URL, false as an IP address. User and Password stay settable afterwards, so credentials can be
 * added later.
 */
namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public class ProxySettings : IProxySettings
    {
        /// <summary>
        /// Gets a value indicating whether the proxy needs authentication.
        /// </summary>
        /// <value><c>true</c> if authentication is needed; otherwise, <c>false</c>.</value>
        public bool ProxyNeedsAuthentification { get; private set; }
        public bool UseUrl { get; private set; }
        public string Host { get; private set; }
        public int Port { get; private set; }
        public string User { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Private, so the factories below are the only way to create an instance.
        /// </summary>
        private ProxySettings()
        {
        }

        public static IProxySettings CreateSettingsForHostUrl(string url, int port, bool needsAuth)
        {
            // The url argument becomes Host. Port and the authentication flag are stored
            // unchanged.
            return new ProxySettings { ProxyNeedsAuthentification = needsAuth, UseUrl = true, Host = url, Port = port };
        }

        public static IProxySettings CreateSettingsForHostIp(string ip, int port, bool needsAuth)
        {
            return new ProxySettings { ProxyNeedsAuthentification = needsAuth, UseUrl = false, Host = ip, Port = port };
        }
    }
}
