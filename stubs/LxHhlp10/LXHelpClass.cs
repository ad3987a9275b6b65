// Stand-in for the host's COM help server LxHhlp10 (coclass LXHelpClass), which opens a compiled
// help file at a context id. No host is installed here, so the class is not registered: creating
// it fails the way COM does for an unregistered class, and the caller reports that help cannot be
// shown.
using System.Runtime.InteropServices;

namespace LxHhlp10
{
    public class LXHelpClass
    {
        private const int ClassNotRegistered = unchecked((int)0x80040154);

        public LXHelpClass()
        {
            throw new COMException("Die Hilfe-Komponente des Hostprogramms ist nicht registriert.", ClassNotRegistered);
        }

        public void CallHelp(int windowHandle, string helpFile, int command, int contextId)
        {
        }
    }
}
