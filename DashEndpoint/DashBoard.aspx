<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="DashBoard.aspx.cs" Inherits="DashEndpoint.DashBoard" %>
<!DOCTYPE html>
<html>
<head>
    <title>Dashboard</title>
    <link rel="stylesheet" href="Styles/Dashboard.css" />
    <script src="Scripts/Dashboard.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <a href="WidgetLibrary.aspx">Add or remove widgets</a>
        <div id="dashboard" style="width: <%= GetContainerWidth() %>px">
            <div class="column wide" data-column="1"><asp:PlaceHolder ID="phColumn1" runat="server" /></div>
            <div class="column" data-column="2"><asp:PlaceHolder ID="phColumn2" runat="server" /></div>
            <div class="column" data-column="3"><asp:PlaceHolder ID="phColumn3" runat="server" /></div>
        </div>
    </form>
    <script>dash.enableDragDrop();</script>
</body>
</html>
