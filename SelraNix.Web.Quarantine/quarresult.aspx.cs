/*
 * Shows quarantined messages that match search filters stored in session, and lets the user
 * approve, delete or preview them page by page. Page_Init restores the page size and wires the
 * confirm prompts. Page_Load restores the current page, gets the IQuar remote object, prints the
 * search criteria and builds or reuses a snapshot of matching items. The IQuar proxy and the
 * snapshot are both cached in session, so later postbacks reuse them. The grid is bound only from
 * UpdateDataSourceAndBind, which the load path, the paging handler, the page-size handler and the
 * approve and delete handlers all call after changing state.
 */
using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.Data;
using System.Configuration;
using System.Diagnostics;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Telerik.Web.UI;
using LANDETRO.Common.Web.Localization;

using SelraNix.Web.Quarantine.Helpers;
using SelraNix.ML.Quar;
using SelraNix.Web.QuarControls;

public partial class QuarResult : System.Web.UI.Page
{
    #region CONST

    /// <summary>
    /// Category string passed to Trace.WriteLine for every log line this page writes.
    /// </summary>
    private const string CATEGORY = "QuarWeb";
    /// <summary>
    /// Session key for the cached IQuar proxy, so the remote object is created once per session
    /// rather than once per request.
    /// </summary>
    private const string QUAR_OBJ = "IQUAR_OBJECT";
    /// <summary>
    /// Session key for the generated snapshot. While it is present, Page_Load reuses it instead of
    /// running the search again.
    /// </summary>
    private const string QUAR_SNP = "IQUAR_SNAPSHOT";

    #endregion

    #region VARIABLES

    /// <summary>
    /// Remote quarantine service used to build snapshots and to run approve and delete commands.
    /// </summary>
    private IQuar m_quar;
    private IQuarSnapshot m_snapshot;
    /// <summary>
    /// One-based page number passed to the snapshot, while GridView1.PageIndex is zero-based. For
    /// example, grid index 2 is snapshot page 3.
    /// </summary>
    private int m_iSnapshotPage;

    #endregion //VARIABLES

    #region METHODS

    protected void Page_Init()
    {
        // Writes the separator only on the first request, so postbacks do not add another one to
        // the trace.
        if (!Page.IsPostBack)
        {
            FileLog("---------- quarresult.aspx.cs ----------");
        }

        StringsProvider1.BeginInit();
        StringsProvider1.EndInit();

        // Restores the page size chosen in ddlNumDisplay_SelectedIndexChanged before InitControls
        // runs, so the matching dropdown entry is preselected.
        if (Session["ITEMS_PER_PAGE"] != null)
        {
            GridView1.PageSize = Convert.ToInt32(Session["ITEMS_PER_PAGE"]);
        }

        InitControls();
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        // This key is set only by GridView1_RowCommand before it redirects to the preview page.
        // When the user comes back, the grid returns to the page it was on, and the key is cleared
        // so it is used only once.
        if (Session["SNAPSHOT_CURRENT_PAGE"] != null) 
        {
            m_iSnapshotPage = Convert.ToInt32(Session["SNAPSHOT_CURRENT_PAGE"]);
            GridView1.PageIndex = m_iSnapshotPage - 1;
            Session["SNAPSHOT_CURRENT_PAGE"] = null;
        }
        else
        {
            // Otherwise the page number follows the grid's own index, for example 0 gives 1.
            m_iSnapshotPage = GridView1.PageIndex + 1;
        }

        // Criteria and snapshot are loaded only when the service proxy is available. On failure,
        // ErrorLog has already queued a redirect to error.aspx.
        if (LoadQuarObject())
        {
            SetLabelsAndGetSnapshot();
        }
    }

