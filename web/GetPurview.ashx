<%@ WebHandler Language="C#" Class="SiteCore.Handler.GetPurview" %>
