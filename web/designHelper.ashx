<%@ WebHandler Language="C#" Class="SiteCore.Handler.designHelper" %>
