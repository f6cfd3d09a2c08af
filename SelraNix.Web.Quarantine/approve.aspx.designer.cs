public partial class approve
{
	protected global::System.Web.UI.WebControls.Literal litPageTitle;

	protected global::System.Web.UI.HtmlControls.HtmlForm form1;

	protected global::System.Web.UI.WebControls.Image Image2;

	protected global::System.Web.UI.WebControls.Image Image1;

	protected global::System.Web.UI.WebControls.Label lblTitle;

	protected global::System.Web.UI.WebControls.Label lblApprove;

	protected global::LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
}
