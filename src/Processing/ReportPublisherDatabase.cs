/*
 * Inserts the report text chosen by ReportFormat into a database as one row. The command text
 * comes from SqlTemplate, filled with the current time, ApplicationId and a provider-specific
 * parameter marker. The report itself is passed as a command parameter. Each call opens its own
 * connection just for the insert and closes it in a finally block.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Globalization;

namespace PRINODOR.ExceptionManagement.Processing
{
	/// <summary>
	/// Publish Exception Report in Database
	/// </summary>
	public class ReportPublisherDatabase : IReportPublisher 
	{
		private				string			_reportFormat  	= "Text";
		private				string			_connectionString	= "";
		/// <summary>
		/// The "s" standard format gives a sortable date-time. It is formatted with the invariant
		/// culture, so the text does not depend on the machine locale.
		/// </summary>
		private				string			_sqlDateTimeFormat	= "s";
		private				int				_applicationId		= 1;
		private				DbProviderType	_providerType		= DbProviderType.SqlClient;

		public ReportPublisherDatabase ()
		{
		}

		public ReportPublisherDatabase (
			string connectionString,
			int	   ApplicationId)
		{
			_connectionString	= connectionString;
			_applicationId		= ApplicationId;
		}

		public ReportPublisherDatabase (
			string			connectionString,
			DbProviderType	providerType,
			string			sqlDateTimeFormat,
			int				ApplicationId)
		{
			_connectionString	= connectionString;
			_providerType		= providerType;
			_sqlDateTimeFormat	= sqlDateTimeFormat;
			_applicationId		= ApplicationId;
		}

		#region LocalStuff

		public string ReportFormat
		{
			get { return _reportFormat; }
			set { _reportFormat = value; }
		}

		public string ConnectionString
		{
			get { return _connectionString; }
			set { _connectionString = value; }
		}

		public string SqlDateTimeFormat
		{
			get { return _sqlDateTimeFormat; }
			set { _sqlDateTimeFormat = value; }
		}

		public int ApplicationId
		{
			get { return _applicationId; }
			set { _applicationId = value; }
		}

		public DbProviderType ProviderType
		{
			get { return _providerType; }
			set { _providerType = value; }
		}

		#endregion
		#region IReportPublisher Members ...

		/// <summary>
		/// PublishReports.
		/// </summary>
		/// <param name="reports">Dictinany of Exception Reports</param>
		/// <remarks>
		/// This method will publish exception report to the Database.
		/// </remarks>
		public virtual void PublishReports(ExceptionReportDictionary reports)
		{
			string reportText	= reports[ReportFormat];
			// A missing or empty report skips the insert, and no connection is created.
			if (reportText == null || reportText.Length == 0)
				return;

			// Create Connect String ...
			IDbConnection conn	= null;
			switch (ProviderType)
			{
				case DbProviderType.SqlClient:
					conn	= new SqlConnection (ConnectionString);
					break;

				case DbProviderType.OleDb:
					conn	= new OleDbConnection (ConnectionString);
					break;

				case DbProviderType.Odbc:
					conn	= new OdbcConnection (ConnectionString);
					break;
			}
			IDbCommand cmd		= conn.CreateCommand();

			// Create Sql ...
			string nowAsString	= DateTime.Now.ToString (_sqlDateTimeFormat, DateTimeFormatInfo.InvariantInfo);
			// The placeholders are filled in order: {0} is the time text (quoted by the template),
			// {1} is the application id, and {2} is the parameter marker.
			string sql			= String.Format (SqlTemplate, nowAsString, ApplicationId.ToString(), ReportParameterMarker(ProviderType));

			IDbDataParameter reportParam	= cmd.CreateParameter();
			// SqlClient binds the parameter by this name. OleDb and Odbc bind positionally through
			// the "?" marker.
			reportParam.ParameterName	= "@ErrorReport";
			reportParam.DbType			= DbType.String;
			reportParam.Value			= reportText;
			cmd.Parameters.Add (reportParam);

			// Execute Command ...
			cmd.CommandType		= CommandType.Text;
			cmd.CommandText		= sql;
			// Open comes after the command is fully built. The finally block closes the connection
			// even when ExecuteNonQuery throws.
			conn.Open();
			try
			{
				cmd.ExecuteNonQuery();
			}
			finally
			{
				conn.Close();
			}
		}
		#endregion

		#region Database Methods ...

		/// <summary>
		/// SQL template used to insert the exception report.
		/// </summary>
		public static string SqlTemplate
		{
			get { return _sqlTemplate; }
			set { _sqlTemplate = value;}
		}

        /// <summary>
        /// Static, so it is shared by every instance. A replacement template must keep the {0}, {1}
        /// and {2} placeholders in the same roles.
        /// </summary>
        private static string _sqlTemplate = "INSERT INTO tblExceptionLog (DateCreated, AppID, ErrorReport)  VALUES  ( '{0}', {1}, {2} );";

		#endregion

		#region Helpers ...

		static string ReportParameterMarker (DbProviderType providerType)
		{
			// Only SqlClient uses a named marker; every other provider gets the positional "?".
			return providerType == DbProviderType.SqlClient ? "@ErrorReport" : "?";
		}

		#endregion
	}
}
