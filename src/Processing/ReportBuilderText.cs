/*
 * Turns an ExceptionInfo into a plain-text report and stores the finished text under the "Text"
 * key of its Reports dictionary. BuildReport clears the shared EmsTextWriter and calls
 * BuildReportInternal, which writes the exception message, the target object, environment pairs
 * and each frame, then adds every further section only when it has content. ReportFrame and
 * ReportObjects hand each object to ReportObject. ReportObject puts short values on one header
 * line and gives longer values an indented block of their own, as NeedsDetailReporting decides.
 * Each writer Indent must be matched by an Unindent. Errors go through ProcessingError, which
 * records them in EmsInternalError and also writes them into the report.
 */
using System;
using System.Collections;
using System.Text;
using System.Globalization;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement.Processing
{
	/// <summary>
	/// Builds exception report in Text format.
	/// </summary>
	public class ReportBuilderText : IReportBuilder
	{
		#region Local Stuff ...

		/// <summary>
		/// Upper length limit for a value that IsShortValue still inlines in a header. A
		/// 40-character value stays on the header line; a 41-character value does not.
		/// </summary>
		private const		int				MaxShortString	= 40;
		/// <summary>
		/// Holds the lines of the report being built. Every Report* method writes to it, and
		/// BuildReport clears it before and after each build.
		/// </summary>
		private				EmsTextWriter	_writer;

		// Terminal strings...
		private				string			_sectionSeparator	= " - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -";

		/// <summary>
		/// Null means "not set"; the Culture getter then falls back to the invariant culture.
		/// </summary>
		private				CultureInfo		_culture			= null;

		private				int				_indentSize			= 2;
		private				int				_indentLevel		= 0;

		public ReportBuilderText()
		{
			_writer	= new EmsTextWriter();
		}

		// Terminal strings...
// ReSharper disable InconsistentNaming
		/// <summary>
		/// Section Separator
		/// </summary>
		public string SectionSeparator
		{
			get { return _sectionSeparator; }
			set { _sectionSeparator = value; }
		}

		public string[] GetStrings()
		{
			return _writer.GetStrings();
		}

		public int MaxWriteChunkSize
		{
			get { return _writer.MaxWriteChunkSize; }
			set { _writer.MaxWriteChunkSize = value; }
		}

		public int AutoWrapWidth
		{
			get { return _writer.AutoWrapWidth; }
			set { _writer.AutoWrapWidth = value; }
		}

		internal CultureInfo Culture
		{
			get	{ return _culture ?? CultureInfo.InvariantCulture; }
			set { _culture = value;	}
		}

		internal EmsTextWriter Writer
		{
			get { return _writer; }
		}

		internal int IndentSize
		{
			get { return _indentSize; }
			set { _indentSize = value; }
		}

		internal void Indent()
		{
			_indentLevel += IndentSize;
		}

		/// <summary>
		/// Clamps at zero. For example, level 1 with IndentSize 2 gives -1, which is reset to 0.
		/// </summary>
		internal void Unindent()
		{
			_indentLevel -= IndentSize;
			if (_indentLevel < 0)
				_indentLevel = 0;
		}

		internal int IndentLevel
		{
			get { return _indentLevel; }
			set { _indentLevel = value; }
		}

		internal string IndentString
		{
			// One space per level. A level of 4 yields four spaces.
			get { return new string(' ', _indentLevel); }
		}
// ReSharper disable InconsistentNaming

		#endregion

// ReSharper disable InconsistentNaming
		/// <summary>
		/// Builds Exception Report in Text format.
		/// </summary>
		/// <param name="exceptionInfo">Populated <see cref="ExceptionInfo"/> structure.</param>
		public virtual void BuildReport(ExceptionInfo exceptionInfo)
		{
			Exception exception = exceptionInfo.Exception;

			try
			{
				// Clearing first discards anything left by an earlier call that threw, because the
				// catch path below skips the final Clear.
				_writer.Clear();
				BuildReportInternal(exceptionInfo);
				_writer.RemoveEmptyLines();
				// The key matches the "Text" default of the publishers' ReportFormat property, so
				// they find this report without extra configuration.
				exceptionInfo.Reports	["Text"]	= _writer.ToString();
				_writer.Clear();
			}
			catch (Exception genException)
			{ ProcessingError(genException); }
		}

		#region Report Structure Defined

		private void BuildReportInternal(ExceptionInfo exceptionInfo)
		{
			// The message is the top line. The Indent that follows places every later section one
			// level deeper, and the Unindent at the end of this method undoes it.
			_writer.Write(exceptionInfo.Exception.Message);
			_writer.Indent();

			// Report target object ...
			ReportObject(exceptionInfo.ExceptionObjectInfo);

			// Report Environment Info...
			AdditionalInfoDictionary environmentInfo = exceptionInfo.EnvironmentInfo;
			if (environmentInfo != null && environmentInfo.Count > 0)
			{
				string keyValues = "Environment: ";
				foreach (string key in environmentInfo.Keys)
					keyValues	+= " " + FlexBracket(key) + "=" + FlexBracket(exceptionInfo.EnvironmentInfo[key]);
				_writer.Write(keyValues);
			}

			// Write remaining Frames...
			foreach (FrameInfo frameInfo in exceptionInfo.Frames)
				ReportFrame(frameInfo);

			// Write Buffered Exceptions ...
			if (exceptionInfo.BufferedExceptions.Count > 0)
			{
				_writer.Write("Buffered Exceptions " + SectionSeparator);
				ReportObjects(exceptionInfo.BufferedExceptions);
			}

			// Write Locals ...
			if (exceptionInfo.Locals.Count > 0)
			{
				_writer.Write("Local Objects " + SectionSeparator);
				ReportObjects(exceptionInfo.Locals);
			}

			// Write Globals ...
			if (exceptionInfo.Globals.Count > 0)
			{
				_writer.Write("Global Objects " + SectionSeparator);
				ReportObjects(exceptionInfo.Globals);
			}

			// Write non classified Additional Information ...
			if (exceptionInfo.AdditionalInfo.Count > 0)
			{
				_writer.Write("Additional Information " + SectionSeparator);
				_writer.Indent();
				foreach (string key in exceptionInfo.AdditionalInfo.Keys)
					_writer.Write(FlexBracket(key) + "=" + FlexBracket(exceptionInfo.AdditionalInfo[key]));
				_writer.Unindent();
			}

			// Write Formatting Errors Found...
			if (exceptionInfo.FormattingErrors.Count > 0)
			{
				_writer.Write("FormattingErrors: " + SectionSeparator);
				_writer.Write(exceptionInfo.FormattingErrors, true);
			}

			// Write Last Stack Trace Left...
			if (exceptionInfo.LastStackTrace.Count > 0)
			{
				_writer.Write("Remaining Stack Trace " + SectionSeparator);
				_writer.Write(exceptionInfo.LastStackTrace, true);
			}

			// Write Logs ...
			if (exceptionInfo.Logs.HasInformation())
				_writer.Write(exceptionInfo.Logs.GetLines(0, true, false), false);

			// Write Warnings...
			if (exceptionInfo.Warnings.Count > 0)
			{
				_writer.Write("Warnings: " + SectionSeparator);
				_writer.Write(exceptionInfo.Warnings, true);
			}

			// Write Comments ...
			if (exceptionInfo.Comments.Count > 0)
			{
				_writer.Write("Comments: ");
				_writer.Write(exceptionInfo.Comments, true);
			}

			// Write Internal Errors...
			if (EmsInternalError.Errors.Count > 0)
			{
				// Inserted at index 0, so this notice comes before the message line. Errors raised
				// through ProcessingError earlier in this same build end up in this section.
				_writer.Strings.Insert(0, "Attention!!! EMS Internal Error occured. See Error messages at the end of error report.");
				_writer.Write("EMS Internal Error(s): " + _sectionSeparator);
				_writer.Write(EmsInternalError.Errors, true);
				// The error list is static and shared, so it is cleared to keep later reports from
				// repeating the same errors.
				EmsInternalError.Errors.Clear();	// Clear internal error cache ...
			}

			_writer.Unindent();
		}

		private void ReportFrame(FrameInfo frameInfo)
		{
			// The frame header is followed by two indent levels: the stack trace at +1, and the
			// implementer and object lists at +2. Both levels are removed before the blank
			// separator line.
			_writer.Write(frameInfo.FrameId + SectionSeparator);

			_writer.Indent();
			_writer.Write(frameInfo.StackTrace, false);
			_writer.Indent();

			// An implementer whose Value is null is left out entirely.
			if (frameInfo.ImplementerInfo != null && frameInfo.ImplementerInfo.Value != null)
				ReportObject(frameInfo.ImplementerInfo);

			if (frameInfo.Parameters.Count > 0)
			{
				ReportObjectListHeader("Parameters", frameInfo.Parameters);
				ReportObjectListDetails(frameInfo.Parameters);
			}

			if (frameInfo.Locals.Count > 0)
			{
				ReportObjectListHeader("Locals", frameInfo.Locals);
				ReportObjectListDetails(frameInfo.Locals);
			}

			if (frameInfo.Properties.Count > 0)
			{
				ReportObjectListHeader("Properties", frameInfo.Properties);
				ReportObjectListDetails(frameInfo.Properties);
			}

			_writer.Unindent();
			_writer.Unindent();

			_writer.Write();
		}

		/// <summary>
		/// Builds a single line such as "Parameters: x=5; [my name]=hello world; " from objects
		/// that do not need details. Those that do need details are written afterwards by
		/// ReportObjectListDetails.
		/// </summary>
		private void ReportObjectListHeader(string caption,	ObjectInfoCollection properties)
		{
			StringBuilder sb = new StringBuilder(caption);
			sb.Append(": ");

			if (properties != null)
				foreach (ObjectInfo objectInfo in properties)
				{
					// All objects Need Details will be printed out in Details part!
					if (NeedsDetailReporting(objectInfo))
						continue;

					// Append header on this line ...
					sb.Append(FlexBracket(objectInfo.Name));
					sb.Append("=");
					sb.Append(GetValueForHeader(objectInfo));
					sb.Append("; ");
				}

			_writer.Write(sb.ToString());
		}

		private void ReportObjectListDetails(ObjectInfoCollection properties)
		{
			// Detail blocks sit one level below their header line.
			_writer.Indent();

			foreach (ObjectInfo objectInfo in properties)
				if (NeedsDetailReporting(objectInfo))
					ReportObject(objectInfo);

			_writer.Unindent();
		}

		private void ReportObjects(ObjectInfoCollection objects)
		{
			_writer.Indent();

			foreach (ObjectInfo objectInfo in objects)
				ReportObject(objectInfo);

			_writer.Unindent();
		}

		/// <summary>
		/// Writes one object in one of three shapes. An object with properties gets a header plus
		/// detail blocks, and arrays also get their values. A copy gets a reference marker. Any
		/// other object gets "name = value", where a multi-line value moves to indented lines
		/// below. The try/catch lets one failing object be reported while the remaining objects are
		/// still written.
		/// </summary>
		private void ReportObject(ObjectInfo info)
		{
			try
			{
				if (info == null)
					return;

				if (info.HasProperties)
				{
					// Write out header in caption...
					String caption = info.Name;
					// The type name is shown in brackets unless the object is flagged as a Group.
					if (!info.FlagSet(ObjectFlags.Group) && info.ValueTypeObject != null)
						caption	+= " (" + info.ValueTypeObject.Name + ")";

					ReportObjectListHeader(caption, info.Properties);
					ReportObjectListDetails(info.Properties);

					if (info.ValueTypeObject != null && info.ValueTypeObject.IsArray)
						_writer.Append("Values = " + info.ValueString);
				}
				else
				{
					if (info.IsCopy)
						_writer.Write(FlexBracket(info.Name) + " = (->" + info.GetCopyReference() + ")");
					else
					{
						_writer.Write(FlexBracket(info.Name) + " = ");
						if (EmsTextWriter.IsMultiLine(info.ValueString))
						{
							_writer.Write();
							_writer.Indent();
							_writer.Write(info.ValueString);
							_writer.Unindent();
						}
						else
							_writer.Append(info.ValueString);
					}
				}

				if (info.HasComments)
				{
					_writer.Write();
					_writer.Write(info.Comments, true);
				}

				_writer.Write();
			}
			catch (Exception exception)
			{
				ProcessingError(exception);
			}
		}

		/// <summary>
		/// Adds the exception to the shared EmsInternalError list. During a build,
		/// BuildReportInternal then lists that entry in its closing section, so the report still
		/// records what went wrong.
		/// </summary>
		private void ProcessingError(Exception exception)
		{
			EmsInternalError.Add(exception);

			string s	= "Fatal error in ReportBuilderText: " 
						+ Environment.NewLine 
						+ exception.ToString();

			if (_writer != null)
				_writer.Write(s);
		}

		#endregion 

		#region Helpers ...

		/// <summary>
		/// The order of checks matters. Copy references and Type/Enum values come first, then
		/// values short enough to inline, then "(UnknownType)". Long strings are shortened to
		/// "{Text}", and anything else gets its full ValueString.
		/// </summary>
		private string GetValueForHeader(ObjectInfo info)
		{
			if (info.IsCopyOf != null)
				return "(->" + info.GetCopyReference() + ")";

			// Type, Enum
			if (info.Value is Type || info.Value is Enum)
				return info.ValueString;

			// Strings And Other primitives always inline value
			if (IsShortValue(info.ValueString))
				return info.ValueString;

			if (info.ValueTypeObject == null)
				return "(UnknownType)";

			if (info.Value is string)
				return "{Text}";

			return info.ValueString;
		}

		/// <summary>
		/// Returns true for objects with properties or comments. Returns false for nulls,
		/// primitives, enums, Type values, copies and short values. Anything else, such as a
		/// 100-character string, returns true and gets its own "name = value" block.
		/// </summary>
		private static bool NeedsDetailReporting(ObjectInfo info)
		{
			// Empty
			if (info.HasProperties  || info.HasComments)
				return true;

			// Any Value Type Definition ...
			if (info.FlagSet(ObjectFlags.IsNull))
				return false;

			if (info.ValueTypeObject != null)
				if (info.ValueTypeObject.IsPrimitive || info.ValueTypeObject.IsSubclassOf(typeof(Enum)))
					return false;

			// Type, Enum
			if (info.Value is Type)
				return false;

			if (info.IsCopyOf != null)
				return false;

			// Strings And Other primitives always inline value
			if (IsShortValue(info.ValueString))
				return false;

			return true;
		}

		/// <summary>
		/// A null text counts as short. A multi-line text, or one longer than MaxShortString, does
		/// not.
		/// </summary>
		private static bool IsShortValue(string text)
		{
			if (text == null)
				return true;

			if (EmsTextWriter.IsMultiLine(text))
				return false;

			if (text.Length > MaxShortString)
				return false;

			return true;
		}

		/// <summary>
		/// Brackets only values that contain a space: "first name" becomes "[first name]", while
		/// "id" stays unchanged. A null value becomes the literal word "null".
		/// </summary>
		private static string FlexBracket(string value)
		{
			if (value == null)
				return "null";

			if (value.IndexOf (' ') >= 0)
				return "[" + value + "]";

			return value;
		}

		#endregion
	}
}
