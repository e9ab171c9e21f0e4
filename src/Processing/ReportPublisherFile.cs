using System;
using System.IO;
using System.Web;
using System.Threading;

namespace PRINODOR.ExceptionManagement.Processing
{
	/// <summary>
	/// The class publishes Exception Report in File.
	/// </summary>
	public class ReportPublisherFile : IReportPublisher 
	{
		private				string			_reportFormat  	= "Text";
		private				string			_fileName		= "Errors.log";

		public ReportPublisherFile ()
		{
		}

		public ReportPublisherFile (string fileName)
		{
			_fileName		= fileName;
		}

#region LocalStuff

		public string ReportFormat
		{
			get { return _reportFormat; }
			set { _reportFormat = value;}
		}
		
		public string FileName
		{
			get { return _fileName; }
			set { _fileName = value;}
		}
#endregion

		/// <summary>
		/// PublishReports.
		/// </summary>
		/// <param name="reports">Dictinany of Exception Reports</param>
		/// <remarks>
		/// This method will save exception report to the File.
		/// </remarks>
		public virtual void PublishReports(ExceptionReportDictionary reports)
		{
			string reportText	= reports[ReportFormat];
			if (reportText == null || reportText.Length == 0)
				return;

			string filePath 	= _fileName;

			// An empty or blank name falls back to "Errors.txt", not to the field's default
			// "Errors.log".
			if (filePath == null || filePath.Trim().Length == 0)
				filePath 		= "Errors.txt";

			// Map File Path to the Current Directory
			if (HttpContext.Current != null)
				filePath		= HttpContext.Current.Server.MapPath (filePath);
			else if (filePath.IndexOfAny(new char[] {'\\', '/'}) == -1)
				filePath		= AppDomain.CurrentDomain.BaseDirectory + filePath;

			StreamWriter writer	= OpenStreamWriter(filePath);

			try
			{
				// When the file cannot be opened, the report is silently dropped.
				if (writer != null)
				{
					string separator = "==========================================================================";
					
					writer.WriteLine(separator + separator);
					writer.WriteLine(reportText);
					writer.WriteLine();
					writer.WriteLine();
					writer.WriteLine();
					writer.WriteLine();
					writer.Close();
				}
			}
			catch
			{ 
				try { if (writer != null) writer.Close();} 
				catch {}

				throw;
			}
		}

		/// <summary>
		/// There are up to 10 attempts with 400 ms sleeps between them, roughly 4 seconds in all,
		/// to wait out another writer holding the file. Returns null when every attempt fails.
		/// </summary>
		private StreamWriter OpenStreamWriter(string fileName)
		{
			// Try to open this file for about 4 sec., otherwise give up.
			int maxRetries = 10, 
				retries = 0;

			while (retries	< maxRetries)
			{
				try 
				{ 
					retries++;
					return new StreamWriter (fileName, true);
				}
				catch 
				{ 
					Thread.Sleep (400); 
				}
			}
			return null;
		}
	}
}
