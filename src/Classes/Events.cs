/*
 * Event-argument types handed to subscribers during exception processing, and ExceptionEvents,
 * which stores the subscriber delegates and raises them. Arguments carry the exception plus, where
 * the raiser reads a result back, a writable outcome: CancelProcessing halts processing, and
 * Action picks a HandleAction, which defaults to Rethrow. The internal On... methods return that
 * outcome, or the default when there is no subscriber, so callers can branch without null checks.
 * InternalError is static and therefore shared across all ExceptionEvents instances.
 */
using System;
using PRINODOR.ExceptionManagement;
using PRINODOR.ExceptionManagement.Processing;
using System.Runtime.CompilerServices;

namespace PRINODOR.ExceptionManagement.Classes {
    #region EventArgs

    public class InternalErrorEventArgs : EventArgs {
        private string  _errorText;
        internal InternalErrorEventArgs(string errorText)           { _errorText = errorText; }
        public   String ErrorText   { get { return _errorText; } }
    }


    public class ProcessingExceptionEventArgs : EventArgs {
        private ExceptionProcessingStep _step;
        private ExceptionInfo           _exceptionInfo;
        /// <summary>
        /// Stays false unless a handler sets it; OnProcessingException turns true into a "stop"
        /// result.
        /// </summary>
        private bool                    _cancelProcessing = false;

        internal ProcessingExceptionEventArgs(ExceptionProcessingStep step, ExceptionInfo exceptionInfo) {
            _step = step;
            _exceptionInfo = exceptionInfo;
        }

        public ExceptionProcessingStep Step           { get { return _step; } }
        /// <summary>
        /// Reads through the ExceptionInfo, so it reflects that object's current exception.
        /// </summary>
        public Exception               Exception      { get { return _exceptionInfo.Exception;  } }
        public ExceptionInfo           ExceptionInfo  { get { return _exceptionInfo; } }
        public bool                    CancelProcessing { get { return _cancelProcessing;  } set { _cancelProcessing = value;  } }
    }


    public class ProcessingObjectEventArgs  : EventArgs {
        private Exception   _exception;
        /// <summary>
        /// Null until SetObjectInfo is called; OnProcessingObjects sets it before each handler
        /// call.
        /// </summary>
        private ObjectInfo  _objectInfo = null;

        internal ProcessingObjectEventArgs(Exception exception)   { _exception = exception; }
        public   Exception  Exception   { get { return _exception; } }
        public   ObjectInfo ObjectInfo  { get { return _objectInfo; } }
        internal void       SetObjectInfo(ObjectInfo info) {_objectInfo  = info;}
    }


    public class PublishingValidationEventArgs : EventArgs {
        private ValidationException _exception;

        internal PublishingValidationEventArgs(ValidationException exception) { _exception = exception; }
        public   ValidationException Exception { get { return _exception; } }
    }


    public class ThrowingExceptionEventArgs : EventArgs {
        private Exception   _exception;
        /// <summary>
        /// If no handler changes it, the exception is rethrown.
        /// </summary>
        private HandleAction _action = HandleAction.Rethrow;

        internal ThrowingExceptionEventArgs(Exception exception)   { _exception = exception; }
        public   Exception  Exception  { get { return _exception; } }
        public   HandleAction Action     { get { return _action; } set { _action = value; } }
    }


    public class UnwindCompletedEventArgs : EventArgs {
        private Exception _exception;
        private bool      _cancelProcessing = false;

        internal UnwindCompletedEventArgs(Exception exception) { _exception = exception; }
        public   Exception Exception  { get { return _exception; } }
        public   bool      CancelProcessing { get { return _cancelProcessing; }  set { _cancelProcessing = value; } }
    }


    public class ValidationCleanupEventArgs : EventArgs {
        ValidationException         _exception;
        ObjectReferenceCollection   _objectReferences;

        internal ValidationCleanupEventArgs(ValidationException exception, ObjectReferenceCollection objectReferences) {
            _exception = exception;
            _objectReferences = objectReferences;
        }

        /// <summary>
        /// The setter lets a handler put a different exception into the args object.
        /// </summary>
        public ValidationException       Exception           { get { return _exception ; }  set { _exception = value ; } }
        public ObjectReferenceCollection ObjectReferences    { get { return _objectReferences ; } }
    }

    #endregion
 
    public class ExceptionEvents {
        private ValidationCleanupEventHandler       _validationCleanup;
        private ProcessingObjectEventHandler        _processingObject;
        private PublishingValidationEventHandler    _publishingValidation;
        private UnwindCompletedEventHandler         _unwindCompleted;
        private ProcessingExceptionEventHandler     _processingException;
        private ThrowingExceptionEventHandler       _throwingException;
        /// <summary>
        /// Static, so subscribers receive internal errors from every instance.
        /// </summary>
        private static InternalErrorEventHandler    _internalError;

        internal ExceptionEvents() {}

        /// <summary>
        /// Synchronized add and remove lock the instance (the type for the static event) so
        /// concurrent subscriptions don't lose delegates when combining.
        /// </summary>
        public event ValidationCleanupEventHandler    ValidationCleanup     { [MethodImpl(MethodImplOptions.Synchronized)]add { _validationCleanup    += value; } [MethodImpl(MethodImplOptions.Synchronized)]remove { _validationCleanup    -= value; } }

