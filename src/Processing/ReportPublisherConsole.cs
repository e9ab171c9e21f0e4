/*
 * Writes one report to the console and then blocks until the user presses Enter. In debug mode,
 * the ReportFormat entry is printed between separator lines, with a placeholder if that entry is
 * empty. Otherwise, the "UserMessage" entry is printed instead.
 */
using System;
using System.Windows.Forms;

namespace PRINODOR.ExceptionManagement.Processing
{
	/// <summary>
	/// Not a Right class/approach to display information (we should have 1 form open for many errors)
	/// </summary>
	public class ReportPublisherConsole : IReportPublisher
	{
		#region Local Stuff ...
		private				string			_reportFormat  	= "Text";
		/// <summary>
		/// The parameterless constructor leaves debug mode on, so full reports are shown by
		/// default.
		/// </summary>
		private				bool			_debugBuild		= true;

		public ReportPublisherConsole()
		{
		}

		public ReportPublisherConsole (bool debugBuild)
		{
			_debugBuild	= debugBuild;
		}

		public string ReportFormat
		{
			get { return _reportFormat; }
			set { _reportFormat = value; }
		}

		public bool DebugBuild
		{
			get { return _debugBuild; }
			set { _debugBuild = value; }
		}

		#endregion

		#region IReportPublisher Members ...

		/// <summary>
		/// Publish Report to the Console
		/// </summary>
		/// <param name="reports">Dictinany of Exception Reports</param>
		public virtual void PublishReports(ExceptionReportDictionary reports)
		{
			string reportText	= "";
			if( DebugBuild )
			{
				string separator	= " ==============================================================",
					   reportData	= reports[ReportFormat];

				if (reportData == null || reportData.Length==0)
					reportData	= "(EMS: exception report not found.)";

				reportText 			= separator + Environment.NewLine + reportData + Environment.NewLine + Environment.NewLine + separator;
			}
			else
				reportText			= reports["UserMessage"];

			Console.WriteLine (Ems.Settings.UserMessageCaption);
			Console.WriteLine (reportText);
			Console.Write("Press Enter to continue...");
			// Blocks the calling thread until a line is entered.
			Console.ReadLine();

		}

		#endregion
	}
}
