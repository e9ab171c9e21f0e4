using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;

namespace PRINODOR.ExceptionManagement.Classes {
	/// <summary>
	/// A simple writer that operates on strings
	/// </summary>
	[Serializable]
	internal class EmsTextWriter {
		const char CHAR_ZERO = '\0';
		const char CHAR_LF = '\n';
		const string STR_LF = "\n";
		const char CHAR_CR = '\r';
		const char CHAR_BK = '\b';
		const string STR_BK = "\b";

		/// <summary>
		/// default constructor
		/// </summary>
		internal EmsTextWriter() {
			_strings = new StringCollection();
			_indentLevel = 0;
		}

		/// <summary>
		/// primary constructor
		/// </summary>
		internal EmsTextWriter(int autoWrapWidth, int maxWriteChunkSize, int indentSize) {
			_strings = new StringCollection();
			_indentLevel = 0;
			_autoWrapWidth = autoWrapWidth;
			_maxWriteChunkSize = maxWriteChunkSize;
			_indentSize = indentSize;
		}

		/// <summary>
		/// Each element is one output line with no line breaks in it; Append extends the last
		/// element.
		/// </summary>
		StringCollection _strings;
		int _autoWrapWidth = 250;
		int _maxWriteChunkSize = 2000;

		internal string this[int index] {
			get {
				return _strings[index];
			}
		}

		internal string[] GetStrings() {
			string[] arr = new string[_strings.Count];
			_strings.CopyTo(arr, 0);
			return arr;
		}

		/// <summary>
		/// Returns the live collection, so changes made through it show in later output, unlike the
		/// array copy from GetStrings.
		/// </summary>
		internal StringCollection Strings {
			get {
				return _strings;
			}
		}

		/// <summary>
		/// default width for an automatic line breaks, 
		/// no characters limit if zero
		/// </summary>
		internal int AutoWrapWidth {
			get {
				return _autoWrapWidth;
			}
			set {
				// Values below 80 are raised to 80, so a zero width, which turns wrapping off, can
				// only come from the constructor.
				_autoWrapWidth = (value < 80 ? 80 : value);
			}
		}

		/// <summary>
		/// Indicates if there is a limit on a number of characters passed to the 
		/// writer many times; when the limit is reached, text is truncated
		/// </summary>
		internal int MaxWriteChunkSize {
			get {
				return _maxWriteChunkSize;
			}
			set {
				// Values below 200 are raised to 200, so a zero limit, which turns truncation off,
				// can only come from the constructor.
				_maxWriteChunkSize = (value < 200 ? 200 : value);
			}
		}

		int _indentSize = 2;

		/// <summary>
		/// number of characters per indent level
		/// </summary>
		internal int IndentSize {
			get {
				return _indentSize;
			}
			set {
				_indentSize = value;
			}
		}

		internal string CurrentLine {
			get {
				// With no lines there is no indent. An empty last line reports the indent instead,
				// so the first text put on a fresh line gets it as a prefix.
				if (Count == 0) {
					return "";
				} else {
					string str = Strings[Count - 1];
					if ((str == null) || (str.Length == 0)) {
						return GetIndentString();
					} else {
						return str;
					}
				}
			}
			set {
				if (Count == 0) {
					Strings.Add(value);
				} else {
					Strings[Count - 1] = value;
				}
			}
		}

		/// <summary>
		/// Adds or removes one indent level
		/// </summary>
		internal void Indent() {
			IndentLevel++;
		}

		internal void Unindent() {
			IndentLevel--;
		}
		internal void Unindent(int levels) {
			IndentLevel -= levels;
		}

		internal int Count {
			get {
				return _strings.Count;
			}
		}

		int _indentLevel = 0;

		/// <summary>
		/// indent level is a multiplier that allows easy gradual indents
		/// </summary>
		internal int IndentLevel {
			get {
				return _indentLevel;
			}
			set {
				_indentLevel = value;
			}
		}

		/// <summary>
		/// indent level is a multiplier that accounts for indent size
		/// </summary>
		internal int CurrentIndent {
			get {
				// Level 3 at size 2 gives 6 spaces. The result is held to 0..80, so a level pushed
				// below zero by extra Unindent calls writes no indent until enough Indent calls
				// bring it back up.
				int indent = _indentLevel * _indentSize;
				if (indent < 0) indent = 0;
				if (indent > 80) indent = 80;
				return indent;
			}
		}

		string GetIndentString() {
			return new string(' ', CurrentIndent);
		}


		internal virtual void Clear() {
			_strings.Clear();
			_indentLevel = 0;
		}

		public override string ToString() {
			string[] buffer = new string[_strings.Count];
			_strings.CopyTo(buffer, 0);
			return string.Join(Environment.NewLine, buffer);
		}

		// removes whitespace lines
		internal void RemoveEmptyLines() {
			// Runs backwards so RemoveAt does not shift lines not yet visited.
			for (int i = _strings.Count - 1; i >= 0; i--) {
				string str = _strings[i];
				if (str == null || str.Trim().Length == 0)
					_strings.RemoveAt(i);
			}
		}

		internal void Write() {
			Write("");
		}

