using System;
using System.Collections;
using System.Data;
using System.Web;
using System.Threading;
using PRINODOR.Configuration;
using PRINODOR.ExceptionManagement.Classes;
using PRINODOR.ExceptionManagement.Processing;

namespace PRINODOR.ExceptionManagement
{
	/// <summary> <c>Ems</c> exposes most of the services offered by <see cref="ExceptionServices"/> object thus allowing static approach.
	/// This class allows quick access to certain services.<br/>
	///   Check <see cref="ExceptionServices"/> for full information about features offered by <C>Ems</C> 
	/// </summary>
	public sealed class Ems
	{
		#region Package objects factory

		/// <summary> Creates array of objects which will be passed as params to HandleException and other functions<br/>
		/// <c>
		/// CallToTest(1, "hello")
		///  try {
		///      if (a == 1) { Throw new ArgumentException("first param should not be 1"); }
		///  }
		///  catch (Exception ex) {
		///      Ems.HandleException(ex,  Ems.AsParams(a, b) );
		///  }
		/// </c>       
		/// </summary>
		public static VarPackage AsParams(params object[] variables) => new VarPackage("", variables, VarPackageType.Parameters);

		/// <summary> Creates array of objects which will be passed as locals to HandleException and other functions<br/>
		/// </summary> 
		public static VarPackage AsLocals(string names, params object[] variables) => new VarPackage(names, variables, VarPackageType.Locals);

		/// <summary> Creates array of objects which will be passed as static members to HandleException and other functions<br/>
		/// </summary> 
		public static VarPackage AsGlobals(string names, params object[] variables) => new VarPackage(names, variables, VarPackageType.Globals);

		/// <summary> Creates array of objects which will be passed as properties to HandleException and other functions<br/>
		///      Use this function when you need to have fields and properties or several objects analyzed 
		///  </summary>     
		public static VarPackage AsProperties(string names, params object[] variables) => new VarPackage(names, variables, VarPackageType.Properties);

		/// <summary> Creates a package of objects which will be disposed (by calling IDisposable.Dispose) in any case<br/>
		///  <c>
		///  catch (Exception ex) {
		///      // this call disposes conn object before exception is rethrown
		///      Ems.HandleException(  Ems.ToDispose(conn) );
		///  }
		/// </c> 
		/// 
		/// </summary>      
		public static VarPackage ToDispose(params object[] variables) => new VarPackage("", variables, VarPackageType.ToDispose);

		/// <summary> Creates a package of objects that will be used to extract custom information for <C>ExceptionInfo</C>
		///   and to be displayed in the report. Object is inspected for all of its property values. 
		///   In ValidationException, additional info is extracted all the way into the tree of nested exceptions.
		/// </summary>        
		public static VarPackage AsInfo(string instanceNames, params object[] instances)
			=> new VarPackage(instanceNames, instances, VarPackageType.AdditionalInfo);

		#endregion Package objects factory

		#region Static services

		#region Services main

		/// <summary><P>HandleException is one of three main methods of <C>Ems</C> class. 
		///  In its simplest form, it does the same thing as
		///  original CLR Catch, but with tremendous increase in control over the way
		///  exceptions are handled and the extent of generated reports.</P>
		///
		///  <P><C>HandleException</C> should be called inside <I>catch</I> blocks. 
		///  It is optimized to be used for rethrow scenarios, so the default action is <C>Throw</C>. 
		///  Except some very special cases, <C>HandleException</C> should always return <C>null</C>, 
		///  so that the exception can be safely rethrown like the following: 
		///  
		///  <c>
		///   	catch (Exception ex)
		///		{
		///		  throw Ems.HandleException(ex); 
		///		}
		///  </c>
		/// </P>
		///  <P>By default, <C>HandleException</C> performs the following steps:
		///  <UL>
		///     <LI> Constructs <C>ExceptionInfo</C> object for the current exception
		///      </LI>
		///
		///     <LI> Creates default report set, including <C>EventLogEntry</C> for the Event Viewer, 
		///     file-friendly text version  and (if <C>WindowsApplication</C> or <C>WebApplication</C>) 
		///     one for end users
		///      </LI>
		/// 
		///     <LI> Locates actual fault as a cross-check with reports,
		///       to make sure that the faulted line was not some framework code wrapper 
		///      </LI>
		///  
		///     <LI> Publishes all created reports if default reportPublishers were set up.
		///      </LI>
		///  </UL>
		///    
		/// <P>All of the above defaults, including default reports and default publishers, can be overridden
		/// or changed. <A Href="HandlingExceptions.htm">Refer to this topic on how to control HandleException</A></P>
		///   </summary>
		/// 
		/// <param name="exception">
		///   An exception object to be handled. This parameter is mandatory if <C>packages</C> param is empty.
		///   If <C>packages</C> param is not empty, then <C>exception</C> can be <C>null</C>, in which case 
		///   the exception from the first package is used. 
		///  </param>
		/// 
		/// <param name="packages">
		///  Array of packages that should be included in the <C>ExceptionReport</C>
		///  </param>
		/// <returns>
		///  <C>null</C> if execution should continue after the <C>HandleException</C> returns. 
		///   This return value is applied to all cases when <C>Throw</C> action is used.
		///   For <C>IgnoreAndContinue</C>, <C>Notify</C> or <C>NotifyUser</C> it is the original exception itself. 
		///  </returns>
		public static Exception HandleException(Exception exception, params VarPackage[] packages)
			=> Services.HandleException(exception, packages);

