namespace E2007Install
{
    partial class DNSServerPage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resourceManager = new System.ComponentModel.ComponentResourceManager(typeof(DNSServerPage));
            this.radioButtonDSNUseSame = new System.Windows.Forms.RadioButton();
            this.radioButtonDNSUserAlternate = new System.Windows.Forms.RadioButton();
            this.textBoxDNSServer = new System.Windows.Forms.TextBox();
            this.buttonTestDNSServer = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.buttonTestDNSServer);
            this.panel1.Controls.Add(this.textBoxDNSServer);
            this.panel1.Controls.Add(this.radioButtonDNSUserAlternate);
            this.panel1.Controls.Add(this.radioButtonDSNUseSame);
            // 
            // radioButtonDSNUseSame
            // 
            resourceManager.ApplyResources(this.radioButtonDSNUseSame, "radioButtonDSNUseSame");
            this.radioButtonDSNUseSame.Checked = true;
            this.radioButtonDSNUseSame.Name = "radioButtonDSNUseSame";
            this.radioButtonDSNUseSame.TabStop = true;
            this.radioButtonDSNUseSame.UseVisualStyleBackColor = true;
            this.radioButtonDSNUseSame.CheckedChanged += new System.EventHandler(this.radioButtonDSNUseSame_CheckedChanged);
            // 
            // radioButtonDNSUserAlternate
            // 
            resourceManager.ApplyResources(this.radioButtonDNSUserAlternate, "radioButtonDNSUserAlternate");
            this.radioButtonDNSUserAlternate.Name = "radioButtonDNSUserAlternate";
            this.radioButtonDNSUserAlternate.UseVisualStyleBackColor = true;
            // 
            // textBoxDNSServer
            // 
            resourceManager.ApplyResources(this.textBoxDNSServer, "textBoxDNSServer");
            this.textBoxDNSServer.Name = "textBoxDNSServer";
            // 
            // buttonTestDNSServer
            // 
            resourceManager.ApplyResources(this.buttonTestDNSServer, "buttonTestDNSServer");
            this.buttonTestDNSServer.Name = "buttonTestDNSServer";
            this.buttonTestDNSServer.UseVisualStyleBackColor = true;
            this.buttonTestDNSServer.Click += new System.EventHandler(this.buttonTestDNSServer_Click);
            // 
            // label1
            // 
            resourceManager.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // DNSServerPage
            // 
            this.Name = "DNSServerPage";
            this.QueryCancel += new System.ComponentModel.CancelEventHandler(this.DNSServerPage_QueryCancel);
            this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.DNSServerPage_WizardNext);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.DNSServerPage_SetActive);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.RadioButton radioButtonDSNUseSame;
        private System.Windows.Forms.Button buttonTestDNSServer;
        private System.Windows.Forms.TextBox textBoxDNSServer;
        private System.Windows.Forms.RadioButton radioButtonDNSUserAlternate;
        private System.Windows.Forms.Label label1;
    }
}
