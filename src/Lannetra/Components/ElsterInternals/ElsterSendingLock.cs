/*
 * Decides whether an ELSTER submission must be blocked, based on the running program's major
 * version, the installed EricFacade major version, the assessment period and the tax type. The
 * static CheckLock is the entry point: unless a per-user registry flag turns the lock off, it
 * builds an instance and runs the instance CheckLock against the current time. It then turns the
 * first failing rule into a German user message. Both version numbers and the matching assessment
 * period are read lazily and cached in nullable fields, so each one is looked up once per
 * instance.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Lannetra.Components.ElsterUtilities;
using Lannetra.Components.EricWrapper;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using Lannetra.Components.ElsterInterfaces.V2;

namespace Lannetra.Components.ElsterInternals
{
    public class ElsterSendingLock {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Cached version values; null means not yet read. The internal setters fill these directly
        /// instead of reading from the process or the EricFacade.
        /// </summary>
        private int? _appMainVersion;
        private int? _ericMainVersion;
        private readonly int _requiredAppVersion;
        private readonly int _requiredEricVersion;
        private readonly int _assessmentPeriod;
        private readonly ElsterTaxType _taxType;
        private readonly string _appId;
        private int? _matchingAssessmentPeriod;

        private const string SendingLockRegKey = 
          @"HKEY_CURRENT_USER\Software\Tallatix\Elektronische Steueranmeldung\Optionen\DisableSendingLock";

        public enum LockResult {
          NoLock,
          VersionExpired,
          VersionError,
          FutureSending,
          NewEricRequired,
        }

        /// <summary>
        /// Returns NoLock with an empty message when the registry flag is set; otherwise the
        /// message always matches the returned result. The VersionError text uses the matching
        /// period plus one, the same year ErrorTimePoint uses.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "3#")]
        public static LockResult CheckLock(string appId, int assessmentPeriod, ElsterTaxType taxType,
                                           out string message)
        {
          if (SendingLockDeactivated) {
            message = string.Empty;
            return LockResult.NoLock;
          }

          var sendingLock = new ElsterSendingLock(appId, assessmentPeriod, taxType);
          switch (sendingLock.CheckLock(DateTime.Now)) {
              case LockResult.VersionExpired:
                message = string.Format(CultureInfo.InvariantCulture,
              "Der ELSTER-Datenversand ist mit dieser Programmversion nur für den Veranlagungszeitraum {0} oder früher möglich.",
              sendingLock.AssessmentPeriodMatchingAppVersion);
                return LockResult.VersionExpired;

              case LockResult.VersionError:
                message = string.Format(CultureInfo.InvariantCulture,
              "Der ELSTER-Datenversand ist mit dieser Programmversion seit dem 01.03.{0} nicht mehr möglich.",
              sendingLock.AssessmentPeriodMatchingAppVersion + 1);
                return LockResult.VersionError;

              case LockResult.FutureSending:
                message = string.Format(CultureInfo.InvariantCulture,
              "Der ELSTER-Datenversand ist für den Veranlagungszeitraum {0} erst ab dem 01.01.{0} möglich.",
              sendingLock._assessmentPeriod);
                return LockResult.FutureSending;

              case LockResult.NewEricRequired:
                message = string.Format(CultureInfo.InvariantCulture,
              "Der ELSTER-Datenversand ist für den Veranlagungszeitraum {0} mit der aktuell installierten ELSTER-Version nicht möglich. Die aktuelle ELSTER-Version für ihr Programm wird in den nächsten Tagen verfügbar sein bzw. automatisch installiert.",
              sendingLock._assessmentPeriod);
                return LockResult.NewEricRequired;

              default:
                message = string.Empty;
                return LockResult.NoLock;
          }
        }

        internal ElsterSendingLock(string appId, int assessmentPeriod, ElsterTaxType taxType)
        {
          // The app id is validated before the vehicle-tax substitution below, so an unknown id
          // throws even for that tax type.
          if (!AppVersionMapper.AppIsKnown(appId))
            throw new ArgumentException(
              string.Format(CultureInfo.InvariantCulture,
                "Lannetra.Components.ElsterInternals::ElsterSendingLock: AppId {0} nicht bekannt ", appId));

          // For vehicle tax declarations the version lookups use a fixed app id instead of the
          // caller's.
          _appId = taxType == ElsterTaxType.KraftfahrzeugsteuerAnmeldung ? "ebalance" : appId;
          _taxType = taxType;
          _assessmentPeriod = assessmentPeriod;
          _requiredAppVersion = AppVersionMapper.GetRequiredAppVersion(_appId, _assessmentPeriod);
          _requiredEricVersion = AppVersionMapper.GetRequiredEricVersion(_assessmentPeriod);
        }

        /// <summary>
        /// The rules are checked in a fixed order and the first match wins, so an expired version
        /// reports VersionExpired even when the date is also past the error time point. Evaluating
        /// ErrorTimePoint for the debug log already triggers the lazy lookups of the app version
        /// and the matching period.
        /// </summary>
        internal LockResult CheckLock(DateTime timepointToCheck)
        {
          Log.Debug(CultureInfo.InvariantCulture, 
            "App id {0}, tax type {1}, assessment period {2}, required app version {3}, required ERiC version {4}, timepoint to check {5}, error time point {6}", 
            _appId,
            Enum.GetName(typeof (ElsterTaxType), _taxType),
            _assessmentPeriod,
            _requiredAppVersion,
            _requiredEricVersion,
            timepointToCheck.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            ErrorTimePoint.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));

          if (IsExpired) {
            Log.Info("Version is expired");
            return LockResult.VersionExpired;
          }

          // Example: with matching period 2022, ErrorTimePoint is 01.03.2023, so a check on
          // 02.03.2023 gives VersionError for the listed tax types.
          if (!IsTimepointValid(timepointToCheck, ErrorTimePoint)) {
            Log.Info("Version can no longer be used for sending");
            return LockResult.VersionError;
          }

          if (IsFutureSending(timepointToCheck)) {
            Log.Info("Assessment cannot be sent, yet");
            return LockResult.FutureSending;
          }

          if (NewEricRequired) {
            Log.Info("Assessment period requires new ERiC version");
            return LockResult.NewEricRequired;
          }

          Log.Debug("Sending is not locked");
          return LockResult.NoLock;
        }

        /// <summary>
        /// True only for the listed declaration types when the running major version is below the
        /// one required for the assessment period; every other tax type never expires.
        /// </summary>
        internal bool IsExpired
        {
            get {
                switch (_taxType) {
                  case ElsterTaxType.LohnsteuerAnmeldung:
                  case ElsterTaxType.UmsatzsteuernachAnmeldung:
                  case ElsterTaxType.UmsatzsteuernachVAstMitatachment:
                  case ElsterTaxType.KraftfahrzeugsteuerAnmeldung:
                  case ElsterTaxType.GrunderwerbsteuerAnmeldung:
                  case ElsterTaxType.GrunderwerbsteuerAnmeldungohneAnzeigendaten:
                    return AppMainVersion < _requiredAppVersion;
                }
                return false;
            }
        }

        /// <summary>
        /// For the listed tax types, sending is valid only strictly before blockAt; a timepoint
        /// equal to blockAt is already blocked. Other types are always valid.
        /// </summary>
        internal bool IsTimepointValid(DateTime timepointToCheck, DateTime blockAt)
        {
            switch (_taxType) {
                case ElsterTaxType.LohnsteuerAnmeldung:
                case ElsterTaxType.UmsatzsteuernachAnmeldung:
                case ElsterTaxType.UmsatzsteuernachVAstMitatachment:
                case ElsterTaxType.KraftfahrzeugsteuerAnmeldung:
                case ElsterTaxType.GrunderwerbsteuerAnmeldung:
                case ElsterTaxType.GrunderwerbsteuerAnmeldungohneAnzeigendaten:
                  return timepointToCheck < blockAt;
            }
            return true;
        }

        /// <summary>
        /// Example: assessment period 2024 checked on 15.12.2023 is a future sending, unless the
        /// app version is newer than the required one or the tax type is one of the excluded fetch
        /// or transfer types.
        /// </summary>
        internal bool IsFutureSending(DateTime timepointToCheck)
        {
            switch (_taxType) {
                case ElsterTaxType.ElsterStammDatenAbholung:
                case ElsterTaxType.ElsterStammDatenAenderungsabholung:
                case ElsterTaxType.ElsterSteuerdatenTransfer:
                case ElsterTaxType.ElsterErklaerungsRecht:
                  return false;
            }
            return AppMainVersion <= _requiredAppVersion && timepointToCheck < new DateTime(_assessmentPeriod, 1, 1);
        }

        /// <summary>
        /// Only an app version that is not newer than the required one can demand a newer
        /// EricFacade version; the fetch and transfer types never do.
        /// </summary>
        internal bool NewEricRequired
        {
            get {
                switch (_taxType) {
                  case ElsterTaxType.ElsterStammDatenAbholung:
                  case ElsterTaxType.ElsterStammDatenAenderungsabholung:
                  case ElsterTaxType.ElsterSteuerdatenTransfer:
                  case ElsterTaxType.ElsterErklaerungsRecht:
                    return false;
                }

                return AppMainVersion <= _requiredAppVersion && EricMainVersion < _requiredEricVersion;
            }
        }

        /// <summary>
        /// The getter is private. The first read takes the file major version of the process main
        /// module, and later reads return the cached value. Assigning a value bypasses the process
        /// lookup entirely.
        /// </summary>
        internal int AppMainVersion
        {
            private get {
                return (int) (_appMainVersion ?? (_appMainVersion = Process.GetCurrentProcess()
                                                                             .MainModule.FileVersionInfo.
                                                                             FileMajorPart));
            }
            set {
                _appMainVersion = value;
            }
        }

        /// <summary>
        /// Asks the mapper which assessment period the current app version belongs to; the result
        /// is cached after the first read.
        /// </summary>
        private int AssessmentPeriodMatchingAppVersion
        {
            get
            {
                return (int) (_matchingAssessmentPeriod ??
                              (_matchingAssessmentPeriod = AppVersionMapper.GetMatchingPeriod(_appId, AppMainVersion)));
            }
        }

        internal int EricMainVersion
        {
            private get 
            {
                if (!_ericMainVersion.HasValue)
                {
                    // The facade is disposed right after its major version is read; later reads
                    // use the cached value.
                    using (var eric = new EricFacade())
                        _ericMainVersion = eric.Version.Major;
                }
                return _ericMainVersion.Value;
            }
            set{

                // Example: setting 38 stores 37, while 37 stays 37.
                if (value % 2 == 0) // evaluate version number of the next development version
                {
                    value--;
                }

                _ericMainVersion = value;
            }
        }

        /// <summary>
        /// 1 January of the year after the matching period, two months before ErrorTimePoint.
        /// </summary>
        internal DateTime WarningTimePoint
        {
            get { return new DateTime(AssessmentPeriodMatchingAppVersion + 1, 1, 1); }
        }
        internal DateTime ErrorTimePoint
        {
            get { return new DateTime(AssessmentPeriodMatchingAppVersion + 1, 3, 1); }
        }
        private static bool SendingLockDeactivated
        {
            get 
            {
                // Returns false, so the lock stays active, unless the registry value is set.
                return RegUtil.GetRegValue(SendingLockRegKey, false);
            }
        }
    }
}
