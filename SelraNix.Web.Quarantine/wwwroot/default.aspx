<%@ Page Language="C#" AutoEventWireup="true" Inherits="_default" %>
<!DOCTYPE html>
<html>
<head runat="server">
	<title><asp:Literal ID="litPageTitle" runat="server" Text="Quarantine" /></title>
	<script type="text/javascript" src="quarantine.js"></script>
</head>
<body>
<form id="form1" runat="server">
	<telerik:RadScriptManager ID="RadScriptManager1" runat="server" />
	<telerik:RadAjaxManager ID="RadAjaxManager1" runat="server" />
	<lc:StringsProvider ID="StringsProvider1" runat="server" />
	<asp:Image ID="Image1" runat="server" ImageUrl="~/images/blank.gif" AlternateText="" />
	<asp:Image ID="Image2" runat="server" ImageUrl="~/images/blank.gif" AlternateText="" />
	<h1><asp:Label ID="lblTitle" runat="server" Text="Spam quarantine" /></h1>
	<asp:Label ID="lblRemotingError" runat="server" Visible="false" Text="The configuration service cannot be reached." />
	<asp:Panel ID="pnlQuarStats" runat="server" Visible="false">
		<table>
			<tr><td><asp:Label ID="lblEmails" runat="server" Text="E-mails:" /></td><td><asp:Label ID="lblEmailsValue" runat="server" /></td></tr>
			<tr><td><asp:Label ID="lblPeriod" runat="server" Text="Kept for:" /></td><td><asp:Label ID="lblPeriodValue" runat="server" /></td></tr>
			<tr><td><asp:Label ID="lblStore" runat="server" Text="Store size:" /></td><td><asp:Label ID="lblStoreValue" runat="server" /></td></tr>
			<tr><td><asp:Label ID="lblFreeSpace" runat="server" Text="Free space:" /></td><td><asp:Label ID="lblFreeSpaceValue" runat="server" /></td></tr>
		</table>
	</asp:Panel>
	<asp:Panel ID="pnlQuarSearch" runat="server">
		<p><asp:Label ID="lblSearchDesc" runat="server" Text="Find the e-mails held in quarantine." /></p>
		<table>
			<tr>
				<td><asp:Label ID="lblRecvDateTime" runat="server" Text="Received:" /></td>
				<td><asp:DropDownList ID="ddlDateTime" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlDateTime_SelectedIndexChanged" OnPreRender="ddlDateTime_PreRender" />
					<asp:Label ID="lblFrom" runat="server" Text="from" /> <telerik:RadDateTimePicker ID="RadDateTimePicker1" runat="server" Enabled="false" />
					<asp:Label ID="lblTo" runat="server" Text="to" /> <telerik:RadDateTimePicker ID="RadDateTimePicker2" runat="server" Enabled="false" /></td>
			</tr>
			<tr>
				<td><asp:Label ID="lblSendRecp" runat="server" /></td>
				<td><asp:TextBox ID="txtSenderOnly" runat="server" />
					<asp:DropDownList ID="ddlSenderRecp" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlSenderRecp_SelectedIndexChanged" OnPreRender="ddlSenderRecp_PreRender" />
					<asp:TextBox ID="txtSendRecp" runat="server" Enabled="false" />
					<asp:CheckBox ID="chkIncludeAliases" runat="server" Visible="false" Text="Include aliases" /></td>
			</tr>
			<tr>
				<td><asp:Label ID="lblSpamFilter" runat="server" Text="Spam filter:" /></td>
				<td><asp:DropDownList ID="ddlSpamFilter" runat="server" OnPreRender="ddlSpamFilter_PreRender" /></td>
			</tr>
			<tr>
				<td><asp:Label ID="lblTextSubject" runat="server" Text="Subject:" /></td>
				<td><asp:TextBox ID="txtTextSubject" runat="server" />
					<asp:RegularExpressionValidator ID="SubjectRegExValidator" runat="server" ControlToValidate="txtTextSubject" ValidationExpression="[^*]*" ErrorMessage="The subject may not hold '*'." /></td>
			</tr>
		</table>
		<asp:Button ID="btnSearch" runat="server" Text="Search" OnClick="btnSearch_Click" />
	</asp:Panel>
</form>
</body>
</html>
