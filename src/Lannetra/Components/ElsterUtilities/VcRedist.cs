using System;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// The Visual C++ 2015-2022 runtime the native ELSTER libraries need, as its setup registers
    /// it (Runtimes\x86 and Runtimes\x64 with Installed = 1 and the version in Major/Minor).
    /// </summary>
    public static class VcRedist
    {
        private const string RuntimesRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\";

        /// <summary>The 2022 runtime has version 14.30 or later.</summary>
        private const int Major2022 = 14;
        private const int Minor2022 = 30;

        public static bool IsThisA64BitProcess
        {
            get { return Environment.Is64BitProcess; }
        }

        /// <summary>
        /// True when the runtime for the given platform (x64 or x86) is installed in version 2022
        /// or later.
        /// </summary>
        public static bool IsVcRedist22Installed(bool x64)
        {
            var key = RuntimesRegKey + (x64 ? "x64" : "x86");
            if (RegUtil.GetRegValue(key + @"\Installed", 0) != 1)
                return false;

            var major = RegUtil.GetRegValue(key + @"\Major", 0);
            return major > Major2022 || (major == Major2022 && RegUtil.GetRegValue(key + @"\Minor", 0) >= Minor2022);
        }
    }
}
