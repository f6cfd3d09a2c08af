public partial class QuarResult
{
    protected global::System.Web.UI.WebControls.Literal litPageTitle;
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    protected global::System.Web.UI.WebControls.Image Image2;
    protected global::System.Web.UI.WebControls.Image Image1;
    protected global::System.Web.UI.WebControls.Label lblTitle;
    protected global::System.Web.UI.WebControls.PlaceHolder placeHolder1;
    protected global::System.Web.UI.WebControls.Label lblNumDisplay;
    protected global::System.Web.UI.WebControls.DropDownList ddlNumDisplay;
    protected global::System.Web.UI.WebControls.Button btnBackUp;
    protected global::System.Web.UI.WebControls.Button btnApproveUp;
    protected global::System.Web.UI.WebControls.Button btnDeleteUp;
    protected global::System.Web.UI.WebControls.Label lblNoEmailsFound;
    protected global::SelraNix.Web.QuarControls.QuarGridView GridView1;
    protected global::System.Web.UI.WebControls.Button btnBackDown;
    protected global::System.Web.UI.WebControls.Button btnApproveDown;
    protected global::System.Web.UI.WebControls.Button btnDeleteDown;
    protected global::LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
    protected global::Telerik.Web.UI.RadAjaxManager RadAjaxManager1;
    protected global::Telerik.Web.UI.RadScriptManager RadScriptManager1;
}
