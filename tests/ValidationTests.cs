/*
 * Checks the validation and formatting helpers of Ems: failures that throw at once, control
 * validations that are buffered and then thrown together, assertions, and templates whose
 * formatting fails. The second test repeats this with a ResourceManager that turns message keys
 * into templates.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Resources;
using PRINODOR.ExceptionManagement;
using Xunit;

namespace ExceptionManagementTests
{
	public class ValidationTests
	{
		[Fact]
		public void ValidationsAssertsAndFormatting()
		{
			TestHost.Start(() => InitHelper.InitializeNonSpecific(false));
			Assert.True(Ems.Validate(true, "never shown"));
			ValidationException single = Assert.Throws<ValidationException>(() => Ems.Validate(false, "Quantity {0} is too big", 12));
			Assert.Equal("Quantity 12 is too big", single.Message);
			Assert.Throws<ValidationException>(() => Ems.ValidateNotEmpty("  ", "Name is required"));

			// ValidateControl returns false instead of throwing and buffers an exception that
			// carries the control id.
			Assert.False(Ems.ValidateControl(false, "txtName", "Name is required"));
			Assert.False(Ems.ValidateControl(false, "txtAge", "Age {0} is not a number", "x"));
			ValidationException all = Assert.Throws<ValidationException>(() => Ems.ThrowBufferedExceptions("The form has errors"));
			// The buffered failures become children of one exception; GetMessages lists the parent
			// first, then each child indented by two spaces.
			Assert.Equal(new[] { "The form has errors", "  Name is required", "  Age x is not a number" }, all.GetMessages());
			Assert.Equal("txtName", ((ValidationException)all.ChildExceptions[0]).ControlId);
			// The previous throw emptied the buffer, so this call throws nothing.
			Ems.ThrowBufferedExceptions("nothing left");

			ApplicationException assert = Assert.Throws<ApplicationException>(() => Ems.Assert(false, "Id missing"));
			// The assertion message has its location appended after "(at ".
			Assert.Contains("Id missing (at ", assert.Message);

			// Index 1 has no argument, so Format returns the template with an "(Invalid template)"
			// prefix and records the error; ThrowFormattingErrors raises it later.
			string formatted = Ems.Format("Value {1}", 5);
			Assert.StartsWith("(Invalid template) Value {1}", formatted);
			Assert.Single(Ems.FormattingErrors);
			FormatException error = Assert.Throws<FormatException>(() => Ems.ThrowFormattingErrors());
			Assert.Contains("Template: 'Value {1}'", error.Message);
		}

		/// <summary>
		/// An application's string resources, kept in a table.
		/// </summary>
		class Messages : ResourceManager
		{
			/// <summary>
			/// Looked up by key; an unknown key gives null, which the library reports as a missing
			/// resource.
			/// </summary>
			readonly Hashtable _strings = new Hashtable { { "QtyTooBig", "Quantity {0} is too big" } };
			public override string BaseName { get { return "Orders.Messages"; } }
			public override string GetString(string name) { return (string)_strings[name]; }
			public override string GetString(string name, CultureInfo culture) { return GetString(name); }
		}

		[Fact]
		public void MessagesComeFromTheResourceManager()
		{
			TestHost.Start(() => InitHelper.InitializeNonSpecific(true));
			Ems.Settings.ResourceManager = new Messages();
			try
			{
				Assert.Equal("Quantity 7 is too big", Assert.Throws<ValidationException>(() => Ems.Validate(false, "QtyTooBig", 7)).Message);
				// Unlike NoSuchMessage below, this text is used as given and not looked up.
				Assert.Equal("Plain text {0}", Ems.Format("Plain text {0}"));
				FormatException missing = Assert.Throws<FormatException>(() => Ems.Format("NoSuchMessage"));
				Assert.Contains("resource NoSuchMessage not found in Orders.Messages", missing.Message);
				// With format exceptions off, the missing key yields a marked string and one
				// recorded formatting error.
				Ems.Settings.AllowFormatException = false;
				Assert.Equal("(missing string) NoSuchMessage", Ems.Format("NoSuchMessage"));
				Assert.Single(Ems.FormattingErrors);
			}
			finally
			{
				// The resource manager lives in static settings, so it is removed even when an
				// assertion fails.
				Ems.Settings.ResourceManager = null;
			}
		}
	}
}
