/*
 * Holds the process-wide exception handling options and the three lists of extension objects that
 * the rest of EMS reads while handling an exception: object processors, report builders and report
 * publishers. Simple flags and message texts are plain get/set fields whose defaults are set where
 * they are declared. Load reads a named configuration section and applies its values to this
 * object through section.Apply. It then builds each configured extension and appends it to its
 * list, logging rather than throwing when a single item cannot be built. IsAppFrame uses the two
 * namespace lists to decide whether a stack frame belongs to the application.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Resources;
using PRINODOR.Configuration;
using PRINODOR.ExceptionManagement.Classes;
using PRINODOR.ExceptionManagement.Processing;
using ConfigurationSection = PRINODOR.Configuration.ConfigurationSection;
using ConfigurationSectionCollection = PRINODOR.Configuration.ConfigurationSectionCollection;

namespace PRINODOR.ExceptionManagement
{
	public sealed class ExceptionHandlingSettings
	{
		#region Internals

		/// <summary>
		/// XPath patterns passed to GetSubSections in Load; each selects every child element of its
		/// group, and each child becomes one extension object.
		/// </summary>
		internal const string XPathObjectProcessors = "ObjectProcessors/*";
		internal const string XPathReportBuilders = "ReportBuilders/*";
		internal const string XPathReportPublishers = "ReportPublishers/*";
 
		/// <summary>
		/// A subsection whose Mode attribute matches Off is skipped by SafeCreateObjectFromSection,
		/// so configuration can disable an entry without deleting it.
		/// </summary>
		internal const string AttributeMode = "Mode";
		internal const string ValueOff = "Off";

		#endregion Internals

		#region Constants

		public const string EventSourceForApplicationExceptions = "EMS_APPLICATION_EXCEPTIONS";

		public const string EventSourceForInternalErrors = "EMS_INTERNAL_EXCEPTIONS";

		public const string WebSessionDataKey = "EMS_DATA";

		#endregion Constants

		#region Member fields

		private ApplicationType _applicationType = ApplicationType.NotSpecified;
		private bool _debugBuild = false;
		private bool _messageVerificationEnabled = true;
		private bool _allowFormatException = true;
		private ResourceManager _resourceManager = null;
		private bool _ignoreThreadAbortException = true;
		private bool _allowMessageBox = false;

		private bool _webPersistDataInSession = false;

		/// <summary>
		/// Both lists start empty; while ForeignNamespaces is empty, IsAppFrame treats every frame
		/// as an application frame.
		/// </summary>
		private CustomStringCollection _foreignNamespaces = new CustomStringCollection(false);
		private CustomStringCollection _ignoreNamespaces = new CustomStringCollection(false);


		private SoapExceptionWrapMode _clientSoapWrapMode = SoapExceptionWrapMode.NoWrap;

		/// <summary>
		/// {0} takes the error text.
		/// </summary>
		private string _userMessageTemplate =
			"Fatal Application Error\r\n{0}\r\nDetailed error information was written to error log. Please contact the application vendor.";

		private string _userMessageCaption = "Fatal Application Error";
		private string _validationMessageCaption = "Validation Errors";

		private bool _enableBeep = false;

		/// <summary>
		/// Left null until ObjectProcessors is first read, which builds it around TypeMembers.
		/// </summary>
		private ObjectProcessorCollection _objectProcessors = null;
		private ReportBuilderCollection _reportBuilders = new ReportBuilderCollection();
		private ReportPublisherCollection _reportPublishers = new ReportPublisherCollection();
		private TypeMembersDictionary _typeMembers = new TypeMembersDictionary();

		#endregion Member fields

		#region Initialization

		/// <summary>
		/// Internal, so instances come from inside the assembly, such as the lazily created
		/// singleton behind Ems.Settings.
		/// </summary>
		internal ExceptionHandlingSettings() { }

		#endregion Initialization

		#region Public properties

		#region General settings

		public ApplicationType ApplicationType => _applicationType;

		internal void SetApplicationType(ApplicationType applicationType) => _applicationType = applicationType;

		public bool DebugBuild
		{
			get => _debugBuild;
			set => _debugBuild = value;
		}

		public bool MessageVerificationEnabled
		{
			get => _messageVerificationEnabled;
			set => _messageVerificationEnabled = value;
		}

		public bool AllowFormatException
		{
			get => _allowFormatException;
			set => _allowFormatException = value;
		}

		public ResourceManager ResourceManager
		{
			get => _resourceManager;
			set => _resourceManager = value;
		}

		public bool IgnoreThreadAbortException
		{
			get => _ignoreThreadAbortException;
			set => _ignoreThreadAbortException = value;
		}

		public bool AllowMessageBox
		{
			get => _allowMessageBox;
			set => _allowMessageBox = value;
		}

		public bool WebPersistDataInSession
		{
			get => _webPersistDataInSession;
			set => _webPersistDataInSession = value;
		}

		#endregion General settings

		#region Stack walking options

		/// <summary>
		///		Optional collection of namespace strings that identify the application/middle tier frames.
		///		Use of this collection is not recommended, as it could reduce overall performance.
		/// </summary>        
		public CustomStringCollection ForeignNamespaces => _foreignNamespaces;
	 
		internal CustomStringCollection IgnoreNamespaces => _ignoreNamespaces;

		internal bool HasStackWalkInfo => (ForeignNamespaces.Count > 0);

		#endregion Stack walking options

		#region SOAP settings

		public SoapExceptionWrapMode ClientSoapWrapMode
		{
			get => _clientSoapWrapMode;
			set => _clientSoapWrapMode = value;
		}

		#endregion SOAP settings

		#region Message boxes

		public string UserMessageTemplate
		{
			get => _userMessageTemplate;
			// Turns the literal escape text \r\n, as typed in configuration, into real line
			// breaks; a value without that text is stored unchanged.
			set => _userMessageTemplate = value.Replace("\\r\\n", Environment.NewLine);
		}

		public string UserMessageCaption
		{
			get => _userMessageCaption;
			set => _userMessageCaption = value;
		}

		public string ValidationMessageCaption
		{
			get => _validationMessageCaption;
			set => _validationMessageCaption = value;
		}

		public bool EnableBeep
		{
			get => _enableBeep;
			set => _enableBeep = value;
		}
	 
		#endregion Message boxes

		#region Processing extensions

		public ObjectProcessorCollection ObjectProcessors
		{
			get
			{
				// Created on first access, so even ClearProcessingObjects creates the collection
				// before clearing it.
				if (_objectProcessors == null)
					_objectProcessors = new ObjectProcessorCollection(TypeMembers);

				return _objectProcessors;
			}
		}

	 

		public ReportBuilderCollection ReportBuilders => _reportBuilders;

		public ReportPublisherCollection ReportPublishers => _reportPublishers;

		public TypeMembersDictionary TypeMembers => _typeMembers;

		#endregion Processing extensions

		#endregion Public properties

		#region Public methods

		/// <summary>
		/// Empties all three extension lists and the type member dictionary; Load calls this first
		/// when its clear argument is true.
		/// </summary>
		public void ClearProcessingObjects()
		{
			ObjectProcessors.Clear();
			ReportBuilders.Clear();
			ReportPublishers.Clear();

			TypeMembers.Clear();
		}

		public void Load(string configurationSectionName, bool clear)
		{
			// Without clear, loaded extensions are appended to any already present, so loading the
			// same section twice lists each entry twice.
			if (clear) ClearProcessingObjects();

			ConfigurationSection section = null;
			// A failure while reading the section is written to the internal error log and
			// rethrown as ConfigurationException that carries only the original message text, not
			// the original exception.
			try
			{ 
				section = ConfigurationSection.CreateFromConfig(configurationSectionName);
			}
			catch (Exception ex)
			{
				string error = $"Failed to load EMS configuration: {ex.Message}";
				EmsInternalError.Add(error);
				throw new ConfigurationException(error);
			}

			// A missing section is fatal here, unlike a single bad extension entry further down.
			if (section == null)
				throw new ConfigurationException("EMS configuration section " + configurationSectionName +
												 " is not be found in the configuration file");

			// The section's own values are applied to this object before any extension list is
			// filled.
			section.Apply(this);

			ConfigurationSectionCollection subsections = section.GetSubSections(XPathObjectProcessors);
			object obj;
			IObjectProcessor proc;

			// Disabled entries and entries that fail to build come back as null and are skipped;
			// objects lacking the expected interface are logged and skipped, so one bad entry
			// never stops the rest, and good ones are added in configuration order.
			foreach (ConfigurationSection ss in subsections)
			{
				obj = SafeCreateObjectFromSection(ss);
				if (obj == null) continue;

				proc = obj as IObjectProcessor;
				if (proc == null)
					EmsInternalError.Add("Object processor " + obj.GetType().Name +
										 " does not support IObjectProcessor interface ");
				else ObjectProcessors.Add(proc);
			}

			subsections = section.GetSubSections(XPathReportBuilders);
			IReportBuilder builder;

			foreach (ConfigurationSection ss in subsections)
			{
				obj = SafeCreateObjectFromSection(ss);
				if (obj == null) continue;

				builder = obj as IReportBuilder;
				if (builder == null)
					EmsInternalError.Add("ReportBuilder " + obj.GetType().Name +
										 " does not support IReportBuilder interface ");
				else ReportBuilders.Add(builder);
			}

			subsections = section.GetSubSections(XPathReportPublishers);
			IReportPublisher publisher;

			foreach (ConfigurationSection ss in subsections)
			{
				obj = SafeCreateObjectFromSection(ss);
				if (obj == null) continue;

				publisher = obj as IReportPublisher;
				if (publisher == null)
					EmsInternalError.Add("ReportPublisher " + obj.GetType().Name +
										 " does not support IReportPublisher interface ");
				else ReportPublishers.Add(publisher);
			}
		}

		#endregion Public methods

		#region Private stuff

		/// <summary>
		/// A frame counts as application code unless it falls under a ForeignNamespaces entry; a
		/// match in IgnoreNamespaces makes it application code again.
		/// </summary>
		internal bool IsAppFrame(string frame) => !BelongsTo(frame, ForeignNamespaces) || BelongsTo(frame, IgnoreNamespaces);

		private bool BelongsTo(string frame, CustomStringCollection namespaces)
		{
			if (namespaces.Count == 0) return false;

			// Matches the namespace itself or anything below it: with ns App.Data,
			// App.Data.Reader.Load matches but App.DataTools.Load does not, because a dot is
			// required after the prefix.
			foreach (string ns in namespaces)
				if (frame.StartsWith(ns + ".") || frame == ns) return true;

			return false;
		}

		#endregion Private stuff

		#region Utilities

		private static object SafeCreateObjectFromSection(ConfigurationSection section)
		{
			try
			{
				// Returns null for a disabled entry; any exception from the check or from
				// construction is logged and also turned into null, so Load never sees a throw
				// from here.
				if (section.IsValueEqual(AttributeMode, ValueOff, false)) return null;
				return section.CreateObject();
			}
			catch (Exception ex)
			{
				EmsInternalError.Add("Failed to create object from configuration section.", ex, "");
				return null;
			}
		}

		#endregion Utilities
	}
}
