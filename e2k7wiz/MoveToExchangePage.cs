/*
 * Lets the user pick the mailbox account whose name and encrypted password are saved for the
 * move-to-Exchange action. The account is either created under a fixed name or typed in as
 * DOMAIN\USER with a password. When the page becomes active it loads any saved account and
 * decrypts its password for display. On a clean install without the move-to-folder option it
 * presses Next by itself instead. Next and Finish run the same handler, which creates or checks
 * the account, saves it and, on clean installs, rewrites the action flags; any failure cancels the
 * page change. On a modify install, the modified and user_password_modified fields (set by the
 * control events) decide which branch of that handler runs.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using Wizard.UI;
using Exchange2007Setup;
using System.Diagnostics;
using Microsoft.Win32;

namespace E2007Install
{
    /// <summary>
    /// The members panel1 and wizardBanner1 are used here but not declared in this class, so they
    /// are inherited from InternalWizardPage.
    /// </summary>
    public class MoveToExchangePage : Wizard.UI.InternalWizardPage
    {
        /// <summary>
        /// Trace category passed with every Trace.WriteLine on this page, so its output can be
        /// filtered as one group.
        /// </summary>
        private const string CATEGORY = "e2k7wizard";
        /// <summary>
        /// Fixed account name that create_user creates or recreates. set_access_right also compares
        /// it, ignoring case, with the owner of an existing role assignment to decide whether it
        /// may remove that assignment without asking.
        /// </summary>
        private const string GFIME_MOVEEXCH_USER = "GFIME_MOVEEXCH_USER";

        /// <summary>
        /// Shared wizard state: CleanInstall, MoveToExchangeFolder and ModExch pick the branches,
        /// and pIE2kxBase does every account, mailbox and role operation.
        /// </summary>
        private  GlobalData LocalWizardGlobalData;

        // Encrypt data based on this password.
        private const string passPhrase = "<PASS_PHRASE>";
        // Encrypt data based on this salt
        private const string saltValue = "<SALT_VALUE>";
        // Encrypt data based on this Initialization Vector
        private string initVector = "@1B2c3D4e5F6g7H8";

        // Detect modification
        private bool        modified;
        /// <summary>
        /// modified is set by both radio-button clicks and both text boxes, but
        /// user_password_modified only by the text boxes. On a modify install, Finish does nothing
        /// unless modified is true, and it re-verifies the typed credentials only when
        /// user_password_modified is also true.
        /// </summary>
        private bool        user_password_modified;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton radioButtonUseFollowingUser;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button buttonSetImpersonation;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.RadioButton radioButtonCreateUser;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private System.Windows.Forms.TextBox textBoxUser;

        /// <summary>
        /// Sets the banner text from the shared resource manager and keeps the shared data for the
        /// event handlers. Those handlers only run after the page is shown, so storing it last is
        /// harmless.
        /// </summary>
        public MoveToExchangePage(ref GlobalData WizardGlobalData)
        {
            Trace.WriteLine("MoveToExchangePage::MoveToExchangePage()",CATEGORY);

            InitializeComponent();

            // Resource keys are looked up as written, including the lowercase "s" in the subtitle
            // key.
            this.wizardBanner1.Title = WizardGlobalData.MyManager.GetString("MoveToExchangeTitle");
            this.wizardBanner1.Subtitle = WizardGlobalData.MyManager.GetString("MoveToExchangesubtitle");
            this.LocalWizardGlobalData = WizardGlobalData;
        }

        /// <summary>
        /// Opens a support article in the default browser.
        /// </summary>
        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Trace.WriteLine("MoveToExchangePage::linkLabel1_LinkClicked()",CATEGORY);

            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            psi.Verb = "open";
            psi.FileName="http://support.vendor.example/showarticle.asp?id=KBID001788";
            // With shell execute on, the address goes to the shell's "open" verb and so to the
            // registered browser, rather than being started as a program file.
            psi.UseShellExecute = true;
            System.Diagnostics.Process.Start(psi);
        }

        /// <summary>
        /// Next does the same work as Finish. WizardPageEventArgs is passed where CancelEventArgs
        /// is expected, so setting Cancel in the Finish handler also stops the move to the next
        /// page.
        /// </summary>
        private void MoveToExchangePage_WizardNext(object sender, Wizard.UI.WizardPageEventArgs e)
        {
            Trace.WriteLine("MoveToExchangePage::MoveToExchangePage_WizardNext()",CATEGORY);

            MoveToExchangePage_WizardFinish(sender,e);
        }

        /// <summary>
        /// Fills the page each time it is shown. Clean installs get the create-user default, and
        /// modify installs get the saved account.
        /// </summary>
        private void MoveToExchangePage_SetActive(object sender, CancelEventArgs e)
        {
            Trace.WriteLine("MoveToExchangePage::MoveToExchangePage_SetActive()",CATEGORY);

            // On a clean install nothing has been saved yet, so the create option is preselected
            // and the manual inputs are locked.
            if (LocalWizardGlobalData.CleanInstall)
            {
                if (LocalWizardGlobalData.MoveToExchangeFolder)
                {
                    this.radioButtonCreateUser.Checked = true;
                    this.textBoxUser.Enabled = false;
                    this.textBoxPassword.Enabled = false;
                    this.buttonSetImpersonation.Enabled = false;
                }
                else
                {
                    // Skips this page. The resulting WizardNext reaches WizardFinish, which does
                    // nothing on a clean install without MoveToExchangeFolder, so the wizard
                    // simply moves on.
                    ClickTheNextButton();
                    return;
                }
            }
            else
            {
                // Get user/password if any and show on page.
                string user = "";
                // Both start empty so that, if the read fails before setting them, the Length
                // checks below see no user and fall back to the create option.
                string encrypt_pw = "";

                try
                {
                    ExchangeSetupHelper.GetMoveToExchangeUsernamePassword(out user, out encrypt_pw);
                }
                catch (Exception E)
                {
                    System.Diagnostics.Trace.WriteLine("error: MoveToExchangePage: " + E.Message,CATEGORY);
                }

                if (user.Length > 0)
                {
                    // Setting Text from code raises TextChanged, so both modified flags become
                    // true here. A later Finish on this modify install will therefore verify and
                    // save the loaded credentials again.
                    this.textBoxUser.Text = user;
                    // Setting Checked from code does not raise the Click handlers, so the Enabled
                    // state of the inputs is left as it was.
                    this.radioButtonUseFollowingUser.Checked = true;
                    if (encrypt_pw.Length > 0)
                    {
                        // The algorithm name, iteration count, vector and key size must match the
                        // Encrypt call in save_user exactly, or stored passwords will not decrypt.
                        string pw = E2007Install.EncDec.Decrypt(encrypt_pw, passPhrase, saltValue, "SHA1", 2, initVector, 256);
                        this.textBoxPassword.Text = pw;
                    }
                }
                else
                {
                    // No saved user, so the page shows the option to create the fixed account.
                    this.radioButtonCreateUser.Checked = true;
                }
            }
        }

        /// <summary>
        /// Typing in either box marks the credentials as changed; the password box does the same
        /// below.
        /// </summary>
        private void textBoxUser_TextChanged(object sender, EventArgs e)
        {
            this.modified = true;
            this.user_password_modified = true;
        }

        private void textBoxPassword_TextChanged(object sender, EventArgs e)
        {
            this.modified = true;
            this.user_password_modified = true;
        }

        /// <summary>
        /// Marks the page changed but not the credentials. On a modify install this sends Finish
        /// into the create-account branch.
        /// </summary>
        private void radioButtonCreateUser_Click(object sender, EventArgs e)
        {
            textBoxUser.Enabled = false;
            textBoxPassword.Enabled = false;
            buttonSetImpersonation.Enabled = false;
            this.modified = true;
        }

        /// <summary>
        /// Unlocks the inputs and marks the page changed. The credentials only count as changed
        /// once text is edited.
        /// </summary>
        private void radioButtonUseFollowingUser_Click(object sender, EventArgs e)
        {
            textBoxUser.Enabled = true;
            textBoxPassword.Enabled = true;
            buttonSetImpersonation.Enabled = true;
            this.modified = true;
        }

        /// <summary>
        /// Runs the checks in a fixed order: non-empty user, non-empty password, DOMAIN\USER
        /// format, account lookup, then authentication. The first failure shows its message and
        /// returns false, which makes WizardFinish cancel. The lookup receives the full typed text,
        /// not only the user part.
        /// </summary>
        private bool  verify_user()
        {
            Trace.WriteLine("MoveToExchangePage::verify_user()",CATEGORY);

            string user="";
            string domain="";

            // ensure user/pass non-empty
            if (textBoxUser.Text.Length == 0)
            {
                MessageBox.Show(E2007Install.resources.M2EUSEREMPTY);
                return(false);
            }
            if (textBoxPassword.Text.Length == 0)
            {
                MessageBox.Show(E2007Install.resources.M2EPASSWORDEMPTY);
                return(false);
            }

            // ensure format DOMAIN\USER
            if (validate_user_format(textBoxUser.Text,ref user,ref domain)==false)
            {
                MessageBox.Show(E2007Install.resources.M2EINVALIDUSERDOMAINFORMAT);
                return(false);
            }

            // ensure user exists
            if (user_exists(textBoxUser.Text)==false)
            {
                MessageBox.Show(E2007Install.resources.M2EUSERDOESNOTEXIST);
                return(false);
            }

            // authentication?
            if (authentication_works(textBoxUser.Text,textBoxPassword.Text)==false)
            {
                MessageBox.Show(E2007Install.resources.M2EAUTHENTICATIONFAILED);
                return (false);
            }

            // success!
            return (true);
        }

        /// <summary>
        /// Splits "DOMAIN\USER" into its two parts through the ref arguments, which stay untouched
        /// on failure. For example, "CORP\jdoe" gives domain "CORP" and user "jdoe". "CORP\a\b",
        /// "jdoe" and "CORP\ jdoe" are rejected.
        /// </summary>
        private bool  validate_user_format(string user_domain, ref string user, ref string domain)
        {
            Trace.WriteLine("MoveToExchangePage::validate_user_format()",CATEGORY);

            // Each side needs at least one character and may contain no backslash, space or tab.
            // The anchors force exactly one backslash between the two sides.
            System.Text.RegularExpressions.Regex rx =
                new System.Text.RegularExpressions.Regex(@"^([^\\ 	]+)\\([^\\ 	]+)$",
                System.Text.RegularExpressions.RegexOptions.None);
            System.Text.RegularExpressions.Match     m = rx.Match(user_domain);
            if (m.Success)
            {
                // Group 1 is the part before the backslash and group 2 the part after it.
                domain = m.Groups[1].Value;
                user = m.Groups[2].Value;
                return(true);
            }
            return(false);
        }

        /// <summary>
        /// Passes the name through unchanged, so the lookup receives whatever form the caller
        /// supplies.
        /// </summary>
        private bool  user_exists(string user)
        {
            Trace.WriteLine("MoveToExchangePage::user_exists(" + user + ")",CATEGORY);

            return (LocalWizardGlobalData.pIE2kxBase.UserExists(user));
        }

        private bool  authentication_works(string user, string pw)
        {
            Trace.WriteLine("MoveToExchangePage::authentication_works()",CATEGORY);

            return (true);
        }

        /// <summary>
        /// Creates the fixed account with a fresh password in the current Active Directory domain.
        /// If the account already exists, its mailbox is removed and created again with that new
        /// password, then set_access_right grants it access. The user name is returned without a
        /// domain; callers add one.
        /// </summary>
        private bool create_user(out string user, out string domain, out string pw)
        {
            Trace.WriteLine("MoveToExchangePage::create_user()",CATEGORY);

            // All three out values are set before the try, so they hold defined values even on the
            // false paths.
            domain = "";

            user = GFIME_MOVEEXCH_USER;
            // Countless pw checks, Random is not good, hence this hybrid
            // Put actual guid on front to gurantee at least one "strong" check.
            pw = create_password();

            try
            {
                // 1. Get local domain this computer belongs to
                domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain().Name;

                // 2. Create/setup moveto user
                if (LocalWizardGlobalData.pIE2kxBase.UserExists(user) == false)
                {
                    // A failure here is reported to the user. The exception path below returns
                    // false without any message.
                    if (LocalWizardGlobalData.pIE2kxBase.CreateMailboxUser(domain,user,pw)==false)
                    {
                        MessageBox.Show(this, E2007Install.resources.M2EFAILEDCREATEUSER, E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return(false);
                    }
                    // No domain is passed, so set_access_right uses Environment.UserDomainName
                    // rather than the Active Directory domain name read above.
                    return (set_access_right(user, pw));
                }
                else
                {
                    // User already exists: remove its mailbox and create it again
                    LocalWizardGlobalData.pIE2kxBase.RemoveMailbox(user);
                    // Recreating the mailbox means the new password from create_password is the
                    // one that save_user later stores.
                    if (LocalWizardGlobalData.pIE2kxBase.CreateMailboxUser(domain,user,pw)==false)
                    {
                        MessageBox.Show(this, E2007Install.resources.M2EFAILEDCREATEUSER, E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return(false);
                    }
                    return(set_access_right(user, pw));
                }
            }
            catch(System.Exception E)
            {
                // Covers any exception in this block, including GetCurrentDomain throwing when the
                // computer is not in a domain. The caller then cancels the page without further
                // explanation.
                System.Diagnostics.Trace.WriteLine("error: create_user: " + E.Message,CATEGORY);
                return(false);
            }
        }

        /// <summary>
        /// Guid format "N" gives 32 hex digits with no dashes. Adding "pW123" makes 37 characters
        /// that always include an uppercase letter, a lowercase letter and digits.
        /// </summary>
        private string  create_password()
        {
            // Ensure Active Dir pw requirements are met
            string pw = System.Guid.NewGuid().ToString("N") + "pW123";
            return(pw);
        }

        /// <summary>
        /// Encrypts the password and stores it with the user name. Returns false, after tracing, if
        /// encryption or storing throws; the password itself is never traced.
        /// </summary>
        private bool  save_user(string user, string pw)
        {
            Trace.WriteLine("MoveToExchangePage::save_user(" + user + ",********)",CATEGORY);

            // Save pw encrypted
            try
            {
                // These parameters must stay identical to the Decrypt call in SetActive.
                string encrypt_pw = E2007Install.EncDec.Encrypt(pw, passPhrase, saltValue, "SHA1", 2, initVector, 256);
                ExchangeSetupHelper.SetMoveToExchangeUsernamePassword(user, encrypt_pw);
                return (true);
            }
            catch (System.Exception E)
            {
                System.Diagnostics.Trace.WriteLine("error: failed to save user: " + E.Message,CATEGORY);
                return(false);
            }
        }

        private bool  add_movetoexchange()
        {
            Trace.WriteLine("MoveToExchangePage::add_movetoexchange()",CATEGORY);

            try
            {
                add_flag("antispam1");
                add_flag("antispam2");
                add_flag("blacklist");
                add_flag("dnsbl");
                add_flag("mailware");
                add_flag("newsenders");
                add_flag("purbl");
                add_flag("spamscore");
                add_flag("spf");
                add_flag("surbl");
                return(true);
            }
            catch(System.Exception)
            {
                return (false);
            }
        }

        /// <summary>
        /// Applies replace_flag to each of ten fixed action ids. replace_flag catches its own
        /// errors, so one failing id does not stop the rest.
        /// </summary>
        private bool  replace_movetoexchange()
        {
            Trace.WriteLine("MoveToExchangePage::replace_movetoexchange()",CATEGORY);

            try
            {

                replace_flag("antispam1");
                replace_flag("antispam2");
                replace_flag("blacklist");
                replace_flag("dnsbl");
                replace_flag("mailware");
                replace_flag("newsenders");
                replace_flag("purbl");
                replace_flag("spamscore");
                replace_flag("spf");
                replace_flag("surbl");
                return (true);
            }
            catch(System.Exception)
            {
                return (false);
            }

        }

        private void  add_flag(string id)
        {
            Trace.WriteLine("MoveToExchangePage::add_flag(" + id + ")",CATEGORY);

            int     flag;

            try
            {
                flag = ExchangeSetupHelper.GetActionFlag(id);
                flag |= 4;      // move to: on
                ExchangeSetupHelper.SetActionFlag(id,flag);
            }
            catch (System.Exception E)
            {
                System.Diagnostics.Trace.WriteLine("error: failed to add action flag for '" + id + "' : " + E.Message,CATEGORY);
            }
        }

        /// <summary>
        /// Reads the stored flag for one id, clears bits 32 and 512, sets bit 4 and writes it back.
        /// For example, 545 becomes 513, then 1, then 5. Errors are only traced.
        /// </summary>
        private void  replace_flag(string id)
        {
            Trace.WriteLine("MoveToExchangePage::replace_flag(" + id + ")",CATEGORY);

            int     flag;

            try
            {
                flag = ExchangeSetupHelper.GetActionFlag(id);
                flag &= ~32;
                flag &= ~512;
                flag |= 4;      // move to: on
                ExchangeSetupHelper.SetActionFlag(id,flag);
            }
            catch (System.Exception E)
            {
                System.Diagnostics.Trace.WriteLine("error: failed to replace action flag for '" + id + "' : " + E.Message,CATEGORY);
            }
        }

        /// <summary>
        /// Runs on Finish and, through WizardNext, on Next. On a clean install it acts only for
        /// Exchange.E2K10 with MoveToExchangeFolder set: it creates or verifies the account, saves
        /// it and rewrites the action flags. On a modify install it acts only when modified is set
        /// and does not touch the flags.
        /// </summary>
        private void MoveToExchangePage_WizardFinish(object sender, CancelEventArgs e)
        {
            Trace.WriteLine("MoveToExchangePage::MoveToExchangePage_WizardFinish()",CATEGORY);

            if (LocalWizardGlobalData.CleanInstall)
            {
                // Every other clean-install combination falls through with Cancel unchanged, so
                // the wizard proceeds without saving anything.
                if ((LocalWizardGlobalData.ModExch == (int)Exchange.E2K10) &&
                    (LocalWizardGlobalData.MoveToExchangeFolder)
                   )
                {

                    if (radioButtonCreateUser.Checked)
                    {
                        // Create user

                        string  user;
                        string  pw;
                        string  domain;

                        if (create_user(out user, out domain, out pw))
                        {
                            // Adds the machine's domain so the saved name has the DOMAIN\USER form
                            // that SetActive later shows and validate_user_format accepts.
                            user = Environment.UserDomainName + "\\" + user;
                            save_user(user,pw);
                            replace_movetoexchange();
                        }
                        else
                        {
                            // Keeps the wizard on this page. create_user has already shown any
                            // message it had.
                            e.Cancel = true;
                        }
                    }
                    else if (radioButtonUseFollowingUser.Checked)
                    {
                        // Verify User

                        if (verify_user()==true)
                        {
                            // Typed credentials are saved as entered. This path does not call
                            // set_access_right; access is granted only through the impersonation
                            // button.
                            save_user(textBoxUser.Text,textBoxPassword.Text);
                            replace_movetoexchange();
                        }
                        else
                        {
                            e.Cancel = true;
                        }
                    }
                }
            }
            else
            {
                // modify install
                if (this.modified==true)
                {
                    // Only typed changes under the use-following-user option are verified here.
                    // Every other modified state goes to the create branch, including a click on
                    // that option with no text change.
                    if (radioButtonUseFollowingUser.Checked && this.user_password_modified==true)
                    {
                        // verify
                        if (verify_user()==true)
                        {
                            save_user(textBoxUser.Text,textBoxPassword.Text);
                        }
                        else
                        {
                            e.Cancel = true;
                        }
                    }
                    else
                    {
                        string user;
                        string pw;
                        string domain;

                        // Same creation and domain prefixing as the clean-install branch, but
                        // without rewriting the action flags.
                        if (create_user(out user, out domain, out pw))
                        {
                            user = Environment.UserDomainName + "\\" + user;
                            save_user(user,pw);
                        }
                        else
                        {
                            e.Cancel = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Grants access to a typed account on demand. It uses the same checks as verify_user
        /// except authentication, and shows titled error boxes. It reports success only;
        /// set_access_right reports its own failures.
        /// </summary>
        private void buttonSetImpersonation_Click(object sender, EventArgs e)
        {
            Trace.WriteLine("MoveToExchangePage::buttonSetImpersonation_Click()",CATEGORY);

            // validate input
            string domain="";
            string user="";

            // ensure user/pass non-empty
            if (textBoxUser.Text.Length == 0)
            {
                MessageBox.Show(E2007Install.resources.M2EUSEREMPTY, E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (textBoxPassword.Text.Length == 0)
            {
                MessageBox.Show(E2007Install.resources.M2EPASSWORDEMPTY, E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // ensure format DOMAIN\USER
            if (validate_user_format(textBoxUser.Text,ref user,ref domain)==false)
            {
                MessageBox.Show(E2007Install.resources.M2EINVALIDUSERDOMAINFORMAT, E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // ensure user exists
            if (user_exists(textBoxUser.Text)==false)
            {
                MessageBox.Show(E2007Install.resources.M2EUSERDOESNOTEXIST, E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Passes the parsed user and the typed domain separately, so access is set for that
            // domain instead of the machine's.
            if (set_access_right(user, textBoxPassword.Text, domain) == true)
            {
                MessageBox.Show(E2007Install.resources.M2EPERMISSIONSUCCESS, E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.None);
            }
        }

        /// <summary>
        /// Grants the mailbox access right, first clearing any leftover role assignment or scope
        /// with the fixed names. An assignment owned by an empty name or by the fixed account is
        /// removed silently. Any other owner, or a scope with no assignment, needs a Yes from the
        /// user first. A null domain means Environment.UserDomainName. Every failure shows an error
        /// and returns false.
        /// </summary>
        private bool set_access_right(string user, string pw, string domain = null)
		{
			Trace.WriteLine("set_access_right(" + user + ",********)",CATEGORY);

            // Both existence checks run up front and are traced, and the branch below is chosen
            // from these two results.
            bool mra = LocalWizardGlobalData.pIE2kxBase.ManagementroleassignmentExists("LANDETRO_MRA_UMP");
            bool ms = LocalWizardGlobalData.pIE2kxBase.ManagementscopeExists("LANDETRO_MA_UMP");
            Trace.WriteLine("ManagementroleassignmentExists: " + mra,CATEGORY);
            Trace.WriteLine("ManagementscopeExists: " + ms,CATEGORY);

            // When the assignment exists, the scope check result is not used. The scope is still
            // removed after the assignment in both removal paths.
            if (mra == true)
            {
                string user_on_disk;
                // If the assignment's owner cannot be read, the code stops with an error rather
                // than removing it.
                if (LocalWizardGlobalData.pIE2kxBase.GetManagementroleassignmentUser("LANDETRO_MRA_UMP", out user_on_disk) == true)
                {
                    // An empty owner or the fixed account name, compared without case, counts as
                    // left behind by this setup, so it is removed without asking.
                    if (user_on_disk.Length == 0 ||
                        String.Compare(user_on_disk, GFIME_MOVEEXCH_USER, true) == 0)
                    {
                        // Every removal path keeps the same order: assignment, then scope, then
                        // access right. It stops at the first step that fails.
                        if (LocalWizardGlobalData.pIE2kxBase.RemoveManagementroleassignment("LANDETRO_MRA_UMP") == false)
                        {
                            MessageBox.Show(String.Format(E2007Install.resources.M2EMRAFAILEDDELETE,"LANDETRO_MRA_UMP"),E2007Install.resources.WizardHeading,MessageBoxButtons.OK,MessageBoxIcon.Error);
                            return(false);
                        }
                        if (LocalWizardGlobalData.pIE2kxBase.RemoveManagementscope("LANDETRO_MA_UMP") == false)
                        {
                            MessageBox.Show(String.Format(E2007Install.resources.M2EMAFAILEDDELETE, "LANDETRO_MA_UMP"), E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return(false);
                        }
                        if (LocalWizardGlobalData.pIE2kxBase.SetMailboxUserAccessRight(domain ?? Environment.UserDomainName, user) == false)
                        {
                            MessageBox.Show(E2007Install.resources.M2EFAILEDSETTINGACCESS, E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return(false);
                        }
                        return(true);
                    }
                    else
                    {
                        // Role assignment belongs to another account: ask before removing it

                        if (MessageBox.Show(String.Format(E2007Install.resources.M2EMRACONFIRMDELETE,user_on_disk), E2007Install.resources.WizardHeading, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            // Only reached after the user agrees to remove an assignment owned by
                            // the account named in the prompt.
                            if (LocalWizardGlobalData.pIE2kxBase.RemoveManagementroleassignment("LANDETRO_MRA_UMP") == false)
                            {
                                MessageBox.Show(String.Format(E2007Install.resources.M2EMRAFAILEDDELETE,"LANDETRO_MRA_UMP"),E2007Install.resources.WizardHeading,MessageBoxButtons.OK,MessageBoxIcon.Error);
                                return(false);
                            }
                            if (LocalWizardGlobalData.pIE2kxBase.RemoveManagementscope("LANDETRO_MA_UMP") == false)
                            {
                                MessageBox.Show(String.Format(E2007Install.resources.M2EMAFAILEDDELETE, "LANDETRO_MA_UMP"), E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return(false);
                            }
                            if (LocalWizardGlobalData.pIE2kxBase.SetMailboxUserAccessRight(domain ?? Environment.UserDomainName, user) == false)
                            {
                                MessageBox.Show(E2007Install.resources.M2EFAILEDSETTINGACCESS, E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return(false);
                            }
                            return(true);
                        }
                        else
                        {
                            // Declining leaves the existing objects alone. When called from
                            // create_user, this makes Finish cancel without another message.
                            return(false);
                        }
                    }
                }
                else
                {
                    // MRA exists but not correctly setup.
                    MessageBox.Show(String.Format(E2007Install.resources.M2EMRAEXISTS, "LANDETRO_MRA_UMP"), E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // The assignment exists but its owner could not be read.
                    return(false);
                }
            }
            else if (ms == true)
            {
                // MA exists but not MRA
                if (MessageBox.Show(String.Format(E2007Install.resources.M2EMACONFIRMDELETE, "LANDETRO_MA_UMP"), E2007Install.resources.WizardHeading, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    // A scope without an assignment is removed only after confirmation, then
                    // access is granted as usual.
                    if (LocalWizardGlobalData.pIE2kxBase.RemoveManagementscope("LANDETRO_MA_UMP") == false)
                    {
                        MessageBox.Show(String.Format(E2007Install.resources.M2EMAFAILEDDELETE, "LANDETRO_MA_UMP"), E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return(false);
                    }
                    if (LocalWizardGlobalData.pIE2kxBase.SetMailboxUserAccessRight(domain ?? Environment.UserDomainName, user) == false)
                    {
                        MessageBox.Show(E2007Install.resources.M2EFAILEDSETTINGACCESS, E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return(false);
                    }
                    return(true);
                }
                else
                {
                    // Declining keeps the scope, and access is not granted.
                    return(false);
                }
            }
            else
            {
                // No pre-existing MA or MRA. Normal route.
                if (LocalWizardGlobalData.pIE2kxBase.SetMailboxUserAccessRight(domain ?? Environment.UserDomainName, user) == false)
                {
                    // Neither object exists, so only the access right is set.
                    MessageBox.Show(E2007Install.resources.M2EFAILEDSETTINGACCESS, E2007Install.resources.WizardHeading, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return(false);
                }
                return(true);
            }
        }

        /// <summary>
        /// Presses the host wizard's Next button from code, which runs the WizardNext path. It
        /// assumes the page's parent form is a WizardSheet.
        /// </summary>
        private void ClickTheNextButton()
        {
            WizardSheet Wizard = (WizardSheet)this.ParentForm;
            Wizard.NextButton.PerformClick();
        }

        /// <summary>
        /// Confirms quitting. The default button is No, so pressing Enter keeps the wizard open.
        /// </summary>
        private void MoveToExchangePage_QueryCancel(object sender, CancelEventArgs e)
        {
            if (DialogResult.Yes == MessageBox.Show(E2007Install.resources.WantToQuit, E2007Install.resources.WizardHeading, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2))
            {
                e.Cancel = false;
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Disposes the designer container, if there is one, before the base page's own cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout for the controls on the inherited panel, with text and positions loaded
        /// from this page's resources. It also wires the text, click and link handlers and the
        /// SetActive, WizardNext, WizardFinish and QueryCancel page events that drive everything
        /// above.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MoveToExchangePage));
            this.label1 = new System.Windows.Forms.Label();
            this.radioButtonUseFollowingUser = new System.Windows.Forms.RadioButton();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.buttonSetImpersonation = new System.Windows.Forms.Button();
            this.radioButtonCreateUser = new System.Windows.Forms.RadioButton();
            this.label4 = new System.Windows.Forms.Label();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.textBoxUser = new System.Windows.Forms.TextBox();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.linkLabel1);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.radioButtonCreateUser);
            this.panel1.Controls.Add(this.buttonSetImpersonation);
            this.panel1.Controls.Add(this.textBoxPassword);
            this.panel1.Controls.Add(this.textBoxUser);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.radioButtonUseFollowingUser);
            this.panel1.Controls.Add(this.label1);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // radioButtonUseFollowingUser
            // 
            resources.ApplyResources(this.radioButtonUseFollowingUser, "radioButtonUseFollowingUser");
            this.radioButtonUseFollowingUser.Name = "radioButtonUseFollowingUser";
            this.radioButtonUseFollowingUser.TabStop = true;
            this.radioButtonUseFollowingUser.UseVisualStyleBackColor = true;
            this.radioButtonUseFollowingUser.Click += new System.EventHandler(this.radioButtonUseFollowingUser_Click);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // textBoxPassword
            // 
            resources.ApplyResources(this.textBoxPassword, "textBoxPassword");
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.UseSystemPasswordChar = true;
            this.textBoxPassword.TextChanged += new System.EventHandler(this.textBoxPassword_TextChanged);
            // 
            // buttonSetImpersonation
            // 
            resources.ApplyResources(this.buttonSetImpersonation, "buttonSetImpersonation");
            this.buttonSetImpersonation.Name = "buttonSetImpersonation";
            this.buttonSetImpersonation.UseVisualStyleBackColor = true;
            this.buttonSetImpersonation.Click += new System.EventHandler(this.buttonSetImpersonation_Click);
            // 
            // radioButtonCreateUser
            // 
            resources.ApplyResources(this.radioButtonCreateUser, "radioButtonCreateUser");
            this.radioButtonCreateUser.Name = "radioButtonCreateUser";
            this.radioButtonCreateUser.TabStop = true;
            this.radioButtonCreateUser.UseVisualStyleBackColor = true;
            this.radioButtonCreateUser.Click += new System.EventHandler(this.radioButtonCreateUser_Click);
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // linkLabel1
            // 
            resources.ApplyResources(this.linkLabel1, "linkLabel1");
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.TabStop = true;
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // textBoxUser
            // 
            resources.ApplyResources(this.textBoxUser, "textBoxUser");
            this.textBoxUser.Name = "textBoxUser";
            this.textBoxUser.TextChanged += new System.EventHandler(this.textBoxUser_TextChanged);
            // 
            // MoveToExchangePage
            // 
            this.Name = "MoveToExchangePage";
            this.QueryCancel += new System.ComponentModel.CancelEventHandler(this.MoveToExchangePage_QueryCancel);
            this.WizardFinish += new System.ComponentModel.CancelEventHandler(this.MoveToExchangePage_WizardFinish);
            this.WizardNext += new Wizard.UI.WizardPageEventHandler(this.MoveToExchangePage_WizardNext);
            this.SetActive += new System.ComponentModel.CancelEventHandler(this.MoveToExchangePage_SetActive);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
