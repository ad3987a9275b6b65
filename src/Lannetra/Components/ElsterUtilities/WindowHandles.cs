using System;
using System.Diagnostics;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Window handles of the host process, to own the dialogs of the components.
    /// </summary>
    public class WindowHandles
    {
        /// <summary>The main window of this process; IntPtr.Zero when it has none.</summary>
        public IntPtr GetMainProcessWindowHandle()
        {
            using (var process = Process.GetCurrentProcess())
            {
                return process.MainWindowHandle;
            }
        }
    }
}