    /// <summary>
    /// Fills the page-size dropdown and attaches confirmation prompts to the approve and delete
    /// buttons.
    /// </summary>
    private void InitControls()
    {
        ListItem li;

        string[] ItemsPerPageValues = Lists.ItemsPerPageValues;
        foreach (string val in ItemsPerPageValues)
        {
            li = new ListItem(val, val);
            // Marks the entry equal to the current page size, for example the value "20" when
            // PageSize is 20.
            if (Convert.ToInt32(val) == GridView1.PageSize)
            {
                li.Selected = true;
            }
            ddlNumDisplay.Items.Add(li);
        }

        // The localized prompts are encoded as JavaScript string literals because they are pasted
        // straight into onclick script.
        string textApproveMessage = ScriptsHelper.EncodeJsString(StringsProvider1.GetString(this, "ConfirmDlgApproveMsg"));
        string textDeleteMessage = ScriptsHelper.EncodeJsString(StringsProvider1.GetString(this, "ConfirmDlgDeleteMsg"));
        
        // The handler returns the result of confirm_dialog. A false result cancels the click, so
        // no postback happens. Both the top and bottom copies of each button get the same prompt.
        btnApproveUp.Attributes.Add("onclick", "return confirm_dialog(" + textApproveMessage + ");");
        btnApproveDown.Attributes.Add("onclick", "return confirm_dialog(" + textApproveMessage + ");");
        btnDeleteUp.Attributes.Add("onclick", "return confirm_dialog(" + textDeleteMessage + ");");
        btnDeleteDown.Attributes.Add("onclick", "return confirm_dialog(" + textDeleteMessage + ");");

    }

    private void FileLog(string sMessage)
    {
        System.Diagnostics.Trace.WriteLine(sMessage, CATEGORY);
    }

    /// <summary>
    /// Logs the error, stores "code;message" for the error page and redirects there. Because the
    /// redirect passes false, the response is not ended and the calling code keeps running after
    /// this returns.
    /// </summary>
    private void ErrorLog(string sErrorCode, Exception ex)
    {
        FileLog(string.Format("ERROR[{0}]: {1}", sErrorCode, ex.Message));
        Session["ERROR_DETAILS"] = string.Format("{0};{1}", sErrorCode, ex.Message);
        Response.Redirect("error.aspx", false);
    }

    private void ErrorLog(string sErrorCode, string sMessage)
    {
        FileLog(string.Format("ERROR[{0}]: {1}", sErrorCode, sMessage));
        Session["ERROR_DETAILS"] = string.Format("{0};{1}", sErrorCode, sMessage);
        Response.Redirect("error.aspx", false);
    }

    /// <summary>
    /// Returns true only when an IQuar proxy is available, taken either from session or newly
    /// created from the QuarUrl app setting.
    /// </summary>
    private bool LoadQuarObject()
    {
        try
        {
            if (Session[QUAR_OBJ] == null )
            {
                // Activator.GetObject builds a .NET Remoting proxy for the configured URL. It does
                // not contact the server here, so a bad endpoint shows up only on the first remote
                // call.
                m_quar = (IQuar) Activator.GetObject(typeof (IQuar),
                                                     System.Configuration.ConfigurationManager.AppSettings["QuarUrl"]);
                Session[QUAR_OBJ] = m_quar;
            }
            else
            {
                m_quar = (IQuar) Session[QUAR_OBJ];
            }

            if (m_quar == null)
            {
                ErrorLog("Q14", "Cannot obtain IQuar object");
                return false;
            }

            return true;

        }
        catch (Exception ex)
        {
            ErrorLog("Q1", ex);
            return false;
        }

    }

