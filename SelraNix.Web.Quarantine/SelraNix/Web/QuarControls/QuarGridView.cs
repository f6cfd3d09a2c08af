using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace SelraNix.Web.QuarControls
{
	/// <summary>
	/// A grid that is given one page of items and the total count: it shows the page as it is,
	/// and a pager of its own, above and below, for all the pages the total makes. Choosing a
	/// page raises PageIndexChanging.
	/// </summary>
	public class QuarGridView : GridView
	{
		private const string PAGE_ARGUMENT = "QuarPage$";
		private readonly GridViewRow m_topPager = new GridViewRow(-1, -1, DataControlRowType.Pager, DataControlRowState.Normal);
		private readonly GridViewRow m_bottomPager = new GridViewRow(-1, -1, DataControlRowType.Pager, DataControlRowState.Normal);

		public int VirtualItemCount
		{
			get { return (int)(ViewState["VirtualItemCount"] ?? 0); }
			set { ViewState["VirtualItemCount"] = value; }
		}

		/// <summary>"E-mails {0} to {1} of {2}": the first and last item shown, and the total.</summary>
		public string DisplayString
		{
			get { return (string)ViewState["DisplayString"] ?? ""; }
			set { ViewState["DisplayString"] = value; }
		}

		public string ChangePageString
		{
			get { return (string)ViewState["ChangePageString"] ?? ""; }
			set { ViewState["ChangePageString"] = value; }
		}

		/// <summary>The data source is one page already: the grid itself does not page it.</summary>
		public override bool AllowPaging
		{
			get { return false; }
			set { }
		}

		public override GridViewRow TopPagerRow { get { return m_topPager; } }

		public override GridViewRow BottomPagerRow { get { return m_bottomPager; } }

		private int PageCount
		{
			get { return Math.Max(1, (VirtualItemCount + PageSize - 1) / PageSize); }
		}

		private void RenderPager(HtmlTextWriter writer)
		{
			int first = PageIndex * PageSize + 1;
			writer.Write("<div class=\"pager\">");
			writer.WriteEncodedText(string.Format(DisplayString, first, Math.Min(first + PageSize - 1, VirtualItemCount), VirtualItemCount));
			writer.Write(" ");
			writer.WriteEncodedText(ChangePageString);
			for (int page = 0; page < PageCount; page++)
			{
				writer.Write(" ");
				if (page == PageIndex)
					writer.Write("<span>" + (page + 1) + "</span>");
				else
					writer.Write("<a href=\"" + Page.ClientScript.GetPostBackClientHyperlink(this, PAGE_ARGUMENT + page) + "\">" + (page + 1) + "</a>");
			}
			writer.Write("</div>");
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (m_topPager.Visible)
				RenderPager(writer);
			base.Render(writer);
			if (m_bottomPager.Visible)
				RenderPager(writer);
		}

		protected override void RaisePostBackEvent(string eventArgument)
		{
			if (eventArgument != null && eventArgument.StartsWith(PAGE_ARGUMENT))
				OnPageIndexChanging(new GridViewPageEventArgs(int.Parse(eventArgument.Substring(PAGE_ARGUMENT.Length))));
			else
				base.RaisePostBackEvent(eventArgument);
		}
	}
}