		/// <summary>
		///  Same as <C>HandleException</C> but also specifies the implementer - the object which implements
		/// exception filtering and additional behavior. This object should implement IExceptionImplementer.
		/// If, however, none of its properties, fields or methods can be recognized, <C>HandleException</C>
		/// tries to find 'rethrow' frame from the stack trace and uses that for the same purpose. 
		/// </summary>        
		public static Exception HandleException(object implementer, Exception exception, params VarPackage[] packages)
			=> Services.HandleException(implementer, exception, packages);

		/// <summary> Same as <C>HandleException(Exception,params VarPackage[])</C> but uses 
		/// another <c>HandleAction</c>. It also simplifies publishing by specifying comma 
		/// seprated list of reports that should be published. Those get published for this call only
		/// and do not override default publishing.
		///   <LI>HandleAction.Ignore<BR>   
		///        Exceptions handled this way are filtered out (not shown to the end user and not written 
		///        to the event log). However they end up in the <C>ExceptionData.BufferedExceptions</C> 
		///   </LI>
		/// 
		///   <LI>HandleAction.Ignore<BR>   
		///        Exceptions handled this way are filtered out (not shown to the end user and not written 
		///        to the event log). However they end up in the <C>ExceptionData.BufferedExceptions</C>
		///        Exception object is always returned to the callee. 
		///   </LI>
		///
		///   <LI>HandleAction.IgnoreAndContinue<BR>   
		///        This is only useful to conditionally indicate that an exception should not be rethrown.
		///        Regardless of the <c>ReturnOriginalException</c> property, handled exceptions 
		///        ends up in the event log and on the end user screen (for WEB and Windows applications). 
		///        Reported exceptions are also buffered in the <C>ExceptionData.Reported</C>
		///        <C>HandleException</C> returns exception object. 
		///   </LI>
		///
		///   <LI>HandleAction.IgnoreAndContinue<BR>   
		///        Handled exceptions always get reported and returned to the callee.
		///   </LI>
		///
		///   <LI>HandleAction.Notify<BR>   
		///        Used to notify someone about an exceptional condition which is not a legitimate
		///        exception for .NET design/run-time policies or <K>Catch/Throw</K> paradigm. 
		///        Such, for example, as lexical errors and grammatical syntax. 
		///        
		///        Handled exceptions always get reported and returned to the callee. 
		///        Usually there is no need to rethrow these exceptions.
		///   </LI>
		///
		///   <LI>HandleAction.NotifyUser<BR>   
		///        Allows developer to notify end user about unhandled exception or about some condition 
		///        that does not represent any CLR exception. The difference with normal handling of unhandled 
		///        exception is that EMS allows ongoing execution to continue (doesn't rethrow). 
		///        Choose this action for soft errors but when users need to be notified. 
		///        Examples of this are allocation queries which checks the date input box on the Web page 
		///        against current time or when an account is going to expire.
		///       
		///        Handled exceptions always get reported and returned to the callee. 
		///        Usually there is no need to rethrow these exceptions. 
		///   </LI></summary>
		public static Exception HandleException(Exception exception, HandleAction action, params VarPackage[] packages)
			=> Services.HandleException(exception, action, packages);

