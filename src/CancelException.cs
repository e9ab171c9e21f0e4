using System;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement
{
	/// <summary>
    /// By throwing this type of exception, the client code asks EMS to quit the application immediately.
	/// </summary>
	[Serializable]
	public class CancelException : ValidationException
	{
		/// <summary>
		/// A ValidationException, so it goes through the same message listing as other validation
		/// errors.
		/// </summary>
		public CancelException() : base("Process cancelled"){}

		public CancelException(string message) : base(message){}
		
		public CancelException(string message, Exception inner) : base (message, inner){}

		#region Serialization
		/// <summary>
		/// No fields of its own; the base restores message, children and info.
		/// </summary>
		protected CancelException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context
			) : base(info, context)
		{}

		#endregion
	}
}
