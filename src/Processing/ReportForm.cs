/*
 * Windows Forms window that shows text exception reports in a read-only-style text box. Reports
 * that arrive within two seconds of the previous one are appended with a delimiter, and a red
 * label counts them. ShowReport only updates the text and starts a timer; the timer's tick shows
 * the form and brings it to the front. The Copy and Save As buttons copy or write the whole text,
 * and any failure appears in a message box.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;

namespace PRINODOR.ExceptionManagement.Processing
{
	internal class ReportForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Separates batched reports in the text box and starts each saved block in a file.
		/// </summary>
		private const string	_delim	= "############################################################################################################################################################################################";

		private System.Windows.Forms.TextBox txtExcReport;
		private System.Windows.Forms.Timer timerShowForm;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button btnCopy;
		private System.Windows.Forms.Button btnSaveAs;
		private System.Windows.Forms.CheckBox chkAppend;
		private System.Windows.Forms.SaveFileDialog dlgSave;
		private System.Windows.Forms.Label lblNumReports;

		private System.ComponentModel.IContainer components;
		private int					_reportCount	= 0;
		/// <summary>
		/// MinValue ensures the first ShowReport always takes the reset branch.
		/// </summary>
		private DateTime			_lastShowTime	= DateTime.MinValue;

		public ReportForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.txtExcReport = new System.Windows.Forms.TextBox();
			this.timerShowForm = new System.Windows.Forms.Timer(this.components);
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.lblNumReports = new System.Windows.Forms.Label();
			this.chkAppend = new System.Windows.Forms.CheckBox();
			this.btnSaveAs = new System.Windows.Forms.Button();
			this.btnCopy = new System.Windows.Forms.Button();
			this.dlgSave = new System.Windows.Forms.SaveFileDialog();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// txtExcReport
			// 
			this.txtExcReport.Dock = System.Windows.Forms.DockStyle.Fill;
			this.txtExcReport.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.txtExcReport.Location = new System.Drawing.Point(0, 0);
			this.txtExcReport.Multiline = true;
			this.txtExcReport.Name = "txtExcReport";
			this.txtExcReport.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtExcReport.Size = new System.Drawing.Size(736, 421);
			this.txtExcReport.TabIndex = 0;
			this.txtExcReport.Text = "";
			this.txtExcReport.WordWrap = false;
			// 
			// timerShowForm
			// 
			this.timerShowForm.Tick += new System.EventHandler(this.timerShowForm_Tick);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.lblNumReports);
			this.groupBox1.Controls.Add(this.chkAppend);
			this.groupBox1.Controls.Add(this.btnSaveAs);
			this.groupBox1.Controls.Add(this.btnCopy);
			this.groupBox1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.groupBox1.Location = new System.Drawing.Point(0, 421);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(736, 48);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			// 
			// lblNumReports
			// 
			this.lblNumReports.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.lblNumReports.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.lblNumReports.ForeColor = System.Drawing.Color.Red;
			this.lblNumReports.Location = new System.Drawing.Point(544, 24);
			this.lblNumReports.Name = "lblNumReports";
			this.lblNumReports.Size = new System.Drawing.Size(184, 16);
			this.lblNumReports.TabIndex = 3;
			this.lblNumReports.Text = "# of Reports:";
			this.lblNumReports.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.lblNumReports.Visible = false;
			// 
			// chkAppend
			// 
			this.chkAppend.Checked = true;
			this.chkAppend.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkAppend.Location = new System.Drawing.Point(200, 20);
			this.chkAppend.Name = "chkAppend";
			this.chkAppend.Size = new System.Drawing.Size(120, 16);
			this.chkAppend.TabIndex = 2;
			this.chkAppend.Text = "Append to file";
			// 
			// btnSaveAs
			// 
			this.btnSaveAs.Location = new System.Drawing.Point(104, 16);
			this.btnSaveAs.Name = "btnSaveAs";
			this.btnSaveAs.Size = new System.Drawing.Size(80, 24);
			this.btnSaveAs.TabIndex = 1;
			this.btnSaveAs.Text = "Save As...";
			this.btnSaveAs.Click += new System.EventHandler(this.btnSaveAs_Click);
			// 
			// btnCopy
			// 
			this.btnCopy.Location = new System.Drawing.Point(16, 16);
			this.btnCopy.Name = "btnCopy";
			this.btnCopy.Size = new System.Drawing.Size(72, 24);
			this.btnCopy.TabIndex = 0;
			this.btnCopy.Text = "Copy";
			this.btnCopy.Click += new System.EventHandler(this.btnCopy_Click);
			// 
			// ReportForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(736, 469);
			this.Controls.Add(this.txtExcReport);
			this.Controls.Add(this.groupBox1);
			this.Name = "ReportForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "EMS Exception Report";
			this.Load += new System.EventHandler(this.EmsReportForm_Load);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		#region Implementation

		public void ShowReport(string report)
		{
			// The two-second window is measured from the last call. Reports at 0 s and 1.5 s batch
			// together with a count of 2; a report at 4 s replaces the text and resets the count
			// to 1.
			if (DateTime.Now < _lastShowTime.AddSeconds(2))
			{
				_reportCount++;
				string crlf	= Environment.NewLine;
				txtExcReport.Text	= txtExcReport.Text
									+ crlf + crlf + _delim + crlf + crlf 
									+ report;
				lblNumReports.Text	= "!!! Number of Reports: " + _reportCount;
			}
			else
			{
				_reportCount = 1;
				txtExcReport.Text	= report;
			}

			lblNumReports.Visible	= (_reportCount > 1);
			_lastShowTime		= DateTime.Now;
			txtExcReport.Select (0, 0);
			// Showing is left to the timer tick instead of being done here.
			timerShowForm.Enabled	= true;
		}

		#endregion

		#region Event Handlers

		private void timerShowForm_Tick(object sender, System.EventArgs e)
		{
			// The timer is disabled first, so each ShowReport leads to a single Show.
			timerShowForm.Enabled = false;
			Show();

			try
			{ BringToFront();}
			catch
			{}
		}

		private void btnCopy_Click(object sender, System.EventArgs e)
		{
			try
			{ Clipboard.SetDataObject (txtExcReport.Text, true);}
			catch (Exception exception)
			{ HandleException (exception);}
		}

		private void btnSaveAs_Click(object sender, System.EventArgs e)
		{
			StreamWriter writer	= null;

			try
			{
				// The overwrite prompt appears only when the file will be replaced rather than
				// appended to.
				dlgSave.OverwritePrompt	= !chkAppend.Checked;
				if (dlgSave.ShowDialog() != DialogResult.OK)
					return;

				writer	= new StreamWriter (dlgSave.FileName, chkAppend.Checked);
				writer.WriteLine(_delim);
				writer.Write (txtExcReport.Text);
				writer.WriteLine();
				writer.WriteLine();
				writer.WriteLine();
				writer.Close();
			}
			catch (Exception exception)
			{
				if (writer != null)
					writer.Close();

				HandleException (exception);
			}
		}

		#endregion

		#region Error Handling 

		private void HandleException(Exception exception)
		{
			MessageBox.Show (exception.ToString(), "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		#endregion

		/// <summary>
		/// Sets up the save dialog each time the form loads, offering .log files and a default
		/// name.
		/// </summary>
		private void EmsReportForm_Load(object sender, System.EventArgs e)
		{
			dlgSave.Reset();
			dlgSave.AddExtension	= true;
			dlgSave.InitialDirectory= @"C:\";
			dlgSave.DefaultExt		= "log";
			dlgSave.FileName		= "AppErrors.log";
			dlgSave.CheckPathExists	= false;
			dlgSave.CheckFileExists	= false;
			dlgSave.CreatePrompt	= false;
			dlgSave.Filter			= "Log Files (*.log)|*.log|All files (*.*)|*.*";
		}
	}
}
