/*
 * Exercises the library at run time: event handlers that change the chosen action, cancel
 * processing or only observe it; per-thread buffers handed to another thread through the shared
 * buffer; exception information that survives a BinaryFormatter round trip; and the assembly's
 * installer run by Mono's installutil in a child process. The event test removes its handlers in
 * finally, because the event sources are static and shared with the tests that follow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Classes;
using PRINODOR.ExceptionManagement.Processing;
using Xunit;

namespace ExceptionManagementTests
{
	public class RuntimeTests
	{
		[Fact]
		public void EventsChangeActionsCancelAndObserve()
		{
			CapturePublisher publisher = TestHost.Start(() => InitHelper.InitializeNonSpecific(false));
			List<string> seen = new List<string>();
			// Sets the action to Buffer when ThrowingException is raised; the assertions below
			// expect the first exception to be returned and kept in BufferedExceptions.
			ThrowingExceptionEventHandler toBuffer = (s, e) => e.Action = HandleAction.Buffer;
			// Cancels after unwinding only for the exception whose message is "unwind".
			UnwindCompletedEventHandler stopUnwind = (s, e) => e.CancelProcessing = e.Exception.Message == "unwind";
			// Cancels only when the "build" exception reaches the report-building step.
			ProcessingExceptionEventHandler stopBuild = (s, e) => e.CancelProcessing = e.Exception.Message == "build" && e.Step == ExceptionProcessingStep.BuildingReports;
			// Records the name of each object being processed, such as the "totals" local.
			ProcessingObjectEventHandler watch = (s, e) => seen.Add(e.ObjectInfo.Name);
			// Marks the validation exception as published, so the test can see the handler ran.
			PublishingValidationEventHandler publish = (s, e) => { seen.Add("validation " + e.Exception.Message); e.Exception.Published = true; };
			InternalErrorEventHandler internalError = (s, e) => seen.Add(e.ErrorText);
			Ems.Events.ThrowingException += toBuffer;
			Ems.Events.UnwindCompleted += stopUnwind;
			Ems.Events.ProcessingException += stopBuild;
			Ems.Events.ProcessingObject += watch;
			Ems.Events.PublishingValidation += publish;
			ExceptionEvents.InternalError += internalError;
			try
			{
				Exception buffered = new InvalidOperationException("buffered");
				Assert.Same(buffered, Ems.HandleException(buffered, Ems.AsLocals("total", 12)));
				Assert.Same(buffered, Ems.BufferedExceptions[0]);

				Ems.HandleException(new InvalidOperationException("unwind"), HandleAction.Publish);
				Ems.HandleException(new InvalidOperationException("build"), HandleAction.Publish);
				// Both exceptions were cancelled, one after unwinding and one while building
				// reports, so neither reached the publisher.
				Assert.Empty(publisher.Published);
				Ems.HandleException(new InvalidOperationException("published"), HandleAction.Publish, Ems.AsLocals("totals", new List<int> { 12 }));
				Assert.Single(publisher.Published);
				Assert.Contains("totals", seen);

				ValidationException invalid = new ValidationException("Name missing");
				Ems.HandleException(invalid, HandleAction.Publish);
				Assert.True(invalid.Published);
				Assert.Contains("validation Name missing", seen);

				// The InternalError text is expected to contain this message, not to equal it.
				EmsInternalError.Add("Something inside broke");
				Assert.Contains(seen, line => line.Contains("Something inside broke"));
			}
			finally
			{
				Ems.Events.ThrowingException -= toBuffer;
				Ems.Events.UnwindCompleted -= stopUnwind;
				Ems.Events.ProcessingException -= stopBuild;
				Ems.Events.ProcessingObject -= watch;
				Ems.Events.PublishingValidation -= publish;
				ExceptionEvents.InternalError -= internalError;
			}
		}

		[Fact]
		public void WorkerBuffersReachAnotherThread()
		{
			TestHost.Start(() => InitHelper.InitializeNonSpecific(false));
			// With services per thread, the worker's warnings and buffered exceptions are its own,
			// so the main thread sees none until it copies from the shared buffer.
			Ems.ServicesInstancePerThread = true;
			Exception failure = new InvalidOperationException("worker failed");
			Thread worker = new Thread(() =>
			{
				Ems.Warnings.Add("worker warning");
				Ems.BufferedExceptions.Add(failure);
				// Copies this thread's buffers to the shared buffer, from which the main thread
				// takes them after Join.
				ThreadHelper.CopyToSharedBuffer();
			});
			worker.Start();
			worker.Join();
			Assert.Empty(Ems.Warnings);
			ThreadHelper.CopyFromSharedBuffer();
			Assert.Equal("worker warning", Ems.Warnings[0]);
			Assert.Same(failure, Ems.BufferedExceptions[0]);
			// Reset so later tests share one set of services; if an assertion fails first,
			// TestHost.Start sets it to false again.
			Ems.ServicesInstancePerThread = false;
		}

		static void Remote(int orderId)
		{
			try
			{
				throw new InvalidOperationException("Remote failure");
			}
			catch (Exception ex)
			{
				// HandleException records orderId as a parameter of this method, and the exception
				// it returns is the one thrown.
				throw Ems.HandleException(ex, Ems.AsParams(orderId));
			}
		}

		/// <summary>
		/// Serializes and deserializes through BinaryFormatter, so only the state kept by the
		/// types' own serialization survives.
		/// </summary>
		static T RoundTrip<T>(T value)
		{
			MemoryStream stream = new MemoryStream();
			new BinaryFormatter().Serialize(stream, value);
			stream.Position = 0;
			return (T)new BinaryFormatter().Deserialize(stream);
		}

		[Fact]
		public void ExceptionInformationCrossesASerializationBoundary()
		{
			CapturePublisher publisher = TestHost.Start(() => InitHelper.InitializeNonSpecific(false));
			Exception received = null;
			try
			{
				Remote(41);
			}
			catch (Exception ex)
			{
				received = RoundTrip(ex);
			}
			ExceptionInfo info = ExceptionUtility.GetExceptionInfo(received);
			Assert.NotNull(info);
			// The first recorded frame is still Remote, the method that handled the exception,
			// after the copy.
			Assert.Equal("Remote", info.Frames[0].Method.Name);
			Ems.ProcessAndPublishException(received, true);
			// The parameter given in Remote, 41, appears in the report published on the receiving
			// side.
			Assert.Contains("Parameters: orderId=41;", publisher.LastText);

			// Published on the server before it crosses, then again on the client.
			try
			{
				Remote(43);
			}
			catch (Exception ex)
			{
				// Publishing before the copy and again after it must still report the message,
				// never null.
				Ems.ProcessAndPublishException(ex, true);
				received = RoundTrip(ex);
			}
			Ems.ProcessAndPublishException(received, true);
			Assert.Contains("Exception (InvalidOperationException): Message=\"Remote failure\";", publisher.LastText);
			Assert.DoesNotContain("Message=null", publisher.LastText);

			// The set fields, the child list and AdditionalInfo must all come through the round
			// trip.
			ValidationException invalid = new ValidationException("Address invalid", null, null, null) { ControlId = "txtZip", Published = true };
			invalid.ChildExceptions.Add(new ValidationException("Zip missing"));
			invalid.AdditionalInfo["Country"] = "NO";
			ValidationException copy = RoundTrip(invalid);
			Assert.Equal("txtZip", copy.ControlId);
			Assert.True(copy.Published);
			Assert.Equal("Zip missing", copy.ChildExceptions[0].Message);
			Assert.Equal("NO", copy.AdditionalInfo["Country"]);

			Ems.Locals.Add("order", invalid);
			// The Locals collection itself serializes and keeps each entry's name.
			Assert.Equal("order", RoundTrip(Ems.Locals)[0].Name);
			// Locals is static, so the entry is cleared before later tests.
			Ems.Locals.Clear();
		}

		[Fact]
		public void InstallerRunsUnderInstallUtil()
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe PRINODOR.ExceptionManagement.dll")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
			};
			// Points Mono's event log at a temp folder, so installing the event source needs no
			// system log.
			start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(Path.GetTempPath(), "ems-install");
			Process install = Process.Start(start);
			// Output and error are joined so that a failing assertion shows both.
			string output = install.StandardOutput.ReadToEnd() + install.StandardError.ReadToEnd();
			install.WaitForExit();
			Assert.True(install.ExitCode == 0, output);
			// The installer's OnCommitted step must appear in the output, which shows the install
			// ran through to commit.
			Assert.Contains("OnCommitted", output);
		}
	}
}
