/*
 * Runs the quarantine search page: Page_Init localizes the controls and asks ADHelper whether the
 * user is a quarantine admin, which decides the form layout and how the search is built. Page_Load
 * gets the remote IQuar proxy, cached in session, disposes any snapshot left in session and, on
 * the first request, shows quarantine statistics to admins. btnSearch_Click turns the form into
 * recipient filters and other filters, stores them with some flags in session and redirects to
 * quarresult.aspx. Every failure goes through ErrorLog, which puts a code and message in session
 * and redirects to error.aspx.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using Telerik.Web.UI;
using LANDETRO.Common.Web;
using LANDETRO.Common.Web.Localization;
using SelraNix.Web.Quarantine.Helpers;
using SelraNix.ML.Quar;
using System.Collections.Generic;
using System.DirectoryServices;


public partial class _default : System.Web.UI.Page
{
    #region Member vars

    /// <summary>
    /// Trace category passed with every FileLog message.
    /// </summary>
    const string CATEGORY = "QuarWeb";
    /// <summary>
    /// Session key under which the remote IQuar proxy is cached, so later requests in the same
    /// session reuse it instead of creating a new one.
    /// </summary>
    const string QUAR_OBJ = "IQUAR_OBJECT";
    /// <summary>
    /// Session key for a disposable object; Page_Load disposes and clears whatever is stored there.
    /// </summary>
    const string QUAR_SNP = "IQUAR_SNAPSHOT";

    /// <summary>
    /// Set by LoadQuarObject during Page_Load and still null during Page_Init; btnSearch_Click and
    /// DisplayQuarInfo rely on it being set.
    /// </summary>
    private IQuar m_quar;
    /// <summary>
    /// Created in InitControls and used for the admin check, the domain and remoting state, and
    /// alias lookups in GetFiltersRecpsWithEmail.
    /// </summary>
    private ADHelper m_adh;
    /// <summary>
    /// Computed again on every request in InitControls, so every handler later in the same request
    /// sees the same value; it stays false if InitControls fails before setting it.
    /// </summary>
    private bool m_bUserIsQuarAdmin;

    #endregion

    #region Event Handlers

    protected void Page_Init()
    {
        if (!this.IsPostBack)
        {
            // Only the first, non-postback request writes this separator, so postbacks do not
            // repeat it in the trace.
            FileLog("---------- default.aspx.cs ----------");
        }
        ((ISupportInitialize)this.StringsProvider1).BeginInit();
        ((ISupportInitialize)this.StringsProvider1).EndInit();

        // This must run in Page_Init because it sets m_bUserIsQuarAdmin, which the load, click and
        // PreRender handlers read later in the same request.
        InitControls();
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            // A false result means ErrorLog has already redirected to error.aspx, so nothing else
            // on the page runs.
            if (LoadQuarObject())
            {
                // This runs on every load of this page, postbacks included, so an object stored
                // under the snapshot key never outlives a return to the search page.
                if (Session[QUAR_SNP] != null)
                {
                    IDisposable disp = (IDisposable)Session[QUAR_SNP];
                    disp.Dispose();
                    // The key is cleared after disposal so a later load does not dispose the same
                    // object twice.
                    Session[QUAR_SNP] = null;
                }

                // Statistics are fetched only on the first request and not on postbacks.
                if (!IsPostBack)
                {
                    DisplayQuarInfo();
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception here becomes code D12 and a redirect to error.aspx.
            ErrorLog("D12", ex);
        }
    }

    protected void btnSearch_Click(object sender, EventArgs e)
    {
        try
        {
            // A failed validation returns before any session key is touched, so the previous
            // search's settings stay as they were.
            if (!Page.IsValid)
            {
                return;
            }

            FileLog("_default:Search invoked");

            // Null means no recipient restriction; filters_others collects the sender, spam
            // module, date range and subject filters.
            Filter[] filters_recps_with_email = null;
            List<Filter> filters_others = new List<Filter>(4);
            string userId;
            string address;
            // Set to true only in the admin SendOrRecp branch when an address was entered, and
            // stored under SEND_OR_RECP with the filters.
            bool bSendOrRecp = false;
            // Cleared at the start of each search so the flag from an earlier search is not
            // carried over.
            Session["NO_QUARITEMS_FOUND"] = null;

            // Non-admins can only search their own addresses: passing null makes the recipient
            // filters come from the logged-in user's addresses.
            if (!m_bUserIsQuarAdmin)   //non Quarantine Admin
            {
                //Recipients
                filters_recps_with_email = GetFiltersRecpsWithEmail(null);
                // Null means none of the user's addresses resolved to a quarantine user id. The
                // sender text is then ignored, but the redirect to the results page still happens.
                if (filters_recps_with_email == null)
                {
                    Session["NO_QUARITEMS_FOUND"] = true;   //no items found for logged-in emaill addresses
                }
                else
                {
                    //Sender
                    address = txtSenderOnly.Text.Trim().ToLower();
                    if (!String.IsNullOrEmpty(address))
                    {
                        filters_others.Add(new Filter("itemsender", address, address));
                        FileLog("Sender [" + address + "] search chosen (non-QuarAdmin)");
                    }
                }
            }
            else   //Quarantine Admin
            {
                // The dropdown value decides how txtSendRecp is read; "Any" matches no case here,
                // so it adds no address filter.
                switch (ddlSenderRecp.SelectedValue)
                {
                    case "Send":   //Sender only
                        address = txtSendRecp.Text.Trim().ToLower();
                        if (!String.IsNullOrEmpty(address))
                        {
                            filters_others.Add(new Filter("itemsender", address, address));
                            FileLog("Sender [" + address + "] search chosen (QuarAdmin)");
                        }
                        break;

                    case "Recp":   //Recipient only
                        string recipient = txtSendRecp.Text.Trim().ToLower();
                        if (!String.IsNullOrEmpty(recipient))
                        {
                            // With aliases, every address that AD links to the entered one becomes
                            // a recipient filter; without aliases, only the entered address is
                            // used.
                            if (chkIncludeAliases.Checked)
                            {
                                filters_recps_with_email = GetFiltersRecpsWithEmail(recipient);
                                FileLog(String.Format("Recipient [{0}] search chosen (including aliases)",
                                    recipient));
                            }
                            else
                            {
                                // Unlike the SendOrRecp branch, an empty or null user id is not
                                // checked here, and the filter is built with whatever GetUserId
                                // returned.
                                userId = m_quar.GetUserId(recipient);
                                filters_recps_with_email = new Filter[1];
                                filters_recps_with_email[0] = new Filter("itemuser", userId, recipient);

                                FileLog(String.Format("Recipient [{0},{1}] search chosen",
                                    recipient, userId));
                            }
                        }
                        break;

                    // An address is searched both as recipient, when it resolves to a user, and
                    // always as sender.
                    case "SendOrRecp":   //Sender OR Recipient
                        address = txtSendRecp.Text.Trim().ToLower();
                        if (!String.IsNullOrEmpty(address))
                        {
                            if (chkIncludeAliases.Checked)
                            {
                                filters_recps_with_email = GetFiltersRecpsWithEmail(address);
                                FileLog(String.Format("Sender OR Recipient [{0}] search chosen (including aliases)",
                                    address));
                            }
                            else
                            {
                                userId = m_quar.GetUserId(address);
                                // If the address has no quarantine user id, no recipient filter is
                                // added and only the sender filter below remains.
                                if (!String.IsNullOrEmpty(userId))
                                {
                                    filters_recps_with_email = new Filter[1];
                                    filters_recps_with_email[0] = new Filter("itemuser", userId, address);

                                    FileLog(String.Format("Sender [{0}] OR Recipient [{1}] search chosen",
                                        address, userId));
                                }
                                else
                                {
                                    FileLog(String.Format("Sender [{0}] search ONLY because recipient does not exist",
                                        address));
                                }
                            }

                            // The sender filter is added whether or not recipient resolution
                            // produced filters.
                            filters_others.Add(new Filter("itemsender", address, address));
                            bSendOrRecp = true;
                        }
                        break;
                }
            }

            //Spam Filter
            if (ddlSpamFilter.SelectedIndex > 0)
            {
                // Index 0 is the preselected no-filter entry. The module id is the selected index
                // as text, not the item's value, so the third entry (index 2) gives "2" and the id
                // depends on the order of Lists.SpamFilterSearch.
                string spamFilterId = Convert.ToString(ddlSpamFilter.SelectedIndex);
                string spamFilterName = ddlSpamFilter.SelectedItem.Text;
                filters_others.Add(new Filter("itemmodule", spamFilterId, spamFilterId));

                FileLog(String.Format("Spam filter [{0},{1}] search chosen",
                    spamFilterId, spamFilterName));
            }

            //Date and time
            if (ddlDateTime.SelectedIndex > 0)
            {
                // Index 0 means no date filter. The preset ranges end at the current local time;
                // for example, Last7Days gives from = now minus 7 days and to = now.
                DateTime dt_from, dt_to;

                switch (ddlDateTime.SelectedValue)
                {
                    case "Last24Hours":
                        dt_to = DateTime.Now;
                        dt_from = dt_to.AddDays(-1);
                        break;

                    case "Last7Days":
                        dt_to = DateTime.Now;
                        dt_from = dt_to.AddDays(-7);
                        break;

                    case "Last30Days":
                        dt_to = DateTime.Now;
                        dt_from = dt_to.AddDays(-30);
                        break;

                    case "CustomDateRange":
                        // A picker with no selection yields DateTime.MinValue through
                        // GetValueOrDefault, and nothing checks that the start is before the end.
                        dt_from = this.RadDateTimePicker1.SelectedDate.GetValueOrDefault();
                        dt_to = this.RadDateTimePicker2.SelectedDate.GetValueOrDefault();
                        break;

                    default:
                        // An unrecognized value falls back to the last 24 hours.
                        dt_to = DateTime.Now;
                        dt_from = dt_to.AddDays(-1);
                        break;
                }

                // The "s" format writes the sortable form yyyy-MM-ddTHH:mm:ss with no time zone,
                // so the local times are passed as they are.
                filters_others.Add(new Filter("itemdtrec", dt_from.ToString("s"), dt_to.ToString("s")));

                FileLog(String.Format("<{0}> datetime [{1},{2}] search chosen",
                    ddlDateTime.SelectedValue, dt_from.ToString(), dt_to.ToString()));
            }

            //Subject
            if (!String.IsNullOrEmpty(txtTextSubject.Text))
            {
                // The emptiness check uses the untrimmed text, so input made only of spaces
                // becomes a bare "*". Otherwise "invoice " becomes "invoice*".
                string subject = txtTextSubject.Text.Trim() + "*";
                filters_others.Add(new Filter("itemsubject", subject, subject));

                FileLog("Subject [" + subject + "] search chosen");
            }

            //the default has been selected like the original quarinfo command, yet we would like to get all items
            Session["ITEMS_PER_PAGE"] = SelraNix.Web.Quarantine.Helpers.Lists.ItemsPerPageValues[0];

            // Stored even when null, so recipient filters from a previous search are replaced
            // rather than kept.
            Session["FILTERS_RECPS_WITH_EMAIL"] = filters_recps_with_email;
            // An empty list is stored as null rather than as an empty array.
            if (filters_others.Count > 0)
            {
                Session["FILTERS_OTHERS"] = filters_others.ToArray(); //set in the Session
                FileLog("_default:Storing [FILTERS_OTHERS] array in session");
            }
            else
            {
                Session["FILTERS_OTHERS"] = null;
            }
            Session["SEND_OR_RECP"] = bSendOrRecp;
            // Stored as true or null, never false. It is true only when the checkbox is visible
            // (an admin on a domain) and checked.
            Session["INCLUDE_ALIASES"] = (chkIncludeAliases.Visible && chkIncludeAliases.Checked) ? (object)true : null;

            FileLog("_default:Redirecting to quarresult.aspx...");
            // Passing false lets Redirect return normally instead of ending the response with
            // ThreadAbortException, which the catch below would otherwise turn into error D4.
            Response.Redirect("quarresult.aspx", false);    //because of Exc
        }
        catch (Exception ex)
        {
            ErrorLog("D4", ex);
        }
    }

    protected void ddlDateTime_SelectedIndexChanged(object sender, EventArgs e)
    {
        // The two pickers can be used only for the custom range; btnSearch_Click reads them only
        // in that case.
        switch (ddlDateTime.SelectedValue)
        {
            case "CustomDateRange":
                this.RadDateTimePicker1.Enabled = true;
                this.RadDateTimePicker2.Enabled = true;
                break;

            default:
                this.RadDateTimePicker1.Enabled = false;
                this.RadDateTimePicker2.Enabled = false;
                break;
        }
    }

    //Pre renders on page

    protected void ddlSenderRecp_PreRender(object sender, EventArgs e)
    {
        try
        {
            // Non-admins never get items, since InitControls hides this dropdown for them.
            if (m_bUserIsQuarAdmin)
            {
                // Items are added only while the list is empty, so a list that already has items
                // keeps them and the user's selection.
                if (ddlSenderRecp.Items.Count == 0)
                {
                    // Each entry shows the localized string for its value and keeps the raw value,
                    // which btnSearch_Click compares against.
                    string[] values = SelraNix.Web.Quarantine.Helpers.Lists.SendRecpSearch;
                    // The first entry is preselected. ddlSenderRecp_SelectedIndexChanged treats
                    // index 0 ("Any") as taking no address.
                    ListItem item = new ListItem(this.StringsProvider1.GetString(this, values[0]), values[0]);
                    item.Selected = true;

                    ddlSenderRecp.Items.Add(item);
                    for (int i = 1; i < values.Length; i++)
                    {
                        item = new ListItem(this.StringsProvider1.GetString(this, values[i]), values[i]);
                        ddlSenderRecp.Items.Add(item);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog("D5", ex);
        }
    }

    protected void ddlDateTime_PreRender(object sender, EventArgs e)
    {
        try
        {
            // Filled only while empty, like the sender and recipient list; the first entry is
            // preselected and, as index 0, means no date filter.
            if (ddlDateTime.Items.Count == 0)
            {
                string[] values = SelraNix.Web.Quarantine.Helpers.Lists.DateTimeSearch;
                ListItem item = new ListItem(this.StringsProvider1.GetString(this, values[0]), values[0]);
                item.Selected = true;

                ddlDateTime.Items.Add(item);
                for (int i = 1; i < values.Length; i++)
                {
                    item = new ListItem(this.StringsProvider1.GetString(this, values[i]), values[i]);
                    ddlDateTime.Items.Add(item);
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog("D6", ex);
        }
    }

    protected void ddlSpamFilter_PreRender(object sender, EventArgs e)
    {
        try
        {
            if (ddlSpamFilter.Items.Count == 0)
            {
                string[] values = SelraNix.Web.Quarantine.Helpers.Lists.SpamFilterSearch;
                // Spam filter labels are looked up under a "/common.." prefix plus the value, not
                // scoped to this page like the other lists.
                string str = this.StringsProvider1.GetString("/common.." + values[0]);
                ListItem item = new ListItem(str, values[0]);
                item.Selected = true;

                ddlSpamFilter.Items.Add(item);
                for (int i = 1; i < values.Length; i++)
                {
                    str = this.StringsProvider1.GetString("/common.." + values[i]);
                    item = new ListItem(str, values[i]);
                    ddlSpamFilter.Items.Add(item);
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog("D7", ex);
        }
    }

    protected void ddlSenderRecp_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Only admins see this dropdown, so the enable state changes only for them.
        if (m_bUserIsQuarAdmin)
        {
            // Index 0 ("Any") takes no address: it disables the address box and the alias checkbox.
            if (ddlSenderRecp.SelectedIndex == 0)   //any
            {
                txtSendRecp.Enabled = false;
                chkIncludeAliases.Enabled = false;
            }
            else
            {
                txtSendRecp.Enabled = true;
                chkIncludeAliases.Enabled = true;
            }
        }
    }

    #endregion

    #region Functions

    private void InitControls()
    {
        // Any exception here becomes code D1; controls set before the failure keep their new state
        // and the rest keep their markup defaults.
        try
        {
            this.pnlQuarStats.GroupingText = this.StringsProvider1.GetString(this, "pnlQuarStats");
            this.pnlQuarSearch.GroupingText = this.StringsProvider1.GetString(this, "pnlQuarSearch");
            m_adh = new ADHelper(this);
            // This flag chooses between two layouts: admins get the sender/recipient dropdown, the
            // shared address box and statistics, while non-admins get only a sender box.
            m_bUserIsQuarAdmin = m_adh.UserIsQuarAdmin();

            if (m_bUserIsQuarAdmin)
            {
                lblSendRecp.Text = this.StringsProvider1.GetString(this, "lblSendRecpQuarAdmin");
                txtSenderOnly.Visible = false;
                ddlSenderRecp.Visible = true;
                txtSendRecp.Visible = true;
                // The alias checkbox is shown only when ADHelper reports a domain connection;
                // otherwise it keeps its markup visibility.
                if (m_adh.IsConnectedToDomain)
                    chkIncludeAliases.Visible = true;
                pnlQuarStats.Visible = true;
            }
            else
            {
                lblSendRecp.Text = this.StringsProvider1.GetString(this, "lblSendRecpNonQuarAdmin");
                txtSenderOnly.Visible = true;
                ddlSenderRecp.Visible = false;
                txtSendRecp.Visible = false;
                pnlQuarStats.Visible = false;
            }
            
            // A remoting error reported by ADHelper only shows a label; the page still loads.
            if (m_adh.RemotingError)
            {
                lblRemotingError.Visible = true;
            }

            #region DateTimePicker

            // The picker follows the request's UI culture so dates and times are formatted in the
            // user's language.
            RadDateTimePicker1.Culture = Thread.CurrentThread.CurrentUICulture;
            RadDateTimePicker1.Calendar.CellDayFormat = this.StringsProvider1.GetString(this, "DTPicker_Calendar_CellDayFormat");
            RadDateTimePicker1.Calendar.ColumnHeaderImage = this.StringsProvider1.GetString(this, "DTPicker_Calendar_ColumnHeaderImage");
            RadDateTimePicker1.Calendar.ColumnHeaderText = this.StringsProvider1.GetString(this, "DTPicker_Calendar_ColumnHeaderText");
            RadDateTimePicker1.Calendar.DateRangeSeparator = this.StringsProvider1.GetString(this, "DTPicker_Calendar_DateRangeSeparator");
            RadDateTimePicker1.Calendar.FastNavigationNextImage = this.StringsProvider1.GetString(this, "DTPicker_Calendar_FastNavigationNextImage");
            RadDateTimePicker1.Calendar.FastNavigationNextText = this.StringsProvider1.GetString(this, "DTPicker_Calendar_FastNavigationNextText");
            RadDateTimePicker1.Calendar.FastNavigationPrevImage = this.StringsProvider1.GetString(this, "DTPicker_Calendar_FastNavigationPrevImage");
            RadDateTimePicker1.Calendar.FastNavigationPrevText = this.StringsProvider1.GetString(this, "DTPicker_Calendar_FastNavigationPrevText");
            RadDateTimePicker1.Calendar.NavigationNextImage = this.StringsProvider1.GetString(this, "DTPicker_Calendar_NavigationNextImage");
            RadDateTimePicker1.Calendar.NavigationNextText = this.StringsProvider1.GetString(this, "DTPicker_Calendar_NavigationNextText");
            RadDateTimePicker1.Calendar.NavigationPrevImage = this.StringsProvider1.GetString(this, "DTPicker_Calendar_NavigationPrevImage");
            RadDateTimePicker1.Calendar.NavigationPrevText = this.StringsProvider1.GetString(this, "DTPicker_Calendar_NavigationPrevText");
            RadDateTimePicker1.Calendar.RowHeaderImage = this.StringsProvider1.GetString(this, "DTPicker_Calendar_RowHeaderImage");
            RadDateTimePicker1.Calendar.RowHeaderText = this.StringsProvider1.GetString(this, "DTPicker_Calendar_RowHeaderText");
            RadDateTimePicker1.Calendar.ToolTip = this.StringsProvider1.GetString(this, "DTPicker_Calendar_ToolTip");
            RadDateTimePicker1.Calendar.ViewSelectorImage = this.StringsProvider1.GetString(this, "DTPicker_Calendar_ViewSelectorImage");
            RadDateTimePicker1.Calendar.ViewSelectorText = this.StringsProvider1.GetString(this, "DTPicker_Calendar_ViewSelectorText");
            RadDateTimePicker1.DateInput.Label = this.StringsProvider1.GetString(this, "DTPicker_DateInput_Label");
            RadDateTimePicker1.DateInput.ToolTip = this.StringsProvider1.GetString(this, "DTPicker_DateInput_ToolTip");
            RadDateTimePicker1.DatePopupButton.ToolTip = this.StringsProvider1.GetString(this, "DTPicker_DatePopupButton_ToolTip");
            RadDateTimePicker1.TimePopupButton.ToolTip = this.StringsProvider1.GetString(this, "DTPicker_TimePopupButton_ToolTip");
            RadDateTimePicker1.TimeView.Caption = this.StringsProvider1.GetString(this, "DTPicker_TimeView_Caption");
            RadDateTimePicker1.TimeView.Culture = Thread.CurrentThread.CurrentUICulture;
            RadDateTimePicker1.TimeView.HeaderText = this.StringsProvider1.GetString(this, "DTPicker_TimeView_HeaderText");
            RadDateTimePicker1.TimeView.ToolTip = this.StringsProvider1.GetString(this, "DTPicker_TimeView_ToolTip");
            RadDateTimePicker1.ToolTip = this.StringsProvider1.GetString(this, "DTPicker_ToolTip");

            RadDateTimePicker2.Culture = Thread.CurrentThread.CurrentUICulture;
            // The second picker copies its texts from the first instead of asking the strings
            // provider again, so this block must stay after the first picker's block.
            RadDateTimePicker2.Calendar.CellDayFormat = RadDateTimePicker1.Calendar.CellDayFormat;
            RadDateTimePicker2.Calendar.ColumnHeaderImage = RadDateTimePicker1.Calendar.ColumnHeaderImage;
            RadDateTimePicker2.Calendar.ColumnHeaderText = RadDateTimePicker1.Calendar.ColumnHeaderText;
            RadDateTimePicker2.Calendar.DateRangeSeparator = RadDateTimePicker1.Calendar.DateRangeSeparator;
            RadDateTimePicker2.Calendar.FastNavigationNextImage = RadDateTimePicker1.Calendar.FastNavigationNextImage;
            RadDateTimePicker2.Calendar.FastNavigationNextText = RadDateTimePicker1.Calendar.FastNavigationNextText;
            RadDateTimePicker2.Calendar.FastNavigationPrevImage = RadDateTimePicker1.Calendar.FastNavigationPrevImage;
            RadDateTimePicker2.Calendar.FastNavigationPrevText = RadDateTimePicker1.Calendar.FastNavigationPrevText;
            RadDateTimePicker2.Calendar.NavigationNextImage = RadDateTimePicker1.Calendar.NavigationNextImage;
            RadDateTimePicker2.Calendar.NavigationNextText = RadDateTimePicker1.Calendar.NavigationNextText;
            RadDateTimePicker2.Calendar.NavigationPrevImage = RadDateTimePicker1.Calendar.NavigationPrevImage;
            RadDateTimePicker2.Calendar.NavigationPrevText = RadDateTimePicker1.Calendar.NavigationPrevText;
            RadDateTimePicker2.Calendar.RowHeaderImage = RadDateTimePicker1.Calendar.RowHeaderImage;
            RadDateTimePicker2.Calendar.RowHeaderText = RadDateTimePicker1.Calendar.RowHeaderText;
            RadDateTimePicker2.Calendar.ToolTip = RadDateTimePicker1.Calendar.ToolTip;
            RadDateTimePicker2.Calendar.ViewSelectorImage = RadDateTimePicker1.Calendar.ViewSelectorImage;
            RadDateTimePicker2.Calendar.ViewSelectorText = RadDateTimePicker1.Calendar.ViewSelectorText;
            RadDateTimePicker2.DateInput.Label = RadDateTimePicker1.DateInput.Label;
            RadDateTimePicker2.DateInput.ToolTip = RadDateTimePicker1.DateInput.ToolTip;
            RadDateTimePicker2.DatePopupButton.ToolTip = RadDateTimePicker1.DatePopupButton.ToolTip;
            RadDateTimePicker2.TimePopupButton.ToolTip = RadDateTimePicker1.TimePopupButton.ToolTip;
            RadDateTimePicker2.TimeView.Caption = RadDateTimePicker1.TimeView.Caption;
            RadDateTimePicker2.TimeView.Culture = Thread.CurrentThread.CurrentUICulture;
            RadDateTimePicker2.TimeView.HeaderText = RadDateTimePicker1.TimeView.HeaderText;
            RadDateTimePicker2.TimeView.ToolTip = RadDateTimePicker1.TimeView.ToolTip;
            RadDateTimePicker2.ToolTip = RadDateTimePicker1.ToolTip;
            #endregion
        }
        catch (Exception ex)
        {
            ErrorLog("D1", ex);
        }
    }

    private void FileLog(string sMessage)
    {
        // Where this output ends up depends on the trace listeners configured for the application.
        System.Diagnostics.Trace.WriteLine(sMessage, CATEGORY);
    }

    private void ErrorLog(string sErrorCode, Exception ex)
    {
        // Logs the code and message, then stores them in session as "code;message", for example
        // "D9;Cannot obtain IQuar object".
        FileLog(String.Format("ERROR[{0}]: {1}", sErrorCode, ex.Message));

        Session["ERROR_DETAILS"] = String.Format("{0};{1}", sErrorCode, ex.Message);
        // Passing false means the caller continues after this call, so callers return themselves
        // once they have logged an error.
        Response.Redirect("error.aspx", false);
    }

    private void ErrorLog(string sErrorCode, string sMessage)
    {
        // Same as the overload above, but for a plain message where no exception exists.
        FileLog(String.Format("ERROR[{0}]: {1}", sErrorCode, sMessage));

        Session["ERROR_DETAILS"] = String.Format("{0};{1}", sErrorCode, sMessage);
        Response.Redirect("error.aspx", false);
    }

    private bool LoadQuarObject()
    {
        try
        {
            // Activator.GetObject only builds a remoting proxy for the QuarUrl app setting; it
            // does not contact the server, so connection failures show up on the first real call,
            // not here.
            if (Session[QUAR_OBJ] == null)
            {
                m_quar = (IQuar)Activator.GetObject(typeof(IQuar), ConfigurationManager.AppSettings["QuarUrl"]);
                // The proxy is cached in session, so later requests reuse it.
                Session[QUAR_OBJ] = m_quar;
            }
            else
            {
                m_quar = (IQuar)Session[QUAR_OBJ];
            }

            // ErrorLog has already redirected when this returns false, and Page_Load then skips
            // all further work.
            if (m_quar == null)
            {
                ErrorLog("D9", "Cannot obtain IQuar object");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            ErrorLog("D2", ex);
            return false;
        }
    }

    private void DisplayQuarInfo()
    {
        try
        {
            // Statistics are read only for admins; non-admins have the statistics panel hidden.
            if (m_bUserIsQuarAdmin)
            {
                FileLog("_default:Obtaining quar info...");
                object obj;

                // The "quarinfo" command returns its result through the out parameter, and that
                // result is cast to IQuarInfo below.
                m_quar.ExecCommand("quarinfo", null, null, out  obj);
                if (obj == null)
                {
                    ErrorLog("D8", "Cannot obtain IQuarInfo object");
                    return;
                }

                FileLog("_default:Casting IQuarInfo obj...");
                IQuarInfo qi = (IQuarInfo)obj;

                FileLog("_default:GetNumberItems()");
                lblEmailsValue.Text = Convert.ToString(qi.GetNumberItems());
                FileLog("_default:GetRetentionDays()");
                lblPeriodValue.Text = String.Format("{0} {1}",
                    qi.GetRetentionDays(), this.StringsProvider1.GetString(this, "Days"));
                FileLog("_default:GetDBSize()");
                // The localized MBFormat string is used as a composite format, with the database
                // size as argument 0; the free-space label below uses it the same way.
                lblStoreValue.Text = String.Format(this.StringsProvider1.GetString(this, "MBFormat"),
                    qi.GetDBSize());
                FileLog("_default:GetDriveFreeSpace()");
                lblFreeSpaceValue.Text = String.Format(this.StringsProvider1.GetString(this, "MBFormat"),
                    qi.GetDriveFreeSpace());
                FileLog("_default:Quar info obtained");
            }
        }
        catch (ESE.JetException ex)
        {
            // A fatal database exception shows the localized corrupt-database message as D10; any
            // other database exception passes its own message as D11. This catch is placed before
            // the general one so it gets these exceptions first.
            if (ex.Fatal)
            {
                ErrorLog("D10", this.StringsProvider1.GetString(this, "JetExceptionDBCorrupt"));
            }
            else
            {
                ErrorLog("D11", ex.Message);
            }
        }
        catch (Exception ex)
        {
            ErrorLog("D3", ex);
        }
    }

    /// <summary>
    /// Method come from GetRecpsList() of IQuarEx but as a local function
    /// because of the AD authentication used
    /// </summary>
    private Filter[] GetFiltersRecpsWithEmail(string sEmailAddress)   //one or multiple
    {
        // Non-admin searches pass null, meaning the logged-in user; admins pass an entered
        // address. Each address that resolves to a quarantine user id gives one "itemuser" filter,
        // and the method returns null when there are none.
        try
        {
            string userId;
            // Null or an empty array from AD skips both branches and ends in the null return.
            string[] emailAddresses = m_adh.GetAllUserAddresses(sEmailAddress);

            if (emailAddresses != null)
            {
                // With several addresses, an address without a user id is skipped. For example,
                // three aliases of which two are known to the quarantine give two filters.
                if (emailAddresses.Length > 1)
                {
                    //look for multiple email addresses (aliases) and add it as filter
                    List<Filter> filters = new List<Filter>();
                    for (int i = 0; i < emailAddresses.Length; i++)
                    {
                        userId = m_quar.GetUserId(emailAddresses[i]);
                        if (!String.IsNullOrEmpty(userId))
                        {
                            filters.Add(new Filter("itemuser", userId, emailAddresses[i]));
                            FileLog(String.Format("_default:Recipient [{0},{1}] filtering added",
                                emailAddresses[i], userId));
                        }
                    }

                    // If no alias resolved, control falls through to the null return.
                    if (filters.Count > 0)
                    {
                        return filters.ToArray();
                    }
                }
                else if (emailAddresses.Length == 1)   //only one email address (no aliases for logged-in user)
                {
                    // A single address is handled on its own so a missing user id can be logged.
                    userId = m_quar.GetUserId(emailAddresses[0]);
                    if (!String.IsNullOrEmpty(userId))
                    {
                        Filter[] singleFilter = new Filter[1];
                        singleFilter[0] = new Filter("itemuser", userId, emailAddresses[0]);
                        FileLog(String.Format("_default:Recipient [{0},{1}] filtering added",
                            emailAddresses[0], userId));
                        return singleFilter;
                    }
                    else    //no quarantined item(s) found for lodded-in user
                    {
                        // The log line names the searched address when one was given, otherwise
                        // the logged-in user.
                        if (!String.IsNullOrEmpty(sEmailAddress))
                        {
                            FileLog("No quarantined items found for " + sEmailAddress);
                        }
                        else
                        {
                            FileLog("No quarantined items found for logged-in user");
                        }
                    }
                }
            }
            // Reached when AD returned nothing, when no address resolved, or after the
            // single-address miss.
            return null;
        }
        catch (Exception ex)
        {
            // After redirecting to error.aspx this returns null, which the non-admin branch in
            // btnSearch_Click treats the same as no items found.
            ErrorLog("D13", ex);
            return null;
        }
    }

    #endregion

 
}
