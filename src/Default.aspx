<%@ Page Language="C#" Inherits="SyvoLor.Cms.Display.DisplayPage" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>SyvoLor CMS</title></head>
<body>
<form id="CmsForm" runat="server" enctype="multipart/form-data">
<asp:ScriptManager ID="CmsScriptManager" runat="server" />
<asp:PlaceHolder ID="CmsBlocks" runat="server" />
</form>
</body>
</html>
