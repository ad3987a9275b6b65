/*
 * Shows a fixed-size message window with an optional icon beside wrapped text and a single OK
 * button that closes it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lannetra.Components.ElsterUiLibrary
{
    /// <summary>
    /// The message that a filing's period cannot be sent with this version (year lock, period too
    /// early or too late), with the icon the caller chooses.
    /// </summary>
    public class ElsterJahressperrenDialog : Form
    {
        public ElsterJahressperrenDialog(Icon icon, string message, string programName)
        {
            Text = string.IsNullOrEmpty(programName) ? "ELSTER" : "ELSTER - " + programName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            // Grow-and-shrink autosizing makes the window fit its laid-out content instead of a
            // set size.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(12), Dock = DockStyle.Fill };
            if (icon != null)
                layout.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Size = new Size(36, 36) }, 0, 0);
            // A height of 0 means no height limit, so the text wraps at 420 pixels and the label
            // grows downward.
            layout.Controls.Add(new Label { Text = message, AutoSize = true, MaximumSize = new Size(420, 0) }, 1, 0);

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, MinimumSize = new Size(80, 25), Anchor = AnchorStyles.Right };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(12, 0, 12, 12) };
            buttons.Controls.Add(ok);
            // The same button answers Enter and Escape, so either key closes the dialog with OK.
            AcceptButton = CancelButton = ok;

            // The fill panel is added before the bottom-docked buttons. Docking lays out
            // later-added controls first, so the button strip is reserved before the panel takes
            // the rest.
            Controls.Add(layout);
            Controls.Add(buttons);
        }
    }
}
