using System;
using System.Xml.Serialization;
using System.Collections;

namespace PRINODOR.ExceptionManagement.Classes {

	/// <summary>
	/// exception container of the persistent global exception logs
	/// </summary>
	[Serializable()]
	internal class PersistentExceptionData {
		Log _log;

		Log _detailLog;

		/// <summary>
		/// Warnings, logs, Log and DetailLog are created on first read; formatting errors and
		/// additional info exist from construction.
		/// </summary>
		FormattedMessageCollection _warnings = null;
		CustomStringCollection _formattingErrors = new CustomStringCollection(false);
		LogCollection _logs = null;
		AdditionalInfoDictionary _additionalInfo = new AdditionalInfoDictionary();

		internal PersistentExceptionData() {

		}

		internal FormattedMessageCollection Warnings {
			get {
				if (_warnings == null) _warnings = new FormattedMessageCollection(false);
				return _warnings;
			}
		}

		internal CustomStringCollection FormattingErrors {
			get {
				return _formattingErrors;
			}
		}

		internal LogCollection Logs {
			get {
				if (_logs == null) _logs = new LogCollection();
				return _logs;
			}
		}

		internal Log Log {
			get {
				if (_log == null) _log = new Log("EMS Default Log", null);
				return _log;
			}
		}

		internal Log DetailLog {
			get {
				// Reading DetailLog also creates Log, since Log is passed to the detail log's
				// constructor.
				if (_detailLog == null) _detailLog = new Log("EMS Default Detail Log", this.Log);
				return _detailLog;
			}
		}


		/// <summary>
		/// collection of name/value pairs for any additional output passed by an exception subscriber
		/// </summary>
		internal AdditionalInfoDictionary AdditionalInfo {
			get {
				return _additionalInfo;
			}
		}

		// checks all collection members aggregated here for data and returns a boolean indicating if
		// PersistentExceptionData container has any information
		internal bool IsEmpty {
			get {
				// Reads the fields, not the properties, so a check creates none of the lazy
				// members. A member that was never read counts as empty.
				return (_additionalInfo == null || _additionalInfo.Count == 0)
					&& IsNullOrEmpty(_formattingErrors)
					&& IsNullOrEmpty(_warnings)
					&& IsNullOrEmpty(_detailLog)
					&& IsNullOrEmpty(_log)
					&& IsNullOrEmpty(_logs);
			}
		}

		// returns true if the collection has no members; sometimes the collection
		// can be set to null, in which case the method returns true as well
		private static bool IsNullOrEmpty(ICollection collection) {
			return collection == null || collection.Count == 0;
		}

		private static bool IsNullOrEmpty(Log log) {
			// A log counts as empty by its LineCount.
			return log == null || log.LineCount == 0;
		}

	}

}
