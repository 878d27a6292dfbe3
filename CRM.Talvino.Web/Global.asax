<%@ Application Codebehind="Global.asax.cs" Inherits="CRM.Talvino.Web.MvcApplication" Language="C#" %>
