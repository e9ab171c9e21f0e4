/*
 * Hands warnings and buffered exceptions over through two static lists shared by all threads,
 * guarded by a lock on the ThreadHelper type: one call moves Ems.Warnings and
 * Ems.BufferedExceptions in, the other moves them back into the Ems lists.
 */
using System;
using System.Collections;

using PRINODOR.ExceptionManagement.Classes;
using PRINODOR.ExceptionManagement.Processing;

namespace PRINODOR.ExceptionManagement {
	public sealed class ThreadHelper {
		private static ArrayList _warnings=new ArrayList();
		private static ArrayList _exceptions=new ArrayList();
		private ThreadHelper() {
		}
		public static void CopyToSharedBuffer() {
			lock (typeof(ThreadHelper)) {
				foreach (string warning in Ems.Warnings) _warnings.Add(warning);
				foreach (Exception exception in Ems.BufferedExceptions) _exceptions.Add(exception);
				// The Ems lists are cleared after copying, so items are moved rather than
				// duplicated.
				Ems.Warnings.Clear();
				Ems.BufferedExceptions.Clear();
			}
		}
		public static void CopyFromSharedBuffer() {
			lock (typeof(ThreadHelper)) {
				// Warnings are re-added with an empty argument array, and the shared lists are
				// then cleared so each item is handed over once.
				foreach (string warning in _warnings) Ems.Warnings.Add(warning, new object[0]);
				foreach (Exception exception in _exceptions) Ems.BufferedExceptions.Add(exception);
				_warnings.Clear();
				_exceptions.Clear();
			}
		}
	}
}
