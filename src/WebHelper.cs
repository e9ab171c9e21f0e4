/*
 * Connects exception handling to ASP.NET. It puts ValidationException messages onto page
 * validators, reads the last server error, maps HTTP codes to messages, shapes SOAP faults on both
 * client and server sides, and reaches the current request's handler, application and session.
 * Validator distribution walks the control tree once to collect every BaseValidator. For each
 * validation exception it then marks invalid the first validator whose target control ID matches
 * the exception's ControlId. Most helpers tolerate a missing HttpContext by returning null or a
 * fresh object.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Reflection;
using PRINODOR.Configuration;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement
{
	public sealed class WebHelper
	{
		#region STR_SOAP_EXC_PREFIX

		private const string STR_SOAP_EXC_PREFIX = "System.Web.Services.Protocols.SoapException:";

		#endregion STR_SOAP_EXC_PREFIX

		#region Public methods

		#region Distribute errors

		/// <summary>
		/// An exception without children is distributed itself; otherwise only child
		/// ValidationExceptions not yet marked Published are sent, and the parent's own ControlId
		/// is not used. Children with no matching validator stay unpublished.
		/// </summary>
		public static void DistributeErrors(ValidationException exception, Control form, MatchMode match, bool clearOld)
		{
			ArrayList allValidators = GetAllValidators(form);

			if (clearOld) ClearErrors(allValidators);

			if (!exception.HasChildExceptions) DistributeMessage(exception, allValidators, match);
			else foreach (Exception e in exception.ChildExceptions)
			{
				if (e is ValidationException && !((ValidationException) e).Published)
					DistributeMessage((ValidationException) e, allValidators, match);
			}
		}

		public static void ClearErrors(Control form) => ClearErrors(GetAllValidators(form));

		/// <summary>
		/// Resets every collected validator to valid; their error messages are left as they were.
		/// </summary>
		internal static void ClearErrors(ArrayList validators)
		{
			foreach (BaseValidator v in validators) v.IsValid = true;
		}

		#endregion Distribute errors

		#region Exceptions handling

		/// <summary>
		/// Unwraps one level of HttpUnhandledException so the caller sees the exception thrown by
		/// page code; having no last error gives null, and any exception while reading, such as no
		/// current HttpContext, also gives null.
		/// </summary>
		public static Exception GetRealWebException()
		{
			try
			{
				Exception ex = HttpContext.Current.Server.GetLastError();

				if (ex is HttpUnhandledException)
				{
					ex = ex.InnerException;
				}

				return ex;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		///		Indicates whether the passed exception is of of standard HTTP errors.
		///		If indication is positive, exception is likely thrown as bypassing normal page processing flow.
		///		Often in this case handling exception could cause undesired effect and it is 
		///		caller's responsibility to decide whether handling exception should be ignored 
		/// </summary>
		public static bool IsHttpStandardError(Exception exception)
		{
			HttpException httpEx = exception as HttpException;
			if (httpEx == null) return false;

			// Code 500 is treated as a real application failure; every other HTTP code, such as
			// 404, counts as a standard error.
			int code = httpEx.GetHttpCode();

			return (code != 500);
		}

		/// <summary>
		///		Returns a user-friendly message for standard Http error exceptions.
		///		This function can be called by ASPX error pages which are configured
		///		in <code>web.config</code> file in the <code>customErrors</code> node
		/// </summary>
		/// <param name="code">Http error code to process</param>
		/// <returns>
		///		Message suitable for displaying in a browser window
		/// </returns>
		public static string GetHttpErrorMessage(int code)
		{
			string msg = "";

			// Only 403, 404, 408 and 503 have fixed texts; any other code, for example 500, gives
			// Unknown Http error: code=500.
			switch (code)
			{
				case 403:
					msg = "You are not allowed to view this page.";
					break;

				case 404:
					msg = "Page not found.";
					break;

				case 408:
					msg = "The request has timed out.";
					break;

				case 503:
					msg = "The server is experiencing a heavy load.";
					break;

				default:
					msg = "Unknown Http error: code=" + code.ToString(CultureInfo.InvariantCulture);
					break;
			}

			return msg;
		}

		#endregion Exceptions handling

		#region Internal SOAP helpers

		internal static Exception WrapSoapExceptionOnClient(Exception exception, SoapExceptionWrapMode wrapMode)
		{
			// Anything that is not a SoapException, or a SOAP fault not coded as a server fault,
			// is returned untouched whatever wrapMode says.
			SoapException soapException = exception as SoapException;
			if (soapException == null) return exception;

			if (soapException.Code != SoapException.ServerFaultCode) return exception;

			// Trims the server text to its core: keep what follows the first -->, cut at the first
			// \nStack Trace and then at the first \n   at marker, and drop a leading SoapException
			// type prefix. Each marker is applied only when found after position 0.
			string msg = soapException.Message;

			// extract remote server message from the SoapException text

			int iClause = msg.IndexOf("-->");

			if (iClause > 0) msg = msg.Substring(iClause + 3);

			iClause = msg.IndexOf("\nStack Trace");
			if (iClause > 0) msg = msg.Substring(0, iClause);

			iClause = msg.IndexOf("\n   at ");
			if (iClause > 0) msg = msg.Substring(0, iClause);

			if (msg.StartsWith(STR_SOAP_EXC_PREFIX)) msg = msg.Substring(STR_SOAP_EXC_PREFIX.Length);

			// ApplicationException keeps the original as inner exception; RemoteServerException
			// carries only the trimmed text plus, when non-empty, the fault actor under
			// AdditionalInfo Service. Any other mode falls through to the original exception.
			switch (wrapMode)
			{
				case SoapExceptionWrapMode.NoWrap:
					return exception;

				case SoapExceptionWrapMode.ApplicationException:

					return new ApplicationException(msg, exception);

				case SoapExceptionWrapMode.RemoteServerException:

					RemoteServerException remoteException = new RemoteServerException("Remote server returned error: " + msg);

					if (soapException.Actor != null && soapException.Actor.Length > 0)
						remoteException.AdditionalInfo["Service"] = soapException.Actor;

					return remoteException;
			}

			return exception;
		}

		/// <summary>
		/// Validation failures become client faults whose detail holds the message, service method
		/// and parameters; anything else becomes a server fault carrying the original exception
		/// message.
		/// </summary>
		internal static SoapException
			WrapIntoSoapExceptionOnServer(Exception exception, bool debugBuild, VarPackage[] packages)
		{
			SoapException soapException = null;

			string requestUrl = "";

			// Outside a request the fault actor stays an empty string.
			if (HttpContext.Current != null) requestUrl = HttpContext.Current.Request.Url.ToString();

			ValidationException vex = exception as ValidationException;

			XmlDocument xmlDoc = new XmlDocument();

			XmlNode detail =
				xmlDoc.CreateNode(XmlNodeType.Element, SoapException.DetailElementName.Name, SoapException.DetailElementName.Namespace);

			if (vex != null)
			{
				FillDetailsForValidation(detail, vex, packages);

				soapException = new SoapException(vex.GetMessagesAsText(),
					SoapException.ClientFaultCode, requestUrl, detail);
			}
			else
			{
				ExceptionInfo exInfo = ExceptionUtility.GetExceptionInfo(exception);
				string excMsg = exception.Message;

				// Debug builds embed the full Text report in a CDATA child element, while other
				// builds put only the UserMessage report as plain text; without ExceptionInfo the
				// detail holds just the exception message.
				if (exInfo != null)
				{
					if (debugBuild)
					{
						string fullReport = exInfo.Reports["Text"];

						XmlNode exReport = xmlDoc.CreateNode(XmlNodeType.Element, "ServerExceptionReport",
							SoapException.DetailElementName.Namespace);

						XmlCDataSection cdataFullReport = xmlDoc.CreateCDataSection($"{Environment.NewLine}{fullReport}{Environment.NewLine}");

						exReport.AppendChild(cdataFullReport);

						detail.AppendChild(exReport);
					}
					else
					{
						string userMessage = exInfo.Reports["UserMessage"];
						detail.InnerText = $"{Environment.NewLine}{userMessage}{Environment.NewLine}";
					}
				}
				else detail.InnerText = exception.Message;

				soapException = new SoapException(excMsg, SoapException.ServerFaultCode, requestUrl, detail);
			}

			return soapException;
		}

		/// <summary>
		/// ServiceMethod is written only when a caller outside EMS is found, and Parameters only
		/// when a Parameters package was passed. Any exception replaces the whole detail text with
		/// an internal error note.
		/// </summary>
		private static void FillDetailsForValidation(XmlNode details, ValidationException exception, VarPackage[] packages)
		{
			try
			{
				XmlDocument doc = details.OwnerDocument;

				XmlNode msgNode =
					doc.CreateNode(XmlNodeType.Element, "Message", SoapException.DetailElementName.Namespace);

				msgNode.InnerText = exception.GetMessagesAsText();
				details.AppendChild(msgNode);

				// Stays empty when no caller is found.
				string paramNames = "";
				MethodBase caller = StackInfo.GetFirstNonEmsCaller();

				XmlNode methodNode;

				if (caller != null)
				{
					methodNode = doc.CreateNode(XmlNodeType.Element, "ServiceMethod", SoapException.DetailElementName.Namespace);
					methodNode.InnerText = caller.Name;
					details.AppendChild(methodNode);

					paramNames = ExceptionUtility.GetMethodParameterNames(caller);
				}

				VarPackage pack = null;

				// Only the first Parameters package is used; later ones are ignored.
				foreach (VarPackage p in packages)
					if (p.PackageType == VarPackageType.Parameters)
					{
						pack = p;
						break;
					}

				XmlNode paramsNode;

				if (pack != null)
				{
					paramsNode =
						doc.CreateNode(XmlNodeType.Element, "Parameters", SoapException.DetailElementName.Namespace);

					paramsNode.InnerText = "(" + ExceptionUtility.NameValuesToString(paramNames, pack.GetVariables()) + ")";
					details.AppendChild(paramsNode);
				}
			}
			catch (Exception ex) { details.InnerText = "(EMS internal error: " + ex.Message + ")"; }
		}

		#endregion Internal SOAP helpers

		#region Web helpers

		/// <summary>
		/// Returns the current request handler only if it implements IWebValidationPublisher;
		/// otherwise, or outside a request, null.
		/// </summary>
		internal static IWebValidationPublisher GetPageValidationPublisher()
		{
			if (HttpContext.Current == null) return null;

			IHttpHandler handler = HttpContext.Current.Handler;

			if (handler == null) return null;

			return handler as IWebValidationPublisher;
		}

		internal static HttpApplication GetHttpApplication()
		{
			try
			{ return HttpContext.Current.ApplicationInstance; }
			catch
			{
				return null;
			}
		}

		internal static bool HasWebSession() => (HttpContext.Current != null && HttpContext.Current.Session != null);

		/// <summary>
		/// With a session, new data is stored under key so later calls in that session return the
		/// same object; without a session, a fresh unstored object comes back on each call. Errors
		/// are logged and also give an unstored object, and null is returned only when there is no
		/// HttpContext.
		/// </summary>
		internal static PersistentExceptionData GetCreateWebSessionData(string key)
		{
			try
			{
				if (HttpContext.Current == null) return null;

				PersistentExceptionData data = null;

				HttpSessionState session = HttpContext.Current.Session;
				if (session != null) data = (PersistentExceptionData)session[key];

				if (data == null)
				{
					data = new PersistentExceptionData();
					if (session != null) session[key] = data;
				}

				return data;
			}
			catch (Exception ex) { EmsInternalError.Add(ex); }

			return new PersistentExceptionData();
		}

		#endregion Web helpers

		#endregion Public methods

		#region Private stuff

		#region Validation message distribution

		private static void DistributeMessage(ValidationException exception, ArrayList allValidators, MatchMode match)
		{
			// On a match the validator shows the exception message and turns invalid, and the
			// exception is marked Published so DistributeErrors skips it on a later call.
			BaseValidator validator = FindValidator(allValidators, exception.ControlId, match);

			if (validator != null)
			{
				validator.ErrorMessage = exception.Message;
				validator.IsValid = false;
				exception.Published = true;
			}
		}

		#region Find validator

		/// <summary>
		/// Returns the first validator, in tree order, whose ControlToValidate resolves to a
		/// control matching criteria. Empty criteria, validators without a target, and targets not
		/// found from the validator are skipped.
		/// </summary>
		private static BaseValidator FindValidator(ArrayList allValidators, string criteria, MatchMode match)
		{

			if (criteria == null || criteria.Length == 0) return null;

			foreach (BaseValidator validator in allValidators)
			{
				string controlName = validator.ControlToValidate;

				if (controlName == null || controlName.Length == 0) continue;

				Control control = validator.FindControl(controlName);

				if (control == null) continue;

				if (Matches(control, criteria, match)) return validator;
			}

			return null;
		}

		private static bool Matches(Control control, string criteria, MatchMode match)
		{
			if (control.ID == null) return false;

			switch (match)
			{
				// Tag matching is not supported for web controls and always fails.
				case MatchMode.Tag:
					return false;

				case MatchMode.Name:
					return control.ID.ToLower(CultureInfo.InvariantCulture) == criteria.ToLower(CultureInfo.InvariantCulture);

				// Case-insensitive suffix match that allows up to three extra leading characters:
				// ID txtCity matches City (7 - 4 = 3), but textBoxCity does not (11 - 4 = 7).
				case MatchMode.BaseName:
					return control.ID.ToLower(CultureInfo.InvariantCulture).EndsWith(criteria.ToLower(CultureInfo.InvariantCulture)) 
						   && (control.ID.Length - criteria.Length <= 3);
			}

			return false;
		}

		#endregion Find validator
		
		#region Get all validators

		private static ArrayList GetAllValidators(Control form)
		{
			ArrayList controls = new ArrayList();

			AddValidators(form, controls);

			return controls;
		}

		/// <summary>
		/// Depth-first walk that adds a control before its children, so validators are listed in
		/// control tree order.
		/// </summary>
		private static void AddValidators(Control control, ArrayList toList)
		{
			if (control is BaseValidator) toList.Add(control);

			foreach (Control c in control.Controls) AddValidators(c, toList);
		}

		#endregion Get all validators

		#endregion Validation message distribution

		#region Private Constructor

		private WebHelper() { }

		#endregion Private Constructor

		#endregion Private stuff
	}
}