    /// <summary>
    /// Reads the search filters that other pages left in session, shows them as a criteria panel,
    /// then either runs a new search or reuses the cached snapshot.
    /// </summary>
    private void SetLabelsAndGetSnapshot()
    {
        try 
        {
            // When this session flag is set, the field m_snapshot has not been assigned yet, so
            // UpdateDataSourceAndBind shows the "no emails found" state.
            if (Session["NO_QUARITEMS_FOUND"] != null)
            {
                UpdateDataSourceAndBind();
                return;
            }

            Filter[] filterOthers = null;

            Filter[] filtersRecps = null;
            Filter[] filtersRecpsWithEmail = null;

            bool bSenderOrRecipient = false;
            //Used for RecipientASP (to preserve on postback): It will hold the recipients with valid email
            if(Session["FILTERS_RECPS_WITH_EMAIL"]!=null)
            {
                filtersRecpsWithEmail = (Filter[])Session["FILTERS_RECPS_WITH_EMAIL"];
                filtersRecps = new Filter[filtersRecpsWithEmail.Length];
                // Each recipient filter is rebuilt from its FieldName and Value, with Value passed
                // for both value arguments. The stored filters' Value2 is used only in the
                // criteria label.
                for (int i = 0; i < filtersRecps.Length; i++)
                    filtersRecps[i] = new Filter(filtersRecpsWithEmail[i].FieldName, filtersRecpsWithEmail[i].Value, filtersRecpsWithEmail[i].Value);
            }

            if (Session["FILTERS_OTHERS"] != null)
            {
                filterOthers = (Filter[]) Session["FILTERS_OTHERS"];
            }

            if (Session["SEND_OR_RECP"] != null)
            {
                bSenderOrRecipient = (bool)Session["SEND_OR_RECP"];
            }

            SetSearchCriteriaLabels(filtersRecpsWithEmail, filterOthers);

            // A new search runs only when no snapshot is cached in session. A cached snapshot is
            // bound here only on the first request, because postback handlers such as paging,
            // approve and delete rebind it themselves.
            if (Session[QUAR_SNP] == null)
            {
                GetQuarItems(filtersRecps, filterOthers, bSenderOrRecipient);
            }
            else
            {
                m_snapshot = (IQuarSnapshot) Session[QUAR_SNP];

                if (!IsPostBack)
                {
                    UpdateDataSourceAndBind();
                }
            }
        } catch (Exception ex)
        {
            ErrorLog("Q2", ex);
        }
    }

    /// <summary>
    /// Hides the grid, the action buttons and the page-size controls, and shows the empty-result
    /// label. Both the back button and the paging controls disappear along with the grid.
    /// </summary>
    private void NoSnapshotFound()
    {
        lblNoEmailsFound.Visible = true;
        GridView1.Visible = false;
        btnApproveDown.Visible = false;
        btnApproveUp.Visible = false;
        btnBackUp.Visible = false;
        btnDeleteDown.Visible= false;
        btnDeleteUp.Visible = false;
        lblNumDisplay.Visible = false;
        ddlNumDisplay.Visible = false;
    
    }

    /// <summary>
    /// Gets the snapshot page given by m_iSnapshotPage, adjusts display fields and binds the grid.
    /// With no snapshot, or a snapshot with zero items, it shows the empty-result state instead.
    /// </summary>
    private void UpdateDataSourceAndBind()
    {
        ArrayList transformedItemsList;
        try
        {
            if (m_snapshot == null)
            { 
                NoSnapshotFound();
            } else  if (m_snapshot.TotalItems == 0)
            {
                NoSnapshotFound();
            }
            else
            {
                QuarItemProps[] items = m_snapshot.GetPage(m_iSnapshotPage);
                
                transformedItemsList = new ArrayList();
                foreach (QuarItemProps item in items)
                {
                    // A null ID marks an item that is not fully processed. Such items keep their
                    // subject, their sender column shows the localized "Processed" text, and
                    // RowDataBound gives them no checkbox.
                    if (item.ID != null)
                    {
                        if (String.IsNullOrEmpty(item.Subject))
                        {
                            item.itemsubject = HttpUtility.HtmlEncode(StringsProvider1.GetString("/common..NoSubject"));
                        }
                        else
                            //For POP3, when no subject, N\A is returned from the Engine
                            if (item.Subject.Equals("N\\A", StringComparison.InvariantCultureIgnoreCase))
                        {
                            item.itemsubject = HttpUtility.HtmlEncode(StringsProvider1.GetString("/common..NoSubject"));
                        }    
                    }
                    else
                        //Shows the string "Partially Processed", not exactly a sender
                        item.itemsender = HttpUtility.HtmlEncode(StringsProvider1.GetString(this, "Processed"));

                    transformedItemsList.Add(item);
                }

                // VirtualItemCount gets the snapshot's total, while the data source holds only the
                // current page. For example, with 45 items and 20 per page the pager can offer 3
                // pages while binding 20 rows.
                if (transformedItemsList.Count > 0)
                {
                    lblNoEmailsFound.Visible = false;
                    GridView1.Visible = true;
                    GridView1.DataSource = transformedItemsList;
                    GridView1.VirtualItemCount = m_snapshot.TotalItems;
                    GridView1.DisplayString = StringsProvider1.GetString(this, "QuarGridViewDisplayStringFormat");
                    GridView1.ChangePageString = StringsProvider1.GetString(this, "QuarGridViewChangePageString");
                    GridView1.DataBind();
                    GridView1.TopPagerRow.Visible = true;
                    GridView1.BottomPagerRow.Visible = true;
                }
                
            }
        } catch (Exception ex)
        {
            ErrorLog("Q3", ex);
        }
    }

