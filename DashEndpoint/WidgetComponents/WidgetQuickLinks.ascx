<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="WidgetQuickLinks.ascx.cs" Inherits="DashEndpoint.WidgetComponents.WidgetQuickLinks" %>
<%-- The header widget: its ID is 1 in the layout (DashBoardLayout's header). --%>
<div class="widget header" data-widget-id="1">
    <a href="DashBoard.aspx">Dashboard</a> | <a href="WidgetLibrary.aspx">Widget library</a> | <a href="KillSession.aspx">Log off</a>
</div>
