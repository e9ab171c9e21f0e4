/*
 * Serves as the common base for the library's exceptions, carrying optional child exceptions and a
 * key/value info dictionary alongside the usual message and inner exception. Both collections are
 * created only when first read through their properties, while ToString, the Has checks and
 * serialization read the fields directly. ToString builds a report of message, children, info,
 * stack trace and inner exception.
 */
using System;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement
{
	/// <summary>
	/// Base class for EMS exceptions. Developers should not subclass this class directly, but rather one of the subclasses.
	/// This class is public only to allow for fine-grained code exception catch in the client code.
	/// </summary>
	[Serializable]
	public abstract class ExceptionBase : ApplicationException
	{
		private ExceptionCollection _childExceptions = null;
		private AdditionalInfoDictionary _additionalInfo = null;

		protected ExceptionBase(){}
		
		protected ExceptionBase(string message) : base(message){}

		protected ExceptionBase(string message, Exception inner) : base(message, inner){}

		protected ExceptionBase(string message, Exception inner, ExceptionCollection childExceptions, AdditionalInfoDictionary additionalInfo) : base(message, inner)
		{
			// Entries are copied one by one into collections created through the lazy properties,
			// so the exception holds its own collections; null or empty arguments leave the fields
			// null.
			if(childExceptions != null && childExceptions.Count > 0)
			{
                foreach(Exception exc in childExceptions) ChildExceptions.Add(exc);
			}
			if(additionalInfo != null && additionalInfo.Count > 0)
			{
				foreach(string key in additionalInfo.Keys) AdditionalInfo[key] = additionalInfo[key];
			}						
		}	
		
		public ExceptionCollection ChildExceptions
		{
			get
			{
				if(_childExceptions == null) _childExceptions = new ExceptionCollection();
				return _childExceptions;
			}	
		}

		public AdditionalInfoDictionary AdditionalInfo
		{
			get
			{
				if(_additionalInfo == null) _additionalInfo = new AdditionalInfoDictionary();
				return _additionalInfo;
			}	
		}
        
        /// <summary>
        /// Each section is appended only when it has content; ValidationException subclasses pass
        /// true to the info dictionary's ToString, others pass false.
        /// </summary>
        public override string ToString()
        {
            string text = this.Message;
            bool xmlFormat = this is ValidationException;
            if(HasChildExceptions) text += Environment.NewLine + "Child exceptions ----------------------------- " + Environment.NewLine 
                    + _childExceptions.ToString(true);
            if(HasAdditionalInfo) text += Environment.NewLine + "Additional Info ------------------------------- -------------"
                     + Environment.NewLine
                    + _additionalInfo.ToString(xmlFormat);
            if(StackTrace != null && StackTrace.Length > 0) text += Environment.NewLine + "Stack Trace --------------------------------------------"
                    + Environment.NewLine 
                    + StackTrace;
            // An inner exception of type EmsInnerException is left out of the report.
            if(InnerException != null && ! (InnerException is EmsInnerException)) text+= Environment.NewLine + "Inner exception ----------------------------------------" 
                    + InnerException.ToString() + Environment.NewLine
                    + "End of inner exception information -------------------";
            return text;
        
        }

		#region Serialization
		/// <summary>
		/// Either field may come back null, since GetObjectData stores the fields as they are,
		/// unallocated ones included.
		/// </summary>
		protected ExceptionBase(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
			_childExceptions = (ExceptionCollection) info.GetValue("_childExceptions", typeof(ExceptionCollection));
			_additionalInfo = (AdditionalInfoDictionary) info.GetValue("_additionalInfo", typeof(AdditionalInfoDictionary));
		}
		
		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("_childExceptions", _childExceptions);
			info.AddValue("_additionalInfo", _additionalInfo);
		}	
		#endregion

		#region internal properties
		/// <summary>
		/// Reads the field rather than the property so that checking does not allocate an empty
		/// collection.
		/// </summary>
		internal bool HasChildExceptions
		{
			get{return _childExceptions != null && _childExceptions.Count > 0;}
		}

		internal bool HasAdditionalInfo
		{
			get{return _additionalInfo != null && _additionalInfo.Count > 0;}
		}
		#endregion
	}
}
