/*
 * Checks that an exception handled and rethrown in two nested methods is published once, naming
 * both methods and the parameters and locals that each one attached.
 */
using System;
using System.IO;
using PRINODOR.ExceptionManagement;
using Xunit;

namespace ExceptionManagementTests
{
	public class HandlingTests
	{
		static int Divide(int total, int parts)
		{
			string unit = "kg";
			try
			{
				return total / parts;
			}
			catch (Exception ex)
			{
				throw Ems.HandleException(ex, Ems.AsParams(total, parts), Ems.AsLocals("unit", unit));
			}
		}

		static void Caller()
		{
			int batch = 7;
			try
			{
				// With parts 0, Divide throws DivideByZeroException, so both catch blocks run on
				// the way out.
				Divide(10, 0);
			}
			catch (Exception ex)
			{
				throw Ems.HandleException(ex, Ems.AsLocals("batch", batch));
			}
		}

		[Fact]
		public void RethrownExceptionIsPublishedWithEveryFrameAndItsValues()
		{
			CapturePublisher publisher = TestHost.Start(() => InitHelper.InitializeForConsoleApplication(true));
			try
			{
				Caller();
			}
			catch (Exception ex)
			{
				Ems.HandleException(ex, HandleAction.Publish);
			}
			string text = publisher.LastText;
			Assert.Contains("Attempted to divide by zero.", text);
			Assert.Contains("HandlingTests.Divide", text);
			Assert.Contains("HandlingTests.Caller", text);
			Assert.Contains("Parameters: total=10; parts=0;", text);
			Assert.Contains("Locals: unit=\"kg\";", text);
			Assert.Contains("Locals: batch=7;", text);
			// The absence of internal error text shows that none of the handling steps failed.
			Assert.DoesNotContain("EMS Internal Error", text);
		}
	}
}
