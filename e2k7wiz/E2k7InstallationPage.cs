/*
 * Shows the Exchange roles detected on this server and the transport components that will be
 * added, then registers four transport agents and restarts related services when Next is pressed.
 * SetActive fills the two list boxes once, guarded by InfoInitialized, or skips the page when the
 * Exchange mode is neither 2007 nor 2010. WizardNext cancels the first Next, starts Install on a
 * worker thread and leaves the buttons disabled. Install stores each agent's result in the shared
 * GlobalData, re-enables the buttons through Invoke, sets WorkerThreadFinished and clicks Next
 * again, which the handler then lets through. WizardBack sends clean installs to an earlier page.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Wizard.UI;
using System.Threading;
using E2007Install;
using System.Reflection;
using System.DirectoryServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Cryptography;
using LANDETROCryptoStub;
using System.Diagnostics;

namespace E2007Install
{
	public class E2k7InstallationPage : InternalWizardPage
	{
        const string CATEGORY = "e2k7wizard";

		/// <summary>
		/// Shared wizard state from the constructor: read for the detected roles, Exchange mode and
		/// product path, and written with the agent install results.
		/// </summary>
		private	GlobalData	LocalWizardGlobalData = null;
		/// <summary>
		/// Set only by Install once its work is done; while false, WizardNext cancels navigation
		/// and starts the install, and once true the same handler lets the programmatic Next click
		/// pass.
		/// </summary>
		private bool WorkerThreadFinished = false;
        /// <summary>
        /// Guards the list boxes so that leaving and revisiting the page does not add the roles and
        /// components a second time.
        /// </summary>
        private bool InfoInitialized = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.ListBox lbxRoles;
        private System.Windows.Forms.ListBox lbxMsecComponents;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label4;
			
        /// <summary>
        /// The banner text is looked up through the resource manager held in the shared data before
        /// that data is stored.
        /// </summary>
        public E2k7InstallationPage(ref GlobalData WizardGlobalData)
		{
			InitializeComponent();
			this.wizardBanner1.Title	= WizardGlobalData.MyManager.GetString("InstallationTitle");
			this.wizardBanner1.Subtitle = WizardGlobalData.MyManager.GetString("InstallationSubtitle");
			LocalWizardGlobalData		= WizardGlobalData;
			WorkerThreadFinished = false;
            InfoInitialized = false;
		}

		/// <summary>
		/// Asks before quitting, with No as the default button; answering No sets Cancel so the
		/// wizard stays open.
		/// </summary>
		private void E2k7Installation_QueryCancel(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (System.Windows.Forms.DialogResult.Yes == MessageBox.Show (resources.WantToQuit , resources.WizardHeading, 
				MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2))
			{
				e.Cancel = false;							
			}
			else
			{
				e.Cancel = true;
			}
		}

        private void E2k7Installation_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
        {

            // Only the E2K7 and E2K10 modes show this page; any other mode falls to the else
            // branch, which clicks Next straight away.
            if (LocalWizardGlobalData.ModExch == (int)Exchange.E2K7 || LocalWizardGlobalData.ModExch == (int)Exchange.E2K10)
            {
                // The version text fills the placeholder in the EXCHDETECTEDROLES format string,
                // so E2K10 gives "2010" and E2K7 gives "2007".
                string exchangeversion = (LocalWizardGlobalData.ModExch == (int)Exchange.E2K10) ? "2010" : "2007";
                label1.Text = String.Format(LocalWizardGlobalData.MyManager.GetString("EXCHDETECTEDROLES"), exchangeversion);

                // set wizard buttons: enable Back and Next buttons
                SetWizardButtons(WizardButtons.Back | WizardButtons.Next);

                if (!InfoInitialized)
                {
                    InfoInitialized = true;

                    // Each detected role adds one localized line, so a server with mailbox and hub
                    // transport roles shows two entries; the same 2007 role keys are used in 2010
                    // mode.
                    if (LocalWizardGlobalData.IsMailboxServer)
                    {
                        lbxRoles.Items.Add(LocalWizardGlobalData.MyManager.GetString("Exchange2007MailboxRole"));
                    }

                    if (LocalWizardGlobalData.IsHubTransportServer)
                    {
                        lbxRoles.Items.Add(LocalWizardGlobalData.MyManager.GetString("Exchange2007HubTransportRole"));
                    }

                    if (LocalWizardGlobalData.IsEdgeServer)
                    {
                        lbxRoles.Items.Add(LocalWizardGlobalData.MyManager.GetString("Exchange2007EdgeTransportRole"));
                    }

                    if (LocalWizardGlobalData.IsUnifiedMessagingServer)
                    {
                        lbxRoles.Items.Add(LocalWizardGlobalData.MyManager.GetString("Exchange2007UnifiedMessagingServerRole"));
                    }

                    if (LocalWizardGlobalData.IsClientAccessServer)
                    {
                        lbxRoles.Items.Add(LocalWizardGlobalData.MyManager.GetString("Exchange2007ClientAccessServerRole"));
                    }

                    // These four entries match the four agents Install registers, and they appear
                    // under the same condition Install uses: a hub or edge transport server.
                    if ((LocalWizardGlobalData.IsHubTransportServer)||(LocalWizardGlobalData.IsEdgeServer))
                    {
                        lbxMsecComponents.Items.Add(LocalWizardGlobalData.MyManager.GetString("SubmittedAgent"));
                        lbxMsecComponents.Items.Add(LocalWizardGlobalData.MyManager.GetString("RoutingAgent"));
                        lbxMsecComponents.Items.Add(LocalWizardGlobalData.MyManager.GetString("SmtpAgent"));
                        lbxMsecComponents.Items.Add(LocalWizardGlobalData.MyManager.GetString("Smtp2Agent"));
                    }
                     
                }
            }
            else
                // if not installing anything for E2k7, skip to the next page
                ClickTheNextButton();
        }

		/// <summary>
		/// Buttons stay disabled from here until Install re-enables them on the UI thread. On the
		/// first Next the worker starts and navigation is cancelled; when Install later clicks Next
		/// with WorkerThreadFinished set, Cancel is left alone and the wizard moves on.
		/// </summary>
		private void	E2k7Installation_WizardNext(Object	sender, WizardPageEventArgs e)
		{
            // cannot move next or back while the install is in process.
            SetWizardButtons(WizardButtons.None);

            // start install thread
            if ( ! WorkerThreadFinished )
            {
				this.ParentForm.Cursor = Cursors.WaitCursor ;

                // display "updating services"
				label3.Visible		= true;
				progressBar1.Visible	= true;
                progressBar1.Style = ProgressBarStyle.Marquee;

                // A background thread keeps the page responsive during the install and does not
                // keep the process alive if the wizard closes.
                Thread t = new Thread(Install);
                t.IsBackground = true;
                t.Start();

				e.Cancel = true;
			}
		}

        /// <summary>
        /// Runs on the worker thread. On a server with neither edge nor hub roles nothing is
        /// installed, and it goes straight to re-enabling the UI and advancing.
        /// </summary>
        private void Install()
        {
            if (LocalWizardGlobalData.IsEdgeServer || LocalWizardGlobalData.IsHubTransportServer)
            {
                LocalWizardGlobalData.pIE2kxBase.InstallAgent("LandetroAsRtSubmittedAgent", LocalWizardGlobalData.ProductPath + "SelraNix.ExchangeAgents.gfiasrtsubmittedagent.dll", "SelraNix.ExchangeAgents.LandetroAsRtSubmittedAgentFactory");
                LocalWizardGlobalData.pIE2kxBase.InstallAgent("LandetroAsRtRoutedAgent", LocalWizardGlobalData.ProductPath + "SelraNix.ExchangeAgents.gfiasrtroutedagent.dll", "SelraNix.ExchangeAgents.LandetroAsRtRoutedAgentFactory");
                LocalWizardGlobalData.pIE2kxBase.InstallAgent("LandetroAsSmtpAgent", LocalWizardGlobalData.ProductPath + "SelraNix.ExchangeAgents.gfiassmtpagent.dll", "SelraNix.ExchangeAgents.LandetroAsSmtpAgentFactory");
                LocalWizardGlobalData.pIE2kxBase.InstallAgent("LandetroAsSmtp2Agent", LocalWizardGlobalData.ProductPath + "SelraNix.ExchangeAgents.gfiassmtp2agent.dll", "SelraNix.ExchangeAgents.LandetroAsSmtp2AgentFactory");

                // An agent counts as installed only if it is both registered and enabled after the
                // install calls; each result is stored in GlobalData.
                LocalWizardGlobalData.InstallSubmittedAgentSuccess = LocalWizardGlobalData.pIE2kxBase.IsAgentRegistered("LandetroAsRtSubmittedAgent") && LocalWizardGlobalData.pIE2kxBase.IsAgentEnabled("LandetroAsRtSubmittedAgent");
                LocalWizardGlobalData.InstallRoutedAgentSuccess = LocalWizardGlobalData.pIE2kxBase.IsAgentRegistered("LandetroAsRtRoutedAgent") && LocalWizardGlobalData.pIE2kxBase.IsAgentEnabled("LandetroAsRtRoutedAgent");
                LocalWizardGlobalData.InstallSmtpAgentSuccess = LocalWizardGlobalData.pIE2kxBase.IsAgentRegistered("LandetroAsSmtpAgent") && LocalWizardGlobalData.pIE2kxBase.IsAgentEnabled("LandetroAsSmtpAgent");
                LocalWizardGlobalData.InstallSmtp2AgentSuccess = LocalWizardGlobalData.pIE2kxBase.IsAgentRegistered("LandetroAsSmtp2Agent") && LocalWizardGlobalData.pIE2kxBase.IsAgentEnabled("LandetroAsSmtp2Agent");

                // Priorities are changed only when all four agents succeeded; if any one failed,
                // no priority is set.
                if (LocalWizardGlobalData.InstallSubmittedAgentSuccess && LocalWizardGlobalData.InstallRoutedAgentSuccess && LocalWizardGlobalData.InstallSmtpAgentSuccess && LocalWizardGlobalData.InstallSmtp2AgentSuccess)
                {
                    // give the agents the priority of the journaling agent
                    int journalingAgentPriority = LocalWizardGlobalData.pIE2kxBase.GetAgentPriority("Journaling Agent");

                    // A journaling priority of zero or less is treated as unavailable, and only a
                    // warning is traced.
                    if (journalingAgentPriority > 0)
                    {
                        LocalWizardGlobalData.pIE2kxBase.SetAgentPriority("LandetroAsRtRoutedAgent", journalingAgentPriority);
                        LocalWizardGlobalData.pIE2kxBase.SetAgentPriority("LandetroAsRtSubmittedAgent", journalingAgentPriority);
                        LocalWizardGlobalData.pIE2kxBase.SetAgentPriority("LandetroAsSmtpAgent", journalingAgentPriority);
                        LocalWizardGlobalData.pIE2kxBase.SetAgentPriority("LandetroAsSmtp2Agent", journalingAgentPriority);
                    }
                    else
                    {
                        Trace.WriteLine("warning: 'Journaling Agent' priority not set", CATEGORY);
                    }
                }

                // The services are restarted whether or not the agents succeeded, with the
                // transport service restarted last.
                LocalWizardGlobalData.pIE2kxBase.RestartService("GFIMETRXSVC");
                LocalWizardGlobalData.pIE2kxBase.RestartService("gfiasmlhost");
                LocalWizardGlobalData.pIE2kxBase.RestartService("LANDETRO MailEssentials Scan Engine");
                LocalWizardGlobalData.pIE2kxBase.RestartService("LANDETRO MailEssentials Legacy Attendant Service");
                LocalWizardGlobalData.pIE2kxBase.RestartService("listserv");
                LocalWizardGlobalData.pIE2kxBase.RestartService("LANDETRO POP2Exchange");
                LocalWizardGlobalData.pIE2kxBase.RestartTransportService();

            }

            // The buttons and the cursor belong to the UI thread, so they are changed through Invoke.
            this.ParentForm.Invoke(new MethodInvoker(delegate
            {
                // enable back and next buttons
                SetWizardButtons(WizardButtons.Back | WizardButtons.Next);

                // release mouse
                this.ParentForm.Cursor = Cursors.Arrow;
            }));

            // change status
            WorkerThreadFinished = true;

            // move next wizard
            WizardSheet objSheet = (WizardSheet)this.ParentForm;
            // Invoke runs the click on the UI thread; WorkerThreadFinished is already true here,
            // so WizardNext lets the click through instead of starting another install.
            objSheet.NextButton.Invoke(new MethodInvoker(ClickTheNextButton));
        }

        // used to merge ip perimeters, automatic ones won't overwrite the existing manually entered ip perimeters. 
        private void merge_ipperimeter_lists(ArrayList oldipperimeterlist, ArrayList autoipperimeterlist)
        {
            // Appends each automatic entry that Contains does not find in the old list, so
            // existing entries and their order are kept and only new ones go on the end.
            foreach (Object o in autoipperimeterlist)
            {
                if (!oldipperimeterlist.Contains(o))
                {
                    oldipperimeterlist.Add(o);
                }
            }
        }

        /// <summary>
        /// Called directly when SetActive skips the page, and through Invoke from Install so that
        /// it runs on the UI thread.
        /// </summary>
        private void ClickTheNextButton()
        {
            WizardSheet objSheet = (WizardSheet)this.ParentForm;
            objSheet.NextButton.PerformClick();
        }

        /// <summary>
        /// Only clean installs change the Back target: 2010 with MoveToExchangeFolder goes to
        /// MoveToExchangePage, anything else to DefaultASActionPage; other installs use the default
        /// previous page.
        /// </summary>
        private void E2k7InstallationPage_WizardBack(object sender, WizardPageEventArgs e)
        {
            if (LocalWizardGlobalData.CleanInstall)
            {
                if (LocalWizardGlobalData.ModExch == (int)Exchange.E2K10 && LocalWizardGlobalData.MoveToExchangeFolder)
                {
                    e.NewPage = "MoveToExchangePage";
                }
                else
                {
                    e.NewPage = "DefaultASActionPage";
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout; the four handlers attached at the end are what connect this page to the
        /// wizard's events.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(E2k7InstallationPage));
            this.lbxRoles = new System.Windows.Forms.ListBox();
            this.lbxMsecComponents = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizardBanner1
            // 
            this.wizardBanner1.AccessibleDescription = null;
            this.wizardBanner1.AccessibleName = null;
            componentResourceManager.ApplyResources(this.wizardBanner1, "wizardBanner1");
            this.wizardBanner1.BackgroundImage = null;
            this.wizardBanner1.Font = null;
            // 
            // panel1
            // 
            this.panel1.AccessibleDescription = null;
            this.panel1.AccessibleName = null;
            componentResourceManager.ApplyResources(this.panel1, "panel1");
            this.panel1.BackgroundImage = null;
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.progressBar1);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.lbxMsecComponents);
            this.panel1.Controls.Add(this.lbxRoles);
            this.panel1.Font = null;
            // 
            // lbxRoles
            // 
            this.lbxRoles.AccessibleDescription = null;
            this.lbxRoles.AccessibleName = null;
            componentResourceManager.ApplyResources(this.lbxRoles, "lbxRoles");
            this.lbxRoles.BackgroundImage = null;
            this.lbxRoles.Font = null;
            this.lbxRoles.FormattingEnabled = true;
            this.lbxRoles.Name = "lbxRoles";
            // 
            // lbxMsecComponents
            // 
            this.lbxMsecComponents.AccessibleDescription = null;
            this.lbxMsecComponents.AccessibleName = null;
            componentResourceManager.ApplyResources(this.lbxMsecComponents, "lbxMsecComponents");
            this.lbxMsecComponents.BackgroundImage = null;
            this.lbxMsecComponents.Font = null;
            this.lbxMsecComponents.FormattingEnabled = true;
            this.lbxMsecComponents.Name = "lbxMsecComponents";
            // 
            // label1
            // 
            this.label1.AccessibleDescription = null;
            this.label1.AccessibleName = null;
            componentResourceManager.ApplyResources(this.label1, "label1");
            this.label1.Font = null;
            this.label1.Name = "label1";
            // 
            // label2
            // 
            this.label2.AccessibleDescription = null;
            this.label2.AccessibleName = null;
            componentResourceManager.ApplyResources(this.label2, "label2");
            this.label2.Font = null;
            this.label2.Name = "label2";
            // 
            // progressBar1
            // 
            this.progressBar1.AccessibleDescription = null;
            this.progressBar1.AccessibleName = null;
            componentResourceManager.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.BackgroundImage = null;
            this.progressBar1.Font = null;
            this.progressBar1.Name = "progressBar1";
            // 
            // label3
            // 
            this.label3.AccessibleDescription = null;
            this.label3.AccessibleName = null;
            componentResourceManager.ApplyResources(this.label3, "label3");
            this.label3.Font = null;
            this.label3.Name = "label3";
            // 
            // label4
            // 
            this.label4.AccessibleDescription = null;
            this.label4.AccessibleName = null;
            componentResourceManager.ApplyResources(this.label4, "label4");
            this.label4.Font = null;
            this.label4.Name = "label4";
            // 
            // E2k7InstallationPage
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            componentResourceManager.ApplyResources(this, "$this");
            this.BackgroundImage = null;
            this.Font = null;
            this.Name = "E2k7InstallationPage";
            this.QueryCancel += new System.ComponentModel.CancelEventHandler(this.E2k7Installation_QueryCancel);
            this.WizardBack += new Wizard.UI.WizardPageEventHandler(this.E2k7InstallationPage_WizardBack);
            this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.E2k7Installation_WizardNext);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.E2k7Installation_SetActive);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

	}
}
