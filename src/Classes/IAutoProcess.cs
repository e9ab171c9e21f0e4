/*
 * Declares a contract whose two methods each receive an ObjectInfo argument.
 */
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement.Classes
{
	#region Interfaces

	public interface IAutoProcess
	{
		void InspectSelf(ObjectInfo objectInfo);
		void FinalizeSelf(ObjectInfo objectInfo);
	}

	#endregion
}
