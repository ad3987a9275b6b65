using System;
using System.Diagnostics;
using System.Reflection;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Version of the installed ELSTER components: the file version of this assembly
    /// (Major.Minor.TechnicalBuild.BuildNumber), and in its long form the product version after it.
    /// </summary>
    public static class ElsterVersion
    {
        private static FileVersionInfo VersionInfo
        {
            get { return FileVersionInfo.GetVersionInfo(typeof(ElsterVersion).Assembly.Location); }
        }

        public static string GetElsterVersion()
        {
            var info = VersionInfo;
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart).ToString();
        }

        public static string GetElsterLongVersion()
        {
            return GetElsterVersion() + "." + VersionInfo.ProductMajorPart;
        }

        /// <summary>
        /// True when the installed version is the given one or a later one.
        /// </summary>
        public static bool IsGivenVersionLowerEqualThanInstalledElsterVersion(Version version)
        {
            return version <= new Version(GetElsterVersion());
        }
    }
}
