using System.Collections.Generic;

namespace Lannetra.Components.ElsterAccess
{
    /// <summary>
    /// ERiC's answer to EricBearbeiteVorgang: its items, e.g. IFehlerRegelpruefungTyp rule-check
    /// errors.
    /// </summary>
    public interface IEricBearbeiteVorgang
    {
        IEnumerable<object> Items();
    }
}
