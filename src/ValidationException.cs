/*
 * Extends the base exception with a control id, a Published flag and a message collector for
 * showing errors to a user. GetMessages walks this exception and its child exceptions, indenting
 * nested ones, drops empty lines and returns an array, which GetMessagesAsText joins with
 * newlines.
 */
using System;
using System.Collections.Specialized;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement
{
	/// <summary>
    /// EMS exception class for displaying to the  user of a Windows Form application. Has a ControlId property and implements GetErrorMessages() returning
    /// an array of string messages to be displayed by the main form in a listbox control.
	/// </summary>
	[Serializable]
	public class ValidationException : ExceptionBase
	{
		private string _controlId;
		private StackInfo _initialStackInfo;
		private bool _published = false;
				
		public ValidationException() : base ("Validation Error"){}

		public ValidationException(string message) : base(message){}
		
		public ValidationException(string message, Exception inner) : base(message, inner){}
		
		public ValidationException(string message, Exception inner, ExceptionCollection childExceptions, AdditionalInfoDictionary additionalInfo) 
			: base(message, inner, childExceptions, additionalInfo){}

		#region Serialization
		protected ValidationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context
			) : base(info, context)
		{
			// ControlId and Published round-trip through serialization; InitialStackInfo is not
			// written by GetObjectData, so it is null after deserialization.
			_controlId = (string) info.GetValue("_controlId", typeof(string));
			_published = (bool) info.GetValue("_published", typeof(bool));
		}

		public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			base.GetObjectData (info, context);
			info.AddValue("_published", _published);
			info.AddValue("_controlId", _controlId);
		}
		#endregion
		
		public string ControlId
		{
			get{return _controlId;}
			set{_controlId = value;}
		}

		public bool Published
		{
			get{return _published;}
			set{_published = value;}
		}

		internal StackInfo InitialStackInfo
		{
			get{return _initialStackInfo;}
			set{_initialStackInfo = value;}
		}

		public virtual string GetMessagesAsText()
		{
			string[] messages = GetMessages();
            return string.Join(Environment.NewLine, messages);
		}

		public virtual string[] GetMessages()
		{
			StringCollection coll = new StringCollection();
			this.AddMessages("", coll);
			coll = ExceptionUtility.FilterEmptyLines(coll); //since exception message packaging can lead to empty lines creep  in the collection
			string[] messages = new string[coll.Count];
			coll.CopyTo(messages, 0);
			return messages;
		}
		
		internal void AddMessages(string indent, StringCollection messages)
        {
			// Published exceptions and DataValidationException instances contribute nothing, and
			// neither do their children.
			if(Published) return;
			if(this is DataValidationException) return; //never display DataValidationExceptions to the user
                
            if(Message.Trim().Length > 0) 
                messages.Add(indent + Message);
			if(ChildExceptions.Count > 0)
			{
                ValidationException subEx;
                foreach(Exception ex in ChildExceptions)
				{
                    subEx = ex as ValidationException;
                    // Non-validation children get a fixed two-space prefix at any depth;
                    // validation children recurse two spaces deeper, e.g. parent "Save failed"
                    // with child "Name required" gives "Save failed" then "  Name required".
                    if(subEx == null) messages.Add("  " + ex.Message);
					else subEx.AddMessages(indent + "  ", messages);
				}
			}
			// Reading AdditionalInfo creates an empty dictionary if none exists; its text is
			// placed four spaces past the current indent.
			string infoAsString = AdditionalInfo.ToString(true);
			if(infoAsString != null && infoAsString.Length > 0) messages.Add(indent + "    " + infoAsString + "");
		}
	}
}
