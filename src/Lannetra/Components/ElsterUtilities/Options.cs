using System;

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

        /// <summary>
        /// Program directory of the ELSTER installation (native libraries).
        /// </summary>
        public static string ElsterProgDir
        {
            get { return RegUtil.GetRegString(DirectoriesRegKey + @"\Prog"); }
        }

        /// <summary>
        /// Log directory below the data directory (eric.log, otto.log, Sendedaten.xml).
        /// </summary>
        public static string ElsterLogDir
        {
            get { return System.IO.Path.Combine(ElsterDataDir, "Log"); }
        }

        /// <summary>
        /// Logging switch: real (non-test) transmissions are only written to Sendedaten.xml.
        /// </summary>
        public static bool IsLoggingRegKeySet
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\Logging", false); }
        }

        /// <summary>
        /// A fictitious send date (SendDate, yyyyMMddHHmmss) is set for test transmissions.
        /// </summary>
        public static bool IsSetSendDateRegKeySet
        {
            get { return FictitiousSendDate.HasValue; }
        }

        public static DateTime? FictitiousSendDate
        {
            get
            {
                DateTime date;
                return DateTime.TryParseExact(RegUtil.GetRegString(UserOptionsRegKey + @"\SendDate"), "yyyyMMddHHmmss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date) ? date : (DateTime?)null;
            }
        }

        /// <summary>
        /// Minutes an LStB protocol is not asked for after the delivery; -1 when not set.
        /// </summary>
        public static int LstbDelayMinutes
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\LstbDelayMinutes", -1); }
        }

        /// <summary>
        /// Test switch: transmissions are checked but not sent.
        /// </summary>
        public static bool OnlyValidationNoTransmission
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\OnlyValidationNoTransmission", false); }
        }

        /// <summary>
        /// ERiC writes its detailed log (log.detailed).
        /// </summary>
        public static bool UseHighestLogLevel
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\UseHighestLogLevel", false); }
        }

        /// <summary>
        /// Every transmission counts as a test case.
        /// </summary>
        public static bool TestmerkerActivated
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\Testmerker", false); }
        }

        private const string UserOptionsRegKey = @"HKEY_CURRENT_USER\Software\Tallatix\Elektronische Steueranmeldung\Optionen";

        /// <summary>
        /// Test switch: an ERiC return code that every transmission reports instead of sending.
        /// </summary>
        public static string TestReturnCode
        {
            get { return RegUtil.GetRegString(UserOptionsRegKey + @"\TestReturnCode"); }
        }

        /// <summary>
        /// Test switch: the subcode reported with TestReturnCode.
        /// </summary>
        public static string TestSubcode
        {
            get { return RegUtil.GetRegString(UserOptionsRegKey + @"\TestSubcode"); }
        }

        /// <summary>
        /// The user accepted that the certificate of an LStB transmission is kept until its
        /// protocol has been fetched.
        /// </summary>
        public static bool UserDidAcceptTemporaryCertificateStoringNote
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\TemporaryCertificateStoringNoteAccepted", false); }
            set { RegUtil.SetRegLong(UserOptionsRegKey + @"\TemporaryCertificateStoringNoteAccepted", value ? 1 : 0); }
        }

        /// <summary>
        /// The user took note of the data protection information of the ERiC library; asked once
        /// before the first transmission.
        /// </summary>
        public static bool UserDidReadEricDataProtectionNote
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\EricDataProtectionNoteRead", false); }
            set { RegUtil.SetRegLong(UserOptionsRegKey + @"\EricDataProtectionNoteRead", value ? 1 : 0); }
        }

        /// <summary>
        /// Keep the answer files of data retrievals in the Otter database as well.
        /// </summary>
        public static bool StoreRedundantOtterBlobs
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\StoreRedundantOtterBlobs", false); }
        }

        /// <summary>
        /// A start date for mailbox requests (DatenabholungRequestStartDate) is set.
        /// </summary>
        public static bool GetDatenabholungRequestStartDateFromRegistry
        {
            get { return !string.IsNullOrEmpty(DatenabholungRequestStartDate); }
        }

        /// <summary>
        /// Start date of mailbox requests as yyyyMMdd, e.g. "20230101".
        /// </summary>
        public static string DatenabholungRequestStartDate
        {
            get { return RegUtil.GetRegString(UserOptionsRegKey + @"\DatenabholungRequestStartDate"); }
        }

        /// <summary>
        /// Id of this installation in the usage data; Guid.Empty when none is stored.
        /// </summary>
        public static Guid ElsterId
        {
            get
            {
                Guid id;
                return Guid.TryParse(RegUtil.GetRegString(UserOptionsRegKey + @"\ElsterId"), out id) ? id : Guid.Empty;
            }
        }

        /// <summary>
        /// Number of usage data records that could not be sent.
        /// </summary>
        public static int SdbCount
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\SdbCount", 0); }
        }

        /// <summary>
        /// Same value as SdbCount; set to 0 once usage data went out.
        /// </summary>
        public static int OfflineCounter
        {
            get { return SdbCount; }
            set { RegUtil.SetRegLong(UserOptionsRegKey + @"\SdbCount", value); }
        }

        /// <summary>
        /// Database engine of the host program (LXDBEZ, LXDBSRV).
        /// </summary>
        public static string TallatixProEngineName
        {
            get { return RegUtil.GetRegString(UserOptionsRegKey + @"\EngineName"); }
        }

        /// <summary>
        /// Position of the ELSTER echo in the host program, reported with the usage data.
        /// </summary>
        public static string EchoPosition
        {
            get { return RegUtil.GetRegString(UserOptionsRegKey + @"\EchoPosition"); }
        }

        /// <summary>
        /// Addresses that receive the usage data (InfoId), the second for test transmissions; null
        /// when not set, and then nothing is posted.
        /// </summary>
        public static string InfoIdUrl
        {
            get { var url = RegUtil.GetRegString(UserOptionsRegKey + @"\InfoIdUrl"); return string.IsNullOrEmpty(url) ? null : url; }
        }

        public static string InfoIdUrlStaging
        {
            get { var url = RegUtil.GetRegString(UserOptionsRegKey + @"\InfoIdUrlStaging"); return string.IsNullOrEmpty(url) ? null : url; }
        }

        /// <summary>
        /// Results of the certificate comparisons, collected for the comment of the next usage
        /// data record.
        /// </summary>
        public static string CertificateMatches { get; set; }

        public static string CertificateMatchesGivenTaxCase { get; set; }

        /// <summary>
        /// Support switch: the user rights of the host program are not checked before a filing.
        /// </summary>
        public static bool IsSkipRightsCheckRegKeySet
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\SkipRightsCheck", false); }
        }

        /// <summary>
        /// The ELStAM change lists are taken as confirmed without asking the user.
        /// </summary>
        public static bool IsElstamModificationListConfirmationSupressed
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\ElstamModificationListConfirmationSupressed", false); }
        }

        /// <summary>
        /// Files written for the logging are UTF-8 encoded copies (see FileUtils).
        /// </summary>
        public static bool IsUtf8RegKeySet
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\Utf8", false); }
        }

        /// <summary>
        /// While set, no database update is offered in this process (set by the host for the
        /// calls that must not show the update dialog).
        /// </summary>
        public static bool IsUpdateDialogLocked { get; set; }

        /// <summary>
        /// Set when the database update ran but the host program still has to be restarted to
        /// finish it; the module wrapper then asks the user to restart.
        /// </summary>
        public static bool ElsterDbUpdateRanButLogeNotInitialized { get; set; }

        /// <summary>
        /// Up to this number of stored tax cases the certificate check collects the usage data of
        /// the latest ELStAM cases; -1 when not set.
        /// </summary>
        public static int MaxCountOfTaxCasesInTelemetry
        {
            get { return RegUtil.GetRegValue(UserOptionsRegKey + @"\MaxCountOfTaxCasesInTelemetry", -1); }
        }

        /// <summary>
        /// Data folder of the professional products, used when a filing names neither data path
        /// nor application id.
        /// </summary>
        public static string TallatixProProductsDataPath
        {
            get { return RegUtil.GetRegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\Tallatix professional\Verzeichnisse\Daten"); }
        }
    }
}
