/*
 * Records one named value captured for exception reporting: the value, a path that places it (such
 * as a frame id or the parent's full name), display text, runtime type, flag bits, comments and
 * nested property entries. A copy entry points at another ObjectInfo through IsCopyOf and reads
 * and sets flags through it, so both share one flag state. ObjectInfoCollection is a typed list
 * that remembers whether anything was added, looks entries up by reference, and selects
 * unprocessed entries by type or interface. The event handler delegates are declared here too.
 */
using System;
using System.Reflection;
using System.Security.Permissions;
using System.Collections;

namespace PRINODOR.ExceptionManagement.Classes 
{
	[Serializable]
	public class ObjectInfo
	{

		#region Constructor

		/// <summary>
		/// ValueString is computed once here, so assigning Value later does not update it. Null
		/// values get IsNull. Otherwise IsPrimitive is set for primitives, enums and pointers, and
		/// for other types the clearing call returns early.
		/// </summary>
		internal ObjectInfo(string name, string path, object value, ObjectFlags flags)
		{
			_name  = name;
			_path  = path;
			_value = value;
			_flags = flags;
			_valueString = ExceptionUtility.ObjectToString(_value);

			if(value == null)
			{
				SetFlag(ObjectFlags.IsNull, true);
				_valueTypeObject = null;
				SetFlag(ObjectFlags.IsNull);
			}
			else
			{
				Type valueType = _value.GetType();
				_valueTypeObject = valueType;
				SetFlag(ObjectFlags.IsPrimitive, 
					valueType.IsPrimitive || valueType.IsEnum || valueType.IsPointer);
			}
		}

		/// <summary>
		/// Takes the original's type and value but sets no flags of its own, because Flags and
		/// SetFlag forward to the original. ValueString keeps its empty initial value.
		/// </summary>
		internal ObjectInfo(ExceptionInfo owner, ObjectInfo asCopyOf, string Name, string path)
		{
			_isCopyOf        = asCopyOf;
			_name            = Name;
			_path            = path;
			_valueTypeObject = _isCopyOf.ValueTypeObject;

			// copy it so it get's into the collection....
			_value = _isCopyOf.Value;
		}

		#endregion

		#region Properties

		public string Name { get { return _name; } set { _name = value; } }
		private string _name;

		public string Path { get { return _path; } set { _path = value; } }
		private string _path;

		public object Value { get { return _value; } set { _value = value; } }
		/// <summary>
		/// Not serialized, so after deserialization only ValueString still carries the value's
		/// text.
		/// </summary>
		[NonSerialized] private object _value = null;

		/// <summary>
		/// Human readable text value of the value.
		/// </summary>
		public string ValueString
		{
			get
			{
				return _valueString;
			}
			set
			{
				// A null assignment is stored as the text "null".
				_valueString = value;
				if(_valueString == null)
					_valueString = "null";
			}
		}
		string _valueString = "";

		public Type ValueTypeObject { get { return _valueTypeObject; } }
		Type _valueTypeObject = null;

		#endregion

		#region IsCopyOf and IsCopy

		public ObjectInfo IsCopyOf {get {return _isCopyOf;} set {_isCopyOf = value;}}
		private ObjectInfo _isCopyOf = null;

		public bool IsCopy {get {return  _isCopyOf != null;}}

		#endregion

		#region Flags

		/// <summary>
		/// For a copy, the getter returns the original's flags, while the setter stores into this
		/// instance's own field, which the getter does not read while IsCopyOf is set; SetFlag
		/// forwards to the original instead.
		/// </summary>
		public ObjectFlags Flags
		{ 
			get
			{ 
				if(IsCopy)
					return IsCopyOf.Flags;
				else
					return _flags;
			}
			set {_flags = value;}
		}
		ObjectFlags _flags = ObjectFlags.None;

		#endregion

		#region FullName

