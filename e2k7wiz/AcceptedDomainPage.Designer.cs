namespace E2007Install
{
    partial class AcceptedDomainPage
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

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AcceptedDomainPage));
            this.listBoxAcceptedDomain = new System.Windows.Forms.ListBox();
            this.buttonAddDomain = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonRemoveDomain = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.buttonRemoveDomain);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.buttonAddDomain);
            this.panel1.Controls.Add(this.listBoxAcceptedDomain);
            // 
            // listBoxAcceptedDomain
            // 
            this.listBoxAcceptedDomain.FormattingEnabled = true;
            resources.ApplyResources(this.listBoxAcceptedDomain, "listBoxAcceptedDomain");
            this.listBoxAcceptedDomain.Name = "listBoxAcceptedDomain";
            this.listBoxAcceptedDomain.SelectedIndexChanged += new System.EventHandler(this.listBoxAcceptedDomain_SelectedIndexChanged);
            // 
            // buttonAddDomain
            // 
            resources.ApplyResources(this.buttonAddDomain, "buttonAddDomain");
            this.buttonAddDomain.Name = "buttonAddDomain";
            this.buttonAddDomain.UseVisualStyleBackColor = true;
            this.buttonAddDomain.Click += new System.EventHandler(this.buttonAddDomain_Click);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // buttonRemoveDomain
            // 
            resources.ApplyResources(this.buttonRemoveDomain, "buttonRemoveDomain");
            this.buttonRemoveDomain.Name = "buttonRemoveDomain";
            this.buttonRemoveDomain.UseVisualStyleBackColor = true;
            this.buttonRemoveDomain.Click += new System.EventHandler(this.buttonRemoveDomain_Click);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // AcceptedDomainPage
            // 
            this.Name = "AcceptedDomainPage";
            this.QueryCancel += new System.ComponentModel.CancelEventHandler(this.AcceptedDomainPage_QueryCancel);
            this.WizardBack += new Wizard.UI.WizardPageEventHandler(this.AcceptedDomainPage_WizardBack);
            this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.AcceptedDomainPage_WizardNext);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.AcceptedDomainPage_SetActive);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ListBox listBoxAcceptedDomain;
        private System.Windows.Forms.Button buttonAddDomain;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonRemoveDomain;
        private System.Windows.Forms.Label label2;
    }
}
