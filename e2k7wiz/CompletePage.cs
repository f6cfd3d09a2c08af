/*
 * The last page of the install wizard, which reports the result and can open the product's help
 * and dashboard. On its first activation it reads the agent-install results and role flags from
 * the shared GlobalData to choose between the success view and the error view, and it lists the
 * agents that were installed. On Finish it opens the quick-start guide and the dashboard from
 * ProductPath, each only if its checkbox is ticked. The constructor must run before the page is
 * shown, because it supplies the GlobalData and the initial quick-start choice that SetActive
 * uses.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Wizard.UI;

namespace E2007Install
{
	/// <summary>
	/// Summary description for CompletePage.
	/// </summary>
	public class CompletePage : Wizard.UI.ExternalWizardPage
	{
		private const string CATEGORY = "e2k7wizard";
		private Label labelText1;
		private Label labelText2;

		/// <summary>
		/// The wizard's shared state, given by the constructor. It holds the role flags, the four
		/// agent results, ProductPath and MyManager, which supplies this page's texts and the
		/// sidebar image.
		/// </summary>
		private GlobalData LocalWizardGlobalData;
		private System.Windows.Forms.Label labelComponentsInstalled;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Stays false until the first SetActive runs, which is what keeps the summary from being
		/// built more than once.
		/// </summary>
		private bool InfoInitialized;
		private System.Windows.Forms.CheckBox checkBoxLaunchQuickStartGuide;
		private System.Windows.Forms.CheckBox checkBoxLaunchDashboard;
		private System.Windows.Forms.PictureBox pictureBoxErrorInstall;
		private System.Windows.Forms.Label label1InstallError;
		private System.Windows.Forms.Label label2InstallError;
		/// <summary>
		/// Read only on the first SetActive, where it decides the quick-start checkbox's state.
		/// </summary>
		private bool ShowQuickStart;
		/// <summary>
		/// _ShowQuickStart only sets the initial state of the quick-start checkbox when the page is
		/// first shown.
		/// </summary>
		public CompletePage(ref GlobalData WizardGlobalData, bool _ShowQuickStart)
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();

			this.LocalWizardGlobalData = WizardGlobalData;
			InfoInitialized = false;
			ShowQuickStart = _ShowQuickStart;

			// The graphic is set after InitializeComponent, so the sidebar's designer resources
			// are applied first.
			this.wizardSidebar1.SidebarGraphic = (Image) this.LocalWizardGlobalData.MyManager.GetObject( "SidebarGraphic" );
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only a call from Dispose() frees the designer container; a finalizer call leaves it
			// to the base class.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CompletePage));
			this.labelText1 = new System.Windows.Forms.Label();
			this.labelText2 = new System.Windows.Forms.Label();
			this.labelComponentsInstalled = new System.Windows.Forms.Label();
			this.checkBoxLaunchQuickStartGuide = new System.Windows.Forms.CheckBox();
			this.checkBoxLaunchDashboard = new System.Windows.Forms.CheckBox();
			this.pictureBoxErrorInstall = new System.Windows.Forms.PictureBox();
			this.label1InstallError = new System.Windows.Forms.Label();
			this.label2InstallError = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxErrorInstall)).BeginInit();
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
			// labelText1
			// 
			this.labelText1.AccessibleDescription = null;
			this.labelText1.AccessibleName = null;
			resources.ApplyResources(this.labelText1, "labelText1");
			this.labelText1.Font = null;
			this.labelText1.Name = "labelText1";
			// 
			// labelText2
			// 
			this.labelText2.AccessibleDescription = null;
			this.labelText2.AccessibleName = null;
			resources.ApplyResources(this.labelText2, "labelText2");
			this.labelText2.Font = null;
			this.labelText2.Name = "labelText2";
			// 
			// labelComponentsInstalled
			// 
			this.labelComponentsInstalled.AccessibleDescription = null;
			this.labelComponentsInstalled.AccessibleName = null;
			resources.ApplyResources(this.labelComponentsInstalled, "labelComponentsInstalled");
			this.labelComponentsInstalled.Name = "labelComponentsInstalled";
			// 
			// checkBoxLaunchQuickStartGuide
			// 
			this.checkBoxLaunchQuickStartGuide.AccessibleDescription = null;
			this.checkBoxLaunchQuickStartGuide.AccessibleName = null;
			resources.ApplyResources(this.checkBoxLaunchQuickStartGuide, "checkBoxLaunchQuickStartGuide");
			this.checkBoxLaunchQuickStartGuide.BackgroundImage = null;
			this.checkBoxLaunchQuickStartGuide.Checked = true;
			this.checkBoxLaunchQuickStartGuide.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxLaunchQuickStartGuide.Font = null;
			this.checkBoxLaunchQuickStartGuide.Name = "checkBoxLaunchQuickStartGuide";
			this.checkBoxLaunchQuickStartGuide.UseVisualStyleBackColor = true;
			// 
			// checkBoxLaunchDashboard
			// 
			this.checkBoxLaunchDashboard.AccessibleDescription = null;
			this.checkBoxLaunchDashboard.AccessibleName = null;
			resources.ApplyResources(this.checkBoxLaunchDashboard, "checkBoxLaunchDashboard");
			this.checkBoxLaunchDashboard.BackgroundImage = null;
			this.checkBoxLaunchDashboard.Checked = true;
			this.checkBoxLaunchDashboard.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxLaunchDashboard.Font = null;
			this.checkBoxLaunchDashboard.Name = "checkBoxLaunchDashboard";
			this.checkBoxLaunchDashboard.UseVisualStyleBackColor = true;
			// 
			// pictureBoxErrorInstall
			// 
			this.pictureBoxErrorInstall.AccessibleDescription = null;
			this.pictureBoxErrorInstall.AccessibleName = null;
			resources.ApplyResources(this.pictureBoxErrorInstall, "pictureBoxErrorInstall");
			this.pictureBoxErrorInstall.BackgroundImage = null;
			this.pictureBoxErrorInstall.Font = null;
			this.pictureBoxErrorInstall.ImageLocation = null;
			this.pictureBoxErrorInstall.Name = "pictureBoxErrorInstall";
			this.pictureBoxErrorInstall.TabStop = false;
			// 
			// label1InstallError
			// 
			this.label1InstallError.AccessibleDescription = null;
			this.label1InstallError.AccessibleName = null;
			resources.ApplyResources(this.label1InstallError, "label1InstallError");
			this.label1InstallError.Font = null;
			this.label1InstallError.Name = "label1InstallError";
			// 
			// label2InstallError
			// 
			this.label2InstallError.AccessibleDescription = null;
			this.label2InstallError.AccessibleName = null;
			resources.ApplyResources(this.label2InstallError, "label2InstallError");
			this.label2InstallError.Font = null;
			this.label2InstallError.Name = "label2InstallError";
			// 
			// CompletePage
			// 
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.BackgroundImage = null;
			this.Controls.Add(this.label1InstallError);
			this.Controls.Add(this.pictureBoxErrorInstall);
			this.Controls.Add(this.label2InstallError);
			this.Controls.Add(this.checkBoxLaunchDashboard);
			this.Controls.Add(this.checkBoxLaunchQuickStartGuide);
			this.Controls.Add(this.labelText2);
			this.Controls.Add(this.labelComponentsInstalled);
			this.Controls.Add(this.labelText1);
			this.Font = null;
			this.Name = "CompletePage";
			this.WizardFinish += new System.ComponentModel.CancelEventHandler(this.CompletePage_WizardFinish);
			this.SetActive += new System.ComponentModel.CancelEventHandler(this.CompletePage_SetActive);
			this.Controls.SetChildIndex(this.labelText1, 0);
			this.Controls.SetChildIndex(this.labelComponentsInstalled, 0);
			this.Controls.SetChildIndex(this.labelText2, 0);
			this.Controls.SetChildIndex(this.checkBoxLaunchQuickStartGuide, 0);
			this.Controls.SetChildIndex(this.checkBoxLaunchDashboard, 0);
			this.Controls.SetChildIndex(this.label2InstallError, 0);
			this.Controls.SetChildIndex(this.pictureBoxErrorInstall, 0);
			this.Controls.SetChildIndex(this.label1InstallError, 0);
			this.Controls.SetChildIndex(this.wizardSidebar1, 0);
			((System.ComponentModel.ISupportInitialize)(this.pictureBoxErrorInstall)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private void CompletePage_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// This runs on every activation, outside the once-only block, so returning to the page
			// still shows Finish.
			this.SetWizardButtons(WizardButtons.Finish);

			// The summary is built only once, so going Back and returning does not append the
			// agent names again or reset the user's checkbox choice.
			if (!InfoInitialized)
			{
				InfoInitialized = true;
				// Roles other than edge or hub transport install no agents here, so they always
				// count as a success.
				bool bOverallInstall = true;
				if (this.LocalWizardGlobalData.IsEdgeServer
					|| this.LocalWizardGlobalData.IsHubTransportServer)
				{
					// All four agents must succeed for the success view; a single failure switches
					// to the error view.
					bOverallInstall = this.LocalWizardGlobalData.InstallSubmittedAgentSuccess
						&& this.LocalWizardGlobalData.InstallRoutedAgentSuccess
						&& this.LocalWizardGlobalData.InstallSmtpAgentSuccess
						&& this.LocalWizardGlobalData.InstallSmtp2AgentSuccess;
				}
				
				// On failure this stays empty, and the components label is also hidden.
				string sOutput = "";

				if (true == bOverallInstall)
				{
					this.pictureBoxErrorInstall.Visible = false;
					this.label1InstallError.Visible = false;
					this.label2InstallError.Visible = false;

					this.labelText1.Text = this.LocalWizardGlobalData.MyManager.GetString("CompleteTEXT1Success");
					this.labelText2.Text = this.LocalWizardGlobalData.MyManager.GetString("CompleteTEXT2Success");

					// In the success branch of an edge or hub transport server every agent flag is
					// already true, so each name is appended. A hub transport server with all four
					// agents installed gets the four names separated by blank lines. For other
					// roles no name is appended, and the label holds only the separators.
					if (this.LocalWizardGlobalData.IsEdgeServer
						|| this.LocalWizardGlobalData.IsHubTransportServer)
					{
						if (this.LocalWizardGlobalData.InstallSubmittedAgentSuccess)
						{
							sOutput += this.LocalWizardGlobalData.MyManager.GetString("SubmittedAgent");
						}
					}

					// The blank lines are appended even when an agent name is not, which keeps
					// each agent on a fixed line of the label.
					sOutput += "\r\n\r\n";
					if (this.LocalWizardGlobalData.IsEdgeServer
						|| this.LocalWizardGlobalData.IsHubTransportServer)
					{
						if (this.LocalWizardGlobalData.InstallRoutedAgentSuccess)
						{
							sOutput += this.LocalWizardGlobalData.MyManager.GetString("RoutingAgent");
						}
					}

					sOutput += "\r\n\r\n";
					if (this.LocalWizardGlobalData.IsEdgeServer
						|| this.LocalWizardGlobalData.IsHubTransportServer)
					{
						if (this.LocalWizardGlobalData.InstallSmtpAgentSuccess)
						{
							sOutput += this.LocalWizardGlobalData.MyManager.GetString("SmtpAgent");
						}
					}

					sOutput += "\r\n\r\n";
					if (this.LocalWizardGlobalData.IsEdgeServer
						|| this.LocalWizardGlobalData.IsHubTransportServer)
					{
						if (this.LocalWizardGlobalData.InstallSmtp2AgentSuccess)
						{
							sOutput += this.LocalWizardGlobalData.MyManager.GetString("Smtp2Agent");
						}
					}
				}
				else
				{
					// On failure the success texts are hidden and the error picture and labels
					// stay visible as laid out in the designer.
					this.labelText1.Visible = false;
					this.labelText2.Visible = false;
					this.labelComponentsInstalled.Visible = false;
				}
				// This is assigned in both branches; on failure it clears the label's designer
				// text.
				this.labelComponentsInstalled.Text = sOutput;

				// This overrides the designer default of Checked with the constructor's choice.
				this.checkBoxLaunchQuickStartGuide.CheckState = ShowQuickStart ? CheckState.Checked : CheckState.Unchecked;
			}
		}

		private void CompletePage_WizardFinish(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// A failed launch is only traced, so finishing the wizard never fails on it; a failure
			// opening the guide also skips the dashboard.
			try
			{
				// The guide lives under the product folder: a ProductPath of C:\P gives
				// C:\P\Help\meqsg.html.
				if (CheckState.Checked == this.checkBoxLaunchQuickStartGuide.CheckState)
				{
					string pCmdStr = LocalWizardGlobalData.ProductPath;
					pCmdStr = System.IO.Path.Combine(pCmdStr, "Help", "meqsg.html");

					ProcessStartInfo startInfo = new ProcessStartInfo();
					startInfo.Verb = "open";
					startInfo.FileName = pCmdStr;
					// Shell execution is needed so the .html file opens in the default handler
					// rather than being run as a program.
					startInfo.UseShellExecute = true;
					System.Diagnostics.Process.Start(startInfo);
				}
				
				// This is checked independently of the guide, so the dashboard opens even when the
				// guide's box is unticked.
				if (CheckState.Checked == this.checkBoxLaunchDashboard.CheckState)
				{
					string pCmdStr = LocalWizardGlobalData.ProductPath;
					pCmdStr = System.IO.Path.Combine(pCmdStr, "Dashboard.exe");

					ProcessStartInfo startInfo = new ProcessStartInfo();
					startInfo.Verb = "open";
					startInfo.FileName = pCmdStr;
					startInfo.UseShellExecute = true;
					System.Diagnostics.Process.Start(startInfo);
				}
			}
			catch (Exception exc)
			{
				// Only the exception message is traced, under this page's category.
				Trace.WriteLine ("error: launching applications: " + exc.Message, CATEGORY);
			}
		}

		private void linkLabel1InstallError_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Trace.WriteLine ("CompletePage::linkLabel1InstallError_LinkClicked()", CATEGORY);

			ProcessStartInfo startInfo = new ProcessStartInfo();
			startInfo.Verb = "open";
			startInfo.FileName = "http://support.example/article";
			startInfo.UseShellExecute = true;
			System.Diagnostics.Process.Start(startInfo);
		}
	}
}