    /// <summary>
    /// Builds an HTML table of the active search criteria in four fixed slots: 0 for date range, 1
    /// for sender and/or recipients, 2 for spam filter, 3 for subject. Filled slots are joined in
    /// that order and added to placeHolder1 inside a titled panel.
    /// </summary>
    private void SetSearchCriteriaLabels(Filter[] filtersRecpsWithEmail, Filter[] filterOthers)
    {
        string tableRowFormat = StringsProvider1.GetString(this, "SearchCriteriaRowFormat");
        string[] rows = new string[4];
        try
        {
            bool bFilters = false;
            bool bFiltersRecip = false;
            bool bSender = false;

            string sSenderRecps = null;

            if (filtersRecpsWithEmail != null)
            {
                bFiltersRecip = true;
                sSenderRecps = "";
                foreach (Filter f in filtersRecpsWithEmail)
                {
                    // Recipient addresses are joined with a trailing space each, for example "a@x
                    // b@y ".
                    sSenderRecps += f.Value2 + " ";
                }
                bFilters = true;
            }

            if (filterOthers != null)
            {
                foreach (Filter f in filterOthers)
                {
                    if (string.Compare(f.FieldName, "itemsender", true) == 0)
                    {
                        bSender = true;
                        // The sender value is shown only when there is no recipient text. If both
                        // exist, the row shows the recipients under the combined "SenderRecp"
                        // caption.
                        if (string.IsNullOrEmpty(sSenderRecps))
                        {
                            sSenderRecps = f.Value;
                        }
                        bFilters = true;
                    }

                    if (string.Compare(f.FieldName, "itemdtrec", true) == 0)
                    {
                        // The stored date strings are parsed with the current culture and
                        // re-rendered with the UI culture. A string that cannot be parsed throws
                        // and ends in error Q4.
                        string froms = DateTime.Parse(f.Value).ToString(Thread.CurrentThread.CurrentUICulture);
                        string tos = DateTime.Parse(f.Value2).ToString(Thread.CurrentThread.CurrentUICulture);
                        string res = string.Format(StringsProvider1.GetString(this, "FromToFormat"), froms, tos);
                        rows[0] = string.Format(tableRowFormat, StringsProvider1.GetString(this, "lblDateTime"), res);
                        bFilters = true;
                    }
                    if (string.Compare(f.FieldName, "itemmodule", true) == 0)
                    {
                        string[] execModules = Lists.SpamFilterSearch;
                        // For this field, Value holds an index into Lists.SpamFilterSearch. The
                        // name found there becomes a key for a common localized string.
                        string value = execModules[Convert.ToInt32(f.Value)];
                        string sValueLit = StringsProvider1.GetString("/common.." + value);
                        rows[2] = string.Format(tableRowFormat, StringsProvider1.GetString(this, "lblSpamFilter"), sValueLit);
                        bFilters = true;
                    }
                    if (string.Compare(f.FieldName, "itemsubject", true) == 0)
                    {
                        rows[3] = string.Format(tableRowFormat, StringsProvider1.GetString(this, "lblSubject"), HttpUtility.HtmlEncode(f.Value));
                        bFilters = true;
                    }
                }
            }

            // Slot 1 is filled only when recipients or a sender filter exist. The caption depends
            // on which of the two are present.
            if (bFiltersRecip && bSender)
            {
                rows[1] = string.Format(tableRowFormat, StringsProvider1.GetString(this, "SenderRecp"), HttpUtility.HtmlEncode(sSenderRecps));
            }
            else if (bFiltersRecip)
            {
                rows[1] = string.Format(tableRowFormat, StringsProvider1.GetString(this, "Recp") + ":", HttpUtility.HtmlEncode(sSenderRecps));
            }
            else if (bSender)
            {
                rows[1] = string.Format(tableRowFormat, StringsProvider1.GetString(this, "Sender") + ":", HttpUtility.HtmlEncode(sSenderRecps));
            }

            // No panel is added when none of the recognized fields is present, so an unfiltered
            // search shows no criteria box.
            if (bFilters)
            {
                string sRows = "";
                foreach (string str in rows)
                {
                    if (!String.IsNullOrEmpty(str))
                    {
                        sRows += str;
                    }
                }
                Label lbl = new Label();
                lbl.Text = string.Format(StringsProvider1.GetString(this, "SearchCriteriaTableFormat"), sRows);

                Panel p = new Panel();
                p.GroupingText = StringsProvider1.GetString(this, "SearchCriteria");
                p.Controls.Add(lbl);

                this.placeHolder1.Controls.Add(p);
            }

        } catch (Exception ex)
        {
            ErrorLog("Q4", ex);
        }

    }

