using System;
using System.Runtime.InteropServices;

namespace GlobalHelper
{
    /// <summary>
    /// The operating system calls the components use, written for Mono: the answers come from the
    /// runtime's view of the system instead of kernel32.
    /// </summary>
    public static class WinApi
    {
        /// <summary>
        /// Layout of the Windows OSVERSIONINFOEX record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct OsVersionInfoEx
        {
            public uint dwOSVersionInfoSize;
            public uint dwMajorVersion;
            public uint dwMinorVersion;
            public uint dwBuildNumber;
            public uint dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;

            public static int SizeOf
            {
                get { return Marshal.SizeOf(typeof(OsVersionInfoEx)); }
            }
        }

        /// <summary>
        /// Fills the record like GetVersionEx: platform id 2 (VER_PLATFORM_WIN32_NT) only on
        /// Windows, otherwise the runtime's platform number (4 on Unix); the version is the
        /// system's (the kernel version on Linux). False when the size field is not set.
        /// </summary>
        public static bool GetVersionEx(ref OsVersionInfoEx osVersionInfo)
        {
            if (osVersionInfo.dwOSVersionInfoSize != OsVersionInfoEx.SizeOf)
            {
                return false;
            }

            OperatingSystem os = Environment.OSVersion;
            osVersionInfo.dwPlatformId = (uint)os.Platform;
            osVersionInfo.dwMajorVersion = (uint)Math.Max(0, os.Version.Major);
            osVersionInfo.dwMinorVersion = (uint)Math.Max(0, os.Version.Minor);
            osVersionInfo.dwBuildNumber = (uint)Math.Max(0, os.Version.Build);
            osVersionInfo.szCSDVersion = os.ServicePack;
            // VER_NT_WORKSTATION; this runtime gives no edition.
            osVersionInfo.wProductType = 1;
            return true;
        }
    }
}
