<%@ Page Language="C#" %>
<%@ Import Namespace="PRINODOR.ExceptionManagement" %>
<script runat="server">
	void Page_Load(object sender, EventArgs e)
	{
		if (Request.QueryString["add"] != null)
			Ems.Warnings.Add(Request.QueryString["add"]);
		Response.Write("Warnings:" + string.Join(",", Ems.Warnings.GetStrings()));
	}
</script>
