/*
 * Wraps the System.IO and System.Xml calls that open or create files. Each stream, reader or
 * writer that opens is registered in Ems.Locals. Each failure is passed to Ems.HandleException
 * with the call's arguments and then rethrown. The matching Close overloads take the object back
 * out of Ems.Locals before closing it, and they report errors rather than throw them. Registration
 * goes through the Locals property, which on first use calls Initialize to attach
 * Ems_ValidationCleanup to the ValidationCleanup event; that handler flushes and closes whatever
 * objects the event passes in.
 */
using System;
using System.IO;
using System.Xml;

using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement {
	/// <summary>
	/// Holds only static members, and the private constructor keeps it from being instantiated.
	/// </summary>
	public sealed class FileHelper {
		private FileHelper() {
		}
		/// <summary>
		/// Set once Initialize has subscribed the cleanup handler; stays false until the first
		/// registration or an explicit Initialize call.
		/// </summary>
		private static bool _initialized=false;
		public static StreamWriter AppendText(string path) {
			try {
				StreamWriter writer=File.AppendText(path);
				// The writer is registered only after File.AppendText succeeds, so a failed open
				// leaves nothing in Ems.Locals.
				Locals.AddValues(writer);
				return writer;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(path));
				// A bare throw rethrows the original exception with its stack trace after it has
				// been reported, so callers still see the failure.
				throw;
			}
		}
		public static FileStream Create(string path, int bufferSize) {
			try {
				FileStream stream=File.Create(path, bufferSize);
				Locals.AddValues(stream);
				return stream;
			} catch (Exception e) {
				// The buffer size is reported along with the path so the report shows the exact
				// arguments of the failed call.
				Ems.HandleException(e, Ems.AsParams(path, bufferSize));
				throw;
			}
		}
		public static FileStream Create(string path) {
			try {
				FileStream stream=File.Create(path);
				Locals.AddValues(stream);
				return stream;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(path));
				throw;
			}
		}
		public static StreamWriter CreateText(string path) {
			try {
				StreamWriter writer=File.CreateText(path);
				Locals.AddValues(writer);
				return writer;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(path));
				throw;
			}
		}
		public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) {
			try {
				FileStream stream=File.Open(path, mode, access, share);
				Locals.AddValues(stream);
				return stream;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(path, mode, access, share));
				throw;
			}
		}
		public static FileStream Open(string path, FileMode mode, FileAccess access) {
			try {
				FileStream stream=File.Open(path, mode, access);
				Locals.AddValues(stream);
				return stream;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(path, mode, access));
				throw;
			}
		}
		public static FileStream Open(string path, FileMode mode) {
			try {
				FileStream stream=File.Open(path, mode);
				Locals.AddValues(stream);
				return stream;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(path, mode));
				throw;
			}
		}
		public static FileStream OpenRead(string path) {
			try {
				FileStream stream=File.OpenRead(path);
				Locals.AddValues(stream);
				return stream;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(path));
				throw;
			}
		}
		public static StreamReader OpenText(string path) {
			try {
				StreamReader reader=File.OpenText(path);
				Locals.AddValues(reader);
				return reader;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(path));
				throw;
			}
		}
		public static FileStream OpenWrite(string path) {
			try {
				FileStream stream=File.OpenWrite(path);
				Locals.AddValues(stream);
				return stream;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(path));
				throw;
			}
		}
		public static StreamWriter OpenStreamWriter(string path, bool append) {
			try {
				// With append true, text is added to an existing file; with false, the file is
				// overwritten; in both cases a missing file is created.
				StreamWriter writer=new StreamWriter(path, append);
				Locals.AddValues(writer);
				return writer;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(path, append));
				throw;
			}
		}
		public static StreamReader OpenStreamReader(string path) {
			try {
				StreamReader reader=new StreamReader(path);
				Locals.AddValues(reader);
				return reader;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(path));
				throw;
			}
		}
		public static XmlTextReader OpenXmlText(string url) {
			try {
				XmlTextReader reader=new XmlTextReader(url);
				// With no resolver, external DTDs and entities named in the document are not
				// fetched while reading.
				reader.XmlResolver=null;
				Locals.AddValues(reader);
				return reader;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(url));
				throw;
			}
		}
		public static XmlTextWriter CreateXmlText(string fileName, System.Text.Encoding encoding) {
			try {
				XmlTextWriter writer=new XmlTextWriter(fileName, encoding);
				Locals.AddValues(writer);
				return writer;
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(fileName, encoding));
				throw;
			}
		}
		/// <summary>
		/// The stream is unregistered before it is flushed and closed, so a failing Flush or Close
		/// still leaves it out of the cleanup list; it is closed even when Flush fails, and the
		/// error is reported, not thrown.
		/// </summary>
		public static void Close(Stream stream) {
			try {
				// Unregistering comes first, so a handle that fails to close is still out of
				// Ems.Locals.
				Locals.RemoveValues(stream);
				try { stream.Flush(); }
				finally { stream.Close(); }
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(stream));
			}
		}
		public static void Close(TextWriter writer) {
			try {
				Locals.RemoveValues(writer);
				// Failures are reported but not rethrown, so callers can close in a finally block
				// without hiding an earlier exception.
				writer.Close();
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(writer));
			}
		}
		public static void Close(TextReader reader) {
			try {
				Locals.RemoveValues(reader);
				reader.Close();
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(reader));
			}
		}
		public static void Close(BinaryWriter writer) {
			try {
				Locals.RemoveValues(writer);
				writer.Close();
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(writer));
			}
		}
		public static void Close(BinaryReader reader) {
			try {
				Locals.RemoveValues(reader);
				reader.Close();
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(reader));
			}
		}
		public static void Close(XmlTextWriter writer) {
			try {
				Locals.RemoveValues(writer);
				// Flush first so buffered XML reaches the file before the writer is closed, which
				// it is even when Flush fails.
				try { writer.Flush(); }
				finally { writer.Close(); }
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(writer));
			}
		}
		public static void Close(XmlTextReader reader) {
			try {
				Locals.RemoveValues(reader);
				reader.Close();
			} catch (Exception e) {
				Ems.HandleException(e, Ems.AsParams(reader));
			}
		}
		internal static void Initialize() {
			// A later call returns here, so calling it again in sequence does not subscribe the
			// handler a second time.
			if (_initialized) return;
			Ems.Events.ValidationCleanup+=new ValidationCleanupEventHandler(Ems_ValidationCleanup);
			_initialized=true;
		}
		/// <summary>
		/// Closes every registered object that is still listed at cleanup time. Writers are flushed
		/// before closing, and closed even when that fails; readers are just closed. Errors are
		/// swallowed so one bad handle does not stop the rest, and types not listed here are left
		/// alone.
		/// </summary>
		private static void Ems_ValidationCleanup(object sender, ValidationCleanupEventArgs e) {
			foreach (ObjectReference objectReference in e.ObjectReferences) {
				object obj=objectReference.Value;
				// Entries whose value is null are skipped rather than cast.
				if (obj==null) {
					// Ignore null Items
				} else if (obj is Stream) {
					// FileStream objects returned by Create, Open, OpenRead and OpenWrite land in
					// this branch; each close sits in its own try so one failing handle does not
					// stop the loop.
					try {
						try { ((Stream)obj).Flush(); }
						finally { ((Stream)obj).Close(); }
					} catch {}
				} else if (obj is TextWriter) {
					try {
						try { ((TextWriter)obj).Flush(); }
						finally { ((TextWriter)obj).Close(); }
					} catch {}
				} else if (obj is TextReader) {
					try {
						((TextReader)obj).Close();
					} catch {}
				} else if (obj is BinaryWriter) {
					try {
						try { ((BinaryWriter)obj).Flush(); }
						finally { ((BinaryWriter)obj).Close(); }
					} catch {}
				} else if (obj is BinaryReader) {
					try {
						((BinaryReader)obj).Close();
					} catch {}
				} else if (obj is XmlTextWriter) {
					// XmlTextWriter derives from XmlWriter, not TextWriter, so the earlier
					// branches never catch it and it needs its own flush and close.
					try {
						try { ((XmlTextWriter)obj).Flush(); }
						finally { ((XmlTextWriter)obj).Close(); }
					} catch {}
				} else if (obj is XmlTextReader) {
					try {
						((XmlTextReader)obj).Close();
					} catch {}
				}
			}
		}
		private static ObjectReferenceCollection Locals {
			get {
				// Lazy initialization ensures the cleanup handler is attached before the first
				// object is registered.
				if (!_initialized) Initialize();
				return Ems.Locals;
			}
		}
	}
}
