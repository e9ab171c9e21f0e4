using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ExceptionManagementTests
{
	/// <summary>
	/// Runs Windows Forms under the X display (xvfb-run) as an application would: a form with its
	/// own message loop, real mouse clicks through xdotool, and a look at the open windows.
	/// </summary>
	public static class Ui
	{
		public static void Run(Form form, Action whileShown)
		{
			ManualResetEvent shown = new ManualResetEvent(false);
			form.Shown += (s, e) => shown.Set();
			Thread thread = new Thread(() => Application.Run(form));
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			if (!shown.WaitOne(20000)) throw new TimeoutException("The form was not shown.");
			try
			{
				whileShown();
			}
			finally
			{
				form.Invoke((MethodInvoker)form.Close);
				thread.Join(10000);
			}
		}

		public static void Click(Control control)
		{
			Point point = (Point)control.Invoke((Func<Point>)(() => control.PointToScreen(new Point(control.Width / 2, control.Height / 2))));
			Process.Start("xdotool", "mousemove " + point.X + " " + point.Y + " click 1").WaitForExit();
		}

		/// <summary>
		/// Waits for an open window with the given title and returns it.
		/// </summary>
		public static Form WaitForForm(string title)
		{
			for (int i = 0; i < 200; i++)
			{
				foreach (Form form in Application.OpenForms)
					if (form.Text == title && form.Visible) return form;
				Thread.Sleep(50);
			}
			throw new TimeoutException("No window titled " + title);
		}

		public static void Close(Form form)
		{
			form.Invoke((MethodInvoker)form.Close);
		}
	}
}
