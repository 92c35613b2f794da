<%@ Application Inherits="SiteCore.Global" Language="C#" %>
