/*
 * Runs a calculation that fails on purpose, lets HandleException attach the failing method's
 * parameters and locals and publish the report, then checks for a command-line argument and prints
 * any validation messages.
 */
using System;
using PRINODOR.ExceptionManagement;

namespace Example
{
	/// <summary>
	/// A console program that handles a failure with its context and shows a validation failure.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			InitHelper.InitializeForConsoleApplication(true);
			try
			{
				Console.WriteLine("Order total: " + OrderTotal(3, "0"));
			}
			catch (Exception ex)
			{
				Ems.HandleException(ex, HandleAction.Publish);
			}
			try
			{
				Ems.Validate(args.Length > 0, "Give the customer name as the first argument.");
			}
			catch (ValidationException ex)
			{
				Console.WriteLine("Validation: " + ex.GetMessagesAsText());
			}
		}

		static int OrderTotal(int quantity, string unitPrice)
		{
			int price = 0;
			string customer = "ACME";
			try
			{
				price = int.Parse(unitPrice);
				// With unitPrice "0", price is 0, so this division throws DivideByZeroException
				// and the catch below runs.
				return quantity * 100 / price;
			}
			catch (Exception ex)
			{
				// The comma list names the locals in the same order as the values that follow it.
				throw Ems.HandleException(ex, Ems.AsParams(quantity, unitPrice), Ems.AsLocals("price,customer", price, customer));
			}
		}
	}
}
