<%@ Application Inherits="BelsaRix.MvcApplication" Language="C#" %>
