/*
 * Inspects the objects gathered for an exception report and adds readable details to each
 * ObjectInfo through the IObjectProcessor calls: AddTypeMembers registers member names per type,
 * BeginProcessing does nothing here, InspectObjects handles a collection of new objects, and
 * FinalizeObjects handles the collection of all objects. InspectObjects passes its collection
 * through a fixed sequence of handlers for exceptions, types with added members, full-dump types,
 * structs, locks, collections and Type objects. Each handler selects its objects by type and adds
 * properties, groups or comments to them. The three TypeCollection fields and
 * MaxProcessedListItems are shared settings that steer these handlers. Reflection helpers at the
 * end read member values by name and turn failures into text.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Specialized;
using System.Reflection;
using System.IO;
using System.Threading;

using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement.Processing
{
	/// <summary>
	/// Base implementation of the IObjectProcessor interface
	/// </summary>
	public class ObjectProcessorBasicTypes : IObjectProcessor
	{
		/// <summary>
		/// Used by GetMemberValueInternal: the lookup is case-insensitive and sees public and
		/// non-public instance members, so "message" finds Message.
		/// </summary>
		const BindingFlags DefaultBindingFlags = BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

		/// <summary>
		/// Types whose objects get the properties their runtime type adds beyond the listed type;
		/// the constructor seeds EventArgs and Exception.
		/// </summary>
		TypeCollection _typesWithAddedMembers = null;
		/// <summary>
		/// Types whose objects get every public property read; the constructor leaves it empty.
		/// </summary>
		TypeCollection _typesForFullDump = null;

		//
		// Enumerators and arrays cannot be handled because
		//	processor is working from outside, so it has no access to
		//	private/protected methods in these classes
		//
		TypeCollection _ignoreListTypes = null;

		/// <summary>
		/// Collections are listed up to this many items, after which a truncation comment is added.
		/// </summary>
		int _maxProcessedListItems = 50;
		
		public ObjectProcessorBasicTypes()
		{
			_typesWithAddedMembers = new TypeCollection();
			_typesForFullDump = new TypeCollection();

			_typesWithAddedMembers.Add(typeof(EventArgs));
			_typesWithAddedMembers.Add(typeof(Exception));

			// We need to ignore Array members which are internal
			_ignoreListTypes = new TypeCollection();
			_ignoreListTypes.Add(typeof(LoopIndexer));
			_ignoreListTypes.Add(typeof(LoopEnumerator));
		}

		/// <summary>
		/// The getters return the live collections, so adding types to them changes what later
		/// InspectObjects calls process.
		/// </summary>
		public TypeCollection TypesWithAddedMembers
		{
			get { return _typesWithAddedMembers; }
		}

		public TypeCollection TypesForFullDump
		{
			get { return _typesForFullDump; }
		}

		public TypeCollection IgnoreListTypes
		{
			get { return _ignoreListTypes; }
		}

		/// <summary>
		/// How many items are processed for collections/arrays
		/// </summary>
		public int MaxProcessedListItems
		{
			// No range check: with 0 or a negative value, every nonempty collection shows only the
			// truncation comment, since the first item already has i + 1 > limit.
			get { return _maxProcessedListItems; }
			set { _maxProcessedListItems = value; }
		}

		/// <summary>
		/// Adds to the list specific members of known types
		/// </summary>
		public virtual void AddTypeMembers(TypeMembersDictionary members)
		{
			// Member names are given as one comma-separated string per type.
			members.Add(typeof(Exception), "Message,Source,Target,Tag");
		}

		public virtual void BeginProcessing(ExceptionInfo exceptionInfo)
		{
		}

		/// <summary>
		/// The steps share one try; ProcessExceptions has no try of its own, so a failure there
		/// skips all later steps, while the other steps catch their own errors.
		/// </summary>
		public virtual void InspectObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection newObjects)
		{
			try
			{
				ProcessExceptions(exceptionInfo, newObjects);
				ProcessTypesWithAddedMembers(newObjects);
				ProcessFullDump(newObjects);
				ProcessStructs(newObjects);
				ProcessLocksMutexes(newObjects);
				ProcessLists(newObjects);
				ProcessTypeObjects(newObjects);
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc);
			}
		}

		/// <summary>
		/// Closing streams and readers is left to this call, which gets all objects.
		/// </summary>
		public virtual void FinalizeObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection allObjects)
		{
			try
			{
				ProcessIOObjects(allObjects);
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc);
			}
		}

		/// <summary>
		/// A foreach with an if/else body: EmsInnerException objects are skipped, and every other
		/// object selected as Exception gets its details added to its own ObjectInfo.
		/// </summary>
		private void ProcessExceptions(ExceptionInfo exceptionInfo, ObjectInfoCollection objects)
		{
			// Check for EmsInnerException - these should not be processed

			foreach (ObjectInfo one in objects.SelectObjects(typeof(Exception)))
				if (one.ValueTypeObject == typeof(EmsInnerException)) continue;

				//
				// Technically, it's possible that more than one exception (in the list) could
				// have ChildExceptions, so we cannot put extra info in exceptionInfo, but
				// have to find Exception in collection &	associate it with its orginating ObjectInfo instance
				//
				else
				{
					// ExceptionBase adds child exceptions and additional information; a
					// ValidationException stops right after these.
					ExceptionBase baseEx = one.Value as ExceptionBase;
					if (baseEx != null)
					{
						if (baseEx.HasChildExceptions) one.AddProperty("Child Exceptions", baseEx.ChildExceptions);
						if (baseEx.HasAdditionalInfo) one.AddProperty("Additional information", baseEx.AdditionalInfo);
						//
						// If exception is ValidationException, exception handling ends here
						//
						if (one.Value is ValidationException) continue;
					}
					// Reached for a plain Exception and for an ExceptionBase that is not a
					// ValidationException.
					Exception e = one.Value as Exception;
					if (e == null) continue;
					// The stack trace is added for every exception except the one exceptionInfo
					// reports.
					if (e != exceptionInfo.Exception) one.AddProperty("StackTrace", e.StackTrace);

					// An inner exception is attached unless it is an EmsInnerException.
					if (e.InnerException != null && !(e.InnerException is EmsInnerException))
						one.AddProperty("InnerException", e.InnerException);
				}
		}

		/// <summary>
		/// For each System.Type value, adds FullName and a "Static Properties" group read with a
		/// null target; the try wraps the whole loop, so one failing property getter ends the pass
		/// for all remaining Type objects.
		/// </summary>
		private void ProcessTypeObjects(ObjectInfoCollection objects)
		{
			try
			{
				foreach (ObjectInfo one in objects.SelectObjects(typeof(Type)))
				{

					Type type = one.Value as Type; 
					one.AddProperty("TypeName", type.FullName);

					PropertyInfo[] props = type.GetProperties(BindingFlags.Public| BindingFlags.Static);
					
					if (props == null || props.Length == 0) continue;
					ObjectInfo groupStatic = one.AddGroup("Static Properties");

					foreach (PropertyInfo prop in props)
						groupStatic.AddProperty(prop.Name, prop.GetValue(null, null));
				}
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc);
			}
		}


		/// <summary>
		/// Only the first matching branch runs, so order matters: NameValueCollection derives from
		/// NameObjectCollectionBase, arrays implement IList, and StringDictionary is not an
		/// IDictionary, so each is checked before the broader case that would also catch it.
		/// </summary>
		private void ProcessLists(ObjectInfoCollection objects)
		{
			try
			{
				foreach (ObjectInfo one in objects.SelectObjects(typeof(IEnumerable), typeof(System.Array)))
					//
					// We need to skip strings because IEnumerable will handle them
					//
					if (one.ValueTypeObject == typeof(string)) continue;

				//
				// First we check for internal types which should not be processed
				//
				else if (_ignoreListTypes != null && _ignoreListTypes.Contains(one.ValueTypeObject))
					continue;

				else if(one.Value is NameValueCollection)
					ProcessNameValueCollection(one);
				else if (one.Value is NameObjectCollectionBase)
					ProcessNameObjectCollection(one);
				else if(one.ValueTypeObject.IsArray)
					ProcessArray(one);
				else if(one.Value is IDictionary)
					ProcessDictionary(one);
				else if(one.Value is StringDictionary)
					ProcessStringDictionary(one);
				else if(one.Value is IList)
					ProcessIList(one);
				else if(one.Value is IEnumerable)
					ProcessIEnumerable(one);
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc);
			}
		}


		/// <summary>
		/// The NameValueCollection indexer joins several values of one key with commas; there is no
		/// truncation limit here, unlike the other collection handlers.
		/// </summary>
		private void ProcessNameValueCollection(ObjectInfo info)
		{
			var coll = info.Value as NameValueCollection;

			foreach (string key in coll.AllKeys)
				info.AddProperty(key, coll[key]);

			info.SetFlag(ObjectFlags.DoneProcessing);
		}
		
		/// <summary>
		/// NameObjectCollectionBase exposes its values only through the protected BaseGet, so it is
		/// called by reflection for each key.
		/// </summary>
		private void ProcessNameObjectCollection(ObjectInfo info)
		{
			try
			{
				var coll = info.Value as NameObjectCollectionBase;
				if (coll == null) return;

				info.AddProperty("Count", coll.Count);

				//
				// BaseGet is a 'protected' method
				//
				MethodInfo mInfo = info.ValueTypeObject.GetMethod("BaseGet", BindingFlags.NonPublic| BindingFlags.Instance| BindingFlags.FlattenHierarchy, null, new Type[] {typeof(string)}, null);

				var args = new object[1];
				int i = -1;
				// i is the zero-based index: with a limit of 50, the 51st key has i = 50, so i + 1
				// = 51 > 50, the comment is added and keys 0 to 49 remain.
				foreach (string key in coll.Keys)
				{
					i++;

					if (i + 1 > _maxProcessedListItems)
					{
						info.AddComment("(Collection truncated, only first " + _maxProcessedListItems.ToString(InvariantCulture) + " elements processed)");
						break;
					}

					args[0] = key;
					object item = mInfo.Invoke(info.Value, args);
					info.AddProperty(key, item);
				}
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + info.Name);
			}
		}

		/// <summary>
		/// Each key's ToString becomes the property name, up to the item limit, after a Count
		/// entry.
		/// </summary>
		private void ProcessDictionary(ObjectInfo info)
		{
			try 
			{
				var dict = info.Value as IDictionary;
				if (dict == null) return;

				info.AddProperty("Count", dict.Count);

				int i = -1;
				foreach (DictionaryEntry entry in dict)
				{
					i++;
					if (i + 1 > _maxProcessedListItems)
					{
						info.AddComment("(Collection truncated, only first " + _maxProcessedListItems.ToString(InvariantCulture) + " elements processed)");
						break;
					}

					info.AddProperty(entry.Key.ToString(), entry.Value);
				}
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + info.Name);
			}
		}

		/// <summary>
		/// StringDictionary stores keys in lower case, so property names appear lower-cased; an
		/// empty dictionary gets only Count.
		/// </summary>
		private void ProcessStringDictionary(ObjectInfo info)
		{
			try 
			{
				var dict = info.Value as StringDictionary;
				if (dict == null) return;

				info.AddProperty("Count", dict.Count);
				if (dict.Count == 0) return;

				int i = -1;
				foreach (string key in dict.Keys)
				{
					i++;
					if (i + 1 > _maxProcessedListItems)
					{
						info.AddComment("(Collection truncated, only first " + _maxProcessedListItems.ToString(InvariantCulture) + " elements processed)");
						break;
					}

					info.AddProperty(key, dict[key]);
				}
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + info.Name);
			}
		}

		/// <summary>
		/// Every array gets Length and Rank; empty ones stop there, arrays of other element types
		/// are listed item by item through ProcessIList, multi-dimensional basic arrays keep only
		/// Length and Rank, and one-dimensional basic arrays get a braced ValueString.
		/// </summary>
		private void ProcessArray(ObjectInfo info)
		{
			try 
			{
				var array = info.Value as Array;
				if (array == null) return;

				info.AddProperty("Length", array.Length);
				info.AddProperty("Rank", array.Rank);

				if (array.Length == 0) return;

				Type elemType = array.GetType().GetElementType();
				// Basic means primitive, enum or string; decimal and DateTime are not primitive,
				// so their arrays go to ProcessIList.
				bool isBasicElemType = elemType.IsPrimitive || elemType.IsEnum || elemType == typeof(string);

				if(!isBasicElemType)
				{
					ProcessIList(info);
					return;
				}

				if (array.Rank != 1 || !isBasicElemType) return;

				//
				// Format the array as one-dimensional (or more precisely - linear) 
				//
				var items = new object[array.Length];
				// CopyTo into object[] boxes each element so ObjectArrayToStringArray can take
				// them.
				array.CopyTo(items, 0);

				string[] itemsAsString = ExceptionUtility.ObjectArrayToStringArray(items);
				string result = string.Empty;
				// If the item strings are a and b, strings give {"a", "b"}, chars give {'a', 'b'},
				// and numbers 1, 2, 3 give {1, 2, 3}.
				if (elemType == typeof(string))
					result = '"' + string.Join("\", \"", itemsAsString) + '"';
				else if (elemType == typeof(char))
					result = "'" + string.Join("', '", itemsAsString) + "'";
				else
					result = string.Join(", ", itemsAsString);

				info.ValueString = "{" + result + "}";
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + info.Name);
			}
		}

		/// <summary>
		/// Items are named #0, #1 and so on; for multi-dimensional arrays passed from ProcessArray,
		/// foreach visits elements in row-major order.
		/// </summary>
		private void ProcessIList(ObjectInfo info)
		{
			try
			{
				var list = info.Value as IList;
				if(list != null) info.AddProperty("Count", list.Count);
				int i = -1;
				foreach (object item in list)
				{
					i++;
					if (i + 1 > _maxProcessedListItems)
					{
						info.AddComment("(List truncated, only first " + _maxProcessedListItems.ToString(InvariantCulture) + " elements processed)");
						break;
					}
					info.AddProperty("#" + i.ToString(InvariantCulture), item);
				}	
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + info.Name);
			}
		}

		/// <summary>
		/// Fallback for enumerables with no count of their own: the count is taken by walking the
		/// items.
		/// </summary>
		private void ProcessIEnumerable(ObjectInfo info)
		{
			try 
			{
				var inum = info.Value as IEnumerable;
				if (inum == null) return;

				IEnumerator enumerator = inum.GetEnumerator();
				int i = -1;
				// Reset is called before MoveNext; an enumerator that does not support Reset, such
				// as an iterator method's or a query's, starts where GetEnumerator put it.
				try { enumerator.Reset(); } catch (Exception) { }
				
				while (enumerator.MoveNext())
				{
					object item = enumerator.Current;
					i++;
					if (i + 1 > _maxProcessedListItems)
					{
						info.AddComment("(List truncated, only first " + _maxProcessedListItems.ToString(InvariantCulture) + " elements processed)");
						break;
					}

					info.AddProperty("#" + i.ToString(InvariantCulture), item);
				}	
				// With 3 items Count is 3; with a limit of 50 and 60 items the loop stops at i =
				// 50, so Count is 51.
				info.AddProperty("Count", i + 1);
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + info.Name);
			}
		}


		/// <summary>
		/// For each listed type, each selected object gets only the properties its runtime type
		/// adds, e.g. an Exception subclass shows its extra properties; stage names the object and
		/// property for the error log, and one error ends the whole pass.
		/// </summary>
		private void ProcessTypesWithAddedMembers(ObjectInfoCollection objects)
		{
			string stage = "";
			try 
			{
				foreach (Type type in TypesWithAddedMembers)
				{
					ObjectInfoCollection oic = objects.SelectObjects(type);
					foreach (ObjectInfo info in oic)
					{
						if (info.ValueTypeObject == null) continue;
						if (info.ValueTypeObject == typeof(EmsInnerException)) continue;

						// Properties are compared by name only, so a property hiding a base
						// property of the same name is left out too.
						ArrayList props = GetPropsForTypeExt(info.ValueTypeObject, type);

						foreach (PropertyInfo prop in props)
						{
							stage = "object=" + info.Name + "; prop=" + prop.Name;
							ParameterInfo[] parms = prop.GetIndexParameters();
							if(parms != null && parms.Length > 0) continue;	//cannot 'GetValue' a property which has indexers

							object obj = GetMemberValue(info.Value, prop.Name);	//checked exceptions within method						
							info.AddProperty(prop.Name, obj);
						}
					}
				}
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, stage);
			}
		}

		/// <summary>
		/// Every public property of the runtime type is read; a failed read becomes text through
		/// GetMemberValue, not an exception.
		/// </summary>
		private void ProcessFullDump(ObjectInfoCollection objects)
		{
			string stage = "";
			try 
			{
				foreach (Type type in TypesForFullDump)
				{
					ObjectInfoCollection oic = objects.SelectObjects(type);
					foreach (ObjectInfo info in oic)
					{
						if (info.ValueTypeObject == null) continue;

						PropertyInfo[] props = info.ValueTypeObject.GetProperties();

						foreach (PropertyInfo prop in props)
						{
							stage = "object=" + info.Name + "; prop=" + prop.Name;
							object obj = GetMemberValue(info.Value, prop.Name);	//checked exceptions within method						
							info.AddProperty(prop.Name, obj);
						}
					}
				}
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, stage);
			}
		}


		/// <summary>
		/// DeclaredOnly limits the fields to those declared on the struct type itself, public and
		/// private, each read by name.
		/// </summary>
		private void ProcessStructs(ObjectInfoCollection objects)
		{
			string stage = "";
			try 
			{
				ObjectInfoCollection structs = FindStructs(objects);	
				foreach (ObjectInfo info in structs)
				{
					stage = info.Name;
					if (info.ValueTypeObject == null) continue;

					FieldInfo[] finfos = info.ValueTypeObject.GetFields(BindingFlags.IgnoreCase| BindingFlags.DeclaredOnly| BindingFlags.NonPublic| BindingFlags.Public| BindingFlags.Instance| BindingFlags.FlattenHierarchy);
					foreach (FieldInfo finfo in finfos)
					{
						object obj = GetMemberValue(info.Value, finfo.Name);
						info.AddProperty(finfo.Name, obj);
					}
				}
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + stage);
			}
		}

		/// <summary>
		/// Keeps value types outside the core library's assembly; an error returns the list as far
		/// as it got.
		/// </summary>
		private ObjectInfoCollection FindStructs(ObjectInfoCollection objects)
		{
			string stage = "";
			var structs = new ObjectInfoCollection();
			try
			{
				foreach (ObjectInfo info in objects.SelectObjects(typeof(ValueType)))
				{
					stage = info.Name;
					Type tp = info.ValueTypeObject;
					// The framework's own value types (decimal, DateTime, TimeSpan, Guid) are
					// excluded so they are shown as plain values and not broken into their
					// internal fields.
					if (tp != null) if (tp.IsValueType && !tp.IsPrimitive && tp.Assembly != typeof(decimal).Assembly) structs.Add(info);
				}

			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + stage);
			}
			return structs;
		}


		/// <summary>
		/// A ReaderWriterLock that currently holds a reader or writer lock gets ReleaseLock run
		/// through ExecuteMethod; a Mutex gets ReleaseMutex without such a check.
		/// </summary>
		private void ProcessLocksMutexes(ObjectInfoCollection objects)
		{
			string stage = "";
			try 
			{
				foreach (ObjectInfo info in objects.SelectObjects(typeof(ReaderWriterLock), typeof(Mutex)))
				{
					stage = info.Name;
					ReaderWriterLock rwlock = info.Value as ReaderWriterLock;
					if (rwlock != null) if (rwlock.IsReaderLockHeld || rwlock.IsWriterLockHeld)
											info.ExecuteMethod("ReleaseLock");
					if (info.Value is Mutex) info.ExecuteMethod("ReleaseMutex");
				}
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + stage);
			}
		}

		/// <summary>
		/// Writable streams are flushed before Close so buffered data is written; then binary and
		/// text readers and writers are closed.
		/// </summary>
		private void ProcessIOObjects(ObjectInfoCollection objects)
		{
			string stage = "";
			try 
			{
				foreach (ObjectInfo one in objects.SelectObjects(typeof(Stream)))
				{
					stage = one.Name;
					Stream strm = one.Value as Stream;
					if (strm.CanWrite) one.ExecuteMethod("Flush");
					one.ExecuteMethod("Close");
				}

				ObjectInfoCollection readers = objects.SelectObjects(typeof(BinaryReader), typeof(BinaryWriter), typeof(TextReader), typeof(TextWriter));

				foreach (ObjectInfo one in readers)  one.ExecuteMethod("Close");
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + stage);
			}
		}


		#region Internals
		/// <summary>
		/// Wraps the text in brackets only when it holds a space: "a b" gives [a b], "ab" stays ab.
		/// </summary>
		private static string FlexBracket(object value)
		{
			string str = ExceptionUtility.ObjectToString(value);
			if (str.IndexOf(' ') >= 0) return "[" + str + "]";
			else return str;
		}

		/// <summary>
		/// Keeps indexes and limits in names and comments, such as #10, free of the current
		/// culture.
		/// </summary>
		static CultureInfo InvariantCulture { get { return CultureInfo.InvariantCulture; } }


		//--------------------------------------------------------

		private static ArrayList GetPropsForTypeExt(Type inType, Type notInType)
		{
			// Returns the properties of inType whose names are not property names of notInType;
			// the comparison is exact string equality.
			var propsIn = new ArrayList(inType.GetProperties());
			PropertyInfo[] propNotIn = notInType.GetProperties();

			var names = new ArrayList();
			foreach (PropertyInfo ms in propNotIn) names.Add(ms.Name);

			var result = new ArrayList();
			foreach (PropertyInfo ms in propsIn) if (!names.Contains(ms.Name)) result.Add(ms);

			return result;
		}


		/// <summary>
		/// A dotted path walks one member per segment, e.g. "Rows.Count" reads Rows and then its
		/// Count; a null partway gives "(N/A)", while a single name returns null as is, and any
		/// exception comes back as a message string.
		/// </summary>
		private static Object GetMemberValue(Object instance, string fullMemberName)
		{
			try
			{
				if (fullMemberName == null) { return null; }
				if (fullMemberName.IndexOf('.') < 0) return GetMemberValueInternal(instance, fullMemberName);
				//
				// Nested properties
				//
				string[] names = fullMemberName.Split('.');
				object result = instance;
				foreach (string nam in names) 
				{	// again for nested props
					result = GetMemberValueInternal(result, nam);
					if (result == null) return "(N/A)";
				}
				return result;
			}
			catch(Exception exc)
			{
				return "(Exception in EmsReflection.GetMemberValue, Member=" + fullMemberName + ":" + exc.Message + ")";
			}
		}


		/// <summary>
		/// Looks up by the runtime type and checks only the first member found: a field or property
		/// returns its value, any other member kind gives null, and an error comes back as text.
		/// </summary>
		private static Object GetMemberValueInternal(object instance, string name)
		{
			try 
			{
				if(instance == null) return null;
				MemberInfo [] members = instance.GetType().GetMember(name, DefaultBindingFlags);
				foreach (MemberInfo minfo in members)
				{
					FieldInfo fInfo = minfo as FieldInfo;
					if(fInfo != null) return fInfo.GetValue(instance);	//returns even if null - enough
					PropertyInfo pInfo = minfo as PropertyInfo;
					if(pInfo != null) return pInfo.GetValue(instance, null);
					break;
				}
			}
			catch(Exception exc)
			{
				return "(Exception in GetMemberInternal, ObjectName=" + name + ":" + exc.Message + ")";
			}
			return null;
		}

		#endregion


	}
}
