/*
 * Proxy connection data. Only User and Password can be set after the object is created.
 */
namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    public interface IProxySettings
    {
        bool ProxyNeedsAuthentification { get; }
        bool UseUrl { get;}
        string Host { get; }
        int Port { get; }
        string User { get; set; }
        string Password { get; set; }
    }
}
