<%@ Page Language="C#" AutoEventWireup="true" Inherits="QuarResult" %>
<!DOCTYPE html>
<html>
<head runat="server">
	<title><asp:Literal ID="litPageTitle" runat="server" Text="Quarantine - results" /></title>
	<script type="text/javascript" src="quarantine.js"></script>
</head>
<body>
<form id="form1" runat="server">
	<telerik:RadScriptManager ID="RadScriptManager1" runat="server" />
	<telerik:RadAjaxManager ID="RadAjaxManager1" runat="server" />
	<lc:StringsProvider ID="StringsProvider1" runat="server" />
	<asp:Image ID="Image1" runat="server" ImageUrl="~/images/blank.gif" AlternateText="" />
	<asp:Image ID="Image2" runat="server" ImageUrl="~/images/blank.gif" AlternateText="" />
	<h1><asp:Label ID="lblTitle" runat="server" Text="Quarantined e-mails" /></h1>
	<asp:PlaceHolder ID="placeHolder1" runat="server" />
	<p><asp:Label ID="lblNumDisplay" runat="server" Text="E-mails on a page:" />
		<asp:DropDownList ID="ddlNumDisplay" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlNumDisplay_SelectedIndexChanged" /></p>
	<p><asp:Button ID="btnBackUp" runat="server" Text="Back" PostBackUrl="default.aspx" CausesValidation="false" />
		<asp:Button ID="btnApproveUp" runat="server" Text="Approve" OnClick="btnApprove_Click" />
		<asp:Button ID="btnDeleteUp" runat="server" Text="Delete" OnClick="btnDelete_Click" /></p>
	<asp:Label ID="lblNoEmailsFound" runat="server" Visible="false" Text="No e-mails were found." />
	<qc:QuarGridView ID="GridView1" runat="server" AllowPaging="true" AutoGenerateColumns="false" DataKeyNames="ID"
		OnPageIndexChanging="GridView1_PageIndexChanging" OnRowDataBound="GridView1_RowDataBound" OnRowCommand="GridView1_RowCommand">
		<PagerSettings Position="TopAndBottom" />
		<Columns>
			<asp:TemplateField>
				<ItemTemplate><asp:Literal ID="ltChecked" runat="server" /><%# Eval("ID") != null ? " />" : "" %></ItemTemplate>
			</asp:TemplateField>
			<asp:TemplateField HeaderText="Sender">
				<ItemTemplate><asp:LinkButton ID="lnkPreview" runat="server" CommandName="item_preview" CommandArgument='<%# Eval("ID") + ";" + Eval("Module") + ";" + Eval("ThreatReport") %>' Text='<%# HttpUtility.HtmlEncode(Convert.ToString(Eval("Sender"))) %>' /></ItemTemplate>
			</asp:TemplateField>
			<asp:BoundField HeaderText="Subject" DataField="Subject" />
			<asp:BoundField HeaderText="Received" DataField="ReceivedSTR" />
			<asp:BoundField HeaderText="Reason" DataField="ThreatReport" />
		</Columns>
	</qc:QuarGridView>
	<p><asp:Button ID="btnBackDown" runat="server" Text="Back" PostBackUrl="default.aspx" CausesValidation="false" />
		<asp:Button ID="btnApproveDown" runat="server" Text="Approve" OnClick="btnApprove_Click" />
		<asp:Button ID="btnDeleteDown" runat="server" Text="Delete" OnClick="btnDelete_Click" /></p>
</form>
</body>
</html>
