using System;

namespace PRINODOR.ExceptionManagement.Classes {

	/// <summary>
	/// Holds an object for future references.
	/// </summary>
	[Serializable]
	public class ObjectReference {
		// object reference and stuff

		string _name;
		[NonSerialized()]
		System.WeakReference _weakRef;
		ObjectFlags _flags = ObjectFlags.None;

		/// <summary>
		/// Creates an instance of an ObjectReference class using a name and 
		/// a value for the object.
		/// </summary>
		public ObjectReference(string name, object value) : this(name, value, ObjectFlags.None) {
		}

		/// <summary>
		/// Creates an instance of an ObjectReference class using a name and 
		/// a value for the object, as well as a <see cref="ObjectFlags">flags</see>
		/// to control how this object is going to be treated during exception publishing.
		/// </summary>
		public ObjectReference(string name, object value, ObjectFlags flags) {
			_name = name;
			// Only a weak reference is kept, so registering an object never keeps it alive; Value
			// becomes null once the object is collected.
			_weakRef = new System.WeakReference(value);
			_flags = flags;
		}

		/// <summary>
		/// Gets or sets the system-wide unique name of the object.
		/// </summary>
		public string Name {
			get {
				return _name;
			}
			set {
				_name = value;
			}
		}

		/// <summary>
		/// Gets the last strong (strong memory) held reference to the wrapped object.
		/// If there are no other hard references, would return <b>null</b>.
		/// </summary>
		public object Value {
			get {
				return WeakRef.Target;
			}
		}

		/// <summary>
		/// Gets a System.WeakReference to the object - weak memory reference that
		/// can reference a non-existant 'object' property and still be garbage collected.
		/// </summary>
		public System.WeakReference WeakRef {
			get {
				// _weakRef is not serialized. When it is null, an empty reference is created,
				// whose Target is null and IsAlive false.
				if (_weakRef == null) _weakRef = new WeakReference(null);
				return _weakRef;
			}
		}

		/// <summary>
		/// gets a boolean indicating whether the object inside the <b>WeakRef</b> reference
		/// is still alive
		/// </summary>
		public bool IsAlive {
			get {
				return WeakRef.IsAlive;
			}
		}

		/// <summary>
		/// gets a boolean value indicating whether the reference Value returns a null or
		/// it is no longer alive
		/// </summary>
		public bool IsNull {
			get {
				// True both after the object is collected and when the reference was made for
				// null.
				return Value == null;
			}
		}

		/// <summary>
		/// gets the <see cref="ObjectFlags">flags</see> associated with this object reference.
		/// </summary>
		public ObjectFlags Flags {
			get {
				return _flags;
			}
		}

		internal bool FlagSet(ObjectFlags flag) {
			// True when any bit of flag is set.
			return (_flags & flag) != 0;
		}

		// sets a flag option on and off (true by default)
		internal void SetFlag(ObjectFlags flag) {
			SetFlag(flag, true);
		}

		// sets a flag option on and off
		internal void SetFlag(ObjectFlags flag, bool value) {
			// When clearing, the subtraction removes the bit only because the check before it
			// shows the bit is set; this holds for a single-bit flag.
			if (value) {
				_flags |= flag;
			} else {
				// return (no need to bother) if not set
				if ((_flags & flag) == 0) return;
				// else unset the flag
				_flags = _flags - (int)flag;
			}
		}

		// allows replacement of the WeakReference, useful when a graph of
		// object/property piece changes
		internal void ChangeValue(object newValue) {
			// Name and flags are kept; only the referenced object changes.
			_weakRef = new System.WeakReference(newValue);
		}

	}
}