		// like .NET TextWriter.Write, except automatically puts a line break
		// unless the text is an empty string
		internal void Write(string line) {
			WriteInternal(line, true);
		}

		// same as Write, except does not put a line break
		internal void Append(string line) {
			WriteInternal(line, false);
		}

		// just for convenience, allows writing a collection of lines
		internal virtual void Write(ICollection collection, bool indent) {
			if (collection == null) return;
			if (indent) Indent();
			// Every element must be a string; any other type makes the foreach cast throw
			// InvalidCastException.
			foreach (string str in collection) {
				WriteInternal(str, true);
			}
			if (indent) Unindent();
		}


		protected virtual void WriteInternal(string text, bool newLineBefore) {
			// This empty line is what CurrentLine later fills with indent plus text; Append skips
			// it and extends the last line instead.
			if (newLineBefore) _strings.Add("");
			if (text == null) text = "";
			// NUL characters become spaces before truncation, so they count toward the limit and
			// never reach the output.
			text = CheckZeroChar(text);
			// if specified, truncate the text by max write chunk size
			if (MaxWriteChunkSize > 0 && text.Length > MaxWriteChunkSize) {
				text = TruncateText(text, MaxWriteChunkSize);
			}
			// multiple lines might be separated as if a call to .Write
			if (IsMultiLine(text)) {
				// Each piece of a multi-line text is written as its own line, one indent level
				// deeper.
				Write(BreakText(text), true);
			} else
			// here we can safely assume single line, but it still might be too long
			// see if we have to break it into lines; length should exceed at least by two
			// ('x ') to even break it according to the cases of one leftover character which 
			// might result in a dangling near-empty line, dangling word, etc.; a single word
			// cannot be broken and is written as it is
			if (AutoWrapWidth > 0 && text.Length > (AutoWrapWidth + 1) && text.Trim().IndexOf(' ') > 0) {
				// At width 250, a 251-character line is kept and a 252-character one is wrapped.
				// WrapText already prefixes continuation lines with two spaces, so no indent level
				// is added here.
				Write(WrapText(text, AutoWrapWidth, 2), false);
			} else {
				// now just write the line that should fit nearly exactly
				CurrentLine += text;
			}
		}

		// checks to see if text needs to be passed to .Write(StringCollection), or to be concatenated into one line from a collection
		internal static bool IsMultiLine(string text) {
			return (text.IndexOf(CHAR_LF) > -1) || (text.IndexOf(CHAR_CR) > -1);
		}

		internal static string TruncateText(string text, int toLen) {
			if (text.Length <= toLen)
				return text;
			// else
			const string truncateMessage = "... (truncated) ...";
			// The message is 19 characters. With toLen 2000, (2000 - 19) / 2 = 990.5 rounds to the
			// even 990, giving 990 + 19 + 990 = 1999 characters. toLen must be at least 19, or len
			// goes negative and Substring throws.
			int len = (int)Math.Round((toLen - truncateMessage.Length) / 2D);
			return text.Substring(0, len) + truncateMessage + text.Substring(text.Length - len);
		}

		// splits a string up on line breaks into an array of strings;
		// might return an empty line for every line break
		internal static StringCollection BreakText(string text) {
			string tmp = text;
			// CR/LF pairs must become LF before lone CRs are replaced, or each pair would turn
			// into two breaks and an extra empty line. "a\r\nb\r" splits into "a", "b" and "".
			tmp = tmp.Replace(Environment.NewLine, STR_LF);	// CR/LF
			tmp = tmp.Replace(CHAR_CR, CHAR_LF);					// lonely CRs

			string[] lines = tmp.Split('\n');
			StringCollection sc = new StringCollection();
			sc.AddRange(lines);
			return sc;
		}

		// attempts to break the string up into a StringCollection containing 
		// lines with length not exceeding maxWidth parameter
		internal static StringCollection WrapText(string text, int maxWidth, int indentSize) {
			// create a string with spaces for an indent token
			string indentString = new string(' ', indentSize);

			// split words
			string[] words = text.Split(new char[] { ' ', CHAR_CR, CHAR_LF });
			StringCollection lines = new StringCollection();
			string line = "";
			// go through the array and build up the lines
			foreach (string word in words) {
				// Empty entries come from runs of spaces or line breaks and are dropped, so
				// spacing collapses to single spaces. A word longer than maxWidth still gets a
				// line of its own, unbroken.
				if (word.Length == 0) continue;
				if ((line.Length + 1 + word.Length) > maxWidth) {
					if (line.Length > 0) {
						// this is all except the first line, they get indented
						// so that it can be easier seen where one error ends and another begins
						if (lines.Count > 0)
							line = indentString + line;
						lines.Add(line);
						line = "";
					}
				}
				if (line != "") line += " ";
				line += word;
			}
			// finish up last line
			if (line.Length > 0) {
				// indent if there have been other lines
				if (lines.Count > 0)
					line = indentString + line;
				lines.Add(line);
			}
			return lines;
		}

		internal static string CheckZeroChar(string text) {
			if (text.IndexOf(CHAR_ZERO) >= 0) return text.Replace(CHAR_ZERO, ' ');
			else return text;
		}

	}

}