    /// <summary>
    /// Creates a snapshot sized to the grid page and chooses a Generate overload by which filter
    /// sets exist and how many filters each holds. It then caches the snapshot, resets to page 1
    /// and binds.
    /// </summary>
    private void GetQuarItems(Filter[] filtersRecps, Filter[] filterOthers, bool bSenderOrRecipient)
    {
        try 
        {
            m_snapshot = m_quar.GetQuarSnapshot(GridView1.PageSize);
            
            // With no filters at all, the snapshot is generated from the single field name
            // "itemidshort".
            if (filtersRecps == null && filterOthers == null)
            {
                FileLog("gen(itemidshort)");
                m_snapshot.Generate("itemidshort");
            }
            else if (filterOthers == null)
            {
                if (filtersRecps.Length == 1)
                {
                    FileLog("gen(recp)");
                    m_snapshot.Generate(filtersRecps[0]);
                }
                else
                {
                    FileLog("gen(recp[])");
                    m_snapshot.Generate(filtersRecps);
                }

            }
            else if (!bSenderOrRecipient)
            {
                if (filterOthers.Length == 1)
                {
                    if (filtersRecps == null)
                    {
                        FileLog("gen(other)");
                        m_snapshot.Generate(filterOthers[0]);
                    }
                    else
                        if (filtersRecps.Length == 1)
                        {
                            FileLog("gen(other,recp)");
                            m_snapshot.Generate(filterOthers[0], filtersRecps[0]);
                        }
                        else
                        {
                            FileLog("gen(other,recp[])");
                            m_snapshot.Generate(filterOthers[0], filtersRecps);
                        }

                }
                else {
                    if (filtersRecps == null)
                    {
                        // The null is put in a typed Filter variable so the call resolves to the
                        // Generate(Filter[], Filter) overload rather than the one taking a Filter
                        // array.
                        Filter noRecipient = null;
                        FileLog("gen(other[],null)");
                        m_snapshot.Generate(filterOthers, noRecipient);
                        
                    }
                    else
                        if (filtersRecps.Length == 1)
                        {
                            FileLog("gen(other[],recp)");
                            m_snapshot.Generate(filterOthers, filtersRecps[0]);
                        }
                        else
                        {
                            FileLog("gen(other[],recp[])");
                            m_snapshot.Generate(filterOthers, filtersRecps);
                        }
                }
            }
            else if (bSenderOrRecipient)
            {
                FileLog("SendOrRecp chosen");
                if (filterOthers.Length == 1)
                {
                    // With one other filter, Generate is called first with that filter and then
                    // with the recipient filters, and CheckUnique is called only after that second
                    // call.
                    FileLog("gen(other)");
                    m_snapshot.Generate(filterOthers[0]);
                    if (filtersRecps != null)
                    {
                        if (filtersRecps.Length == 1)
                        {
                            FileLog("gen(recp)");
                            m_snapshot.Generate(filtersRecps[0]);
                        }
                        else
                        {
                            FileLog("gen(recp[])");
                            m_snapshot.Generate(filtersRecps);
                        }
                        m_snapshot.CheckUnique();
                    }
                }
                else
                {
                    if (filtersRecps == null)
                    {
                        Filter noRecipient = null;
                        FileLog("gen(other[],null)");
                        m_snapshot.Generate(filterOthers, noRecipient);
                    }
                    else
                    {
                        List<Filter> filterGroup1 = new List<Filter>();
                        List<Filter> filterGroup2 = new List<Filter>();

                        foreach (Filter filter in filterOthers)
                        {
                            // This match is exact and case-sensitive, while the label code
                            // compares "itemsender" without regard to case.
                            if (filter.FieldName == "itemsender")
                            {
                                FileLog("Found itemsender");
                                // When a sender filter exists, group 1 takes every other filter
                                // including the sender, and group 2 takes the recipients plus
                                // every non-sender filter. Both groups go to
                                // GenerateSnapshotANDGroup.
                                foreach (Filter temp in filterOthers)
                                {
                                    filterGroup1.Add(temp);
                                }
                                filterGroup2.AddRange(filtersRecps);
                                foreach (Filter curFilter in filterOthers)
                                {
                                    if (curFilter.FieldName != "itemsender")
                                    {
                                        filterGroup2.Add(curFilter);
                                    }
                                }
                                break;
                            }
                        }

                        // Without a sender filter, the recipients and other filters are combined
                        // into one group, and the second group is passed as null.
                        if (filterGroup1.Count > 0)
                        {
                            FileLog("GenerateSnapshotANDGroup(itemsender,otherFilters[])");
                            QuarSnapshot.GenerateSnapshotANDGroup(m_snapshot, filterGroup1.ToArray(), filterGroup2.ToArray(), null);
                        
                        }
                        else
                        {
                            filterGroup1.Clear();
            
                            filterGroup1.AddRange(filtersRecps);
                            foreach (Filter curFilter in filterOthers)
                            {
                                filterGroup1.Add(curFilter);
                            }
                            FileLog("GenerateSnapshotANDGroup(Filters[])");
                            QuarSnapshot.GenerateSnapshotANDGroup(m_snapshot, filterGroup1.ToArray(), null, null);
                        }
                    }
                }
            }

            // The snapshot is stored before binding, so later postbacks reuse it and skip the
            // search.
            Session[QUAR_SNP] = m_snapshot;
            m_iSnapshotPage = 1;
            UpdateDataSourceAndBind();
        } catch (Exception ex)
        {
            ErrorLog("Q5", ex);
        }

    }

