namespace PRINODOR.ExceptionManagement {
	using System;
	using System.Data;
	using PRINODOR.ExceptionManagement.Classes;
	
	/// <summary>
	/// Extended transaction management for connections, commands, and nested transactions.
	/// </summary>
	public sealed class DbHelper {
		/// <summary>
		/// Set only after the cleanup handler is attached, so the handler is subscribed once and
		/// only on first access to Locals.
		/// </summary>
		private static bool _initialized = false;
		private static ObjectReferenceCollection Locals {
			get {
				if (! _initialized) Initialize();
				return Ems.Locals;
			}
		}
		/// <summary>
		/// Runs lazily from the Locals getter; cleanup on failure reaches this class only after
		/// some DbHelper member has touched Locals.
		/// </summary>
		internal static void Initialize() {
			if (_initialized) return;
			Ems.Events.ValidationCleanup += new ValidationCleanupEventHandler(Ems_ValidationCleanup);
			_initialized = true;
		}
		/// <summary>
		/// Order matters: transactions are rolled back while their connections are still open, then
		/// connections are closed and commands and transactions dropped from the list.
		/// </summary>
		private static void Ems_ValidationCleanup(object sender, ValidationCleanupEventArgs e) {
			CommitRollbackInternal(e.ObjectReferences, null, false);
			CloseInternal(e.ObjectReferences, null);
		}
		/// <summary>
		///  Opens the specified connection (if not Open already) and registers it with the EMS.
		/// </summary>
		public static void Open(IDbConnection connection) {
			try {
				if (connection == null) throw new ArgumentException("Connection parameter cannot be null");
				// Registration happens before Open, so a connection that fails to open is still in
				// the list and gets closed on cleanup. A second call does not register it twice.
				if (Locals.FindObject(connection) == null) Locals.Add("", connection);
				if (connection.State == ConnectionState.Closed)
					connection.Open();
			}
			catch (Exception ex) {
				Ems.HandleException(ex, Ems.AsParams(connection));
			}
		}
		/// <summary>
		/// Begins a transaction of (IDbConnection.BeginTransaction), and registers the transaction with the EMS for subsequent handling (automatic rollback in ExceptionManager.SafeManage).
		/// </summary>
		public static IDbTransaction BeginTransaction(IDbConnection connection) {
			try {
				Open(connection);
				// If Open failed and its error was absorbed by HandleException, this line fails on
				// the closed connection and the error is rethrown from here.
				IDbTransaction transaction = connection.BeginTransaction();
				Locals.AddValues(transaction);
				return transaction;
			}
			catch (Exception ex) {
				Ems.HandleException(ex, Ems.AsParams(connection));
				throw;
			}
		}
		/// <summary>
		/// Begins a transaction of the specified isolation level (IDbConnection.BeginTransaction), and registers the transaction with the EMS for subsequent handling (automatic rollback in ExceptionManager.SafeManage).
		/// </summary>
		public static IDbTransaction BeginTransaction(IDbConnection connection, IsolationLevel isolationLevel) {
			try {
				Open(connection);
				IDbTransaction transaction = connection.BeginTransaction(isolationLevel);
				Locals.AddValues(transaction);
				return transaction;
			}
			catch (Exception ex) {
				Ems.HandleException(ex, Ems.AsParams(connection, isolationLevel));
				throw;
			}
		}
		/// <summary>
		/// Creates an IDbCommand object for the specified connection and command text. Automatically associates it with the
		///  proper transaction (if the connection is part of a pending transaction) and automatically registers the command object with the EMS for
		///  subsequent clean-up.
		/// </summary>
		public static IDbCommand Create(IDbConnection connection, string commandText) {
			try {
				IDbCommand command = connection.CreateCommand();
				// Only the first registered transaction on this connection is attached; with
				// several transactions open on one connection the earliest registered one wins.
				IDbTransaction transaction = FindTransaction(connection);
				if (transaction != null) command.Transaction = transaction;
				// A name with no space, or one that starts with a space (index 0), is treated as a
				// stored procedure name; "select 1" becomes Text, "GetOrders" becomes
				// StoredProcedure. A null text throws and is rethrown.
				command.CommandType = (commandText.IndexOf(' ') > 0) ? CommandType.Text : CommandType.StoredProcedure;
				command.CommandText = commandText;
				Locals.AddValues(command);
				return command;
			}
			catch (Exception ex) {
				Ems.HandleException(ex, Ems.AsParams(connection, commandText));
				throw;
			}
		}
		/// <summary>
		/// Finds a transaction registered with the EMS for the candidate connection. Use this when the transaction variable may not be available,
		///  but you may safely assume that the transaction will have been associated with the connection using BeginTransaction before using
		///  the connection. This method enables Connection-oriented code to operate properly within a transaction. If
		///  no transaction is found, the function returns null.
		/// </summary>
		public static IDbTransaction FindTransaction(IDbConnection connection) {
			// Compares by reference, so a transaction is found only for the same connection
			// instance it was begun on.
			foreach (ObjectReference objectRef in Locals) {
				IDbTransaction transaction = objectRef.Value as IDbTransaction;
				if (transaction == null) continue;
				if (transaction.Connection == connection) return transaction;
			}
			return null;
		}
		/// <summary>
		/// Finds a command registered with the EMS for the candidate connection. If no command is found, returns null.
		/// </summary>
		public static IDbCommand FindCommand(IDbConnection connection) {
			foreach (ObjectReference objectRef in Locals) {
				IDbCommand command = objectRef.Value  as  IDbCommand;
				if (command == null) continue;
				if (command.Connection == connection) return command;
			}
			return null;
		}
		/// <summary>
		/// Closes all connections (subject to Connection Pooling), removes from EMS.
		/// </summary>
		public static void Close(IDbConnection connection) {
			try {
				CloseInternal(Locals, connection);
			}
			catch (Exception ex) {
				Ems.HandleException(ex, Ems.AsParams(connection));
			}
		}
		/// <summary>
		/// Commits a transaction invoking transaction.Commit()
		/// </summary>
		public static void Commit(IDbTransaction transaction) {
			try {
				CommitRollbackInternal(Locals, transaction, true);
			}
			catch (Exception ex) {
				Ems.HandleException(ex, Ems.AsParams(transaction));
			}
		}
		/// <summary>
		/// Commits a transaction using the connection, finding and invoking transaction.Commit()
		/// </summary>
		public static void Commit(IDbConnection connection) {
			try {
				if (connection == null) throw new NullReferenceException("Connection parameter is null in a call to Ems.Commit");
				// Purged before the search so that the lookup runs over the current live entries
				// only.
				Locals.Purge();
				IDbTransaction transaction = FindTransaction(connection);
				// Committing by connection requires a transaction begun through BeginTransaction;
				// a transaction begun directly on the connection is not found.
				if (transaction == null) throw new ApplicationException("Cannot Commit: Transaction object is not registered with EMS thread.");
				CommitRollbackInternal(Locals, transaction, true);
			}
			catch (Exception ex) {
				Ems.HandleException(ex, Ems.AsParams(connection));
			}
		}
		/// <summary>
		/// Commits all outstanding transactions invoking each transaction.Commit()
		/// </summary>
		public static void CommitAll() {
			try {
				CommitRollbackInternal(Locals, null, true);
			}
			catch (Exception ex) {
				Ems.HandleException(ex);
			}
		}
		/// <summary>
		/// Closes all registered connections, and releases reached to all registered objects.
		///  Calls: Close(IDbConnection) for each connection.
		///  Calls: IDbCommand.Dispose() for each command.
		///  Calls: IDbTransaction.Dispose() for each transaction.
		/// </summary>
		public static void CloseAll() {
			try {
				CloseInternal(Locals, null);
			}
			catch (Exception ex) {
				Ems.HandleException(ex);
			}
		}
		/// <summary>
		/// Calls Commit, followed by Close, for the specified connection.
		/// </summary>
		public static void CommitClose(IDbConnection connection) {
			try {
				// Commit and Close each absorb their own failures, so Close still runs even when
				// the commit fails.
				Commit(connection);
				Close(connection);
			}
			catch (Exception ex) {
				Ems.HandleException(ex, Ems.AsParams(connection));
			}
		}

