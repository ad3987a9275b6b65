/*
 * Builds a two-column wizard page that shows the filing and lets the user choose the company or
 * another data provider, reading and writing the company and provider data held by AdaptorTools.
 * InitializePage loads the page from the adaptor, and the radio buttons switch the six address
 * boxes between the company's read-only data and the editable provider data. CheckTextFields
 * validates the provider entries and writes them back. The test-case notice follows the adaptor's
 * ShowTestmerkerFlag event, subscribed in the constructor and removed in Dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Lannetra.Components.ElsterAppAdaptor
{
    /// <summary>
    /// The wizard's page: the filing and the data provider (Datenbereitsteller) named in it, which
    /// is the company itself or another provider whose address the user enters.
    /// </summary>
    public class ElsterAppAdaptorWizardProvider : ElsterAppAdaptorWizardPageBase
    {
        /// <summary>Raised by the adaptor when the test marker is switched on.</summary>
        public delegate void MakeTestmerkerVisible(object sender, EventArgs e);

        private readonly AdaptorTools _tools;
        private readonly Label _filing = new Label { AutoSize = true, Margin = new Padding(3, 3, 3, 10) };
        /// <summary>
        /// Hidden until InitializePage finds the test marker set or the adaptor raises
        /// ShowTestmerkerFlag.
        /// </summary>
        private readonly Label _testmerker = new Label { AutoSize = true, ForeColor = Color.Red, Text = "Testfall: Die Daten werden als Testfall übermittelt.", Visible = false };
        private readonly RadioButton _providerIsCompany = new RadioButton { AutoSize = true, Text = "Das Unternehmen ist der Datenbereitsteller" };
        private readonly RadioButton _otherProvider = new RadioButton { AutoSize = true, Text = "Anderer Datenbereitsteller:" };
        private readonly TextBox _name = NewTextBox(AdaptorTools.ProviderNameMaxLength);
        private readonly TextBox _street = NewTextBox(AdaptorTools.ProviderStreetMaxLength);
        /// <summary>
        /// The postcode box uses the ProviderPid length limit and is written to ProviderPid.
        /// </summary>
        private readonly TextBox _zipCode = NewTextBox(AdaptorTools.ProviderPidMaxLength);
        private readonly TextBox _town = NewTextBox(AdaptorTools.ProviderTownMaxLength);
        private readonly TextBox _phone = NewTextBox(AdaptorTools.ProviderTelefonMaxLength);
        private readonly TextBox _email = NewTextBox(AdaptorTools.ProviderEmailMaxLength);

        public ElsterAppAdaptorWizardProvider(AdaptorTools tools)
        {
            _tools = tools;
            Title = "Datenbereitsteller";

            // The first column has a fixed 120 pixels for labels and the second takes the rest;
            // rows fill in the order of the AddRow calls below.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12), AutoScroll = true };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddRow(layout, _filing);
            AddRow(layout, _providerIsCompany);
            AddRow(layout, _otherProvider);
            AddRow(layout, "Name:", _name);
            AddRow(layout, "Straße:", _street);
            AddRow(layout, "PLZ:", _zipCode);
            AddRow(layout, "Ort:", _town);
            AddRow(layout, "Telefon:", _phone);
            AddRow(layout, "E-Mail:", _email);
            AddRow(layout, _testmerker);
            Controls.Add(layout);
            // Puts the layout in front of any control the base page added.
            layout.BringToFront();

            // One handler is enough: both radio buttons sit in the same panel, so checking either
            // one also changes _otherProvider.
            _otherProvider.CheckedChanged += delegate { ShowProvider(); };
            // The handler is removed in Dispose so that the adaptor keeps no reference to a
            // disposed page.
            _tools.ShowTestmerkerFlag += ShowTestmerker;
        }

        /// <summary>Fills the page from the adaptor each time it is selected.</summary>
        public override void InitializePage()
        {
            // Example: tax type text T and MandantName M give "T - M"; with no company name, only
            // T is shown.
            _filing.Text = _tools.GetTaxTypeText() + (string.IsNullOrEmpty(_tools.MandantName) ? string.Empty : " - " + _tools.MandantName);
            _providerIsCompany.Checked = _tools.ProviderIsCompany;
            _otherProvider.Checked = !_tools.ProviderIsCompany;
            // Called directly because setting Checked to the value it already has raises no
            // CheckedChanged, and the boxes must still be refilled.
            ShowProvider();
            // Reset on every entry, so a notice shown earlier through the event disappears when
            // the marker is no longer set.
            _testmerker.Visible = _tools.IsTestmerkerSet();
        }

        /// <summary>
        /// Takes the entries into the adaptor. Another provider needs name, street, postcode and
        /// town; when one is missing the user is told and false is returned.
        /// </summary>
        public bool CheckTextFields()
        {
            // Boxes are checked in the order name, street, postcode, town, and the first one that
            // is empty or holds only spaces gets the focus. Phone and e-mail may stay empty.
            if (_otherProvider.Checked)
            {
                foreach (var field in new[] { _name, _street, _zipCode, _town })
                {
                    if (field.Text.Trim().Length == 0)
                    {
                        MessageBox.Show(this, "Bitte geben Sie Name, Straße, PLZ und Ort des Datenbereitstellers an.", "Tallatix ELSTER",
                            MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        field.Focus();
                        return false;
                    }
                }

                // Values are stored untrimmed. In company mode nothing is copied, because the
                // boxes then show the company's data and would overwrite the stored provider
                // values.
                _tools.ProviderName = _name.Text;
                _tools.ProviderStreet = _street.Text;
                _tools.ProviderPid = _zipCode.Text;
                _tools.ProviderTown = _town.Text;
                _tools.ProviderTel = _phone.Text;
                _tools.ProviderEmail = _email.Text;
            }

            _tools.ProviderIsCompany = !_otherProvider.Checked;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _tools.ShowTestmerkerFlag -= ShowTestmerker;
            base.Dispose(disposing);
        }

        /// <summary>The company's address is shown read-only, another provider's can be edited.</summary>
        private void ShowProvider()
        {
            // Each switch reloads the boxes from the adaptor, so entries typed for another
            // provider but not yet taken over by CheckTextFields are replaced by the adaptor's
            // stored values.
            var company = !_otherProvider.Checked;
            SetFields(company
                ? new[] { _tools.MandantName, _tools.MandantStreet, _tools.MandantPid, _tools.MandantTown, _tools.MandantTel, _tools.MandantEmail }
                : new[] { _tools.ProviderName, _tools.ProviderStreet, _tools.ProviderPid, _tools.ProviderTown, _tools.ProviderTel, _tools.ProviderEmail });
            foreach (var field in new[] { _name, _street, _zipCode, _town, _phone, _email })
                field.ReadOnly = company;
        }

        private void SetFields(string[] values)
        {
            // The values must list name, street, postcode, town, phone and e-mail in this order,
            // with at least six entries.
            var fields = new[] { _name, _street, _zipCode, _town, _phone, _email };
            for (var i = 0; i < fields.Length; i++)
                fields[i].Text = values[i];
        }

        private void ShowTestmerker(object sender, EventArgs e)
        {
            // Only shows the notice; InitializePage is where it gets hidden again.
            _testmerker.Visible = true;
        }

        private static TextBox NewTextBox(int maxLength)
        {
            // MaxLength limits typing only; text set in code, such as the company data, is not cut
            // to it.
            return new TextBox { MaxLength = maxLength, Width = 300 };
        }

        private static void AddRow(TableLayoutPanel layout, Control control)
        {
            layout.Controls.Add(control);
            // The control spans both columns and so takes a row of its own.
            layout.SetColumnSpan(control, 2);
        }

        private static void AddRow(TableLayoutPanel layout, string label, Control control)
        {
            // The label goes into the first column and the control into the second column of the
            // same row.
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            layout.Controls.Add(control);
        }
    }
}
