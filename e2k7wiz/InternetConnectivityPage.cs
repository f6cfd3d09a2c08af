/*
 * Lets the user choose between a direct internet connection and a proxy, and saves that choice
 * through ExchangeSetupHelper.SetProxySettings when Next is pressed. The proxy details live in one
 * ProxySettings instance, which is handed to the configure dialog and read by WizardNext. The
 * configure button is enabled only while the proxy option is selected, and the direct radio
 * button's CheckedChanged handler keeps it in step.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Wizard.UI;
using Exchange2007Setup;
using System.Diagnostics;
using System.Security.Cryptography;
using LANDETROCryptoStub;

namespace E2007Install
{
    public class InternetConnectivityPage : InternalWizardPage
    {
        const string CATEGORY = "e2k7wizard";
        private	GlobalData	LocalWizardGlobalData = null;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.RadioButton radioButtonConnectProxy;
        private System.Windows.Forms.RadioButton radioButtonConnectDirect;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonConfigureProxy;

        /// <summary>
        /// Starts with an empty address, port 8080 and no credentials; in proxy mode the empty
        /// address blocks Next until the dialog supplies one.
        /// </summary>
        private ProxySettings proxysettings = new ProxySettings();
		
        public	InternetConnectivityPage(GlobalData WizardGlobalData)
		{
			Trace.WriteLine("InternetConnectivityPage::InternetConnectivityPage()", CATEGORY);

            InitializeComponent();
            wizardBanner1.Subtitle = resources.ConnectivitySubTitle;
            wizardBanner1.Title = resources.ConnectivityTitle;
            LocalWizardGlobalData = WizardGlobalData;

            // InitializeComponent checks the direct option, so this call leaves the configure
            // button disabled at first.
            enable_disable_proxy_button();
		}

        private void InternetConnectivityPage_WizardNext(object sender, WizardPageEventArgs e)
        {
            try
            {
                // Direct mode turns proxy use off and passes an empty address, port 8080, no
                // credentials and type 0.
                if (this.radioButtonConnectDirect.Checked) // connect directly
                {
                    ExchangeSetupHelper.SetProxySettings(
                            false, "", 8080, false, "", "", 0);                   
                }
                else
                {
                    // Proxy mode needs an address. The password goes through SimpleEncrypt before
                    // it is passed on; the other fields are passed as entered.
                    if (proxysettings.address.Length > 0)
                    {
                        ExchangeSetupHelper.SetProxySettings(
                                                            true,
                                                            proxysettings.address,
                                                            proxysettings.port,
                                                            proxysettings.use_credentials,
                                                            proxysettings.username,
                                                            LANDETROCrypto.SimpleEncrypt("PROXY_KEY_PLACEHOLDER", proxysettings.password),
                                                            proxysettings.type);
                    }
                    else
                    {
                        MessageBox.Show(resources.PRXCONFIGURESERVER,
                                        resources.WizardHeading,
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Warning);

                        e.Cancel = true; // disallow "next" pressing
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is only traced, and Cancel is not set, so navigation still goes
                // ahead.
                Trace.WriteLine("error: InternetConnectivityPage: " + ex.Message, CATEGORY);
            }
        }

        /// <summary>
        /// The dialog receives the page's proxysettings object, and the using declaration disposes
        /// the form after it closes.
        /// </summary>
        private void buttonConfigureProxy_Click(object sender, EventArgs e)
        {
            using ProxySettingsFrm pxysettingsfrm = new ProxySettingsFrm(this.proxysettings);
            pxysettingsfrm.ShowDialog();
        }

        /// <summary>
        /// Only the direct button is wired; both radio buttons sit in the same panel, so checking
        /// one clears the other and this handler fires either way.
        /// </summary>
        private void radioButtonConnectDirect_CheckedChanged(object sender, EventArgs e)
        {
            enable_disable_proxy_button();
        }

        private void enable_disable_proxy_button()
        {
            if (radioButtonConnectDirect.Checked)
            {
                buttonConfigureProxy.Enabled = false;
            }
            else
            {
                buttonConfigureProxy.Enabled = true;
            }
        }

        private void InternetConnectivityPage_QueryCancel(object sender, CancelEventArgs e)
        {
            if (System.Windows.Forms.DialogResult.Yes == MessageBox.Show(resources.WantToQuit, resources.WizardHeading,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2))
            {
                e.Cancel = false;
            }
            else
            {
                e.Cancel = true;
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

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(InternetConnectivityPage));
            this.label1 = new System.Windows.Forms.Label();
            this.radioButtonConnectDirect = new System.Windows.Forms.RadioButton();
            this.radioButtonConnectProxy = new System.Windows.Forms.RadioButton();
            this.buttonConfigureProxy = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.buttonConfigureProxy);
            this.panel1.Controls.Add(this.radioButtonConnectProxy);
            this.panel1.Controls.Add(this.radioButtonConnectDirect);
            this.panel1.Controls.Add(this.label1);
            // 
            // label1
            // 
            componentResourceManager.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // radioButtonConnectDirect
            // 
            componentResourceManager.ApplyResources(this.radioButtonConnectDirect, "radioButtonConnectDirect");
            this.radioButtonConnectDirect.Checked = true;
            this.radioButtonConnectDirect.Name = "radioButtonConnectDirect";
            this.radioButtonConnectDirect.TabStop = true;
            this.radioButtonConnectDirect.UseVisualStyleBackColor = true;
            this.radioButtonConnectDirect.CheckedChanged += new System.EventHandler(this.radioButtonConnectDirect_CheckedChanged);
            // 
            // radioButtonConnectProxy
            // 
            componentResourceManager.ApplyResources(this.radioButtonConnectProxy, "radioButtonConnectProxy");
            this.radioButtonConnectProxy.Name = "radioButtonConnectProxy";
            this.radioButtonConnectProxy.UseVisualStyleBackColor = true;
            // 
            // buttonConfigureProxy
            // 
            componentResourceManager.ApplyResources(this.buttonConfigureProxy, "buttonConfigureProxy");
            this.buttonConfigureProxy.Name = "buttonConfigureProxy";
            this.buttonConfigureProxy.UseVisualStyleBackColor = true;
            this.buttonConfigureProxy.Click += new System.EventHandler(this.buttonConfigureProxy_Click);
            // 
            // InternetConnectivityPage
            // 
            this.Name = "InternetConnectivityPage";
            this.QueryCancel += new System.ComponentModel.CancelEventHandler(this.InternetConnectivityPage_QueryCancel);
            this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.InternetConnectivityPage_WizardNext);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

	}


    /// <summary>
    /// Holds the proxy choice as plain fields; type is passed to SetProxySettings unchanged.
    /// </summary>
    public class ProxySettings
    {
        public bool use_credentials = false;
        public string address = "";
        public int port = 8080;
        public string username = "";
        public string password = "";
        public int type = 0;
    }

}
