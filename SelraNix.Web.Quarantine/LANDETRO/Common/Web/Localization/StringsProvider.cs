using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;

namespace LANDETRO.Common.Web.Localization
{
	/// <summary>
	/// The strings of the quarantine site's pages, in English: a page asks for its own keys, and
	/// for the shared ones as "/common..key".
	/// </summary>
	public class StringsProvider : Control, ISupportInitialize
	{
		private const string COMMON = "/common..";

		private static readonly Dictionary<string, string> s_common = new Dictionary<string, string>
		{
			{ "NoSubject", "(no subject)" }, { "Any", "Any" }, { "EMAILBL", "E-mail blocklist" }, { "HC", "Header checking" },
			{ "KC", "Keyword checking" }, { "BA", "Bayesian analysis" }, { "IPDNSBL", "IP DNS blocklist" }, { "SPF", "Sender policy framework" },
			{ "DH", "Directory harvesting" }, { "URIDNSBL", "URI DNS blocklist" }, { "NS", "New senders" }, { "PHISHURLBL", "Phishing URI blocklist" },
			{ "SR", "Sender reputation" }
		};

		private static readonly Dictionary<string, string> s_pages = new Dictionary<string, string>
		{
			// Search (default.aspx)
			{ "pnlQuarStats", "Quarantine statistics" }, { "pnlQuarSearch", "Search the quarantine" },
			{ "lblSendRecpQuarAdmin", "Sender or recipient:" }, { "lblSendRecpNonQuarAdmin", "Sender:" },
			{ "Days", "days" }, { "MBFormat", "{0} MB" }, { "JetExceptionDBCorrupt", "The quarantine database is damaged." },
			{ "AnyDateTime", "Any time" }, { "LastDay", "Last day" }, { "Last7Days", "Last 7 days" }, { "Last30Days", "Last 30 days" },
			{ "CustomDateRange", "Date range" }, { "Any", "Any" }, { "SendOrRecp", "Sender or recipient" }, { "Send", "Sender" },
			{ "Recp", "Recipient" }, { "DTPicker_ToolTip", "Date and time" }, { "DTPicker_DateInput_Label", "" },
			{ "DTPicker_DateInput_ToolTip", "Date and time" }, { "DTPicker_DatePopupButton_ToolTip", "Open the calendar" },
			{ "DTPicker_TimePopupButton_ToolTip", "Open the time view" }, { "DTPicker_TimeView_Caption", "Time" },
			{ "DTPicker_TimeView_HeaderText", "Time" }, { "DTPicker_TimeView_ToolTip", "Time" },
			{ "DTPicker_Calendar_CellDayFormat", "%d" }, { "DTPicker_Calendar_ColumnHeaderImage", "" }, { "DTPicker_Calendar_ColumnHeaderText", "" },
			{ "DTPicker_Calendar_DateRangeSeparator", " - " }, { "DTPicker_Calendar_FastNavigationNextImage", "" },
			{ "DTPicker_Calendar_FastNavigationNextText", ">>" }, { "DTPicker_Calendar_FastNavigationPrevImage", "" },
			{ "DTPicker_Calendar_FastNavigationPrevText", "<<" }, { "DTPicker_Calendar_NavigationNextImage", "" },
			{ "DTPicker_Calendar_NavigationNextText", ">" }, { "DTPicker_Calendar_NavigationPrevImage", "" },
			{ "DTPicker_Calendar_NavigationPrevText", "<" }, { "DTPicker_Calendar_RowHeaderImage", "" }, { "DTPicker_Calendar_RowHeaderText", "" },
			{ "DTPicker_Calendar_ToolTip", "Calendar" }, { "DTPicker_Calendar_ViewSelectorImage", "" }, { "DTPicker_Calendar_ViewSelectorText", "" },
			// Results (quarresult.aspx)
			{ "ConfirmDlgApproveMsg", "Release the selected e-mails to their recipients?" },
			{ "ConfirmDlgDeleteMsg", "Delete the selected e-mails?" }, { "Processed", "(partially processed)" },
			{ "QuarGridViewDisplayStringFormat", "E-mails {0} to {1} of {2}" }, { "QuarGridViewChangePageString", "Page:" },
			{ "SearchCriteriaRowFormat", "<tr><td>{0}</td><td>{1}</td></tr>" }, { "SearchCriteriaTableFormat", "<table class=\"criteria\">{0}</table>" },
			{ "SearchCriteria", "Search criteria" }, { "FromToFormat", "from {0} to {1}" }, { "lblDateTime", "Received:" },
			{ "lblSpamFilter", "Spam filter:" }, { "lblSubject", "Subject:" }, { "SenderRecp", "Sender or recipient:" },
			{ "Sender", "Sender" },
			// Preview (preview.aspx)
			{ "ConfirmDlgWLApproveMsg", "Release this e-mail and whitelist its sender?" },
			{ "ShowEnvelopeInfo", "Show envelope" }, { "HideEnvelopeInfo", "Hide envelope" }, { "pnlEmailDetails", "E-mail" },
			{ "pnlQuarReason", "Why it was quarantined" }, { "pnlAttachments", "Attachments" },
			{ "AttachmentRowFormat", "<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>" }, { "AttachmentTableFormat", "<table class=\"attachments\">{0}</table>" },
			// Status (approve.aspx)
			{ "ApproveFormat", "E-mail {0} was released." }, { "ApproveFailedFormat", "E-mail {0} could not be released." },
			{ "DeleteFormat", "E-mail {0} was deleted." }, { "WLApproveFormat", "E-mail {0} was released and its sender {1} whitelisted." },
			{ "PreviewFailedFormat", "E-mail {0} cannot be shown." }
		};

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		/// <summary>The page's string for the key, or the key itself when there is none.</summary>
		public string GetString(Page page, string key)
		{
			string value;
			return s_pages.TryGetValue(key, out value) ? value : key;
		}

		/// <summary>A shared string, "/common..key".</summary>
		public string GetString(string fullKey)
		{
			string value;
			string key = fullKey.StartsWith(COMMON) ? fullKey.Substring(COMMON.Length) : fullKey;
			return s_common.TryGetValue(key, out value) ? value : key;
		}
	}
}
