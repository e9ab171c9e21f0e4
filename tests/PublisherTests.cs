/*
 * Sends a real failure through one publisher at a time and checks where each report arrives:
 * console output, a file, trace listeners, a local event log store, an SMTP listener and a
 * database row. The last test shows that a publisher whose format matches nothing writes nothing.
 * It also shows that a failing publisher is reported through the next one instead of stopping
 * publication.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Data.Odbc;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Classes;
using PRINODOR.ExceptionManagement.Processing;
using Xunit;

namespace ExceptionManagementTests
{
	public class PublisherTests
	{
		/// <summary>
		/// Handles a real failure and publishes it through the given publisher only.
		/// </summary>
		static void Publish(IReportPublisher publisher, string message)
		{
			TestHost.Start(() => InitHelper.InitializeNonSpecific(false));
			Ems.Settings.ReportPublishers.Clear();
			Ems.Settings.ReportPublishers.Add(publisher);
			// The exception is thrown and caught here, so the report has a real stack trace to
			// show.
			try
			{
				throw new InvalidOperationException(message);
			}
			catch (Exception ex)
			{
				Ems.HandleException(ex, HandleAction.Publish);
			}
		}

		[Fact]
		public void ConsoleShowsTheReportAndWaitsForEnter()
		{
			TextWriter oldOut = Console.Out;
			TextReader oldIn = Console.In;
			StringWriter output = new StringWriter();
			// A single newline satisfies the wait for Enter, and a Peek of -1 afterwards proves
			// the publisher consumed it.
			StringReader input = new StringReader(Environment.NewLine);
			Console.SetOut(output);
			Console.SetIn(input);
			try
			{
				Publish(new ReportPublisherConsole(true), "Console failure");
			}
			finally
			{
				// Restoring the console streams in finally keeps a failed publish from leaving
				// later tests writing into this buffer.
				Console.SetOut(oldOut);
				Console.SetIn(oldIn);
			}
			Assert.Contains("Console failure", output.ToString());
			Assert.EndsWith("Press Enter to continue...", output.ToString());
			Assert.Equal(-1, input.Peek());
		}

		[Fact]
		public void FileGetsTheReportAtAFullPath()
		{
			string path = Path.Combine(Path.GetTempPath(), "ems-" + Guid.NewGuid() + ".log");
			Publish(new ReportPublisherFile(path), "File failure");
			Assert.Contains("File failure", File.ReadAllText(path));
			File.Delete(path);
		}

		[Fact]
		public void TraceListenersGetTheReport()
		{
			StringWriter trace = new StringWriter();
			TextWriterTraceListener listener = new TextWriterTraceListener(trace);
			Trace.Listeners.Add(listener);
			try
			{
				Publish(new ReportPublisherTrace("Shop"), "Trace failure");
			}
			finally
			{
				Trace.Listeners.Remove(listener);
			}
			Assert.Contains("Shop: ", trace.ToString());
			Assert.Contains("Trace failure", trace.ToString());
		}

		[Fact]
		public void EventLogGetsTheReportAndInternalErrors()
		{
			string folder = Path.Combine(Path.GetTempPath(), "ems-eventlog-" + Guid.NewGuid());
			// Setting MONO_EVENTLOG_TYPE to "local:" plus a folder makes Mono's EventLog store
			// entries as files under that folder, which the test reads back.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
			try
			{
				TestHost.Start(null);
				InitHelper.InitializeForWindowsService(false);
				Ems.HandleException(new InvalidOperationException("Event log failure"), HandleAction.Publish);
				// Internal errors are written to the same event log under a name of their own, as
				// the second pair of asserts shows.
				EmsInternalError.Add("Internal trouble");
			}
			finally
			{
				Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
			}
			string entries = "";
			// Every file under the Application log folder, at any depth, is joined into one string
			// for searching.
			foreach (string file in Directory.GetFiles(Path.Combine(folder, "Application"), "*", SearchOption.AllDirectories))
				entries += File.ReadAllText(file);
			Assert.Contains("Event log failure", entries);
			Assert.Contains("EMS_APPLICATION_EXCEPTIONS", entries);
			Assert.Contains("Internal trouble", entries);
			Assert.Contains("EMS_INTERNAL_EXCEPTIONS", entries);
			Directory.Delete(folder, true);
		}

		[Fact]
		public void EmailCarriesTheReport()
		{
			using (SmtpListener smtp = new SmtpListener())
			{
				Publish(new ReportPublisherEmail("127.0.0.1", "admin@example.com", "app@example.com", "Application error"), "Mail failure");
				string data = smtp.WaitForData();
				Assert.Contains("Subject: Application error", data);
				Assert.Contains("Mail failure", data);
			}
		}

		[Fact]
		public void DatabaseRowHoldsTheReport()
		{
			string connectionString = Database.ConnectionString;
			// A random application id identifies this test's row among others left in the table.
			int appId = new Random().Next(1000, 1000000);
			Publish(new ReportPublisherDatabase(connectionString, DbProviderType.Odbc, "s", appId), "Database failure");
			Assert.Contains("Database failure", (string)Database.Scalar("SELECT ErrorReport FROM tblExceptionLog WHERE AppID = ?", appId));
		}

		[Fact]
		public void EmptyFormatPublishesNothingAndAFailingPublisherDoesNotStopTheNext()
		{
			string path = Path.Combine(Path.GetTempPath(), "ems-" + Guid.NewGuid() + ".log");
			ReportPublisherFile empty = new ReportPublisherFile(path);
			// With a format name that matches nothing, no file is created.
			empty.ReportFormat = "NoSuchFormat";
			Publish(empty, "Nothing to write");
			Assert.False(File.Exists(path));

			CapturePublisher next = new CapturePublisher();
			TestHost.Start(() => InitHelper.InitializeNonSpecific(false));
			Ems.Settings.ReportPublishers.Clear();
			// This email publisher, with an empty server and empty addresses, fails, and the next
			// publisher's text includes that failure.
			Ems.Settings.ReportPublishers.Add(new ReportPublisherEmail("", "", "", ""));
			Ems.Settings.ReportPublishers.Add(next);
			Ems.HandleException(new InvalidOperationException("Second"), HandleAction.Publish);
			Assert.Contains("Publisher ReportPublisherEmail failed", next.LastText);
		}
	}
}
