<%@ Application Language="C#" Inherits="ServiceCensusCore.MvcApplication" %>
