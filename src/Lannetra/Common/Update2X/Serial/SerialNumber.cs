/*
 * Reads and installs license serial numbers for a product through a COM licensing object
 * (IFairUse9), locating it by a product registry name. Readers resolve the product id and data
 * path from the Windows registry or the static ForcedFairUsepath override, create an instance
 * through GetFairUseInstanceCallback, split its semicolon-separated serial list and map each
 * serial's info into an immutable SerialNumber via GetSerialNumber. Installing backs up
 * FairUse.xml, validates the serial, saves or replaces it, reads the list back to confirm it, then
 * records it in a .pid file. The static factory delegates and ForcedFairUsepath are shared by
 * every caller and can be replaced to inject instances.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Lannetra.Common.Update2X.Extensions;
using Lannetra.Components.GlobalInterfaces;
using VALVAVEL.Core.Diagnostics.LoggingV4;
using LXFAIRUSELib;
using Microsoft.Win32;

namespace Lannetra.Common.Update2X.Serial
{
    /// <summary>
    /// Exported through MEF as ISerialNumber. Objects built by GetSerialNumber carry one serial's
    /// details, while the instance methods (GetInstallDate, IsDeinstalled and the install methods)
    /// ignore those fields and work on the product name passed to each call.
    /// </summary>
    [Export(typeof(ISerialNumber))]
    public class SerialNumber : ISerialNumber
    {
        /// <summary>
        /// Lohn&Gehalt premium
        /// </summary>
        public const string LohnPremMaterial = "02024";

        /// <summary>
        /// Buchhalter premium
        /// </summary>
        public const string BuchhalterPremMaterial = "02034";

        /// <summary>
        /// Lohn&Gehalt pro 
        /// </summary>
        public const string LohnProMaterial = "09172";

        /// <summary>
        /// Fehlzeiten pro
        /// </summary>
        public const string FehlzeitenProMaterial = "09173";

        /// <summary>
        /// Reisekosten pro
        /// </summary>
        public const string ReisekostenProMaterial = "09174";

        /// <summary>
        /// Fehlzeiten plus
        /// </summary>
        public const string FehlzeitenPlusMaterial = "08851";

        /// <summary>
        /// Reisekosten plus
        /// </summary>
        public const string ReisekostenPlusMaterial = "08836";

        /// <summary>
        /// Buchhalter Professional
        /// </summary>
        public const string BuchhalterProMaterial = "09170";

        public const string AvProMaterial = "09094";

        private static readonly Logger ValvavelLogger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Matches a path ending in a four-digit number that begins with 20, optionally followed by
        /// a single backslash; group 1 captures the number for UpdateYearInPath.
        /// </summary>
        private static readonly Regex PathEndWithYearRegEx = new Regex(@"(20\d\d)\\?$");

        /// <summary>
        /// Takes the product id first and the data path second. Every reading path creates its
        /// instances through this delegate, so replacing it redirects all of them; the install
        /// paths use the setup factories instead.
        /// </summary>
        public static Func<string, string, IFairUse9> GetFairUseInstanceCallback =
            (p, s) => GetFairUseInstanceImpl(p, s);

        /// <summary>
        /// Null by default; when set, both setup factories return its result for the options XML
        /// instead of creating a new COM object.
        /// </summary>
        public static Func<string, IFairUse9> GetSetupFairUseInstanceCallback;

        public string Serial { get; private set; }

        public string MaterialNumber { get; private set; }

        public string FullMaterialNumber { get; private set; }

        public bool IsRegular { get; private set; }

        public bool IsAdditional { get; private set; }
        public bool IsAthos { get; private set; }

        /// <summary>
        /// Overrides the registry data path for all callers. A value starting with "HK" is read as
        /// a registry key path whose last segment is the value name; any other non-empty value is
        /// used as the path itself.
        /// </summary>
        public static string ForcedFairUsepath { get; set; }

        /// <summary>
        /// Filled only by GetSerialNumber; the internal constructor leaves it at default(DateTime).
        /// </summary>
        public DateTime InstallDate { get; private set; }

        public DateTime GuaranteeActivationDate { get; private set; }

        /// <summary>
        /// Used by GetSerialNumber's object initializer, which sets every property including
        /// InstallDate.
        /// </summary>
        private SerialNumber()
        {
        }

        internal SerialNumber(string serial, bool isRegular, string materialNumber, string fullMaterialNumber, bool isAthos,
            bool isAdditional, DateTime guaranteeActivationDate)
        {
            Serial = serial;
            IsRegular = isRegular;
            MaterialNumber = materialNumber;
            FullMaterialNumber = fullMaterialNumber;
            IsAthos = isAthos;
            IsAdditional = isAdditional;
            this.GuaranteeActivationDate = guaranteeActivationDate;
        }

        internal static void SetFairUseInstanceCallback(IFairUse9 fairuse)
        {
            // Both arguments are ignored, so every product id and data path yield the same object.
            // Readers still call ReleaseComObject on it afterwards; for a non-COM object that call
            // throws, and the surrounding catch only traces it.
            GetFairUseInstanceCallback = (s, p) => fairuse;
        }

        internal static void SetSetupFairUseInstanceCallbackCallback(IFairUse9 fairuse)
        {
            GetSetupFairUseInstanceCallback = s => fairuse;
        }

        /// <summary>
        /// Empty segments are dropped, so a list such as "A;;B;" yields two codes, A and B.
        /// </summary>
        public static List<string> GetProductCodes(IFairUse9 fairuse)
        {
            if (fairuse == null)
            {
                throw new ArgumentNullException("fairuse");
            }

            List<string> rv =
                fairuse.GetProductIdList()
                    .Split(new char[] {';'})
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
            ValvavelLogger.Debug("Update20: " + rv.Count + " Product Ids found.");
            return rv;
        }

        /// <summary>
        /// Any failure is logged as a warning and rethrown unchanged, so callers see the original
        /// exception.
        /// </summary>
        public static List<SerialNumber> GetOldExtensionSerialNumbers(string productRegName)
        {
            IFairUse9 fairUse = null;
            try
            {
                fairUse = GetFairUseInstance(productRegName);
                return GetOldExtensionSerialNumbers(productRegName, fairUse);
            }
            catch (Exception e)
            {
                ValvavelLogger.Warn("Update20: Fail to get old extension serials - " + e.Message);
                throw;
            }
        }

        public static List<SerialNumber> GetOldExtensionSerialNumbers(string productRegName, IFairUse9 fairUse)
        {
            try
            {
                var FUProductID = fairUse.GetProductID();
                int maxUsers;
                // Only the expiry output is used: -1 means nothing expires, and the method returns
                // an empty list without looking at other product ids.
                fairUse.GetMaxUser(DateTime.Now.Year, out maxUsers, out var expireDate);
                if (expireDate == -1)
                {
                    ValvavelLogger.Debug("Update20: nothing expires - not check old Benutzer-Zusatzlizenzen");
                    return new List<SerialNumber>();
                }
                foreach (var productId in GetProductCodes(fairUse))
                {
                    // Only product ids that sort before the current one under culture-sensitive
                    // CompareTo are considered; with current id "B", "A" is checked but "B" and
                    // "C" are skipped.
                    if (string.IsNullOrEmpty(productId) || FUProductID.CompareTo(productId) <= 0) continue;
                    var datapath = GetDataPath(productRegName, false);
                    // A separate instance for the older product id is opened on the unadjusted
                    // data path to list that product's serials.
                    var serialnumbers = GetFairUseInstanceCallback(productId, datapath).GetSerialNrList().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    // Returns on the first older product id reached, keeping only serials flagged
                    // IsAdditional; their details are looked up through fairUse.
                    return serialnumbers.Select(serial => GetSerialNumber(fairUse, serial))
                       .Where(s => s.IsAdditional).ToList();
                }
                // Reached when no product id sorts before the current one.
                ValvavelLogger.Error("Update20: expected old Benutzer-Zusatzlizenzen but nothing found");
                return new List<SerialNumber>();
            }
            catch (Exception e)
            {
                ValvavelLogger.Warn("Update20: Fail to get old extension serials - " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Only the product id registered for productRegName is read. A serial without info maps to
        /// null, so the list can contain null entries.
        /// </summary>
        public static List<SerialNumber> GetSerialNumbers(string productRegName)
        {
            IFairUse9 fairUse = null;
            try
            {
                fairUse = GetFairUseInstance(productRegName);
                return fairUse.GetSerialNrList().Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries)
                    .Select(serial => GetSerialNumber(fairUse, serial)).ToList();
            }
            catch (Exception e)
            {
                ValvavelLogger.Warn("Update20: Fail to get serials - " + e.Message);
                throw;
            }
            finally
            {
                if (fairUse != null)
                {
                    try
                    {
                        // Drops the runtime callable wrapper's reference so the COM object can be
                        // freed now; a failure is only traced so it cannot hide the result or the
                        // exception being rethrown.
                        Marshal.ReleaseComObject(fairUse);
                    }
                    catch
                    {
                        ValvavelLogger.Trace("ReleaseComObject failed");
                    }

                    fairUse = null;
                }
            }
        }

        /// <summary>
        /// This method get serial numbers of all FairUse objects related to product name
        /// </summary>
        /// <remarks>
        /// Please use this method in rare cases. FairUse creates a file per FairUse object on disk. 
        /// So, for HL the method must be called no more than once
        /// </remarks>
        public static List<SerialNumber> GetSerialNumbersAllVersions(string productRegName)
        {
            IFairUse9 fairUse = null;

            // GetAllPids opens and releases its own instance; if listing fails it returns an empty
            // array, and this method then returns an empty list.
            string[] productCodes = GetAllPids(productRegName);
            string datapath = GetDataPath(productRegName, false);

            List<SerialNumber> ret = new List<SerialNumber>();

            foreach (var productId in productCodes)
            {
                try
                {
                    // One instance per product id, all on the same data path, released in finally
                    // before the next id; the first failure aborts the whole scan.
                    fairUse = GetFairUseInstanceCallback(productId, datapath);
                    string[] serialNumbers = fairUse.GetSerialNrList()
                        .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    // Serials without info add null entries to the result.
                    ret.AddRange(serialNumbers.Select(serial => GetSerialNumber(fairUse, serial)).ToList());
                }
                catch (Exception e)
                {
                    ValvavelLogger.Warn("Update20: Fail to get serials - " + e.Message);
                    throw;
                }
                finally
                {
                    if (fairUse != null)
                    {
                        try
                        {
                            Marshal.ReleaseComObject(fairUse);
                        }
                        catch
                        {
                            ValvavelLogger.Trace("ReleaseComObject failed");
                        }

                        fairUse = null;
                    }
                }
            }

            return ret;
        }


        /// <summary>
        /// Looks the serial up in the registered product only and returns its install date as
        /// dd.MM.yyyy text. It returns null when the serial has no info, when the date is earlier
        /// than the cutoff below, or on any error, which is logged with only the first six
        /// characters of the serial.
        /// </summary>
        public string GetInstallDate(string serialNumber, string productRegName)
        {
            IFairUse9 fairUse = null;
            try
            {
                fairUse = GetFairUseInstance(productRegName);

                var sn = GetSerialNumber(fairUse, serialNumber);

                if (sn == null || sn.InstallDate < new DateTime(2018, 1, 1)) return null;
                return sn.InstallDate.ToString("dd.MM.yyyy");
            }
            catch (Exception e)
            {
                ValvavelLogger.Warn("Update20: Fail to get serial '" + serialNumber.SafeSubstring(0, 6) + "' - " +
                               e.Message);
                return null;
            }
            finally
            {
                if (fairUse != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(fairUse);
                    }
                    catch
                    {
                        ValvavelLogger.Trace("failed release fairuse");
                    }

                    fairUse = null;
                }
            }
        }


        /// <summary>
        /// A serial counts as deinstalled when no product id of the product lists it. Any error
        /// yields false, so a failed lookup is never reported as a removal. Every call creates one
        /// instance per product id through GetSerialNumbersAllVersions.
        /// </summary>
        public bool IsDeinstalled(string serialNumber, string productRegName)
        {
            IFairUse9 fairUse = null;
            try
            {
                var serialNumbers = GetSerialNumbersAllVersions(productRegName);
                // Ordinal, case-sensitive comparison; a null entry in the list throws here and
                // ends in the catch, giving false.
                return !serialNumbers.Any(s => s.Serial == serialNumber);
            }
            catch (Exception e)
            {
                ValvavelLogger.Warn("Update20: Fail to get serial '" + serialNumber.SafeSubstring(0, 6) + "' - " +
                               e.Message);
                return false;
            }
            finally
            {
                if (fairUse != null)
                {
                    try
                    {
                        Marshal.ReleaseComObject(fairUse);
                    }
                    catch
                    {
                        ValvavelLogger.Trace("failed release fairuse");
                    }

                    fairUse = null;
                }
            }
        }

        /// <summary>
        /// A missing ProductID registry value yields a null id, which the default factory rejects
        /// with ArgumentNullException.
        /// </summary>
        private static IFairUse9 GetFairUseInstance(string productRegName)
        {
            string prodId = GetProdId(productRegName);
            string dataPath = GetDataPath(productRegName, false);
            return GetFairUseInstanceCallback(prodId, dataPath);
        }

        [ExcludeFromCodeCoverage]
        private static IFairUse9 GetFairUseInstanceImpl(string prodId, string dataPath)
        {
            if (prodId == null)
            {
                throw new ArgumentNullException("prodId");
            }

            if (string.IsNullOrEmpty(dataPath))
            {
                throw new ArgumentNullException("dataPath");
            }

            // The module name carries the current day of the month, so on day 7 it is pro_wally_7.
            var module = $"pro_wally_{DateTime.Now.Day}";

            try
            {
                // Starts the module first, then binds the object to the product id and data path
                // with SetEnvironment.
                IFairUse9 fairuse = new FairUse() as IFairUse9;
                fairuse.StartModule(module);
                fairuse.SetEnvironment(prodId, dataPath);

                return fairuse;
            }
            catch (System.Exception e)
            {
                string msg = $"Unable to get FairUse for {prodId} in {dataPath}: {e.Message}";
                ValvavelLogger.Error(e, msg);
                // Rethrown as a plain Exception naming the product id and path, with the original
                // kept as the inner exception.
                throw new Exception(msg, e);
            }
        }

        [ExcludeFromCodeCoverage]
        private static IFairUse9 GetSetupFairUseInstance(string optionsXml)
        {
            if (GetSetupFairUseInstanceCallback != null)
            {
                return GetSetupFairUseInstanceCallback(optionsXml);
            }

            // The day is formatted with a fixed de-DE culture, so the module name does not depend
            // on the machine's culture settings.
            string module = "updatex_wally_" + DateTime.Today.Day.ToString(new CultureInfo("de-DE"));

            IFairUse9 fairuse = new FairUse() as IFairUse9;
            fairuse.StartModule(module);
            if (!string.IsNullOrEmpty(optionsXml))
            {
                fairuse.SetXMLOptions(optionsXml);
            }

            return fairuse;
        }

        [ExcludeFromCodeCoverage]
        private static IFairUse9 GetExtensionSetupFairUseInstance(string optionsXml)
        {
            if (GetSetupFairUseInstanceCallback != null)
            {
                return GetSetupFairUseInstanceCallback(optionsXml);
            }

            string module = "setup_wally_" + DateTime.Today.Day.ToString(new CultureInfo("de-DE"));

            IFairUse9 fairuse = new FairUse() as IFairUse9;
            fairuse.StartModule(module);
            if (!string.IsNullOrEmpty(optionsXml))
            {
                fairuse.SetXMLOptions(optionsXml);
            }

            return fairuse;
        }

        /// <summary>
        /// Takes IFairUse8, so any IFairUse9 passed by the callers fits. Serial is taken from the
        /// returned info, not from the argument. IsRegular holds only for LicenseType 1. A missing
        /// info logs the first six characters and returns null, which callers must expect.
        /// </summary>
        private static SerialNumber GetSerialNumber(IFairUse8 fairUse, string serial)
        {
            SerialNumberInfo info = fairUse.GetSerialNrInfo(serial);

            if (info == null)
            {
                ValvavelLogger.Error("Update20: Not found information for serial '" + serial.SafeSubstring(0, 6) + "...' in fairuse.");
                return null;
            }

            return new SerialNumber
            {
                Serial = info.SerialNumber,
                IsRegular = info.LicenseType == 1,
                MaterialNumber = info.ProductCode,
                FullMaterialNumber = info.FullProductCode,
                IsAthos = info.UpdateGuaranteeModel,
                IsAdditional = CheckIsAdditional(info),
                InstallDate = info.InstallationDate,
                GuaranteeActivationDate = GetGuaranteeActivationDate(info)
            };
        }

        /// <summary>
        /// Returns the info's activation date if its null check passes, otherwise the start date if
        /// its check passes, otherwise DateTime.MinValue. MinValue plus 366 days stays far below
        /// the sentinel in GetValidGaranteeEndDate, so such a serial never raises the maximum.
        /// </summary>
        private static DateTime GetGuaranteeActivationDate(SerialNumberInfo serialNrInfo)
        {
            return serialNrInfo.GuaranteeActivationDate != null
                ? serialNrInfo.GuaranteeActivationDate
                : serialNrInfo.GuaranteeStartDate != null ? serialNrInfo.GuaranteeStartDate : DateTime.MinValue;
        }

        /// <summary>
        /// A serial is additional when LicenseType is 2 or 3, or when its product code has one of
        /// the prefixes in CheckIsMyCenterAdditional. Any exception, for example a null product
        /// code reaching StartsWith, is logged and the result is false.
        /// </summary>
        private static bool CheckIsAdditional(SerialNumberInfo serialNrInfo)
        {
            try
            {
                if (serialNrInfo.LicenseType == 2 || serialNrInfo.LicenseType == 3)
                    return true;

                // Zusatzlizenzen für MyCenter ohne 001 Nummer für die Erkennung
                if (CheckIsMyCenterAdditional(serialNrInfo.ProductCode))
                    return true;
            }
            catch (Exception e)
            {
                ValvavelLogger.Error("Error check Additional license: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Culture-sensitive prefix test, so "1800712" gives true; a null material number throws
        /// NullReferenceException.
        /// </summary>
        public static bool CheckIsMyCenterAdditional(string materialNumber)
        {
            if (materialNumber.StartsWith("18007") ||
                materialNumber.StartsWith("14103"))
                return true;
            return false;
        }

        [ExcludeFromCodeCoverage]
        private static string GetProdId(string productRegName)
        {
            // Returns null when the key or value is missing, or when the value is not a string.
            return Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Tallatix\\" + productRegName + "\\Fairuse",
                "ProductID", null) as string;
        }

        #region public

        /// <summary>
        /// With updateYear false this is the raw path. With true, a path ending in a year folder
        /// moves to the next year, so ...\2041\ becomes ...\2042. A null path combined with
        /// updateYear true throws ArgumentNullException from the regex.
        /// </summary>
        internal static string GetDataPath(string productRegName, bool updateYear = false)
        {
            var path = GetPureDataPath(productRegName);
            
            if (updateYear && PathEndWithYearRegEx.IsMatch(path))
            {
                path = UpdateYearInPath(path);
            }
            return path;
        }

        /// <summary>
        /// Without a match, group 1 is empty, TryParse fails and the path is returned unchanged.
        /// With a match, the year and any trailing backslash are replaced by the year plus one.
        /// </summary>
        internal static string UpdateYearInPath(string path)
        {
            if (int.TryParse(PathEndWithYearRegEx.Match(path).Groups[1].Value, out var oldYear))
            {
                return PathEndWithYearRegEx.Replace(path, (oldYear + 1).ToString());
            }
            return path;
        }

        /// <summary>
        /// A non-empty ForcedFairUsepath takes precedence over the product's registry entry;
        /// productRegName is used only when no override is set.
        /// </summary>
        private static string GetPureDataPath(string productRegName)
        {
            if (!string.IsNullOrEmpty(ForcedFairUsepath))
            {
                if (ForcedFairUsepath.StartsWith("HK")) return GetPathFromRegistry();
                ValvavelLogger.Debug("Update20: FairUse Path is foreced to: " + ForcedFairUsepath);
                return ForcedFairUsepath;
            }

            return Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Tallatix\\" + productRegName + "\\Verzeichnisse",
                "Daten", null) as string;
        }

        [ExcludeFromCodeCoverage]
        private static string GetPathFromRegistry()
        {
            // Splits at the last backslash: valueName holds the key path passed to
            // Registry.GetValue and keyName holds the value name. For example,
            // HKEY_CURRENT_USER\Software\App\Data reads value Data under
            // HKEY_CURRENT_USER\Software\App. A string without a backslash makes Remove(-1) throw
            // ArgumentOutOfRangeException.
            var valueName = ForcedFairUsepath.Remove(ForcedFairUsepath.LastIndexOf("\\", StringComparison.Ordinal));
            var keyName = ForcedFairUsepath.Substring(ForcedFairUsepath.LastIndexOf("\\", StringComparison.Ordinal) + 1);

            ValvavelLogger.Debug("Update20: Use FairUse Path from RegistryKey: " + valueName + " value:" + keyName);
            var Path = Registry.GetValue(valueName, keyName, null) as string;
            ValvavelLogger.Debug("Update20: FairUse Path from RegistryKey is: " + Path);
            return Path;
        }
        #endregion

        #region InstallNewSerial

        /// <summary>
        /// Install a new serial number (and delete the previous one depending on the product system rules)
        /// The previous serial number is kept if added as extension license
        /// </summary>
        public void InstallNewSerial(string serialNumber, string productRegName, string optionsXml)
        {
            InstallNewSerial(serialNumber, productRegName, optionsXml, null);
        }

        /// <summary>
        /// Install a new serial as replacement of the previous one (option "delete old serial")
        /// or as extension serial (no "delete old serial" option)
        /// </summary>
        public void InstallNewSerial(string serialNumber, string productRegName, string optionsXml,
            string oldSerialNumber)
        {
            // Uses the year-advanced path, so a product whose data path ends in a year installs
            // into the next year's folder.
            string dataPath = GetDataPath(productRegName, true);

            if (string.IsNullOrEmpty(dataPath))
            {
                ValvavelLogger.Error("Update20: Install serial ProductRegKey missing");
                throw new ArgumentException("Path not found", "productRegName");
            }

            if (ValvavelLogger.IsDebugEnabled)
            {
                if (string.IsNullOrEmpty(oldSerialNumber))
                {
                    ValvavelLogger.Debug("Update20: Install serial '{0}...'", serialNumber.SafeSubstring(0, 8));
                }
                else
                {
                    ValvavelLogger.Debug("Update20: Install serial '{0}...' replacing '{1}...'", serialNumber.SafeSubstring(0, 8), oldSerialNumber.SafeSubstring(0, 8));
                }
            }

            // The backup is taken before any licensing call can change FairUse.xml.
            BackupFairUseXml(dataPath);

            IFairUse9 setupFairUse = GetSetupFairUseInstance(optionsXml);
            if (string.IsNullOrEmpty(optionsXml))
            {
                // if optionsXml is given we are in evp mode (the last serial number is replaced by default)                
                // if no options are passed we are in old mode - extension
                setupFairUse = GetExtensionSetupFairUseInstance(optionsXml);

                // In this branch the product id comes from the registry, and the old serial, if
                // given, is replaced rather than kept.
                var FUProductId = GetProdId(productRegName);

                InstallNewSerialCurrentOptionsImpl(serialNumber, oldSerialNumber, setupFairUse, dataPath, FUProductId);
            }
            else
            {
                // In this branch the product id is read from the XML-configured object, and
                // oldSerialNumber is not used.
                setupFairUse = GetSetupFairUseInstance(optionsXml);

                InstallNewSerialImpl(serialNumber, setupFairUse, dataPath);
            }
        }

        /// <summary>
        /// Unlike InstallNewSerial, this keeps the data path as registered, always uses the
        /// setup_wally_ instance even when options are given, and never replaces an existing
        /// serial.
        /// </summary>
        public void InstallNewExtensionSerial(string serialNumber, string productRegName, string optionsXml)
        {
            string dataPath = GetDataPath(productRegName);
            if (string.IsNullOrEmpty(dataPath))
            {
                throw new ArgumentException("Path not found", "productRegName");
            }

            BackupFairUseXml(dataPath);

            IFairUse9 fairuse = GetExtensionSetupFairUseInstance(optionsXml);

            InstallNewSerialImpl(serialNumber, fairuse, dataPath);
        }

        /// <summary>
        /// Steps run in a fixed order: read the product id, validate, save, confirm the serial is
        /// listed, then write the .pid file. The .pid entry is therefore written only after the
        /// read-back succeeds. Any failure is logged with its type, message and stack trace and
        /// rethrown.
        /// </summary>
        private static void InstallNewSerialImpl(string serialNumber, IFairUse9 fairuse, string dataPath)
        {
            try
            {
                string FUProductId = fairuse.GetProductID();

                CheckLicenseIsValid(serialNumber, fairuse, FUProductId);

                SaveFairUseToDisk(serialNumber, null, fairuse, FUProductId, dataPath);

                CheckSerialWasAdded(serialNumber, fairuse);

                SaveProductIdToDisk(dataPath, FUProductId, serialNumber);
            }
            catch (Exception e)
            {
                ValvavelLogger.Error("Update20: Failed to Install Serial " +
                    e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                // we rethrow this exception to get it in the caller
                throw;
            }
        }

        /// <summary>
        /// Install a license
        /// Current Fairuse.xml is used instead of live AV.xml
        /// 
        /// The current Fairuse.xml is still used if a new serial is installed as replacement of an older one
        /// In this case no active details about the current serialnumber in fairuse.xml are used in this source
        /// Only a new serialnumber is installed. The old Fairuse.xml is taken care of in other places of the code.
        /// </summary>
        private static void InstallNewSerialCurrentOptionsImpl(string serialNumber,
            string oldSerialNumber,
            IFairUse9 fairuse,
            string dataPath,
            string fairuseProductId)
        {
            try
            {
                // Binds the object before validation so ValidateSerialNr runs against the registry
                // product id and path; SaveFairUseToDisk binds it again.
                fairuse.SetEnvironment(fairuseProductId, dataPath);

                CheckLicenseIsValid(serialNumber, fairuse, fairuseProductId);

                SaveFairUseToDisk(serialNumber, oldSerialNumber, fairuse, fairuseProductId, dataPath);

                CheckSerialWasAdded(serialNumber, fairuse);

                SaveProductIdToDisk(dataPath, fairuseProductId, serialNumber);
            }
            catch (Exception e)
            {
                ValvavelLogger.Error("Update20: Failed to Install Serial " +
                    e.GetType().Name + ": " + e.Message + "\r\n" + e.StackTrace);
                // we rethrow this exception to get it in the caller
                throw;
            }
        }

        /// <summary>
        /// Copies FairUse.xml to FairUse.xml.BAK at most once per 24 hours. A backup written within
        /// the last day is kept, so repeated installs in that window preserve the earliest state.
        /// An older backup is deleted first because File.Copy without overwrite throws on an
        /// existing file. A missing FairUse.xml is only logged.
        /// </summary>
        internal static void BackupFairUseXml(string dataPath)
        {
            string fairUseFile = Path.Combine(dataPath, "FairUse.xml");
            string backupFileName = fairUseFile + ".BAK";

            if (!File.Exists(fairUseFile))
            {
                ValvavelLogger.Error("Update20 not found: {0}", fairUseFile);
                return;
            }

            if (File.Exists(backupFileName))
            {
                if (File.GetLastWriteTime(backupFileName) > DateTime.Now.AddDays(-1))
                {
                    return;
                }
                File.Delete(backupFileName);
            }

            File.Copy(fairUseFile, backupFileName);
        }

        private static void CheckLicenseIsValid(string serialNumber, IFairUse8 fairuse, string fairuseProductId)
        {
            // Only a result of 0 is treated as invalid; any other value passes.
            int result = fairuse.ValidateSerialNr(serialNumber);
            if (result == 0)
            {
                throw new Exception("Serial '" + serialNumber.SafeSubstring(0, 6) +
                                    "...' is invalid [Result: " + result +
                                    "] [ProductId: " + fairuseProductId + "].");
            }
        }

        /// <summary>
        /// Creates the data directory if needed, binds the object, looks up the new serial, then
        /// saves it or replaces oldSerialNumber. Neither save call receives the new serial, so they
        /// act on the state the object holds after the lookup. Failures are logged with the path
        /// and rethrown wrapped with the inner exception.
        /// </summary>
        private static void SaveFairUseToDisk(string serialNumber, string oldSerialNumber, IFairUse8 fairuse, string fairuseProductId, string dataPath)
        {
            try
            {
                if (!Directory.Exists(dataPath))
                {
                    Directory.CreateDirectory(dataPath);
                }
                fairuse.SetEnvironment(fairuseProductId, dataPath);
                fairuse.GetSerialNrInfo(serialNumber);

                if (!string.IsNullOrEmpty(oldSerialNumber))
                {
                    fairuse.ReplaceSerialNr(oldSerialNumber);
                }
                else
                {
                    fairuse.SaveSerialNr();
                }
            }
            catch (Exception e)
            {
                ValvavelLogger.Error("Save license key to " + dataPath + " failed: " + e.Message);
                throw new Exception("Save license key failed: " + e.Message, e);
            }
        }

        /// <summary>
        /// Reads the list back from the same object after saving. Serials without info are skipped,
        /// and the match is ordinal and case-sensitive; a missing serial or a null list throws,
        /// which fails the install.
        /// </summary>
        private static void CheckSerialWasAdded(string serialNumber, IFairUse9 fairuse)
        {
            if (fairuse == null)
            {
                throw new ArgumentNullException("fairuse");
            }
            if (serialNumber == null)
            {
                throw new ArgumentNullException("serialNumber");
            }

            string serialNrList = fairuse.GetSerialNrList();

            if (serialNrList == null)
            {
                throw new Exception("Save license key failed: No Serial numbers found after save.");
            }

            var serials = serialNrList.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);

            var exists = serials
                .Select(serial => GetSerialNumber(fairuse, serial))
                .Any(s => s != null && s.Serial.Equals(serialNumber));

            if (!exists)
            {
                throw new Exception("Save license key failed: New Serial number '" +
                                    serialNumber.SafeSubstring(0, 6) + "...' not found after save.");
            }
        }

        /// <summary>
        /// Writes &lt;ProductId&gt;.pid in the data path. Serials are appended with no separator,
        /// so installing ABC and then DEF leaves ABCDEF. Errors are only logged, so a failure here
        /// does not fail the install.
        /// </summary>
        internal static void SaveProductIdToDisk(string dataPath, string ProductId, string SerialNumber)
        {
            try
            {
                string fname = Path.Combine(dataPath, ProductId + ".pid");

                if (File.Exists(fname))
                {
                    File.AppendAllText(fname, SerialNumber);
                }
                else
                {
                    File.WriteAllText(fname, SerialNumber);
                }
            }
            catch (Exception e)
            {
                ValvavelLogger.Error("Create ProductIdFile failed: " + e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Starts from a sentinel whose year is below 2000. If no serial of the registered product
        /// raises it, the search repeats over all product ids; the result can still be the
        /// sentinel. Errors from reading the serial lists propagate.
        /// </summary>
        public static DateTime GetValidGaranteeEndDate(string productRegName)
        {
            if (string.IsNullOrEmpty(productRegName))
            {
                ValvavelLogger.Error("Update20: GaranteeEndDate failed - no regKey set ");
                throw new ArgumentNullException("productRegName");
            }

            var MaxDate = new DateTime(1999, 12, 31);
            MaxDate = GetMaxEndDateFromList(GetSerialNumbers(productRegName), MaxDate);
            if (MaxDate.Year > 2000) return MaxDate;
            ValvavelLogger.Error("Update20: search Valid Garantee EndDate in old years!");

            MaxDate = GetMaxEndDateFromList(GetSerialNumbersAllVersions(productRegName), MaxDate);
            return MaxDate;
        }

        /// <summary>
        /// Each serial's end is its guarantee activation plus 366 days. It counts only if
        /// activation is no later than tomorrow, so activation on day D gives D+366 when that beats
        /// the current maximum. A failing entry, such as a null from GetSerialNumber, is logged and
        /// skipped.
        /// </summary>
        private static DateTime GetMaxEndDateFromList(List<SerialNumber> serialNumbers, DateTime MaxDate)
        {
            foreach (var serNo in serialNumbers)
            {
                try
                {
                    var AktEndDate = serNo.GuaranteeActivationDate.AddDays(366);
                    ValvavelLogger.Debug("Update20: UpdategaranteeEndDate '{0}...': {1}", serNo.Serial.SafeSubstring(0, 8),
                        AktEndDate);
                    if (AktEndDate > MaxDate)
                        if (serNo.GuaranteeActivationDate < DateTime.Now.AddDays(1))
                            MaxDate = AktEndDate;
                }
                catch (Exception ex)
                {
                    ValvavelLogger.Error(ex, "Update20: Error get End Date -" + ex.Message);
                }
            }
            return MaxDate;
        }

        /// <summary>
        /// Searches the registered product first, then every product id on the same data path,
        /// returning the first match or null. Errors in either phase propagate.
        /// </summary>
        public static SerialNumber GetSerialNumbersForAllPids(string serial, string productRegKey)
        {
            var sernum =
                GetSerialNumbers(productRegKey)
                    .FirstOrDefault(s => s.Serial == serial);

            if (sernum != null) return sernum;

            var datapath = GetDataPath(productRegKey, false);

            IFairUse9 fairUse = null;

            string[] productCodes = GetAllPids(productRegKey);

            foreach (var productId in productCodes)
            {
                try
                {
                    ValvavelLogger.Debug("Update20: Check '{0}...' is in {1}", serial.SafeSubstring(0, 6), productId);
                    fairUse = GetFairUseInstanceCallback(productId, datapath);
                    var serialNumbers = fairUse.GetSerialNrList()
                        .Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    // Returning inside try still runs finally, but the SerialNumber is built
                    // before the instance is released.
                    if (serialNumbers.Any(s => s == serial))
                        return GetSerialNumber(fairUse, serial);
                }
                catch (Exception e)
                {
                    ValvavelLogger.Warn("Update20: Fail to get serials - " + e.Message);
                    throw;
                }
                finally
                {
                    if (fairUse != null)
                    {
                        try
                        {
                            Marshal.ReleaseComObject(fairUse);
                        }
                        catch
                        {
                            ValvavelLogger.Trace("ReleaseComObject failed");
                        }

                        fairUse = null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Errors while creating the instance propagate to the caller. Only errors while listing
        /// give an empty array, and the instance is released in both cases.
        /// </summary>
        private static string[] GetAllPids(string productRegKey)
        {
            IFairUse9 fairUse = GetFairUseInstance(productRegKey);

            try
            {
                var productCodes = GetProductCodes(fairUse);
                return productCodes.ToArray();
            }
            catch (Exception e)
            {
                ValvavelLogger.Error("Update20: Unable to get products from fairuse: {0}", e.Message);
                return new string[0];
            }
            finally
            {
                try
                {
                    Marshal.ReleaseComObject(fairUse);
                }
                catch
                {
                    ValvavelLogger.Trace("ReleaseComObject failed");
                }
            }
        }

        /// <summary>
        /// Prüft ob die Artikelnummer in die Handelsbilanz eingeht
        /// </summary>
        public static bool IsHandelsProduct(string material)
        {
            // Returns false only for material numbers with one of the four prefixes tested below;
            // any other value, including an empty string, gives true, and null throws
            // NullReferenceException.
            if (material.StartsWith("06830") || material.StartsWith("06835"))
                return false;
            if (material.StartsWith("08846") || material.StartsWith("08847"))
                return false;
            return true;
        }
    }
}
