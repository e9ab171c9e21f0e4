<%@ Page Language="C#" %>
<%@ Import Namespace="PRINODOR.ExceptionManagement.Processing" %>
<script runat="server">
	void Page_Load(object sender, EventArgs e)
	{
		ExceptionReportDictionary reports = (ExceptionReportDictionary)Session[ExceptionReportDictionary.WebSessionExceptionReportsDataKey];
		Response.Write(reports == null ? "(no report)" : Server.HtmlEncode(reports["Text"]));
	}
</script>
