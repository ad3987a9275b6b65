/*
 * Reads the installed ERiC version through static helpers, and each call creates its own facade.
 * One helper instead asks an access creator for the file version and reduces a four-part string to
 * its middle two parts.
 */
using Lannetra.Components.ElsterAccess;
using Lannetra.Components.EricWrapper;

namespace Lannetra.Components.ElsterInternals
{
    public class EricVersion
    {
        public static string GetEricVersion()
        {
            // Unlike the lock check, these helpers do not dispose the facade they create.
            var eric = new EricFacade();
            return eric.Version.ToString(2);

        }
        /// <summary>
        /// Returns only the first version component as text, and GetEricMainVersionAsInt parses
        /// this same text.
        /// </summary>
        public static string GetEricMainVersion()
        {
            var eric = new EricFacade();
            return eric.Version.ToString(1);
        }
        public static int GetEricMainVersionAsInt()
        {
            int xResult;
            var eric = new EricFacade();
            // If parsing fails, the result is 0.
            int.TryParse(eric.Version.ToString(1), out xResult);
            return xResult;
        }
        public static string GetEricLongVersion()
        {
            var eric = new EricFacade();
            return eric.Version.ToString();
        }
        public static string GetEricFileVersion()
        {
            var eric = new EricFacade();
            return eric.FileVersion.ToString();
        }

        public static string GetEricFileVersionInMajorMinorFormat()
        {
            string ergebnis;
            // The creator is disposed before the string is split, so only the returned text is
            // used afterwards.
            using (var creator = new ElsterAccessCreator())
            {
                ergebnis = creator.CreateEricUtilities().GetEricFileVersion();
            }
            var xEricFileVersion = string.Empty;
            var xEricVersionArray = ergebnis.Split('.');
            if (xEricVersionArray.Length == 4 )
            {
                if ((xEricVersionArray[1].Length > 0) && (xEricVersionArray[1].Length < 3) && (xEricVersionArray[2].Length > 0) && (xEricVersionArray[2].Length < 3))
                {
                    xEricFileVersion = string.Format("{0}.{1}", xEricVersionArray[1], xEricVersionArray[2]);
                }
            }
            return xEricFileVersion;
        }
    }
}
