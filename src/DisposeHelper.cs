namespace PRINODOR.ExceptionManagement {
	using System;
	using PRINODOR.ExceptionManagement.Classes;
	
	/// <summary>
	/// Simple DisposableObject management, for prompt disposal of
	///  IDisposable objects in conjunction with the EMS.
	///  
	///  Best-Practices usage, is to manage disposable objects (such
	///  as file streams and screen parts, for example) individually using
	///  try ... finally blocks.
	///  
	///  When this creates a big hassles (shouldn't happen, but may happen...)
	///  this tool may help. Disposable objects that are added to the EMS
	///  using DisposeHelper.Add, will be cleaned up by
	///  ExceptionManager.CleanupAll.
	///  </summary>
	///  <example>
	/// using(System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog())
	///		if (dlg.ShowDialog() == DialogResult.OK) {
	///			Ems.Manage("",dlg.FileName, delegate() {
	///				DisposeHelper.Dispose(dlg); // optional and safe
	///				// do stuff;
	///			});
	///		}
	/// </example>
	public sealed class DisposeHelper {
		private static bool _initialized = false;
		/// <summary>
		/// Accessing Locals attaches the dispose handler, so cleanup works only after Add or
		/// Dispose has been called at least once.
		/// </summary>
		private static ObjectReferenceCollection Locals {
			get {
				if (! _initialized) Initialize();
				return Ems.Locals;
			}
		}

		/// <summary>
		/// Marks a object reference for disposal at the time of cleanup. Basic
		///  management pattern:
		///
		///  if (obj = null) obj = new DisposableType(); DisposeHelper.Add(obj);
		///
		/// </summary>
		public static void Add(IDisposable disposableObject) {
			if (disposableObject == null) return;
			ObjectReference objectRef = Locals.FindObject(disposableObject);
			// Reuses an existing entry, such as a connection already registered by DbHelper, and
			// only adds the dispose flag, so one object never gets two entries.
			if (objectRef == null) objectRef = Locals.Add("", disposableObject);
			objectRef.SetFlag(ObjectFlags.ToDispose);
		}
		/// <summary>
		/// Explicitly disposes the object, and removes the object reference from the
		///  EMS for the purpose of automatic cleanup.
		/// </summary>
		public static void Dispose(IDisposable disposableObject) {
			try {
				if (disposableObject == null) return;
				// Removed before Dispose, so a later cleanup cannot dispose it again even if this
				// Dispose throws.
				Locals.RemoveValues(disposableObject);
				disposableObject.Dispose();
			} catch (Exception ex) {
				Ems.HandleException(ex, Ems.AsParams(disposableObject));
			}
		}
		internal static void Initialize() {
			if (_initialized) return;
			Ems.Events.ValidationCleanup += new ValidationCleanupEventHandler(SharedExceptionEvents_ValidationCleanup);
			_initialized = true;
		}
		private static void SharedExceptionEvents_ValidationCleanup(object sender, ValidationCleanupEventArgs e) {
			// Dispose all registered IDisposable objects
			foreach (ObjectReference objectRef in e.ObjectReferences) {
				// Entries whose referenced object is flagged as null, and those never passed to
				// Add, are skipped.
				if (objectRef.FlagSet(ObjectFlags.IsNull) || ! objectRef.FlagSet(ObjectFlags.ToDispose)) continue;
				IDisposable disposableObject = objectRef.Value as IDisposable;
				if (disposableObject == null) continue;
				// Each failure is ignored so one faulty object does not stop the disposal of the
				// rest.
				try {
					disposableObject.Dispose();
				} catch {}
			}
		}

		private DisposeHelper() {} // not instantiable
	}
}
