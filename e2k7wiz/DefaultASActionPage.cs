/*
 * Wizard page where the user picks one default action for the check ids antispam1 through surbl
 * and supplies any detail that action needs. The list of actions and the preselected action both
 * come from GlobalData.ModExch and IsMailboxServer. Changing the selection shows only the controls
 * that belong to that action. On Next the input is validated and written through
 * ExchangeSetupHelper: one action flag applied to each check id, plus any folder or forward
 * address. GlobalData.MoveToExchangeFolder is then set. Quarantine also sets up an IIS virtual
 * directory, and Next may be routed straight to E2k7InstallationPage.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using Wizard.UI;
using Exchange2007Setup;
using System.IO;
using IISVirtualDirectory;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace E2007Install
{
    public partial class DefaultASActionPage : Wizard.UI.InternalWizardPage
    {
        const string CATEGORY = "e2k7wizard";
        GlobalData LocalWizardGlobalData = null;
        
        public DefaultASActionPage(GlobalData WizardGlobalData)
        {
            Trace.WriteLine ("DefaultASActionPage::DefaultASActionPage()", CATEGORY);
            InitializeComponent();
            wizardBanner1.Subtitle = resources.DefaultActionSubTitle;
            wizardBanner1.Title = resources.DefaultActionTitle;
                      
            this.LocalWizardGlobalData = WizardGlobalData;
            // Order matters here. The list must exist before set_default_action searches it.
            // update_action_ctrls runs while nothing is selected, so it only hides every optional
            // control. Setting SelectedIndex in set_default_action then raises
            // SelectedIndexChanged, which shows the controls for the preselected action.
            populate_action_list();
            update_action_ctrls(); 
            set_default_action();
        }

        /// <summary>
        /// Tests the same condition under which populate_action_list adds DASAMOVEEXCHANGESUB, so
        /// that item is found whenever it is listed; DASATAG is always listed. The -1 fallbacks
        /// select index 0, the quarantine item.
        /// </summary>
        private void set_default_action()
        {
            /* if install type is exchange, set default to mode to move on exchange
             */
            if (this.LocalWizardGlobalData.ModExch == 1 ||
                this.LocalWizardGlobalData.ModExch == 2 ||
                (this.LocalWizardGlobalData.ModExch == (int)Exchange.E2K7 && this.LocalWizardGlobalData.IsMailboxServer) ||
                (this.LocalWizardGlobalData.ModExch == (int)Exchange.E2K10 && this.LocalWizardGlobalData.IsMailboxServer))
            {                
                int idx = comboBoxDefaultAction.FindStringExact(resources.DASAMOVEEXCHANGESUB);
                comboBoxDefaultAction.SelectedIndex = (idx == -1) ? (0) : (idx);
            }
            /* otherwise set default action as tag in subject
             */
            else
            {
                int idx = comboBoxDefaultAction.FindStringExact(resources.DASATAG);
                comboBoxDefaultAction.SelectedIndex = (idx == -1) ? (0) : (idx);
            }
            
        }

        private void comboBoxDefaultAction_SelectedIndexChanged(object sender, EventArgs e)
        {
            update_action_ctrls();
        }

        /// <summary>
        /// Hides everything first, then reveals only the group for the selected item by comparing
        /// its text with the resource strings used to fill the list. DASATAG and
        /// DASAMOVEEXCHANGESUB have no extra controls, so they leave all of them hidden.
        /// </summary>
        private void update_action_ctrls()
        {
            disable_action_ctrls();                                   
            int idx = comboBoxDefaultAction.SelectedIndex;
            if (idx != -1)
            {
                if (comboBoxDefaultAction.Items[idx].ToString() == resources.DASAQUARANTINE)
                {
                    this.labelQuarantine1.Visible = true;
                    this.labelQuarantine2.Visible = true;
                    this.checkBoxQuarantineReport.Visible = true;
                }
                else if (comboBoxDefaultAction.Items[idx].ToString() == resources.DASAFORWARDEMAIL)
                {
                    this.labelForwardEmail.Visible = true;
                    this.textBoxForwardEmail.Visible = true;
                }
                else if (comboBoxDefaultAction.Items[idx].ToString() == resources.DASASAVEDISK)
                {
                    this.labelSaveDisk.Visible = true;
                    this.buttonSaveDiskSelectFolder.Visible = true;
                    this.textBoxSaveDiskFolder.Visible = true;
                }
                else if (comboBoxDefaultAction.Items[idx].ToString() == resources.DASAMOVEJUNK)
                {
                    this.labelMoveJunk.Visible = true;
                    this.pictureBoxMoveJunk.Visible = true;
                }
            }
        }

        /// <summary>
        /// Four actions are always offered, in this order, so index 0 is quarantine. Worked cases:
        /// ModExch 1 adds only DASAMOVEEXCHANGESUB. ModExch 2 adds DASAMOVEJUNK and
        /// DASAMOVEEXCHANGESUB. Exchange.E2K7 or E2K10, when different from 1 and 2, adds
        /// DASAMOVEJUNK, plus DASAMOVEEXCHANGESUB only when IsMailboxServer is true. Any other
        /// value adds neither.
        /// </summary>
        private void populate_action_list()
        {
            comboBoxDefaultAction.Items.Add(resources.DASAQUARANTINE);
            comboBoxDefaultAction.Items.Add(resources.DASAFORWARDEMAIL);
            comboBoxDefaultAction.Items.Add(resources.DASASAVEDISK);
            comboBoxDefaultAction.Items.Add(resources.DASATAG);

            /* do not prompt user for move to AS Junk Folder or Move to Exchange
             * folder if exchange not installed.
             */
            if (this.LocalWizardGlobalData.ModExch == 1 ||
                this.LocalWizardGlobalData.ModExch == 2 ||
                this.LocalWizardGlobalData.ModExch == (int)Exchange.E2K7 ||
                this.LocalWizardGlobalData.ModExch == (int)Exchange.E2K10)
            {
                if(this.LocalWizardGlobalData.ModExch != 1)
                    comboBoxDefaultAction.Items.Add(resources.DASAMOVEJUNK);
                
                if (((this.LocalWizardGlobalData.ModExch == (int)Exchange.E2K7 ||
                    this.LocalWizardGlobalData.ModExch == (int)Exchange.E2K10) &&
                    this.LocalWizardGlobalData.IsMailboxServer) ||
                    (this.LocalWizardGlobalData.ModExch == 1 ||
                    this.LocalWizardGlobalData.ModExch == 2))
                {
                    comboBoxDefaultAction.Items.Add(resources.DASAMOVEEXCHANGESUB);
                }
            }
        }

        /// <summary>
        /// Resets all ten optional controls to hidden; update_action_ctrls calls this first, so
        /// controls from an earlier selection never stay visible.
        /// </summary>
        private void disable_action_ctrls()
        {
            labelQuarantine1.Visible = false;
            labelQuarantine2.Visible = false;
            checkBoxQuarantineReport.Visible = false;
            labelSaveDisk.Visible = false;
            buttonSaveDiskSelectFolder.Visible = false;
            textBoxSaveDiskFolder.Visible = false;
            labelForwardEmail.Visible = false;
            textBoxForwardEmail.Visible = false;
            labelMoveJunk.Visible = false;
            pictureBoxMoveJunk.Visible = false;
        }

        /// <summary>
        /// Opens the dialog at the folder already typed. Only an OK result overwrites the text box,
        /// so cancelling keeps the earlier entry.
        /// </summary>
        private void buttonSaveDiskSelectFolder_Click(object sender, EventArgs e)
        {
            
            using FolderBrowserDialog dlg = new FolderBrowserDialog();
            dlg.SelectedPath = textBoxSaveDiskFolder.Text;
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                textBoxSaveDiskFolder.Text = dlg.SelectedPath;
            }
        }
        
        /// <summary>
        /// Each branch validates its input, writes its settings and sets MoveToExchangeFolder, and
        /// a failed check sets e.Cancel so the wizard stays on this page. With no selection nothing
        /// is written and no page routing is set.
        /// </summary>
        private void DefaultASActionPage_WizardNext(object sender, WizardPageEventArgs e)
        {
            try
            {
                
                int idx = comboBoxDefaultAction.SelectedIndex;
                if (idx != -1)
                {
                    if (comboBoxDefaultAction.Items[idx].ToString() == resources.DASAQUARANTINE)
                    {
                        // check_iis shows its own message when it fails, so this branch only has
                        // to cancel.
                        if (check_iis())
                        {
                            set_actionflag(2048, false);
                            LocalWizardGlobalData.MoveToExchangeFolder = false;                            
                            ExchangeSetupHelper.SetIsUserQuarEnabled(this.checkBoxQuarantineReport.Checked);
                        }
                        else
                        {
                            e.Cancel = true;
                        }
                    }
                    else if (comboBoxDefaultAction.Items[idx].ToString() == resources.DASAFORWARDEMAIL)
                    {
                        // The text is trimmed before both the check and the save, so surrounding
                        // spaces are dropped rather than refused.
                        if ((textBoxForwardEmail.Text.Trim().Length > 0)
                            && validate_email(textBoxForwardEmail.Text.Trim()))
                        {
                            set_actionflag(8, false);
                            set_forward_to_email(textBoxForwardEmail.Text.Trim());
                            LocalWizardGlobalData.MoveToExchangeFolder = false;
                        }
                        else
                        {
                            MessageBox.Show(resources.DASELECTVALIDEMAIL, resources.WizardHeading,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            e.Cancel = true;
                        }
                    }
                    else if (comboBoxDefaultAction.Items[idx].ToString() == resources.DASASAVEDISK)
                    {
                        DirectoryInfo di = null;
                        try
                        {
                            // The DirectoryInfo constructor throws on an empty or malformed path.
                            // That leaves di null, so the block below is skipped after the
                            // warning. A well-formed path that does not exist is refused by the
                            // Exists test instead.
                            di = new DirectoryInfo(textBoxSaveDiskFolder.Text.Trim());
                        }
                        catch (Exception)
                        {
                            MessageBox.Show(resources.DASELECTVALIDFOLDER, resources.WizardHeading,
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            e.Cancel = true;
                        }

                        if(di != null)
                        {
                            if (di.Exists)
                            {
                                set_actionflag(2, false);
                                // The trimmed text is stored, the same value that passed the
                                // Exists test.
                                set_move_to_folder(textBoxSaveDiskFolder.Text.Trim());
                                LocalWizardGlobalData.MoveToExchangeFolder = false;
                            }
                            else
                            {
                                MessageBox.Show(resources.DASELECTVALIDFOLDER, resources.WizardHeading,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                e.Cancel = true;
                            }
                        }
                    }
                    else if (comboBoxDefaultAction.Items[idx].ToString() == resources.DASAMOVEJUNK)
                    {
                        /* default value of newsenders action is only moveto junk folder
                         * hence explicitly ignore it in setting actionflag.
                         */
                        set_actionflag(16, true);
                        LocalWizardGlobalData.MoveToExchangeFolder = false;
                    }
                    else if (comboBoxDefaultAction.Items[idx].ToString() == resources.DASAMOVEEXCHANGESUB)
                    {
                        // This is the only branch that sets MoveToExchangeFolder to true, which is
                        // what can stop the jump below.
                        set_actionflag(1028, false);
                        LocalWizardGlobalData.MoveToExchangeFolder = true;
                    }
                    else if (comboBoxDefaultAction.Items[idx].ToString() == resources.DASATAG)
                    {
                        set_actionflag(544, false);
                        LocalWizardGlobalData.MoveToExchangeFolder = false;
                    }

                    /* Skip the expert options screen unless exchange 2007 or exchange 2010
                     * is used together with move to exchange folder.
                     */
                    if ((this.LocalWizardGlobalData.ModExch != (int)Exchange.E2K7 &&
                         this.LocalWizardGlobalData.ModExch != (int)Exchange.E2K10) ||
                        ((this.LocalWizardGlobalData.ModExch == (int)Exchange.E2K7 ||
                          this.LocalWizardGlobalData.ModExch == (int)Exchange.E2K10) &&
                        !LocalWizardGlobalData.MoveToExchangeFolder))
                    {
                        // The condition reduces to: jump unless ModExch is Exchange.E2K7 or E2K10
                        // and MoveToExchangeFolder is true. For example, ModExch 2 with
                        // DASAMOVEEXCHANGESUB still jumps, while E2K10 with the same action does
                        // not. If NewPage is left unset, the wizard takes its normal next page.
                        e.NewPage = "E2k7InstallationPage";
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("error: DefaultASActionPage: " + ex.Message, CATEGORY);
            }
        }

        /// <summary>
        /// Writes the same flag to each of ten check ids, or nine when ignore_newsenders skips
        /// newsenders. The flag numbers come from the branches of the Next handler.
        /// </summary>
        private void set_actionflag(int flag, bool ignore_newsenders)
        {
            ExchangeSetupHelper.SetActionFlag("antispam1", flag);
            ExchangeSetupHelper.SetActionFlag("antispam2", flag);
            ExchangeSetupHelper.SetActionFlag("blacklist", flag);
            ExchangeSetupHelper.SetActionFlag("dnsbl", flag);
            ExchangeSetupHelper.SetActionFlag("mailware", flag);
            if (ignore_newsenders == false)
            {
                ExchangeSetupHelper.SetActionFlag("newsenders", flag);
            }
            ExchangeSetupHelper.SetActionFlag("purbl", flag);
            ExchangeSetupHelper.SetActionFlag("spamscore", flag);
            ExchangeSetupHelper.SetActionFlag("spf", flag);
            ExchangeSetupHelper.SetActionFlag("surbl", flag);
        }

        /// <summary>
        /// Unlike set_actionflag, this always includes newsenders, so all ten ids get the folder.
        /// </summary>
        private void set_move_to_folder(string val)
        {
            ExchangeSetupHelper.SetMoveToFolder("antispam1", val);
            ExchangeSetupHelper.SetMoveToFolder("antispam2", val);
            ExchangeSetupHelper.SetMoveToFolder("blacklist", val);
            ExchangeSetupHelper.SetMoveToFolder("dnsbl", val);
            ExchangeSetupHelper.SetMoveToFolder("mailware", val);
            ExchangeSetupHelper.SetMoveToFolder("newsenders", val);
            ExchangeSetupHelper.SetMoveToFolder("purbl", val);
            ExchangeSetupHelper.SetMoveToFolder("spamscore", val);
            ExchangeSetupHelper.SetMoveToFolder("spf", val);
            ExchangeSetupHelper.SetMoveToFolder("surbl", val);
        }

        private void set_forward_to_email(string val)
        {
            /* for forward email settings, all actionid should copy to same email address
             * even if newsender may not have a email setting configured
             * its just for future additions so that it uses the same 
             * forward email setting
             */
            ExchangeSetupHelper.SetForwardToEmail("antispam1", val);
            ExchangeSetupHelper.SetForwardToEmail("antispam2", val);
            ExchangeSetupHelper.SetForwardToEmail("blacklist", val);
            ExchangeSetupHelper.SetForwardToEmail("dnsbl", val);
            ExchangeSetupHelper.SetForwardToEmail("mailware", val);
            ExchangeSetupHelper.SetForwardToEmail("newsenders", val);
            ExchangeSetupHelper.SetForwardToEmail("purbl", val);
            ExchangeSetupHelper.SetForwardToEmail("spamscore", val);
            ExchangeSetupHelper.SetForwardToEmail("spf", val);
            ExchangeSetupHelper.SetForwardToEmail("surbl", val);
        }

        private void DefaultASActionPage_QueryCancel(object sender, CancelEventArgs e)
        {
            // No is the default button, so pressing Enter keeps the wizard open; only an explicit
            // Yes lets it close.
            if (DialogResult.Yes == MessageBox.Show(resources.WantToQuit, resources.WizardHeading,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2))
                e.Cancel = false;
            else
                e.Cancel = true;
        }

        /// <summary>
        /// Returns true only once the SpamQuarantine virtual directory exists on site 1, either
        /// because it was found or because it was just created. Both of those paths record site id
        /// 1 and the quarantine URL. Each false return has already shown a message, so the caller
        /// only cancels.
        /// </summary>
        private bool check_iis()
        {
            IISVirDir iis = new IISVirDir();
            if (iis.isIISInstalled())
            {
                string err_output;
                string iiswww_url;
                if (!iis.VirtualDirExists(1, "SpamQuarantine"))
                {
                    // The physical folder is ProductPath combined with Quarantine and wwwroot;
                    // err_output carries the failure text that is traced below.
                    if (iis.CreateVirtualDirectory(1, "SpamQuarantine", System.IO.Path.Combine(LocalWizardGlobalData.ProductPath, "Quarantine", "wwwroot"), out err_output))
                    {
                        Trace.WriteLine("Microsoft IIS WWW virtual directory created", CATEGORY);
                        ExchangeSetupHelper.SetQuarSiteId(1);
                        iis.getSiteIdURL(1, out iiswww_url);
                        // The stored URL is the site URL with SpamQuarantine added between
                        // slashes, so a site URL U becomes U/SpamQuarantine/ with a trailing
                        // slash.
                        iiswww_url += "/";
                        iiswww_url += "SpamQuarantine";
                        iiswww_url += "/";
                        ExchangeSetupHelper.SetQuarURL(1, iiswww_url);
                        return true;
                    }

                    else
                    {
                        Trace.WriteLine("error: failed to create IIS virtual directory: " + err_output, CATEGORY);
                        MessageBox.Show(resources.DAVDIRFAILED,resources.WizardHeading);
                        return false;
                    }
                }
                else
                {
                    Trace.WriteLine("Microsoft IIS WWW virtual directory already exists", CATEGORY);
                    ExchangeSetupHelper.SetQuarSiteId(1);
                    string iisdefaultwww_url;
                    iis.getSiteIdURL(1, out iisdefaultwww_url);
                    iisdefaultwww_url += "/";
                    iisdefaultwww_url += "SpamQuarantine";
                    iisdefaultwww_url += "/";
                    ExchangeSetupHelper.SetQuarURL(1, iisdefaultwww_url);
                    return true;
                }
            }
            else
            {
                Trace.WriteLine("error: Microsoft IIS WWW not installed", CATEGORY);
                MessageBox.Show(resources.DANOIIS,resources.WizardHeading);
                return false;
            }
        }

        /// <summary>
        /// The whole string must be one "x@y" with no spaces, so "a b@c d" is refused.
        /// </summary>
        private bool validate_email(string s)
        {
            // Anchored at both ends, so the whole string must match: at least one character that
            // is neither a space nor @, one @, then the same again. For example, a@b passes, a@b@c
            // fails on the second @, and @b fails because the left part is empty.
            Regex validate_email_regex = new Regex(@"^[^@\s]+@[^@\s]+$");
            return validate_email_regex.IsMatch(s);
        }
    }
}
