/*
 * Shows the ELSTER task dialogs through one private Show helper, which builds a VistaTaskDialog
 * and returns the id of the pressed button. The two note methods check a flag in Options first and
 * set it only after OK, so a note keeps appearing until the user accepts it once. Public methods
 * that take an IntPtr turn it into an owner Control through Owner. The message-box variant maps
 * MessageBoxButtons and MessageBoxIcon to task dialog buttons and icons, and maps the returned id
 * back to a DialogResult.
 */
using System;
using System.Windows.Forms;
using Lannetra.Common.UI.TaskDialog;
using Lannetra.Components.ElsterUtilities;

namespace Lannetra.Components.ElsterUiLibrary
{
    /// <summary>
    /// The task dialogs of the ELSTER components: notes the user must have read before sending,
    /// the results of storing and of the send check.
    /// </summary>
    public static class ElsterTaskDialogs
    {
        /// <summary>
        /// Window title of the two notes and of the missing-configuration dialog; Show also falls
        /// back to it when a caller passes a null or empty title.
        /// </summary>
        private const string Title = "ELSTER";

        private const string DataProtectionNote =
            "Bei der Übermittlung mit ELSTER werden Ihre Steuerdaten mit der ERiC-Bibliothek der Steuerverwaltung " +
            "verschlüsselt und an die Finanzverwaltung übertragen. Verantwortlich für die Verarbeitung der " +
            "übermittelten Daten ist die jeweils zuständige Finanzbehörde; Ihre Rechte nach der " +
            "Datenschutzgrundverordnung (Auskunft, Berichtigung, Löschung, Einschränkung, Widerspruch) können Sie " +
            "dort geltend machen.\n\nMit OK bestätigen Sie, dass Sie diese Informationen zur Kenntnis genommen haben.";

        private const string TemporaryCertificateStoringNote =
            "Für den Abruf des Verarbeitungsprotokolls wird das verwendete Zertifikat zusammen mit dem Vorgang " +
            "gespeichert, bis das Protokoll abgeholt ist. Danach werden die Angaben zum Zertifikat wieder gelöscht.";

        /// <summary>
        /// True when the user has taken note of the data protection information: asked once, the
        /// answer is kept in the user options.
        /// </summary>
        public static bool UserDidReadEricDataProtectionNote(Control owner)
        {
            // Once the flag is set, no dialog is shown again, and nothing in this class clears it.
            if (Options.UserDidReadEricDataProtectionNote)
                return true;

            var result = Show(owner, Title, "Informationen zur Datenschutzgrundverordnung", DataProtectionNote, null, null,
                VistaTaskDialogCommonButtons.Ok | VistaTaskDialogCommonButtons.Cancel, VistaTaskDialogIcon.Information);
            // Cancel, closing the dialog or any other id leaves the flag unset, so the same note
            // is shown on the next call.
            if (result != VistaTaskDialog.IdOk)
                return false;

            Options.UserDidReadEricDataProtectionNote = true;
            return true;
        }

        /// <summary>
        /// Shows the note on the stored certificate until the user accepts it once.
        /// </summary>
        public static bool UserDidReadTemporaryCertificateStoringNote(Control owner)
        {
            if (Options.UserDidAcceptTemporaryCertificateStoringNote)
                return true;

            var result = Show(owner, Title, "Zertifikat wird vorübergehend gespeichert", TemporaryCertificateStoringNote, null, null,
                VistaTaskDialogCommonButtons.Ok | VistaTaskDialogCommonButtons.Cancel, VistaTaskDialogIcon.Information);
            if (result != VistaTaskDialog.IdOk)
                return false;

            Options.UserDidAcceptTemporaryCertificateStoringNote = true;
            return true;
        }

        /// <summary>
        /// Tells the user that no certificate is configured for the data path yet; the filing is
        /// not sent. The configuration is made in the ELSTER Zentrale of the application.
        /// </summary>
        public static void ShowMissingConfigurationTaskDialogAndStartConfig(string appId, string dataPath)
        {
            // The data path goes into the expanded details only when it is given; a null or empty
            // path shows no details section.
            Show(null, Title, "ELSTER ist noch nicht eingerichtet",
                "Für die Übermittlung ist noch kein Zertifikat eingerichtet. Bitte richten Sie in der ELSTER Zentrale " +
                "Ihr Zertifikat ein und senden Sie die Daten danach erneut.",
                string.IsNullOrEmpty(dataPath) ? null : "Datenpfad: " + dataPath, null,
                VistaTaskDialogCommonButtons.Ok, VistaTaskDialogIcon.Warning);
        }

        /// <summary>The send check found errors that prevent storing the filing.</summary>
        public static void ShowTaxCaseSendCheckTaskDialogOk(IntPtr owner, string content, string windowTitle, string mainInstruction, string details)
        {
            Show(Owner(owner), windowTitle, mainInstruction, content, details, null,
                VistaTaskDialogCommonButtons.Ok, VistaTaskDialogIcon.Error);
        }

