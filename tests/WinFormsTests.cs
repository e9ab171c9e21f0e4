/*
 * Drives Windows Forms scenarios on a real display. It covers a failed click on OrderForm
 * published with the form's fields and controls, message boxes shown for release failures and for
 * validations, validation errors distributed to matching controls through an ErrorProvider, and
 * the report window that a plug-in shows from a thread without a message loop. Shown forms run on
 * their own STA thread through Ui, so the test thread reaches them only through Invoke.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Classes;
using PRINODOR.ExceptionManagement.Processing;
using Xunit;

namespace ExceptionManagementTests
{
	public class WinFormsTests
	{
		public class OrderForm : Form
		{
			public TextBox txtCustomer = new TextBox { Name = "txtCustomer", Text = "ACME" };
			public TextBox txtQuantity = new TextBox { Name = "txtQuantity", Tag = "qty" };
			public Button btnSave = new Button { Name = "btnSave", Text = "Save", Top = 40, Width = 80, Height = 30 };
			public ErrorProvider errors = new ErrorProvider();
			/// <summary>
			/// The report is expected to include this field with its value 42.
			/// </summary>
			public int _orderNumber = 42;

			public OrderForm()
			{
				Text = "Orders";
				txtQuantity.Top = 20;
				Controls.AddRange(new Control[] { txtCustomer, txtQuantity, btnSave });
				btnSave.Click += Save;
			}

			void Save(object sender, EventArgs e)
			{
				try
				{
					// Set before the throw so the report can show the ErrorProvider's current
					// error.
					errors.SetError(txtQuantity, "Quantity is required");
					throw new InvalidOperationException("Saving failed");
				}
				catch (Exception ex)
				{
					// Passing the form lets the library include its fields and controls; the
					// returned exception is thrown on, out of the Click handler.
					throw Ems.HandleException(this, ex);
				}
			}
		}

		[Fact]
		public void UnhandledUiExceptionIsPublishedWithTheForm()
		{
			CapturePublisher publisher = TestHost.Start(() => InitHelper.InitializeForWindowsForms(true));
			OrderForm form = new OrderForm();
			Ui.Run(form, () =>
			{
				Ui.Click(form.btnSave);
				// Publishing happens on the form's thread, so this waits up to ten seconds, 100
				// polls of 100 ms, for the report.
				for (int i = 0; i < 100 && publisher.LastText == null; i++) Thread.Sleep(100);
			});
			string text = publisher.LastText;
			Assert.Contains("Saving failed", text);
			Assert.Contains("orderNumber=42", text);
			Assert.Contains("txtCustomer", text);
			Assert.Contains("Error on errors: Quantity is required", text);
		}

		/// <summary>
		/// Publishes on a thread of its own, waits for the message box with the given title and
		/// closes it, as the user would.
		/// </summary>
		static void PublishAndCloseMessageBox(Exception exception, string title)
		{
			// The message box blocks the publishing thread until it is closed, so publishing runs
			// apart from the test thread, which finds and closes the box.
			Thread publishing = new Thread(() => Ems.HandleException(exception, HandleAction.Publish));
			publishing.Start();
			Ui.Close(Ui.WaitForForm(title));
			// Publishing must return within ten seconds once the box is closed.
			Assert.True(publishing.Join(10000));
		}

		[Fact]
		public void ReleaseBuildShowsTheUserMessage()
		{
			TestHost.Start(null);
			// Initialised for a release build (false), which shows the user message under the
			// caption set here.
			InitHelper.InitializeForWindowsForms(false);
			Ems.Settings.UserMessageCaption = "Orders failed";
			PublishAndCloseMessageBox(new InvalidOperationException("Disk full"), "Orders failed");
		}

		[Fact]
		public void ValidationIsShownInAMessageBox()
		{
			TestHost.Start(() => InitHelper.InitializeForWindowsForms(true));
			PublishAndCloseMessageBox(new ValidationException("Name is required"), "Validation Errors");
		}

		[Fact]
		public void ErrorsAreDistributedToMatchingControlsAndCleared()
		{
			OrderForm form = new OrderForm();
			ValidationException all = new ValidationException("Order is invalid");
			all.ChildExceptions.Add(new ValidationException("Customer unknown") { ControlId = "txtCustomer" });
			all.ChildExceptions.Add(new ValidationException("Too many") { ControlId = "quantity" });
			// Name mode matches "txtCustomer" exactly, so the "quantity" child finds no control.
			WindowsFormsHelper.DistributeErrors(all, form, form.errors, MatchMode.Name, true);
			Assert.Equal("Customer unknown", form.errors.GetError(form.txtCustomer));
			Assert.Equal("", form.errors.GetError(form.txtQuantity));

			// BaseName mode matches "quantity" to txtQuantity.
			WindowsFormsHelper.DistributeErrors(all, form, form.errors, MatchMode.BaseName, true);
			Assert.Equal("Too many", form.errors.GetError(form.txtQuantity));

			ValidationException tagged = new ValidationException("Tagged") { ControlId = "QTY" };
			// Tag mode matches "QTY" to the tag "qty" regardless of case; txtCustomer's error from
			// the earlier call is then expected to be gone, and the exception marked published.
			WindowsFormsHelper.DistributeErrors(tagged, form, form.errors, MatchMode.Tag, true);
			Assert.Equal("Tagged", form.errors.GetError(form.txtQuantity));
			Assert.Equal("", form.errors.GetError(form.txtCustomer));
			Assert.True(tagged.Published);

			WindowsFormsHelper.ClearErrors(form, form.errors);
			Assert.Equal("", form.errors.GetError(form.txtQuantity));

			OrderForm shown = new OrderForm();
			ValidationException both = new ValidationException("Order is invalid");
			both.ChildExceptions.Add(new ValidationException("Too many") { ControlId = "txtQuantity" });
			both.ChildExceptions.Add(new ValidationException("Customer unknown") { ControlId = "txtCustomer" });
			Control focused = null;
			// DistributeErrors runs on the form's own thread through Invoke, because focus can
			// only move on a shown form.
			Ui.Run(shown, () => focused = (Control)shown.Invoke((Func<Control>)(() =>
			{
				WindowsFormsHelper.DistributeErrors(both, shown, shown.errors, MatchMode.Name, true);
				return shown.ActiveControl;
			})));
			// Focus goes to txtQuantity, the control of the first child, not the last one.
			Assert.Same(shown.txtQuantity, focused);
		}

		[Fact]
		public void PlugInShowsTheReportWindowFromAThreadWithoutMessageLoop()
		{
			TestHost.Start(null);
			InitHelper.InitializeForPlugIn(true);
			// Each run makes a new window, on a new thread of its own.
			for (int run = 1; run <= 3; run++)
			{
				// Each run publishes a new failure and waits for the report window it opens.
				Ems.HandleException(new InvalidOperationException("Plug-in failed " + run), HandleAction.Publish);
				Form window = Ui.WaitForForm("EMS Exception Report");
				// Read through Invoke because the window belongs to the publisher's own thread.
				string text = (string)window.Invoke((Func<string>)(() => window.Controls["txtExcReport"].Text));
				Ui.Close(window);
				Assert.StartsWith("Plug-in failed " + run, text);
				while (ReportPublisherWinForm.Form != null) Thread.Sleep(50);
			}
			// None of the three runs may record an internal error.
			Assert.Empty(EmsInternalError.Errors);
		}
	}
}
