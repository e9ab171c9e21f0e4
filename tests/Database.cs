/*
 * Gives the tests one ODBC connection string and runs a query with a single positional parameter,
 * returning its first value.
 */
using System;
using System.Configuration;
using System.Data.Odbc;

namespace ExceptionManagementTests
{
	/// <summary>
	/// The PostgreSQL database the tests reach over ODBC; .ci/run creates it.
	/// </summary>
	public static class Database
	{
		public static string ConnectionString
		{
			// The EMS_TEST_ODBC environment variable takes precedence over the OdbcConnection app
			// setting.
			get { return Environment.GetEnvironmentVariable("EMS_TEST_ODBC") ?? ConfigurationManager.AppSettings["OdbcConnection"]; }
		}

		public static object Scalar(string sql, object value)
		{
			using (OdbcConnection connection = new OdbcConnection(ConnectionString))
			{
				connection.Open();
				OdbcCommand command = connection.CreateCommand();
				command.CommandText = sql;
				command.Parameters.AddWithValue("value", value);
				return command.ExecuteScalar();
			}
		}
	}
}
