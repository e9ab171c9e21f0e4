/*
 * Wraps an enumerable so that, while a loop runs over it, the wrapper itself sits in the local
 * object collection as a loop variable. The constructor registers the entry, each successful
 * MoveNext puts it back if it was cleared, and the end of the source removes it. Reading Current
 * records the item, and InspectSelf reports that item with the count of steps taken.
 */
using System;
using System.Collections;

namespace PRINODOR.ExceptionManagement.Classes {

	internal sealed class LoopEnumerator : IEnumerable, IEnumerator, IAutoProcess {

		IEnumerator _sourceEnumerator;
		ObjectReferenceCollection _localObjects;
		ObjectReference _reference;

		internal LoopEnumerator(ObjectReferenceCollection localObjects, IEnumerable enumerableObject, string loopVariableName) {
			_localObjects = localObjects;
			// get enumerator from the main source
			if (enumerableObject == null)
				throw new System.NullReferenceException("Argument of Ems.Enumerate is null - cannot get enumerator");
			_sourceEnumerator = enumerableObject.GetEnumerator();
			if (enumerableObject == null)
				throw new System.InvalidOperationException("Ems.Enumerate failed to retrieve enumerator from passed object");
			// add current loop variable as an object reference
			string name = ("Loop Variable " + loopVariableName).Trim();
			_loopVariable = null;
			// The reference holds this enumerator rather than the items, so one entry covers the
			// whole loop; a name "item" gives "Loop Variable item", and an empty name trims to
			// "Loop Variable".
			_reference = new ObjectReference(name, this, ObjectFlags.IsLoopVariable);
			_localObjects.Add(_reference);
		}

		internal LoopEnumerator(ObjectReferenceCollection localObjects, IEnumerable enumerableObject) : this(localObjects, enumerableObject, "") {
		}

		/// <summary>
		/// Counts successful MoveNext calls, so it is 1 while the first item is current.
		/// </summary>
		int _currentIndex = 0;
		object _loopVariable;

		//	IEnumerable

		IEnumerator IEnumerable.GetEnumerator() {
			return this;
		}

		//	IEnumerator

		object IEnumerator.Current {
			get {
				// The value is kept only when Current is read, so InspectSelf shows the last item
				// the loop actually fetched.
				object val = _sourceEnumerator.Current;
				_loopVariable = val;
				return val;
			}
		}

		bool IEnumerator.MoveNext() {
			bool ret = _sourceEnumerator.MoveNext();
			if (ret) {
				// count off variables
				_currentIndex++;
				// A handled exception clears the local objects, so the entry is put back.
				if (_localObjects.FindObject(this) == null) _localObjects.Add(_reference);
			} else {
				// remove variables from the collections
				_localObjects.RemoveValues(this);
				_loopVariable = null;
			}
			return ret;
		}

		void IEnumerator.Reset() {
			_currentIndex = -1;
			_sourceEnumerator.Reset();
		}

		// IAutoProcess

		public void InspectSelf(ObjectInfo objectInfo) {
			// Existing properties are cleared first so that only the index and the loop variable
			// are reported.
			objectInfo.Properties.Clear();
			objectInfo.ValueString = "";
			objectInfo.AddProperty("Current Index", _currentIndex);
			objectInfo.AddProperty("Current Loop Variable", _loopVariable);
			objectInfo.SetFlag(ObjectFlags.DoneProcessing);
		}

		public void FinalizeSelf(ObjectInfo objectInfo) {
		}

	}

}
