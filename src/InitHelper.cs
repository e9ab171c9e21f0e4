/*
 * Configures the shared Ems settings for one kind of host in a single call. Most entry points hook
 * the unhandled-exception events that host raises, then run InitializeInternal. That method
 * records the application type, ties the debug flags to debugBuild, initializes the database, file
 * and dispose helpers, and adds the common object processors, text report builder and trace
 * publisher. Host-specific processors, publishers and overrides are appended after it, so values
 * it sets, such as EnableBeep, can be overwritten.
 */
using System;
using System.Windows.Forms;
using System.Threading;

using PRINODOR.ExceptionManagement.Processing;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement {
	public sealed class InitHelper {
		private InitHelper() {
		}
		public static void InitializeForWindowsForms(bool debugBuild) {
			// Application.ThreadException covers UI-thread exceptions and the AppDomain event
			// covers the rest; each call subscribes again, so a second call makes Ems receive
			// every event twice.
			HookToWindowsFormsThreadExceptionEvent();
			HookToAppDomainUnhandledExceptionEvent();
			InitializeInternal(ApplicationType.WindowsForms, debugBuild);
			Ems.Settings.AllowMessageBox=true;
			Ems.Settings.ObjectProcessors.Add(new ObjectProcessorWinForms());
			// Appended after the trace publisher that InitializeInternal adds, so both publishers
			// are in the list.
			Ems.Settings.ReportPublishers.Add(new ReportPublisherWinForm(debugBuild));
		}
		public static void InitializeForConsoleApplication(bool debugBuild) {
			HookToAppDomainUnhandledExceptionEvent();
			InitializeInternal(ApplicationType.Console, debugBuild);
			Ems.Settings.ReportPublishers.Add(new ReportPublisherConsole(debugBuild));
		}
		public static void InitializeForWebForms(bool debugBuild, string exceptionReportPageUrl) {
			HookToAppDomainUnhandledExceptionEvent();
			InitializeInternal(ApplicationType.WebForms, debugBuild);
			Ems.Settings.ObjectProcessors.Add(new ObjectProcessorHttpContext());
			Ems.Settings.ObjectProcessors.Add(new ObjectProcessorWebForms());
			Ems.Settings.ForeignNamespaces.Add("System.Web");
			Ems.Settings.WebPersistDataInSession=true;
			Ems.ServicesInstancePerThread=true;
			Ems.Settings.ReportPublishers.Add(new ReportPublisherWebPage(exceptionReportPageUrl));
			// Overrides the EnableBeep=debugBuild set by InitializeInternal, so web hosts never
			// beep.
			Ems.Settings.EnableBeep=false;
		}
		public static void InitializeForWebService(bool debugBuild) {
			HookToAppDomainUnhandledExceptionEvent();
			InitializeInternal(ApplicationType.WebService, debugBuild);
			Ems.Settings.ObjectProcessors.Add(new ObjectProcessorHttpContext());
			Ems.Settings.WebPersistDataInSession=false;
			Ems.ServicesInstancePerThread=true;
			Ems.Settings.EnableBeep=false;
			// Debug builds hand SOAP clients the exception unwrapped (NoWrap); release builds wrap
			// it as RemoteServerException.
			if (debugBuild) Ems.Settings.ClientSoapWrapMode=SoapExceptionWrapMode.NoWrap; else Ems.Settings.ClientSoapWrapMode=SoapExceptionWrapMode.RemoteServerException;
		}
		public static void InitializeForPlugIn(bool debugBuild) {
			InitializeInternal(ApplicationType.PlugIn, debugBuild);
			HookToWindowsFormsThreadExceptionEvent();
			HookToAppDomainUnhandledExceptionEvent();
			// Passes true instead of debugBuild, so the plug-in publisher gets the same argument
			// in every build; EnableBeep below likewise overrides the debugBuild value.
			Ems.Settings.ReportPublishers.Add(new ReportPublisherWinForm(true));
			Ems.Settings.ForeignNamespaces.AddRange("System", "Microsoft");
			Ems.Settings.EnableBeep=true;
		}
		public static void InitializeForWindowsService(bool debugBuild) {
			InitializeInternal(ApplicationType.WindowsService, debugBuild);
			Ems.Settings.ForeignNamespaces.AddRange("System", "Microsoft");
			Ems.Settings.ReportPublishers.Add(new ReportPublisherEventLog());
		}
		public static void InitializeNonSpecific(bool debugBuild) {
			InitializeInternal(ApplicationType.NotSpecified, debugBuild);
		}
		internal static void InitializeInternal(ApplicationType applicationType, bool debugBuild) {
			Ems.Settings.SetApplicationType(applicationType);
			Ems.Settings.DebugBuild=debugBuild;
			// Message verification, format exceptions, beeping and the log all follow debugBuild,
			// so a release build (false) turns each of them off.
			Ems.Settings.MessageVerificationEnabled=debugBuild;
			Ems.Settings.AllowFormatException=debugBuild;
			Ems.Settings.EnableBeep=debugBuild;
			Ems.Log.Enabled=debugBuild;
			DbHelper.Initialize();
			// FileHelper.Initialize attaches its cleanup handler and returns early if that was
			// already done.
			FileHelper.Initialize();
			DisposeHelper.Initialize();
			// These common entries go in before any host-specific ones, which the public entry
			// points append afterwards.
			Ems.Settings.ObjectProcessors.Add(new ObjectProcessorBasicTypes());
			Ems.Settings.ObjectProcessors.Add(new ObjectProcessorAdo(true, debugBuild));
			Ems.Settings.ObjectProcessors.Add(new ObjectProcessorData());
			Ems.Settings.ObjectProcessors.Add(new ObjectProcessorXml());
			Ems.Settings.ReportBuilders.Add(new ReportBuilderText());
			Ems.Settings.ReportPublishers.Add(new ReportPublisherTrace());
		}
		private static void HookToWindowsFormsThreadExceptionEvent() {
			Application.ThreadException+=new ThreadExceptionEventHandler(Ems.WindowsApplication_ThreadException);
		}
		private static void HookToAppDomainUnhandledExceptionEvent() {
			AppDomain.CurrentDomain.UnhandledException+=new UnhandledExceptionEventHandler(Ems.CurrentDomain_UnhandledException);
		}
		private static bool Defined(string value) {
			return !(value==null || value.Length==0);
		}
	}
}
