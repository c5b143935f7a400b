<%@ Page Language="C#" Inherits="SolleLia.Layouts.SolleLia.GenerateMenu" %>
<%@ Assembly Name="SolleLia" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>SolleLia - Short URL</title></head>
<body>
<form id="form1" runat="server">
  <asp:ScriptManager ID="ScriptManager1" runat="server" />
  <asp:Panel ID="hidePanel" runat="server">
    <p>Short URL: <asp:Label ID="LabelResult" runat="server" /></p>
    <p>Long URL: <asp:HyperLink ID="HyperLinkLongUrl" runat="server" Target="_blank" /></p>
    <div id="LinkTo" runat="server" visible="false">
      <asp:DropDownList ID="ddlForms" runat="server" AutoPostBack="true" />
    </div>
    <p>
      <asp:TextBox ID="txbLongUrl" runat="server" />
      <asp:Label ID="LabelErrorUrl" runat="server" Visible="false" Text="Enter a URL starting with http://, https://, ftp://, mailto: or javascript:." />
    </p>
    <p>
      <asp:TextBox ID="txbCustomNameShortUrl" runat="server" />
      <asp:Label ID="LabelExisting" runat="server" Visible="false" Text="This short URL already exists." />
    </p>
    <asp:Button ID="ButtonOk" runat="server" Text="OK" />
  </asp:Panel>
</form>
</body>
</html>
