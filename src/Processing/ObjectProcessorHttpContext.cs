/*
 * Reports ASP.NET request state when an exception is processed. AddTypeMembers lists which members
 * of the context, request, response, browser, certificate, session, application and cookie types
 * are reported. BeginProcessing adds the current HttpContext as a global, which gives the later
 * passes a starting object. InspectObjects then gets the newly found objects and adds a group of
 * session variables under the first session state among them. Failures during inspection go to
 * Ems.HandleException and are not rethrown.
 */
using System;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Processing;
using PRINODOR.ExceptionManagement.Classes;

#pragma warning disable 1591

namespace PRINODOR.ExceptionManagement.Processing
{
	public class ObjectProcessorHttpContext : IObjectProcessor
	{
		public ObjectProcessorHttpContext()
		{
		}

		public virtual void AddTypeMembers(TypeMembersDictionary members)
		{
			members.Add(typeof(System.Web.HttpContext), "Handler,Request,Response,Application,Session,Cache,Server.ScriptTimeout,Timestamp,User.Identity,ClientCertificate,SkipAuthorization");
			members.Add(typeof(System.Web.HttpRequest), "RawUrl,PathInfo,PhysicalPath,HttpMethod,TotalBytes,IsSecureConnection,IsAuthenticated,UrlReferrer,UserHostAddress,UserHostName,UserLanguages,Cookies,Browser");
			members.Add(typeof(System.Web.HttpResponse), "Buffer,BufferOutput,Cookies,CacheControl,ContentEncoding,ContentType,Cookies,Expires,IsClientConnected,RedirectLocation,Status,StatusCode,StatusDescription,SuppressContent");
			members.Add(typeof(System.Web.HttpBrowserCapabilities), "Type,Version,Platform,Win32,Crawler,AOL,Beta,Cookies,Frames,JavaScript,JavaApplets,VBScript,ActiveXControls,Tables,ClrVersion");
			members.Add(typeof(System.Web.HttpClientCertificate), "Certificate,Cookie,Flags,IsPresent,ValidFrom,ValidUntil,Issuer,IsValid,KeySize,SecretKeySize,SerialNumber,ServerIssuer,ServerSubject,Subject");
			members.Add(typeof(System.Web.SessionState.HttpSessionState), "SessionID,IsCookieless,IsNewSession,IsReadOnly,IsSynchronized,Mode,CodePage,Count,Timeout,StaticObjects");
			members.Add(typeof(System.Web.HttpApplicationState), "StaticObjects");
			members.Add(typeof(System.Web.HttpCookie), "Name,Path,Value,Expires");
		}

		public virtual void BeginProcessing(ExceptionInfo exceptionInfo)
		{
			// HttpContext.Current is null when no request is running on this thread, and then no
			// global is added.
			if(System.Web.HttpContext.Current != null)
				exceptionInfo.Globals.Add("HttpContext", System.Web.HttpContext.Current);
		}

		public virtual void InspectObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection newObjects)
		{
			try
			{
				ObjectInfoCollection infos = newObjects.SelectObjects(typeof (System.Web.SessionState.HttpSessionState));
				// Only the first session state found is expanded; if the new objects hold none,
				// nothing is added.
				if (infos.Count == 0)
					return;

				ObjectInfo info = infos[0];
				System.Web.SessionState.HttpSessionState session = info.Value as System.Web.SessionState.HttpSessionState;

				// Each session key becomes a property of the "SessionVariables" group, with the
				// value read through the session indexer, so the report lists the variables under
				// the session entry.
				ObjectInfo svars = info.AddGroup("SessionVariables");
				foreach (string key in session.Keys)
					svars.AddProperty(key, session[key]);
			}
			catch(Exception e)
			{
				// The exception is passed on together with exceptionInfo and newObjects, so a
				// failure ends only this inspection pass.
				Ems.HandleException(this, e, Ems.AsParams(exceptionInfo, newObjects));
			}
		}

		public virtual void FinalizeObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection allObjects)
		{
		}
	}
}
