namespace Lannetra.Common.Update2X
{
    using Microsoft.Win32;

    /// <summary>
    /// Registry marker of an installed extension ("Zu"): the DWORD ZuInstalled under
    /// HKLM\SOFTWARE\Tallatix\Update2X, set to 1 by its setup.
    /// </summary>
    public static class UpdateRegistryHelper
    {
        internal const string Update2XKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\Update2X";

        public static bool CheckZuInstalledInRegistry()
        {
            return Registry.GetValue(Update2XKey, "ZuInstalled", null) as int? == 1;
        }
    }
}
