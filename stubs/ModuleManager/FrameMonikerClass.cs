// Stand-in for the host's COM server ModuleManager (Interop.ModuleManager.dll, coclass
// FrameMonikerClass), which the components reach through AssemblyHelper by type name. It finds a
// host frame in the running object table; no host application runs on this machine, so no frame is
// ever registered: IsRunning answers false and GetFrame gives null.
namespace ModuleManager
{
    public class FrameMonikerClass
    {
        public bool IsRunning(string applicationName)
        {
            return GetFrame(applicationName) != null;
        }

        public object GetFrame(string applicationName)
        {
            return null;
        }
    }
}
