<%@ Page Language="C#" Inherits="BelsaLix.FreedomHaven.Constitution" %>
<!DOCTYPE html>
<html>
<head>
	<meta charset="utf-8" />
	<title>Freedom Haven Constitution</title>
</head>
<body>
	<asp:Panel ID="MainPanel" runat="server" />
</body>
</html>
