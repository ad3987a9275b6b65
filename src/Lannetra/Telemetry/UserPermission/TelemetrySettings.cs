using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Telemetry.UserPermission
{
    /// <summary>
    /// The user's permission to send usage data, kept per user in the registry. Without a stored
    /// permission nothing is sent.
    /// </summary>
    public static class TelemetrySettings
    {
        private const string PermissionRegValue = @"HKEY_CURRENT_USER\Software\Tallatix\Telemetry\UserPermission";

        /// <summary>
        /// True only when the user gave the permission (a true or 1 value).
        /// </summary>
        public static bool IsTelemetryEnabled()
        {
            return RegUtil.GetRegValue(PermissionRegValue, false);
        }
    }
}
