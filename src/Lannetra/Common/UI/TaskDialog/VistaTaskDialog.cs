/*
 * Builds and shows a modal WinForms dialog from the properties set on a VistaTaskDialog. Show
 * assembles an optional icon, a text column (main instruction, content with links, collapsible
 * details), a footer and a right-aligned row of common buttons, then runs the form modally. Every
 * event goes through Notify to the optional Callback, which receives a VistaActiveTaskDialog
 * wrapping the form, along with CallbackData. A button click closes the form unless the callback
 * returns true. The id of the closing button is carried in form.Tag, which starts as IdCancel, so
 * closing by any other means yields Cancel.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Lannetra.Common.UI.TaskDialog
{
    /// <summary>
    /// Flags, so several buttons combine with |; each set bit makes Show add one button, and None
    /// is shown as OK alone.
    /// </summary>
    [Flags]
    public enum VistaTaskDialogCommonButtons
    {
        None = 0,
        Ok = 0x0001,
        Yes = 0x0002,
        No = 0x0004,
        Cancel = 0x0008
    }

    /// <summary>
    /// None, or any value outside the listed ones, shows no icon; the others map to the matching
    /// SystemIcons image.
    /// </summary>
    public enum VistaTaskDialogIcon
    {
        None = 0,
        Warning = 1,
        Error = 2,
        Information = 3
    }

    /// <summary>
    /// Only these four notifications are raised by the dialog; the numbers are not contiguous, so
    /// don't use them as indexes.
    /// </summary>
    public enum VistaTaskDialogNotification
    {
        Created = 0,
        ButtonClicked = 2,
        HyperlinkClicked = 3,
        Destroyed = 5
    }

    /// <summary>
    /// Notify creates a fresh instance for each notification; only the property that belongs to the
    /// notification is set, and the others stay null or 0.
    /// </summary>
    public class VistaTaskDialogNotificationArgs
    {
        public VistaTaskDialogNotification Notification { get; internal set; }

        /// <summary>The href of the clicked link (HyperlinkClicked).</summary>
        public string Hyperlink { get; internal set; }

        /// <summary>The id of the clicked button (ButtonClicked), e.g. 1 for OK.</summary>
        public int ButtonId { get; internal set; }
    }

    /// <summary>The dialog while it is shown, as handed to the callback.</summary>
    public class VistaActiveTaskDialog
    {
        /// <summary>
        /// The form being shown; it is disposed when Show returns, so Handle is only meaningful
        /// while the dialog is open.
        /// </summary>
        private readonly Form _form;

        internal VistaActiveTaskDialog(Form form)
        {
            _form = form;
        }

        public IntPtr Handle
        {
            get { return _form.Handle; }
        }
    }

    /// <summary>
    /// Returns true to keep the dialog open after a button click; the return value of the other
    /// notifications is ignored.
    /// </summary>
    public delegate bool VistaTaskDialogCallback(VistaActiveTaskDialog taskDialog, VistaTaskDialogNotificationArgs args, object callbackData);

    /// <summary>
    /// A task dialog (window title, main instruction, content with links, expandable details,
    /// footer, common buttons) drawn with WinForms, so it shows on every platform.
    /// </summary>
    public class VistaTaskDialog
    {
        /// <summary>
        /// Show returns these values and Notify passes them as ButtonId; IdCancel also comes back
        /// when the dialog closes without a button.
        /// </summary>
        public const int IdOk = 1;
        public const int IdCancel = 2;
        public const int IdYes = 6;
        public const int IdNo = 7;

        /// <summary>
        /// Group 1 captures the quoted href and group 2 the link text; the match ignores case,
        /// Singleline lets the text span line breaks, and the lazy .*? stops at the first closing
        /// tag.
        /// </summary>
        private static readonly Regex Link = new Regex("<a\\s+href\\s*=\\s*\"([^\"]*)\"\\s*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public string WindowTitle { get; set; }

        public string MainInstruction { get; set; }

        public string Content { get; set; }

        public string ExpandedInformation { get; set; }

        public string Footer { get; set; }

        public VistaTaskDialogCommonButtons CommonButtons { get; set; }

        public VistaTaskDialogIcon MainIcon { get; set; }

        /// <summary>Links written as &lt;A HREF="..."&gt;text&lt;/A&gt; in the content are shown as links.</summary>
        public bool EnableHyperlinks { get; set; }

        public VistaTaskDialogCallback Callback { get; set; }

        public object CallbackData { get; set; }

        /// <summary>Width of the content in dialog units; 0 lets the dialog choose.</summary>
        public int Width { get; set; }

        /// <summary>Shows the dialog modally; returns the id of the button that closed it.</summary>
        public int Show(IntPtr owner)
        {
            using (var form = new Form())
            {
                var active = new VistaActiveTaskDialog(form);
                // Dialog units are taken as 1.5 pixels each, so Width 200 gives a 300 pixel wrap
                // width; 0 or a negative Width falls back to 360.
                var width = Width > 0 ? Width * 3 / 2 : 360;
                form.Text = WindowTitle ?? string.Empty;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox = form.MaximizeBox = form.ShowInTaskbar = false;
                // With an owner handle the dialog is centred on the owner; without one it is
                // centred on the screen.
                form.StartPosition = owner == IntPtr.Zero ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.AutoSize = true;
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                // Default result: closing through the title bar leaves this value, so Show then
                // reports Cancel.
                form.Tag = IdCancel;

                // Column 0 holds the optional icon and column 1 the text column; without an icon,
                // column 0 stays empty.
                var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(10), Dock = DockStyle.Fill };
                var icon = GetIcon();
                if (icon != null)
                    layout.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Size = new Size(36, 36) }, 0, 0);

                var text = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
                // Each text part is added only when non-empty; labels wrap at the computed width
                // because NewLabel caps the width of MaximumSize and leaves its height free.
                if (!string.IsNullOrEmpty(MainInstruction))
                    text.Controls.Add(NewLabel(MainInstruction, width, new Font(SystemFonts.DefaultFont.FontFamily, 11f, FontStyle.Bold), Color.Navy));
                if (!string.IsNullOrEmpty(Content))
                    text.Controls.Add(NewContent(active, width));
                if (!string.IsNullOrEmpty(ExpandedInformation))
                {
                    var details = NewLabel(ExpandedInformation, width, null, SystemColors.ControlText);
                    details.Visible = false;
                    // The details label starts hidden and the link toggles it; because the form
                    // grows and shrinks with its contents, the window resizes with the details.
                    var toggle = new LinkLabel { Text = "Details anzeigen", AutoSize = true };
                    toggle.LinkClicked += delegate { details.Visible = !details.Visible; };
                    text.Controls.Add(toggle);
                    text.Controls.Add(details);
                }
                layout.Controls.Add(text, 1, 0);

                var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(10, 5, 10, 10) };
                // With no buttons selected there would be no button to close the dialog, so None
                // becomes OK.
                var common = CommonButtons == VistaTaskDialogCommonButtons.None ? VistaTaskDialogCommonButtons.Ok : CommonButtons;
                // Buttons are added in this order to a right-to-left panel, so the row reads OK,
                // Yes, No, Cancel from left to right; the order also decides AcceptButton in
                // AddButton.
                AddButton(form, buttons, active, common, VistaTaskDialogCommonButtons.Cancel, "Abbrechen", IdCancel);
                AddButton(form, buttons, active, common, VistaTaskDialogCommonButtons.No, "Nein", IdNo);
                AddButton(form, buttons, active, common, VistaTaskDialogCommonButtons.Yes, "Ja", IdYes);
                AddButton(form, buttons, active, common, VistaTaskDialogCommonButtons.Ok, "OK", IdOk);

                if (!string.IsNullOrEmpty(Footer))
                    form.Controls.Add(new Label { Text = Footer, Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10, 0, 10, 5) });
                form.Controls.Add(buttons);
                form.Controls.Add(layout);

                // Created fires when the form is first displayed and Destroyed after it has
                // closed; the callback's return value is ignored for both.
                form.Shown += delegate { Notify(active, VistaTaskDialogNotification.Created, null, 0); };
                form.FormClosed += delegate { Notify(active, VistaTaskDialogNotification.Destroyed, null, 0); };
                // Control.FromHandle only finds windows that belong to WinForms controls in this
                // process; for any other handle, the dialog is shown without an owner.
                var parent = owner == IntPtr.Zero ? null : Control.FromHandle(owner);
                if (parent != null)
                    form.ShowDialog(parent);
                else
                    form.ShowDialog();
                // Tag holds the boxed id set by the clicked button, or the initial IdCancel.
                return (int)form.Tag;
            }
        }

        private Icon GetIcon()
        {
            switch (MainIcon)
            {
                case VistaTaskDialogIcon.Warning: return SystemIcons.Warning;
                case VistaTaskDialogIcon.Error: return SystemIcons.Error;
                case VistaTaskDialogIcon.Information: return SystemIcons.Information;
                default: return null;
            }
        }

        /// <summary>
        /// A height of 0 in MaximumSize means no height limit, so the label wraps to the given
        /// width and grows downward; a null font keeps the inherited one.
        /// </summary>
        private static Label NewLabel(string text, int width, Font font, Color color)
        {
            var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(width, 0), ForeColor = color, Margin = new Padding(3, 3, 3, 8) };
            if (font != null)
                label.Font = font;
            return label;
        }

        private Label NewContent(VistaActiveTaskDialog active, int width)
        {
            // A plain label is used when links are off or the content has no link markup, so when
            // EnableHyperlinks is false the markup stays visible as text.
            if (!EnableHyperlinks || !Link.IsMatch(Content))
                return NewLabel(Content, width, null, SystemColors.ControlText);

            var label = new LinkLabel { AutoSize = true, MaximumSize = new Size(width, 0), Margin = new Padding(3, 3, 3, 8) };
            var shown = string.Empty;
            var last = 0;
            // Rebuilds the visible text without tags while recording each link's position in it.
            // For example, 'See <a href="x">here</a> now' gives the text 'See here now' and a link
            // at start 4, length 4, with data x.
            foreach (Match match in Link.Matches(Content))
            {
                shown += Content.Substring(last, match.Index - last);
                label.Links.Add(shown.Length, match.Groups[2].Value.Length, match.Groups[1].Value);
                shown += match.Groups[2].Value;
                last = match.Index + match.Length;
            }
            label.Text = shown + Content.Substring(last);
            // LinkData is the href and is passed on as Hyperlink; the callback's return value is
            // ignored here.
            label.LinkClicked += (sender, e) => Notify(active, VistaTaskDialogNotification.HyperlinkClicked, (string)e.Link.LinkData, 0);
            return label;
        }

        private void AddButton(Form form, FlowLayoutPanel panel, VistaActiveTaskDialog active, VistaTaskDialogCommonButtons common,
            VistaTaskDialogCommonButtons button, string text, int id)
        {
            // Only buttons whose flag is set in common are added.
            if ((common & button) == 0)
                return;
            var control = new Button { Text = text, AutoSize = true, MinimumSize = new Size(80, 25) };
            control.Click += delegate
            {
                // A callback returning true vetoes the close, and Tag keeps its previous value.
                if (Notify(active, VistaTaskDialogNotification.ButtonClicked, null, id))
                    return;
                form.Tag = id;
                form.Close();
            };
            panel.Controls.Add(control);
            // The first button added becomes the Enter default, but OK or Yes always takes over;
            // when both are present OK wins, because it is added last.
            if (form.AcceptButton == null || id == IdOk || id == IdYes)
                form.AcceptButton = control;
            // Esc maps to Cancel, or to OK when there is no Cancel button; with only Yes and No,
            // no button is bound to Esc.
            if (id == IdCancel || (id == IdOk && (common & VistaTaskDialogCommonButtons.Cancel) == 0))
                form.CancelButton = control;
        }

        private bool Notify(VistaActiveTaskDialog active, VistaTaskDialogNotification notification, string hyperlink, int buttonId)
        {
            // Returns false when no callback is set, so every button then closes the dialog.
            return Callback != null && Callback(active, new VistaTaskDialogNotificationArgs { Notification = notification, Hyperlink = hyperlink, ButtonId = buttonId }, CallbackData);
        }
    }
}
