using PRINODOR.ExceptionManagement.Classes;


namespace PRINODOR.ExceptionManagement.Processing
{
	#region Interfaces

	/// <summary>
	/// Must be implemented by classes that will process objects in a given condition.
	/// </summary>
	public interface IObjectProcessor
	{
		/// <summary>
		/// Processing goes in order: type members, then begin, inspect for each batch of new
		/// objects, then finalize over all objects.
		/// </summary>
		void AddTypeMembers(TypeMembersDictionary members);
		void BeginProcessing(ExceptionInfo exceptionInfo);
		void InspectObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection newObjects);
		void FinalizeObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection allObjects);
	}

	/// <summary>
	/// Must be implemented by classes that will build the exception report in a given condition.
	/// </summary>
	public interface IReportBuilder
	{
		/// <summary>
		/// The result is stored in exceptionInfo rather than returned.
		/// </summary>
		void BuildReport(ExceptionInfo exceptionInfo);
	}

	public interface IReportPublisher
	{
		/// <summary>
		/// Each report is keyed by format name, such as "Text" or "UserMessage".
		/// </summary>
		void PublishReports(ExceptionReportDictionary reports);
	}

	#endregion
}
