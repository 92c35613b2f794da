<%@ WebHandler Language="C#" Class="SiteCore.Handler.SetPurview" %>
