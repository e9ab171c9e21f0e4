using System.Data.SqlClient;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;

using PRINODOR.Configuration;

using PRINODOR.ExceptionManagement; // for events

namespace PRINODOR.ExceptionManagement.Classes
{
	#region delegates

	/// <summary>
	/// Event handler signatures raised while exceptions are processed, one per stage or event.
	/// </summary>
	public delegate void ValidationCleanupEventHandler(object sender, ValidationCleanupEventArgs e);
	public delegate void ProcessingObjectEventHandler(object sender, ProcessingObjectEventArgs e);
	public delegate void UnwindCompletedEventHandler(object sender, UnwindCompletedEventArgs e);
	public delegate void ThrowingExceptionEventHandler(object sender, ThrowingExceptionEventArgs e);
	public delegate void ProcessingExceptionEventHandler(object sender, ProcessingExceptionEventArgs e);
	public delegate void PublishingValidationEventHandler(object sender, PublishingValidationEventArgs e);
	/// <summary>
	/// Raised for errors inside the exception system itself, which are never rethrown to the
	/// caller.
	/// </summary>
	public delegate void InternalErrorEventHandler(object sender, InternalErrorEventArgs e);

	#endregion
}
