/*
 * Typed collections for the exception-info model: a string-to-string dictionary of named details,
 * a string list that can refuse duplicates, a list of exceptions, a formatted-message list built
 * on the string list, a list of types, and a map from types to member-name arrays. Values added
 * through the dictionary's Add overloads become text via ExceptionUtility.ObjectToString at
 * insertion, so readers get strings back. The type map answers a lookup by falling back from a
 * type's own entry to its base types and then its interfaces, and returns a duplicate-free string
 * list.
 */
using System;
using System.Text;
using System.Reflection;
using System.Collections;

namespace PRINODOR.ExceptionManagement.Classes {
    /// <summary>
    /// Named string details. Add throws on a repeated key, while the indexer and CopyFrom
    /// overwrite.
    /// </summary>
    [Serializable]
    public sealed class AdditionalInfoDictionary : DictionaryBase {
        public AdditionalInfoDictionary() {}

        /// <summary>
        /// DictionaryBase stores into a Hashtable, so reading an absent name gives null rather than
        /// throwing; the setter stores the string as given, without ObjectToString.
        /// </summary>
        public string this[string name] {
            get { return (string) Dictionary[name];    }
            set { Dictionary[name] = value;    }
        }
        /// <summary>
        /// Key is built by Combine with a dot, e.g. Add("order", "Id", 5) stores key "order.Id";
        /// with an empty instanceName the key is just "Id".
        /// </summary>
        public void Add(string instanceName, string propertyName, object value) {
            Dictionary.Add(Combine(instanceName, propertyName, "."), ExceptionUtility.ObjectToString(value));
        }
        public void Add(string name, object value) {Dictionary.Add(name, ExceptionUtility.ObjectToString(value));}
        public ICollection Keys { get { return Dictionary.Keys; } }
        public ICollection Values { get { return Dictionary.Values; } }

        /// <summary>
        /// Entries come out in hashtable order, not insertion order, as name='value'; pairs
        /// separated by a space. With userInfoOnly, keys starting with an underscore are skipped,
        /// so {_ctx, Customer} renders only "Customer='...'; ".
        /// </summary>
        public string ToString(bool userInfoOnly) {
            if (Count == 0)
                return "";
            StringBuilder text = new StringBuilder();
            string name;
            foreach (DictionaryEntry item in this) {
                name = item.Key.ToString();

                // exclude "logical" items if needed
                if (userInfoOnly && name.StartsWith("_"))
                    continue;

                text.Append(name + "='" + this[name] + "'; ");
            }

            return text.ToString();
        }
        public override string ToString() {return ToString(false);}

        //---------------------------------------------------------
        // internals

        internal void CopyFrom(AdditionalInfoDictionary otherInfo) {
            // Uses the indexer rather than Add, so keys already present are replaced instead of
            // raising a duplicate-key error.
            foreach(string key in otherInfo.Keys)
                this[key] = otherInfo[key];
        }

        /// <summary>
        /// ("a", "b", ".") gives "a.b"; ("", "b") gives "b"; ("a", null) gives "a"; when both are
        /// empty the second value (empty or null) is returned.
        /// </summary>
        private static string Combine(string first, string second, string delimiter) {
            if (first == null || first.Length == 0)
                return second;
            else if (second == null || second.Length == 0)
                return first;
            else
                return first + delimiter + second;
        }
    }


    /// <summary>
    /// Ordered string list. Equality for duplicate checks is plain string equality through
    /// List.Contains, so it is case-sensitive.
    /// </summary>
    [Serializable]
    public class CustomStringCollection : CollectionBase
    {
        private bool _allowDuplicates = true;

		public CustomStringCollection() {}
		public CustomStringCollection(bool allowDuplicates) {_allowDuplicates = allowDuplicates;}
        
        /// <summary>
        /// Turning this off later does not remove duplicates already stored; it only affects later
        /// Add calls.
        /// </summary>
        public bool AllowDuplicates { get { return _allowDuplicates; } set { _allowDuplicates = value; } }
        public string this[int index] { get { return (string)List[index]; } set { List[index] = value; } }
        public void Add(string value) {
            // A rejected duplicate is dropped silently, with no exception and no return value to
            // tell the caller.
            if (!AllowDuplicates && Contains(value)) return;
            List.Add(value);
        }
        public void AddRange(params string[] strings) {
            foreach(string value in strings)
                Add(value);
        }
        public void Remove(string message) {List.Remove(message);}
        /// <summary>
        /// Unlike Add, Insert skips a value already present whatever AllowDuplicates says.
        /// </summary>
        public void Insert(int index, string message) {if (!Contains(message)) List.Insert(index, message);}
        public int IndexOf(string message) {return List.IndexOf(message);}
        public bool Contains(string message) {return List.Contains(message);}
        public void CopyTo(string[] array, int arrayIndex) { List.CopyTo(array, arrayIndex); }

