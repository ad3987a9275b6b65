using System;
using System.Runtime.InteropServices;

namespace Lannetra.Components.OttoWrapper.NativeBindings.OttoTypes
{
    /// <summary>
    /// Receives each line OTTO logs, besides otto.log.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OttoLogCallback(string instanzId, string logZeitpunkt, int logEbene, string nachricht, IntPtr benutzerdaten);
}
