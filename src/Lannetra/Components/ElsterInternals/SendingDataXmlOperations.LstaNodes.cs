/*
 * Walks a dynamic ELSTER object from its data part through Nutzdaten, Anmeldungssteuern and
 * Steuerfall down to Lohnsteueranmeldung, throwing an ArgumentException for parameter "elster" at
 * the first missing level.
 */
using System;
using System.Collections.Concurrent;

namespace Lannetra.Components.ElsterInternals
{
    /// <summary>
    /// XML handling operations for SendingData.
    /// </summary>
    public static partial class SendingDataXmlOperations
    {
        private static dynamic GetSteuerfallLohnsteueranmeldung(dynamic elster)
        {
            dynamic nutzdaten = GetAnmeldungssteuern(elster);
            // Each parent is checked before its child is read, so a missing level gives a named
            // ArgumentException instead of a runtime binding error on null.
            if (nutzdaten.Steuerfall == null)
            {
                throw new ArgumentException("Steuerfall must be defined.", "elster");
            }

            if (nutzdaten.Steuerfall.Lohnsteueranmeldung == null)
            {
                throw new ArgumentException("Lohnsteueranmeldung must be defined.", "elster");
            }

            return nutzdaten.Steuerfall.Lohnsteueranmeldung;
        }

        private static dynamic GetAnmeldungssteuern(dynamic elster)
        {
            dynamic datenteil = GetDatenTeil(elster);
            // Nutzdaten is checked before Anmeldungssteuern for the same parent-before-child
            // reason.
            if (datenteil.Nutzdaten == null)
            {
                throw new ArgumentException("Nutzdaten must be defined.", "elster");
            }

            if (datenteil.Nutzdaten.Anmeldungssteuern == null)
            {
                throw new ArgumentException("Anmeldungssteuern must be defined.", "elster");
            }

            return datenteil.Nutzdaten.Anmeldungssteuern;
        }
    }
}