    /// <summary>
    /// Moves the grid to the requested zero-based page and binds the matching one-based snapshot
    /// page. For example, NewPageIndex 1 loads snapshot page 2.
    /// </summary>
    protected void GridView1_PageIndexChanging(object sender, GridViewPageEventArgs e)
    {
        try
        {
            FileLog("PageIndexChanging invoked");
            GridView1.PageIndex = e.NewPageIndex;
            m_iSnapshotPage = e.NewPageIndex + 1;
            FileLog("Snapshot page: " + m_iSnapshotPage);
            UpdateDataSourceAndBind();
        }
        catch (Exception ex)
        {
            ErrorLog("Q6", ex);
        }
    }

    /// <summary>
    /// Returns the IDs of checked rows, separated by semicolons and without a trailing separator,
    /// for example "a;b". Returns an empty string when nothing is checked or on error.
    /// </summary>
    private string GetSelectedItems()
    {
        try
        {
            string sItems = "";

            foreach (GridViewRow row in GridView1.Rows)
            {
                Literal checkBox =  (Literal)row.FindControl("ltChecked");
                if (checkBox != null)
                {
                    string k = "chkBox" + row.RowIndex;
                    // Checkbox values are read straight from the posted form because the boxes are
                    // plain HTML inputs, not server controls. A checked box with no value
                    // attribute posts "on", and an unchecked box posts nothing.
                    string form = Request.Form[k];

                    if (!String.IsNullOrEmpty(form) && form.Equals("on"))
                    {
                        // Row checkboxes are named "chkBox" plus RowIndex in RowDataBound.
                        sItems += Convert.ToString(GridView1.DataKeys[row.RowIndex].Values["ID"]) + ";";
                    }
                }
            }

            if (sItems.Length > 0)
            {
                // Drops the final ';', so "a;b;" becomes "a;b".
                sItems = sItems.Substring(0, sItems.Length - 1);
            }
            
            return sItems;

        }
        catch (Exception ex)
        {
            ErrorLog("Q7", ex);
            return "";
        }

    }

