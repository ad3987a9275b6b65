/*
 * Shows a one-page wizard dialog that lets the user send or collect a tax submission described by
 * an AdaptorTools instance, put it in the outbox, or preview it. The constructor stores the tools,
 * builds the single provider page and applies the test-marker state before the form is shown. The
 * Next and outbox buttons first validate the page's text fields and check HasRight. They then
 * close the dialog with OK or Yes, which tells the caller what to do; preview instead raises
 * ShowPrintPreview and leaves the dialog open. While the native window is being created, a worker
 * thread runs IsOnline.DoWork in the background.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using System.IO;
using Tallatix.WizardFramework;
using Lannetra.Components.Elster.DbDeclarations;
using Lannetra.Components.Elster.DbUtilities;
using Lannetra.Components.ElsterUtilities;
using System.Threading;

namespace Lannetra.Components.ElsterAppAdaptor
{
    
    public class ElsterAppAdaptorWizardForm : WizardFormDPI
    {
        /// <summary>
        /// Set once in Initialize; every handler, the button setup and the help-independent checks
        /// read their flags and texts from it.
        /// </summary>
        private AdaptorTools _tools;
        /// <summary>
        /// Created together with _workerThread in WndProc, which runs the online check of this
        /// object on that thread.
        /// </summary>
        private IsOnline _onlineThread;
        private Thread _workerThread;
        /// <summary>
        /// Stays null unless ShowAusgangskorbButton is set; HandleButtons touches it only under
        /// that same flag.
        /// </summary>
        private Button _buttonOutbox;
        /// <summary>
        /// Stays null unless ShowVorschauButton is set; HandleButtons touches it only under that
        /// same flag.
        /// </summary>
        private Button _buttonVorschau;
        
        private const string WindowTitle = "Tallatix ELSTER";
        private const string TextButtonOutbox = "&In den Ausgangskorb legen";
        private const string TextButtonVorschau = "&Vorschau";
        private const string TextButtonSend = "&Senden";
        private const string TextButtonCollect = "&Abholen";
        private const string TextButtonNext = "&Weiter >";

        private IContainer components;
        
        public ElsterAppAdaptorWizardForm(AdaptorTools tools)
        {
            // The designer part runs first, so its defaults do not undo what Initialize sets
            // (Mode). Initialize sets _tools, which every later step and all button handlers use.
            InitializeComponent();
            Initialize(tools);
            InitializePages();

            // The registry check runs before the two queries below, which read the marker state.
            _tools.CheckTestmerkerRegKeySet();
            // When the application has set the marker, the form closes as soon as it loads, before
            // the user can choose anything.
            if (_tools.CheckTestmerkerSetByApplication())
                this.Load += delegate { Close(); };
            
            // Writes the marker state to the data XML if either the user or the application set
            // it.
            if(_tools.IsTestmerkerSet() || _tools.IsTestmerkerSetByApplication())
                _tools.SetTestmerkerStateToDataXml();
            
            // KeyPreview lets the form see Ctrl+Alt+F12 even while a child control has focus.
            this.KeyPreview = true;
            this.KeyDown += new KeyEventHandler(OnKeypress);

            // The tax-case check waits until the form is first displayed; the captured parameter
            // is the same instance stored in _tools.
            this.Shown += delegate
            {
                tools.CheckTaxCases();
            };
        }

        
        /// <summary>
        /// Subscribers receive this form's window handle.
        /// </summary>
        public event Action<IntPtr> ShowPrintPreview;

        protected void OnShowPreview()
        {
            // Without a subscriber, the preview button does nothing.
            if (this.ShowPrintPreview != null)
                this.ShowPrintPreview(this.Handle);
        }


        /// <summary>
        /// The page initializes itself before the button states are set and before the base class
        /// finishes the selection.
        /// </summary>
        protected override void OnSelected(WizardEventArgs e)
        {
            ElsterAppAdaptorWizardPageBase elsterAppAdaptorWizardPageBase = e.Page as ElsterAppAdaptorWizardPageBase;

            if (elsterAppAdaptorWizardPageBase != null)
                elsterAppAdaptorWizardPageBase.InitializePage();

            this.HandleButtons(elsterAppAdaptorWizardPageBase);
            base.OnSelected(e);
        }

        /// <summary>
        /// Handles the Next button, which shows "Senden" or "Abholen" depending on the tax type.
        /// </summary>
        private void ButtonNextClick(object sender, EventArgs e)
        {
            ElsterAppAdaptorWizardProvider page = this.SelectedPage as ElsterAppAdaptorWizardProvider;
           
			if (page != null)
            {
                // If validation fails, the dialog simply stays open.
                if (!page.CheckTextFields())
                    return;

                if (_tools.HasRight)
                {
                    // OK tells the caller to send or collect; the outbox button uses Yes instead.
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else
                {
                    // For these four tax types the message names no company, while all other types
                    // include CompanyName.
                    if ((_tools.TaxTypeFlag == ElsterDbDeclarations.TaxType.Lzs) || (_tools.TaxTypeFlag == ElsterDbDeclarations.TaxType.LzstPruefung) || (_tools.TaxTypeFlag == ElsterDbDeclarations.TaxType.SvMeldung) || (_tools.TaxTypeFlag == ElsterDbDeclarations.TaxType.StKonto))
                        MessageBox.Show("Die " + _tools.GetSteuerText(_tools.TaxTypeFlag) + " kann nicht versendet werden, weil Sie nicht über die nötige Berechtigung verfügen.", "Tallatix ELSTER Anwendungsadapter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    else
                        MessageBox.Show("Die " + _tools.GetSteuerText(_tools.TaxTypeFlag) + " der Firma \"" + _tools.CompanyName + "\" kann nicht versendet werden, weil Sie nicht über die nötige Berechtigung verfügen.", "Tallatix ELSTER Anwendungsadapter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// Follows the same validation and permission path as ButtonNextClick, but closes with
        /// DialogResult.Yes.
        /// </summary>
        private void _buttonOutbox_Click(object sender, EventArgs e)
        {
            ElsterAppAdaptorWizardProvider page = this.SelectedPage as ElsterAppAdaptorWizardProvider;

            if (page != null)
            {
                if (!page.CheckTextFields())
                    return;
              
                if (_tools.HasRight)
                {
                    this.DialogResult = DialogResult.Yes;
                    this.Close();
                }
                else
                {
                    MessageBox.Show("Die " + _tools.TaxText + " der Firma \"" + _tools.CompanyName + "\" kann nicht in den Ausgangskorb gelegt werden, weil Sie nicht über die nötige Berechtigung verfügen.", "Tallatix ELSTER Anwendungsadapter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// Unlike the other two actions, preview skips the text-field check and keeps the dialog
        /// open.
        /// </summary>
        private void _buttonVorschau_Click(object sender, EventArgs args)
        {
            if (this.SelectedPage is ElsterAppAdaptorWizardProvider)
            {
                if (_tools.HasRight)
                {
                    OnShowPreview();
                }
                else
                {
                    MessageBox.Show("Die " + _tools.TaxText + " der Firma \"" + _tools.CompanyName + "\" kann nicht angezeigt werden, weil Sie nicht über die nötige Berechtigung verfügen.", "Tallatix ELSTER Anwendungsadapter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        public void OnKeypress(object sender, KeyEventArgs e)
        {
            //Nach Drücken von STRG+ALT+F12 wird "TESTFALLKENNZEICHEN" auf true gesetzt
            if (e.Control && e.Alt && e.KeyCode == Keys.F12)
            {
                // The marker is persisted at once, so the data XML matches the flag just set.
                _tools.SetTestmerker();
                _tools.SetTestmerkerStateToDataXml();

                MessageBox.Show("Der ELSTER-Hersteller-Teststatus wurde ausgelöst und bleibt aktiv, bis das ELSTER-Modul verlassen wird!");
            }
        }
        
        /// <summary>
        /// Wires the Next button and adds the optional buttons; it needs the GetButton panel
        /// already created by the base form.
        /// </summary>
        private void Initialize(AdaptorTools tools)
        {
            _tools = tools;
            // For example, "Tallatix ELSTER " followed by the tax type text.
            Text = WindowTitle + " " + _tools.GetTaxTypeText();

            Mode = Mode.Wizard;
            NavigationPanelWidth = 240;
            
            
            var buttonNext = GetButton(Buttons.Next);

            buttonNext.Click += ButtonNextClick;
            // Next is the default Enter button unless HandleButtons later hands that role to
            // preview or outbox.
            this.AcceptButton = buttonNext;
            buttonNext.Focus();

            // Each added button widens the shared button panel, so both buttons together widen it
            // by 360 pixels.
            if (_tools.ShowAusgangskorbButton)
                AddOutboxButton();
            if (_tools.ShowVorschauButton)
                AddVorschauButton();
        }

        private void InitializePages()
        {
            // These static fields are set before the page is constructed so the new page sees
            // them; they apply to every page instance.
            ElsterAppAdaptorWizardPageBase.ContextHelpActivationState = _tools.ContextHelpActivationState;
            ElsterAppAdaptorWizardPageBase.IsEbilanzTaxCase = _tools.IsEbilanzTaxCase;

            HeaderWizardPage adaptorWizardPage = new ElsterAppAdaptorWizardProvider(_tools);
            this.Add(adaptorWizardPage.Title, adaptorWizardPage);
            
            try
            {
                // An exception while selecting the first page is swallowed, and construction
                // continues.
                SelectedItemIndex = 0;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The button starts hidden; HandleButtons shows it once the provider page is selected.
        /// </summary>
        private void AddOutboxButton()
        {
            _buttonOutbox = new Button()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                UseVisualStyleBackColor = true,
                Text = TextButtonOutbox,
                Size = new Size(170, 25),
                Margin = new Padding(10, 3, 5, 3),
                Padding = new Padding(2, 1, 2, 1),
                Visible = false
            };

            _buttonOutbox.Click += new EventHandler(_buttonOutbox_Click);

            // The panel moves left by the same amount that it grows, so its right edge stays put.
            // For example, X=500 and width 300 become X=300 and width 500, and the right edge
            // stays at 800.
            var panel = (FlowLayoutPanel)this.GetButton(Buttons.Next).Parent;
            panel.Location = new Point(panel.Location.X - 200, panel.Location.Y);
            panel.Size = new Size(panel.Size.Width + 200, panel.Size.Height);
            panel.Controls.Add(_buttonOutbox);
        }

        private void AddVorschauButton()
        {
            _buttonVorschau = new Button()
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                UseVisualStyleBackColor = true,
                Text = TextButtonVorschau,
                Size = new Size(130, 25),
                Margin = new Padding(10, 3, 5, 3),
                Padding = new Padding(2, 1, 2, 1),
                Visible = false
            };

            _buttonVorschau.Click += new EventHandler(_buttonVorschau_Click);

            var panel = (FlowLayoutPanel)this.GetButton(Buttons.Next).Parent;
            // Uses the same right-edge-preserving shift as AddOutboxButton, here by 160 pixels.
            panel.Location = new Point(panel.Location.X - 160, panel.Location.Y);
            panel.Size = new Size(panel.Size.Width + 160, panel.Size.Height);
            panel.Controls.Add(_buttonVorschau);
        }

        /// <summary>
        /// Resets the standard buttons for the selected page; pages not derived from
        /// ElsterAppAdaptorWizardPageBase leave the buttons untouched.
        /// </summary>
        private void HandleButtons(ElsterAppAdaptorWizardPageBase page)
        {
            if (page == null)
                return;

            SetButtonVisibility(Buttons.Next, true);
            SetButtonState(Buttons.Next, true);
            SetButtonVisibility(Buttons.Finish, false);
            SetButtonState(Buttons.Cancel, true);

            if (page is ElsterAppAdaptorWizardProvider)
            {
                SetButtonVisibility(Buttons.Previous, false); // Erste Seite hat keine Zurück-Button!

                // SvMeldung submissions show "&Abholen"; every other tax type shows "&Senden".
                SetButtonText(Buttons.Next, _tools.TaxTypeFlag == ElsterDbDeclarations.TaxType.SvMeldung ? TextButtonCollect : TextButtonSend);

                if (_tools.ShowVorschauButton)
                {
                    _buttonVorschau.Visible = _tools.ShowVorschauButton;
                    this.AcceptButton = _buttonVorschau;
                    _buttonVorschau.Focus();
                }

                // The outbox is handled after preview, so when both buttons are shown the outbox
                // button ends up as AcceptButton and holds focus.
                if (_tools.ShowAusgangskorbButton)
                {
                    _buttonOutbox.Visible = true;
                    this.AcceptButton = _buttonOutbox;
                    _buttonOutbox.Focus();
                }
            }
        }

        protected override void OnHelpRequested(HelpEventArgs hevent)
        {
            //ContextID
            int _contextID = 0;

            // The help folder comes from the registry, and the CHM file name is appended below.
            string pathToHelpFolder = RegUtil.GetRegString(@"HKEY_LOCAL_MACHINE\SOFTWARE\Tallatix\Elektronische Steueranmeldung\Verzeichnisse\Hilfe");

            if (this.SelectedPage is ElsterAppAdaptorWizardProvider)
                _contextID = 344065;

            pathToHelpFolder = Path.Combine(pathToHelpFolder, "ElsterAppAdaptor.chm");

            try
            {
                var lebHelp = new LxHhlp10.LXHelpClass();
                lebHelp.CallHelp(0, pathToHelpFolder, 15, _contextID);
                // Only a successful call marks the request handled; on failure a message is shown
                // and the base handler is not called.
                hevent.Handled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Hilfe kann nicht angezeigt werden: " + ex.Message, "Tallatix ELSTER Anwendungsadapter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x81) // WM_NCCREATE - started bevor der Dialog angezeigt wird
            {
                _onlineThread = new IsOnline();
                _workerThread = new Thread(_onlineThread.DoWork);
                // The thread starts while the native window is being created, before Load and
                // Shown run.
                _workerThread.Start();
            }
            
            // Window creation still needs the base handling of WM_NCCREATE, so every message is
            // always passed on.
            base.WndProc(ref m);
        }

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent never assigns components, so the null check prevents a
            // NullReferenceException.
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// Mode is reset to its default here; Initialize then sets it to Wizard because it runs
        /// afterwards.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Mode = default(Mode);
            this.Name = "ElsterAppAdaptorWizardForm";
            this.ResumeLayout(false);
        }
    }
}
