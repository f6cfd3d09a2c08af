/*
 * Wizard page for the server's mail role that keeps the perimeter address list in the shared
 * GlobalData and mirrors it in a list box. The Add and Remove handlers change the dictionary and
 * the list box together. SetActive rebuilds the list box from the dictionary each time the page is
 * shown, so the dictionary is the record that lasts between pages. The perimeter radio button
 * drives which controls are enabled. On Next, the collected values are passed to
 * ExchangeSetupHelper, and Next is blocked when a non-perimeter choice has nothing configured.
 */
namespace E2007Install
{
    using System;
    using System.ComponentModel;
    using System.Collections;
    using System.Windows.Forms;
    using System.Diagnostics;
    using Wizard.UI;
    using Exchange2007Setup;


    /// <summary>
    /// Wizard page asking whether this server receives internet mail directly; when it does not,
    /// the perimeter server addresses and the hosted protection choice are collected and stored
    /// through ExchangeSetupHelper on Next.
    /// </summary>
    public class SMTPServerPage: InternalWizardPage
    {
        private const string CATEGORY = "e2k7wizard";

        /// <summary>
        /// Shared with the AddIPAddress dialog and the other wizard pages; PerimeterIPList holds
        /// the addresses as keys with empty values.
        /// </summary>
        private GlobalData LocalWizardGlobalData;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton radioButtonNotPerimeterServer;
        private System.Windows.Forms.RadioButton radioButtonPerimeterServer;
        private System.Windows.Forms.ListBox listBoxIPAddressList;
        private System.Windows.Forms.Button buttonRemove;
        private System.Windows.Forms.Button buttonAdd;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private System.Windows.Forms.CheckBox checkBoxGFIMAXProtection;


        public SMTPServerPage(GlobalData WizardGlobalData)
        {
			Trace.WriteLine("SMTPServerPage::SMTPServerPage()", CATEGORY);

			// The designer starts with radioButtonPerimeterServer checked, so the enable calls
			// below disable the address controls on first display.
			InitializeComponent();
            wizardBanner1.Subtitle = resources.SMTPServersSubtitle;
            wizardBanner1.Title = resources.SMTPServersTitle;

            this.LocalWizardGlobalData = WizardGlobalData;
			this.enable_disable_perimeter_ctrls();


			this.enable_disable_remove();

        }

		/// <summary>
		/// Only this radio button's CheckedChanged is wired up. Checking the other button unchecks
		/// this one, so the handler runs in both directions.
		/// </summary>
		private void radioButtonPerimeterServer_CheckedChanged(object sender, System.EventArgs e)
		{
			this.enable_disable_perimeter_ctrls();
		}


        /// <summary>
        /// When the server is not a perimeter server, Remove is enabled whatever the selection is.
        /// buttonRemove_Click returns early on no selection, so a click then does nothing.
        /// </summary>
        private void enable_disable_perimeter_ctrls()
        {
			if (radioButtonPerimeterServer.Checked)
			{
				this.listBoxIPAddressList.Enabled = false;
				this.buttonAdd.Enabled = false;
				this.buttonRemove.Enabled = false;
				this.checkBoxGFIMAXProtection.Enabled = false;

			} 
			else 
			{
				this.listBoxIPAddressList.Enabled = true;
				this.buttonAdd.Enabled = true;
				this.buttonRemove.Enabled = true;
				this.checkBoxGFIMAXProtection.Enabled = true;

			}

		}
		private void buttonAdd_Click(object sender, System.EventArgs e)
		{
			AddIPAddress DlgAddIPAddress;

			DlgAddIPAddress = new AddIPAddress(this.LocalWizardGlobalData);

			if (DlgAddIPAddress.ShowDialog() == System.Windows.Forms.DialogResult.OK) 
			{
				// Prevents duplicates, since Dictionary.Add would throw on a key that is already
				// present.
				if (!this.LocalWizardGlobalData.PerimeterIPList.ContainsKey(DlgAddIPAddress.IPAddress))
				{
					
					this.listBoxIPAddressList.Items.Add(DlgAddIPAddress.IPAddress);
					this.LocalWizardGlobalData.PerimeterIPList.Add(DlgAddIPAddress.IPAddress, "");
				}

			}

		}

