<%@ WebService Language="C#" CodeBehind="MqCenSession.asmx.cs" Class="DashEndpoint.MqCenSession" %>
