<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="WarmUp.aspx.cs" Inherits="DashEndpoint.WarmUp" %>
