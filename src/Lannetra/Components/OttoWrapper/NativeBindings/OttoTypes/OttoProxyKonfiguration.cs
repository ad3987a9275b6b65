using System.Runtime.InteropServices;

namespace Lannetra.Components.OttoWrapper.NativeBindings.OttoTypes
{
    /// <summary>
    /// Proxy for OTTO: url as "host:port", optional credentials and the authentication method
    /// ("Any" or null).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class OttoProxyKonfiguration
    {
        public int version;
        public string url;
        public string benutzerName;
        public string benutzerPasswort;
        public string authentifizierungsMethode;
    }
}
