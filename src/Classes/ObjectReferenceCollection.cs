using System;
using System.Collections;

namespace PRINODOR.ExceptionManagement.Classes {
	/// <summary>
	/// ObjectReferenceCollection represents a collection of <see cref="ObjectReference"/>
	/// instances.
	/// </summary>
	/// <remarks>
	/// ObjectReferenceCollection is <see cref="Serializable"/>.
	/// </remarks>
	[Serializable()]
	public sealed class ObjectReferenceCollection : CollectionBase {

		public ObjectReferenceCollection() {
		}

		/// <summary>
		/// retrieves an <see cref="ObjectReference"/> instance by its index within the
		/// collection
		/// </summary>
		public ObjectReference this[int index] {
			get {
				return (ObjectReference)List[index];
			}
		}

		/// <summary>
		/// retrieves an object (or null) by its name from <see cref="ObjectReference"/>
		/// instances within the collection (one that was previously added using the
		/// <b>Name</b> property)
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public object this[string name] {
			get {
				// Returns null both for an unknown name and for an object that has been collected.
				ObjectReference objRef = FindByName(name);
				if (objRef == null) return null;
				//else
				return objRef.Value;
			}
			set {
				// Replaces by removing the entry with that name first, which also purges dead
				// entries; the new entry goes to the end.
				Remove(name);
				Add(name, value);
			}
		}

		/// <summary>
		/// adds an <see cref="ObjectReference"/> instance to the collection
		/// </summary>
		public int Add(ObjectReference reference) {
			// Returns the index of the added entry. Names are not checked, so duplicates are
			// allowed and lookups by name return the first.
			return List.Add(reference);
		}

		/// <summary>
		/// adds an object to the collection with a name (if null, attempts to
		/// generate the name by the convention of 'Type-being-added'_variable.
		/// A single object can be added many times as long as the names are 
		/// unique.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public ObjectReference Add(string name, object value) {
			return AddInternal(name, value, ObjectFlags.None);
		}

		/// <summary>
		/// adds a group of objects to the collection by name; simmilar to VarPackage
		/// but instead of passing a <see cref="VarPackage"/> on every method invocation,
		/// this method is useful to pre-set the objects once for use throughout the
		/// life of the system.
		/// </summary>
		public void AddGroup(string names, params object[] values) {
			// With no values nothing happens, not even removal of the old names.
			if (values == null || values.Length == 0) return;
			// Names are split on ',' and ';' without trimming, so "a, b" yields " b". A null names
			// throws NullReferenceException here.
			string[] nameGroup = names.Split(new char[] { ',', ';' });
			// remove previous identical names
			this.Remove(names);
			// start adding
			for (int i = 0; i < values.Length; i++) {
				// A null value is skipped but still uses up its name slot, so later names stay
				// matched by position. Values beyond the names get generated names.
				if (values[i] == null) continue; //else
				string name = i < nameGroup.Length ? nameGroup[i] : "";
				AddInternal(name, values[i], ObjectFlags.None);
			}
		}

		/// <summary>
		/// adds a group of <b>unnamed</b> values to the collection.
		/// </summary>
		public void AddValues(params object[] values) {
			// Purge runs first and drops references whose objects are gone. Each value gets a name
			// from its type, so two strings both become String_variable and a lookup by that name
			// returns the first.
			Purge();
			foreach (object value in values) {
				if (value == null) continue;
				AddInternal("", value, ObjectFlags.None); // let the reference class to determine names, since we don't double-reference anon objects
			}
		}

		/// <summary>
		/// removes an <see cref="ObjectReference"/> using an instance of ObjectReference
		/// </summary>
		/// <param name="reference"></param>
		public void Remove(ObjectReference reference) {
			List.Remove(reference);
			Purge();
		}

		/// <summary>
		/// removes an <see cref="ObjectReference"/> from the collection
		/// using the name under which it was addded to the collection;
		/// only removes objects that were added by name (does <b>not</b> remove
		/// unnamed objects).
		/// </summary>
		public void Remove(string names) {
			Purge();
			string[] nameGroup = names.Split(new char[] { ',', ';' });
			foreach (string name in nameGroup) {
				ObjectReference reference = FindByName(name);
				if (reference != null)
					Remove(reference);
			}
		}

		/// <summary>
		/// removes an object or a list of objects from the collection - both the references
		/// that were associated with these objects through the <see cref="ObjectReference"/>
		/// objects, as well as named or unnamed (anonymous) objects
		/// </summary>
		public void RemoveValues(params object[] values) {
			foreach (object value in values) {
				// Primitive values are skipped. For every other value, only the most recently
				// added reference to it is removed.
				if (value == null || value.GetType().IsPrimitive) continue;
				ObjectReference reference = FindObject(value);
				if (reference != null)
					Remove(reference);
			}
		}

		/// <summary>
		/// <b>garbage collects</b> inactive references to the objects (that still
		/// have non-zero reference counts).
		/// </summary>
		public void Purge() {
			// Runs backwards so RemoveAt does not shift entries not yet visited. An entry made for
			// a null value is never alive, so it is removed here too.
			for (int i = Count - 1; i >= 0; i--) {
				ObjectReference reference = this[i];
				if (!reference.IsAlive) List.RemoveAt(i);
			}
		}

		/// <summary>
		/// Finds an <see cref="ObjectReference"/> by the <b>name</b> assigned
		/// during <see cref="Add(System.String,System.Object)">adding</see> the
		/// instance of the <b>ObjectReference</b> class.
		/// </summary>
		public ObjectReference FindByName(string name) {
			// Empty names never match, so entries added with an empty name through AddPackage
			// cannot be found by name.
			if (name == null || name.Length == 0) return null;
			// else
			foreach (ObjectReference reference in this) {
				if (reference.Name == name) return reference;
			}
			return null;
		}

		/// <summary>
		/// Finds an <b>ObjectReference</b> by its underlying <b>object</b> (value)
		/// </summary>
		public ObjectReference FindObject(object value) {
			// Searches from the end so the newest reference to the object wins; == on object
			// compares identity, not Equals.
			if (value == null) return null;
			//else
			for (int i = Count - 1; i >= 0; i--) {
				ObjectReference reference = this[i];
				if (reference.Value == value)
					return reference;
			}
			return null;
		}

		/// <summary>
		/// An unnamed string value becomes String_variable; an unnamed null becomes variable.
		/// </summary>
		internal ObjectReference AddInternal(string name, object value, ObjectFlags flags) {
			//	give unnamed object a name that follows ObjectTypeName_variable template
			if (name == null || name.Length == 0)
				if (value == null) name = "variable";
				else name = value.GetType().Name + "_variable";
			ObjectReference reference = new ObjectReference(name, value, flags);
			Add(reference);
			return reference;
		}

		internal void AddPackage(VarPackage package) {
			// Unlike AddInternal, names are used as given, even empty, and null values are added
			// too. Names match values by position, and a null Names throws.
			string[] names = package.Names.Split(new char[] { ',', ';' });
			object[] vars = package.GetVariables();
			for (int i = 0; i < vars.Length; i++) {
				string name = i < names.Length ? names[i] : "";
				ObjectReference reference = new ObjectReference(name, vars[i]);
				if (package.PackageType == VarPackageType.ToDispose)
					reference.SetFlag(ObjectFlags.ToDispose);
				base.List.Add(reference);
			}
		}

		public void CopyTo(ObjectReference[] array, int arrayIndex) {
			List.CopyTo(array, arrayIndex);
		}

		public void Insert(int index, ObjectReference value) {
			List.Insert(index, value);
		}

	}

}
