/*
 * Checks DbHelper's tracking of connections, transactions and commands against a real
 * tblExceptionLog table. It covers commit, rollback and close by connection, by transaction or for
 * everything tracked, plus the cleanup done when a published exception or a validation failure is
 * handled. Each test tags its rows with a new GUID, so Count finds only that test's inserts.
 * FileHelper and DisposeHelper are checked as part of the same cleanup.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.IO;
using PRINODOR.ExceptionManagement;
using Xunit;

namespace ExceptionManagementTests
{
	public class DbHelperTests
	{
		static int Count(string item)
		{
			// ODBC binds ? placeholders by position, so the parameter name given in
			// Database.Scalar does not need to match anything in the SQL.
			return Convert.ToInt32(Database.Scalar("SELECT COUNT(*) FROM tblExceptionLog WHERE ErrorReport = ?", item));
		}

		static void Insert(OdbcConnection connection, string item)
		{
			// Creating the command through DbHelper enlists it in the transaction tracked for this
			// connection, which FindCommand and FindTransaction then return.
			OdbcCommand command = (OdbcCommand)DbHelper.Create(connection, "INSERT INTO tblExceptionLog (DateCreated, AppID, ErrorReport) VALUES (now(), 0, ?)");
			command.Parameters.AddWithValue("item", item);
			command.ExecuteNonQuery();
		}

		[Fact]
		public void CommittedInsertStays()
		{
			TestHost.Start(() => InitHelper.InitializeNonSpecific(false));
			string item = "commit-" + Guid.NewGuid();
			OdbcConnection connection = new OdbcConnection(Database.ConnectionString);
			// The connection is still closed here, so BeginTransaction opens it before starting
			// and recording the transaction.
			IDbTransaction transaction = DbHelper.BeginTransaction(connection);
			Insert(connection, item);
			Assert.Same(transaction, DbHelper.FindTransaction(connection));
			Assert.Equal(CommandType.Text, DbHelper.FindCommand(connection).CommandType);
			Assert.Same(transaction, DbHelper.FindCommand(connection).Transaction);
			// Committing by connection also closes it and forgets its transaction, so
			// FindTransaction returns null.
			DbHelper.CommitClose(connection);
			Assert.Equal(ConnectionState.Closed, connection.State);
			Assert.Null(DbHelper.FindTransaction(connection));
			Assert.Equal(1, Count(item));

			// Two connections, each with its own transaction: only the given one is committed
			// and closed. A null transaction commits nothing.
			string first = "first-" + Guid.NewGuid(), other = "other-" + Guid.NewGuid();
			OdbcConnection otherConnection = new OdbcConnection(Database.ConnectionString);
			IDbTransaction firstTransaction = DbHelper.BeginTransaction(connection);
			Insert(connection, first);
			DbHelper.BeginTransaction(otherConnection);
			Insert(otherConnection, other);
			// Committing by transaction affects only that transaction's connection. The other
			// connection stays open, and closing it without a commit discards its row, so its
			// count is 0.
			DbHelper.CommitClose(firstTransaction);
			Assert.Equal(ConnectionState.Closed, connection.State);
			Assert.Equal(ConnectionState.Open, otherConnection.State);
			Assert.Equal(1, Count(first));
			Assert.Throws<NullReferenceException>(() => DbHelper.CommitClose((IDbTransaction)null));
			otherConnection.Close();
			Assert.Equal(0, Count(other));

			string second = "commitall-" + Guid.NewGuid();
			// Open reopens the closed connection. CommitCloseAll then commits and closes every
			// tracked connection.
			DbHelper.Open(connection);
			DbHelper.BeginTransaction(connection);
			Insert(connection, second);
			DbHelper.CommitCloseAll();
			Assert.Equal(ConnectionState.Closed, connection.State);
			Assert.Equal(1, Count(second));

			// A transaction begun on the connection itself, not through DbHelper.
			string direct = "direct-" + Guid.NewGuid();
			connection.Open();
			OdbcTransaction begun = connection.BeginTransaction();
			OdbcCommand command = new OdbcCommand("INSERT INTO tblExceptionLog (DateCreated, AppID, ErrorReport) VALUES (now(), 0, ?)", connection, begun);
			command.Parameters.AddWithValue("item", direct);
			command.ExecuteNonQuery();
			// Commit also accepts a transaction that DbHelper did not begin.
			DbHelper.Commit(begun);
			connection.Close();
			Assert.Equal(1, Count(direct));
		}

		[Fact]
		public void RollbackAndCloseCalls()
		{
			TestHost.Start(() => InitHelper.InitializeNonSpecific(false));
			string item = "rollback-" + Guid.NewGuid();
			OdbcConnection connection = new OdbcConnection(Database.ConnectionString);
			DbHelper.BeginTransaction(connection);
			Insert(connection, item);
			// SafeRollbackAll rolls back but leaves the connection open, so CloseAll is needed to
			// close it.
			DbHelper.SafeRollbackAll();
			Assert.Equal(ConnectionState.Open, connection.State);
			DbHelper.CloseAll();
			Assert.Equal(ConnectionState.Closed, connection.State);

			DbHelper.BeginTransaction(connection);
			Insert(connection, item);
			// SafeRollbackCloseAll does both, so neither insert of the item remains.
			DbHelper.SafeRollbackCloseAll();
			Assert.Equal(ConnectionState.Closed, connection.State);
			Assert.Equal(0, Count(item));
			Assert.Empty(Ems.Locals);
		}

		[Fact]
		public void PublishedFailureRollsBackAndCloses()
		{
			CapturePublisher publisher = TestHost.Start(() => InitHelper.InitializeNonSpecific(false));
			string item = "failed-" + Guid.NewGuid();
			OdbcConnection connection = new OdbcConnection(Database.ConnectionString);
			try
			{
				DbHelper.BeginTransaction(connection);
				Insert(connection, item);
				// The driver rejects this insert. Publishing that exception rolls back and closes
				// the tracked connection, so the earlier row is discarded.
				DbHelper.Create(connection, "INSERT INTO no_such_table VALUES (1)").ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				Ems.HandleException(ex, HandleAction.Publish);
			}
			Assert.Equal(ConnectionState.Closed, connection.State);
			Assert.Equal(0, Count(item));
			Assert.Contains("no_such_table", publisher.LastText);
		}

		[Fact]
		public void ValidationCleanupRollsBackClosesAndDisposes()
		{
			TestHost.Start(() => InitHelper.InitializeNonSpecific(false));
			string item = "invalid-" + Guid.NewGuid();
			string path = Path.GetTempFileName();
			OdbcConnection connection = new OdbcConnection(Database.ConnectionString);
			// Writers and streams opened through FileHelper are tracked for cleanup, and closing
			// the reader through FileHelper removes it from Ems.Locals.
			StreamWriter writer = FileHelper.CreateText(path);
			FileStream created = FileHelper.Create(path + ".2");
			StreamReader reader = FileHelper.OpenText(path);
			FileHelper.Close(reader);
			Assert.Null(Ems.Locals.FindObject(reader));
			DataTable disposable = new DataTable();
			bool disposed = false;
			disposable.Disposed += (s, e) => disposed = true;
			// DisposeHelper.Add registers the table for disposal during handling, and the Disposed
			// event shows whether that happened.
			DisposeHelper.Add(disposable);
			try
			{
				DbHelper.BeginTransaction(connection);
				Insert(connection, item);
				writer.Write("unsaved");
				// Handling this validation failure rolls back and closes the connection and closes
				// the writer, whose buffered text still reaches the file.
				Ems.Validate(false, "Quantity must be positive");
			}
			catch (Exception ex)
			{
				Ems.HandleException(ex, HandleAction.Publish);
			}
			Assert.Equal(ConnectionState.Closed, connection.State);
			Assert.Equal(0, Count(item));
			Assert.Equal("unsaved", File.ReadAllText(path));
			Assert.Throws<ObjectDisposedException>(() => writer.Write("more"));
			// CanWrite is false, which shows that the FileStream from FileHelper.Create was closed
			// as well.
			Assert.False(created.CanWrite);
			Assert.True(disposed);
			File.Delete(path);
			File.Delete(path + ".2");

			DataSet orders = new DataSet();
			DataTable table = orders.Tables.Add("Orders");
			table.Columns.Add("Qty", typeof(int));
			DataRow row = table.Rows.Add(5);
			row.RowError = "bad";
			// ClearErrors clears row errors across the DataSet's tables, so HasErrors becomes
			// false.
			DbHelper.ClearErrors(orders);
			Assert.False(orders.HasErrors);
		}
	}
}
