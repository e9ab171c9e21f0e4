/*
 * Exercises the context that HandleException adds to reports: globals, properties, info providers,
 * locals, objects to dispose, loop wrappers that record the current item or index, and log lines.
 * It also covers the handle actions that buffer exceptions, add warnings or only return the
 * exception, and shows that a cancel exception is handled but not published. Most tests run
 * failing code through TestHost.PublishFailure and search the returned report text.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Classes;
using Xunit;

namespace ExceptionManagementTests
{
	public class ContextTests
	{
		/// <summary>
		/// Adds its Name under the given instance name when asked for extra info, and records
		/// whether Dispose ran. Instances is static, so describing the type through AsGlobals lists
		/// Instances=3.
		/// </summary>
		public class Customer : IAdditionalInfoProvider, IDisposable
		{
			public string Name { get; set; } = "ACME";
			public static int Instances { get { return 3; } }
			public bool Disposed;
			public void ProvideAdditionalInfo(string instanceName, AdditionalInfoDictionary additionalInfo)
			{
				additionalInfo.Add(instanceName, "Customer", Name);
			}
			public void Dispose() { Disposed = true; }
		}

		[Fact]
		public void PackagesAndImplementerInfoAppearInTheReport()
		{
			Customer customer = new Customer();
			Customer implementer = new Customer { Name = "Implementer Ltd" };
			string text = TestHost.PublishFailure(() =>
			{
				// Name is registered as a member to show for Customer objects, which the customer
				// line asserted below relies on.
				Ems.Settings.TypeMembers.Add(typeof(Customer), "Name");
				try
				{
					throw new InvalidOperationException("Invoice failed");
				}
				catch (Exception ex)
				{
					// The implementer argument contributes Customer=["Implementer Ltd"]. AsInfo
					// with a provider adds entries prefixed by its name, as in buyer.Customer, and
					// a plain value shows as Order=17. A null name list gives AsLocals the
					// generated name Var0. ToDispose makes handling call Dispose and report the
					// outcome.
					throw Ems.HandleException(implementer, ex, Ems.AsGlobals("CustomerType", typeof(Customer)),
						Ems.AsProperties("customer", customer), Ems.ToDispose(customer), Ems.AsInfo("buyer", customer), Ems.AsInfo("Order", 17), Ems.AsLocals(null, 42));
				}
			});
			Assert.Contains("Instances=3", text);
			Assert.Contains("customer (Customer): Name=\"ACME\"", text);
			Assert.Contains("buyer.Customer=\"ACME\"", text);
			Assert.Contains("Customer=[\"Implementer Ltd\"]", text);
			Assert.Contains("Order=17", text);
			Assert.Contains("Var0=42;", text);
			Assert.Contains("Attempt to call IDisposable.Dispose() succeeded.", text);
			Assert.True(customer.Disposed);
		}

		[Fact]
		public void ActionsBufferWarnOrOnlyHandle()
		{
			// Buffer stores the exception and returns the same instance, so the caller chooses
			// whether to continue.
			CapturePublisher publisher = TestHost.Start(() => InitHelper.InitializeNonSpecific(true));
			Exception failure = new InvalidOperationException("Shelf A3 empty");
			Assert.Same(failure, Ems.HandleException(failure, HandleAction.Buffer));
			Assert.Same(failure, Ems.BufferedExceptions[0]);
			// AddWarning turns the exception into one line: the inner message is appended as
			// "(Details: disk)", followed by the location.
			Ems.HandleException(new InvalidOperationException("Row skipped", new IOException("disk")), HandleAction.AddWarning);
			Assert.StartsWith("Row skipped (Details: disk) ; at ", Ems.Warnings[0]);
			Ems.HandleException(new InvalidOperationException("Shelf B1 empty"), HandleAction.Buffer);
			// HandleOnly returns the same exception without adding it to the buffer or the
			// warnings, which the counts of two and one confirm.
			Assert.Same(failure, Ems.HandleException(failure, HandleAction.HandleOnly));
			Assert.Equal(2, Ems.BufferedExceptions.Count);
			Assert.Single(Ems.Warnings);
			try
			{
				// The FatalException carries the two buffered failures as children, and the
				// published report also includes the warning text.
				Ems.ThrowBufferedExceptions("Stock check failed");
			}
			catch (Exception ex)
			{
				Assert.Equal(2, Assert.IsType<FatalException>(ex).ChildExceptions.Count);
				Ems.HandleException(ex, HandleAction.Publish);
			}
			Assert.Contains("Shelf A3 empty", publisher.LastText);
			Assert.Contains("Row skipped (Details: disk)", publisher.LastText);

			// After a fresh start, a CancelException from Ems.Cancel is handled with Publish but
			// reaches no publisher.
			publisher = TestHost.Start(() => InitHelper.InitializeNonSpecific(false));
			try
			{
				Ems.Cancel();
			}
			catch (Exception ex)
			{
				Assert.IsType<CancelException>(ex);
				Ems.HandleException(ex, HandleAction.Publish);
			}
			Assert.Empty(publisher.Published);
		}

		[Fact]
		public void LoopsShowTheCurrentItemAndIndex()
		{
			ArrayList orders = new ArrayList { "first", "second", "third" };
			string text = TestHost.PublishFailure(() =>
			{
				try
				{
					// Enumerate wraps the list so the report names the loop variable and gives a
					// 1-based index, so "second" is item 2.
					foreach (string order in Ems.Enumerate(orders, "order"))
						if (order == "second") throw new InvalidOperationException("Bad order");
				}
				catch (Exception ex)
				{
					throw Ems.HandleException(ex);
				}
			});
			Assert.Contains("Loop Variable order (LoopEnumerator): [Current Index]=2; [Current Loop Variable]=\"second\";", text);

			text = TestHost.PublishFailure(() =>
			{
				try
				{
					// With false, MakeIndex over a three-item list counts down from 2 to 0, and
					// the report also shows the list member at the current index, so index 1 gives
					// "second".
					foreach (int i in Ems.MakeIndex(orders, "row", false))
						if (i == 1) throw new InvalidOperationException("Bad row");
				}
				catch (Exception ex)
				{
					throw Ems.HandleException(ex);
				}
			});
			Assert.Contains("Loop index row (LoopIndexer): CurrentIndex=1; MemberAtIndex=\"second\";", text);
			Assert.Contains("Range=\"2 .. 0\"; Direction=\"Decrement\";", text);

			text = TestHost.PublishFailure(() =>
			{
				try
				{
					// A start above the end counts down 5, 4, 3, and the report shows 3 together
					// with its range and direction.
					foreach (int i in Ems.MakeIndex(5, 1))
						if (i == 3) throw new InvalidOperationException("Bad step");
				}
				catch (Exception ex)
				{
					throw Ems.HandleException(ex);
				}
			});
			Assert.Contains("CurrentIndex=3; Range=\"5 .. 1\"; Direction=\"Decrement\";", text);

			CapturePublisher publisher = TestHost.Start(() => InitHelper.InitializeNonSpecific(true));
			// Each report shows the item being visited when it was published, so the last one is
			// kiwis at index 2.
			foreach (string fruit in Ems.Enumerate(new[] { "figs", "kiwis" }, "fruit"))
				try { throw new InvalidOperationException("No price for " + fruit); }
				catch (Exception ex) { Ems.HandleException(ex, HandleAction.Publish); }
			Assert.Contains("Loop Variable fruit (LoopEnumerator): [Current Index]=2; [Current Loop Variable]=\"kiwis\";", publisher.LastText);
			// MakeIndex(0, 1, ...) yields 0 and then 1, so the last report is for row 1.
			foreach (int i in Ems.MakeIndex(0, 1, "row"))
				try { throw new InvalidOperationException("No price in row " + i); }
				catch (Exception ex) { Ems.HandleException(ex, HandleAction.Publish); }
			Assert.Contains("Loop index row (LoopIndexer): CurrentIndex=1;", publisher.LastText);

			ArrayList seen = new ArrayList();
			// With true the range counts up, so 2 to 4 yields 2, 3 and 4, while 5 to 3 and an
			// empty list yield nothing. Ems.Locals is empty afterwards, so finished loops are no
			// longer listed.
			foreach (int i in Ems.MakeIndex(2, 4, "step", true)) seen.Add(i);
			foreach (int i in Ems.MakeIndex(5, 3, "none", true)) seen.Add(i);
			foreach (int i in Ems.MakeIndex(new ArrayList())) seen.Add(i);
			Assert.Equal(new object[] { 2, 3, 4 }, seen.ToArray());
			Assert.Empty(Ems.Locals);
		}

		/// <summary>
		/// The entry line shows the method's full name with its arguments named quantity and to,
		/// the values line takes its names from the comma list, and the last call writes a leave
		/// line.
		/// </summary>
		static void Ship(int quantity, string to)
		{
			Ems.Log.WriteMethodEnter(quantity, to);
			Ems.Log.WriteValues("Values: ", "quantity,to", quantity, to);
			Ems.Log.WriteMethodLeave();
		}

		[Fact]
		public void LogLinesAreWrittenIntoTheReport()
		{
			string text = TestHost.PublishFailure(() =>
			{
				// Enabling the log makes these lines part of the report. Append continues the
				// previous line, and WriteIf writes only when its condition is true.
				Ems.Log.Enabled = true;
				Ems.Log.Write("Order {0} started", 7);
				Ems.Log.Append(" quickly");
				Ems.Log.WriteIf(false, "never");
				Ems.Log.WriteIf(true, "Checked stock");
				Ship(3, "Oslo");
				Ems.DetailLog.Write("Detail after stock");
				Log audit = new Log("Audit");
				Ems.Logs.Add(audit);
				audit.MaxLineCount = 3;
				for (int i = 1; i <= 5; i++) audit.Write("Audit line " + i);
				Log switched = new Log("Switched");
				// The switch named here keeps these writes out of the report, while the log below
				// uses EmsTestSwitchOn and shows its write even though Enabled is false.
				switched.SwitchName = "EmsTestSwitchOff";
				Ems.Logs.Add(switched);
				switched.Write("hidden by the switch");
				Log switchedOn = new Log("Switched on");
				switchedOn.SwitchName = "EmsTestSwitchOn";
				switchedOn.Enabled = false;
				Ems.Logs.Add(switchedOn);
				switchedOn.Write("shown by the switch");
				throw new InvalidOperationException("Shipping failed");
			});
			Assert.Contains("Order 7 started quickly", text);
			Assert.DoesNotContain("never", text);
			Assert.Contains("Checked stock", text);
			Assert.Contains(">>Entering ExceptionManagementTests.ContextTests.Ship(quantity=3, to=\"Oslo\")", text);
			Assert.Contains("Values: quantity=3, to=\"Oslo\"", text);
			Assert.Contains("Leaving  Ship", text);
			Assert.Contains("Detail after stock", text);
			Assert.DoesNotContain("Audit line 2", text);
			Assert.Contains("Audit line 5", text);
			Assert.DoesNotContain("hidden by the switch", text);
			Assert.Contains("shown by the switch", text);

			// Creates a log with a parent and closes the parent; the test passes as long as this
			// runs without throwing.
			Log batch = new Log("Batch");
			new Log("Batch step", batch);
			batch.Close();
		}
	}
}
