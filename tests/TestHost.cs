using System;
using System.Collections.Generic;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Classes;
using PRINODOR.ExceptionManagement.Processing;
using Xunit;

// The library keeps its settings and services in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExceptionManagementTests
{
	/// <summary>
	/// A publisher that keeps the reports it is given, as an application's own publisher would.
	/// </summary>
	public class CapturePublisher : IReportPublisher
	{
		public List<ExceptionReportDictionary> Published = new List<ExceptionReportDictionary>();

		public void PublishReports(ExceptionReportDictionary reports) { Published.Add(reports); }

		public string LastText { get { return Published.Count == 0 ? null : Published[Published.Count - 1]["Text"]; } }
	}

	public static class TestHost
	{
		/// <summary>
		/// Starts every test from an empty set of processors, builders and publishers and empty
		/// buffers, then initialises as the given kind of application would.
		/// </summary>
		public static CapturePublisher Start(Action initialize)
		{
			Ems.ServicesInstancePerThread = false;
			Ems.Settings.ClearProcessingObjects();
			Ems.Settings.AllowMessageBox = false;
			Ems.Settings.ForeignNamespaces.Clear();
			Ems.BufferedExceptions.Clear();
			Ems.Locals.Clear();
			Ems.Warnings.Clear();
			Ems.FormattingErrors.Clear();
			Ems.AdditionalInfo.Clear();
			EmsInternalError.Errors.Clear();
			if (initialize != null) initialize();
			Ems.Settings.ReportPublishers.Clear();
			CapturePublisher publisher = new CapturePublisher();
			Ems.Settings.ReportPublishers.Add(publisher);
			return publisher;
		}

		/// <summary>
		/// Runs a failing piece of a debug application and publishes what escapes it, as the
		/// application's top-level catch would; returns the Text report.
		/// </summary>
		public static string PublishFailure(Action failing)
		{
			CapturePublisher publisher = Start(() => InitHelper.InitializeNonSpecific(true));
			try
			{
				failing();
			}
			catch (Exception ex)
			{
				Ems.HandleException(ex, HandleAction.Publish);
			}
			return publisher.LastText;
		}
	}
}
