using System;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Managed versions of the Windows shell functions the utilities call, so they run on Mono.
    /// </summary>
    internal static class SafeNativeMethods
    {
        /// <summary>
        /// Compares like the shell's StrCmpLogicalW: case-insensitive, runs of digits compared by
        /// their numeric value ("file2" before "file10"). Returns -1, 0 or 1.
        /// </summary>
        public static int StrCmpLogicalW(string psz1, string psz2)
        {
            int i = 0, j = 0;
            while (i < psz1.Length && j < psz2.Length)
            {
                if (char.IsDigit(psz1[i]) && char.IsDigit(psz2[j]))
                {
                    int startI = i, startJ = j;
                    while (i < psz1.Length && char.IsDigit(psz1[i])) i++;
                    while (j < psz2.Length && char.IsDigit(psz2[j])) j++;
                    var number1 = psz1.Substring(startI, i - startI).TrimStart('0');
                    var number2 = psz2.Substring(startJ, j - startJ).TrimStart('0');
                    int result = number1.Length != number2.Length
                        ? number1.Length.CompareTo(number2.Length)
                        : string.CompareOrdinal(number1, number2);
                    if (result != 0) return Math.Sign(result);
                    continue;
                }
                int compare = string.Compare(psz1[i].ToString(), psz2[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                if (compare != 0) return Math.Sign(compare);
                i++;
                j++;
            }
            return Math.Sign((psz1.Length - i).CompareTo(psz2.Length - j));
        }
    }
}
