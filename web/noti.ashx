<%@ WebHandler Language="C#" Class="SiteCore.Handler.noti" %>
