/*
 * Runs the test pages and web service through WebHost and checks what the library adds in a web
 * application. This covers a redirect to a report page with request, session and control details;
 * publishing on the failing page when no report page is set; warnings kept in the session;
 * validation placed on page validators; SOAP faults for web method failures; and HTTP error
 * classification. Each test creates a new host over its own copied folder.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Services.Protocols;
using System.Xml;
using PRINODOR.ExceptionManagement;
using Xunit;

namespace ExceptionManagementTests
{
	public class WebTests
	{
		[Fact]
		public void PageFailureIsReportedOnTheReportPageAndInTheAppFolder()
		{
			WebHost host = WebHost.Create("WebForms", "Report.aspx");
			WebHost.Response failed = host.Get("Order.aspx", "fail=1&city=Oslo");
			// The failing page ends in a 302 to the report page set in Web.config.
			Assert.Equal(302, failed.Status);
			Assert.Equal("/Report.aspx", failed.Location);

			// The report is read in a second request that carries the session cookie kept by
			// WebHost.
			string report = System.Net.WebUtility.HtmlDecode(host.Get("Report.aspx", "").Body);
			Assert.StartsWith("Order failed for Oslo", report);
			Assert.Contains("RawUrl=\"/Order.aspx?fail=1&city=Oslo\"", report);
			Assert.Contains("ClrVersion=", report);
			// No value may be written with an empty name.
			Assert.DoesNotContain(" =null;", report);
			Assert.Contains("SessionVariables: cart=\"3 apples\"", report);
			Assert.Contains("txtCity (TextBox): Text=\"Oslo\"", report);
			Assert.Contains("valCity (RequiredFieldValidator): ControlToValidate=\"txtCity\"; IsValid=True", report);
			Assert.Contains("gridLines (DataGrid): SelectedItem=System.Web.UI.WebControls.DataGridItem;", report);
			// The same failure is also written to errors.log in the application folder.
			Assert.Contains("Order failed for Oslo", File.ReadAllText(Path.Combine(host.Folder, "errors.log")));

			// A request for a page that does not exist returns this text as its whole body.
			Assert.Equal("Page not found.", host.Get("Missing.aspx", "").Body);
		}

		[Fact]
		public void WithoutReportPageThePageItselfPublishes()
		{
			WebHost host = WebHost.Create("WebForms", "");
			string page = System.Net.WebUtility.HtmlDecode(host.Get("SelfReport.aspx", "").Body);
			Assert.Contains("Shown on the failing page", page);
			// The handler's generated class name appears in the report.
			Assert.Contains("Handler (selfreport_aspx)", page);
		}

		[Fact]
		public void WarningsLiveInTheSessionAndEachRequestStartsAfresh()
		{
			WebHost host = WebHost.Create("WebForms", "Report.aspx");
			host.Get("Warnings.aspx", "add=late");
			// The first request's warning survives in the session and is listed before the new
			// one.
			Assert.Equal("Warnings:late,early", host.Get("Warnings.aspx", "add=early").Body.Trim());
			// Dropping the cookie starts a new session, which has no warnings.
			host.Cookie = null;
			Assert.Equal("Warnings:", host.Get("Warnings.aspx", "").Body.Trim());
		}

		[Fact]
		public void ValidationIsPlacedOnTheValidatorsOfThePage()
		{
			WebHost host = WebHost.Create("WebForms", "Report.aspx");
			string page = host.Get("Validate.aspx", "").Body;
			// With no input, both validators fail and show the messages placed on them.
			Assert.Contains("city:False zip:False", page);
			Assert.Contains("Please give a city", page);
			Assert.Contains("Zip code is wrong", page);
			// Giving a city makes only the city validator pass.
			Assert.Contains("city:True zip:False", host.Get("Validate.aspx", "city=Oslo").Body);
		}

		static XmlDocument CallService(WebHost host, int quantity)
		{
			// A SOAP 1.1 envelope that calls Order with one quantity; WebHost adds the SOAPAction
			// header for Order because a body is given.
			string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
				+ "<soap:Body><Order xmlns=\"http://tempuri.org/\"><quantity>" + quantity + "</quantity></Order></soap:Body></soap:Envelope>";
			WebHost.Response response = host.Send("Service.asmx", "", "POST", "text/xml; charset=utf-8", envelope);
			// Both a validation failure and a server failure come back as status 500 with a fault
			// body.
			Assert.Equal(500, response.Status);
			XmlDocument fault = new XmlDocument();
			fault.LoadXml(response.Body);
			return fault;
		}

		[Fact]
		public void WebMethodFailuresBecomeSoapFaultsAndClientsUnwrapThem()
		{
			WebHost host = WebHost.Create("WebService", "");
			XmlDocument validation = CallService(host, 0);
			// A validation failure is reported as the client's fault, with its message, method
			// name and parameters in the detail element.
			Assert.EndsWith(":Client", validation.SelectSingleNode("//faultcode").InnerText);
			XmlNode detail = validation.SelectSingleNode("//detail");
			Assert.Equal("Quantity 0 must be positive", detail.SelectSingleNode("*[local-name()='Message']").InnerText);
			Assert.Equal("Order", detail.SelectSingleNode("*[local-name()='ServiceMethod']").InnerText);
			Assert.Equal("(quantity=0)", detail.SelectSingleNode("*[local-name()='Parameters']").InnerText);

			XmlDocument failure = CallService(host, 500);
			// Any other failure is a server fault.
			Assert.EndsWith(":Server", failure.SelectSingleNode("//faultcode").InnerText);
			string faultString = failure.SelectSingleNode("//faultstring").InnerText;
			Assert.Contains("Stock is too low", faultString);
			Assert.StartsWith("Stock is too low", failure.SelectSingleNode("//detail").InnerText.Trim());

			// The client side: a proxy raises the server fault as a SoapException.
			TestHost.Start(() => InitHelper.InitializeForWebService(false));
			// Builds the fault that a client proxy would raise, with the service URL as its actor.
			SoapException received = new SoapException(faultString, SoapException.ServerFaultCode, "http://localhost/Service.asmx");
			Exception unwrapped = Ems.HandleException(received, HandleAction.HandleOnly);
			// In the default wrap mode, the client gets a RemoteServerException that carries the
			// server's text and the service URL.
			RemoteServerException remote = Assert.IsType<RemoteServerException>(unwrapped);
			Assert.Contains("Remote server returned error: ", remote.Message);
			Assert.Contains("Stock is too low", remote.Message);
			Assert.Equal("http://localhost/Service.asmx", remote.AdditionalInfo["Service"]);
			Ems.Settings.ClientSoapWrapMode = SoapExceptionWrapMode.ApplicationException;
			// In ApplicationException mode, the SoapException becomes the inner exception instead.
			Assert.Same(received, Ems.HandleException(received, HandleAction.HandleOnly).InnerException);
		}

		[Fact]
		public void HttpErrorsAreClassified()
		{
			// A 404 counts as a standard HTTP error; a 500 and non-HTTP exceptions do not.
			Assert.True(WebHelper.IsHttpStandardError(new HttpException(404, "missing")));
			Assert.False(WebHelper.IsHttpStandardError(new HttpException(500, "broken")));
			Assert.False(WebHelper.IsHttpStandardError(new InvalidOperationException()));
			Assert.Equal("You are not allowed to view this page.", WebHelper.GetHttpErrorMessage(403));
			Assert.Equal("Unknown Http error: code=418", WebHelper.GetHttpErrorMessage(418));
			// Outside a request there is no web exception to find, so null is returned.
			Assert.Null(WebHelper.GetRealWebException());
		}
	}
}
