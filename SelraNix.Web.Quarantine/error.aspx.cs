/*
 * Shows the error code and message that other pages store in the session as "code;message", and
 * offers a button back to default.aspx.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Diagnostics;

using SelraNix.ML.Quar;


public partial class error : System.Web.UI.Page
{
	private const string CATEGORY = "QuarWeb";

	private string m_sBackPage = "default.aspx";


	protected void Page_Init()
	{
		if ( !Page.IsPostBack )
		{
			FileLog("---------- error.aspx.cs ----------");
		}
		((ISupportInitialize)StringsProvider1).BeginInit();
		((ISupportInitialize)StringsProvider1).EndInit();
	}


	protected void Page_Load(object sender, EventArgs e)
	{
		String sDetails = Convert.ToString(Session["ERROR_DETAILS"]);
		if ( !String.IsNullOrEmpty(sDetails) )
		{
			// Splits on ";", so "DL1;Download stream not found" shows "DL1" as the code and the
			// rest as the details.
			String[] sDetailsArray = sDetails.Split(";".ToCharArray());
			lblCodeValue.Text = sDetailsArray[0];
			lblDetailsValue.Text = sDetailsArray[1];
		}
	}


	private void FileLog(string sMessage)
	{
		System.Diagnostics.Trace.WriteLine(sMessage, CATEGORY);
	}


	#region Page code

	protected void btnBack_Click(object sender, System.EventArgs e)
	{
		// Passing true ends the current request immediately.
		Response.Redirect(m_sBackPage, true);
	}

	#endregion
}
