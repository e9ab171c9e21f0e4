using System;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement
{
	/// <summary>
    /// An EMS exception type that can be safely displayed back to the client application.  Has a Published Boolean property set to True.
	/// </summary>
	[Serializable]
	public class DataValidationException : ValidationException
	{
		public DataValidationException() : this("") {}

		public DataValidationException(string message) : this (message, null) {}
		
		/// <summary>
		/// Marked published at creation, so AddMessages skips it along with its children.
		/// </summary>
		public DataValidationException(string message, Exception inner) : base(message, inner) 
		{
			Published = true;
		}

		#region Serialization
		/// <summary>
		/// Published is restored from the stream by the base constructor.
		/// </summary>
		protected DataValidationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context
			) : base(info, context)
		{}

		#endregion
	}
}