		/// <summary>Same as <c>HandleException(Exception ex, HandleAction action,params VarPackage[] packages)</C> 
		/// but uses "implementer" object. In most cases it is enough to call <c>HandleException(exception,action)</C> 
		/// but with <K>this</K> used in place of the implementer. This method might be of interest to factory objects
		///  creating business objects on behalf of caller. </summary>        
		public static Exception HandleException(object implementer, Exception exception, HandleAction action, params VarPackage[] packages)
			=> Services.HandleException(implementer, exception, action, packages);

		/// <summary>Highest level method that cancel current execution like Thread.Abort. Exception thrown by this function
		///  is automatically ignored by all catch blocks. It is also ignored by
		///  all Ems.HandleException calls on the same stack level</summary>    
		public static void Cancel() => Services.Cancel();
			 
		/// <summary> Checks a business condition and raises a validation exception if the condition is not met.</summary>
		/// <param name="condition">Whether or not some business condition or data requirement should be checked.
		///   This function returns true if condition passed (equals true) so execution
		///   of this method could end idepending on the condition as well.</param>
		/// <param name="messageOrResourceId">Message template string, or unique resoure Id if <C>ResourceManager</C> is set </param>
		/// <param name="args">Strflike parameters which should be used to format template using <C>String.Format</C> method</param>    
		public static bool Validate(bool condition, string messageOrResourceId, params object[] args)
			=> Services.Validate(condition, FailAction.Throw, messageOrResourceId, args);

		/// <summary>Same as <c>Validate(bool condition, string messageOrResourceId, params object[] args)</C> but 
		///  specifies exception HandleAction to be used in case if condition==false
		/// </summary>
		public static bool Validate(bool condition, FailAction action, string messageOrResourceId, params object[] args)
			=> Services.Validate(condition, action, messageOrResourceId, args);

		/// <summary> Same as <c>Validate(bool condition, string messageOrResourceId, params object[] args)</C> 
		/// but also checks whether string's length is 0. This is a frequently needed requirement.
		/// The condition is considered not passed if the string's length is 0. Use overloaded 
		/// methods to change behavior if <C>desiredValue</C> is empty</summary>        
		public static bool ValidateNotEmpty(string value, string messageOrResourceId, params object[] args)
			=> Services.ValidateNotEmpty(value, messageOrResourceId, args);

		/// <summary> Calls <c>ValidateNotEmpty</c> but uses another <c>HandleAction</c> which defines exception behavior in case
		/// value fails to pass validation </summary>
		public static bool ValidateNotEmpty(string value, FailAction action, string messageOrResourceId, params object[] args)
			=> Services.ValidateNotEmpty(value, action, messageOrResourceId, args);

		/// <summary> Used if caller wants to report to the end-user according to control identifier
		/// which is known to the client of middle tier layer. The rest of the parameters are same
		/// as for Validate() </summary>
		/// <param name="controlID"> Control identifier used on the client side for that control
		/// </param>
		public static bool ValidateControl(bool condition, string controlId, string messageOrResourceId, params object[] args)
			=> Services.ValidateControl(condition, controlId, messageOrResourceId, args);

		/// <summary> Uses previous <C>ValidateControl</C> overloading
		/// but gets <C>controlId</C> parameter from <C>ExtendedPropertiesOwner</C> property
		/// of a <C>DataRow</C>. Usually such property <C>Name="ControlId"</C> is specified
		/// on the server side for middle tier logic before data are processing

		/// </summary>        
		public static bool ValidateRow(bool condition, DataRow row, string messageOrResourceId, params object[] args)
			=> Services.ValidateRow(condition, row, messageOrResourceId, args);

		/// <summary> Same as <c>ValidateControl(bool condition, string controlId, string messageOrResourceId, params object[] args)</C>
		/// but determines which control to mark invalid as follows:
		/// <UL>
		///  <LI> For <I>DataRow</I> uses <I>ExtendedProperty</I> named "ControlId" , which is usually specified  
		///       in <I>Ems.Valdidator</I>. For <i>DataTable</I> uses its <I>row0</I>.
		///  </LI>
		///
		///  <LI> Otherwise, uses <I>columnName</I> to set error on
		///  </LI>
		///  
		///  <UL>
		/// 
		/// </summary>        
		public static bool ValidateColumn(bool condition, DataRow row, string columnName, string messageOrResourceId, params object[] args)
			=> Services.ValidateColumn(condition, row, columnName, messageOrResourceId, args);

