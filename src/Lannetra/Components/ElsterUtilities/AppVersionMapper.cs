using System;
using System.Collections.Generic;
using sTransmission = Lannetra.Components.Elster.TransmissionInterfaces;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Mappt Anwendungsversionen auf entsprechende Elster-Versionen.
    /// </summary>
    public static class AppVersionMapper
    {
        /// <summary>
        /// ERiC major version for the 2015 period; it goes down by 2 for each earlier year.
        /// </summary>
        private static readonly int EricVersion2015 = 21;

        /// <summary>
        /// Main versions per application id for the 2015 period; the empty key stands for the
        /// default application.
        /// </summary>
        private static readonly Dictionary<string, int> MainVersions2015 = new Dictionary<string, int>
        {
            { "", 15 },
            { "logepro", 15 },
            { "pcbhpro", 15 },
            { "bh", 20 },
            { "lg", 19 },
            { "logestd", 19 },
            { "qb", 28 },
            { "qw", 22 },
            { "ebalance", 3 }
        };

        /// <summary>
        /// Ermittelt die für den entsprechenden Veranlagungszeitraum unterstützte Mindestversion für ERiC.
        /// </summary>
        /// <param name="period">
        /// Der gewünschte Veranlagungszeitraum.
        /// </param>
        /// <returns>
        /// Die benötigte ERiC-Hauptversionsnummer.
        /// </returns>
        public static int GetRequiredEricVersion(int period)
        {
            // For example period 2013 gives 21 - (2 * 2) = 17.
            return EricVersion2015 - ((2015 - period) * 2);
        }

        /// <summary>
        /// Ermittelt den Veranlagungszeitraum zu einer Anwendungsversion und einer ID.
        /// </summary>
        /// <param name="appId">
        /// Die Anwendung.
        /// z.B.:
        ///   lsw_euer_2008_21
        ///   Wrapper.exe
        /// </param>
        /// <param name="appMainVersion">
        /// Die Anwendungshauptversionsnummer.
        /// </param>
        /// <returns>
        /// Der passende Veranlagungszeitraum.
        /// </returns>
        public static int GetMatchingPeriod(string appId, int appMainVersion)
        {
            // ToLower uses the current culture, while the table keys are lower case.
            appId = appId.ToLower();
            // Throws KeyNotFoundException for ids not in the table; check with AppIsKnown first.
            // "lg" with version 17 gives 2015 - (19 - 17) = 2013.
            return 2015 - (MainVersions2015[appId] - appMainVersion);
        }

        public static int GetMatchingPeriod(sTransmission.ApplicationId appId, int appMainVersion)
        {
            return GetMatchingPeriod(GetAppId(appId), appMainVersion);
        }

        /// <summary>
        /// Liefert die Version einer Anwendung zu einem bestimmten Veranlagungszeitraum.
        /// </summary>
        /// <param name="appId">
        /// Die Anwendungs Id.
        /// </param>
        /// <param name="period">
        /// Der Veranlagungszeitraum.
        /// </param>
        /// <returns>
        /// Die gewünschte Anwendungshauptversionsnnummer.
        /// </returns>
        public static int GetRequiredAppVersion(string appId, int period)
        {
            appId = appId.ToLower();
            // For example "qb" for period 2014 gives 28 - 1 = 27.
            return MainVersions2015[appId] - (2015 - period);
        }

        public static int GetRequiredAppVersion(sTransmission.ApplicationId appId, int period)
        {
            return MainVersions2015[GetAppId(appId)] - (2015 - period);
        }

        /// <summary>
        /// Prüft, ob eine Anwendungs Id bekannt ist.
        /// </summary>
        /// <param name="appId">
        /// Die Anwendungs Id.
        /// </param>
        /// <returns>
        /// True, wenn die Anwendung bekannt ist.
        /// </returns>
        public static bool AppIsKnown(string appId)
        {
            appId = appId.ToLower();
            return MainVersions2015.ContainsKey(appId);
        }

        private static string GetAppId(sTransmission.ApplicationId appId)
        {
            switch (appId)
            {
                case sTransmission.ApplicationId.LogePro:
                    return string.Empty;
                case sTransmission.ApplicationId.BuhaPro:
                    return string.Empty;
                case sTransmission.ApplicationId.LogeStd:
                    return "lg";
                case sTransmission.ApplicationId.BuhaStd:
                    return "bh";
                case sTransmission.ApplicationId.BueroEasy:
                    return "qb";
                case sTransmission.ApplicationId.Finanzmanager:
                    return "qw";
                default:
                    throw new ArgumentOutOfRangeException("appId", appId, null);
            }
        }
    }
}
