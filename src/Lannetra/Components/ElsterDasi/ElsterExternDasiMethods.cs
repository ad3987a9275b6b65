namespace Lannetra.Components.ElsterDasi
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    using ExternDasiMethodsLib;

    using Lannetra.Common.ExternDasiModuleIntegration;
    using Lannetra.Components.ElsterUtilities;

    using VALVAVEL.Core.Diagnostics.LoggingV4;

    /// <summary>
    /// This is the ElsterExternDasiModule providing COM interfaces for DASI actions related to Elster.
    /// </summary>
    [ComVisible(true)]
    [Guid("79B46456-B3AF-4E54-88DF-C96DE5B212BD")]
    [ProgId("Lannetra.Components.ElsterDasi")]
    [Catid("A99AAF4B-DB8A-4d06-892E-7CA50A8549FD")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ElsterExternDasiMethods : IExternDasiMethods3
    {
        #region Constants

        /// <summary>
        /// lAppID value for the standard edition; DoAction ignores any value other than this and
        /// AppPro.
        /// </summary>
        private const int AppStandard = 1;

        /// <summary>
        /// lAppID value for the pro edition; it also selects the pro variant in GetApplications,
        /// Setup and CanDoCertificateBackup.
        /// </summary>
        private const int AppPro = 2;

        /// <summary>
        /// Action code for the real backup step. IsRestoreMode and IsCheckStep both map it to
        /// false.
        /// </summary>
        private const int DasiBeforeBackup = 0;

        /// <summary>
        /// Action code for the real restore step, which runs after the files are back in place.
        /// </summary>
        private const int DasiAfterRestore = 1;

        /// <summary>
        /// Action code for the check before a backup. It only probes and may set Elster; nothing is
        /// copied.
        /// </summary>
        private const int DasiCanDoBackup = 6;

        /// <summary>
        /// Action code for the check before a restore. It only probes and may set Elster.
        /// </summary>
        private const int DasiCanDoRestore = 7;

        #endregion

        private readonly ElsterDasiAction _dasiAction;

        /// <summary>
        /// Set once to empty and never reassigned, so GetStatus returns an empty string on every
        /// call.
        /// </summary>
        private readonly string _status;

        /// <summary>
        /// Initializes a new instance of the <see cref="ElsterExternDasiMethods"/> class.
        /// </summary>
        public ElsterExternDasiMethods()
        {
            // One action object serves every DoAction call on this instance, so DataDir from
            // SetParam carries over to later calls.
            _dasiAction = new ElsterDasiAction();
            _status = string.Empty;
        }

        /// <summary>
        /// Registers the com module.
        /// </summary>
        /// <param name="type">The type.</param>
        [ComRegisterFunction]
        private static void RegisterModule(Type type)
        {
            // Called by regasm. Registers the class under the component category from the Catid
            // attribute so the host can find it.
            COMWithCatid.RegisterModule(type);
        }

        /// <summary>
        /// Unregisters the com module.
        /// </summary>
        /// <param name="type">The type.</param>
        [ComUnregisterFunction]
        private static void UnregisterModule(Type type)
        {
            COMWithCatid.UnregisterModule(type);
        }

        /// <summary>
        /// Sets the param.
        /// </summary>
        /// <param name="vtWhat">The vt what.</param>
        /// <param name="vtValue">The vt value.</param>
        public void SetParam(object vtWhat, object vtValue)
        {
            var varWhat = vtWhat as string;
            var val = vtValue as string;
            // Only the "DataDirectory" key with a non-empty string is used. Non-string values turn
            // into null through "as" and are ignored like any other key, without an error.
            if (string.IsNullOrEmpty(varWhat) || string.IsNullOrEmpty(val) || varWhat != "DataDirectory")
            {
                return;
            }

            _dasiAction.DataDir = val;
        }

        /// <summary>
        /// Does the action.
        /// </summary>
        /// <param name="lActionTyp">The l action typ.</param>
        /// <param name="bstrDasiPath">The BSTR dasi path.</param>
        /// <param name="lAppID">The l app ID.</param>
        /// <param name="lFirmaID">The l firma ID.</param>
        /// <param name="vtParam">The vt param.</param>
        public void DoAction(int lActionTyp, string bstrDasiPath, int lAppID, int lFirmaID, object vtParam)
        {
            // vtParam is dropped; the action depends only on the other four arguments and on the
            // properties set before the call.
            DoAction(lActionTyp, bstrDasiPath, lAppID, lFirmaID);
        }

        /// <summary>
        /// Gets the status.
        /// </summary>
        /// <returns>The get status.</returns>
        public string GetStatus()
        {
            return _status;
        }

        /// <summary>
        /// Gets the param.
        /// </summary>
        /// <param name="vtWhat">The vt what.</param>
        /// <returns>The get param.</returns>
        public object GetParam(object vtWhat)
        {
            // No parameter can be read back; this returns null for every key, including
            // "DataDirectory".
            return null;
        }

        #region IExternDasiMethods Members

        /// <summary>
        /// Gets or sets the application.
        /// </summary>
        /// <value>The application.</value>
        public object Application
        {
            // The host object is neither stored nor used, so the setter discards its value and the
            // getter returns null.
            get
            {
                return null;
            }

            set
            {
            }
        }

        /// <summary>
        /// Gets or sets the parent.
        /// </summary>
        /// <value>The parent.</value>
        public object Parent
        {
            // Same as Application: the value is discarded and null is returned.
            get
            {
                return null;
            }

            set
            {
            }
        }

        #endregion

        #region IExternDasiMethods2 Members

        /// <summary>
        /// Gets or sets the mahnvorlagen.
        /// </summary>
        /// <value>The mahnvorlagen.</value>
        public bool Mahnvorlagen { get; set; }

        /// <summary>
        /// Gets or sets the data norm.
        /// </summary>
        /// <value>The data norm.</value>
        public bool DataNorm { get; set; }

        /// <summary>
        /// Gets or sets the elster.
        /// </summary>
        /// <value>The elster.</value>
        public bool Elster { get; set; }

        /// <summary>
        /// Gets or sets the dakota.
        /// </summary>
        /// <value>The dakota.</value>
        public bool Dakota { get; set; }

        /// <summary>
        /// Gets or sets the PC migration.
        /// </summary>
        /// <value>The PC migration.</value>
        public bool PCMigration { get; set; }

        /// <summary>
        /// Gets or sets the material nummer.
        /// </summary>
        /// <value>The material nummer.</value>
        public string MaterialNummer { get; set; }

        #endregion

        #region IExternDasiMethods3 Members

        /// <summary>
        /// Gets or sets the documents.
        /// </summary>
        /// <value>The documents.</value>
        public bool Documents { get; set; }

        /// <summary>
        /// Gets or sets the forms.
        /// </summary>
        /// <value>The forms.</value>
        public bool Forms { get; set; }

        #endregion

        /// <summary>
        /// Ises the restore mode.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <returns>The is restore mode.</returns>
        private static bool? IsRestoreMode(int mode)
        {
            // Any code other than the four constants maps to null. The switch in DoAction does
            // nothing for such codes, but Setup is still called with the nulls.
            if (mode == DasiBeforeBackup || mode == DasiCanDoBackup)
            {
                return false;
            }

            if (mode == DasiAfterRestore || mode == DasiCanDoRestore)
            {
                return true;
            }

            return null;
        }

        /// <summary>
        /// Ises the check step.
        /// </summary>
        /// <param name="mode">The mode.</param>
        /// <returns>The is check step.</returns>
        private static bool? IsCheckStep(int mode)
        {
            // Check steps are 6 and 7; real steps are 0 and 1.
            if (mode == DasiCanDoBackup || mode == DasiCanDoRestore)
            {
                return true;
            }

            if (mode == DasiBeforeBackup || mode == DasiAfterRestore)
            {
                return false;
            }

            return null;
        }

        /// <summary>
        /// Does the action.
        /// </summary>
        /// <param name="lActionTyp">The l action typ.</param>
        /// <param name="bstrDasiPath">The BSTR dasi path.</param>
        /// <param name="lAppId">The l app id.</param>
        /// <param name="lFirmaId">The l firma id.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        private void DoAction(int lActionTyp, string bstrDasiPath, int lAppId, int lFirmaId)
        {
            // The call returns without any work or status for an unknown application id.
            if (lAppId != AppStandard && lAppId != AppPro)
            {
                return;
            }

            // Only the call with firm id -1 does the work. Calls for a specific firm return at
            // once, so the work runs once per action and not once per firm.
            if (lFirmaId != -1)
            {
                return;
            }

            // Must run before GetApplications, because a registry test number replaces
            // MaterialNummer and so changes which applications are found.
            ElsterTestFunctionality();

            foreach (var application in _dasiAction.GetApplications(MaterialNummer, lAppId == AppPro))
            {
                // Setup returning false skips this application; the other applications still run.
                if (_dasiAction.Setup(application, bstrDasiPath, IsCheckStep(lActionTyp), IsRestoreMode(lActionTyp), lAppId == AppPro, PCMigration))
                {
                    try
                    {
                        switch (lActionTyp)
                        {
                            case DasiBeforeBackup:
                                _dasiAction.DoBackup();
                                // Certificates are backed up only during a PC migration and only
                                // when Elster is set. The host can set Elster, or the preceding
                                // check step sets it.
                                if (PCMigration && Elster)
                                {
                                    _dasiAction.DoCertificateBackup();
                                }

                                break;

                            case DasiAfterRestore:
                                _dasiAction.DoRestore();
                                // Certificate handling on restore happens only in a PC migration.
                                // Without Elster, certificates are cleared from the Sdb instead of
                                // restored, so none remain from the source.
                                if (PCMigration)
                                {
                                    if (Elster)
                                    {
                                        _dasiAction.DoCertificateRestore();
                                    }
                                    else
                                    {
                                        _dasiAction.ClearCertificatesFromSdb();
                                    }
                                }

                                break;

                            case DasiCanDoBackup:
                                if (PCMigration && _dasiAction.CanDoCertificateBackup(MaterialNummer))
                                {
                                    // Elster is only ever set to true, never reset. It tells the
                                    // host that certificates can move. One application that
                                    // qualifies is enough, and a true from before the call stays
                                    // true.
                                    Elster = true;
                                }

                                break;

                            case DasiCanDoRestore:
                                if (PCMigration && _dasiAction.CanDoCertificateRestore())
                                {
                                    Elster = true;
                                }

                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception ends work on this application only; the loop goes on with
                        // the next one. The host sees no error, because GetStatus stays empty.
                        Log.Error(ex, "An exception occured while performing an Elster dasi/rüsi action");
                    }
                }
            }
        }

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private void ElsterTestFunctionality()
        {
            // If a test material number is set in the registry, it replaces the material number.
            string text = Helper.GetElsterRegistryValue<string>("\\DasiTestMaterialnummer", string.Empty);
            if (!string.IsNullOrEmpty(text))
            {
                // Modal box: the backup or restore waits until the user closes it. It appears on
                // every DoAction call while the registry value is set.
                MessageBox.Show(string.Format(CultureInfo.CurrentCulture, "Test mode activated\nMaterialnummer set to {0}", text), "Elster Dasi/RW Test");
                MaterialNummer = text;
            }
        }
    }
}
