<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="WidgetLibrary.aspx.cs" Inherits="DashEndpoint.WidgetLibrary" %>
<!DOCTYPE html>
<html>
<head>
    <title>Widget library</title>
    <link rel="stylesheet" href="Styles/Dashboard.css" />
    <script src="Scripts/Dashboard.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <a href="DashBoard.aspx">Back to the dashboard</a>
        <asp:Repeater ID="rptLibraryWidgets" runat="server">
            <ItemTemplate>
                <div class="libWidget">
                    <img src='<%# Eval("LibraryImage") %>' alt="" />
                    <h3><%# Eval("Title") %></h3>
                    <p><%# Eval("Description") %></p>
                    <input type="button" id='<%# Eval("buttonID") %>' class='<%# Eval("buttonClass") %>' value='<%# Eval("buttonTitle") %>' data-status='<%# Eval("Status") %>'
                        onclick="dash.toggleWidget(this)" />
                </div>
            </ItemTemplate>
        </asp:Repeater>
    </form>
</body>
</html>
