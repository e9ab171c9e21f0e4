namespace PRINODOR.ExceptionManagement
{
	/// <summary>
	/// Used by ASP.net ExceptionManager class to publish validation exceptions used
	/// in Web Forms applications.
	/// </summary>
	public interface IWebValidationPublisher
	{
		/// <summary>
		/// Only validation exceptions are passed here, for display on the web form.
		/// </summary>
		void PublishValidationException(ValidationException exception);
	}
}
