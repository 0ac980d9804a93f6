<%@ Application Inherits="EldaFen.NET_Framework.MvcApplication" Language="C#" %>
