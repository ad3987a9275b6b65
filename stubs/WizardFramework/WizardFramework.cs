// Stand-in for the vendor's WinForms wizard framework (Tallatix.WizardFramework): a DPI-scaled
// wizard form with a navigation panel of page titles, header pages and the button row Previous /
// Next / Finish / Cancel. Only the members the ELSTER application adaptor's wizard uses.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Tallatix.WizardFramework
{
    /// <summary>How the form shows its pages.</summary>
    public enum Mode
    {
        /// <summary>Pages only, without the navigation panel.</summary>
        Dialog,

        /// <summary>Navigation panel with the page titles on the left.</summary>
        Wizard
    }

    public enum Buttons
    {
        Previous,
        Next,
        Finish,
        Cancel
    }

    public class WizardEventArgs : EventArgs
    {
        public WizardEventArgs(HeaderWizardPage page)
        {
            Page = page;
        }

        public HeaderWizardPage Page { get; private set; }
    }

    /// <summary>A wizard page with a header band that shows its title.</summary>
    public class HeaderWizardPage : UserControl
    {
        private readonly Label _header;

        public HeaderWizardPage()
        {
            _header = new Label
            {
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(10, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = SystemColors.Window,
                Font = new Font(SystemFonts.DefaultFont.FontFamily, 11f, FontStyle.Bold)
            };
            Controls.Add(_header);
        }

        public string Title
        {
            get { return _header.Text; }
            set { _header.Text = value; }
        }

        /// <summary>The wizard the page was added to; null before.</summary>
        public WizardFormDPI ParentWizard { get; internal set; }
    }

    public class WizardFormDPI : Form
    {
        private readonly List<HeaderWizardPage> _pages = new List<HeaderWizardPage>();
        private readonly ListBox _navigation;
        private readonly Panel _content;
        private readonly FlowLayoutPanel _buttonPanel;
        private readonly Dictionary<Buttons, Button> _buttons = new Dictionary<Buttons, Button>();
        private Mode _mode;
        private int _selectedIndex = -1;

        public WizardFormDPI()
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 420);

            _content = new Panel { Dock = DockStyle.Fill };
            _navigation = new ListBox { Dock = DockStyle.Left, Width = 200, IntegralHeight = false, Visible = false };
            _navigation.SelectedIndexChanged += delegate
            {
                if (_navigation.SelectedIndex >= 0 && _navigation.SelectedIndex != _selectedIndex)
                    SelectedItemIndex = _navigation.SelectedIndex;
            };
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            // Right to left: Cancel at the right edge, buttons added later end up on the left.
            _buttonPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Size = new Size(460, 36),
                Location = new Point(bottom.Width - 465, 4),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            bottom.Resize += delegate { _buttonPanel.Left = bottom.Width - _buttonPanel.Width - 5; };
            AddButton(Buttons.Cancel, "Abbrechen", delegate { DialogResult = DialogResult.Cancel; Close(); });
            AddButton(Buttons.Finish, "&Fertig stellen", delegate { DialogResult = DialogResult.OK; Close(); });
            AddButton(Buttons.Next, "&Weiter >", delegate { if (_selectedIndex + 1 < _pages.Count) SelectedItemIndex = _selectedIndex + 1; });
            AddButton(Buttons.Previous, "< &Zurück", delegate { if (_selectedIndex > 0) SelectedItemIndex = _selectedIndex - 1; });
            CancelButton = _buttons[Buttons.Cancel];
            bottom.Controls.Add(_buttonPanel);

            Controls.Add(_content);
            Controls.Add(_navigation);
            Controls.Add(bottom);
        }

        public Mode Mode
        {
            get { return _mode; }
            set
            {
                _mode = value;
                _navigation.Visible = value == Mode.Wizard;
            }
        }

        public int NavigationPanelWidth
        {
            get { return _navigation.Width; }
            set { _navigation.Width = value; }
        }

        public HeaderWizardPage SelectedPage
        {
            get { return _selectedIndex >= 0 ? _pages[_selectedIndex] : null; }
        }

        /// <summary>Shows the page at the index and raises OnSelected; an index out of range throws.</summary>
        public int SelectedItemIndex
        {
            get { return _selectedIndex; }
            set
            {
                if (value < 0 || value >= _pages.Count)
                    throw new ArgumentOutOfRangeException("value");
                for (var i = 0; i < _pages.Count; i++)
                    _pages[i].Visible = i == value;
                _selectedIndex = value;
                _navigation.SelectedIndex = value;
                SetButtonState(Buttons.Previous, value > 0);
                OnSelected(new WizardEventArgs(_pages[value]));
            }
        }

        public void Add(string title, HeaderWizardPage page)
        {
            page.Title = title;
            page.ParentWizard = this;
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            _pages.Add(page);
            _navigation.Items.Add(title);
            _content.Controls.Add(page);
        }

        public Button GetButton(Buttons button)
        {
            return _buttons[button];
        }

        public void SetButtonVisibility(Buttons button, bool visible)
        {
            _buttons[button].Visible = visible;
        }

        public void SetButtonState(Buttons button, bool enabled)
        {
            _buttons[button].Enabled = enabled;
        }

        public void SetButtonText(Buttons button, string text)
        {
            _buttons[button].Text = text;
        }

        /// <summary>Called after a page was selected.</summary>
        protected virtual void OnSelected(WizardEventArgs e)
        {
        }

        private void AddButton(Buttons button, string text, EventHandler click)
        {
            var control = new Button { Text = text, AutoSize = true, MinimumSize = new Size(90, 25), Margin = new Padding(5, 3, 5, 3) };
            control.Click += click;
            _buttons[button] = control;
            _buttonPanel.Controls.Add(control);
        }
    }
}