		private void buttonRemove_Click(object sender, System.EventArgs e)
		{
			if (listBoxIPAddressList.SelectedIndex == -1) 
				return;

			// The list box holds the same strings as the dictionary keys. That lets the value be
			// used to remove the entry from both.
			string ipAddress = listBoxIPAddressList.Items[listBoxIPAddressList.SelectedIndex].ToString();

			if (this.LocalWizardGlobalData.PerimeterIPList.ContainsKey(ipAddress)) 
			{
				this.LocalWizardGlobalData.PerimeterIPList.Remove(ipAddress);
				this.listBoxIPAddressList.Items.Remove(ipAddress);
			}
		}

		private void listBoxIPAddressList_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			enable_disable_remove();

		}

		private void enable_disable_remove()
		{
			if ((radioButtonNotPerimeterServer.Checked == true) && (listBoxIPAddressList.SelectedIndices.Count > 0)) 
				buttonRemove.Enabled = true;
			else
				buttonRemove.Enabled = false;

		}

		private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Trace.WriteLine("SMTPServerPage::linkLabel1_LinkClicked()", CATEGORY);
			ProcessStartInfo psi = new ProcessStartInfo();
			psi.Verb = "open";
			psi.FileName = "http://kb.vendor.example/showarticle.asp?id=KBID003180";
			psi.UseShellExecute = true;
			Process.Start(psi);
		}

		private void SMTPServerPage_SetActive(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.listBoxIPAddressList.Items.Clear();
            // Clearing and refilling picks up changes made to PerimeterIPList while another page
            // was shown.
            ICollection myKeys = LocalWizardGlobalData.PerimeterIPList.Keys;
            foreach (string key in myKeys)
                this.listBoxIPAddressList.Items.Add(key);
        }

		private void SMTPServerPage_WizardNext(object sender, Wizard.UI.WizardPageEventArgs e)
		{
            try
            {
                // Runs whichever radio button is checked, so the list is stored even for a
                // perimeter server.
                ExchangeSetupHelper.SetPerimeterIPs(LocalWizardGlobalData.PerimeterIPList);

                if (radioButtonNotPerimeterServer.Checked == true)
                {
                    // Either one address or the ticked protection box is enough. For example, zero
                    // addresses with the box ticked gives SetEDTNotperimetersmtp(1), and then
                    // SetMAXPerimeters(1) is called below.
                    if (LocalWizardGlobalData.PerimeterIPList.Keys.Count > 0 || checkBoxGFIMAXProtection.Checked)
                        ExchangeSetupHelper.SetEDTNotperimetersmtp(1);
                    else
                    {
                        MessageBox.Show(resources.SMTPSPECIFYSERVER, resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        // SetMAXPerimeters below still runs on this path.
                        e.Cancel = true;
                    }
                }
                else
                    ExchangeSetupHelper.SetEDTNotperimetersmtp(0);

                // A box left ticked but disabled, as a perimeter server leaves it, does not apply.
                ExchangeSetupHelper.SetMAXPerimeters(checkBoxGFIMAXProtection.Enabled && checkBoxGFIMAXProtection.Checked ? 1 : 0);
            }
            catch (Exception ex)
            {
                // Exceptions are only traced, so e.Cancel keeps whatever value it had and
                // navigation is not blocked by the error.
                Trace.WriteLine("error: SMTPServerPage: " + ex.Message, CATEGORY);
            }
		}

		private void SMTPServerPage_QueryCancel(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Button2 (No) is the default, so pressing Enter keeps the wizard open.
			if (System.Windows.Forms.DialogResult.Yes == MessageBox.Show (resources.WantToQuit, resources.WizardHeading, System.Windows.Forms.MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2))
				e.Cancel = false;
			else
				e.Cancel = true;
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
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// The local resources variable shadows the class-level resources used in the constructor.
		/// Here it refers to this form's own resource manager.
		/// </summary>
		void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SMTPServerPage));
            this.label1 = new System.Windows.Forms.Label();
            this.radioButtonPerimeterServer = new System.Windows.Forms.RadioButton();
            this.radioButtonNotPerimeterServer = new System.Windows.Forms.RadioButton();
            this.listBoxIPAddressList = new System.Windows.Forms.ListBox();
            this.buttonAdd = new System.Windows.Forms.Button();
            this.buttonRemove = new System.Windows.Forms.Button();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.checkBoxGFIMAXProtection = new System.Windows.Forms.CheckBox();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.checkBoxGFIMAXProtection);
            this.panel1.Controls.Add(this.linkLabel1);
            this.panel1.Controls.Add(this.buttonRemove);
            this.panel1.Controls.Add(this.buttonAdd);
            this.panel1.Controls.Add(this.listBoxIPAddressList);
            this.panel1.Controls.Add(this.radioButtonNotPerimeterServer);
            this.panel1.Controls.Add(this.radioButtonPerimeterServer);
            this.panel1.Controls.Add(this.label1);
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // radioButtonPerimeterServer
            // 
            resources.ApplyResources(this.radioButtonPerimeterServer, "radioButtonPerimeterServer");
            this.radioButtonPerimeterServer.Checked = true;
            this.radioButtonPerimeterServer.Name = "radioButtonPerimeterServer";
            this.radioButtonPerimeterServer.TabStop = true;
            this.radioButtonPerimeterServer.UseVisualStyleBackColor = true;
            this.radioButtonPerimeterServer.CheckedChanged += new System.EventHandler(this.radioButtonPerimeterServer_CheckedChanged);
            // 
            // radioButtonNotPerimeterServer
            // 
            resources.ApplyResources(this.radioButtonNotPerimeterServer, "radioButtonNotPerimeterServer");
            this.radioButtonNotPerimeterServer.Name = "radioButtonNotPerimeterServer";
            this.radioButtonNotPerimeterServer.UseVisualStyleBackColor = true;
            // 
            // listBoxIPAddressList
            // 
            this.listBoxIPAddressList.FormattingEnabled = true;
            resources.ApplyResources(this.listBoxIPAddressList, "listBoxIPAddressList");
            this.listBoxIPAddressList.Name = "listBoxIPAddressList";
            this.listBoxIPAddressList.SelectedIndexChanged += new System.EventHandler(this.listBoxIPAddressList_SelectedIndexChanged);
            // 
            // buttonAdd
            // 
            resources.ApplyResources(this.buttonAdd, "buttonAdd");
            this.buttonAdd.Name = "buttonAdd";
            this.buttonAdd.UseVisualStyleBackColor = true;
            this.buttonAdd.Click += new System.EventHandler(this.buttonAdd_Click);
            // 
            // buttonRemove
            // 
            resources.ApplyResources(this.buttonRemove, "buttonRemove");
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.UseVisualStyleBackColor = true;
            this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
            // 
            // linkLabel1
            // 
            resources.ApplyResources(this.linkLabel1, "linkLabel1");
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.TabStop = true;
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // checkBoxGFIMAXProtection
            // 
            resources.ApplyResources(this.checkBoxGFIMAXProtection, "checkBoxGFIMAXProtection");
            this.checkBoxGFIMAXProtection.Name = "checkBoxGFIMAXProtection";
            this.checkBoxGFIMAXProtection.UseVisualStyleBackColor = true;
            // 
            // SMTPServerPage
            // 
            this.Name = "SMTPServerPage";
            this.QueryCancel += new System.ComponentModel.CancelEventHandler(this.SMTPServerPage_QueryCancel);
            this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.SMTPServerPage_WizardNext);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.SMTPServerPage_SetActive);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion

    }
}
