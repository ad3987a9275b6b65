// Stand-in for the host's COM type library Framework (Interop.Framework.dll), reached through
// AssemblyHelper by type name: the application frame's service lookup. No host frame exists here
// (see ModuleManager.FrameMonikerClass), so nothing implements it.
namespace Framework
{
    public interface IApplication2
    {
        object GetService(string serviceName);
    }
}