		/// <summary>
		/// Joins with a dot only when both parts are non-empty. For example, Path "Frame2" and Name
		/// "ex" give "Frame2.ex", and an empty Path gives just "ex".
		/// </summary>
		public string FullName
		{
			get
			{
				if(Name == null || Name.Length == 0 || Path == null || Path.Length == 0)
					return Path + Name;
				return Path + "." + Name;
			}
		}

		#endregion

		#region GetCopyReference

		/// <summary>
		/// Builds a reference to the original from this copy's location. If the original has no
		/// path, or this Path starts with the original's path, its Name alone is enough. Otherwise
		/// dot-ended prefixes of the original's FullName are compared with the same-length prefixes
		/// of this Path. Example: Path "Frame1.a.b" against original "Frame1.x.y" matches "Frame1."
		/// and returns "x.y".
		/// </summary>
		public string GetCopyReference()
		{
			if(!IsCopy) return "";
			if(IsCopyOf.Path == null || IsCopyOf.Path.Length == 0)
				return IsCopyOf.Name;
			if(Path.StartsWith(IsCopyOf.Path))
				return IsCopyOf.Name;

			// find the two separate out where we can have anything from no match to a
			// partial match or (rarely) all match.
			string src  = Path;
			string dest = IsCopyOf.FullName;
			string matchPath = dest; // in case they are equal.
			int i=0;
			try
			{
				while(true)
				{
					i = dest.IndexOf('.', i) + 1;
					if(i < 0) break;
					if(i >= src.Length) break;
					if(dest.Substring(0, i) != src.Substring(0, i))
						break;
					matchPath = dest.Substring(i);
				}
			}
			catch(Exception exception)
			{
				// A failure is logged, and whatever matchPath held at that point is returned.
				EmsInternalError.Add(exception, "Error in ObjectInfo.GetCopyReference()");
			}
			return matchPath;
		}
		#endregion

		#region Comments

		/// <summary>
		/// Created lazily; HasComments checks the field, so asking does not allocate.
		/// </summary>
		public CustomStringCollection Comments 
		{
			get
			{ 
				if(_comments == null) 
					_comments = new CustomStringCollection(false);
				return _comments;
			}
		}
		private CustomStringCollection _comments;

		#endregion

		#region Properties

		public ObjectInfoCollection Properties
		{
			get
			{
				if(_properties == null)
					_properties = new ObjectInfoCollection();
				return _properties;
			}
		}
		private ObjectInfoCollection _properties = null;

		internal bool HasProperties 
			{get {return _properties != null && _properties.Count > 0;}}

		/// <summary>
		/// The child's path is this entry's FullName, built by the same rule. For example, entry
		/// "ex" at "Frame2" gives a child with path "Frame2.ex".
		/// </summary>
		public ObjectInfo AddProperty(string name, object value)
		{
			string path;
			if(Name == null || Name.Length == 0 || Path == null || Path.Length == 0)
				path = Path;
			else
				path = Path + "." + Name;
			ObjectInfo info = new ObjectInfo(name, path, value, ObjectFlags.None);
			Properties.Add(info);
			return info;
		}

		/// <summary>
		/// A group has an empty path and a null value, so it carries both Group and IsNull.
		/// </summary>
		public ObjectInfo AddGroup(string name)
		{
			ObjectInfo info = new ObjectInfo(name, "", null, ObjectFlags.Group);
			Properties.Add(info);
			return info;
		}

		#endregion

		#region ExecuteMethod

		/// <summary>
		/// Looks up a public parameterless method by name and invokes it on Value. Success or the
		/// exception message is recorded as a comment on this entry instead of being thrown.
		/// </summary>
		public void ExecuteMethod(string methodName)
		{
			if(Value == null) return;
			string str = "Attempt to call [" + methodName + "]";
			try
			{
				object o = Value;
				Type t = o.GetType();
				MethodInfo mi = t.GetMethod(methodName, new Type[0]);
				if(mi == null)
					throw new ApplicationException("ExecuteMethod: Method " + methodName + " not found in type " + t.Name);
				mi.Invoke(o, new object[0]);
				str += " succeeded.";
			}
			catch(Exception exc)
			{
				str += " failed with error : " + exc.Message;
			}
			AddComment(str);
		}
		#endregion

