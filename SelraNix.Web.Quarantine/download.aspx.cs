/*
 * Sends a message kept in session state to the browser as an .eml attachment. Page_Load reads the
 * stream from "DOWNLOAD_STREAM" and the base name from "DOWNLOAD_FILENAME", which an earlier
 * request must have stored; without a stream it redirects to error.aspx. The name is stripped of
 * characters that are invalid in file names before DownloadFile rewinds the stream and copies it
 * to the response in 80 KB chunks.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Diagnostics;
using System.Text.RegularExpressions;

using SelraNix.ML.Quar;


public partial class download : Page
{
	private const string CATEGORY = "QuarWeb";

	private string m_sSubject = "";
	private Stream m_strmItem;


	#region Page code

	protected void Page_Load(object sender, EventArgs e)
	{
		if ( !Page.IsPostBack )
		{
			FileLog("---------- download.aspx.cs ----------");
		}
		if ( Session["DOWNLOAD_STREAM"] != null )
			m_strmItem = (Stream)Session["DOWNLOAD_STREAM"];
		else
		{
			ErrorLog("DL1", "Download stream not found");
			return;
		}

		if ( Session["DOWNLOAD_FILENAME"] != null )
		{
			m_sSubject = Convert.ToString(Session["DOWNLOAD_FILENAME"]);
			if ( !String.IsNullOrEmpty(m_sSubject) )
			{
				m_sSubject = CleanFromInvalidFileNameChars(m_sSubject);
				FileLog("Clean download filename: " + m_sSubject);
			}
			else
			{
				FileLog("[download:Page_Load()]: Item subject is empty/null");
			}
		}
		DownloadFile();
	}

	#endregion


	#region Private functions

	private void DownloadFile()
	{
		try
		{
			FileLog("download:Starting file download...");
			Response.Clear();
			Response.ClearContent();
			Response.ClearHeaders();
			Response.ContentType = "application/unknown";

			// An empty subject gives ".eml"; Server.UrlEncode turns spaces into "+" in the header
			// value.
			String sFilename = m_sSubject + ".eml";
			String sFileDisp = String.Format("attachment; filename=\"{0}\"", Server.UrlEncode(sFilename));

			Response.AppendHeader("Content-Disposition", sFileDisp);
			Response.BufferOutput = true;

			const int BUFF_SIZE = 80 * 1024;
			Byte[] dnBuffer;
			Byte[] buffer = new Byte[BUFF_SIZE];
			int iTotal = 0;

			// Rewinds first, because the stored stream may already have been read; the stream must
			// support seeking.
			m_strmItem.Seek(0, SeekOrigin.Begin);
			do
			{
				iTotal = m_strmItem.Read(buffer, 0, BUFF_SIZE);
				if ( iTotal > 0 )
				{
					// A short read is copied into an exact-size array because BinaryWrite sends
					// the whole array; e.g. a 100 KB message goes out as one 81920-byte write and
					// one 20480-byte write.
					if ( iTotal != BUFF_SIZE )
					{
						dnBuffer = new Byte[iTotal];
						Array.Copy(buffer, dnBuffer, iTotal);
						Response.BinaryWrite(dnBuffer);
					}
					else
						Response.BinaryWrite(buffer);
				}
			}
			while ( iTotal > 0 );
			Response.Flush();
		}
		catch (Exception ex)
		{
			ErrorLog("DL2", ex.Message);
		}
		// Runs on both paths, so after an error the response ends with the redirect that ErrorLog
		// set up.
		Response.End();
		FileLog("download:File downloaded successfully");
	}


	private void FileLog(string sMessage)
	{
		System.Diagnostics.Trace.WriteLine(sMessage, CATEGORY);
	}


	private void ErrorLog(String sErrorCode, Exception ex)
	{
		FileLog(String.Format("ERROR[{0}]: {1}", sErrorCode, ex.Message));

		Session["ERROR_DETAILS"] = String.Format("{0};{1}", sErrorCode, ex.Message);
		Response.Redirect("error.aspx", false);
	}

	private void ErrorLog(String sErrorCode, String sMessage)
	{
		FileLog(String.Format("ERROR[{0}]: {1}", sErrorCode, sMessage));

		Session["ERROR_DETAILS"] = String.Format("{0};{1}", sErrorCode, sMessage);
		Response.Redirect("error.aspx", false);
	}


	private string CleanFromInvalidFileNameChars(string sText)
	{
		string invalidFileChars = (new String (Path.GetInvalidFileNameChars()));
		// The backslash is doubled so it stays literal inside the regex character class; e.g. "Re:
		// a/b?" becomes "Re ab".
		invalidFileChars  = "[" + invalidFileChars.Replace( @"\", @"\\" ) + "]";
		Regex re = new Regex(invalidFileChars);

		string sRet = re.Replace(sText,"");

		return sRet;
	}

	#endregion
}