        // event is raised once per processed object (so the publisher may add a report on process object)
        public event ProcessingObjectEventHandler     ProcessingObject      { [MethodImpl(MethodImplOptions.Synchronized)]add { _processingObject     += value; } [MethodImpl(MethodImplOptions.Synchronized)]remove { _processingObject     -= value; } }

        public event PublishingValidationEventHandler PublishingValidation  { [MethodImpl(MethodImplOptions.Synchronized)]add { _publishingValidation += value; } [MethodImpl(MethodImplOptions.Synchronized)]remove { _publishingValidation -= value; } }

        public event UnwindCompletedEventHandler      UnwindCompleted       { [MethodImpl(MethodImplOptions.Synchronized)]add { _unwindCompleted      += value; } [MethodImpl(MethodImplOptions.Synchronized)]remove { _unwindCompleted      -= value; } }

        public event ProcessingExceptionEventHandler  ProcessingException   { [MethodImpl(MethodImplOptions.Synchronized)]add { _processingException  += value; } [MethodImpl(MethodImplOptions.Synchronized)]remove { _processingException  -= value; } }

        public event ThrowingExceptionEventHandler    ThrowingException     { [MethodImpl(MethodImplOptions.Synchronized)]add { _throwingException    += value; } [MethodImpl(MethodImplOptions.Synchronized)]remove { _throwingException    -= value; } }

        public static event InternalErrorEventHandler       InternalError  { [MethodImpl(MethodImplOptions.Synchronized)]add { _internalError += value; } [MethodImpl(MethodImplOptions.Synchronized)]remove { _internalError -= value; } }


        /// <summary>
        /// True means continue; false only when some handler set CancelProcessing.
        /// </summary>
        internal bool OnUnwindCompleted(Exception exception, ExceptionServices services) {
            if (_unwindCompleted == null)
                return true;
            UnwindCompletedEventArgs e = new UnwindCompletedEventArgs(exception);
            ExceptionUtility.SafeInvokeEvent(_unwindCompleted, services, e);
            return (! e.CancelProcessing);
        }


        internal HandleAction OnThrowingException(Exception exception, ExceptionServices services) {
            if (_throwingException == null)
                return HandleAction.Rethrow;
            ThrowingExceptionEventArgs e = new ThrowingExceptionEventArgs(exception);
            ExceptionUtility.SafeInvokeEvent(_throwingException, services, e);
            return e.Action;
        }


        /// <summary>
        /// Calls the delegate directly and discards any exception a handler throws, so cleanup
        /// failures never reach the caller.
        /// </summary>
        internal void OnValidationCleanup(object sender, ValidationException exception, ObjectReferenceCollection objects) {
            if (_validationCleanup == null)
                return;
            ValidationCleanupEventArgs e = new ValidationCleanupEventArgs(exception, objects);
            try { _validationCleanup(sender, e);  } catch {/*forget it*/}
        }


        /// <summary>
        /// One args object is reused for every item, with its ObjectInfo swapped before each call,
        /// so handlers should not keep it expecting the value to stay. A failure on one item is
        /// caught, and the remaining items are still raised.
        /// </summary>
        internal void OnProcessingObjects(object sender, Exception exception, ObjectInfoCollection objects) {
            if (_processingObject == null)
                return;
            ProcessingObjectEventArgs e = new ProcessingObjectEventArgs(exception);
            foreach(ObjectInfo item in objects) {
                try {
                    e.SetObjectInfo(item);
                    ExceptionUtility.SafeInvokeEvent(_processingObject, sender, e);
                } catch {/*forget it*/}
            }
        }


        internal void OnPublishingValidation(ValidationException exception, ExceptionServices services) {
            // A CancelException is never published, and this check comes before the subscriber
            // test.
            if (exception is CancelException)
                return;
            if (_publishingValidation != null) {
                PublishingValidationEventArgs e = new PublishingValidationEventArgs(exception);
                ExceptionUtility.SafeInvokeEvent(_publishingValidation, services, e);
            }
        }


        /// <summary>
        /// The step tells handlers which processing phase is running; the return is true to
        /// continue or false when cancelled.
        /// </summary>
        internal bool OnProcessingException(ExceptionInfo exceptionInfo, ExceptionProcessingStep step, ExceptionServices services) {
            if (_processingException == null)
                return true;
            ProcessingExceptionEventArgs e = new ProcessingExceptionEventArgs(step, exceptionInfo);
            ExceptionUtility.SafeInvokeEvent(_processingException, services, e);
            return (! e.CancelProcessing);
        }


        /// <summary>
        /// Static, raised with the given sender; handler exceptions are discarded so reporting an
        /// internal error cannot throw back into the code that reported it.
        /// </summary>
        internal static void OnInternalError(object sender, string errorText) {
            if (_internalError == null)
                return;
            InternalErrorEventArgs e = new InternalErrorEventArgs(errorText);

            try { _internalError(sender, e); } catch {/*forget it*/}
        }
    }
}