        public override string ToString() {
            return ToString(0);
        }
        /// <summary>
        /// Each item goes on its own line behind indent spaces; ToString(2) on [a, b] gives "  a",
        /// newline, "  b", newline, and an empty list gives "".
        /// </summary>
        public string ToString(int indent) {
            string prefix = new string(' ', indent);
            StringBuilder text = new StringBuilder();
            foreach(string item in this)
                text.Append(prefix + item + Environment.NewLine);
            return text.ToString();
        }
        public string[] GetStrings() {
            string[] array = new string[Count];
			CopyTo(array, 0);
			return array;
        }

        /// <summary>
        /// Goes through Add, so this collection's own duplicate rule filters the copied items.
        /// </summary>
        internal void CopyFrom(CustomStringCollection messages) {
            foreach(string message in messages)
                Add(message);
        }
    }


    [Serializable]
    public sealed class ExceptionCollection : CollectionBase
    {
		public ExceptionCollection() {}

		public Exception this[int index] {get {return (Exception)List[index];}}
        public int Add(Exception exception) {return List.Add(exception);}

		/// <summary>
		/// Returns true at the first entry that is not a ValidationException; an empty collection
		/// or one holding only validation exceptions gives false.
		/// </summary>
		public bool ContainsFatalExceptions() {
			foreach(Exception exception in this) {
				if (!(exception is ValidationException))
					return true;
			}
			return false;
		}

		/// <summary>
		/// ExceptionBase entries always use their own ToString; other exceptions give only Message
		/// when userInfoOnly, otherwise Exception.ToString with type and stack trace. Every entry
		/// is followed by a newline.
		/// </summary>
		public string ToString(bool userInfoOnly) {
            if (Count == 0)
                return "";
            StringBuilder text = new StringBuilder();
            ExceptionBase ems;
            foreach(Exception item in this) {
                ems = item as ExceptionBase;
                if (ems != null)
                    text.Append(ems.ToString());
                else if (userInfoOnly)
                    text.Append(item.Message);
                else
                    text.Append(item.ToString());
                text.Append(Environment.NewLine);
            }
            return text.ToString();
        }
        public override string ToString() {return ToString(false);}

        public void Remove(Exception exception) {List.Remove(exception);}
        /// <summary>
        /// A null source is ignored; items are appended in order with no duplicate check.
        /// </summary>
        public void AddFrom(ExceptionCollection exceptions) {
            if (exceptions == null)
                return;
            foreach(Exception exception in exceptions)
                Add(exception);
        }

        public void Insert(int index, Exception exception) {List.Insert(index, exception);}
        public int IndexOf(Exception exception) {return List.IndexOf(exception);}
        public bool Contains(Exception exception) {return List.Contains(exception);}
        public void CopyTo(Exception[] exceptionArray, int arrayIndex) {List.CopyTo(exceptionArray, arrayIndex);}
    }


    /// <summary>
    /// The parameterless constructor allows duplicates in the base list, yet AddInternal still
    /// drops exact repeats of a finished message.
    /// </summary>
    [Serializable]
    public sealed class FormattedMessageCollection : CustomStringCollection {
        private bool _appendCaller = false;

		public FormattedMessageCollection()                      : base(true) {}
		public FormattedMessageCollection(bool allowDuplicates)  : base(allowDuplicates) {}

        public bool AppendCaller { get { return _appendCaller; } set { _appendCaller = value; } }
        /// <summary>
        /// Because C# prefers applicable methods declared in the derived class, a call with only a
        /// string on a FormattedMessageCollection reference also binds here instead of the base
        /// Add.
        /// </summary>
        public void Add(string template, params object[] args) {AddInternal(template, args);}
        /// <summary>
        /// Returns the condition so a caller can test and record in one expression.
        /// </summary>
        public bool AddIf(bool condition, string template, params object[] args) {
			if (condition)
                Add(template, args);
            return condition;
        }
		public bool AddIfEmpty(string value, string template, params object[] args) {
			// True only when value has non-whitespace text; null, empty or blank input adds
			// nothing and returns false.
			bool condition = (value != null && value.Trim().Length > 0);
			if (condition)
				Add(template, args);
			return condition;
		}

