<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="WidgetPie.ascx.cs" Inherits="DashEndpoint.WidgetComponents.WidgetPie" %>
<div class="widget" draggable="true" data-widget-id="<%= WidgetID %>">
    <h3><a href="viewredirect.aspx?ViewID=<%= WidgetViewID %>&amp;QueryID=<%= WidgetQueryID %>"><%= WidgetTitle %></a></h3>
    <h4><%= WidgetSubTitle %></h4>
    <div class="widgetBody" data-kind="pie" data-project="VIEWID<%= WidgetViewID %>" data-view="<%= WidgetViewID %>"
        data-query="<%= WidgetQueryID %>" data-secondary-query="<%= WidgetSecondaryQueryID %>" data-field="<%= WidgetFieldID %>"></div>
</div>