    /// <summary>
    /// Sends the "approveall" command for each selected ID, then rebinds the current page from the
    /// cached snapshot.
    /// </summary>
    protected void btnApprove_Click(object sender, EventArgs e)
    {
        try
        {
            string strIDs = GetSelectedItems();
            if (string.IsNullOrEmpty(strIDs))
            {
                FileLog("No items selected for approval");
                return;
            }

            string[] IDs = strIDs.Split(";".ToCharArray());
            object ret;
            foreach (string ID in IDs)
            {
                ret = null;
                if (m_quar.ExecCommand("approveall", ID, null, out ret))
                {
                    FileLog("quarresult:Item <" + ID + "> is approved");
                }
                else
                {
                    // ErrorLog queues a redirect without ending the response, so the loop
                    // continues with the remaining IDs and the rebind still runs.
                    ErrorLog("Q8", "Item <" + ID + "> failed to be approved");
                }
            }
            
            UpdateDataSourceAndBind();
        }
        catch (Exception ex)
        {
            ErrorLog("Q9", ex);
        }
    }

    /// <summary>
    /// Deletes each selected item through the service, then rebinds the current page. As with
    /// approve, one failure does not stop the remaining deletions.
    /// </summary>
    protected void btnDelete_Click(object sender, EventArgs e)
    {
    
        try
        {
            string strIDs = GetSelectedItems();

            if (string.IsNullOrEmpty(strIDs))
            {
                FileLog("No items selected for deleting");
                return;
            }

            string[] IDs = strIDs.Split(";".ToCharArray());

            foreach (string ID in IDs)
            {
                if (m_quar.DeleteQuarItem(ID, null))
                {
                    FileLog("quarresult:Item <" + ID + "> is deleted");
                }
                else
                {
                    ErrorLog("Q10", "Item <" + ID + "> failed to be deleted");
                }
            }
            
            UpdateDataSourceAndBind();
        }
        catch (Exception ex)
        {
            ErrorLog("Q11", ex);
        }
    }

    /// <summary>
    /// Writes checkbox markup into the row's literal only for items that have an ID. Rows without
    /// an ID therefore cannot be selected for approve or delete.
    /// </summary>
    protected  void GridView1_RowDataBound(object sender, GridViewRowEventArgs e)
    {
        try
        {
            if (e.Row.DataItem != null)
            {
                QuarItemProps item = (QuarItemProps)e.Row.DataItem;
                Literal check = (Literal)e.Row.FindControl("ltChecked");
                if (check != null && item.ID != null)
                {
                    string checkBoxCode = "<input type='checkbox' name='chkBox" + e.Row.RowIndex + "'";
                    check.Text = checkBoxCode;
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog("Q12", ex);
        }
        
    }

    /// <summary>
    /// For the "item_preview" command, matched without regard to case, this stores the item
    /// argument and the current snapshot page in session and redirects to the preview page.
    /// Page_Load uses the stored page to return to the same grid page.
    /// </summary>
    protected void GridView1_RowCommand(object sender, GridViewCommandEventArgs e)
    {
        try
        {
            string commandName = e.CommandName;
            if (string.Equals(commandName, "item_preview", StringComparison.CurrentCultureIgnoreCase))
            {
                string commandArg = Convert.ToString(e.CommandArgument);
                Session["ITEM_DETAILS"] = commandArg;
                Session["SNAPSHOT_CURRENT_PAGE"] = m_iSnapshotPage;
                Response.Redirect("preview.aspx", false);
            }

        }
        catch (Exception ex)
        {
            ErrorLog("Q13", ex);
        }

    }

    /// <summary>
    /// Stores the new size in session for Page_Init on later requests, applies it to the cached
    /// snapshot and the grid, and returns to the first page, since the old page number no longer
    /// matches the new page size.
    /// </summary>
    protected void ddlNumDisplay_SelectedIndexChanged(object sender, EventArgs e)
    {
        Session["ITEMS_PER_PAGE"] = ddlNumDisplay.SelectedValue;
        m_snapshot.ItemsPerPage = Convert.ToInt32(ddlNumDisplay.SelectedValue);
        GridView1.PageSize = m_snapshot.ItemsPerPage;
        GridView1.PageIndex = 0;
        m_iSnapshotPage = 1;

        UpdateDataSourceAndBind();
    }
    

    #endregion //METHODS
}
