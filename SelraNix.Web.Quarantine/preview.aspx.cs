/*
 * Shows one quarantined email for review. It fetches the raw message through the IQuar remote
 * object, parses it with the MimeCOM library, fills the header labels and attachment table, and
 * keeps the body part for the frame page. The item comes either from session ITEM_DETAILS (website
 * mode, used only when the query has no id) or from the id and uid query parameters (report mode).
 * m_bAccessingWebsite, set in Page_Load, decides where the button handlers redirect. GetIFrameSrc
 * passes the body stream, content type and charset to itemcontents.aspx through session, and
 * btnDownload_Click passes the raw message to download.aspx the same way.
 */
using System;
using System.Text;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Runtime.InteropServices.ComTypes;

using SelraNix.ML.Quar;
using SelraNix.Web.Quarantine.Helpers;

using LANDETRO.MimeCOM;

using StreamHelper;


public partial class preview : System.Web.UI.Page
{
    /// <summary>
    /// Trace category shared with itemcontents.aspx.
    /// </summary>
    private const string CATEGORY        = "QuarWeb";
    /// <summary>
    /// Session key under which the IQuar proxy is kept between requests.
    /// </summary>
    private const string QUAR_OBJ        = "IQUAR_OBJECT";
    /// <summary>
    /// Redirect target in website mode and for the Back buttons.
    /// </summary>
    private const string BACK_PAGE       = "quarresult.aspx";
    
    
    /// <summary>
    /// Filled by Page_Load on every request, including postbacks; button click events run after
    /// Page_Load, so the handlers can rely on it.
    /// </summary>
    private string m_sItemID             = "";
    private string m_sUserID             = "";

    /// <summary>
    /// Temporary folder handed to MimeLibrary.InitW.
    /// </summary>
    private string m_sMimeTempPath       = "";
    /// <summary>
    /// Folder appended to PATH in Page_Load.
    /// </summary>
    private string m_sMimeComDLLPath     = "";

    private string m_sDownloadFileName   = "";
    /// <summary>
    /// Attachment file names collected by ProcessEmail, each followed by '|'.
    /// </summary>
    private string m_sFoundAttachments   = "";
    private string m_sContentType        = "";
    private string m_sCharset            = "";

    private IQuar                m_quar         = null;
    /// <summary>
    /// Raw message from the quarantine; it stays open so btnDownload_Click can hand it to
    /// download.aspx.
    /// </summary>
    private Stream               m_downloadStream = null;
    /// <summary>
    /// Body part found by ProcessEmail and handed on by GetIFrameSrc; it stays null when the
    /// message has no leaf part without a file name.
    /// </summary>
    private Stream               m_bodyStream     = null;
    /// <summary>
    /// True in session-driven website mode; it chooses the handlers' redirect targets and how a
    /// missing message stream is reported.
    /// </summary>
    private bool                 m_bAccessingWebsite = false;
    /// <summary>
    /// Properties from GetQuarItemProps, read by the info labels and by the whitelist redirect.
    /// </summary>
    private QuarItemProps        m_itemProps      = null;


    protected void Page_Init()
    {
        if (!this.Page.IsPostBack) { FileLog("---------- preview.aspx.cs ----------"); }

        ((System.ComponentModel.ISupportInitialize)StringsProvider1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)StringsProvider1).EndInit();
        
