/*
 * Represents an error reported by a remote server, built on ValidationException so it joins the
 * same message collection as other validation errors.
 */
using System;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement
{
	/// <summary>
	/// EMS exception type corresponding to  the error in remote server.
	/// </summary>
	[Serializable]
	public class RemoteServerException : ValidationException
	{
		/// <summary>
		/// Without a message, the text defaults to "Remote Server Error.".
		/// </summary>
		public RemoteServerException() : base("Remote Server Error."){}

		public RemoteServerException(string message) : base(message){}
		
		public RemoteServerException(string message, Exception inner) : base(message, inner){}

		#region Serialization
		protected RemoteServerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context
			) : base(info, context)
		{}

		#endregion
	}
}
