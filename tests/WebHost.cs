/*
 * Hosts the test web application in its own ASP.NET application domain and sends it requests
 * without a web server. Create copies the web folder and the needed binaries to a new temp folder,
 * patches Web.config, and returns a proxy to the WebHost made inside the new domain. Get and Send
 * then run in that domain: they feed a worker request to HttpRuntime and read back the status,
 * Location, body and session cookie.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace ExceptionManagementTests
{
	/// <summary>
	/// The host's part of running the test pages in tests/web under Mono's ASP.NET runtime: an
	/// application domain over a copy of the folder with the library in its bin/, and one
	/// HttpRuntime.ProcessRequest for each request. The session cookie is carried between
	/// requests as a browser would.
	/// </summary>
	public class WebHost : MarshalByRefObject
	{
		public static WebHost Create(string applicationKind, string reportPageUrl)
		{
			string folder = Path.Combine(Path.GetTempPath(), "ems-web-" + Guid.NewGuid());
			string bin = Path.Combine(folder, "bin");
			Directory.CreateDirectory(bin);
			string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
			foreach (string file in Directory.GetFiles(source))
				File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
			string config = Path.Combine(folder, "Web.config");
			// Replace matches only the exact default attribute text, so Web.config must keep
			// value="Report.aspx" and value="WebForms" for these settings to change.
			File.WriteAllText(config, File.ReadAllText(config).Replace("value=\"Report.aspx\"", "value=\"" + reportPageUrl + "\"")
				.Replace("value=\"WebForms\"", "value=\"" + applicationKind + "\""));
			foreach (string file in new[] { "PRINODOR.ExceptionManagement.dll", "PRINODOR.ExceptionManagement.Tests.dll", "libkernel32.so" })
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(bin, file));
			// ApplicationHost creates the domain and the WebHost inside it; the caller gets a
			// proxy, which is why the class derives from MarshalByRefObject and Response is
			// serializable.
			return (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", folder);
		}

		public string Cookie;

		public string Folder { get { return HttpRuntime.AppDomainAppPath; } }

		public Response Get(string page, string query)
		{
			return Send(page, query, null, null, null);
		}

		public Response Send(string page, string query, string verb, string contentType, string body)
		{
			StringWriter output = new StringWriter();
			Request request = new Request(page, query, output, Cookie, verb, contentType, body);
			HttpRuntime.ProcessRequest(request);
			// ProcessRequest may return before the request ends, so the response is read only
			// after EndOfRequest sets Done, or after 30 seconds.
			request.Done.WaitOne(30000);
			// Only the name=value part before the first ';' is kept for the next Cookie header; a
			// response without Set-Cookie leaves the previous cookie in place.
			if (request.SetCookie != null) Cookie = request.SetCookie.Split(';')[0];
			return new Response { Status = request.Status, Location = request.Location, Body = output.ToString() };
		}

		/// <summary>
		/// Returning null gives the remote object no lease limit, so the proxy stays usable for as
		/// long as the tests need it.
		/// </summary>
		public override object InitializeLifetimeService() { return null; }

		[Serializable]
		public class Response
		{
			public int Status;
			public string Location;
			public string Body;
		}

		class Request : SimpleWorkerRequest
		{
			readonly string _cookie, _verb, _contentType;
			readonly byte[] _body;
			public readonly System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false);
			public int Status = 200;
			public string Location, SetCookie;

			public Request(string page, string query, TextWriter output, string cookie, string verb, string contentType, string body)
				: base(page, query, output)
			{
				_cookie = cookie;
				_verb = verb;
				_contentType = contentType;
				// The body is kept as UTF-8 bytes and handed over whole as the preloaded entity;
				// with a null body no entity is reported.
				_body = body == null ? null : System.Text.Encoding.UTF8.GetBytes(body);
			}

			public override string GetHttpVerbName() { return _verb ?? base.GetHttpVerbName(); }
			public override byte[] GetPreloadedEntityBody() { return _body; }
			public override bool IsEntireEntityBodyIsPreloaded() { return _body != null; }
			public override int GetTotalEntityBodyLength() { return _body == null ? 0 : _body.Length; }
			public override int GetPreloadedEntityBodyLength() { return GetTotalEntityBodyLength(); }

			public override string[][] GetUnknownRequestHeaders()
			{
				// Any request that has a body is treated as a call to the Order web method through
				// the SOAPAction header.
				return _body == null ? null : new[] { new[] { "SOAPAction", "\"http://tempuri.org/Order\"" } };
			}

			public override string GetUnknownRequestHeader(string name)
			{
				return name == "SOAPAction" && _body != null ? "\"http://tempuri.org/Order\"" : null;
			}

			public override string GetKnownRequestHeader(int index)
			{
				// Cookie and content type come from the caller; other known headers fall back to
				// the base request.
				if (index == HeaderCookie) return _cookie;
				if (index == HeaderContentType) return _contentType;
				if (index == HeaderContentLength && _body != null) return _body.Length.ToString();
				return base.GetKnownRequestHeader(index);
			}

			/// <summary>
			/// Records the status instead of writing it out, for Response.Status.
			/// </summary>
			public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }

			public override void SendKnownResponseHeader(int index, string value)
			{
				if (index == HeaderLocation) Location = value;
				// Location and Set-Cookie can arrive as known or unknown headers, so both routes
				// are captured.
				if (index == HeaderSetCookie) SetCookie = value;
			}

			public override void SendUnknownResponseHeader(string name, string value)
			{
				if (name == "Set-Cookie") SetCookie = value;
				if (name == "Location") Location = value;
			}

			/// <summary>
			/// Signals Send that the response is complete.
			/// </summary>
			public override void EndOfRequest() { Done.Set(); }
		}
	}
}