		#region Internal Methods

		#region FlagSet

		/// <summary>
		/// True when any bit of flag is set. It reads through Flags, so a copy reports its
		/// original's bits.
		/// </summary>
		internal bool FlagSet(ObjectFlags flag)
		{
			return 0 != (Flags & flag);
		}

		internal void SetFlag(ObjectFlags flag)
		{
			SetFlag(flag, true);
		}

		/// <summary>
		/// Copies forward to their original. Clearing a bit that is already clear returns without
		/// writing.
		/// </summary>
		internal void SetFlag(ObjectFlags flag, bool value) 
		{
			if(IsCopy)
				IsCopyOf.SetFlag(flag, value);
			else if(value)
				_flags = _flags | flag;
			else
			{
				if(0 == (_flags & flag)) 
					return;
				_flags = _flags & ~flag;
			}
		}
		#endregion

		#region HasComments

		internal bool HasComments {get {return _comments != null && _comments.Count > 0;}}

		#endregion

		#region AddComment

		internal void AddComment(string comment)
		{
			Comments.Add(comment);
		}
		#endregion

		#region NeedsProcessing

		/// <summary>
		/// Nulls, entries with no type, primitives and enums need no further processing. Strings
		/// count as simple values unless longer than 40 characters, so 41 characters returns true
		/// and 40 returns false.
		/// </summary>
		internal bool NeedsProcessing() 
		{
			if(Value == null)
				return false;
			if(ValueTypeObject == null)
				return false;
			if(ValueTypeObject.IsPrimitive || ValueTypeObject.IsEnum)
				return false;
			if(ValueTypeObject == typeof(string))
			{
				// we will handle short strings as a pseudo premitive....
				string str = (string)Value;
				return str.Length > 40;
			}
			return true;
		}
		#endregion

		#endregion
		
	}

	#region ObjectInfoCollection

	/// <summary>
	/// Typed list of ObjectInfo over CollectionBase, without duplicate checks.
	/// </summary>
	[Serializable]
	public sealed class ObjectInfoCollection : CollectionBase
	{
		#region Constructor

		public ObjectInfoCollection() {}

		/// <summary>
		/// Shares the source's entries rather than cloning them, and sets ObjectsAdded when the
		/// source is non-empty.
		/// </summary>
		internal ObjectInfoCollection(ObjectInfoCollection source)
		{
			foreach(ObjectInfo info in source)
				Add(info);
		}

		#endregion

		#region Indexer

		public ObjectInfo this [ int index ]  
		{
			get {return (ObjectInfo)List[index];}
		}
		#endregion

		#region Add

		/// <summary>
		/// Marks the collection as having received objects and returns the same instance, so calls
		/// can be chained.
		/// </summary>
		public ObjectInfo Add(ObjectInfo info) 
		{ 
			ObjectsAdded = true;
			List.Add(info); 
			return info;
		}

		public ObjectInfo Add(string name, object value)
		{
			ObjectInfo info = new ObjectInfo(name, "", value, ObjectFlags.None);
			return Add(info);
		}

		public ObjectInfo Add(string name, string path, object value, ObjectFlags flags)
			{return Add(new ObjectInfo(name, path, value, flags));}

		#endregion

		#region FindByValue

		/// <summary>
		/// Both sides are typed object, so == compares references. A boxed value type therefore
		/// only matches the exact same boxed instance.
		/// </summary>
		public ObjectInfo FindByValue(object value)
		{
			if(value == null)
				return null;
			foreach(ObjectInfo info in this)
				if(info.Value == value)
					return info;
			return null;
		}
		#endregion

