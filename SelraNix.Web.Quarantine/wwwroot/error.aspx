<%@ Page Language="C#" AutoEventWireup="true" Inherits="error" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
	<title><asp:Literal ID="litPageTitle" runat="server" Text="Quarantine - error" /></title>
</head>
<body>
<form id="form1" runat="server">
	<lc:StringsProvider ID="StringsProvider1" runat="server" />
	<asp:Image ID="Image1" runat="server" ImageUrl="~/images/blank.gif" AlternateText="" />
	<asp:Image ID="Image2" runat="server" ImageUrl="~/images/blank.gif" AlternateText="" />
	<h1><asp:Label ID="lblTitle" runat="server" Text="Spam quarantine" /></h1>
	<h2><asp:Label ID="lblTitle2" runat="server" Text="An error occurred" /></h2>
	<table>
		<tr><td><asp:Label ID="lblCode" runat="server" Text="Code:" /></td><td><asp:Label ID="lblCodeValue" runat="server" /></td></tr>
		<tr><td><asp:Label ID="lblDetails" runat="server" Text="Details:" /></td><td><asp:Label ID="lblDetailsValue" runat="server" /></td></tr>
	</table>
	<p><asp:Label ID="lblMoreInfo" runat="server" Text="Go back and try again." /></p>
	<asp:Button ID="btnBack" runat="server" Text="Back" OnClick="btnBack_Click" />
</form>
</body>
</html>
