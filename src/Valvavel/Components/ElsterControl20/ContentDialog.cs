/*
 * Shows the previews of a filing in a modal window. ElsterBSView turns the preview objects into
 * items, whose names fill a list on the left. Choosing an item shows either its PDF path with an
 * Open button, or its text with the XML tags stripped. The view and the form are built for this
 * one call and disposed when the dialog closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.ElsterBsObjectLibrary;

namespace Valvavel.Components.ElsterControl20
{
    /// <summary>
    /// The preview dialog: the items the print view makes of the previews (one per document, the
    /// plausibility errors first) in a list; the selected one is opened (PDF) or its text shown.
    /// </summary>
    public class ContentDialog
    {
        public string AppId { get; set; }

        public string DataPath { get; set; }

        public void ShowModalPreview(IntPtr parentWnd, Collection<PreviewObject> previewObjects)
        {
            using (var view = new ElsterBSView())
            using (var form = new Form())
            {
                // No data server is passed, so the items come only from the preview objects given
                // to Init3.
                view.Init(AppId, DataPath, null);
                view.Init3(previewObjects, string.Empty, Guid.Empty);

                form.Text = string.IsNullOrEmpty(view.Caption) ? "ELSTER Vorschau" : view.Caption;
                form.ClientSize = new Size(640, 400);
                form.StartPosition = FormStartPosition.CenterParent;
                form.MinimizeBox = form.ShowInTaskbar = false;

                var list = new ListBox { Dock = DockStyle.Left, Width = 240, IntegralHeight = false };
                var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 38 };
                var close = new Button { Text = "Schließen", DialogResult = DialogResult.Cancel, AutoSize = true };
                var open = new Button { Text = "Öffnen", AutoSize = true, Enabled = false };
                buttons.Controls.Add(close);
                buttons.Controls.Add(open);
                form.CancelButton = close;

                // Rows are added in ListTaxViews order, one per item, so a row's index is the
                // item's index in the handler below.
                foreach (var item in view.ListTaxViews)
                    list.Items.Add(item.DisplayName);
                if (list.Items.Count == 0)
                    text.Text = "Es liegt keine Vorschau vor.";

                list.SelectedIndexChanged += delegate
                {
                    var item = view.ListTaxViews[list.SelectedIndex];
                    // Only a PDF item whose content is a string path gets a path; any other
                    // content is shown as text.
                    var pdf = item.ViewType == TaxViewType.Pdf ? item.Content as string : null;
                    open.Enabled = pdf != null && File.Exists(pdf);
                    open.Tag = pdf;
                    // Error XML takes precedence over the content, and the regex strips the tags,
                    // so <LI>Fehler</LI> shows as Fehler.
                    text.Text = pdf != null
                        ? pdf
                        : Regex.Replace(item.FehlerXml ?? Convert.ToString(item.Content) ?? string.Empty, "<[^>]+>", string.Empty).Trim();
                };
                open.Click += delegate
                {
                    try
                    {
                        // Any exception from Process.Start is shown in a message box instead of
                        // escaping the click handler.
                        Process.Start((string)open.Tag);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(form, "Die Vorschau kann nicht geöffnet werden: " + e.Message, form.Text);
                    }
                };
                // Set after the handler is attached, so the first item's content is already shown
                // when the dialog opens.
                if (list.Items.Count > 0)
                    list.SelectedIndex = 0;

                // Added fill first, then left, then bottom. Docking places later controls first,
                // so the buttons span the full width, the list sits above them on the left and the
                // text takes the rest.
                form.Controls.Add(text);
                form.Controls.Add(list);
                form.Controls.Add(buttons);
                // Control.FromHandle gives null for a window that is not a Windows Forms control,
                // and the dialog then opens without an owner.
                var owner = parentWnd == IntPtr.Zero ? null : Control.FromHandle(parentWnd);
                if (owner != null)
                    form.ShowDialog(owner);
                else
                    form.ShowDialog();
            }
        }
    }
}