		/// <summary> Same as Validate, but used by developers to check for programming errors.
		/// Basically offers a shortcut for scenario when business logic exception has to be thrown by the client tier, not by 
		/// the middle tier. Its common rethrow/wrap options are set accordingly to that assumption </summary>
		public static bool Assert(bool condition, string messageOrResourceId, params object[] args)
			=> Services.Assert(condition, FailAction.Throw, messageOrResourceId, args);

		/// <summary> Same as previous overloading, but with exception action specified explicitly </summary>       
		public static bool Assert(bool condition, FailAction action, string messageOrResourceId, params object[] args)
			=> Services.Assert(condition, action, messageOrResourceId, args);

		/// <summary> Does the same thing as ValidateNotEmpty, but with programming mistake semantics 
		///  instead of business logic semantics </summary>        
		public static bool AssertNotEmpty(string value, string messageOrResourceId, params object[] args)
			=> Services.AssertNotEmpty(value, messageOrResourceId, args);

		/// <summary> Same as previous overloading, but with exception action specified explicitly </summary> 
		public static bool AssertNotEmpty(string value, FailAction action, string messageOrResourceId, params object[] args)
			=> Services.AssertNotEmpty(value, action, messageOrResourceId, args);

		/// <summary> Throws ExceptionCollection containing all of the exceptions in <c>BufferedExceptions</c> collection</summary>        
		public static void ThrowBufferedExceptions(string message, bool includeFormattingErrors)
			=> Services.ThrowBufferedExceptions(message, includeFormattingErrors);

		/// <summary> Throws ExceptionCollection containing all of the exceptions in <c>BufferedExceptions</c> collection. Same as:
		///   <C> if (Ems.BufferedExceptions.Count > 0) Throw new ExceptionCollection( , message, Ems.BufferedExceptions.ToArray());
		///  </C> 
		/// </summary>        
		public static void ThrowBufferedExceptions(string message) => Services.ThrowBufferedExceptions(message);

		/// <summary> Enables capturing formatting issues as a nested exception in the <C>ExceptionData.BufferedExceptions</C> collection </summary>        
		public static void ThrowFormattingErrors() => Services.ThrowFormattingErrors();

		/// <summary> Formats a message template or resource string with the given arguments </summary>
		public static string Format(string templateOrResourceId, params object[] args) => Services.Format(templateOrResourceId, args);

		#endregion Services main

		#region Access to ExceptionServices instance

		/// <summary>
		///	<p>Returns the instance of <C>ExceptionServices</C> class used by <C>Ems</C>.
		///	  If <C>ServicesInstancePerThread</C> is <C>true</C>, an instance created for the current thread is returned;
		///	  otherwise a single default instance shared by all threads is returned.
		///	  Both are lazy initialized with <C>Ems.Settings</C> and <C>Ems.Events</C>. </p>
		/// </summary>        
		public static ExceptionServices Services
		{
			// The per-thread and shared instances are separate, so switching
			// ServicesInstancePerThread changes which buffered exceptions and logs are visible.
			get
			{
				if (ServicesInstancePerThread) return ServicesInstanceForThread;
				else return DefaultServicesInstance;
			}
		}

		/// <summary><C>Ems</C> supports two alternative modes to control <C>ExceptionServices</C> instances.<br/>     
		///   <c>ServicesInstancePerThread == true</c> indicates that each thread has its 
		///   own instance of the <C>ExceptionServices</C> class, which keeps its values
		///   between method calls within the same thread.
		///   <p>
		///   If this is set to <C>false</C> (default), EMS uses a single instance of
		///   <C>ExceptionServices</C> for all threads.
		///   </p>
		///   </summary>        
		public static bool ServicesInstancePerThread
		{
			// Changing this after instances exist does not release them; the previously created
			// instances stay cached.
			get => _servicesInstancePerThread;

			set => _servicesInstancePerThread = value;
		}

		#endregion Access to ExceptionServices instance

		private static bool _servicesInstancePerThread = false;

		/// <summary>
		/// Lazily created without locking, so two threads racing on first access can each build an
		/// instance; the one stored first is kept and the other is discarded before it is used.
		/// </summary>
		private static ExceptionServices _defaultServicesInstance = null;

		/// <summary>
		/// ThreadStatic gives every thread its own slot; the inline initializer is not used so that
		/// each thread starts at null.
		/// </summary>
		[ThreadStatic]
		private static ExceptionServices _servicesInstanceForThread;

		private static ExceptionHandlingSettings _settings;
		private static ExceptionEvents _events;

