using System;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement.Processing
{
	/// <summary>
	/// Displays reports formatted as text string.
	/// </summary>
	public class ReportPublisherWinForm : IReportPublisher
	{
		private string _reportFormat = "Text";
		private bool _useCustomForm = true;
		/// <summary>
		/// Shared by every instance, so all reports go to one window until it is closed.
		/// </summary>
		private static ReportForm _form = null;

		/// <summary>
		/// Constructor
		/// ----------------------------------------------------------------------
		/// </summary>
		public ReportPublisherWinForm()
		{
		}

		public ReportPublisherWinForm(bool debugBuild)
		{
			UseCustomForm = debugBuild;
			// Debug builds show the full text in the custom form; otherwise the user message
			// appears in a message box.
			ReportFormat = (debugBuild) ? "Text" : "UserMessage";
		}

		public string ReportFormat
		{
			get { return _reportFormat; }
			set { _reportFormat = value; }
		}

		public bool UseCustomForm
		{
			get { return _useCustomForm; }
			set { _useCustomForm = value; }
		}

		/// <summary>
		/// Displays report in a message box.
		/// ---------------------------------------------------------------------------
		/// </summary>
		public virtual void PublishReports(ExceptionReportDictionary reports)
		{
			string report = reports[ReportFormat];
			// A missing or empty report for the chosen format shows nothing.
			if (report == null || report.Length == 0) return;
			if (UseCustomForm) ShowCustomForm(report);
			else ShowMessageBox(report);
		}

		private void ShowMessageBox(string message)
		{
			MessageBox.Show(message, Ems.Settings.UserMessageCaption);
		}

		private void ShowCustomForm(string report)
		{
			// Locking on the type guards the static form across all instances.
			lock (this.GetType())
			{
				if (_form == null || _form.IsDisposed)
				{
					// Without a message loop on this thread the form could not respond, so it is
					// built on a pool thread that runs its own loop.
					if (Application.MessageLoop)
					{
						_form = new ReportForm();
					}
					else
					{
						// no running message loop. create a new thread for one
						_form = null;
						// The wait spins until the pool thread assigns the form; if the form
						// constructor fails, the loop never ends.
						ThreadPool.QueueUserWorkItem(new WaitCallback(CreateFormInThreadPool));
						while (_form == null) Thread.Sleep(50); // wait for form to be initialized by the new thread.
					}
				}

				// A form made on another thread must be called through Invoke on its own thread.
				if (_form.InvokeRequired)
				{
					_form.Invoke(
						new ShowReportDelegate(_form.ShowReport), new object[] {report});
				}
				else
				{
					_form.ShowReport(report);
				}
			}
		}

		private void CreateFormInThreadPool(object state)
		{
			try
			{
				ReportForm form = new ReportForm();
				// The window is made on this thread before the form is handed over, so that
				// InvokeRequired is true for the waiting caller.
				IntPtr handle = form.Handle;
				_form = form;
				ApplicationContext c = new ApplicationContext(_form);
				// This call blocks the pool thread until the form closes.
				Application.Run(c);
			}
			catch (Exception Ex)
			{
				EmsInternalError.Add(Ex);
				Debug.WriteLine("Exception in ReportPublisherForm: " + Ex.ToString());
			}
		}

		public static Form Form
		{
			get
			{
				// A disposed form reads as null, and the stale reference is cleared.
				if (_form == null) return null;
				if (_form.IsDisposed) _form = null;
				return _form;
			}
		}
	}

	internal delegate void ShowReportDelegate(string report);
}
