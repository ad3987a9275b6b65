namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Install settings and switches of the ELSTER components, read from the registry keys the
    /// installer writes.
    /// </summary>
    public static class Options
    {
        private const string ElsterRegKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\Elektronische Steueranmeldung";
        private const string DirectoriesRegKey = ElsterRegKey + @"\Verzeichnisse";

        /// <summary>
        /// Data directory of the ELSTER installation.
        /// </summary>
        public static string ElsterDataDir
        {
            get { return RegUtil.GetRegString(DirectoriesRegKey + @"\Daten"); }
        }
    }
}
