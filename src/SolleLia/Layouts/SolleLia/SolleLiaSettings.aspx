<%@ Page Language="C#" Inherits="SolleLia.Layouts.SolleLia.SolleLiaSettings" %>
<%@ Assembly Name="SolleLia" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebControls" Assembly="Microsoft.SharePoint" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>SolleLia Settings</title></head>
<body>
<form id="form1" runat="server">
  <asp:Panel ID="HidePanel" runat="server">
    <p>Web application: <SharePoint:WebApplicationSelector ID="WebAppSelector" runat="server" /></p>
    <p>Short URL: <asp:TextBox ID="ShortUrl" runat="server" /></p>
    <p>Default short URL: <asp:TextBox ID="DefaultShortUrl" runat="server" /></p>
    <asp:Literal ID="LiteralErrorUrl" runat="server" Visible="false" Text="Both URLs must be addresses of web applications of this farm." />
    <p>
      <asp:Button ID="ButtonOk" runat="server" Text="OK" />
      <asp:Button ID="ButtonCancel" runat="server" Text="Cancel" />
    </p>
  </asp:Panel>
</form>
</body>
</html>
