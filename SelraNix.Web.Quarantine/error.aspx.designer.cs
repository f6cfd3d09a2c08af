public partial class error
{
	protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

	protected global::System.Web.UI.WebControls.Literal litPageTitle;

	protected global::System.Web.UI.HtmlControls.HtmlForm form1;

	protected global::System.Web.UI.WebControls.Image Image2;

	protected global::System.Web.UI.WebControls.Image Image1;

	protected global::System.Web.UI.WebControls.Label lblTitle;

	protected global::System.Web.UI.WebControls.Label lblCode;

	protected global::System.Web.UI.WebControls.Label lblTitle2;

	protected global::System.Web.UI.WebControls.Label lblCodeValue;

	protected global::System.Web.UI.WebControls.Label lblDetails;

	protected global::System.Web.UI.WebControls.Label lblDetailsValue;

	protected global::System.Web.UI.WebControls.Label lblMoreInfo;

	protected global::System.Web.UI.WebControls.Button btnBack;

	protected global::LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
}
