<%@ Application Codebehind="Global.asax.cs" Inherits="bratalix.MvcApplication" Language="C#" %>
