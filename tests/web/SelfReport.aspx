<%@ Page Language="C#" %>
<%@ Implements Interface="PRINODOR.ExceptionManagement.Processing.IReportPublisher" %>
<%@ Import Namespace="PRINODOR.ExceptionManagement" %>
<%@ Import Namespace="PRINODOR.ExceptionManagement.Processing" %>
<script runat="server">
	void Page_Load(object sender, EventArgs e)
	{
		try
		{
			throw new ApplicationException("Shown on the failing page");
		}
		catch (Exception ex)
		{
			Ems.HandleException(ex, HandleAction.Publish);
		}
	}

	public void PublishReports(ExceptionReportDictionary reports)
	{
		lblReport.Text = Server.HtmlEncode(reports["Text"]);
	}
</script>
<html><body><asp:Label ID="lblReport" runat="server" /></body></html>
