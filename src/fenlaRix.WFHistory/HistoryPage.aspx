<%@ Page Language="C#" Inherits="fenlaRix.WFHistory.HistoryPage" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
    <div id="lblHistory" runat="server"></div>
</asp:Content>
