using System;
using System.Globalization;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Time stamps in the form the ELSTER data uses.
    /// </summary>
    public static class TimeUtil
    {
        /// <summary>
        /// The local time as 14 digits, e.g. "20240305140709".
        /// </summary>
        public static string GetCurrentDateTime()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }
    }
}
