<%@ Page Language="C#" %>
<%@ Implements Interface="PRINODOR.ExceptionManagement.IWebValidationPublisher" %>
<%@ Import Namespace="PRINODOR.ExceptionManagement" %>
<script runat="server">
	void Page_Load(object sender, EventArgs e)
	{
		try
		{
			Ems.ValidateControl(Request.QueryString["city"] != null, "city", "Please give a city");
			Ems.ValidateControl(false, "zip", "Zip code is wrong");
			Ems.ThrowBufferedExceptions("The address is incomplete");
		}
		catch (Exception ex)
		{
			Ems.HandleException(ex, HandleAction.Publish);
		}
	}

	public void PublishValidationException(ValidationException exception)
	{
		WebHelper.DistributeErrors(exception, this, MatchMode.BaseName, true);
		lblState.Text = "city:" + valCity.IsValid + " zip:" + valZip.IsValid;
		exception.Published = true;
	}
</script>
<html><body><form runat="server">
<asp:TextBox ID="txtCity" runat="server" />
<asp:RequiredFieldValidator ID="valCity" ControlToValidate="txtCity" ErrorMessage="City" Display="Static" runat="server" />
<asp:TextBox ID="txtZip" runat="server" Text="1" />
<asp:RequiredFieldValidator ID="valZip" ControlToValidate="txtZip" ErrorMessage="Zip" runat="server" />
<asp:Label ID="lblState" runat="server" />
</form></body></html>
