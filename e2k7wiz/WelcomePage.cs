/*
 * Builds the opening page of the install wizard. The constructor fills the sidebar image and three
 * labels from the resource manager held in the shared GlobalData, and shows "2010" or "2007"
 * depending on ModExch. When the page becomes active only Next is offered, and a cancel request
 * asks the user to confirm before the wizard closes.
 */
namespace E2007Install
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Wizard.UI;

	/// <summary>
	/// First wizard page, showing the welcome text with the server version and allowing only Next.
	/// </summary>
	public class WelcomePage : Wizard.UI.ExternalWizardPage
	{
        private const string CATEGORY = "e2k7wizard";

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label WelcomeMessageOne;
		private System.Windows.Forms.Label WelcomeMessageTwo;
		private System.Windows.Forms.Label WelcomeMessageThree;

		/// <summary>
		/// Set from the constructor argument; it must be non-null with MyManager set, because the
		/// constructor reads from it at once.
		/// </summary>
		GlobalData LocalWizardGlobalData;


		/// <summary>
		/// The ref parameter is only read here, so the caller's variable is never reassigned.
		/// </summary>
		public WelcomePage(ref GlobalData WizardGlobalData)
		{
			// Runs first so the labels and sidebar exist before their text and image are set
			// below.
			InitializeComponent();

			LocalWizardGlobalData = WizardGlobalData;

			// set sidebar graphic
			this.wizardSidebar1.SidebarGraphic = (Image)(LocalWizardGlobalData.MyManager.GetObject("SidebarGraphic"));
			
			// set welcome message
			WelcomeMessageOne.Text = LocalWizardGlobalData.MyManager.GetString("WelcomeMessage");
			
            // append message for second part
            string productName = LocalWizardGlobalData.ModExch == (int)Exchange.E2K10 ? "2010" : "2007";

			// The WelcomeMessage2 resource string must contain a {0} placeholder for the version.
			WelcomeMessageTwo.Text = string.Format(LocalWizardGlobalData.MyManager.GetString("WelcomeMessage2"), productName);

			// set third message
			WelcomeMessageThree.Text = LocalWizardGlobalData.MyManager.GetString("ClickNextToContinue");

		}




		#region Component Designer generated code

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		/// <summary>
		/// The SetChildIndex calls run in order, each moving a control to the front, so the sidebar
		/// ends up on top.
		/// </summary>
		void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WelcomePage));
            this.WelcomeMessageOne = new System.Windows.Forms.Label();
            this.WelcomeMessageTwo = new System.Windows.Forms.Label();
            this.WelcomeMessageThree = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // wizardSidebar1
            // 
            this.wizardSidebar1.AccessibleDescription = null;
            this.wizardSidebar1.AccessibleName = null;
            resources.ApplyResources(this.wizardSidebar1, "wizardSidebar1");
            this.wizardSidebar1.BackgroundImage = null;
            this.wizardSidebar1.Font = null;
            // 
            // WelcomeMessageOne
            // 
            this.WelcomeMessageOne.AccessibleDescription = null;
            this.WelcomeMessageOne.AccessibleName = null;
            resources.ApplyResources(this.WelcomeMessageOne, "WelcomeMessageOne");
            this.WelcomeMessageOne.Name = "WelcomeMessageOne";
            // 
            // WelcomeMessageTwo
            // 
            this.WelcomeMessageTwo.AccessibleDescription = null;
            this.WelcomeMessageTwo.AccessibleName = null;
            resources.ApplyResources(this.WelcomeMessageTwo, "WelcomeMessageTwo");
            this.WelcomeMessageTwo.Font = null;
            this.WelcomeMessageTwo.Name = "WelcomeMessageTwo";
            // 
            // WelcomeMessageThree
            // 
            this.WelcomeMessageThree.AccessibleDescription = null;
            this.WelcomeMessageThree.AccessibleName = null;
            resources.ApplyResources(this.WelcomeMessageThree, "WelcomeMessageThree");
            this.WelcomeMessageThree.Font = null;
            this.WelcomeMessageThree.Name = "WelcomeMessageThree";
            // 
            // WelcomePage
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.BackgroundImage = null;
            this.Controls.Add(this.WelcomeMessageThree);
            this.Controls.Add(this.WelcomeMessageTwo);
            this.Controls.Add(this.WelcomeMessageOne);
            this.Font = null;
            this.Name = "WelcomePage";
            this.QueryCancel += new System.ComponentModel.CancelEventHandler(this.WelcomePage_QueryCancel);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.WelcomePage_SetActive);
            this.Controls.SetChildIndex(this.WelcomeMessageOne, 0);
            this.Controls.SetChildIndex(this.WelcomeMessageTwo, 0);
            this.Controls.SetChildIndex(this.WelcomeMessageThree, 0);
            this.Controls.SetChildIndex(this.wizardSidebar1, 0);
            this.ResumeLayout(false);

		}
		#endregion


        private void WelcomePage_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Only Next is offered because there is no earlier page to go back to.
            SetWizardButtons(WizardButtons.Next);
        }

		private void WelcomePage_QueryCancel(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// The default button is No, so pressing Enter does not quit the wizard.
			if (System.Windows.Forms.DialogResult.Yes == MessageBox.Show (resources.WantToQuit, resources.WizardHeading, System.Windows.Forms.MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2))
			{
				// Leaving Cancel false lets the wizard close.
				e.Cancel = false;
			}
			else 
			{
				// Setting Cancel keeps the wizard open on this page.
				e.Cancel = true;
			}
		}
	}


}
