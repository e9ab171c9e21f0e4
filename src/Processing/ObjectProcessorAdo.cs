/*
 * Provides ADO.NET handling for exception processing. It names which members of connections,
 * commands, transactions, parameters, data adapters and readers to report, and it can record each
 * connection's connection string. After inspection it rolls back transactions and closes open
 * readers and connections. Two switches, set by the constructor or a property, decide whether
 * connections are closed and whether connection strings are published.
 */
using System;
using System.Data;
using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement.Processing
{
	public class ObjectProcessorAdo : IObjectProcessor
	{
		/// <summary>
		/// By default connections are closed and connection strings stay out of reports; the
		/// parameterless constructor keeps these values.
		/// </summary>
		private bool _closeConnections = true;
		private bool _publishConnectionStrings = false;

		public ObjectProcessorAdo()
		{
		}

		public ObjectProcessorAdo(bool closeConnections, bool publishConnectionStrings)
		{
			_closeConnections = closeConnections;
			_publishConnectionStrings = publishConnectionStrings;
		}

		public bool CloseConnections
		{
			get { return _closeConnections; }
			set { _closeConnections = value; }
		}

		public bool PublishConnectionStrings
		{
			get { return _publishConnectionStrings; }
			set { _publishConnectionStrings = value; }
		}

		/// <summary>
		/// Each entry pairs an ADO.NET interface with a comma-separated list of its member names;
		/// the method is virtual, so a subclass can extend the list.
		/// </summary>
		public virtual void AddTypeMembers(TypeMembersDictionary members)
		{
			members.Add(typeof (System.Data.IDbConnection),
			            "State");
			members.Add(typeof (System.Data.IDbCommand),
			            "CommandType,CommandText,Connection,Transaction,Parameters");
			members.Add(typeof (System.Data.IDbTransaction),
			            "Connection");
			members.Add(typeof (System.Data.IDataParameter),
			            "ParameterName,Value,DbType,Direction,SourceColumn,SourceVersion");
			members.Add(typeof (System.Data.IDbDataAdapter),
			            "SelectCommand,InsertCommand,UpdateCommand,DeleteCommand,MissingSchemaAction,MissingMappingAction");
			members.Add(typeof (System.Data.IDataReader),
			            "RecordsAffected,IsClosed");
		}

		public virtual void BeginProcessing(ExceptionInfo exceptionInfo)
		{
		}

		public virtual void InspectObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection newObjects)
		{
			try
			{
				// Publishing is off by default, so connection strings, which can hold credentials,
				// appear in reports only when it is turned on.
				if (!PublishConnectionStrings)
					return;

				foreach (ObjectInfo connData in newObjects.SelectObjects(typeof(IDbConnection)))
				{
					IDbConnection conn = connData.Value as IDbConnection;
					connData.AddProperty("ConnectionString", conn.ConnectionString);
				}
			}
			catch (Exception ex)
			{
				EmsInternalError.Add(ex);
			}
		}

		/// <summary>
		/// All steps share one try block, so an exception in any step stops the remaining steps and
		/// is recorded rather than thrown to the caller.
		/// </summary>
		public virtual void FinalizeObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection allObjects)
		{
            try
            {
                foreach (ObjectInfo transactionData in allObjects.SelectObjects(typeof(IDbTransaction)))
                    transactionData.ExecuteMethod("Rollback");

                // Readers are closed after the rollbacks and before the connections; an already
                // closed reader, or a value that is not a reader, is skipped.
                foreach (ObjectInfo readerData in allObjects.SelectObjects(typeof(IDataReader)))
                {
                    IDataReader reader = readerData.Value as IDataReader;
                    if (reader != null && !reader.IsClosed)
                        readerData.ExecuteMethod("Close");
                }

                // Connections close last, so the rollbacks above run while their connections are
                // still open.
                if (CloseConnections)
                {
                    foreach (ObjectInfo connData in allObjects.SelectObjects(typeof(IDbConnection)))
                    {
                        IDbConnection conn = connData.Value as IDbConnection;
                        if (conn != null && conn.State != ConnectionState.Closed)
                            connData.ExecuteMethod("Close");
                    }
                }
            }
            catch (Exception ex)
            {
                EmsInternalError.Add(ex);
            }
		}
	}
}
