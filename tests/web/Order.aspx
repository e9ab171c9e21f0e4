<%@ Page Language="C#" %>
<%@ Import Namespace="PRINODOR.ExceptionManagement" %>
<script runat="server">
	void Page_Load(object sender, EventArgs e)
	{
		Session["cart"] = "3 apples";
		txtCity.Text = Request.QueryString["city"];
		gridLines.DataSource = new string[] { "pen", "ink" };
		gridLines.DataBind();
		gridLines.SelectedIndex = 1;
		if (Request.QueryString["fail"] != null)
			throw new InvalidOperationException("Order failed for " + txtCity.Text);
	}
</script>
<html><body><form runat="server">
<asp:TextBox ID="txtCity" runat="server" />
<asp:RequiredFieldValidator ID="valCity" ControlToValidate="txtCity" ErrorMessage="City is required" runat="server" />
<asp:DataGrid ID="gridLines" runat="server" />
</form></body></html>
