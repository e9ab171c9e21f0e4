/*
 * Handles exceptions and validation failures for an application. The HandleException overloads
 * route a caught exception either to validation cleanup or to fatal-exception capture, and then
 * rethrow, buffer, warn, publish or wrap it into a SOAP exception. Validate, Assert and Format
 * raise or buffer failures with messages taken from resources or templates. Publishing runs in
 * stages that registered events can stop: object processors walk the captured object graph, report
 * builders fill the Reports dictionary, and publishers emit it. Buffered exceptions, globals and
 * locals are per-instance, while warnings, formatting errors, additional info and logs come from
 * PersistentData, which may live in the web session.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Threading;
using System.Runtime.InteropServices;
using System.Xml;
using System.Web;
using System.Web.Services.Protocols;
using PRINODOR.ExceptionManagement.Processing;
using PRINODOR.ExceptionManagement.Classes;


namespace PRINODOR.ExceptionManagement
{
    /// <summary>
    /// Each instance pairs one settings object with one events object and remembers the thread that
    /// built it; the per-request collections below start null and are created on first access.
    /// </summary>
    public class ExceptionServices
    {
        /// <summary>
        /// The evaluation limit in minutes for publishing.
        /// </summary>
        private const int MaxDemoMinutes = 20;
        /// <summary>
        /// Caps the number of object-processing passes in CallObjectProcessors.
        /// </summary>
        private const int MaxProcessingPasses = 20;
        /// <summary>
        /// Captured from the calling thread in both constructors and only exposed through
        /// CreatorThread.
        /// </summary>
        private Thread _creatorThread;
        private ExceptionHandlingSettings _settings;
        private ExceptionEvents _events;

        /// <summary>
        /// Static, so every instance shares it; the static constructor sets it once, and the demo
        /// window is counted from type load, not from when an instance is created.
        /// </summary>
        private static DateTime _timeLoaded;
        /// <summary>
        /// Created lazily by BufferedExceptions; ThrowBufferedExceptions sets it back to null after
        /// packing its items into the thrown exception, so the next access starts an empty buffer.
        /// </summary>
        private ExceptionCollection _bufferedExceptions = null;
        private ObjectReferenceCollection _globals = null;
        private ObjectReferenceCollection _locals = null;
        /// <summary>
        /// Cache for PersistentData; WebBeginRequest and ClearPersistentData null it so the next
        /// access fetches it again, from the session when that is enabled.
        /// </summary>
        private PersistentExceptionData _persistentData = null;

        /// <summary>
        /// Builds its own default settings and event objects.
        /// </summary>
        public ExceptionServices()
        {
            _creatorThread = Thread.CurrentThread;
            _settings = new ExceptionHandlingSettings();
            _events = new ExceptionEvents();
        }
        /// <summary>
        /// Stores the given settings and events as they are; later members dereference both.
        /// </summary>
        public ExceptionServices(ExceptionHandlingSettings settings, ExceptionEvents events)
        {
            _creatorThread = Thread.CurrentThread;
            _settings = settings;
            _events = events;
        }
        public Thread CreatorThread { get { return _creatorThread; } }
        public ExceptionHandlingSettings Settings { get { return _settings; } }
        public ExceptionEvents Events { get { return _events; } }

        #region HandleException methods
        /// <summary>
        /// The overloads without an action default to Rethrow, and those without an implementer
        /// pass null, so they all end in HandleExceptionInternal.
        /// </summary>
        public Exception HandleException(Exception exception, params VarPackage[] packages)
        {
            return this.HandleExceptionInternal(null, exception, HandleAction.Rethrow, packages);
        }
        public Exception HandleException(object implementer, Exception exception, params VarPackage[] packages)
        {
            return this.HandleExceptionInternal(implementer, exception, HandleAction.Rethrow, packages);
        }
        public Exception HandleException(Exception exception, HandleAction action, params VarPackage[] packages)
        {
            return this.HandleExceptionInternal(null, exception, action, packages);
        }
        public Exception HandleException(object implementer, Exception exception, HandleAction action,  params VarPackage[] packages)
        {
            return this.HandleExceptionInternal(implementer, exception, action, packages);
        }
        /// <summary>
        /// Decides the final action in three steps: the requested action, a downgrade to Publish
        /// when the stack cannot rethrow, and the OnThrowingException event. It then carries that
        /// action out, throwing for Rethrow and WebMethod and returning the exception otherwise.
        /// </summary>
        internal Exception HandleExceptionInternal(object implementer, Exception exception, HandleAction action, VarPackage[] packages)
        {
            try
            {
                StackInfo stackInfo = null;
                ExceptionInfo info = null;
                // Client-side SOAP faults are wrapped before classification, so the later steps
                // see the wrapped exception, not the raw SoapException.
                if (Settings.ClientSoapWrapMode != SoapExceptionWrapMode.NoWrap && this.IsSoapException(exception))
                   exception = WebHelper.WrapSoapExceptionOnClient(exception, Settings.ClientSoapWrapMode); 
              
                // Validation exceptions skip frame capture: they only release locals, gather
                // additional info and get a stack snapshot on first sight.
                ValidationException ve = exception as ValidationException;
                if (ve != null)
                {
                    DoValidationCleanup(ve, packages);
                    CopyAdditionalInfo(ve.AdditionalInfo, implementer, packages);
                    // The stack snapshot is taken once and reused when the same validation
                    // exception passes through later handlers.
                    if(ve.InitialStackInfo == null) ve.InitialStackInfo = new StackInfo(Settings);
                    stackInfo = ve.InitialStackInfo;
                }
                else
                {
                    // Any other exception gets an ExceptionInfo with one more frame recorded for
                    // this handler.
                    info = this.HandleFatalException(implementer, exception, packages);
                    stackInfo = info.InitialStackInfo;
                }

                // This return sits inside the try, so an ignored thread abort is handed back
                // without being thrown, even when Rethrow was requested.
                if (exception is System.Threading.ThreadAbortException && Settings.IgnoreThreadAbortException)
                    return exception;

                // Example: a Rethrow request whose stack info reports it cannot rethrow becomes
                // Publish, so the exception is published and returned instead of thrown.
                if(action == HandleAction.Rethrow && !stackInfo.CanRethrow(exception, _settings)) 
                    action = HandleAction.Publish;

                // Only a still-pending Rethrow is offered to the event, which may change it into
                // any other action.
                if (action == HandleAction.Rethrow) action = Events.OnThrowingException(exception, this);
                // A buffered exception or a warning is not reported itself, so the buffered
                // exceptions and warnings its info took go back for the next report.
                if (info != null && (action == HandleAction.Buffer || action == HandleAction.AddWarning))
                    info.ReturnRuntimeData(this);
                // Buffer and AddWarning keep the exception for later and do not publish; Publish
                // reports now; Rethrow does nothing here and throws below.
                switch (action)
                {
                    case HandleAction.AddWarning:
                        AddWarningFrom(exception);
                        break;
                    case HandleAction.Buffer:
                        this.BufferedExceptions.Add(exception);
                        break;
                    case HandleAction.Publish:
                        this.ProcessAndPublishException(exception, true);
                        break;
                    case HandleAction.Rethrow:
                        break;
                    // Fatal exceptions are published on the server before being wrapped, and the
                    // wrapped SOAP exception replaces the original for the throw below.
                    case HandleAction.WebMethod:  //Create soap exception
                        if (!(exception is ValidationException))  //Validation are never published
                            this.ProcessAndPublishException(exception, true);
                        exception = WebHelper.WrapIntoSoapExceptionOnServer(exception, Settings.DebugBuild, packages);
                        break;

                } //switch

            } catch(Exception ex) {
                // The error is recorded and execution continues, so the throw-or-return decision
                // below still uses whatever action and exception were set before the failure.
                EmsInternalError.Add(ex);
            }
            // Only Rethrow and WebMethod throw; the other actions return the exception so the
            // caller can carry on.
            if(action == HandleAction.Rethrow || action == HandleAction.WebMethod)
                throw exception;
            
            return exception;
        }
        /// <summary>
        /// Matches by the full type name string, not by a type test.
        /// </summary>
        private bool IsSoapException(Exception exception)
        {
            return exception.GetType().FullName == "System.Web.Services.Protocols.SoapException";
        }

        /// <summary>
        /// Builds one warning line. Example: message "Bad input" with inner "Null value" gives "Bad
        /// input (Details: Null value) ; at " followed by the first caller outside this library. An
        /// EmsInnerException inner adds no details.
        /// </summary>
        private void AddWarningFrom(Exception exception)
        {
            string msg = exception.Message;
            Exception inner = exception.InnerException;
            if(inner != null && !(inner is EmsInnerException))
                msg = msg + " (Details: " + inner.Message + ") ";
            msg = msg + "; at " + StackInfo.GetFirstNonEmsCallerFullName(true);
            this.Warnings.Add(msg);
        }
        /// <summary>
        /// Fills toInfo in three passes: package variables, then the implementer as a provider,
        /// then this service's AdditionalInfo entries, which are assigned by key and so replace any
        /// earlier value under the same key.
        /// </summary>
        private void CopyAdditionalInfo(AdditionalInfoDictionary toInfo, object implementer, VarPackage[] packages)
        {
            //first from packages; 
            if (packages != null)
            { //First modules packages because notes up in the call chain are more valuable
                foreach (VarPackage varPackage in packages)
                {
                    // Only non-empty AdditionalInfo packages contribute; Locals and ToDispose
                    // packages are handled elsewhere.
                    if (varPackage == null || varPackage.VariableCount == 0 || varPackage.PackageType != VarPackageType.AdditionalInfo)
                        continue;
                    string[] names = varPackage.GetNames();
                    for (int i = 0; i < names.Length; i++)
                    {
                        // Names and values are matched by index, so name i labels variable i.
                        var val = varPackage.GetVariable(i);
                        // A provider value writes its own entries under the variable's name; any
                        // other value is stored directly.
                        IAdditionalInfoProvider infoProvider = val as IAdditionalInfoProvider;
                        if (infoProvider != null)
                            infoProvider.ProvideAdditionalInfo(names[i], toInfo);
                        else
                            toInfo.Add(names[i], val);
                    }
                }
            }
            IAdditionalInfoProvider aiImplementer;
            if (implementer != null)
            {
                aiImplementer = implementer as IAdditionalInfoProvider;
                // The implementer contributes with an empty name, since it is not a named
                // variable.
                if (aiImplementer != null)
                    aiImplementer.ProvideAdditionalInfo(String.Empty, toInfo);
            }                 
            //Then from additional info collections
            foreach (string key in this.AdditionalInfo.Keys)
            {
                string value = this.AdditionalInfo[key];
                toInfo[key] = value;
            }
        }
        /// <summary>
        /// Gathers the current locals and any Locals or ToDispose packages into a new collection
        /// for the OnValidationCleanup handler, then clears Locals so those objects do not carry
        /// into the next exception.
        /// </summary>
        private void DoValidationCleanup(ValidationException exception, VarPackage[] packages)
        {
            ObjectReferenceCollection all = new ObjectReferenceCollection();
            foreach (ObjectReference reference in this.Locals)
                all.Add(reference);
            if (packages != null)
            {
                foreach (VarPackage package in packages)
                    if(package != null && (package.PackageType == VarPackageType.Locals || package.PackageType == VarPackageType.ToDispose))
                        all.AddPackage(package);              
            }
            this.Events.OnValidationCleanup(this, exception, all);
            this.Locals.Clear(); //clear collection of local objects.
        }
       
        /// <summary>
        /// Reuses the ExceptionInfo already attached to the exception, so an exception rethrown
        /// through several handlers builds one info with a frame per handler; a new info, and the
        /// optional beep, appears only the first time.
        /// </summary>
        private ExceptionInfo HandleFatalException(object implementer, Exception exception, VarPackage[] packages)
        {
            ExceptionInfo exceptionInfo = ExceptionUtility.GetExceptionInfo(exception);
            if (exceptionInfo == null)
            {
                exceptionInfo = new ExceptionInfo(exception, this);
                if (_settings.EnableBeep) ExceptionServices.Beep(1600, 100);
            }
            exceptionInfo.AddFrame(exception, implementer, packages);
            this.CopyAdditionalInfo(exceptionInfo.AdditionalInfo, implementer, packages);
            return exceptionInfo; 
        }

        #endregion

        #region Validation methods
        /// <summary>
        /// CancelException is a ValidationException, and PublishValidation returns early for it, so
        /// cancelling shows no message.
        /// </summary>
        public void Cancel()
        {
            throw new CancelException();
        }
        /// <summary>
        /// Validate throws on failure unless a FailAction other than Throw is given; it returns the
        /// condition unchanged when it holds.
        /// </summary>
        public bool Validate(bool condition, string messageOrResourceId, params object[] args)
        {
            return this.ValidateInternal(condition, FailAction.Throw, String.Empty, messageOrResourceId, args);
        }
        public bool Validate(bool condition, FailAction action, string messageOrResourceId, params object[] args)
        {
            return this.ValidateInternal(condition, action, String.Empty, messageOrResourceId, args);
        }
        public bool ValidateNotEmpty(string value, string messageOrResourceId, params object[] args)
        {
            return this.Validate(value != null && value.Trim().Length > 0, messageOrResourceId, args);
        }
        public bool ValidateNotEmpty(string value, FailAction action, string messageOrResourceId, params object[] args)
        {
            return this.Validate(value != null && value.Trim().Length > 0, action, messageOrResourceId, args);
        }
        /// <summary>
        /// ValidateControl always buffers and tags the exception with the control id, so several
        /// field errors can be gathered before one ThrowBufferedExceptions call.
        /// </summary>
        public bool ValidateControl(bool condition, string controlId, string messageOrResourceId, params object[] args)
        {
            return this.ValidateInternal(condition, FailAction.Buffer, controlId, messageOrResourceId, args);
        }
        private bool ValidateInternal(bool condition, FailAction action, string exceptionTag, string messageOrResourceId, object[] args)
        {
            string message = messageOrResourceId;
            // The message is formatted on failure, or on success too when verification is on, so
            // bad templates or missing resources are recorded even when the check passes.
            if (!condition || Settings.MessageVerificationEnabled) message = Format(messageOrResourceId, args);
            if (!condition)
            { //New ValidationException that will be handled as a result
                ValidationException ex = new ValidationException(message);
                // The plain Validate overloads pass an empty tag here.
                ex.ControlId = exceptionTag;
                // Buffer adds to the buffer and returns false; every other FailAction throws at
                // once.
                if (action == FailAction.Buffer) this.BufferedExceptions.Add(ex);
                else throw (ex);
            }
            return condition;
        }
        public bool ValidateRow(bool condition, DataRow row, string messageOrResourceId, params object[] args)
        {
            return this.ValidateDataInternal(condition, row, "", messageOrResourceId, args);
        }
        public bool ValidateColumn(bool condition, DataRow row, string columnName, string messageOrResourceId, params object[] args)
        {
            // Both checks throw ApplicationException before the row is touched, when the column
            // name is blank or not in the row's table.
            this.AssertNotEmpty(columnName, "ValidateColumn method: Column name cannot be empty ");
            this.Assert(row.Table.Columns.Contains(columnName), "ValidateColumn method: Column [{0}] not found in table [{1}]", columnName, row.Table.TableName);
            return this.ValidateDataInternal(condition, row, columnName, messageOrResourceId, args);
        }
        private bool ValidateDataInternal(bool condition, DataRow row, string columnName, string messageOrResourceId, params object[] args)
        {
            // An empty column name means a row-level error.
            bool flagColumn = columnName != null && columnName.Length > 0;
            string message = messageOrResourceId;
            if (!condition || Settings.MessageVerificationEnabled) message = Format(messageOrResourceId, args);
            if (!condition)
            {
                // A column error goes through SetColumnError; a row error is appended with a
                // trailing space. Example: failures "A" then "B" leave RowError as "A B ".
                if (flagColumn)
                    row.SetColumnError(columnName, message);
                else
                    row.RowError = row.RowError + message + " ";
                // Data validation always buffers; there is no throwing variant.
                this.BufferedExceptions.Add(new DataValidationException(message));
            }
            return condition;
        }

        public bool Assert(bool condition, string messageOrResourceId, params object[] args)
        {
            return Assert(condition, FailAction.Throw, messageOrResourceId, args);
        }
        /// <summary>
        /// Assert raises an ApplicationException, not a ValidationException, so HandleException
        /// treats it as fatal.
        /// </summary>
        public bool Assert(bool condition, FailAction action, string messageOrResourceId, params object[] args)
        {
            string message = messageOrResourceId;
            if (!condition || Settings.MessageVerificationEnabled) message = Format(messageOrResourceId, args);
            if (!condition)
            { //New exception that will be processed as a result
                // Example: "Id missing" becomes "Id missing (at " plus the first non-library
                // caller name and ")".
                message = message + " (at " + StackInfo.GetFirstNonEmsCallerFullName(true) + ")";
                ApplicationException ex = new ApplicationException(message);
                if (action == FailAction.Buffer) this.BufferedExceptions.Add(ex);
                else throw (ex);
            }
            return condition;
        }
        public bool AssertNotEmpty(string value, string messageOrResourceId, params object[] args)
        {
            return Assert(value != null && value.Trim().Length > 0, messageOrResourceId, args);
        }
        public bool AssertNotEmpty(string value, FailAction action, string messageOrResourceId, params object[] args)
        {
            return Assert(value != null && value.Trim().Length > 0, action, messageOrResourceId, args);
        }
        /// <summary>
        /// A null or empty input gives an empty string. When a ResourceManager is set, an input
        /// without a space is treated as a resource key and one with a space as the template
        /// itself. Example: "ErrNotFound" is looked up, while "Not found: {0}" is used directly.
        /// </summary>
        public string Format(string templateOrResourceId, params object[] args)
        {
            if (templateOrResourceId == null || templateOrResourceId.Length == 0) return "";
            string template = templateOrResourceId;
            if (Settings.ResourceManager != null && templateOrResourceId.IndexOf(' ') < 0)
            {
                template = Settings.ResourceManager.GetString(templateOrResourceId);
                if (template == null)
                {
                    string message = "Formatting failure: resource " + templateOrResourceId + " not found in " + Settings.ResourceManager.BaseName +
                      "; (caller: " + StackInfo.GetFirstNonEmsCallerFullName(true) + ")";
                    // With AllowFormatException the failure throws; otherwise it is recorded and a
                    // marked placeholder is returned so the message still shows.
                    if (Settings.AllowFormatException) throw new FormatException(message);
                    FormattingErrors.Add(message);
                    return "(missing string) " + templateOrResourceId;
                }
            }
            //At this point we have the template; format it
            if (args == null || args.Length == 0) return template;
            try
            {
                // Example of a failure: template "{1}" with one argument makes String.Format
                // throw, and the result becomes the "(Invalid template)" text with the arguments
                // listed.
                template = String.Format(template, args);
            }
            catch (Exception ex)
            {
                string argsAsString = ExceptionUtility.ObjectArrayToString(args);
                string message = "Formatting failure: " + ex.Message + ";   Template: '" + template + "' Arguments: (" + argsAsString + ")  Caller: " +
                   StackInfo.GetFirstNonEmsCallerFullName(true) + ")";
                // The fallback text is built before the optional throw, so it is what callers get
                // when throwing is off.
                template = "(Invalid template) " + template + "; (Arguments: " + argsAsString + ")";
                if (Settings.AllowFormatException) throw new FormatException(message);
                FormattingErrors.Add(message);
            }
            return template;
        }
        /// <summary>
        /// Turns the buffer into one thrown exception. Formatting errors are optionally added
        /// first, and an empty buffer returns without throwing.
        /// </summary>
        public void ThrowBufferedExceptions(string message, bool includeFormattingErrors)
        {
            if (includeFormattingErrors && this.FormattingErrors.Count > 0)
                BufferedExceptions.Add(CreateExceptionFromFormattingErrors());
            if (BufferedExceptions.Count == 0) return;
            ExceptionBase ex;
            // A single fatal item makes the whole group a FatalException; otherwise it is a
            // ValidationException carrying every buffered item and the current AdditionalInfo.
            if (BufferedExceptions.ContainsFatalExceptions())
                ex = new FatalException(message, null, BufferedExceptions, AdditionalInfo);
            else
                ex = new ValidationException(message, null, BufferedExceptions, AdditionalInfo);
            // The buffer is dropped before throwing, so the thrown exception owns its items and
            // new validations start empty.
            _bufferedExceptions = null;
            throw ex;
        }
        public void ThrowBufferedExceptions(string message)
        {
            ThrowBufferedExceptions(message, false);
        }
        public void ThrowFormattingErrors()
        {
            // Does nothing when there are no formatting errors.
            if (this.FormattingErrors.Count == 0) return;
            Exception ex = CreateExceptionFromFormattingErrors();
            throw ex;
        }
        /// <summary>
        /// Clears the recorded formatting errors as a side effect, so each one is reported once.
        /// </summary>
        private FormatException CreateExceptionFromFormattingErrors()
        {
            string message = "Formatting Errors: " + Environment.NewLine + FormattingErrors.ToString(2);
            this.FormattingErrors.Clear();
            return new FormatException(message);
        }
        #endregion

        #region Loop and collections methods
        /// <summary>
        /// The enumerators are bound to Locals, which passes them this service's local object
        /// collection along with the loop name.
        /// </summary>
        public System.Collections.IEnumerable Enumerate(System.Collections.IEnumerable enumerableObject,
            string loopVariableName)
        {
            return new LoopEnumerator(Locals, enumerableObject, loopVariableName);
        }
        public System.Collections.IEnumerable Enumerate(System.Collections.IEnumerable enumerableObject)
        {
            return new LoopEnumerator(Locals, enumerableObject, "");
        }
        public System.Collections.IEnumerable MakeIndex(System.Collections.ICollection collection)
        {
            return new LoopIndexer(Locals, collection, "", true);
        }
        public System.Collections.IEnumerable MakeIndex(System.Collections.ICollection collection, string indexName)
        {
            return new LoopIndexer(Locals, collection, indexName, true);
        }
        public System.Collections.IEnumerable MakeIndex(System.Collections.ICollection collection, string indexName, bool incremental)
        {
            return new LoopIndexer(Locals, collection, indexName, incremental);
        }
        /// <summary>
        /// Incremental is derived from the bounds: (1, 5) gives true and (5, 1) gives false; the
        /// overload below lets the caller set it directly.
        /// </summary>
        public System.Collections.IEnumerable MakeIndex(int from, int until)
        {
            return new LoopIndexer(Locals, from, until, "", until >= from);
        }
        public System.Collections.IEnumerable MakeIndex(int from, int until, string loopIndexName)
        {
            return new LoopIndexer(Locals, from, until, loopIndexName, until >= from);
        }
        public System.Collections.IEnumerable MakeIndex(int from, int until, string loopIndexName, bool incremental)
        {
            return new LoopIndexer(Locals, from, until, loopIndexName, incremental);
        }
        #endregion
        
        #region Persistent data and session objects
        /// <summary>
        /// Called at the start of a web request: it empties the buffer and drops the cached
        /// persistent data so the next access reloads it for this request. Globals and Locals are
        /// left as they are.
        /// </summary>
        public void WebBeginRequest()
        {
            BufferedExceptions.Clear();
            this._persistentData = null;
        }
        /// <summary>
        /// Created on first access; the same collection is returned until ThrowBufferedExceptions
        /// nulls the field.
        /// </summary>
        public ExceptionCollection BufferedExceptions 
        { get { 
            if (_bufferedExceptions == null)
                _bufferedExceptions = new ExceptionCollection();       
            return _bufferedExceptions; } }
        public ObjectReferenceCollection Globals
        {
            get
            {
                if (_globals == null)
                    _globals = new ObjectReferenceCollection();
                return _globals;
            }
        }
        public ObjectReferenceCollection Locals
        {
            get
            {
                if (_locals == null)
                    _locals = new ObjectReferenceCollection();
                return _locals;
            }
        }
        /// <summary>
        /// Resolution order: the cached instance, then the session object when
        /// WebPersistDataInSession is set, then a new in-memory instance if the session gave null.
        /// </summary>
        internal PersistentExceptionData PersistentData
        {
            get
            {
              if (_persistentData != null) return _persistentData;
              if (this.Settings.WebPersistDataInSession)
                _persistentData = WebHelper.GetCreateWebSessionData(ExceptionHandlingSettings.WebSessionDataKey);
              if (_persistentData == null) 
                  _persistentData = new PersistentExceptionData();
              return _persistentData;     
            }
        }


        /// <summary>
        /// Only drops the cache; session-stored data is not removed.
        /// </summary>
        internal void ClearPersistentData()
        {
          this._persistentData = null;  
        }
        /// <summary>
        /// These forward to PersistentData, so they share its lifetime, per session when session
        /// persistence is on.
        /// </summary>
        public FormattedMessageCollection Warnings { get { return this.PersistentData.Warnings; } }

        public CustomStringCollection FormattingErrors { get { return this.PersistentData.FormattingErrors; } }
        public AdditionalInfoDictionary AdditionalInfo { get { return this.PersistentData.AdditionalInfo; } }
        public LogCollection Logs { get { return PersistentData.Logs; } }
        public Log Log { get { return PersistentData.Log;  } }
        public Log DetailLog { get { return PersistentData.DetailLog;  } }
        #endregion
        #region Publishing methods
        /// <summary>
        /// Unhandled-exception callbacks publish with calledFromCatchBlock false; a thrown object
        /// that is not an Exception is ignored.
        /// </summary>
        internal void OnUnhandledThreadException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex == null) return;
            this.ProcessAndPublishException(ex, false);
        }
        internal void OnApplicationThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Exception ex = e.Exception;
            if (ex == null) return;
            this.ProcessAndPublishException(ex, false);
        }
        /// <summary>
        /// Runs the publishing pipeline. Each OnProcessingException call may stop it, and a stopped
        /// run leaves Locals and AdditionalInfo uncleared. Errors are recorded, not propagated.
        /// </summary>
        public void ProcessAndPublishException(Exception exception, bool calledFromCatchBlock)
        {
            try
            {
                if (exception == null) return;
                // The unwind event can veto publishing altogether.
                if (!Events.OnUnwindCompleted(exception, this)) return;
                ValidationException validEx = exception as ValidationException;
                // Validation exceptions are shown to the user instead of going through object
                // processing and reports.
                if (validEx != null)
                {
                    this.PublishValidation(validEx);
                    return;
                }
                // Reuses the info built during HandleException so the recorded frames and objects
                // are kept.
                ExceptionInfo exceptionInfo = ExceptionUtility.GetExceptionInfo(exception);
                if (exceptionInfo == null)
                    exceptionInfo = new ExceptionInfo(exception, this);
                exceptionInfo.BeginProcessing(exception, calledFromCatchBlock);
                if (!this.Events.OnProcessingException(exceptionInfo, ExceptionProcessingStep.ProcessingObjects, this)) return;
                this.CallObjectProcessors(exceptionInfo);
                // An ignored thread abort stops after object processing, so locals are still
                // processed and disposed; the throw skips reports, and the catch below records it.
                if (exception is System.Threading.ThreadAbortException && Settings.IgnoreThreadAbortException) throw exception;
                if (!this.Events.OnProcessingException(exceptionInfo, ExceptionProcessingStep.BuildingReports, this)) return;
                this.BuildReports(exceptionInfo);
                if (!this.Events.OnProcessingException(exceptionInfo, ExceptionProcessingStep.PublishingReports, this)) return;
                this.PublishReports(exceptionInfo);

                // Locals and additional info are cleared only after a full run, so they do not
                // leak into the next exception.
                this.Events.OnProcessingException(exceptionInfo, ExceptionProcessingStep.CompletedProcessing, this);
                Locals.Clear(); //clear collection of local objects.
                AdditionalInfo.Clear();
            }
            catch (Exception ex)
            {
                EmsInternalError.Add(ex);
            }
        } 
        /// <summary>
        /// Tries each publisher in turn: the WebForms page publisher, then the event, then a
        /// message box. Each later step runs only if the exception is not yet marked Published, so
        /// the first one that marks it wins.
        /// </summary>
        private void PublishValidation(ValidationException exception)
        {
            try
            {
                if (exception.Published || exception is CancelException) return;
                if (Settings.ApplicationType == ApplicationType.WebForms)
                {
                    IWebValidationPublisher publisher = WebHelper.GetPageValidationPublisher();
                    if (publisher != null) publisher.PublishValidationException(exception);    
                }
                if (exception.Published) return;
                
                Events.OnPublishingValidation(exception, this);
                if (exception.Published) return;
                if (Settings.AllowMessageBox)
                {
                    string message = exception.GetMessagesAsText();                                 
                    if (message == null || message.Length == 0) return;
                    // Remote server errors get a fixed caption; other validation messages use the
                    // configured caption.
                    string title = exception is RemoteServerException ? "Remote Server Error" : this.Settings.ValidationMessageCaption;
                    WindowsFormsHelper.ShowMessageBox(message, title);                          
                }             
            }
            catch (Exception ex)
            {
                EmsInternalError.Add(ex, "(when publishing exception: " + exception.Message + ")"); 
            }
        }

        /// <summary>
        /// Walks the object graph in passes. Each pass inspects only objects found in the previous
        /// pass and then collects the newly reachable ones. The walk ends when nothing new turns up
        /// or after about MaxProcessingPasses passes, which cuts off deep or cyclic graphs; after the
        /// twentieth pass a comment records the cutoff. Finalize, self-finalize and dispose then
        /// run once over all objects.
        /// </summary>
        internal void CallObjectProcessors(ExceptionInfo exceptionInfo)
        {
            // With no processors configured, nothing runs, including InspectSelf, FinalizeSelf and
            // disposal.
            if (this.Settings.ObjectProcessors.Count == 0) return; //nothing to do
            try
            {
                int iteration = 0;
                CallObjectProcessorsMethod(ProcessorMethod.BeginProcessing, exceptionInfo, null);
                // Globals are registered before the snapshot so the first pass covers them
                // together with the captured frame objects.
                exceptionInfo.RegisterObjects(exceptionInfo.Globals);
                // A copy is taken so objects registered during the pass do not change the list
                // being walked.
                ObjectInfoCollection lastObjectList = new ObjectInfoCollection(exceptionInfo.AllObjects);
                while (iteration <= MaxProcessingPasses && lastObjectList.Count > 0)
                {
                    // Each pass runs InspectSelf, the event, type-member expansion and the
                    // processors in that order, so processors see members added by the members
                    // table.
                    ProcessAutoProcessedObjects(lastObjectList, 0);
                    this.Events.OnProcessingObjects(this, exceptionInfo.Exception, lastObjectList);
                    ApplyMembersTable(lastObjectList);
                    CallObjectProcessorsMethod(ProcessorMethod.InspectObjects, exceptionInfo, lastObjectList);
                    lastObjectList = GetNewObjects(lastObjectList, exceptionInfo);
                    iteration++;
                    // Checked after the increment, so the note is added when the counter reaches
                    // the limit, regardless of whether objects remain.
                    if (iteration == MaxProcessingPasses)
                        exceptionInfo.Comments.Add("EMS warning: maximum number of iterations reached when processing objects.");
                }
                // Finalization and FinalizeSelf run over every registered object; disposal comes
                // last so these steps still see live objects.
                CallObjectProcessorsMethod(ProcessorMethod.FinalizeObjects, exceptionInfo, exceptionInfo.AllObjects);
                ProcessAutoProcessedObjects(exceptionInfo.AllObjects, 1);
                DisposeObjectsToDispose(exceptionInfo.AllObjects);
                exceptionInfo.CompleteProcessing();
            }
            catch (Exception ex)
            {
                EmsInternalError.Add(ex);
            }
        }
        /// <summary>
        /// Globals added during the pass are registered first, then the ObjectsAdded flag is reset
        /// so it reports only later additions.
        /// </summary>
        private ObjectInfoCollection GetNewObjects(ObjectInfoCollection fromObjects, ExceptionInfo exceptionInfo)
        {
            ObjectInfoCollection outObjects = new ObjectInfoCollection();
            if(exceptionInfo.Globals.ObjectsAdded) 
                exceptionInfo.RegisterObjects(exceptionInfo.Globals);
            exceptionInfo.Globals.ObjectsAdded = false;
            foreach(ObjectInfo info in fromObjects)
                AddNewObjects(exceptionInfo, outObjects, info);
            return outObjects; 
        }
        /// <summary>
        /// Recursive. An object that needs no processing ends the descent. A newly seen object is
        /// registered, and only non-null, non-primitive objects that are not copies and not done
        /// are queued. Children are visited for known and new objects alike. Example: known parent
        /// A with new child B queues B.
        /// </summary>
        private void AddNewObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection toObjects, ObjectInfo fromInfo)
        {
            if (!fromInfo.NeedsProcessing())
                return;
            if (!exceptionInfo.AllObjects.Contains(fromInfo)) //new objects found
            {
                exceptionInfo.RegisterObject(fromInfo);
                if (fromInfo.IsCopy || fromInfo.FlagSet(ObjectFlags.IsNull | ObjectFlags.IsPrimitive | ObjectFlags.DoneProcessing))
                    return;
                toObjects.Add(fromInfo);
            }
        
            foreach (ObjectInfo child in fromInfo.Properties)
                AddNewObjects(exceptionInfo, toObjects, child); 
        }


        /// <summary>
        /// Processors run from last to first. The try surrounds the whole loop, so one failing
        /// processor skips the rest for this step, and fullName identifies the one that failed.
        /// </summary>
        private void CallObjectProcessorsMethod(ProcessorMethod aMethod, ExceptionInfo exceptionInfo, ObjectInfoCollection objects)
        {
            string fullName = "";
            try
            {
                for (int i = Settings.ObjectProcessors.Count - 1; i >= 0; i--)
                {
                    IObjectProcessor processor = this.Settings.ObjectProcessors[i];
                    // Updated before each call so the error record names the failing processor and
                    // step.
                    fullName = processor.GetType().Name + "." + aMethod.ToString();
                    switch (aMethod)
                    {
                        case ProcessorMethod.BeginProcessing:
                            processor.BeginProcessing(exceptionInfo);
                            break;
                        case ProcessorMethod.InspectObjects:
                            processor.InspectObjects(exceptionInfo, objects);
                            break;
                        case ProcessorMethod.FinalizeObjects:
                            processor.FinalizeObjects(exceptionInfo, objects);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                EmsInternalError.Add(ex, "Method=" + fullName);
            }
        }

        private void ApplyMembersTable(ObjectInfoCollection objects)
        { //this performs AddTypeMembers processing step
            try
            {
                foreach (ObjectInfo info in objects)
                {
                    // An object described in an earlier run, here or before it was serialized,
                    // keeps the members it has.
                    if (info.FlagSet(ObjectFlags.DoneProcessing)) continue;
                    // Types with no configured member list are skipped.
                    CustomStringCollection members = this.Settings.TypeMembers.GetMembersForType(info.ValueTypeObject);
                    if (members == null) continue;
                    foreach (String memberName in members)
                    {
                        // Each configured member is read and attached as a property, so
                        // GetNewObjects can find it as a child in the next pass.
                        object value = ExceptionUtility.GetPropertySafe(info.Value, memberName);
                        info.AddProperty(memberName, value);
                    }
                }
            }
            catch (Exception ex)
            {
                EmsInternalError.Add(ex);
            }
        }
        /// <summary>
        /// methodIndex 0 calls InspectSelf and any other value calls FinalizeSelf; the outcome is
        /// written to the object's comments.
        /// </summary>
        private void ProcessAutoProcessedObjects(ObjectInfoCollection objects, int methodIndex)
        {
            string methodName = methodIndex == 0 ? "InspectSelf" : "FinalizeSelf";
            string comment = "Attempt to call IAutoProcess." + methodName;
            foreach (ObjectInfo info in objects)
            {
                // Copies, nulls and primitives are skipped because they hold no live object to
                // call.
                if (info.IsCopy || info.FlagSet(ObjectFlags.IsNull | ObjectFlags.IsPrimitive)) continue; //cannot have this method
                IAutoProcess item = info.Value as IAutoProcess;
                if (item == null) continue;
                try
                {
                    if (methodIndex == 0) item.InspectSelf(info); else item.FinalizeSelf(info);
                    // Loop variables get no success note, but a failure is still noted for them.
                    if (!info.FlagSet(ObjectFlags.IsLoopVariable))
                        info.AddComment(comment + " succeeded."); //report success for regular objects
                }
                catch (Exception ex)
                {
                    info.AddComment(comment + " failed with error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Disposes only objects flagged ToDispose that implement IDisposable; a failing Dispose
        /// becomes a comment and the loop continues.
        /// </summary>
        private void DisposeObjectsToDispose(ObjectInfoCollection objects)
        {
            foreach (ObjectInfo info in objects)
            {
                if (info.FlagSet(ObjectFlags.IsNull | ObjectFlags.IsPrimitive)) continue; //cannot have this method
                if (!info.FlagSet(ObjectFlags.ToDispose)) continue;
                IDisposable item = info.Value as IDisposable;
                if (item == null) continue;
                try
                {
                    item.Dispose();
                    info.AddComment("Attempt to call IDisposable.Dispose() succeeded.");
                }
                catch (Exception ex)
                {
                    info.AddComment("Attempt to call IDisposable.Dispose() failed with error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Fills ExceptionMessage and UserMessage before running the builders, so every builder can
        /// read them.
        /// </summary>
        internal void BuildReports(ExceptionInfo exceptionInfo)
        {
            exceptionInfo.Reports["ExceptionMessage"] = exceptionInfo.Exception.Message;
            string userMessage = Settings.UserMessageTemplate;
            try
            {
                // The template receives the exception message as {0}; if formatting fails, the raw
                // template is kept and the error is added as a comment.
                userMessage = String.Format(Settings.UserMessageTemplate, exceptionInfo.Exception.Message);
            }
            catch (Exception ex)
            {
                exceptionInfo.Comments.Add("Error formatting user message: " + ex.Message);
            }
            exceptionInfo.Reports["UserMessage"] = userMessage;
            // The default text builder is added to the settings list itself, so it stays for later
            // exceptions.
            if (Settings.ReportBuilders.Count == 0) //use text default if nothing is set
                Settings.ReportBuilders.Add(new ReportBuilderText());
            // Each builder is isolated: a failing builder is recorded and the rest still run.
            foreach (IReportBuilder builder in Settings.ReportBuilders)
            {
                string className = builder.GetType().Name;
                try
                {
                    builder.BuildReport(exceptionInfo);
                }
                catch (Exception ex)
                {
                    EmsInternalError.Add(ex, "ReportBuilder=" + className);
                }
            }
        }
        internal void PublishReports(ExceptionInfo exceptionInfo)
        {
            // Once the demo window has passed, the Text report is replaced by a fixed notice
            // before publishers see it.
            if (DemoTimeExpired()) 
                exceptionInfo.Reports["Text"] = "EMS: Demo time span expired. You have to restart the application.";
            // As with builders, the default event-log publisher is added to the settings list
            // permanently.
            if (Settings.ReportPublishers.Count == 0) //use eventLog default if nothing is set
                Settings.ReportPublishers.Add(new ReportPublisherEventLog(ExceptionHandlingSettings.EventSourceForApplicationExceptions));
            foreach (IReportPublisher publisher in Settings.ReportPublishers)
            {
                String className = publisher.GetType().Name;
                try
                {
                    // Internal errors collected so far are appended to the info before each
                    // publisher runs.
                    EmsInternalError.AppendTo(exceptionInfo);
                    publisher.PublishReports(exceptionInfo.Reports);
                }
                catch (Exception ex)
                { //do not throw exception from within Publish method
                    // Publisher failures are recorded and not rethrown, so the remaining
                    // publishers still run.
                    EmsInternalError.Add("Publisher " + className + " failed: ", ex, "");
                }
            }
        }
        #endregion

        public bool CanRethrow()
        {
            return true;
        }

        /// <summary>
        /// Matches by name prefix and by assembly, so HandleExceptionInternal also counts as one of
        /// these frames.
        /// </summary>
        internal static bool IsEmsHandleExc(MethodBase method)
        {
            return method.Name.StartsWith("HandleException") && method.DeclaringType.Assembly == typeof(Ems).Assembly;
        }

        /// <summary>
        /// Runs object processing so the object graph is captured before the info is serialized;
        /// failures are recorded.
        /// </summary>
        internal void PrepareSerialization(ExceptionInfo info)
        {
            try
            {
                CallObjectProcessors(info);
            }
            catch (Exception ex)
            {
                EmsInternalError.Add(ex);
            }
        }
          
        #region Demo stuff
        /// <summary>
        /// Runs once per application domain, before the type is first used.
        /// </summary>
        static ExceptionServices()
        {
            _timeLoaded = DateTime.Now;
        }
        /// <summary>
        /// Example: with the type loaded at 10:00 and MaxDemoMinutes of 20, this becomes true after
        /// 10:20.
        /// </summary>
        private static bool DemoTimeExpired()
        {
            return DateTime.Now > _timeLoaded.AddMinutes(MaxDemoMinutes);
        }

        /// <summary>
        /// Win32 Beep, taking a frequency in hertz and a duration in milliseconds;
        /// HandleFatalException calls it with 1600 and 100.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "Beep")]
        private static extern int Beep(int frequency, int duration);
        #endregion

        #region private methods
        /// <summary>
        /// Selects which IObjectProcessor method CallObjectProcessorsMethod invokes.
        /// </summary>
        private enum ProcessorMethod { AddTypeMembers, BeginProcessing, InspectObjects, FinalizeObjects };
        #endregion
    }
}
