using System;
using System.Globalization;
using System.IO;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Paths and version strings of the ELSTER installation that the wrappers of the native
    /// libraries need.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Program folder of the installation, where the native libraries lie; an empty string
        /// when the registered folder does not exist.
        /// </summary>
        public static string GetElsterProgPath()
        {
            var path = Options.ElsterProgDir;
            return Directory.Exists(path) ? path : string.Empty;
        }

        /// <summary>
        /// Folder for the log files of the native libraries (eric.log, otto.log).
        /// </summary>
        public static string GetElsterLogPath()
        {
            return Options.ElsterLogDir;
        }

        /// <summary>
        /// Makes sure the data path, where the protocols of its filings are written, exists.
        /// </summary>
        public static void EnsureValidProtocolPath(string dataPath)
        {
            if (!string.IsNullOrEmpty(dataPath) && !Directory.Exists(dataPath))
            {
                Directory.CreateDirectory(dataPath);
            }
        }

        /// <summary>
        /// Folder for temporary files below the data folder; created when missing.
        /// </summary>
        public static string GetElsterTmpPath()
        {
            var path = Path.Combine(Options.ElsterDataDir, "Tmp");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Version of the ELSTER components (the file version of this assembly).
        /// </summary>
        public static Version ElsterVersion
        {
            get { return Version.Parse(ElsterUtilities.ElsterVersion.GetElsterVersion()); }
        }

        /// <summary>
        /// Major and minor version of the ELSTER components, two digits each ("03.07").
        /// </summary>
        public static string GetModuleVersionInfo()
        {
            var version = Version.Parse(ElsterUtilities.ElsterVersion.GetElsterVersion());
            return string.Format(CultureInfo.InvariantCulture, "{0:00}.{1:00}", version.Major, version.Minor);
        }

        /// <summary>
        /// A value of the user's ELSTER options key; name starts with a backslash
        /// ("\DasiTestMaterialnummer"). The default when it is not set.
        /// </summary>
        public static T GetElsterRegistryValue<T>(string name, T defaultValue)
        {
            return RegUtil.GetRegValue(@"HKEY_CURRENT_USER\Software\Tallatix\Elektronische Steueranmeldung\Optionen" + name, defaultValue);
        }
    }
}
