using System;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Runtime;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;

using PRINODOR.Configuration;

using PRINODOR.ExceptionManagement; // for events
using PRINODOR.ExceptionManagement.Processing;


namespace PRINODOR.ExceptionManagement.Classes
{
	#region Enums

	/// <summary>
	/// Steps listed in the order processing runs.
	/// </summary>
	public enum ExceptionProcessingStep
	{
		ProcessingObjects,
		BuildingReports,
		PublishingReports,
		CompletedProcessing
	}

	/// <summary>
	/// This is a shorter list than the enum of the same name in the parent namespace.
	/// </summary>
	public enum ApplicationType
	{
		WindowsForms,
		WebForms,
		Console,
		PlugIn,
		NotSpecified
	}

	#endregion
}