        /// <summary>The send check found hints; Yes keeps the filing, No drops it.</summary>
        public static DialogResult ShowTaxCaseSendCheckTaskDialogYesNo(IntPtr owner, string content, string windowTitle, string mainInstruction, string details)
        {
            // The question is placed in the footer, below the check result and its details.
            var result = Show(Owner(owner), windowTitle, mainInstruction, content, details,
                "Soll der Vorgang trotzdem gespeichert werden?",
                VistaTaskDialogCommonButtons.Yes | VistaTaskDialogCommonButtons.No, VistaTaskDialogIcon.Warning);
            // Any result other than Yes, including closing the dialog, is reported as No.
            return result == VistaTaskDialog.IdYes ? DialogResult.Yes : DialogResult.No;
        }

        /// <summary>The filing was put into the outbox of the ELSTER Zentrale.</summary>
        public static void ShowTaxCasePutToOutboxTaskDialog(IntPtr owner, string content, string windowTitle, string mainInstruction)
        {
            Show(Owner(owner), windowTitle, mainInstruction, content, null, null,
                VistaTaskDialogCommonButtons.Ok, VistaTaskDialogIcon.Information);
        }

        /// <summary>The filing passed the check and is ready to be sent.</summary>
        public static void ShowTaxCaseOutputSuccessTaskDialog(IntPtr owner, string content, string windowTitle, string mainInstruction)
        {
            Show(Owner(owner), windowTitle, mainInstruction, content, null, null,
                VistaTaskDialogCommonButtons.Ok, VistaTaskDialogIcon.Information);
        }

        /// <summary>A message with the buttons and icon of a message box.</summary>
        public static DialogResult ShowElsterMessageTaskDialog(IWin32Window owner, string windowTitle, string mainInstruction, string content,
            string details, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            VistaTaskDialogCommonButtons common;
            // Every MessageBoxButtons value without its own case here, such as OK,
            // AbortRetryIgnore or RetryCancel, falls back to a single OK button.
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel:
                    common = VistaTaskDialogCommonButtons.Ok | VistaTaskDialogCommonButtons.Cancel;
                    break;
                case MessageBoxButtons.YesNo:
                    common = VistaTaskDialogCommonButtons.Yes | VistaTaskDialogCommonButtons.No;
                    break;
                case MessageBoxButtons.YesNoCancel:
                    common = VistaTaskDialogCommonButtons.Yes | VistaTaskDialogCommonButtons.No | VistaTaskDialogCommonButtons.Cancel;
                    break;
                default:
                    common = VistaTaskDialogCommonButtons.Ok;
                    break;
            }

            // Control.FromHandle gives null for a handle that belongs to no Windows Forms control,
            // and the dialog is then shown without an owner.
            var result = Show(owner == null ? null : Control.FromHandle(owner.Handle), windowTitle, mainInstruction, content, details, null, common, ToIcon(icon));
            // Cancel and every id not listed here become DialogResult.Cancel; for example, Cancel
            // pressed on a YesNoCancel dialog returns Cancel.
            switch (result)
            {
                case VistaTaskDialog.IdOk: return DialogResult.OK;
                case VistaTaskDialog.IdYes: return DialogResult.Yes;
                case VistaTaskDialog.IdNo: return DialogResult.No;
                default: return DialogResult.Cancel;
            }
        }

        private static VistaTaskDialogIcon ToIcon(MessageBoxIcon icon)
        {
            // MessageBoxIcon.Hand and Stop share the value of Error, and Exclamation shares the
            // value of Warning, so they map the same way; Question and None get no icon.
            switch (icon)
            {
                case MessageBoxIcon.Error: return VistaTaskDialogIcon.Error;
                case MessageBoxIcon.Warning: return VistaTaskDialogIcon.Warning;
                case MessageBoxIcon.Information: return VistaTaskDialogIcon.Information;
                default: return VistaTaskDialogIcon.None;
            }
        }

        /// <summary>
        /// IntPtr.Zero means no owner; any other handle is resolved as in
        /// ShowElsterMessageTaskDialog and can also give null.
        /// </summary>
        private static Control Owner(IntPtr handle)
        {
            return handle == IntPtr.Zero ? null : Control.FromHandle(handle);
        }

        /// <summary>
        /// Every dialog of the class goes through here. The raw button id it returns is compared by
        /// the callers against VistaTaskDialog.IdOk, IdYes and IdNo.
        /// </summary>
        private static int Show(Control owner, string windowTitle, string mainInstruction, string content, string details, string footer,
            VistaTaskDialogCommonButtons buttons, VistaTaskDialogIcon icon)
        {
            var dialog = new VistaTaskDialog
            {
                WindowTitle = string.IsNullOrEmpty(windowTitle) ? Title : windowTitle,
                MainInstruction = mainInstruction,
                Content = content,
                ExpandedInformation = details,
                Footer = footer,
                CommonButtons = buttons,
                MainIcon = icon
            };
            // A null owner passes IntPtr.Zero, so the dialog has no parent window.
            return dialog.Show(owner == null ? IntPtr.Zero : owner.Handle);
        }
    }
}
