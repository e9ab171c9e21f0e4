/*
 * Sends the report text chosen by ReportFormat as a mail body through System.Web.Mail, using the
 * configured server, sender, recipient and subject. Nothing is sent when that report is missing or
 * empty.
 */
using System;
using System.Web.Mail;

namespace PRINODOR.ExceptionManagement.Processing
{
	/// <summary>
	/// Publish Exception Report in Email.
	/// </summary>
	public class ReportPublisherEmail : IReportPublisher
	{
		#region LocalStuff ...

		private				string			_reportFormat  	= "Text";
		private				string			_smtpServer	 	= "";
		private				string			_fieldTo		= "";
		private				string			_fieldFrom		= "";
		private				string			_fieldSubject	= "";

		public ReportPublisherEmail ()
		{
		}

		public ReportPublisherEmail (
			string smtpServer,
			string fieldTo,
			string fieldFrom,
			string fieldSubject)
		{
			_smtpServer		= smtpServer;
			_fieldTo		= fieldTo;
			_fieldFrom		= fieldFrom;
			_fieldSubject	= fieldSubject;
		}

		public string ReportFormat
		{
			get { return _reportFormat; }
			set { _reportFormat = value; }
		}

		public string SmtpServer
		{
			get { return _smtpServer; }
			set { _smtpServer = value; }
		}

		public string FieldTo
		{
			get { return _fieldTo; }
			set { _fieldTo = value; }
		}

		public string FieldFrom
		{
			get { return _fieldFrom; }
			set { _fieldFrom = value; }
		}

		public string FieldSubject
		{
			get { return _fieldSubject; }
			set { _fieldSubject = value; }
		}


		#endregion

		#region IReportPublisher Members ...

		/// <summary>
		/// PublishReports.
		/// </summary>
		/// <param name="reports">Dictinany of Exception Reports</param>
		/// <remarks>
		/// This method will publish exception report to Email.
		/// </remarks>
		public virtual void PublishReports(ExceptionReportDictionary reports)
		{
			string reportText	= reports[ReportFormat];
			// A missing or empty report returns before any mail object is created.
			if (reportText == null || reportText.Length == 0)
				return;

			// Process Email ...
			MailMessage message	= new MailMessage();

			message.From		= FieldFrom;
			message.To			= FieldTo;
			message.Subject		= FieldSubject;
			message.Body		= reportText; 

			// SmtpMail.SmtpServer is a static setting for the whole process. It is set immediately
			// before Send so this instance's server is the one used.
			SmtpMail.SmtpServer	= SmtpServer;
			SmtpMail.Send (message);
			
		}

		#endregion
	}
}
