using System;

using System.Diagnostics;

namespace PRINODOR.ExceptionManagement.Processing
{
	/// <summary>
	/// Publish Exception Report using TRACE Directive.
	/// </summary>
	/// <remarks>
	/// If you do not see the report, make sure that to turn Trace support ON.
	/// In order to turn on trace support, you will have to uncommand the following sections:
	/// 
	/// 1. If you are just using exception logging as a Console application,
	/// 
	///	 	 1.1 Uncommand the <Trace listeners in the configuration file
	/// 
	/// 2. If you are using it as part of the Web applciation,
	/// 	
	/// 	2.1 Uncommand <Trace section
	/// 
	///     2.2 Uncommand <Trace listeners in <system.diagnostics> section 
	/// </remarks>
	public class ReportPublisherTrace : IReportPublisher
	{
		#region Local Stuff ...
		private				string			_reportFormat   = "Text";
		private				string			_category		= "Application Error";

		public ReportPublisherTrace()
		{
		}

		public ReportPublisherTrace(string category)
		{
			_category = category;
		}

		public string ReportFormat
		{
			get { return _reportFormat; }
			set { _reportFormat = value; }
		}

		public string Category
		{
			get { return _category; }
			set { _category = value; }
		}


		#endregion

		#region IReportPublisher Members ...

		/// <summary>
		/// Send Report to TRACE Listener.
		/// </summary>
		/// <param name="reports">Dictinany of Exception Reports</param>
		/// <remarks>
		/// If you do not see the report, make sure that to turn Trace support ON.
		/// In order to turn on trace support, you will have to uncommand the following sections:
		/// 
		/// 1. If you are just using exception logging as a Console application,
		/// 
		///	 	 1.1 Uncommand the <Trace listeners in the configuration file
		/// 
		/// 2. If you are using it as part of the Web applciation,
		/// 
		/// 	2.1 Uncommand <Trace section
		/// 
		///     2.2 Uncommand <Trace listeners in <system.diagnostics> section
		/// </remarks>
		public virtual void PublishReports(ExceptionReportDictionary reports)
		{
			// Nothing is written unless trace listeners are configured, as described in the class
			// remarks.
			string exceptionString = reports[ReportFormat];  
			string	crlf	= System.Environment.NewLine;

			if (exceptionString == null || exceptionString.Length == 0)
				return;

			exceptionString	= " =============================================================================" 
				+ crlf
				+ exceptionString 
				+ crlf
				+ crlf ;

			// The category is passed as the Trace.Write category, so listeners show it as a prefix
			// to the message.
			System.Diagnostics.Trace.Write( exceptionString, Category );  
		}

		#endregion
	}
}
