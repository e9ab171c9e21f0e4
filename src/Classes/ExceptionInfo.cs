/*
 * Gathers everything recorded about one exception: environment details taken at construction,
 * runtime data moved out of the ExceptionServices that created it, per-frame data, and the set of
 * distinct objects to process. Construction attaches an EmsInnerException helper to the exception
 * through reflection, so this info object is serialized along with the exception and restored on
 * the receiving side. Processing calls BeginProcessing, which registers each object value once,
 * merging flags and comments of duplicates, then CompleteProcessing, which flags them all as done.
 * Failures in construction and preparation are logged through EmsInternalError rather than
 * rethrown.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Runtime.Serialization;
using PRINODOR.ExceptionManagement.Processing;

namespace PRINODOR.ExceptionManagement.Classes {
    //---------------------------------------------------------
    // EmsInnerException which serves to serialize exception info together with exception,
    // is attached to every exception and removed after processing
    //
    [Serializable]
    internal class EmsInnerException : Exception {
        /// <summary>
        /// Keys under which serialization data is stored; KeyExceptionInfo must match between
        /// GetObjectData and the deserializing constructor.
        /// </summary>
        private const string KeyParentException = "_parentException";
        private const string KeyExceptionInfo  = "_exceptionInfo";

        private ExceptionInfo   _exceptionInfo;

        /// <summary>
        /// Writes the helper into the private _innerException field of the exception returned by
        /// ExceptionUtility.GetRealBaseException, overwriting whatever that field held.
        /// </summary>
        internal static void Attach(Exception exception, ExceptionInfo exceptionInfo) {
            EmsInnerException innerException = new EmsInnerException(exceptionInfo);
            Exception realBase = ExceptionUtility.GetRealBaseException(exception);
            FieldInfo field = typeof(Exception).GetField("_innerException", BindingFlags.Instance | BindingFlags.NonPublic);
            field.SetValue(realBase, innerException);
        }
        private EmsInnerException(ExceptionInfo exceptionInfo) : base("(This is EmsInnerException helper object)") { _exceptionInfo = exceptionInfo; }
        internal ExceptionInfo ExceptionInfo   { get { return _exceptionInfo; } }

        /// <summary>
        /// Runs Ems.Services.PrepareSerialization before writing, then appends any errors already
        /// collected by EmsInternalError to RemoteErrors so the receiving side can see them. Each
        /// serialization appends again.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);

            Ems.Services.PrepareSerialization(this.ExceptionInfo);

            if (EmsInternalError.Errors.Count > 0)
                _exceptionInfo.RemoteErrors += EmsInternalError.Errors + Environment.NewLine;

            info.AddValue(KeyExceptionInfo, _exceptionInfo);
        }
        /// <summary>
        /// The "as" cast leaves _exceptionInfo null if the stored value is not an ExceptionInfo.
        /// </summary>
        protected EmsInnerException(SerializationInfo info, StreamingContext context) : base(info, context) {
             _exceptionInfo = info.GetValue(KeyExceptionInfo, typeof(ExceptionInfo)) as ExceptionInfo;
        }
    }


    //---------------------------------------------------------
    // contains whole information about the exception and the
    // state of runtime when the exception occured
    //
    [Serializable]
    public class ExceptionInfo {
        /// <summary>
        /// Keys of EnvironmentInfo entries filled by InitEnvironmentInfo.
        /// </summary>
        public const string KeyDateTime       = "DateTime";
        public const string KeyMachineName    = "MachineName";
        public const string KeyOSVersion      = "OSVersion";
        public const string KeyThreadId       = "ThreadId";
        public const string KeyThreadName     = "ThreadName";
        public const string KeyDomainName     = "DomainName";
        public const string KeyUserName       = "UserName";
        public const string KeyWindowsIdentity = "WindowsIdentity";
        public const string KeyThreadIdentity = "ThreadIdentity";
        internal const string KeyEmsDemo      = "DemoVersion";

        private System.Exception                    _exception;
        private ObjectInfo                          _exceptionObjectInfo;
        /// <summary>
        /// Created lazily by its getter, or replaced in BeginProcessing.
        /// </summary>
        private StringCollection                    _lastStackTrace;

        private FrameInfoCollection                 _frames;
        private ObjectInfoCollection                  _bufferedExceptions;
        private ObjectInfoCollection                  _globals;
        private ObjectInfoCollection                  _locals;
        private AdditionalInfoDictionary            _environmentInfo = new AdditionalInfoDictionary();
        private AdditionalInfoDictionary            _additionalInfo  = new AdditionalInfoDictionary();
        private LogCollection                       _logs = new LogCollection();
        private CustomStringCollection              _comments = new CustomStringCollection(false);
        private FormattedMessageCollection          _warnings = new FormattedMessageCollection(false);
        private CustomStringCollection              _formattingErrors = new CustomStringCollection(false);
        private ExceptionReportDictionary           _reports;
        private ObjectInfoCollection                _allObjects;
        /// <summary>
        /// Starts as an empty string so GetObjectData can append with += without a null check.
        /// </summary>
        private string                              _remoteErrors = "";
        /// <summary>
        /// Set only after BeginProcessing succeeds, so a failed preparation is retried on the next
        /// call.
        /// </summary>
        private bool                                _prepared = false;

        private StackInfo _initialStackInfo;
        
        /// <summary>
        /// A null creator skips the initial StackInfo and CopyRuntimeData. Steps after a failing
        /// one are skipped because the single catch only logs, and fields set later, such as
        /// _frames, then stay null.
        /// </summary>
        internal ExceptionInfo(System.Exception exception, ExceptionServices creator) {
            try {
                _exception = exception;
                if (creator != null)
                    _initialStackInfo = new StackInfo(creator.Settings);

                EmsInnerException.Attach(exception, this);
                _reports = new ExceptionReportDictionary();
                _reports["ExceptionMessage"] = exception.Message;

                _frames = new FrameInfoCollection();
                _exceptionObjectInfo = new ObjectInfo("Exception", "", exception, ObjectFlags.None);
                InitEnvironmentInfo();

                // is some are called without creator - means we are in HandleException(), not in CatchException()
                if (creator != null)
                    CopyRuntimeData(creator);
            }
            catch(Exception e) {
                EmsInternalError.Add(e, "ExceptionInfo constructor failed.");
            }
        }


        //---------------------------------------------------------
        // internals
        private void InitEnvironmentInfo() {
            // A new dictionary replaces the one from the field initializer. The timestamp has
            // millisecond precision and uses invariant culture, so it reads the same on every
            // machine. A failing entry stops the rest, but entries added before it are kept.
            try {
                _environmentInfo = new AdditionalInfoDictionary();
                DateTime now = DateTime.Now;
                _environmentInfo.Add(KeyDateTime,       now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
                _environmentInfo.Add(KeyMachineName,    Environment.MachineName);
                _environmentInfo.Add(KeyOSVersion,      Environment.OSVersion.ToString());
                _environmentInfo.Add(KeyDomainName,     AppDomain.CurrentDomain.FriendlyName);
                _environmentInfo.Add(KeyUserName,       Environment.UserName);
                _environmentInfo.Add(KeyWindowsIdentity,WindowsIdentity.GetCurrent().Name);
                _environmentInfo.Add(KeyThreadName,     Thread.CurrentThread.Name);
                _environmentInfo.Add(KeyThreadId,       AppDomain.GetCurrentThreadId().ToString(System.Globalization.CultureInfo.InvariantCulture));
                _environmentInfo.Add(KeyThreadIdentity, Thread.CurrentPrincipal.Identity.Name);

                if (Ems.IsDemo)
                    _environmentInfo.Add(KeyEmsDemo,    "True");
            }
            catch(Exception e) {
                EmsInternalError.Add(e, "Failed to collect environment info.");
            }
        }


        /// <summary>
        /// Moves data out of the creator so it belongs to this exception alone: Locals,
        /// BufferedExceptions, AdditionalInfo, Warnings and FormattingErrors are cleared after
        /// copying, while Globals is copied and left in place.
        /// </summary>
        private void CopyRuntimeData(ExceptionServices creator) {
            try {
                if (creator.Globals.Count > 0)
                    Globals.CopyFrom(creator.Globals,  "Globals",  this);
                if (creator.Locals.Count > 0)
                    Locals.CopyFrom(creator.Locals,   "Locals",   this);
                creator.Locals.Clear();
                if (creator.BufferedExceptions.Count > 0)
                    BufferedExceptions.CopyFrom(creator.BufferedExceptions, "BufferedExceptions", this);
                creator.BufferedExceptions.Clear();
                
                
                // Takes the creator's Logs collection and then adds the creator's Log and
                // DetailLog to it.
                _logs = creator.Logs;
                _logs.Add(creator.Log);
                _logs.Add(creator.DetailLog);

                AdditionalInfo.CopyFrom(creator.AdditionalInfo);
                creator.AdditionalInfo.Clear();

                // CopyFrom goes through CustomStringCollection.Add, so no caller suffix is
                // appended, and repeats are dropped because _warnings disallows duplicates.
                Warnings.CopyFrom(creator.Warnings);
                creator.Warnings.Clear();

                FormattingErrors.CopyFrom(creator.FormattingErrors);
                creator.FormattingErrors.Clear();
            }
            catch(Exception e) {
                EmsInternalError.Add(e, "Failed to copy runtime data.");
            }
        }


        /// <summary>
        /// Moves the BufferedExceptions and Warnings taken by CopyRuntimeData back to the creator.
        /// </summary>
        internal void ReturnRuntimeData(ExceptionServices creator) {
            // Buffered values are cast back to Exception, so each must hold an exception. Warnings
            // are appended to the creator's list rather than replacing it.
            foreach (ObjectInfo buffered in BufferedExceptions)
                creator.BufferedExceptions.Add((Exception)buffered.Value);
            BufferedExceptions.Clear();
            creator.Warnings.CopyFrom(Warnings);
            Warnings.Clear();
        }


        internal void AddFrame(Exception exception, object implementer, VarPackage[] packages) {
            // When the method calling HandleException is static, its declaring type stands in for
            // the implementer.
            MethodBase handler = StackInfo.GetHandleExceptionCaller();
            if (handler != null && handler.IsStatic)
                implementer = handler.DeclaringType;
            StringCollection trace = StackInfo.GetStackTrace(false, exception);
            // The frame's index is the current frame count, so frames are numbered 0, 1, 2… in the
            // order they are added.
            FrameInfo info = new FrameInfo(this, this.Frames.Count, exception, trace, implementer, handler, packages);
            this.Frames.Add(info);

            // reset remote stack trace stored in exception - should be stored in our processed info instead
            SetExceptionField(exception, "_remoteStackTraceString", "");
        }
        public System.Exception Exception {
            get {return _exception;}
        }
        public ObjectInfo ExceptionObjectInfo {
            get {return _exceptionObjectInfo;}
        }
        /// <summary>
        /// This getter and the other lazy ones below create the collection on first read, so
        /// callers never see null from them.
        /// </summary>
        public StringCollection LastStackTrace {
            get {
                if (_lastStackTrace == null)
                    _lastStackTrace   = new StringCollection();
                return _lastStackTrace;
            }
        }
        public FrameInfoCollection Frames {
            get {return _frames;}
        }
        public ObjectInfoCollection BufferedExceptions {
            get {
                if (_bufferedExceptions == null) 
                    _bufferedExceptions = new ObjectInfoCollection();
                return _bufferedExceptions;
            }
        }
        public ObjectInfoCollection Globals {
            get {
                if (_globals == null) 
                    _globals = new ObjectInfoCollection();
                return _globals;
            }
        }
        public ObjectInfoCollection Locals {
            get {
                if (_locals == null) 
                    _locals = new ObjectInfoCollection();
                return _locals;
            }
        }
        public AdditionalInfoDictionary EnvironmentInfo {
            get {return _environmentInfo;}
        }
        public AdditionalInfoDictionary AdditionalInfo {
            get {return _additionalInfo;}
        }
        public LogCollection Logs {
            get {return _logs;}
        }
        public CustomStringCollection Comments {
            get {return _comments;}
        }
        public FormattedMessageCollection Warnings {
            get {return _warnings;}
        }
        public CustomStringCollection FormattingErrors {
            get {return _formattingErrors;}
        }
        public ExceptionReportDictionary Reports {
            get {return _reports;}
        }
        public string RemoteErrors {
            get {return _remoteErrors;}
            set {_remoteErrors = value;}
        }
        /// <summary>
        /// Selects from AllObjects, which only BeginProcessing fills, so before processing it works
        /// on an empty set.
        /// </summary>
        public ObjectInfoCollection SelectObjects(params Type[] types) {
            return AllObjects.SelectObjects(types);
        }


        //---------------------------------------------------------
        // internals
        internal void AddToTextReport(string message) {
            // If Reports["Text"] gives null, string concatenation treats it as empty, so the first
            // message starts with a newline.
            string text = Reports["Text"];
            text += Environment.NewLine + message;
            Reports["Text"] = text;
        }


        /// <summary>
        /// Replaces the exception and its ObjectInfo but leaves frames and the _prepared flag
        /// unchanged.
        /// </summary>
        internal void SetException(Exception exception) {
            _exception = exception;
            _exceptionObjectInfo = new ObjectInfo("Exception", "", exception, ObjectFlags.None);
        }


        internal ObjectInfoCollection AllObjects {
            get {
                if (_allObjects == null)
                    _allObjects = new ObjectInfoCollection();
                return _allObjects;
            }
        }


        internal void RegisterObjects(ObjectInfoCollection objects) {
            foreach(ObjectInfo info in objects)
                RegisterObject(info);
        }


        /// <summary>
        /// Skips objects that don't need processing and ObjectInfo instances already registered. A
        /// different ObjectInfo wrapping the same value is merged into the first one: flags are
        /// OR-ed, IsCopyOf points to the original, and comments are appended. For example, a
        /// parameter and a local holding the same order object become one entry carrying both
        /// flags.
        /// </summary>
        internal void RegisterObject(ObjectInfo info) {
            if (! info.NeedsProcessing())
                return;

            if (AllObjects.Contains(info))
                return;

            object value = info.Value;
            ObjectInfo original = AllObjects.FindByValue(value);
            if (original == null)
                AllObjects.Add(info);
            else {
                original.Flags |= info.Flags;
                info.IsCopyOf = original;
                foreach(string comment in info.Comments)
                    original.Comments.Add(comment);
            }
        }


        // prepare processing
        internal void BeginProcessing(Exception exception, bool calledFromCatchBlock) {
            // Runs once per info. AllObjects is cleared first. Registration order matters because
            // the first ObjectInfo for a value becomes the original: the exception, then frames
            // from the last added to the first, then Locals. Globals and BufferedExceptions are
            // not registered here.
            if (_prepared)
                return;  // already prepared

            AllObjects.Clear();

            try {
                if (exception != _exception) {
                    _exception = exception;
                    _exceptionObjectInfo = new ObjectInfo("Exception", "", exception,  ObjectFlags.None);
                }

                RegisterObject(_exceptionObjectInfo);
                _lastStackTrace = StackInfo.GetStackTrace(calledFromCatchBlock, exception);
                for (int i = Frames.Count-1; i >= 0; i--) {
                    FrameInfo frame = Frames[i];

                    if (frame.Implementer != null)
                        RegisterObject(frame.ImplementerInfo);

                    RegisterObjects(frame.Properties);
                    RegisterObjects(frame.Parameters);
                    RegisterObjects(frame.Locals);
                }
                RegisterObjects(Locals);

                _prepared = true;
            }
            catch(Exception e) {
                EmsInternalError.Add(e, "Prepare processing failed.");
            }
        }


        // finish processing
        internal void CompleteProcessing() {
            // Marks every registered object as done; copies that were merged into an original are
            // not in AllObjects, so they are not flagged here.
            foreach(ObjectInfo info in AllObjects)
                info.SetFlag(ObjectFlags.DoneProcessing);
        }


        internal StackInfo InitialStackInfo {
            get {return _initialStackInfo;}
            set {_initialStackInfo = value;}
        }


        /// <summary>
        /// Writes a private field declared on System.Exception by name through reflection.
        /// </summary>
        private static void SetExceptionField(Exception excObject, string fieldName, object value) {
            FieldInfo field = typeof(Exception).GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            field.SetValue(excObject, value);
        }
    } // class ExceptionInfo

	#region Enums

	/// <summary>
	/// Phases passed to OnProcessingException, listed in processing order.
	/// </summary>
	public enum ExceptionProcessingStep
	{
		ProcessingObjects,
		BuildingReports,
		PublishingReports,
		CompletedProcessing
	}

	public enum ApplicationType
	{
		WindowsForms,
		WebForms,
		Console,
		PlugIn,
		NotSpecified
	}

	#endregion
}
