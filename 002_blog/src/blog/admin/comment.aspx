<%@ Page Language="C#" MasterPageFile="~/admin/admin.master" AutoEventWireup="true" Inherits="blog.admin.comment" Title="评论管理" %>
<asp:Content ContentPlaceHolderID="main" runat="server">
    <asp:SqlDataSource ID="sds" runat="server" ConnectionString="<%$ ConnectionStrings:connectionString %>"
        SelectCommand="select id, aid, nickname, contents, ispass from comments order by id desc" />
    <asp:ListView ID="ListView1" runat="server" DataSourceID="sds" DataKeyNames="id">
        <LayoutTemplate>
            <table border="1" cellspacing="0">
                <tr><th>编号</th><th>文章</th><th>昵称</th><th>内容</th><th>状态</th><th>操作</th></tr>
                <tr id="itemPlaceholder" runat="server" />
            </table>
        </LayoutTemplate>
        <ItemTemplate>
            <tr>
                <td><%# Eval("id") %></td>
                <td><a href="../detail.aspx?id=<%# Eval("aid") %>" target="_blank"><%# Eval("aid") %></a></td>
                <%-- comment.aspx stores nickname and contents HTML-encoded already --%>
                <td><%# Eval("nickname") %></td>
                <td><%# Eval("contents") %></td>
                <td><%# Convert.ToBoolean(Eval("ispass")) ? "已审核" : "未审核" %></td>
                <td>
                    <a href="comm_action.aspx?t=setpass&amp;id=<%# Eval("id") %>">审核</a>
                    <a href="comm_action.aspx?t=del&amp;id=<%# Eval("id") %>" onclick="return confirm('确定删除这条评论？');">删除</a>
                </td>
            </tr>
        </ItemTemplate>
        <EmptyDataTemplate><p>暂无评论</p></EmptyDataTemplate>
    </asp:ListView>
    <p><asp:DataPager ID="pg" runat="server" PagedControlID="ListView1" PageSize="20" QueryStringField="page">
        <Fields><asp:NumericPagerField ButtonCount="10" /></Fields>
    </asp:DataPager></p>
</asp:Content>
