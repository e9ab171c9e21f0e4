using System;
using System.Diagnostics;

namespace PRINODOR.ExceptionManagement.Processing
{
	/// <summary>
	/// Publish Exception Report in Event Log.
	/// </summary>
	    
	public class ReportPublisherEventLog : IReportPublisher
	{
		private				string			_reportFormat  	= "Text";
		private				string			_eventSource	= ExceptionHandlingSettings.EventSourceForApplicationExceptions;

		public ReportPublisherEventLog ()
		{
		}

		public ReportPublisherEventLog (string eventSource)
		{
			_eventSource	= eventSource;
		}

#region LocalStuff
		public string ReportFormat
		{
			get { return _reportFormat; }
			set { _reportFormat = value;}
		}

		public string EventSource
		{
			get { return _eventSource; }
			set { _eventSource = value;}
		}
#endregion

		/// <summary>
		/// PublishReports.
		/// </summary>
		/// <param name="reports">Dictinany of Exception Reports</param>
		/// <remarks>
		/// This method will save exception report to the Windows Event Log (Application Log).
		/// </remarks>
		public virtual void PublishReports(ExceptionReportDictionary reports)
		{
			string reportText	= reports[ReportFormat];
			if (reportText == null || reportText.Length == 0)
				return;


			PublishErrors (EventSource, reportText);
		}
		
		/// <summary>
		/// Publish the error in the event log under the given event source
		/// </summary>
		/// <param name="eventSource">Event source</param>
		/// <param name="errors">The error that should be published</param>
		internal static void PublishErrors( string eventSource, string errors ) 
		{
			// Checking for or creating an event source can require administrative rights. When
			// creation fails, the WriteEntry below may fail too, and that failure is also
			// swallowed.
			if( !EventLog.SourceExists( eventSource ) ) 
			{		
				try 
				{
					// New sources are registered under the Application log.
					EventLog.CreateEventSource( eventSource, "Application" );
				}
				catch
				{
					// I don't think this is really a fatal error, but cannot write in the event log.
				}
			}

			try 
			{
				EventLog.WriteEntry( eventSource, errors, System.Diagnostics.EventLogEntryType.Error );
			}
			catch
			{
				// I don't think this is really a fatal error, but cannot write in the event log.
			}
		}
	}
}
