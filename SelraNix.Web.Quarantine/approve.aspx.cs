/*
 * Code-behind for a page reached by link with query parameters. With "id" and "show" it only
 * displays a localized message; with "id" and "uid" it asks the quarantine service, over remoting,
 * to run the approveuser command for that item and user. The label text comes from a localized
 * format string with the item ID HTML-encoded. Failures are traced, stored in the session as
 * "code;message" and followed by a redirect to error.aspx, which splits that pair for display.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Diagnostics;

using SelraNix.ML.Quar;


public partial class approve : Page
{
	private const string CATEGORY = "QuarWeb";


	#region Page code

	protected void Page_Init()
	{
		// Logs the separator only on the first request, not on postbacks.
		if (!Page.IsPostBack)
		{
			FileLog("---------- approve.aspx.cs ----------");
		}
		((ISupportInitialize)StringsProvider1).BeginInit();
		((ISupportInitialize)StringsProvider1).EndInit();
	}


	protected void Page_Load(object sender, EventArgs e)
	{
		String sID = Request.QueryString["id"];
		if ( !String.IsNullOrEmpty(sID) )
		{
			String sShow = Request.QueryString["show"];
			if ( !String.IsNullOrEmpty(sShow) )
			{
				// A "show" value takes precedence over "uid", and it is used directly as the key
				// of the localized string.
				ShowMessage(sShow, sID);
			}
			else
			{
				String sUserID = Request.QueryString["uid"];
				if ( !String.IsNullOrEmpty(sUserID) )
				{
					ApproveItem(sID, sUserID);
				}
				else
				{
					ErrorLog("A4", "Missing user ID");
					return;
				}
			}
		}
		else
		{
			ErrorLog("A1", "Missing item ID");
		}
	}

	#endregion


	#region Private functions

	private void FileLog(string sMessage)
	{
		System.Diagnostics.Trace.WriteLine(sMessage, CATEGORY);
	}


	private void ErrorLog(String sErrorCode, Exception ex)
	{
		FileLog(String.Format("ERROR[{0}]: {1}", sErrorCode, ex.Message));

		Session["ERROR_DETAILS"] = String.Format("{0};{1}", sErrorCode, ex.Message);
		// Passing false lets the current request keep running, so callers return on their own
		// after reporting.
		Response.Redirect("error.aspx", false);
	}

	private void ErrorLog(String sErrorCode, String sMessage)
	{
		FileLog(String.Format("ERROR[{0}]: {1}", sErrorCode, sMessage));

		Session["ERROR_DETAILS"] = String.Format("{0};{1}", sErrorCode, sMessage);
		Response.Redirect("error.aspx", false);
	}


	private void ApproveItem(String sID, String sUserID)
	{
		try
		{
			IQuar remObject = ((IQuar)Activator.GetObject(typeof(SelraNix.ML.Quar.IQuar), ConfigurationManager.AppSettings["QuarUrl"]));

			Object outParam = null;
			// Only the boolean result is used to pick the success or failure text.
			if ( remObject.ExecCommand("approveuser", sID, sUserID, out outParam) )
			{
				FileLog("Item <" + sID + "> approved for user <" + sUserID + "> [ApproveUser]");
				lblApprove.Text = String.Format(StringsProvider1.GetString(this, "ApproveFormat"), HttpUtility.HtmlEncode(sID));
			}
			else
			{
				FileLog("Item <" + sID + "> NOT approved for user <" + sUserID + "> [ApproveUser]");
				lblApprove.Text = String.Format(StringsProvider1.GetString(this, "ApproveFailedFormat"), HttpUtility.HtmlEncode(sID));
			}
		}
		catch (Exception ex)
		{
			ErrorLog("A2", ex);
		}
	}


	private void ShowMessage(String sShow, String sItemID)
	{
		try
		{
			// Only this key gets a second placeholder, filled with the "sender" query value, which
			// is also HTML-encoded.
			if ( sShow.Equals("WLApproveFormat") )
			{
				IQuar remObject = ((IQuar)Activator.GetObject(typeof(SelraNix.ML.Quar.IQuar), ConfigurationManager.AppSettings["QuarUrl"]));

				QuarItemProps qiProps = remObject.GetQuarItemProps(sItemID);
				lblApprove.Text = String.Format(StringsProvider1.GetString(this, sShow), HttpUtility.HtmlEncode(sItemID), HttpUtility.HtmlEncode(Request.QueryString["sender"]));
			}
			else
			{
				lblApprove.Text = String.Format(StringsProvider1.GetString(this, sShow), HttpUtility.HtmlEncode(sItemID));
			}
		}
		catch (Exception ex)
		{
			ErrorLog("A3", ex);
		}
	}

	#endregion
}
