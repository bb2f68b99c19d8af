<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="KillSession.aspx.cs" Inherits="DashEndpoint.KillSession" %>
<!DOCTYPE html>
<html>
<head runat="server" id="Head1">
    <title>Session closed</title>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
