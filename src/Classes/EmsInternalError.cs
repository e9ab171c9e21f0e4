using System;
using PRINODOR.ExceptionManagement.Processing;

namespace PRINODOR.ExceptionManagement.Classes {

	public sealed class EmsInternalError {
		public const string TRACE_CATEGORY = "EMS Internal Error";
		const string STR_DELIMITER = "----------------------------------------------------------------";

		private EmsInternalError() {
		}

		static CustomStringCollection _errors = new CustomStringCollection(false);
		public static CustomStringCollection Errors {
			get {
				return _errors;
			}
		}

		public static void Add(string errorMessage) {
			Add(errorMessage, null, "");
		}

		public static void Add(Exception exception) {
			Add("", exception, "");
		}

		public static void Add(Exception exception, string comments) {
			Add("", exception, comments);
		}

		public static void Add(string header, Exception exception, string comments) {
			// A ThreadAbortException is never recorded, whatever header or comments come with it.
			if (exception is System.Threading.ThreadAbortException)
				return;
			// else
			string errorText = STR_DELIMITER + Environment.NewLine;
			// Every entry starts with the delimiter line; header and comments are added only when
			// non-empty.
			if (header != null && header.Length > 0) errorText += header + Environment.NewLine;
			if (exception != null) errorText += exception.ToString() + Environment.NewLine;
			if (comments != null && comments.Length > 0) errorText += comments + Environment.NewLine;
			PostError(errorText);
		}

		static void PostError(string errorText) {
			// The lock keeps the event, trace output, publishing and storing of one error
			// together, so entries from concurrent threads do not interleave. If an event handler
			// throws, the error is neither traced nor stored.
			lock (typeof(EmsInternalError)) {
				// add event
				ExceptionEvents.OnInternalError(typeof(EmsInternalError), errorText);
				// add a debug/trace error
				System.Diagnostics.Trace.Write(errorText, TRACE_CATEGORY);
				// write to debug channel on ExceptionPublisher
				PublishToDefaultPublisher(errorText);
				// log the exception if exists
				_errors.Add(errorText);
			}
		}

		static void PublishToDefaultPublisher(string errorText) {
			// Any failure of the event-log publisher is swallowed, so the error is still stored in
			// _errors.
			try {
				ReportPublisherEventLog.PublishErrors(ExceptionHandlingSettings.EventSourceForInternalErrors, errorText);
			} catch {
			}
		}

		internal static bool AppendTo(ExceptionInfo exceptionInfo) {
			// With no errors pending, the report is left unchanged. After appending, the errors
			// are cleared, so each one reaches a report only once. PostError's lock keeps an error
			// from being added between the reading and the clearing.
			lock (typeof(EmsInternalError)) {
				if (Errors.Count == 0) return false;
				string text = exceptionInfo.Reports["Text"] ;
				if (text == null) text = "";
				text += Environment.NewLine + "EMS Internal Error(s) - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - " + Environment.NewLine + Errors.ToString();
				exceptionInfo.Reports["Text"] = text;
				Errors.Clear();
				return true;
			}
		}

	}
}
