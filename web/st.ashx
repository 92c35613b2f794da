<%@ WebHandler Language="C#" Class="SiteCore.Handler.st" %>
