<%@ Page Language="C#" AutoEventWireup="true" Inherits="preview" %>
<!DOCTYPE html>
<html>
<head runat="server">
	<title><asp:Literal ID="litPageTitle" runat="server" Text="Quarantine - e-mail" /></title>
	<script type="text/javascript" src="quarantine.js"></script>
</head>
<body>
<form id="form1" runat="server">
	<lc:StringsProvider ID="StringsProvider1" runat="server" />
	<asp:Image ID="Image1" runat="server" ImageUrl="~/images/blank.gif" AlternateText="" />
	<asp:Image ID="Image2" runat="server" ImageUrl="~/images/blank.gif" AlternateText="" />
	<h1><asp:Label ID="lblTitle" runat="server" Text="Quarantined e-mail" /></h1>
	<p><asp:Button ID="btnBackUp" runat="server" Text="Back" OnClick="btnBack_Click" />
		<asp:Button ID="btnApproveUp" runat="server" Text="Approve" OnClick="btnApprove_Click" />
		<asp:Button ID="btnWLApproveUp" runat="server" Text="Approve and whitelist sender" OnClick="btnWLApprove_Click" />
		<asp:Button ID="btnDeleteUp" runat="server" Text="Delete" OnClick="btnDelete_Click" />
		<asp:Button ID="btnDownloadUp" runat="server" Text="Download" OnClick="btnDownload_Click" /></p>
	<asp:Panel ID="pnlEmailDetails" runat="server">
		<table>
			<tr><td><asp:Label ID="lblMessageId" runat="server" Text="Message ID:" /></td><td><asp:Label ID="lblMessageIDValue" runat="server" /></td></tr>
			<tr><td><asp:Label ID="lblDateTime" runat="server" Text="Received:" /></td><td><asp:Label ID="lblDateTimeValue" runat="server" /></td></tr>
			<tr class="envelope" style="display:none"><td><asp:Label ID="lblEnvelopeFrom" runat="server" Text="Envelope from:" /></td><td><asp:Label ID="lblEnvelopeFromValue" runat="server" /></td></tr>
			<tr class="envelope" style="display:none"><td><asp:Label ID="lblEnvelopeTo" runat="server" Text="Envelope to:" /></td><td><asp:Label ID="lblEnvelopeToValue" runat="server" /></td></tr>
			<tr><td><asp:Label ID="lblFrom" runat="server" Text="From:" /></td><td><asp:Label ID="lblFromValue" runat="server" />
				<asp:LinkButton ID="lnkEnvelopeInfo" runat="server" Text="Show envelope" /></td></tr>
			<tr><td><asp:Label ID="lblTo" runat="server" Text="To:" /></td><td><asp:Label ID="lblToValue" runat="server" /></td></tr>
			<tr><td><asp:Label ID="lblCC" runat="server" Text="Cc:" /></td><td><asp:Label ID="lblCCValue" runat="server" /></td></tr>
			<tr><td><asp:Label ID="lblSubject" runat="server" Text="Subject:" /></td><td><asp:Label ID="lblSubjectValue" runat="server" /></td></tr>
		</table>
	</asp:Panel>
	<asp:Panel ID="pnlQuarReason" runat="server">
		<table>
			<tr><td><asp:Label ID="lblSpamFilter" runat="server" Text="Spam filter:" /></td><td><asp:Label ID="lblSpamFilterValue" runat="server" /></td></tr>
			<tr><td><asp:Label ID="lblReason" runat="server" Text="Reason:" /></td><td><asp:Label ID="lblReasonValue" runat="server" /></td></tr>
		</table>
	</asp:Panel>
	<asp:Panel ID="pnlAttachments" runat="server">
		<asp:PlaceHolder ID="placeHolder1" runat="server" />
	</asp:Panel>
	<iframe id="body" src="<%= GetIFrameSrc() %>" width="100%" height="400"></iframe>
	<p><asp:Button ID="btnBackDown" runat="server" Text="Back" OnClick="btnBack_Click" />
		<asp:Button ID="btnApproveDown" runat="server" Text="Approve" OnClick="btnApprove_Click" />
		<asp:Button ID="btnWLApproveDown" runat="server" Text="Approve and whitelist sender" OnClick="btnWLApprove_Click" />
		<asp:Button ID="btnDeleteDown" runat="server" Text="Delete" OnClick="btnDelete_Click" />
		<asp:Button ID="btnDownloadDown" runat="server" Text="Download" OnClick="btnDownload_Click" /></p>
</form>
</body>
</html>
