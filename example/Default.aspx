<%@ Page Language="C#" %>
<%@ Register TagPrefix="prirolor" Namespace="PRIROLOR.Util" Assembly="PRIROLOR.Util" %>
<%@ Import Namespace="System.Drawing" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        Grid1.LoadControl(this);
    }

    protected void Change_Click(object sender, EventArgs e)
    {
        string sessionId = Session.SessionID;
        int row = int.Parse(RowBox.Text);
        int col = int.Parse(ColumnBox.Text);
        bool sendNow = SendNowBox.Checked;
        bool rcode = true;

        if (0 != TextBox1.Text.Length)
            rcode &= Grid1.DynModifyTableItem(sessionId, row, col, TextBox1.Text, sendNow);
        if (0 != ForeColorBox.Text.Length)
            rcode &= Grid1.DynModifyTableFColor(sessionId, row, col, ColorTranslator.FromHtml(ForeColorBox.Text), sendNow);
        if (0 != BackColorBox.Text.Length)
            rcode &= Grid1.DynModifyTableBColor(sessionId, row, col, ColorTranslator.FromHtml(BackColorBox.Text), sendNow);
        if (0 != ImageBox.Text.Length)
            rcode &= Grid1.DynModifyBackImage(sessionId, row, col, ImageBox.Text, sendNow);

        ShowCell(row, col, rcode);
    }

    protected void Send_Click(object sender, EventArgs e)
    {
        Grid1.DynUpdateClient(Session.SessionID);
        ShowCell(int.Parse(RowBox.Text), int.Parse(ColumnBox.Text), true);
    }

    void ShowCell(int Row, int Col, bool Rcode)
    {
        string sessionId = Session.SessionID;
        string content = "";
        Color fColor = Color.Empty;
        Color bColor = Color.Empty;
        int rowCount = 0;
        int colCount = 0;

        if (Rcode && Grid1.DynGetContent(sessionId, Row, Col, ref content)
                  && Grid1.DynGetFColor(sessionId, Row, Col, ref fColor)
                  && Grid1.DynGetBColor(sessionId, Row, Col, ref bColor)
                  && Grid1.DynGetRowCount(sessionId, ref rowCount)
                  && Grid1.DynGetColCount(sessionId, ref colCount))
        {
            ResultLabel.Text = Server.HtmlEncode(String.Format("Cell {0},{1}: text '{2}', fore colour '{3}', back colour '{4}'; table of {5} rows by {6} columns",
                                    Row, Col, content, ColorTranslator.ToHtml(fColor), ColorTranslator.ToHtml(bColor), rowCount, colCount));
        }
        else
        {
            ResultLabel.Text = String.Format("Cell {0},{1} lies outside the table", Row, Col);
        }
    }
</script>
<html>
<head><title>GridMultiClientControlComet example</title></head>
<body>
    <form id="form1" runat="server">
        <prirolor:GridMultiClientControlComet ID="Grid1" runat="server" GridLines="Both" CellPadding="4">
            <asp:TableRow>
                <asp:TableCell Text="Item" /><asp:TableCell Text="Price" /><asp:TableCell Text="Stock" />
            </asp:TableRow>
            <asp:TableRow>
                <asp:TableCell Text="Apples" /><asp:TableCell Text="1.20" ForeColor="Green" /><asp:TableCell Text="40" />
            </asp:TableRow>
            <asp:TableRow>
                <asp:TableCell Text="Pears" /><asp:TableCell Text="1.50" ForeColor="Green" /><asp:TableCell Text="25" />
            </asp:TableRow>
        </prirolor:GridMultiClientControlComet>
        <p>
            Row <asp:TextBox ID="RowBox" runat="server" Text="1" Columns="3" />
            Column <asp:TextBox ID="ColumnBox" runat="server" Text="1" Columns="3" />
            Text <asp:TextBox ID="TextBox1" runat="server" />
            Fore colour <asp:TextBox ID="ForeColorBox" runat="server" Columns="8" />
            Back colour <asp:TextBox ID="BackColorBox" runat="server" Columns="8" />
            Background image <asp:TextBox ID="ImageBox" runat="server" />
            <asp:CheckBox ID="SendNowBox" runat="server" Text="Send now" />
        </p>
        <p>
            <asp:Button ID="ChangeButton" runat="server" Text="Change" OnClick="Change_Click" />
            <asp:Button ID="SendButton" runat="server" Text="Send" OnClick="Send_Click" />
        </p>
        <p><asp:Label ID="ResultLabel" runat="server" /></p>
    </form>
</body>
</html>
