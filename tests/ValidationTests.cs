using System;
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

			Assert.False(Ems.ValidateControl(false, "txtName", "Name is required"));
			Assert.False(Ems.ValidateControl(false, "txtAge", "Age {0} is not a number", "x"));
			ValidationException all = Assert.Throws<ValidationException>(() => Ems.ThrowBufferedExceptions("The form has errors"));
			Assert.Equal(new[] { "The form has errors", "  Name is required", "  Age x is not a number" }, all.GetMessages());
			Assert.Equal("txtName", ((ValidationException)all.ChildExceptions[0]).ControlId);
			Ems.ThrowBufferedExceptions("nothing left");

			ApplicationException assert = Assert.Throws<ApplicationException>(() => Ems.Assert(false, "Id missing"));
			Assert.Contains("Id missing (at ", assert.Message);

			string formatted = Ems.Format("Value {1}", 5);
			Assert.StartsWith("(Invalid template) Value {1}", formatted);
			Assert.Single(Ems.FormattingErrors);
			FormatException error = Assert.Throws<FormatException>(() => Ems.ThrowFormattingErrors());
			Assert.Contains("Template: 'Value {1}'", error.Message);
		}
	}
}
