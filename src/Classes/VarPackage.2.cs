using System;
using System.Runtime;
using System.Runtime.Serialization.Formatters.Binary;

using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Processing;


namespace PRINODOR.ExceptionManagement.Classes
{
	#region Enums

	/// <summary>
	/// Values are distinct bits, so they can be combined, for example 1 | 8 = 9 for a null object
	/// that is done processing.
	/// </summary>
	[Flags]
	public enum ObjectFlags
	{
		None = 0,
		IsNull = 1,
		IsPrimitive = 2,		// int, string, double, etc...
		ToDispose = 4,
		DoneProcessing = 8,
		IsLoopVariable = 16,
		Group = 32
	}

	/// <summary>
	/// Names the group a packaged variable belongs to.
	/// </summary>
	public enum VarPackageType
	{
		Locals,
		Parameters,
		Globals,
		Properties,
		AdditionalInfo,
		ToDispose
	}

	#endregion
}
