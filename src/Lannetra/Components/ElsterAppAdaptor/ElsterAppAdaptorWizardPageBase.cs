/*
 * Base class for the adaptor wizard pages: it gives each page typed access to its hosting form and
 * a hook that the form calls on selection. The form writes two static settings before any page is
 * built, and all instances share them.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Tallatix.WizardFramework;

namespace Lannetra.Components.ElsterAppAdaptor
{
    public class ElsterAppAdaptorWizardPageBase : HeaderWizardPage
    {
        /// <summary>
        /// Static and shared by every page, this is assigned from AdaptorTools in the form's
        /// InitializePages.
        /// </summary>
        public static bool ContextHelpActivationState = false;

        private IContainer components;
        
        public ElsterAppAdaptorWizardPageBase()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The cast throws InvalidCastException if the page sits in any other wizard type.
        /// </summary>
        public ElsterAppAdaptorWizardForm WizardForm => (ElsterAppAdaptorWizardForm)this.ParentWizard;

        /// <summary>
        /// The form calls this each time the page is selected, before it updates the buttons; the
        /// base version does nothing.
        /// </summary>
        public virtual void InitializePage()
        {
        }

        /// <summary>
        /// Only this class can read the value, while the form sets it through the public setter.
        /// </summary>
        public static bool IsEbilanzTaxCase { private get; set; } = false;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            
            base.Dispose(disposing);
        }

        #region Vom Designer generierter Code

        /// <summary> 
        /// Erforderliche Methode für die Designerunterstützung. 
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        
    }
}
