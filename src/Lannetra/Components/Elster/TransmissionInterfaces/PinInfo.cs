using System;

namespace Lannetra.Components.Elster.TransmissionInterfaces
{
    /// <summary>
    /// What the native library reports about the PIN of a certificate when a handle to it is
    /// opened: which keys need a PIN, and whether it has five digits (a token PIN).
    /// </summary>
    [Flags]
    public enum PinInfo
    {
        KeinePin = 0,
        PinFuerSignatur = 1,
        PinFuerVerschluesselung = 2,
        PIN_5_STELLIG = 4
    }
}