		#region SelectObjects

		/// <summary>
		/// An empty or null type list returns an empty collection. Interfaces are matched by simple
		/// name through GetInterface, and classes by exact type or subclass. The break adds each
		/// entry at most once even when several types match.
		/// </summary>
		public ObjectInfoCollection SelectObjects(params Type[] types)
		{
			// Note: This method will only return objects not yet traversed, in other words
			// objects with the DoneProcessing flag not set. Typically used to traverse the
			// object aggregates, for example to see if any of the aggregates in the
			// exception objects support specific interfaces.

			ObjectInfoCollection infos = new ObjectInfoCollection();
			if(types == null || types.Length == 0)
				return infos;
			foreach(ObjectInfo info in this)
			{
				// A null value has no type to select by.
				if(info.FlagSet(ObjectFlags.DoneProcessing) || info.ValueTypeObject == null)
					continue;
				foreach(Type type in types)
				{
					bool select;
					if(type.IsInterface)
						select = info.ValueTypeObject.GetInterface(type.Name) != null;
					else
						select = info.ValueTypeObject == type || info.ValueTypeObject.IsSubclassOf(type);
					if(select)
					{
						infos.Add(info);
						break;
					}
				}
			}
			return infos;
		}
		#endregion

		#region Internal Methods

		#region CopyFrom

		internal void CopyFrom(ObjectReferenceCollection objects, string path,
			ExceptionInfo exceptionInfo)
		{
			foreach(ObjectReference objectInfo in objects)
			{
				// Each reference keeps its own name, value and flags, and all of them receive the
				// same path.
				ObjectInfo info = new ObjectInfo(objectInfo.Name, path, objectInfo.Value, objectInfo.Flags);
				Add(info);
			}
		}

		internal void CopyFrom(ExceptionCollection exceptions, string path,
			ExceptionInfo exceptionInfo)
		{
			foreach(Exception exception in exceptions)
			{
				// Each exception is stored under the fixed name "Exception" with the path
				// "BufferedExceptions".
				ObjectInfo info = new ObjectInfo("Exception", "BufferedExceptions", exception, ObjectFlags.None);
				Add(info);
			}
		}

		#endregion
		#endregion

		#region Remove

		public void Remove(ObjectInfo info) { List.Remove(info); }
		#endregion

		#region Insert

		public void Insert(int index, ObjectInfo info) { List.Insert(index, info); }
		#endregion

		#region IndexOf

		public int IndexOf(ObjectInfo info) { return List.IndexOf(info); }
		#endregion

		#region Contains

		public bool Contains(ObjectInfo info) { return List.Contains(info); }		
		#endregion

		#region CopyTo

		public void CopyTo(ObjectInfo[] infoArray, int arrayIndex) { List.CopyTo(infoArray, arrayIndex); }		
		#endregion

		#region ObjectsAdded

		/// <summary>
		/// Set by every Add and never cleared in this class; callers reset it through the setter.
		/// </summary>
		internal bool ObjectsAdded {get {return _objectsAdded;} set {_objectsAdded = value;}}
		bool _objectsAdded = false;
		#endregion

	}

	#endregion

	#region delegates

	public delegate void ValidationCleanupEventHandler(object sender, ValidationCleanupEventArgs e);
	public delegate void ProcessingObjectEventHandler(object sender, ProcessingObjectEventArgs e);
	public delegate void UnwindCompletedEventHandler(object sender, UnwindCompletedEventArgs e);
	public delegate void ThrowingExceptionEventHandler(object sender, ThrowingExceptionEventArgs e);
	public delegate void ProcessingExceptionEventHandler(object sender, ProcessingExceptionEventArgs e);
	public delegate void PublishingValidationEventHandler(object sender, PublishingValidationEventArgs e);
	public delegate void InternalErrorEventHandler(object sender, InternalErrorEventArgs e);

	#endregion
}