        // StringsProvider1 has just gone through BeginInit and EndInit, before InitControls reads
        // localized strings from it.
        InitControls();
    }

    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            if (!this.Page.IsPostBack) { FileLog("---------- preview.aspx.cs ----------"); }


            m_sMimeTempPath       = ConfigurationManager.AppSettings["MimeTempPath"];
            m_sMimeComDLLPath     = ConfigurationManager.AppSettings["MimeComPath"];

            // Add MimeCOM path to PATH environment variable
            string envPath = Environment.GetEnvironmentVariable("PATH");
            // Contains is a substring check, so the folder is added only when it appears nowhere
            // in PATH. SetEnvironmentVariable changes PATH for the whole worker process, so later
            // requests find it already there. Windows' DLL search then includes that folder.
            if (!envPath.Contains(m_sMimeComDLLPath))
            {
                string separator = "";
                // A PATH that already ends in ';' gets no extra separator; otherwise ';' joins the
                // old value and the new folder.
                if (!envPath.TrimEnd().EndsWith(";"))
                {
                    separator = ";";
                }
                Environment.SetEnvironmentVariable("PATH", envPath + separator + m_sMimeComDLLPath);
            }


            string sItemFromSession = Convert.ToString(Session["ITEM_DETAILS"]);
            // The session item is used only when the query has no id; a report link carrying an id
            // always takes report mode, even if the session holds an item.
            if (!string.IsNullOrEmpty(sItemFromSession) && string.IsNullOrEmpty(Request.QueryString["id"]))
            {
                m_bAccessingWebsite = true;
                PreviewEmailFromWebsite(sItemFromSession);
            }
            else
            {
                m_bAccessingWebsite = false;

                if (!string.IsNullOrEmpty(Request.QueryString["id"])) 
                {
                    PreviewEmailFromReport();
                }
                else
                {
                    // With neither a session item nor a query id, there is nothing to show.
                    ErrorLog("P14", "Session[ITEM_DETAILS]=null");
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog("P15", ex);
        }
    }

    private void InitControls()
    {
        // EncodeJsString makes each localized text usable as a script argument inside the onclick
        // attributes below.
        string sConfirmDlgApproveMsg   = ScriptsHelper.EncodeJsString(StringsProvider1.GetString(this, "ConfirmDlgApproveMsg"));
        string sConfirmDlgWLApproveMsg = ScriptsHelper.EncodeJsString(StringsProvider1.GetString(this, "ConfirmDlgWLApproveMsg"));
        string sConfirmDlgDeleteMsg    = ScriptsHelper.EncodeJsString(StringsProvider1.GetString(this, "ConfirmDlgDeleteMsg"));

        string sHideEnvelopeInfo = ScriptsHelper.EncodeJsString(StringsProvider1.GetString(this, "HideEnvelopeInfo"));
        string sShowEnvelopeInfo = ScriptsHelper.EncodeJsString(StringsProvider1.GetString(this, "ShowEnvelopeInfo"));

        // add click events for buttons
        btnApproveUp.Attributes.Add("onclick", "return confirm_dialog(" + sConfirmDlgApproveMsg + ");" );
        // Both buttons of each pair get the same confirmation; when the script returns false, the
        // browser cancels the click and no postback happens.
        btnApproveDown.Attributes.Add("onclick", "return confirm_dialog(" + sConfirmDlgApproveMsg + ");" );

        btnWLApproveUp.Attributes.Add("onclick", "return confirm_dialog(" + sConfirmDlgWLApproveMsg + ");" );
        btnWLApproveDown.Attributes.Add("onclick", "return confirm_dialog(" + sConfirmDlgWLApproveMsg + ");" );

        btnDeleteUp.Attributes.Add("onclick", "return confirm_dialog(" + sConfirmDlgDeleteMsg + ");" );
        btnDeleteDown.Attributes.Add("onclick", "return confirm_dialog(" + sConfirmDlgDeleteMsg + ");" );

        // The script receives both the show and the hide text for the envelope link.
        lnkEnvelopeInfo.Attributes.Add("onclick", "return envelope_info(" + sShowEnvelopeInfo + "," + sHideEnvelopeInfo + ");" );

        // add titles on panels
        pnlEmailDetails.GroupingText = StringsProvider1.GetString(this, "pnlEmailDetails");        
        pnlQuarReason.GroupingText = StringsProvider1.GetString(this, "pnlQuarReason");
        pnlAttachments.GroupingText = StringsProvider1.GetString(this, "pnlAttachments");

        // The link starts with the show text.
        lnkEnvelopeInfo.Text = StringsProvider1.GetString(this, "ShowEnvelopeInfo");
    }



    //-------------------------------------------------------------------
    // Logs
    //-------------------------------------------------------------------
    private void FileLog(string sMessage)
    {
        System.Diagnostics.Trace.WriteLine(sMessage, CATEGORY);
    }

    private void ErrorLog(string sErrorCode, Exception ex)
    {
        FileLog(string.Format("ERROR[{0}]: {1}", sErrorCode, ex.Message));

        Session["ERROR_DETAILS"] = string.Format("{0};{1}", sErrorCode, ex.Message);
        // endResponse false does not abort the thread, so each caller returns by itself after
        // logging.
        Response.Redirect("error.aspx", false);
    }

    private void ErrorLog(string sErrorCode, string sMessage)
    {
        FileLog(string.Format("ERROR[{0}]: {1}", sErrorCode, sMessage));

        Session["ERROR_DETAILS"] = string.Format("{0};{1}", sErrorCode, sMessage);
        Response.Redirect("error.aspx", false);
    }

    //used when the selected email is accessed from the website
    private void PreviewEmailFromWebsite(string sItemSession)
    {
        // ITEM_DETAILS has the form "id;module;reason". For example, "abc;2;Spam score" gives item
        // abc, the entry at index 2 of Lists.SpamFilterSearch, and the reason "Spam score".
        string[] sItemDetails  = sItemSession.Split(';');

        m_sItemID              = sItemDetails[0];

        FileLog("PreviewEmailFromWebsite quarItemID:" + m_sItemID);

        if (LoadQuarObject())
        {
            m_itemProps = m_quar.GetQuarItemProps(m_sItemID);
            if (m_itemProps == null)
            {
                ErrorLog("P19", "QuarItemProps is null");
                return;
            }

            // The message ID is the default download name;
            // FillMessageInfoLabels_SetDownloadFileName replaces it with the subject when one
            // exists.
            m_sDownloadFileName = m_itemProps.MsgID;
            FileLog("preview:ItemMsgID=" + m_itemProps.MsgID);
            
            GetEmailFromQuarantine(m_sItemID);

            // Labels are set only on the first request; postbacks skip this block.
            if(!this.Page.IsPostBack)
            {
                // set Reason as in quarantine result screen
                string [] sSpamFilterSearch = Lists.SpamFilterSearch;
                // Convert.ToInt16 throws for a non-numeric module field, and the exception ends up
                // in Page_Load's P15 catch.
                string sModuleString = sSpamFilterSearch[ Convert.ToInt16(sItemDetails[1]) ];

                lblSpamFilterValue.Text = StringsProvider1.GetString("/common.." + sModuleString);
                lblReasonValue.Text = sItemDetails[2];
            }
        }
    }

    //used when the selected email is accessed from the report
    private void PreviewEmailFromReport()
    {
        m_sItemID = Request.QueryString["id"];
        m_sUserID = Request.QueryString["uid"];

        FileLog(string.Format("PreviewEmailFromReport quarItemID:{0} userID:{1}", m_sItemID, m_sUserID));
        
        if (LoadQuarObject())
        {
            m_itemProps = m_quar.GetQuarItemProps(m_sItemID);
            if (m_itemProps == null)
            {
                ErrorLog("P17", "QuarItemProps is null");
                return;
            }

            m_sDownloadFileName = m_itemProps.MsgID;
            FileLog("preview:ItemMsgID=" + m_itemProps.MsgID);
            
            GetEmailFromQuarantine(m_sItemID);

            if (!this.Page.IsPostBack)
            {
                // set Reason as in quarantine result screen
                string [] sSpamFilterSearch = Lists.SpamFilterSearch;
                // In report mode the module index comes from the item properties instead of the
                // session string.
                string sModuleString = sSpamFilterSearch[ m_itemProps.Module ];

                lblSpamFilterValue.Text = StringsProvider1.GetString("/common.." + sModuleString);
                lblReasonValue.Text     = m_itemProps.ThreatReport;

                // Report mode hides both Back buttons and both Delete buttons.
                btnBackUp.Visible = false;
                btnBackDown.Visible = false;
                btnDeleteUp.Visible = false;
                btnDeleteDown.Visible = false;
            }
        }
    }

    private bool LoadQuarObject()
    {
        try
        {
            if (Session[QUAR_OBJ] == null)
            {
                // Activator.GetObject builds a remoting proxy for the QuarUrl setting; storing it
                // under QUAR_OBJ lets later requests in the same session reuse it.
                m_quar = (IQuar)Activator.GetObject (typeof(IQuar), ConfigurationManager.AppSettings["QuarUrl"]);
                Session[QUAR_OBJ] = m_quar;
            }
            else
            {
                m_quar = (IQuar)Session[QUAR_OBJ];
            }

            // Catches a null returned when the proxy is first created.
            if (m_quar == null)
            {
                ErrorLog("P16", "Cannot obtain IQuar object");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            ErrorLog("P1", ex);
            return false;
        }
    }


    protected void btnDelete_Click(object sender, EventArgs e)
    {
        try
        {
            // m_quar comes from Page_Load's LoadQuarObject call; if that failed, the call here
            // throws and is logged as P3.
            if (m_quar.DeleteQuarItem(m_sItemID, null))
            {
                FileLog("preview:Item <" + m_sItemID + "> is deleted");
            }
            else
            {
                ErrorLog("P2", "Item <" + m_sItemID + "> failed to be deleted");
                return;
            }
        }
        catch (Exception ex)
        {
            ErrorLog("P3", ex);
            return;
        }

        // The redirects stay outside the try: Redirect with endResponse true ends the request with
        // a ThreadAbortException, which the catch would otherwise log as P3.
        if (m_bAccessingWebsite)
        {
            Response.Redirect(BACK_PAGE, true);
        }
        else
        {
            // Report mode goes to approve.aspx with the DeleteFormat view.
            Response.Redirect("approve.aspx?show=DeleteFormat&id=" + m_sItemID, true);
        }
    }


    protected void btnApprove_Click(object sender, EventArgs e)
    {
        //if uses the preview used via QuarantineResult page
        if (m_bAccessingWebsite)
        {
            try
            {
                object newItemID = null;

                // this will use the settings.xml file
                if (m_quar.ExecCommand("approveall", m_sItemID, null, out newItemID))
                {
                    FileLog("preview:Item <" + m_sItemID + "> is approved [ApproveAll]");
                }
                else
                {
                    ErrorLog("P4", "Item <" + m_sItemID + "> failed to be approved [ApproveAll]");
                    return;
                }
            }
            catch (Exception ex)
            {
                ErrorLog("P5", ex);
                return;
            }

            Response.Redirect(BACK_PAGE, true);
        }
        else
        {
            Response.Redirect(string.Format("approve.aspx?id={0}&uid={1}", m_sItemID, m_sUserID), true);
        }
    }

    protected void btnWLApprove_Click(object sender, EventArgs e)
    {
        try
        {
            // Reads the properties again to get the envelope sender for the whitelist command.
            QuarItemProps qip = m_quar.GetQuarItemProps(m_sItemID);
            if (qip == null)
            {
                ErrorLog("P18", "QuarItemProps is null");
                return;
            }

            object newItemID = null;

            // "approvesender" takes the sender first and the item ID second, while "approveall"
            // takes the item ID first.
            if (m_quar.ExecCommand("approvesender", qip.Sender, m_sItemID, out newItemID))
            {
                FileLog(string.Format("preview:Item <{0}> approved & sender <{1}> whitelisted", m_sItemID, qip.Sender));
            }
            else
            {
                ErrorLog("P11", "Item <" + m_sItemID + "> failed to be approved and whitelisted");
                return;
            }
        }
        catch (Exception ex)
        {
            ErrorLog("P12", ex);
            return;
        }

        if (m_bAccessingWebsite)
        {
            Response.Redirect(BACK_PAGE, true);
        }
        else
        {
            // The sender is URL-encoded, so characters such as '+' or '&' in an address don't
            // break the query string.
            Response.Redirect("approve.aspx?show=WLApproveFormat&id=" + m_sItemID + "&sender=" + HttpUtility.UrlEncode(m_itemProps.Sender), true);
        }
    }

    // src parameter for iframe
    protected string GetIFrameSrc()
    {
        // Called while the page renders, after Page_Load has parsed the message. It stores the
        // body stream and "contentType;charset", for example "text/html;utf-8", in session;
        // itemcontents.aspx reads both when the frame loads it.
        FileLog("preview:GetIFrameSrc() invoked");
        Session["Body_Stream"] = m_bodyStream;
        Session["ContentType_Charset"] = m_sContentType + ";" + m_sCharset;
        return "itemcontents.aspx"; 
    }

    private bool GetEmailFromQuarantine(string sItemID)
    {
        try
        {
            FileLog("preview:Getting email <" + sItemID + "> from quarantine...");

            // Closes a stream left from an earlier call before fetching a new one.
            if (m_downloadStream != null)
            {
                m_downloadStream.Close();
                m_downloadStream.Dispose();
            }
            m_downloadStream = null;

            m_quar.GetItemData(sItemID, out m_downloadStream);

            if (m_downloadStream == null)
            {
                // Website mode shows the error page; report mode goes to approve.aspx with
                // PreviewFailedFormat. Both redirects use endResponse false, so false is returned
                // and Page_Load carries on.
                if (m_bAccessingWebsite)
                {
                    ErrorLog("P6", "Email stream is NULL");
                }
                else
                {
                    Response.Redirect("approve.aspx?show=PreviewFailedFormat&id=" + sItemID, false);
                }

                return false;
            }

            // Returns true only when the MIME parse succeeded.
            return CreateMimeMessage(m_downloadStream);
        }
        catch (Exception ex)
        {
            ErrorLog("P7", ex);
            return false;
        }
    }

    private bool CreateMimeMessage(Stream stream)
    {
        try
        {
            FileLog("preview:Creating MIME message from stream...");
            // ManagedIStream exposes the .NET stream as the COM IStream that MimeCOM's Load
            // expects.
            ManagedIStream istreamItem = new ManagedIStream(stream);
            
            IntPtr ptrLicenceItem;
            // InitW uses the temp path and returns a licence handle; CreateMimeMessage needs it,
            // and Uninit releases it after the parse.
            MimeLibrary.InitW(m_sMimeTempPath, out ptrLicenceItem);
            IMimeMessage rtfMessageItem = MimeLibrary.CreateMimeMessage(ptrLicenceItem);

            rtfMessageItem.Load(istreamItem);
            IMimeEntity rtfPartItem = (IMimeEntity)rtfMessageItem;

            FileLog("preview:MIME message is loaded successfully");

            // fill in the message details and then call ProcessEmail
            FillMessageInfoLabels_SetDownloadFileName(rtfPartItem);
            // Labels are filled first and ProcessEmail runs next; the attachment panel below
            // depends on the m_sFoundAttachments that ProcessEmail fills.
            ProcessEmail(rtfPartItem);

            if (string.IsNullOrEmpty(m_sFoundAttachments))
            {
                pnlAttachments.Visible = false;
            }
            else
            {
                DisplayAttachmentList();
            }

            MimeLibrary.Uninit(ptrLicenceItem);
            return true;
        }
        catch (Exception ex)
        {
            ErrorLog("P8", ex);
            return false;
        }
    }

    private string GetMIMEHeader(IMimeEntity mimeEntity, string sHeader)
    {
        // Only the first instance of the header is read. Null comes back for a missing entity, a
        // missing header or an empty value, and Convert.ToString turns that null into an empty
        // label.
        if(mimeEntity != null && mimeEntity.GetHeader(sHeader)!=null && mimeEntity.GetHeader(sHeader)[0] != null)
        {
            string sHeaderValue = mimeEntity.GetHeader(sHeader)[0].Value;
            if (!string.IsNullOrEmpty(sHeaderValue))
            {
                return sHeaderValue;
            }
        }
        return null;
    }

    private void FillMessageInfoLabels_SetDownloadFileName(IMimeEntity mimeEntity)
    {
        try
        {
            // Every label value is HTML-encoded because it comes from the message or from
            // quarantine data.
            lblMessageIDValue.Text  = HttpUtility.HtmlEncode  ( Convert.ToString( GetMIMEHeader(mimeEntity,"Message-ID")) );
            lblDateTimeValue.Text   = HttpUtility.HtmlEncode(m_itemProps.Received.ToString());
            lblEnvelopeFromValue.Text = HttpUtility.HtmlEncode(m_itemProps.Sender);
            lblEnvelopeToValue.Text = HttpUtility.HtmlEncode(m_itemProps.Recipients);

            lblFromValue.Text       = HttpUtility.HtmlEncode  ( Convert.ToString( GetMIMEHeader(mimeEntity,"From")) );
            lblToValue.Text         = HttpUtility.HtmlEncode  ( Convert.ToString( GetMIMEHeader(mimeEntity,"To")) );
            lblCCValue.Text         = HttpUtility.HtmlEncode  ( Convert.ToString( GetMIMEHeader(mimeEntity,"Cc")) );

            string sSubject         = GetMIMEHeader(mimeEntity,"Subject");
            if(!string.IsNullOrEmpty(sSubject))
            {
                lblSubjectValue.Text    = HttpUtility.HtmlEncode (sSubject);
                // The subject replaces the message ID as the download name.
                m_sDownloadFileName     = sSubject;
            }
            else
            {
                lblSubjectValue.Text = HttpUtility.HtmlEncode(StringsProvider1.GetString("/common..NoSubject"));
                FileLog("preview:Subject not found - setting download filename to message-id");
            }

        }
        catch (Exception ex)
        {
            ErrorLog("P20", ex);
        }
    }

    /// <summary>
    /// Walks the MIME tree depth first. A leaf without a file name becomes the body, and each such
    /// leaf overwrites the previous one, so with a text/plain part followed by a text/html part the
    /// HTML part is kept. A leaf with a file name is added to the attachment list.
    /// </summary>
    private bool ProcessEmail(IMimeEntity mimeEntity)
    {
        try
        {
            if (!mimeEntity.IsMultipart)
            {
                if (string.IsNullOrEmpty(mimeEntity.FileName))
                {
                    FileLog ("preview:Found IStream data");
                    object streamObj = mimeEntity.GetData();
                    if (streamObj != null)
                    {
                        // StreamOnIStream turns the COM IStream back into a .NET Stream for
                        // itemcontents.aspx.
                        m_bodyStream = new StreamOnIStream((IStream)streamObj);
                    }

                    m_sCharset = mimeEntity.Charset;
                    m_sContentType = mimeEntity.ContentType;

                    FileLog("preview:ContentType: " + m_sContentType + ";charset=" + m_sCharset);
                }
                else
                {
                    FileLog("preview:Found attachment: " + mimeEntity.FileName);
                    if (!string.IsNullOrEmpty(mimeEntity.FileName))
                    {
                        // Names build up as, for example, "a.pdf|b.doc|", and
                        // DisplayAttachmentList splits them again.
                        m_sFoundAttachments += mimeEntity.FileName + "|";
                    }
                }
            }
            else
            {
                FileLog("[preview:ProcessEmail] <MimeEntity is multipart>");

                MimeEntityCollectionClass children = (MimeEntityCollectionClass)mimeEntity.Children;
                if (children != null)
                {
                    for (int i = 0; i < children.Length; i++)
                    {
                        // Children are visited in order, so a later body part replaces an earlier
                        // one.
                        IMimeEntity entityItem = children[i];
                        ProcessEmail(entityItem);
                    }
                }
                else
                {
                    // A multipart entity without a child collection returns false without changing
                    // the body or the attachment fields.
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            ErrorLog("P9", ex);
            return false;
        }
    }

    protected void btnDownload_Click(object sender, EventArgs e)
    {
        // The raw message stream and file name reach download.aspx through session.
        Session["DOWNLOAD_STREAM"] = m_downloadStream;
        Session["DOWNLOAD_FILENAME"] = m_sDownloadFileName;

        Response.Redirect("download.aspx", true);
    }

    protected void btnBack_Click(object sender, EventArgs e)
    {
        Response.Redirect(BACK_PAGE, true);
    }

    // display attachments in a 3 column table from left to right
    private void DisplayAttachmentList()
    {
        // Lays out the collected names three to a row.
        int iColumns = 3;

        string sRowFormat = StringsProvider1.GetString(this, "AttachmentRowFormat");

        // RemoveEmptyEntries drops the empty piece after the trailing '|', so "a|b|c|d|" gives
        // four names.
        string[] sFilesSeparate = m_sFoundAttachments.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        int iRows = 0;
        // The row count is the number of names divided by three, rounded up: seven names give
        // three rows.
        if (sFilesSeparate.Length % iColumns == 0)
        {
            iRows = sFilesSeparate.Length / iColumns;
        }
        else
        {
            iRows = sFilesSeparate.Length / iColumns + 1;
        }

        string sRows = "";
        string sFirstRow = "";
        string sSecondRow = "";
        string sThirdRow = "";
        for (int i = 0; i < iRows; i++)
        {
            sFirstRow  = sFilesSeparate[i*iColumns];
            // Cells past the last name are empty strings; with seven names the third row holds the
            // seventh name and two blanks.
            sSecondRow = (i*iColumns + 1 < sFilesSeparate.Length ? sFilesSeparate[i*iColumns + 1] : "");
            sThirdRow  = ( i*iColumns + 2 < sFilesSeparate.Length? sFilesSeparate[i*iColumns + 2] : "" );

            // AttachmentRowFormat gets the three encoded names as {0} to {2}; the concatenated
            // rows later fill {0} of AttachmentTableFormat.
            sRows += string.Format(sRowFormat, HttpUtility.HtmlEncode(sFirstRow), HttpUtility.HtmlEncode(sSecondRow), HttpUtility.HtmlEncode(sThirdRow));
        }

        // dinamically add the 'Attachments' panel
        Label lblAttachmentInfo = new Label();

        lblAttachmentInfo.Text = string.Format( StringsProvider1.GetString(this, "AttachmentTableFormat"), sRows);

        // The label is created and added to placeHolder1 again on every request that reaches this
        // method.
        placeHolder1.Controls.Add(lblAttachmentInfo);
    }
}
