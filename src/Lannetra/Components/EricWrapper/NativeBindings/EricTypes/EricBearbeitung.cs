using System;

namespace Lannetra.Components.EricWrapper.NativeBindings.EricTypes
{
    /// <summary>
    /// Processing flags of EricBearbeiteVorgang, combined with |: check, send, print.
    /// </summary>
    [Flags]
    public enum EricBearbeitung : uint
    {
        Nichts = 0,
        PruefungOhneSenden = 1 << 1,
        PruefungOhneVersand = PruefungOhneSenden,
        PruefungUndVersand = PruefungOhneSenden | (1 << 2),
        DruckErzeugen = 1 << 5,
    }
}