		/// <summary>
		/// Settings and Events are read when the instance is built, so both singletons must be
		/// configured before the first use of Services.
		/// </summary>
		private static ExceptionServices DefaultServicesInstance
		{
			get
			{
				if (_defaultServicesInstance == null)
					Interlocked.CompareExchange(ref _defaultServicesInstance, new ExceptionServices(Settings, Events), null);

				return _defaultServicesInstance;
			}
		}

		private static ExceptionServices ServicesInstanceForThread
		{
			get
			{
				if (_servicesInstanceForThread == null)
					_servicesInstanceForThread = new ExceptionServices(Settings, Events);

				return _servicesInstanceForThread;
			}
		}

		/// <summary>Removes memorized instance of <C>ExceptionServices</C>, so the new instance
		/// will be created when accessed the next time.
		/// </summary>        
		private static void ReleaseServicesInstance()
		{
			// Only the calling thread's per-thread instance is cleared; instances on other threads
			// stay cached.
			_servicesInstanceForThread = null;
			_defaultServicesInstance = null;
		}

		#endregion Static methods

		#region Static properties

		/// <summary> Returns per-thread instance of <c>ExceptionCollection</C> containing references to all exceptions
		/// which occurred during the current execution. Please refer to the <c>ExceptionCollection</c> topic 
		/// for clarification on the difference between the buffered exceptions and the ones passed to <C>HandleException</C>
		/// </summary>
		public static ExceptionCollection BufferedExceptions => Services.BufferedExceptions;

		/// <summary> Container for all of the logs generated by EMS excluding individual log attached to the current exception.  
		/// There are 2 automatic logs: <code>Logs.Permanent</code> and <C>Logs.Session</C>(WEB only). 
		/// These represent logs that can be manually added, as well as the ones set using Locals, AdditionalInfo features</summary>        
		public static LogCollection Logs => Services.Logs;

		/// <summary>Shortcut for the permanent log containing all of the permanent log entries</summary>        
		public static Log Log => Services.Log;

		/// <summary>Shortcut for the detail log</summary>        
		public static Log DetailLog => Services.DetailLog;

		/// <summary>Returns container with all em static fields for all objects passed as packages
		/// for the current execution </summary>
		public static ObjectReferenceCollection Globals => Services.Globals;

		/// <summary> Returns container with all local variables for all objects passed as packages
		/// for the current execution. <C>ExceptionInfo</C> object always has this property.</summary>
		public static ObjectReferenceCollection Locals => Services.Locals;

		/// <summary>
		/// Container for all of the additional info that be easily extracted for current execution. If objects
		/// with their properties and members that contain other objects are passed to <C>AdditionalInfo</C> 
		/// method or to <C>VarPackage(AsInfo)</C>, all of this additional info can be substitutions in <C>Locals</C>,
		///  <C>CustomMessage</C> template or during ObjectProcessing.
		/// </summary>
		public static AdditionalInfoDictionary AdditionalInfo => Services.AdditionalInfo;

		/// <summary>Returns collection of all warnings that happened during current execution</summary>       
		public static FormattedMessageCollection Warnings => Services.Warnings;

		/// <summary>Returns collection of all format message errors which happened during execution</summary>        
		public static CustomStringCollection FormattingErrors => Services.FormattingErrors;

		#endregion Static properties
		
		#region Processing enumerable objects (Col helper)

		/// <summary> Adds property to additional info which can be referenced in the log entry, formatted message
		/// or anywhere else in ExceptionReport. This property holds current member of the enumerable object to 
		/// make it possible to distinguish problem members of an object which represents a collection or array.
		/// Other overloading allows exact naming of the loop variable as well.
		/// </summary>        
		public static IEnumerable Enumerate(IEnumerable enumerableObject, string loopVariableName)
			=> Services.Enumerate(enumerableObject, loopVariableName);

		/// <summary>Same as <c>Enumerate(IEnumerable enumerableObject, string loopVariableName)</C> but without custom names</summary>        
		public static IEnumerable MakeIndex(ICollection collection) => Services.MakeIndex(collection);

		/// <summary>Two-in-one feature of <C>Ems.AdditionalInfo</C> dictionary. First, it allows binding collection to some arbitray name for future reference.
		/// Second, it adds loop variable to additional info, so the last position can be reported in the case of exception. Additional overloadings
		/// that simplifies to use integer loops and to avoid human error factor.
		/// </summary>        
		public static IEnumerable MakeIndex(ICollection collection, string indexName) => Services.MakeIndex(collection, indexName);

