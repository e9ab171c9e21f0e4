namespace PRINODOR.ExceptionManagement {
	using System;
	using System.Collections.Specialized;
	using System.Reflection;
	using PRINODOR.ExceptionManagement.Classes;
	
	/// <summary>
	/// Collection of helpful functions for managing exceptions.
	/// </summary>
	public sealed class ExceptionUtility {

		/// <summary>
		/// Lets property lookups reach non-public and static members as well as public instance
		/// ones.
		/// </summary>
		const BindingFlags DefaultBindingFlags =  BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;						

		/// <summary>
		/// Returns validation messages delimited by line breaks.
		/// </summary>
		/// <param name="exception"></param>
		/// <returns></returns>
		public static string GetMessagesAsText(Exception exception) {
			ValidationException exceptionVal = exception as ValidationException;
			// A null exception throws here.
			if (exceptionVal == null) return exception.Message; else return exceptionVal.GetMessagesAsText();
		}

		/// <summary>
		/// Returns validation messages as simple array.
		/// </summary>
		/// <param name="exception"></param>
		public static string[] GetMessages(Exception exception) {
			ValidationException exceptionVal = exception as ValidationException;
			if (exceptionVal == null) return new string[] {exception.Message}; else return exceptionVal.GetMessages();
		}
		
					   
		/// <summary>
		/// Returns the first non-EMS exception in the list. In other words,
		///  the results are guaranteed to be separated from indirect methods
		///  of creating an exception. For example, when using DbHelper.Open,
		///  any SqlException thrown will be wrapped in an InvalidOperation-Exception
		///  wrapped in an EmsInnerException, wrapped in an exception of the actual
		///  type which was initially thrown.
		/// 
		///  This method unravels that and gets the root exception. In the example,
		///  it would return the original exception (InvalidOperationException).
		/// </summary>
		/// <param name="exception"></param>
		public static Exception GetRealBaseException(Exception exception) {
			Exception returnValue = exception;
			while (  (returnValue != null)   && ((returnValue.InnerException != null) && ! (returnValue.InnerException is EmsInnerException))) returnValue = returnValue.InnerException; 
			return returnValue;
		}

		/// <summary>
		/// Returns the Exception information object for the
		///  specified exception, or null if no such information
		///  is stored within it. Typically, ExceptionManager.ManagaAll
		///  will have added exception information for you. However,
		///  DataTable and DataRow exceptions, exceptions occurring outside
		///  of EMS-Managed blocks, or exceptions that have been modified
		///  will not be able to be traced with exception information.
		/// </summary>
		public static ExceptionInfo GetExceptionInfo(Exception exception) {
			if (exception == null) return null;
			// Only the innermost exception is checked; exception info is found only when the chain
			// ends in an EmsInnerException.
			EmsInnerException inner = exception.GetBaseException() as EmsInnerException;
			if (inner == null) return null;
			return inner.ExceptionInfo;
		}

		/// <summary>
		/// Formats the template with the arguments converted to strings; on a
		///  formatting error, returns the template followed by the argument list.
		/// </summary>
		public static string SafeFormat(string template, object[] args) {
			string result = "";
			// Arguments are turned to strings before formatting, so a throwing ToString gives
			// "(Error)" instead of failing the format; a null args array throws here, outside the
			// try.
			string[] stringArgs = ObjectArrayToStringArray(args);
			try {
				result = String.Format(template, stringArgs);
			} catch {
				// Fallback example: template "{0} {1}" with args {5} gives "{0} {1}  (5 -
				// !formatting error!) ".
				result = template + "  (" + ObjectArrayToString(args) + " - !formatting error!) ";
			}
			return result;
		}

		/// <summary>
		/// Converts object.ToString results to a string, with a format depending
		///  upon the type of the object.
		/// </summary>
		internal static string ObjectToString(object value) {
			if (value == null) return "null";
			else if (value is string) return '"' + ((string) value) + '"';
			else if (value is char) return "'" + value.ToString() + "'";
			else {
				string result;
				try { result = value.ToString(); } catch (Exception ex) { result = "Error: " + ex.Message; }
				// Braces mark values with spaces or separators so they stay distinguishable in a
				// comma-delimited list; a list value might show as {a, b}.
				if (result.IndexOfAny(new char[] {' ', ',', ';', '\r', '\n'}) >= 0) result = "{" + result + "}";
				return result;
			}
		}
		/// <summary>
		/// Converts an array of objects to a string array, each with formatting
		///  based upon the type of the object.
		/// </summary>
		internal static string ObjectArrayToString(object[] objects) {
			string[] result = new string[objects.Length];
			for (int i = 0; i < objects.Length; i++) result[i] = ObjectToString(objects[i]);
			return String.Join(", ", result);
		}
		/// <summary>
		/// Converts an object array to a string array, with each value being object.ToString.
		/// </summary>
		internal static string[] ObjectArrayToStringArray(object[] objects) {
			string[] result = new string[objects.Length];
			for (int i = 0; i < objects.Length; i++) {
				object element = objects[i];
				// One failing ToString does not lose the other values.
				try { result[i] = (element == null) ? "(null)" : objects[i].ToString(); } catch {result[i] = "(Error)";}
			}
			return result;
		}

		/// <summary>
		/// Returns a comma-delimited list of names and values, based upon a comma-delimited list of names and corresponding array values.
		/// </summary>
		internal static string NameValuesToString(string names, object[] values) {
			// Names are padded or cut to the value count, so names "a,b" with three values gives
			// "a=1, b=2, =3".
			string[] nameList = SplitList(names, values.Length);
			string[] result = new string[values.Length];
			for (int i = 0; i < result.Length; i++) result[i] = nameList[i] + "=" + ObjectToString(values[i]);
			return String.Join(", ", result);
		}
		/// <summary>
		/// Gets at property value with the specified property name, evenon stuff that isn't public.
		/// </summary>
		internal static object GetPropertySafe(object instance, string propertyName) {
			if (instance == null) return null;
			try {
				int periodIndex = propertyName.IndexOf(".");
				// A dotted path is resolved one segment at a time; a leading period (index 0) is
				// not treated as a path separator. "Connection.State" reads Connection, then State
				// on the result.
				if (periodIndex > 0) {
					object remainder = GetPropertySafe(instance, propertyName.Substring(0, periodIndex));
					return GetPropertySafe(remainder, propertyName.Substring(periodIndex+1));
				} else {
					Type type = instance.GetType();
					// Walks base types explicitly because GetProperty does not return private
					// members declared on a base class, and throws when a property hides a base
					// one with new (OdbcCommand.Connection).
					PropertyInfo property = FindProperty(type, propertyName);
					if (property == null) return null;
					return property.GetValue(instance, null);
				}
			} catch  {return null;}
		}
		internal static PropertyInfo FindProperty(Type type, string propertyName) {
			for (Type test = type; test != null; test = test.BaseType) {
				PropertyInfo property = test.GetProperty(propertyName, DefaultBindingFlags | BindingFlags.DeclaredOnly);
				if (property != null) return property;
			}
			return null;
		}
		/// <summary>
		/// Returns a stringcollection of all the lines in the specified collection that have meaningful text on the line; used in formatting of text, notably in output messages to a log.
		/// </summary>
		internal static StringCollection FilterEmptyLines(StringCollection strings) {
			StringCollection result = new StringCollection();
			foreach (string value in strings) if (value != null  &&  value.Trim().Length > 0) result.Add(value);
			return result;
		}
		/// <summary>
		/// Helper function: String.Join with Environment.NewLine as the delimiter
		/// </summary>
		internal static string StringCollectionToText(StringCollection strings) {
			if (strings == null  ||  strings.Count == 0) return "";
			string[] stringArray = new String[strings.Count];
			strings.CopyTo(stringArray, 0);
			return String.Join(Environment.NewLine, stringArray);
		}
		/// <summary>
		/// Helper function to safely invoke a .Net event
		/// </summary>
		internal static    void SafeInvokeEvent(Delegate eventDelegate,  object sender,EventArgs e){
			if (eventDelegate == null) return;
			Delegate[] invokers = eventDelegate.GetInvocationList();
			if (invokers.Length == 0) return;
			string methodName = "";
			foreach (Delegate invoker in invokers) {
				try { 
					methodName = invoker.Method.DeclaringType.FullName + "." + invoker.Method.Name;
					// Each handler runs on its own so one throwing subscriber does not stop the
					// rest; its failure is recorded with the handler's name.
					invoker.DynamicInvoke(new Object[] {sender ,e });
				} catch (Exception ex) {EmsInternalError.Add(ex, "(Utility.SafeInvokeEvent, calling " + methodName + ")");
				}
			}
		}
		/// <summary>
		/// Splits a list and ensures that the proper length is returned
		/// </summary>
		internal static string[] SplitList(string list, int length) {
			string[] split = list.Split(new char[]{',',';'});
			// The input array is returned as-is only when the count already matches; otherwise
			// extra items are dropped and missing ones become empty strings.
			if (split.Length == length) return split;
			string[] result = new string[length];
			for (int i = 0; i < length; i++) 
				if (i < split.Length) result[i] = split[i];
				else result[i] = "";
			return result;		    
		}
		/// <summary>
		/// Returns the method parameters as a comma-delimited list,
		///  or null if no parameters are available.
		/// </summary>
		internal static string GetMethodParameterNames(MethodBase method) {
			ParameterInfo[] parameters = method.GetParameters();
			if (parameters == null  ||  parameters.Length == 0) return null;
			string[] names = new string[parameters.Length];
			for (int i = 0; i < parameters.Length; i++) names[i] = parameters[i].Name;
			return String.Join(",", names);
		}
		private ExceptionUtility() {
		}
	}
}
