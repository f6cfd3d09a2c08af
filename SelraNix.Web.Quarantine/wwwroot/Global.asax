<%@ Application Language="C#" Inherits="SelraNix.Web.Quarantine.Global" %>
