<%@ Application Language="C#" %>
<%@ Import Namespace="PRINODOR.ExceptionManagement" %>
<%@ Import Namespace="PRINODOR.ExceptionManagement.Processing" %>
<script runat="server">
	void Application_Start(object sender, EventArgs e)
	{
		if (System.Configuration.ConfigurationManager.AppSettings["ApplicationKind"] == "WebService")
			InitHelper.InitializeForWebService(true);
		else
			InitHelper.InitializeForWebForms(true, System.Configuration.ConfigurationManager.AppSettings["ReportPageUrl"]);
		Ems.Settings.ReportPublishers.Add(new ReportPublisherFile("errors.log"));
	}

	void Application_BeginRequest(object sender, EventArgs e)
	{
		Ems.WebBeginRequest();
	}

	void Application_Error(object sender, EventArgs e)
	{
		Exception ex = WebHelper.GetRealWebException();
		Server.ClearError();
		if (WebHelper.IsHttpStandardError(ex))
			Response.Write(WebHelper.GetHttpErrorMessage(((HttpException)ex).GetHttpCode()));
		else
			Ems.ProcessAndPublishException(ex, false);
	}
</script>
