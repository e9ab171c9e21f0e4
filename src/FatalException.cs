using System;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement
{
	/// <summary>
	/// Fatal program exception class. Meant to alert the administrator that immediate attention is required because of the severity of the problem.
	/// </summary>
	[Serializable]
	public class FatalException : ExceptionBase
	{
		/// <summary>
		/// Derives straight from ExceptionBase, not ValidationException, so GetMessages is not
		/// available and its info prints as plain text.
		/// </summary>
		public FatalException() : base(""){}

		public FatalException(string message) : base(message){}
		
		public FatalException(string message, Exception inner) : base(message, inner){}
        
        /// <summary>
        /// Children and info are copied in by the base constructor.
        /// </summary>
        public FatalException(string message, Exception inner, ExceptionCollection childExceptions, AdditionalInfoDictionary additionalInfo) : base(message, inner, childExceptions, additionalInfo){}

        #region Serialization
		protected FatalException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context
			) : base(info, context){}
		#endregion
	}
}
