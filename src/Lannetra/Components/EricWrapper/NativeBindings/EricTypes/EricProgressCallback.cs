using System;
using System.Runtime.InteropServices;

namespace Lannetra.Components.EricWrapper.NativeBindings.EricTypes
{
    /// <summary>
    /// Progress callback: the step, its number and the last step number.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void EricProgressCallback(EricProgressStep id, uint position, uint max, IntPtr data);
}
