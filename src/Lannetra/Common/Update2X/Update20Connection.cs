/*
 * Loads update-persister plug-ins from DLLs and feeds them serial-number data for update
 * information. The constructor finds the plug-ins and gives each one storage paths read from the
 * registry. CreateUpdateDataJson picks which serial numbers qualify, by material number, component
 * list and guarantee window, adds them to every persister's memory, then writes the data.
 * TriggerAllRequests later runs each persister's stored requests. The state shared across calls is
 * ProductRegName, whose setter resets the storage paths, Currentversion, which is pushed to each
 * persister and used in version comparisons, and GaranteeEndDate, which grows across the guarantee
 * checks of one run.
 */
namespace Lannetra.Common.Update2X
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;

    using VALVAVEL.Core.Diagnostics.LoggingV4;
    using HMG.Core.Diagnostics.TrackingV4;

    using Lannetra.Common.Update2X.Extensions;
    using Lannetra.Common.Update2X.Serial;
    using Lannetra.Components.GlobalInterfaces.Update2X;

    using Microsoft.Win32;

    internal class Update20Connection
    {
        /// <summary>
        /// MEF fills this array during ComposeParts in the constructor. If composition throws, it
        /// keeps its empty initial value, and the public entry points then log and return.
        /// </summary>
        [ImportMany(typeof(IUpdatePersister))]
        private IUpdatePersister[] _persistertImpls = new IUpdatePersister[0];

        private static readonly Logger HmgLogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Number of days a guarantee must still reach beyond today for a serial to count in
        /// IsUpdateGaranteeOk.
        /// </summary>
        private static readonly int MinimumFutureUpdateGarantee = 7;

        /// <summary>
        /// Version string in "yy.yy" form. It is copied to every persister and compared by
        /// IsHigherVersion, so it must be set before CheckLocalFileNeedToBeDeleted runs.
        /// </summary>
        internal string Currentversion { get; set; }

        /// <summary>
        /// Registryproduktname für Jev 26 und höher
        /// </summary>
        private string _productRegName;
        /// <summary>
        /// Setting a new value reroutes the storage paths of every persister. That can throw when
        /// no persister was loaded.
        /// </summary>
        internal string ProductRegName
        {
            get
            {
                return _productRegName;
            }

            set
            {
                // An equal non-null value returns early, so the paths are not set again. A null
                // value is always assigned, and SetPathOnAllImplementations then returns at once
                // because the name is empty.
                if (value != null && value.Equals(_productRegName))
                {
                    return;
                }

                _productRegName = value;
                HmgLogger.Debug("Update 2.0: Set ProductRegName'" + value + "'");
                SetPathOnAllImplementations();
            }
        }

        /// <summary>
        /// Ignore Serialnumber if not valid until this date
        /// </summary>
        internal DateTime GaranteeEndDate { get; set; }

        /// <summary>
        /// Matches four-digit year JEVs: "2024" captures "24".
        /// </summary>
        private Regex _jevYearRegex = new Regex(@"^20([0-9]{2})$");
        /// <summary>
        /// Matches "yy.yy" JEVs: "25.10" captures "25".
        /// </summary>
        private Regex _jevVersionRegex = new Regex(@"^([0-9]{2})\.[0-9]{2}$");

        /// <summary>
        /// Exceptions are logged here and not rethrown, so a failed load leaves an object that
        /// works with no persisters.
        /// </summary>
        internal Update20Connection()
        {
            try
            {
                // Scans the process's current directory, not the assembly's own directory, for
                // DLLs that match the static search pattern.
                var catalog = new DirectoryCatalog(".", _dllSearchString);
                var container = new CompositionContainer(catalog);
                container.ComposeParts(this);

                // ProductRegName is still empty at this point, so the SetPathOnAllImplementations
                // call below returns without setting any paths.
                if (_persistertImpls.Length == 0)
                {
                    HmgLogger.Error($"Update20: No implementation for News Generator/Persister found in {catalog.LoadedFiles.Count} files");
                    return;
                }

                HmgLogger.Debug($"Update20: {_persistertImpls.Length} implemenatation for News Generator/Persister found in {catalog.LoadedFiles.Count} files");
                SetPathOnAllImplementations();
            }
            catch (ReflectionTypeLoadException rtlex)
            {
                // A type-load failure keeps its real causes in LoaderExceptions, so each one and
                // its inner exception are logged separately.
                HmgLogger.Error("Update20: General fail for update2.0, " + rtlex.GetType().Name + ": " + rtlex.Message);

                foreach (var loadEx in rtlex.LoaderExceptions)
                {
                    HmgLogger.Error("Update20: Loader Details, " + loadEx.GetType().Name + ": " + loadEx.Message);
                    if (loadEx.InnerException != null)
                    {
                        HmgLogger.Error("Update20: Inner Loader Details, " + loadEx.InnerException.GetType().Name + ": " + loadEx.InnerException.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                var message = "Update20: General fail for update2.0, " + ex.GetType().Name + ": " + ex.Message;
                message = AddInnerExceptions(ex, message);
                HmgLogger.Error(message);
            }
        }

        /// <summary>
        /// Does nothing until ProductRegName is set. Once it is, a missing persister is an error
        /// that is thrown, while a failure inside one persister is only logged so the others are
        /// still configured.
        /// </summary>
        internal void SetPathOnAllImplementations()
        {
            if (String.IsNullOrEmpty(ProductRegName))
            {
                return;
            }

            if (_persistertImpls == null || _persistertImpls.Length == 0)
            {
                HmgLogger.Error("Update20: No implementation of 'IUpdatePersister' found - update not possible - cancel!");
                throw new Exception("No implementation of 'IUpdatePersister' found - update not possible - cancel!");
            }

            foreach (var impl in _persistertImpls)
            {
                try
                {
                    SetPersisterPaths(impl);

                    // Currentversion may still be null when this runs from the setter.
                    // TriggerAllRequests and AddInMemory pass the version again later.
                    impl.CurrentVersion = Currentversion;
                }
                catch (Exception ex)
                {
                    var message = "Update20: Fail to update2.0 init, " + ex.GetType().Name + " on " + impl.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace + "\r\n----\r\n" + new StackTrace(true).ToString();
                    message = AddInnerExceptions(ex, message);
                    HmgLogger.Error(message);
                }
            }
        }

        /// <summary>
        /// Each persister is handled in its own try block, so one failing persister does not stop
        /// the rest. The outer catch covers the tracking scope.
        /// </summary>
        public void TriggerAllRequests(bool ignoreNextRequestDate)
        {
            if (_persistertImpls.Length == 0)
            {
                HmgLogger.Error("Update20: No implementation for News Generator/Persister found");
                return;
            }

            try
            {
                HmgLogger.Debug("Update20: Trigger all requests on " + _persistertImpls.Length + " objects");
                using (Track.Scopes["Update2x"].Start("TriggerAllRequests"))
                {
                    foreach (var impl in _persistertImpls)
                    {
                        try
                        {
                            // The missing-file check only logs. Triggering still goes ahead, and
                            // the check itself may delete a local file that is no longer needed.
                            if (!AnyFileExists(impl))
                            {
                                HmgLogger.Warn("Update20: It Seams there is no json file found to trigger from. \r\n{0}");
                            }

                            impl.CurrentVersion = Currentversion;
                            // The flag only moves from false to true here. A persister that
                            // already ignores the next request date keeps doing so even when the
                            // argument is false.
                            if (!impl.IgnoreNextRequestDate)
                            {
                                impl.IgnoreNextRequestDate = ignoreNextRequestDate;
                            }

                            impl.DeserializeAndTriggerRequests();
                        }
                        catch (Exception ex)
                        {
                            var message = "Update20: Fail to trigger update2.0 requests, " + ex.GetType().Name + " on " + impl.GetType().Name + ": " + ex.Message;
                            message = AddInnerExceptions(ex, message);
                            HmgLogger.Error(message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var message = "Update20: General fail to trigger update2.0 requests, " + ex.GetType().Name + ": " + ex.Message;
                message = AddInnerExceptions(ex, message);
                HmgLogger.Error(message);
            }
        }

        /// <summary>
        /// The remote file wins if it exists. Otherwise UpdateInfoLocal.json in the local path
        /// counts, unless CheckLocalFileNeedToBeDeleted says to remove it, in which case the file
        /// is deleted and false is returned.
        /// </summary>
        internal bool AnyFileExists(IUpdatePersister impl)
        {
            if (!string.IsNullOrEmpty(impl.RemoteStorageFile) && File.Exists(impl.RemoteStorageFile))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(impl.LocalStoragePath) && File.Exists(Path.Combine(impl.LocalStoragePath, "UpdateInfoLocal.json")))
            {
                if (CheckLocalFileNeedToBeDeleted(impl))
                {
                    HmgLogger.Debug("Update20: Local File '" + Path.Combine(impl.LocalStoragePath, "UpdateInfoLocal.json") + "' no more needed - deleted");
                    File.Delete(Path.Combine(impl.LocalStoragePath, "UpdateInfoLocal.json"));
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when a separate remote file is set and the local data is no longer
        /// useful. That means either no entry is newer than Currentversion, or every newer entry is
        /// a Zu entry and Zu is already installed.
        /// </summary>
        internal bool CheckLocalFileNeedToBeDeleted(IUpdatePersister impl)
        {
            // Without a distinct remote file the local file is the only store, so it is never
            // deleted.
            if (string.IsNullOrEmpty(impl.RemoteStorageFile) || impl.RemoteStorageFile == impl.LocalStoragePath)
            {
                return false;
            }

            // Throws when Currentversion or an entry's Jev is not in the "yy.yy" form that
            // IsHigherVersion parses. The caller in TriggerAllRequests catches this per persister.
            var items = impl.Deserialize().Where(i => IsHigherVersion(i.Jev, Currentversion)).ToList();
            if (!items.Any())
            {
                // Delete file becaue of no new informations in file.
                return true;
            }

            if (items.Any(i => !i.IsZu))
            {
                // 'Allgemeine Updateinformation' are not familiar for Zu - do not delete file
                return false;
            }

            // The registry check runs first. The serial scan runs only when the registry reports
            // no Zu install.
            return UpdateRegistryHelper.CheckZuInstalledInRegistry() || IsZuSerialInstalled(items);
        }

        /// <summary>
        /// Uses the first non-empty ProductRegName among the items. It reports installed when any
        /// serial's material or full material number ends in "0555". Any exception is logged and
        /// counts as not installed.
        /// </summary>
        internal static bool IsZuSerialInstalled(List<IUpdate20RequestData> items)
        {
            try
            {
                var zuRegName = items.Where(s => !String.IsNullOrEmpty(s.ProductRegName)).Select(s => s.ProductRegName).FirstOrDefault();
                var serials = SerialNumber.GetSerialNumbers(zuRegName);
                return serials.Any(s => s.MaterialNumber.EndsWith("0555")
                                        || s.FullMaterialNumber.EndsWith("0555"));
            }
            catch (Exception ex)
            {
                HmgLogger.Error("Update20: IsZuSerialInstalled" + ex.Message + "\r\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Is first version higher as second version
        /// </summary>
        internal static bool IsHigherVersion(string firstVersion, string secondVersion)
        {
            // Compares the two-digit major part first. For example, "26.01" against "25.10" gives
            // 26 > 25, so the result is true.
            var dotOfFirstVersion = int.Parse(firstVersion.Substring(0, 2));
            var dotOfSecondVersion = int.Parse(secondVersion.Substring(0, 2));
            if (dotOfFirstVersion > dotOfSecondVersion)
            {
                return true;
            }

            if (dotOfFirstVersion < dotOfSecondVersion)
            {
                return false;
            }

            // The part after the separator is compared only when the majors are equal. For
            // example, "25.10" against "25.02" gives 10 > 2, so the result is true, while equal
            // versions give false.
            var restOfFirstVersion = int.Parse(firstVersion.Substring(3));
            var restOfSecondVersion = int.Parse(secondVersion.Substring(3));
            return restOfFirstVersion > restOfSecondVersion;
        }

        /// <summary>
        /// Static, so changing it affects every Update20Connection built afterwards, since the
        /// constructor reads it.
        /// </summary>
        [ExcludeFromCodeCoverage]
        internal static string DllSearchString
        {
            get
            {
                return _dllSearchString;
            }

            set
            {
                _dllSearchString = value;
            }
        }

        /// <summary>
        /// Dll search string.
        /// </summary>
        private static string _dllSearchString = "Lannetra.*Offline*.dll";

        /// <summary>
        /// Hold Offline Updateinformation inside memory
        /// </summary>
        /// <param name="productRegName">Tallatix Productname</param>
        /// <param name="serial">Serialnumber</param>
        /// <param name="jev">JEV of update</param>
        /// <param name="isExtensionSerial">Is Serialnumber is User Additional License</param>
        public void AddSerialInMemory(string productRegName, string serial, string materialNumber, string jev, bool isExtensionSerial)
        {
            // Setting the name first makes sure the persisters have storage paths before
            // AddInMemory stores data. The serial must have at least five characters for the log
            // line below.
            ProductRegName = productRegName;
            HmgLogger.Debug("Update20: Add serial to JSON '" + serial.Remove(5) + "...' in jev '" + jev + "'");

            try
            {
                // A persister that fails is logged and skipped, so the serial still reaches the
                // others. The final false argument is passed unchanged to every persister.
                foreach (var impl in _persistertImpls)
                {
                    try
                    {
                        impl.AddInMemory(productRegName, serial, materialNumber, isExtensionSerial, jev, Currentversion, false);
                    }
                    catch (Exception ex)
                    {
                        var message = "Update20: Fail add serial to JSON, " + ex.GetType().Name + " on " + impl.GetType().Name + ": " + ex.Message;
                        message = AddInnerExceptions(ex, message);
                        HmgLogger.Error(message);
                    }
                }
            }
            catch (Exception ex)
            {
                var message = "Update20: General fail add serial to JSON, " + ex.GetType().Name + ": " + ex.Message;
                message = AddInnerExceptions(ex, message);
                HmgLogger.Error(message);
            }
        }

        /// <summary>
        /// Writes what AddInMemory collected. CreateUpdateDataJson calls it last, after all serials
        /// have been added.
        /// </summary>
        public void SerializeAll()
        {
            HmgLogger.Debug("Update20: Serialize");

            try
            {
                foreach (var impl in _persistertImpls)
                {
                    try
                    {
                        impl.Serialize();
                    }
                    catch (Exception ex)
                    {
                        var message = "Update20: Fail serialize JSON, " + ex.GetType().Name + " on " + impl.GetType().Name + ": " + ex.Message;
                        message = AddInnerExceptions(ex, message);
                        HmgLogger.Error(message);
                    }
                }
            }
            catch (Exception ex)
            {
                var message = "Update20: General fail add serial to JSON, " + ex.GetType().Name + ": " + ex.Message;
                message = AddInnerExceptions(ex, message);
                HmgLogger.Error(message);
            }
        }

        [ExcludeFromCodeCoverage]
        private static string AddInnerExceptions(Exception loopex, string message)
        {
            // Walks the whole inner-exception chain and adds one line per level, from outermost to
            // innermost.
            while (loopex.InnerException != null)
            {
                message += "\r\n" + loopex.InnerException.GetType().Name + ": " + loopex.InnerException.Message;
                loopex = loopex.InnerException;
            }

            return message;
        }

        /// <summary>
        /// A data path that starts with a backslash, or a server client, stores locally in the temp
        /// folder and uses UpdateInfo.json under the data path as the remote file. Otherwise the
        /// data path is the local store, and RemoteStorageFile is left as it was.
        /// </summary>
        private void SetPersisterPaths(IUpdatePersister impl)
        {
            var productDataPath = TallatixProProductsDataPath;
            if (productDataPath.StartsWith(@"\") || IsServerClient())
            {
                impl.LocalStoragePath = Path.GetTempPath();
                impl.RemoteStorageFile = Path.Combine(productDataPath, "UpdateInfo.json");
                return;
            }

            impl.LocalStoragePath = productDataPath;
        }

        /// <summary>
        /// Only the one product name checked below can be a server client. Its EngineName registry
        /// value decides the result.
        /// </summary>
        private bool IsServerClient()
        {
            if (string.IsNullOrEmpty(ProductRegName))
            {
                HmgLogger.Error("Update20: Missing ProductRegName");
                return false;
            }

            if (ProductRegName != "Tallatix professional")
            {
                return false;
            }

            // The native key is tried first. If it is missing or has no string EngineName, the
            // WOW6432Node key is tried next.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Tallatix\" + ProductRegName))
            {
                if (key != null)
                {
                    var value = key.GetValue("EngineName") as string;
                    if (value != null)
                    {
                        return value == "LXDBSRV";
                    }
                }
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Tallatix\" + ProductRegName))
            {
                if (key != null)
                {
                    var value = key.GetValue("EngineName") as string;
                    if (value != null)
                    {
                        return value == "LXDBSRV";
                    }
                }
            }

            HmgLogger.Error("Update20: Der Verzeichniss Pfad konnte nicht in der Registry gefunden werden für 'SOFTWARE\\Tallatix\\" + ProductRegName + "\\EngineName'");
            return false;
        }

        /// <summary>
        /// Calls to this method are kept only when the DEBUG symbol is defined. It writes a warning
        /// to the Windows Application event log.
        /// </summary>
        [ExcludeFromCodeCoverage]
        [Conditional("DEBUG")]
        private static void PrintErrorLog(string message)
        {
            using (var w32ErrorLog = new EventLog("Application"))
            {
                w32ErrorLog.Source = "Application";
                w32ErrorLog.WriteEntry(message, EventLogEntryType.Warning, 1010, 4);
            }
        }

        /// <summary>
        /// Order matters here. Currentversion is set before any check, the guarantee checks share
        /// GaranteeEndDate across CheckLastMaterial and CheckAllComponents, and SerializeAll writes
        /// only after every serial has been added.
        /// </summary>
        public void CreateUpdateDataJson(string productRegName, string materialNumber, string jev, string components, string currentVersion)
        {
            if (_persistertImpls.Length == 0)
            {
                HmgLogger.Error("Update20: No implemenatation for News Generator/Persister found");
                return;
            }

            try
            {
                using (Track.Scopes["Update2x"].Start("CreateUpdateDataJson"))
                {
                    // Also sets the static version on the service proxy, so that value is shared
                    // by all instances.
                    Currentversion = currentVersion;
                    UpdateInfoServiceProxy.CurrentVersion = currentVersion;

                    // CreateForNextJev
                    var toJev = UpdateJev(jev);

                    // All serials are read here. The relevant subset goes to the material and
                    // component checks, and the full list goes to the additional-license check.
                    var serials = SerialNumber.GetSerialNumbers(productRegName);
                    var relevantSerials = FilterForRelevantSerial(serials);

                    HmgLogger.Debug("Update20: Has '{0}' serial while '{1}' relevant to check for Updates. Material = {2} Components = {3}", serials.Count, relevantSerials.Count, materialNumber, components);
                    foreach (var serial in serials)
                    {
                        HmgLogger.Debug($"{serial.FullMaterialNumber} => {serial.Serial.SafeSubstring(0, 6)}... => {serial.IsAdditional}/{serial.IsRegular}/{relevantSerials.Any(us => us.Serial == serial.Serial)}");
                    }

                    // The guarantee checks use the next JEV (toJev), for example "2024" becomes
                    // "2025".
                    CheckLastMaterial(productRegName, materialNumber, toJev, relevantSerials);
                    CheckAllComponents(productRegName, components, toJev, relevantSerials);
                    CheckAdditionalLicenses(productRegName, toJev, serials);
                    // Old extension serials are stored under the original JEV, not under toJev.
                    CheckOldAdditionalLicenses(productRegName, jev);

                    SerializeAll();
                }
            }
            catch (Exception ex)
            {
                var message = "Update20: General fail to check for update2.0 news, " + ex.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace;
                // Unlike AddInnerExceptions, this message also holds the stack trace of the outer
                // exception.
                for (var loopex = ex.InnerException; loopex != null; loopex = loopex.InnerException)
                {
                    message += "\r\n" + loopex.GetType().Name + ": " + loopex.Message;
                }

                HmgLogger.Error(message);
            }
        }

        /// <summary>
        /// Returns the JEV that follows in the same format. Any other format throws
        /// ArgumentException.
        /// </summary>
        internal string UpdateJev(string jev)
        {
            var match = _jevYearRegex.Match(jev);
            if (match.Success)
            {
                // For example, "2024" captures "24", and 24 + 1 gives "2025".
                return "20" + (int.Parse(match.Groups[1].Value) + 1);
            }

            match = _jevVersionRegex.Match(jev);
            if (match.Success)
            {
                // For example, "25.10" captures "25", and 25 + 1 gives "26.00". The minor part is
                // reset to zero.
                return (int.Parse(match.Groups[1].Value) + 1) + ".00";
            }

            throw new ArgumentException("Unexpected JEV format: '" + jev + "'");
        }

        internal static List<SerialNumber> FilterForRelevantSerial(List<SerialNumber> serials)
        {
            // A serial is kept when its full material number ends in one of six three-digit
            // suffixes or equals one of four exact numbers. The order of the input is kept.
            var relevantSerial = serials.Where(s => IsMaterialLfArhosOrHandel(s) ||
                                                    IsMaterialFimaErstversion(s)).ToList();

            HmgLogger.Debug($"Check {relevantSerial.Count} of {serials.Count} serials");
            return relevantSerial;
        }

        /// <summary>
        /// Only regular serials whose MaterialNumber matches exactly are used. Of these, the last
        /// one in the list is chosen, and it is skipped if its guarantee fails.
        /// </summary>
        internal void CheckLastMaterial(string productRegName, string materialNumber, string jev, List<SerialNumber> serials)
        {
            // Take last from paycheck list, exception if there is a second 02024 serial with minor garantee
            var serial = serials.LastOrDefault(s => s.IsRegular && s.MaterialNumber.Equals(materialNumber));
            if (serial != null && IsUpdateGaranteeOk(serial))
            {
                AddSerialInMemory(productRegName, serial.Serial, serial.FullMaterialNumber, jev, false);
            }
            else
            {
                HmgLogger.Warn("Update20: Skip LastMaterial {0}", materialNumber);
            }
        }

        /// <summary>
        /// Serials whose full material number does not end in "0200" or "0250" always pass. Those
        /// that do pass only with a live 366-day window or a GaranteeEndDate kept from an earlier
        /// serial.
        /// </summary>
        private bool IsUpdateGaranteeOk(SerialNumber serial)
        {
            if (serial.FullMaterialNumber.EndsWith("0200") || serial.FullMaterialNumber.EndsWith("0250"))
            {
                // The window starts at the activation date and must have begun by tomorrow. For
                // example, an activation 100 days ago ends in 266 days, which is more than seven
                // days away, so the serial passes.
                if ((serial.GuaranteeActivationDate.AddDays(366) > DateTime.Now.AddDays(MinimumFutureUpdateGarantee))
                    && (serial.GuaranteeActivationDate < DateTime.Now.AddDays(1)))
                {
                    // The end date is kept, so a later serial past its own window still passes
                    // while this guarantee reaches over seven days ahead.
                    if (serial.GuaranteeActivationDate.AddDays(366) > GaranteeEndDate)
                    {
                        // since one and zero year products mix
                        GaranteeEndDate = serial.GuaranteeActivationDate.AddDays(366);
                    }

                    HmgLogger.Debug("Update20: 'Einmalkauf' Garantee valid for '" + serial.Serial.SafeSubstring(0, 6) + "...'");
                    return true;
                }

                // For example, an activation 362 days ago ends in 4 days and fails the check
                // above. It still passes here if an earlier serial in the same run pushed
                // GaranteeEndDate more than seven days ahead.
                if (GaranteeEndDate > DateTime.Now.AddDays(MinimumFutureUpdateGarantee))
                {
                    HmgLogger.Debug("Update20: 'Einmalkauf' Garantee valid for '" + serial.Serial.SafeSubstring(0, 6) + "...'");
                    return true;
                }

                HmgLogger.Warn("Update20: 'Einmalkauf' Garantee running out for '" + serial.Serial.SafeSubstring(0, 6) + "...' - serial is ignored");
                HmgLogger.Warn($"Update20: 'Einmalkauf' Garantee is '{serial.GuaranteeActivationDate:yyyyMMdd}' - '{serial.GuaranteeActivationDate.AddDays(366):yyyyMMdd}' - '{GaranteeEndDate:yyyyMMdd}'");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The component string is split into material codes by dropping the count after each
        /// colon. Matching regular serials are then passed through the guarantee check one by one.
        /// </summary>
        internal void CheckAllComponents(string productRegName, string components, string jev, List<SerialNumber> serials)
        {
            // Split "01707:5;18011:3;00815:5;09025:5;07446:1"
            var componentList = components.Split(';').Select(x => x.Split(':')[0]);

            // Take last serial of material as component with max garantee
            var serialListComponents = serials.Where(s => s.IsRegular && ContainsComponent(componentList, s.MaterialNumber)).Reverse().Distinct(new SerialNumberByMatComparer()).ToList();

            // After Reverse, Distinct keeps the first item of each group the comparer treats as
            // equal, which is the last one in the original order.
            if (serialListComponents.Any())
            {
                foreach (var serial in serialListComponents)
                {
                    if (IsUpdateGaranteeOk(serial))
                    {
                        AddSerialInMemory(productRegName, serial.Serial, serial.FullMaterialNumber, jev, false);
                    }
                }
            }
            else if (serials.Count > 1)
            {
                HmgLogger.Warn("Update20: No Serials for components: '{0}'", components);
            }
        }

        /// <summary>
        /// An exact code match comes first. After that, three combination rules let a single
        /// material stand for several components. Empty codes from a trailing separator are
        /// ignored.
        /// </summary>
        internal bool ContainsComponent(IEnumerable<string> componentList, string argMaterialNumber)
        {
            // componentList is a lazy query, so every pass here and every Contains call splits the
            // component string again.
            foreach (var x in componentList)
            {
                if (!string.IsNullOrEmpty(x) && x.Equals(argMaterialNumber))
                {
                    return true;
                }
            }

            if (CheckLohnPremiumDoppelbezieher(componentList, argMaterialNumber))
            {
                return true;
            }

            if (CheckBuchhalterPremiumDoppelbezieher(componentList, argMaterialNumber))
            {
                return true;
            }

            if (CheckFzRkPlusDoppelbezieher(componentList, argMaterialNumber))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// "02024" counts only when the list holds "09172", plus "09173" or "08851", plus "09174"
        /// or "08836".
        /// </summary>
        private static bool CheckLohnPremiumDoppelbezieher(IEnumerable<string> componentList, string argMaterialNumber)
        {
            // Lohn ohne IVB
            if (argMaterialNumber == "02024")
            {
                // It is needed only Fima-easy muss sein - others are contained by IVB already
                if (componentList.Contains("09172"))
                {
                    // Prüfdoppelbezieher
                    if (componentList.Contains("09173") || componentList.Contains("08851"))
                    {
                        if (componentList.Contains("09174") || componentList.Contains("08836"))
                        {
                            // If the doubled logic is true 02024 information contains everything what needed.
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// "02034" counts only when both "09170" and "09094" are in the list.
        /// </summary>
        private static bool CheckBuchhalterPremiumDoppelbezieher(IEnumerable<string> componentList, string argMaterialNumber)
        {
            return argMaterialNumber == "02034" && componentList.Contains("09170") && componentList.Contains("09094");
        }

        /// <summary>
        /// "08851" or "08836" counts when both "09173" and "09174" are in the list.
        /// </summary>
        private static bool CheckFzRkPlusDoppelbezieher(IEnumerable<string> componentList, string argMaterialNumber)
        {
            if (argMaterialNumber == "08851" || argMaterialNumber == "08836")
            {
                if (componentList.Contains("09173") && componentList.Contains("09174"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches by suffix of the full material number against six three-digit endings.
        /// </summary>
        private static bool IsMaterialLfArhosOrHandel(SerialNumber s)
        {
            var subMaterials = new List<string>();
            subMaterials.AddRange(new[] { "100", "150" });
            subMaterials.AddRange(new[] { "550", "555" });
            subMaterials.AddRange(new[] { "200", "250" });
            return subMaterials.Any(subMaterial => s.FullMaterialNumber.EndsWith(subMaterial));
        }

        /// <summary>
        /// Matches four full material numbers exactly, with no suffix matching.
        /// </summary>
        private static bool IsMaterialFimaErstversion(SerialNumber s)
        {
            return s.FullMaterialNumber.Equals("068300500")
                   || s.FullMaterialNumber.Equals("068350500")
                   || s.FullMaterialNumber.Equals("068300550")
                   || s.FullMaterialNumber.Equals("068350550");
        }

        /// <summary>
        /// Additional serials skip the guarantee check. They are stored with MaterialNumber rather
        /// than FullMaterialNumber and are flagged as extension serials.
        /// </summary>
        internal void CheckAdditionalLicenses(string productRegName, string jev, List<SerialNumber> serials)
        {
            foreach (var serial in serials.Where(s => s.IsAdditional))
            {
                AddSerialInMemory(productRegName, serial.Serial, serial.MaterialNumber, jev, true);
            }
        }

        /// <summary>
        /// These serials are read separately from the current serial list and are likewise stored
        /// as extension serials without a guarantee check.
        /// </summary>
        internal void CheckOldAdditionalLicenses(string productRegName, string jev)
        {
            var oldSerials = SerialNumber.GetOldExtensionSerialNumbers(productRegName);
            HmgLogger.Debug("Update20: Found '" + oldSerials.Count + "' Benutzer-Zusatzlizenzen of last version.");
            foreach (var serial in oldSerials)
            {
                AddSerialInMemory(productRegName, serial.Serial, serial.MaterialNumber, jev, true);
            }
        }

        /// <summary>
        /// Reads the Daten value under the product's Verzeichnisse key. The native registry view is
        /// tried first, then WOW6432Node, then a forced fallback path. If all are missing, it
        /// throws.
        /// </summary>
        public string TallatixProProductsDataPath
        {
            get
            {
                if (String.IsNullOrEmpty(ProductRegName))
                {
                    throw new ArgumentException("Der Produkt Name zum auslesen der Pfade wurde nicht gesetzt.");
                }

                string productsDataPath = null;

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Tallatix\" + ProductRegName + @"\Verzeichnisse"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("Daten") as string;
                        if (value != null)
                        {
                            productsDataPath = value;
                        }
                    }
                }

                if (productsDataPath != null)
                {
                    return productsDataPath;
                }

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Tallatix\" + ProductRegName + @"\Verzeichnisse"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("Daten") as string;
                        if (value != null)
                        {
                            productsDataPath = value;
                        }
                    }
                }

                if (productsDataPath != null)
                {
                    return productsDataPath;
                }

                // Used only when neither registry view has the Daten value.
                if (!String.IsNullOrEmpty(SerialNumber.ForcedFairUsepath))
                {
                    HmgLogger.Debug("Update20: Use FairUsePath for Data Path");
                    return SerialNumber.ForcedFairUsepath;
                }

                throw new Exception("Der Verzeichniss Pfad konnte nicht in der Registry gefunden werden für 'SOFTWARE\\Tallatix\\" + ProductRegName + @"\Verzeichnisse'");
            }
        }
    }
}