		/// <summary>
		/// Commits the transaction with transaction.Commit() and closes the
		///  corresponding connection(s) (see Close): transaction.Connection
		///  and any other nested connections.
		/// </summary>
		public static void CommitClose(IDbTransaction transaction) {
			try {
				// Connection is read before the commit, which clears it; a null transaction throws
				// here, before anything is committed, and is passed to HandleException.
				IDbConnection connection = transaction.Connection;
				CommitRollbackInternal(Locals, transaction, true);
				CloseInternal(Locals, connection);
			}
			catch (Exception ex) {
				Ems.HandleException(ex, Ems.AsParams(transaction));
			}
		}
		/// <summary>
		/// Commits all transactions (invoking each transaction.Commit()) and closes all registered connections
		/// </summary>
		public static void CommitCloseAll() {
			try {
				CommitRollbackInternal(Locals, null, true);
				CloseInternal(Locals, null);
			}
			catch (Exception ex) {
				Ems.HandleException(ex);
			}
		}
		/// <summary>
		/// Rolls back and releases all registered transactions: invokes Rollback() for each transaction.
		/// </summary>
		public static void SafeRollbackAll() {
			// Errors are swallowed so a rollback during failure handling never raises a second
			// exception; a failing rollback stops the loop and leaves earlier-registered
			// transactions in the list.
			try {
				CommitRollbackInternal(Locals, null, false);
			}
			catch  {
			}
		}
		/// <summary>
		/// Rolls back and releases all transactions and closes all registered connections
		/// </summary>
		public static void SafeRollbackCloseAll() {
			// Rollback must come before closing so each transaction is still on an open
			// connection.
			SafeRollbackAll();
			try {
				CloseInternal(Locals, null);
			}
			catch  {
			}
		}
		/// <summary>
		/// Clears errors in rows in the specified Dataset's tables. Helper function
		///  to clear DataSet errors when using the Commit-Related functions.
		/// </summary>
		public static void ClearErrors(params DataSet[] datasets) {
			foreach (DataSet dataset in datasets) {
				// Tables are scanned only when the DataSet reports errors. A null array or a null
				// element throws here.
				if (! dataset.HasErrors) continue;
				foreach (DataTable table in dataset.Tables) {
					if (table.HasErrors) ClearErrors(table);
				}
			}
		}
		/// <summary>
		/// Clears errors in the specified DataRows
		/// </summary>
		public static void ClearErrors(params DataTable[] tables) {
			// Unlike the DataSet and DataRow overloads, a null or empty array is accepted and
			// ignored.
			if (tables == null  ||  tables.Length == 0) return;
			foreach (DataTable table in tables) {
				if (table.HasErrors) {
					foreach (DataRow row in table.Rows) if (row.HasErrors) ClearErrors(row);
				}
			}
		}
		/// <summary>
		/// Clears errors in the specified DataRows
		/// </summary>
		public static void ClearErrors(params DataRow[] rows) {
			foreach (DataRow row in rows) if (row.HasErrors) row.ClearErrors();
		}
		/// <summary>
		/// A null connection means every registered connection, transaction and command. Other
		/// registered objects are left in place.
		/// </summary>
		internal static void CloseInternal(ObjectReferenceCollection objects, IDbConnection connection) {
			bool all = (connection == null);
			// Walks backwards so RemoveAt does not shift entries that have not been visited yet.
			for (int ix = objects.Count - 1; ix >= 0; ix--) {
				object testObject = objects[ix].Value;
				IDbConnection testConnection = testObject  as  IDbConnection;
				if (testConnection != null) {
					if (all  ||  (connection == testConnection)) {
						// Close is skipped on an already closed connection, but the entry is still
						// removed.
						if (testConnection.State != ConnectionState.Closed)testConnection.Close();
						objects.RemoveAt(ix);
					}
				}
				IDbTransaction testTransaction = testObject  as  IDbTransaction;
				if (testTransaction != null) {
					if (all  ||  testTransaction.Connection == connection) objects.RemoveAt(ix);
				}
				IDbCommand testCommand = testObject  as  IDbCommand;
				if (testCommand != null) {
					if (all  ||  testCommand.Connection == connection) objects.RemoveAt(ix);
				}
			}
		}
		/// <summary>
		/// A null transaction commits or rolls back every registered transaction, latest registered
		/// first. Each is removed only after Commit or Rollback returns, so a failing one stays
		/// registered and the loop stops there. A given transaction that was not begun through
		/// BeginTransaction is not registered, and is committed or rolled back all the same.
		/// </summary>
		internal static void CommitRollbackInternal(ObjectReferenceCollection objects, IDbTransaction transaction, bool commit) {
			bool all = (transaction == null), found = false;
			for (int ix = objects.Count - 1; ix >= 0; ix--) {
				IDbTransaction testTransaction = objects[ix].Value  as  IDbTransaction;
				if (testTransaction == null) continue;
				if (all  ||  (testTransaction == transaction)) {
					if (commit) testTransaction.Commit(); else testTransaction.Rollback();
					objects.RemoveAt(ix);
					found = true;
				}
			}
			if (!all  &&  !found) {
				if (commit) transaction.Commit(); else transaction.Rollback();
			}
		}
		/// <summary>
		/// Static-only helper; not instantiable.
		/// </summary>
		private DbHelper() {
		}
	}
}
