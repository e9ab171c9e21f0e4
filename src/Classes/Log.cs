/*
 * Keeps a named, bounded in-memory text log on top of an EmsTextWriter, with logs arranged in a
 * parent/child tree. Every write passes CanWrite, which needs each ancestor to be writable and the
 * log itself to be enabled, either by a flag or by a BooleanSwitch built lazily from SwitchName.
 * Write trims the oldest lines once MaxLineCount is reached, counting them in PurgedLineCount. It
 * then clears the child logs, so children hold only what was written since the parent's last line.
 * LogCollection stores logs without duplicates, finds them by name and renders them as indented
 * text.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Reflection;

namespace PRINODOR.ExceptionManagement.Classes
{
	#region Log

	[Serializable]
	public class Log
	{
		#region Constructors

		public Log(string name):this(name, null){}
		/// <summary>
		/// Registers itself in the parent's ChildLogs at once. The writer is created with fixed
		/// settings that AutoWrapWidth, MaxMessageSize and IndentSize later forward to.
		/// </summary>
		public Log(string name, Log parent)
		{
			_startedDateTime = DateTime.Now;
			_name = name;
			_parent = parent;
			if(_parent != null)
				_parent.ChildLogs.Add(this);
			_maxLineCount = 500;
			_writer = new EmsTextWriter(150, 2000, 2);
		}
		#endregion

		#region Close

		/// <summary>
		/// Clears this log's lines, which also adds them to PurgedLineCount. It then closes every
		/// descendant recursively and detaches from the parent. ChildLogs recreates an empty
		/// collection if it is read again afterwards.
		/// </summary>
		public void Close()
		{
			Clear();
			if(HasChildLogs)
			{
				// A copy is walked, as each child removes itself from the collection.
				foreach(Log log in new ArrayList(_childLogs))
					log.Close();
			}
			_childLogs = null;
			if(_parent != null)
				_parent.ChildLogs.Remove(this);
			_parent = null;
		}
		#endregion

		#region Name

		public string Name { get { return _name; } set {_name = value;} }
		private string _name;
		#endregion

		#region LineCount

		public int LineCount { get {return _writer.Count;} }
		#endregion

		#region GetStrings

		public string[] GetStrings() { return _writer.GetStrings(); }
		#endregion

		#region MaxLineCount

		/// <summary>
		/// Setting the value trims at once. A value of 0 turns trimming off, because CheckLineCount
		/// returns early on 0.
		/// </summary>
		public int MaxLineCount 
		{ 
			get { return _maxLineCount; } 
			set {_maxLineCount = value; CheckLineCount();}
		}
		private int _maxLineCount = 500;

		#endregion

		#region AutoWrapWidth

		public int AutoWrapWidth
		{
			get {return _writer.AutoWrapWidth;}
			set {_writer.AutoWrapWidth = value;}
		}
		#endregion

		#region MaxMessageSize

		public int MaxMessageSize
		{
			get {return _writer.MaxWriteChunkSize;}
			set {_writer.MaxWriteChunkSize = value;}
		}
		#endregion

		#region IndentSize

		public int IndentSize 
		{
			get {return _writer.IndentSize;}
			set {_writer.IndentSize = value;}
		}
		#endregion

		#region PurgedLineCount

		public int PurgedLineCount { get {return _purgedLineCount;} }
		private int _purgedLineCount = 0;

		#endregion

		#region StartedDateTime
		public DateTime StartedDateTime {get {return _startedDateTime;}}
		DateTime _startedDateTime = DateTime.MinValue;
		#endregion

		#region Enabled

		/// <summary>
		/// When a switch is configured, the switch decides, and the value stored through the setter
		/// is ignored until SwitchName is cleared.
		/// </summary>
		public bool Enabled
		{
			get 
			{
				if(Switch == null)
					return _enabled; 
				return _switch.Enabled;
			}
			set {_enabled = value;}
		}
		bool _enabled = true;

		#endregion

		#region SwitchName

		public string SwitchName
		{
			get {return _switchName;}
			// Dropping the cached switch makes the next read of Switch build one for the new name.
			// A null or empty name falls back to the Enabled flag.
			set {_switchName = value; _switch = null;}
		}
		string _switchName = null;

		#endregion

		#region Switch

		private BooleanSwitch Switch
		{
			get
			{
				if(_switch == null && _switchName != null && _switchName.Length > 0)
					_switch = new BooleanSwitch(_switchName, _switchName);
				return _switch;
			}
		}
		/// <summary>
		/// Not serialized; after deserialization it is rebuilt lazily from _switchName.
		/// </summary>
		[NonSerialized] BooleanSwitch _switch = null;
        #endregion

        #region Indent

        public void Indent() { _writer.Indent(); }
        public void Unindent() { _writer.Unindent(); }
		#endregion

		#region Parent

		public Log Parent { get { return _parent; } }
        Log _parent = null;

		#endregion

		#region ChildLogs

		internal LogCollection ChildLogs
		{
			get
			{
				if(_childLogs == null)
					_childLogs = new LogCollection();
				return _childLogs;
			}
		}
		private LogCollection _childLogs = null;

		/// <summary>
		/// Checks the field directly, so asking does not create an empty collection.
		/// </summary>
		internal bool HasChildLogs {get {return _childLogs != null && _childLogs.Count > 0;}}

		internal void ClearChildLogs()
		{
			if(HasChildLogs)
				ChildLogs.ClearLogs();
		}
		#endregion

		#region Writer

		internal EmsTextWriter Writer {get {return _writer;}}
		private EmsTextWriter _writer;
        #endregion

        #region CanWrite

		/// <summary>
		/// Walks up the parent chain. For example, an enabled child under a disabled parent cannot
		/// write.
		/// </summary>
		bool CanWrite
		{
			get
			{
				if(_parent != null && !_parent.CanWrite)
					return false; 
				return Enabled;
			}
		}
        #endregion

        #region Clear

		/// <summary>
		/// The line count is added before clearing, so cleared lines show up in PurgedLineCount.
		/// Child logs are cleared too, and each adds to its own purged count.
		/// </summary>
		public void Clear()
		{
            _purgedLineCount += _writer.Strings.Count;
            _writer.Clear();
			ClearChildLogs();
		}
        #endregion

        #region Append

        /// <summary>
        /// Unlike Write, this does not call CheckLineCount, so any trimming waits for the next
        /// Write or MaxLineCount change.
        /// </summary>
        public void Append(string message, params object[] args)
        {
            if (CanWrite)
            {
                // Formatting happens only when arguments are given, so a message with literal
                // braces and no arguments passes through unchanged.
                if (args != null && args.Length > 0)
                    message = ExceptionUtility.SafeFormat(message, args);
                Writer.Append(message);
                ClearChildLogs();
            }
        }
        #endregion

        #region Write

		public void Write() { Write("");}
		public void Write(string message, params object[] args)
		{
			if(CanWrite)
			{
				if(args != null && args.Length > 0)
					message = ExceptionUtility.SafeFormat(message, args);
				// Trimming runs after the write, so the line just written is never the one removed
				// unless the limit is 1.
				Writer.Write(message);
				CheckLineCount();
				ClearChildLogs();
			}
		}
        #endregion

        #region WriteIf

        /// <summary>
        /// Write checks CanWrite again; the early check here only skips the call.
        /// </summary>
        public void WriteIf(bool condition, string message, params object[] args)
        {
			if(condition && CanWrite)
				Write(message, args);
        }
        #endregion

        #region WriteAtMethod

		public void WriteAtMethod()
		{
			if(!CanWrite)
				return;
			Write(">> at " + StackInfo.GetFirstNonEmsCallerFullName(true));
		}
        #endregion

        #region WriteMethodEnter

		/// <summary>
		/// With parameter values, the names are read from the calling method's signature and paired
		/// with the values. Indent afterwards nests later lines until the matching
		/// WriteMethodLeave.
		/// </summary>
		public void WriteMethodEnter(params object[] parameters)
		{
			if(!CanWrite)
				return;
			if(parameters == null || parameters.Length == 0)
				Write(">>Entering " + StackInfo.GetFirstNonEmsCallerFullName(true));
			else
			{
				MethodBase method = StackInfo.GetFirstNonEmsCaller();
				string parmString = ExceptionUtility.GetMethodParameterNames(method);
				string fullName = method.DeclaringType.FullName + "." + method.Name + "(" +
					ExceptionUtility.NameValuesToString(parmString, parameters) + ")";
				Write(">>Entering " + fullName);
			}
			Indent();
        }
        #endregion

        #region WriteMethodLeave

		public void WriteMethodLeave()
        {
			if(!CanWrite)
				return;
			// Passing false writes the method name without its type. The line is written before
			// Unindent, at the nested level.
			Write("Leaving  " + StackInfo.GetFirstNonEmsCallerFullName(false));
			Unindent();
        }
        #endregion

        #region WriteValues

        /// <summary>
        /// No CanWrite check is needed here, because Write does it.
        /// </summary>
        public void WriteValues(string header, string names, params object[] values)
		{
			Write(header + ExceptionUtility.NameValuesToString(names, values));
		}
        #endregion

        #region CheckLineCount

        /// <summary>
        /// Removes the oldest lines from the front until the count is below the limit. For example,
        /// a limit of 500 with 500 lines removes one line, leaving 499, and adds 1 to
        /// PurgedLineCount. Returns false only when something was trimmed.
        /// </summary>
        private bool CheckLineCount()
        {
            if (MaxLineCount == 0 || LineCount < MaxLineCount)
                return true;
            while (LineCount >= MaxLineCount)
            {
                _writer.Strings.RemoveAt(0);
                _purgedLineCount++;
            }
            return false;
        }
        #endregion

        #region ToString

        public override string ToString() { return ToString(2); }
        /// <summary>
        /// Each line from GetLines, header included, is followed by Environment.NewLine.
        /// </summary>
        public string ToString(int indent)
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			ICollection lines = GetLines(indent, true);
			foreach(string line in lines) 
				builder.Append(line + Environment.NewLine);
			return builder.ToString();
		}
        #endregion

        #region GetLines

        /// <summary>
        /// The header sits at the given indent and the lines two spaces deeper. For example, indent
        /// 2 puts the header at 2 spaces and the lines at 4. Without a header, the lines use the
        /// given indent.
        /// </summary>
        public ICollection GetLines(int indent, bool includeHeader)
        {
            string prefix = new string(' ', indent);

            StringCollection lines = new StringCollection();
            // Add a good looking line for the log so reporting looks okay :-)
            if (includeHeader)
            {
				lines.Add(prefix + "Log '" + Name + 
					"' Lines purged/cleared=" + PurgedLineCount.ToString() +
					" - - - - - - - - - - - - - - - - - - - - - - ");
                prefix = new string(' ', indent + 2);
            }
			foreach(string line in _writer.Strings)
				lines.Add(prefix + line);
			return lines;
        }
		#endregion
    }
	#endregion

	#region LogCollection

	[Serializable]
	public sealed class LogCollection : CollectionBase
	{
		#region Constructor
		public LogCollection() {}
		#endregion

		#region Add

		/// <summary>
		/// Duplicates are ignored. Log does not override Equals, so a duplicate means the same
		/// instance.
		/// </summary>
		public void Add(Log log) { if(!List.Contains(log)) List.Add(log); }
		#endregion

		#region Remove

		public void Remove(Log log) { List.Remove(log); }
		public void Remove(string name) 
		{ 
			Log log = Find(name);
			if(log != null) Remove(log);
		}
		#endregion

		#region Indexers

		public Log this [ int index ]  {get {return (Log)List[index];}}

		/// <summary>
		/// The setter removes the first log with that name and appends the new one at the end, so
		/// the log's position can change.
		/// </summary>
		internal Log this[string name]
		{
			get
			{
				return Find(name);
			}
			set
			{
				Remove(name);
				Add(value);
			}
		}
		#endregion

		#region Find

		/// <summary>
		/// Returns the first log whose Name equals name exactly (ordinal, case-sensitive), or null
		/// if none matches.
		/// </summary>
		public Log Find(string name)
		{
			foreach(Log log in this)
				if(log.Name == name)
					return log;
			return null;
		}
		#endregion

		#region ClearLogs

		/// <summary>
		/// Each Clear also clears that log's own children.
		/// </summary>
		public void ClearLogs()
		{
			foreach(Log log in this)
				log.Clear();
		}
        #endregion

        #region Insert

        public void Insert(int index, Log log) { List.Insert(index, log); }
        #endregion

		#region IndexOf

		public int IndexOf(Log log) { return List.IndexOf(log); }
		#endregion

		#region Contains

		public bool Contains(Log log) { return List.Contains(log); }		
        #endregion

        #region CopyTo

        public void CopyTo(Log[] array, int arrayIndex) { List.CopyTo(array, arrayIndex); }		
        #endregion

        #region CopyFrom

        /// <summary>
        /// Goes through Add, so logs already present are skipped; the same Log instances are
        /// shared, not copied.
        /// </summary>
        internal void CopyFrom(LogCollection logs)
        {
            foreach (Log log in logs)
                this.Add(log);
        }
        #endregion

        #region ToString

        public override string ToString() { return ToString(2); }
        public string ToString(int indent)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            StringCollection lines = GetLines(indent, true, false);
            foreach (string line in lines)
                builder.Append(line + Environment.NewLine);
            return builder.ToString();
        }
        #endregion

        #region GetLines

        /// <summary>
        /// Nests three levels. For example, indent 2 puts the title at 2 spaces, each log header at
        /// 4 and its lines at 6. Logs with no lines are skipped unless includeEmptyLogs is set.
        /// </summary>
        public StringCollection GetLines(int indent, bool includeHeader, bool includeEmptyLogs)
        {
            string prefix = new string(' ', indent);
            StringCollection lines = new StringCollection();
            // Add a good looking line for the log so reporting looks okay :-)
            if (includeHeader)
                lines.Add(prefix + "EMS Registered Logs");
            foreach (Log log in this)
            {
                // Empty logs are left out of the report unless includeEmptyLogs is set.
                if (log.LineCount == 0 && !includeEmptyLogs)
                    continue;
                ICollection logLines = log.GetLines(indent + 2, true);
                foreach (string line in logLines)
                    lines.Add(line);
            }
            return lines;
        }
		#endregion

		#region HasInformation

		/// <summary>
		/// Looks only at the direct members' own lines, not at their child logs.
		/// </summary>
		internal bool HasInformation()
		{
			foreach(Log log in this)
				if(log.LineCount > 0)
					return true;
			return false;
		}
		#endregion
	}

	#endregion
}