		/// <summary> Same as Ems.Enumerate but with clear indexName and option not to reset index </summary>  
		public static IEnumerable MakeIndex(ICollection collection, string indexName, bool incremental) => Services.MakeIndex(collection, indexName, incremental);

		/// <summary> Useful if statement that exception might occur inside integer loop   
		///<c>and you need to know where if failed   
		/// for (int n=0; n &lt;= list.Count; n++)
		/// {
		///    Ems.MakeIndex(0,list.Count-1);
		///    ..............      
		///  }
		///  </c> 
		/// <c>loopIndex</c> will contain <c>from</c> value on the first iteration and <C>until-1</C> value on the last iteration
		/// </summary>        
		public static IEnumerable MakeIndex(int from, int until) => Services.MakeIndex(from, until);    

		/// <summary> Same as previous overloading but also allows exact naming of the additional info property containing the loop index </summary>
		public static IEnumerable MakeIndex(int from, int until, string loopIndexName) => Services.MakeIndex(from, until, loopIndexName);    

		/// <summary> Same as previous overloading but also allows specifying option not to reset index value once the loop is over </summary>
		public static IEnumerable MakeIndex(int from, int until, string loopIndexName, bool incremental) 
			=> Services.MakeIndex(from, until, loopIndexName, incremental ); 

		/// <summary>Same as <c>Enumerate(IEnumerable enumerableObject, string loopVariableName)</C> but without custom names</summary>        
		public static IEnumerable Enumerate(IEnumerable enumerableObject) => Services.Enumerate(enumerableObject);

		#endregion Processing enumerable objects (Col helper)

		#region Static properties

		/// <summary>Returns singleton instance of <see cref="ExceptionHandlingSettings"/> used
		/// to create instances of <C>ExceptionServices</C> in order to handle exceptions.
		/// It is lazy initialized from its default values.</summary>        
		public static ExceptionHandlingSettings Settings
		{
			// Lazy creation without locking; concurrent first access may create more than one
			// settings object, but only the first one stored is kept and returned.
			get
			{
				if (_settings == null) Interlocked.CompareExchange(ref _settings, new ExceptionHandlingSettings(), null);

				return _settings;
			}
		}

		/// <summary>Returns singleton instance of <see cref="ExceptionEvents"/>  
		/// used to create instances of <C>ExceptionServices</C> in order to handle exceptions. 
		/// The singleton returned by this property contains the attached event handlers.
		/// More information about event handling is available with <c>ExceptionEvents</C> class.
		/// </summary>        
		public static ExceptionEvents Events
		{
			// Lazy creation without locking, same as Settings, so every caller attaches its
			// handlers to the one instance stored first.
			get
			{
				if (_events == null) Interlocked.CompareExchange(ref _events, new ExceptionEvents(), null);

				return _events;
			}
		}

		#endregion Static properties

		#region Static utility methods

		/// <summary> Transparent way to call default action for exception. It is normally triggered 
		///  by HandleException if custom implementation is not provided anywhere.<br/>
		/// <c>calledFromCatchBlock</c> determines which <c>ExceptionEvent</c> will be raised
		/// and published. This value allow preventing double report generation in cases when
		/// normally <c>HandleException</c> internally handles execution first. 
		/// </summary>        
		public static void ProcessAndPublishException(Exception exception, bool calledFromCatchBlock) => Services.ProcessAndPublishException(exception, calledFromCatchBlock);

		/// <summary> Handles exceptions not handled in the application domain </summary>
		internal static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) => Services.OnUnhandledThreadException(sender, e);

		/// <summary> Handles exceptions raised in the Windows Forms message loop </summary>
		internal static void WindowsApplication_ThreadException(object sender, ThreadExceptionEventArgs e) => Services.OnApplicationThreadException(sender, e);

		/// <summary> When <C>WebPersisInSession</C> (in <c>Ems.Settings</C>) is set to <C>true</C>, this method restores
		/// Ems services after WEB application restart, provided that Session information was saved
		/// before restart.
		/// </summary>        
		public static void WebBeginRequest() => Services.WebBeginRequest();  
	  
		/// <summary>
		/// Always returns true.
		/// </summary>
		public static bool IsDemo => true;

		#endregion Static utility methods 

		#region Private Constructor

		private Ems() { }

		#endregion Private Constructor

	}
}
