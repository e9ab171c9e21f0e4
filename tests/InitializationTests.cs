/*
 * Checks what each InitHelper entry point sets up: application type, flags, object processors and
 * report publishers for console, Windows Forms, web forms, web service, plug-in, Windows service
 * and unspecified hosts. A second test compiles a small console program against the library, runs
 * it under mono and reads its output to confirm that an uncaught exception is still published as a
 * fatal error.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Processing;
using Xunit;

namespace ExceptionManagementTests
{
	public class InitializationTests
	{
		static string[] Names(System.Collections.IEnumerable items)
		{
			// Reduces a collection to its items' type names, so the order of processors and
			// publishers can be compared as strings.
			return items.Cast<object>().Select(item => item.GetType().Name).ToArray();
		}

		static void Fresh()
		{
			TestHost.Start(null);
			// Publishers are cleared after the start, so the indexes checked below refer to what
			// the following initializer adds.
			Ems.Settings.ReportPublishers.Clear();
		}

		[Fact]
		public void EachKindOfApplicationGetsItsSettings()
		{
			string[] basic = { "ObjectProcessorBasicTypes", "ObjectProcessorAdo", "ObjectProcessorData", "ObjectProcessorXml" };

			Fresh();
			InitHelper.InitializeForConsoleApplication(true);
			Assert.Equal(ApplicationType.Console, Ems.Settings.ApplicationType);
			Assert.True(Ems.Settings.EnableBeep && Ems.Settings.MessageVerificationEnabled && Ems.Log.Enabled);
			// The console setup uses just these four processors, and Windows Forms and web forms
			// add their own after them.
			Assert.Equal(basic, Names(Ems.Settings.ObjectProcessors));
			Assert.Equal(new[] { "ReportPublisherTrace", "ReportPublisherConsole" }, Names(Ems.Settings.ReportPublishers));

			Fresh();
			InitHelper.InitializeForWindowsForms(false);
			Assert.True(Ems.Settings.AllowMessageBox);
			Assert.False(Ems.Settings.EnableBeep || Ems.Settings.AllowFormatException || Ems.Log.Enabled);
			Assert.Equal(basic.Concat(new[] { "ObjectProcessorWinForms" }), Names(Ems.Settings.ObjectProcessors));
			// The Windows Forms publisher comes second and uses the UserMessage format here, while
			// the plug-in setup below uses Text.
			Assert.Equal("UserMessage", ((ReportPublisherWinForm)Ems.Settings.ReportPublishers[1]).ReportFormat);

			Fresh();
			InitHelper.InitializeForWebForms(true, "Report.aspx");
			Assert.True(Ems.ServicesInstancePerThread && Ems.Settings.WebPersistDataInSession);
			Assert.False(Ems.Settings.EnableBeep);
			Assert.True(Ems.Settings.ForeignNamespaces.Contains("System.Web"));
			Assert.Equal(basic.Concat(new[] { "ObjectProcessorHttpContext", "ObjectProcessorWebForms" }), Names(Ems.Settings.ObjectProcessors));
			Assert.Equal("Report.aspx", ((ReportPublisherWebPage)Ems.Settings.ReportPublishers[1]).ExceptionReportPageUrl);

			Fresh();
			InitHelper.InitializeForWebService(false);
			Assert.Equal(SoapExceptionWrapMode.RemoteServerException, Ems.Settings.ClientSoapWrapMode);
			Assert.Equal(ApplicationType.WebService, Ems.Settings.ApplicationType);

			Fresh();
			InitHelper.InitializeForPlugIn(false);
			Assert.True(Ems.Settings.EnableBeep);
			Assert.Equal(new[] { "System", "Microsoft" }, Ems.Settings.ForeignNamespaces.GetStrings());
			Assert.Equal("Text", ((ReportPublisherWinForm)Ems.Settings.ReportPublishers[1]).ReportFormat);

			Fresh();
			InitHelper.InitializeForWindowsService(true);
			Assert.Equal("ReportPublisherEventLog", Names(Ems.Settings.ReportPublishers)[1]);

			Fresh();
			InitHelper.InitializeNonSpecific(true);
			Assert.Equal(ApplicationType.NotSpecified, Ems.Settings.ApplicationType);
			Assert.Equal(new[] { "ReportPublisherTrace" }, Names(Ems.Settings.ReportPublishers));
			TestHost.Start(null);
		}

		[Fact]
		public void ConsoleApplicationPublishesAnExceptionNobodyCatches()
		{
			string folder = AppDomain.CurrentDomain.BaseDirectory;
			string program = Path.Combine(folder, "Unhandled.exe");
			// The executable is built in the test folder so it can load
			// PRINODOR.ExceptionManagement.dll from that same folder.
			CompilerParameters parameters = new CompilerParameters(new[] { "System.dll", Path.Combine(folder, "PRINODOR.ExceptionManagement.dll") }, program) { GenerateExecutable = true };
			CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
				"class P { static void Main() { PRINODOR.ExceptionManagement.InitHelper.InitializeForConsoleApplication(true);"
				+ " throw new System.InvalidOperationException(\"Nobody caught this\"); } }");
			Assert.Empty(compiled.Errors);
			ProcessStartInfo start = new ProcessStartInfo("mono", program)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = folder
			};
			Process run = Process.Start(start);
			// One line on standard input answers the wait for Enter, so the child process can
			// finish.
			run.StandardInput.WriteLine();
			string output = run.StandardOutput.ReadToEnd();
			run.WaitForExit();
			// "Fatal Application Error" shows that the handler the initializer installed published
			// the uncaught exception.
			Assert.Contains("Fatal Application Error", output);
			Assert.Contains("Nobody caught this", output);
			Assert.Contains("Exception (InvalidOperationException)", output);
		}
	}
}
