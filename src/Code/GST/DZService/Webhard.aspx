<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Webhard.aspx.cs" Inherits="Service.Webhard" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <meta charset="utf-8" />
    <title>Webhard</title>
    <script type="text/javascript">
        function fnDelete(name) {
            document.getElementById("<%= hdnFileName.ClientID %>").value = name;
            document.getElementById("<%= btnDelete.ClientID %>").click();
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <h2><asp:Literal ID="litTitle" runat="server" /></h2>
        <asp:Panel ID="pnlUpload" runat="server" Visible="false">
            <asp:FileUpload ID="fileupload" runat="server" />
            <asp:Button ID="btnUpload" runat="server" Text="업로드" OnClick="btnUpload_Click" />
        </asp:Panel>
        <asp:Panel ID="pnlFiles" runat="server">
            <table>
                <tr><th>파일명</th><asp:Literal ID="litHead" runat="server" /></tr>
                <asp:Literal ID="litFiles" runat="server" />
            </table>
        </asp:Panel>
        <asp:HiddenField ID="hdnFileName" runat="server" />
        <asp:Button ID="btnDelete" runat="server" Text="삭제" OnClick="btnDelete_Click" style="display:none" />
    </form>
</body>
</html>
