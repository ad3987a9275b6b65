using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Used to compare file names with numbers inside
    /// </summary>
    public class LogicalStringComparer : IComparer<string>
    {
        /// <summary>
        /// Multiplies the native result, so -1 reverses the order without a second comparison.
        /// </summary>
        private readonly int _modifier = 1;

        /// <summary>
        /// Standard constructor
        /// </summary>
        public LogicalStringComparer() : this(false)
        {
            
        }

        /// <summary>
        /// Special case: to use it come down to Sort(..), use LogicalStringComparer(true) / Descending order
        /// </summary>
        /// <param name="descending">Descending</param>
        public LogicalStringComparer(bool descending)
        {
            if (descending) _modifier = -1;
        }

        /// <summary>
        /// Returns an int that respects/reflects logical order
        /// </summary>
        /// <param name="x">first string</param>
        /// <param name="y">second string</param>
        /// <returns>reflect order</returns>
        public int Compare(string x, string y)
        {
            // Null counts as an empty string, so null and "" compare equal. Digit runs compare by
            // numeric value, e.g. "file2" sorts before "file10".
            return SafeNativeMethods.StrCmpLogicalW(x ?? "", y ?? "") * _modifier;
        }
    }
}
