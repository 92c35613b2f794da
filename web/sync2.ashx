<%@ WebHandler Language="C#" Class="SiteCore.Handler.sync2" %>
