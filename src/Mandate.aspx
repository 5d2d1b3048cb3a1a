<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Mandate.aspx.cs" Inherits="CRM_For_Live.Mandate" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
    <title>Mandate</title>
    <script src="Scripts/jquery.min.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:TextBox ID="TextBox4" runat="server" />
        <asp:Button ID="Button5" runat="server" Text="Search" OnClick="Button5_Click" />
        <asp:Button ID="btnSubmit" runat="server" Text="Submit" OnClick="Submit" />
        <asp:Button ID="Btnstn" runat="server" Text="Execute" OnClick="Btnstn_Click" />
        <asp:GridView ID="GridView5" runat="server" AutoGenerateColumns="false">
            <Columns>
                <asp:TemplateField>
                    <HeaderTemplate>
                        <asp:CheckBox ID="chkboxSelectAll" runat="server" AutoPostBack="true" OnCheckedChanged="chkboxSelectAll_CheckedChanged" />
                    </HeaderTemplate>
                    <ItemTemplate>
                        <asp:CheckBox ID="CheckBox1" runat="server" />
                    </ItemTemplate>
                </asp:TemplateField>
                <asp:TemplateField HeaderText="ApplicationNo">
                    <ItemTemplate><asp:Label ID="Label1" runat="server" Text='<%# Eval("ApplicationNo") %>' /></ItemTemplate>
                </asp:TemplateField>
                <asp:TemplateField HeaderText="MerchantRequestId">
                    <ItemTemplate><asp:Label ID="Label2" runat="server" Text='<%# Eval("MerchantRequestId") %>' /></ItemTemplate>
                </asp:TemplateField>
                <asp:TemplateField HeaderText="Stage">
                    <ItemTemplate><asp:Label ID="Label321" runat="server" Text='<%# Eval("Stage") %>' /></ItemTemplate>
                </asp:TemplateField>
            </Columns>
        </asp:GridView>
    </form>
</body>
</html>
