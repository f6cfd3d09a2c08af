<%@ Page Language="C#" AutoEventWireup="true" Inherits="approve" %>
<!DOCTYPE html>
<html>
<head runat="server">
	<title><asp:Literal ID="litPageTitle" runat="server" Text="Quarantine" /></title>
</head>
<body>
<form id="form1" runat="server">
	<lc:StringsProvider ID="StringsProvider1" runat="server" />
	<asp:Image ID="Image1" runat="server" ImageUrl="~/images/blank.gif" AlternateText="" />
	<asp:Image ID="Image2" runat="server" ImageUrl="~/images/blank.gif" AlternateText="" />
	<h1><asp:Label ID="lblTitle" runat="server" Text="Spam quarantine" /></h1>
	<p><asp:Label ID="lblApprove" runat="server" /></p>
</form>
</body>
</html>
