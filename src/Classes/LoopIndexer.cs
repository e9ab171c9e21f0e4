using System;
using System.Collections;

namespace PRINODOR.ExceptionManagement.Classes {
	/// <summary>
	/// Yields int indexes from _fromIndex to _untilIndex inclusive, counting up when incremental
	/// and down otherwise. It stays registered among the local objects as a loop variable until the
	/// range is left.
	/// </summary>
	internal sealed class LoopIndexer : IEnumerable, IEnumerator, IAutoProcess {
		ICollection _sourceCollection;
		bool _incremental;
		int _currentIndex;
		int _fromIndex;
		int _untilIndex;
		ObjectReferenceCollection _localObjects;
		ObjectReference _reference;

		internal LoopIndexer(ObjectReferenceCollection localObjects, ICollection collection, string indexName, bool incremental) {
			_localObjects = localObjects;
			// set flags and indexes
			if (collection == null)
				throw new System.NullReferenceException("Argument of Ems.GetRange is null - cannot retreive range.");
			_sourceCollection = collection;
			_incremental = incremental;
			// set index range to the length of the collection
			if (_incremental) {
				// Both directions cover 0..Count-1. An empty collection gives 0 and -1, so the
				// first MoveNext already fails and the loop body never runs.
				_fromIndex = 0;
				_untilIndex = collection.Count - 1;
			} else {
				_untilIndex = 0;
				_fromIndex = collection.Count - 1;
			}
			// add object reference
			string name = ("Loop index " + indexName).Trim();
			_reference = new ObjectReference(name, this, ObjectFlags.IsLoopVariable);
			_localObjects.Add(_reference);
			//	reset the index
			ResetInternal();
		}

		internal LoopIndexer(ObjectReferenceCollection localObjects, int from, int until, string indexName, bool incremental) {
			_localObjects = localObjects;
			// set flags and indexes
			_sourceCollection = null;
			_incremental = incremental;
			// Counting up needs from <= until and counting down needs from >= until, otherwise no
			// index is yielded; from 5 until 3 counting up stops at once.
			_fromIndex = from;
			_untilIndex = until;
			// add object reference
			string name = ("Loop index " + indexName).Trim();
			_reference = new ObjectReference(name, this, ObjectFlags.IsLoopVariable);
			_localObjects.Add(_reference);
			//	reset the index
			ResetInternal();
		}

		//	IEnumerable

		IEnumerator IEnumerable.GetEnumerator() {
			return this;
		}

		//	IEnumerator

		object IEnumerator.Current {
			get {
				return _currentIndex;
			}
		}

		bool IEnumerator.MoveNext() {
			// increment or decrement the loop index
			if (_incremental) {
				_currentIndex++;
			} else {
				_currentIndex--;
			}
			// check if still fits
			bool result = (_incremental && _currentIndex >= _fromIndex && _currentIndex <= _untilIndex)
				|| (!_incremental && _currentIndex <= _fromIndex && _currentIndex >= _untilIndex);
			// Leaving the range drops this loop's entry from the local objects.
			if (!result) {
				// remove variables from the collections
				_localObjects.RemoveValues(this);
			} else if (_localObjects.FindObject(this) == null) {
				// A handled exception clears the local objects, so the entry is put back.
				_localObjects.Add(_reference);
			}
			return result;
		}

		void IEnumerator.Reset() {
			ResetInternal();
		}

		void ResetInternal() {
			// Starts one step before _fromIndex so the first MoveNext lands on it; from 2 counting
			// up starts the index at 1.
			_currentIndex = _incremental ? _fromIndex - 1 : _fromIndex + 1;
		}

		//	IAutoProcess

		public void InspectSelf(ObjectInfo objectInfo) {
			objectInfo.Properties.Clear();
			objectInfo.ValueString = "";
			objectInfo.AddProperty("CurrentIndex", _currentIndex);
			// if there's a source collection, show the member at current index
			if (_sourceCollection != null) {
				IList list = _sourceCollection as IList;
				if (list != null) {
					// can't guarantee index value fits in the new collection and will throw an execution
					object member = null;
					// Before the first MoveNext or after the range ends, the index lies outside
					// the list. The exception is swallowed and the member is reported as null.
					// Only IList sources get a MemberAtIndex.
					try {
						// peek a collection member without needing to enumerate collection
						member = list[_currentIndex];
					} catch {
					}
					objectInfo.AddProperty("MemberAtIndex", member);
				}
				objectInfo.AddProperty("SourceList", _sourceCollection);
			}
			objectInfo.AddProperty("Range", _fromIndex.ToString() + " .. " + _untilIndex.ToString());
			objectInfo.AddProperty("Direction", _incremental ? "Increment" : "Decrement");
			objectInfo.SetFlag(ObjectFlags.DoneProcessing);
		}

		public void FinalizeSelf(ObjectInfo objectInfo) {
		}

	}
}
