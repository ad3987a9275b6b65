using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Lannetra.Components.Elster.DataServer;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUtilities;
using Lannetra.Components.ElsterUtilities;
using VALVAVEL.Core.Diagnostics.LoggingV4;

namespace Lannetra.Components.Elster.DbUpdate.Assistant
{
    /// <summary>
    /// Brings the ELSTER database of a data path to the version of these components: missing
    /// database files are copied from the templates of the installation, the data server then
    /// opens them and adds what the version needs. A marker file in the database folder keeps the
    /// version the update last ran for.
    /// </summary>
    public class ElsterDbUpdateAssistant
    {
        private const string UpdateMarker = "ElsterDbUpdate.txt";

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>Calling program (e.g. LogePro); names the database folder when there is no data path.</summary>
        public string ProgramId { get; set; }

        public string DataPath { get; set; }

        public string AppId { get; set; }

        /// <summary>
        /// True when the database is up to date or was brought up to date now. No update runs
        /// while the update dialog is locked (Options.IsUpdateDialogLocked); a failed update is
        /// shown to the user.
        /// </summary>
        public bool StartElsterDbUpdate(IntPtr parentWnd)
        {
            var folder = ElsterDatabasePath.ValidElsterDatabasePath(DataPath, string.IsNullOrEmpty(AppId) ? ProgramId : AppId);
            if (ElsterDbUpdateRanSuccessfully(folder, ProgramId))
                return true;

            if (Options.IsUpdateDialogLocked)
                return false;

            try
            {
                if (!FileUtils.AssureExistingAndWritableFileInTargetPath(ElsterDbDeclarations.ElsterDataPath, folder, MagpieDataServer.DbName, "MagpieTemplate.sdb")
                    || !FileUtils.AssureExistingAndWritableFileInTargetPath(ElsterDbDeclarations.ElsterDataPath, folder, "Elster.dd", "ElsTemplate.dd"))
                {
                    throw new FileNotFoundException("Die Vorlagen der ELSTER-Datenbank fehlen in " + ElsterDbDeclarations.ElsterDataPath);
                }

                using (var dataServer = new MagpieDataServer())
                {
                    var errorCode = default(ElsterDbDeclarations.ErrorCode);
                    string errorText = null;
                    dataServer.SetParam(ElsterDbDeclarations.ParamIdentifier.AppId, AppId, ref errorCode, ref errorText);
                    dataServer.SetParam(ElsterDbDeclarations.ParamIdentifier.DataPath, folder, ref errorCode, ref errorText);
                    dataServer.Initialize();
                }

                File.WriteAllText(Path.Combine(folder, UpdateMarker), ElsterVersion.GetElsterVersion());
                Log.Info(CultureInfo.InvariantCulture, "ELSTER database in {0} updated to {1}", folder, ElsterVersion.GetElsterVersion());
                return true;
            }
            catch (Exception e)
            {
                Log.Warn(e, "ElsterDbUpdateAssistant::StartElsterDbUpdate");
                MessageBox.Show(parentWnd == IntPtr.Zero ? null : new Win32Window(parentWnd),
                    "Die ELSTER-Datenbank konnte nicht aktualisiert werden:\n" + e.Message, "ELSTER",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>True when the last update of the database of the data path ran for this version.</summary>
        public static bool ElsterDbUpdateRanSuccessfully(string dataPath, string programId)
        {
            var marker = Path.Combine(ElsterDatabasePath.ValidElsterDatabasePath(dataPath, programId), UpdateMarker);
            return File.Exists(marker) && File.ReadAllText(marker).Trim() == ElsterVersion.GetElsterVersion();
        }
    }
}