        /// <summary>
        /// Formatting runs only when args are given, so a template without args is stored
        /// literally, braces included. An empty or null result is discarded.
        /// </summary>
        private void AddInternal(string template, params object[] args) {
            if (args != null && args.Length > 0)
                template = ExceptionUtility.SafeFormat(template, args);

            if (template == null || template.Length == 0)
                return;

            // The caller suffix is added before the duplicate check, so the same text raised from
            // two different callers is kept twice.
            if (AppendCaller)
                template += " (at " + StackInfo.GetFirstNonEmsCallerFullName(true) + ")";

            if (Contains(template))
                return;

			base.Add(template);
        }
    }


    [Serializable]
    public class TypeCollection : CollectionBase {
        public TypeCollection() {}
		public Type this[int index] {get {return (Type)List[index];}}
        public void Add(Type type) {List.Add(type);}
        public void Remove(Type type) {List.Remove(type);}
        public void Insert(int index, Type type) {List.Insert(index, type);}
        public int IndexOf(Type type) {return List.IndexOf(type);}
        public bool Contains(Type type) {return List.Contains(type);}
        public void CopyTo(Type[] typeArray, int arrayIndex) {List.CopyTo(typeArray, arrayIndex);}
		public Type[] ToArray()                              {Type[] array = new Type[List.Count]; CopyTo(array, 0); return array;}
    }
    

    /// <summary>
    /// Maps a Type to the member names listed for it; entries are written through the indexer, so
    /// re-adding a type replaces its array.
    /// </summary>
    public class TypeMembersDictionary : DictionaryBase {
        internal TypeMembersDictionary() {}

        public string[] this[Type type] {
            get { return (string[])Dictionary[type]; }
            set { Dictionary[type] = value; }
        }
        public void Add(Type type, string membersCommaList) {
            if (type == null)
                return;

            // Split on commas and semicolons without trimming, so "A, B" yields "A" and " B".
            string[] members = membersCommaList.Split(',', ';');
            this[type] = members;
        }
        public void Add(string membersCommaList, params Type[] types) {
            if (types == null || types.Length == 0)
                return;

            // Every listed type is mapped to the same array instance.
            string[] members = membersCommaList.Split(',', ';');
            foreach (Type type in types)
                this[type] = members;
        }

		/// <summary>
		/// Resolution order: the type's own names; for interfaces, stop there. With no own entry,
		/// recurse to BaseType, where a null type yields an empty list. If that yields names,
		/// return them; otherwise merge the names of every interface from GetInterfaces without
		/// duplicates. Example: C derives from B, which is mapped to "X,Y" while C has no entry, so
		/// C resolves to [X, Y].
		/// </summary>
		public CustomStringCollection GetMembersForType(Type type) {
			CustomStringCollection members = new CustomStringCollection(false);
			if (type == null)
				return members;

			string typeName = (type==null? "null" : type.Name);
			try {
				string[] array = this[type];
				if (array != null)
					members.AddRange(array);

				if (type.IsInterface)
					return members;

				if (array == null)
					members = GetMembersForType(type.BaseType);
				if (members != null && members.Count > 0)
					return members;

				Type[] baseInterfaces = type.GetInterfaces();
				if (baseInterfaces == null || baseInterfaces.Length == 0)
					return members;

				CustomStringCollection found;
				foreach(Type item in baseInterfaces) {
					found = GetMembersForType(item);
					if (found != null) {
						if (members == null)
							members = new CustomStringCollection(false);
						members.CopyFrom(found);
					}
				}
				return members;
			}
			catch(Exception e) {
				EmsInternalError.Add(e, "type="+typeName);
				return null;
			}
		}

		public void Remove(Type type) {Dictionary.Remove(type);}

		private static CustomStringCollection ArrayToStringCollection(string[] array) {
			CustomStringCollection collection = new CustomStringCollection(true);
			collection.AddRange(array);
			return collection;
		}
	}
}
