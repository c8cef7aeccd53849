<%@ WebService Language="C#" Class="SyvoLor.Cms.WebServices.SaferFormBlockAjax" %>
