using System;
using System.Windows.Forms;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// A window handle of the host as owner of a WinForms dialog.
    /// </summary>
    public class Win32Window : IWin32Window
    {
        public Win32Window(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }
    }
}
