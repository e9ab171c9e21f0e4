/*
 * Adds ADO.NET details to exception reports: AddTypeMembers registers which members of DataSet,
 * DataTable, DataRow and related types to show, and InspectObjects adds the error rows of tables,
 * row and column errors and column values of rows, the position of row views in their view, and
 * marks data views as done. BeginProcessing and FinalizeObjects do nothing.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Data;

using PRINODOR.ExceptionManagement.Classes;

namespace PRINODOR.ExceptionManagement.Processing
{
	public class ObjectProcessorData : IObjectProcessor
	{
		public ObjectProcessorData()
		{
		}

		/// <summary>
		/// Adds to the list specific members of known types
		/// </summary>
		public virtual void AddTypeMembers(TypeMembersDictionary members)
		{
			members.Add(typeof(DataSet), "Tables");
			// "Rows.Count" is a dotted path reaching the Count of the Rows collection.
			members.Add(typeof(DataTable), "TableName,Rows.Count,HasErrors,DataSet");
			members.Add(typeof(DataRow), "HasErrors,RowError,RowState,Table");
			members.Add(typeof(DataView), "Count,RowFilter,RowStateFilter,Table");
			members.Add(typeof(DataRowView), "RowVersion,IsNew,IsEdit,Row");
			members.Add(typeof(DataColumn), "ColumnName,Caption,DataType,DefaultValue,Expression,MaxLength,ReadOnly,Table");
			members.Add(typeof(UniqueConstraint), "Table");
			members.Add(typeof(ForeignKeyConstraint), "ConstraintName,Table,RelatedTable");
			members.Add(typeof(DataRelation), "RelationName,DataSet,ChildTable,ParentTable");

			// Not used: ColumnMapping, DataColumnMapping, DataTableMapping

		}

		public virtual void BeginProcessing(ExceptionInfo exceptionInfo)
		{
		}

		/// <summary>
		/// Each step except ProcessDataViews has its own try, so this outer catch mainly covers
		/// that step.
		/// </summary>
		public virtual void InspectObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection newObjects)
		{
			try 
			{
				ProcessDataTables(newObjects);
				ProcessDataRows(newObjects);
				ProcessDataRowViews(newObjects);
				ProcessDataViews(newObjects);
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "");
			}
		}

		public virtual void FinalizeObjects(ExceptionInfo exceptionInfo, ObjectInfoCollection allObjects)
		{
		}

		#region Internal methods

		/// <summary>
		/// Data views are only flagged DoneProcessing; no properties are added here.
		/// </summary>
		private void ProcessDataViews(ObjectInfoCollection objects)
		{
			ObjectInfoCollection oic = objects.SelectObjects(typeof(DataView));
			foreach (ObjectInfo info in oic) info.SetFlag(ObjectFlags.DoneProcessing);
		}

		/// <summary>
		/// Only tables with HasErrors are touched: each row from GetErrors is added as ErrorRow0,
		/// ErrorRow1 and so on.
		/// </summary>
		private void ProcessDataTables(ObjectInfoCollection objects)
		{
			string stage = "";
			try 
			{
				ObjectInfoCollection oic = objects.SelectObjects(typeof(DataTable));
				foreach (ObjectInfo info in oic)
				{
					stage = info.Name;
					DataTable table = info.Value as DataTable;

					if(table == null) continue;
					if(!table.HasErrors) continue;

					DataRow [] rowsInError = table.GetErrors();
					int n = 0;
					foreach(DataRow row in rowsInError)
					{
						info.AddProperty("ErrorRow" + n.ToString(InvariantCulture), row);
						n++;
					}
				}
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + stage);
			}
		}

		//-----------------------------------------------
		//  DataRows can also have errors!
		//

		private void ProcessDataRows(ObjectInfoCollection objects)
		{
			string stage = "";
			try 
			{
				// Each row gets comments for its row error and column errors, then a "Column
				// Values" group read at one row version.
				ObjectInfoCollection oic = objects.SelectObjects(typeof(DataRow));
				foreach (ObjectInfo info in oic)
				{
					stage = info.Name;
					DataRow datarow = info.Value as DataRow;
					if(datarow == null) continue;

					if(datarow.RowError != null && datarow.RowError.Length > 0) 
						info.AddComment("RowError: " + datarow.RowError);
					DataColumn[] cols = datarow.GetColumnsInError();
					if(cols != null && cols.Length > 0)
					{
						foreach(DataColumn col in cols)
							info.AddComment("Column [" + col.ColumnName + "] Error: " + datarow.GetColumnError(col));
					}

					DataTable table = datarow.Table;
					if(table == null) continue;

					// The first available version wins in the order Current, Original, Proposed,
					// Default; a deleted row has no Current version, so its Original values are
					// shown, and a row with none is skipped.
					DataRowVersion drv;
					if(datarow.HasVersion(DataRowVersion.Current)) drv = DataRowVersion.Current;
					else if(datarow.HasVersion(DataRowVersion.Original)) drv = DataRowVersion.Original;
					else if(datarow.HasVersion(DataRowVersion.Proposed)) drv = DataRowVersion.Proposed;
					else if(datarow.HasVersion(DataRowVersion.Default)) drv = DataRowVersion.Default;
					else continue;

					ObjectInfo group = info.AddGroup("Column Values");
					group.AddProperty("RowVersion", drv);

					foreach(DataColumn col in table.Columns)						
						group.AddProperty( col.ColumnName, datarow[col, drv]);
				}
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + stage);
			}
		}
		
		private void ProcessDataRowViews(ObjectInfoCollection objects)
		{
			string stage = "";
			try 
			{
				ObjectInfoCollection oic = objects.SelectObjects(typeof(DataRowView));
				foreach (ObjectInfo info in oic)
				{
					stage = info.Name;
					DataRowView drview = info.Value as DataRowView;
					if(drview == null) continue;
					DataView view = drview.DataView;
					if(view != null) 
					{
						// DataView implements IList explicitly, so the cast is needed for IndexOf,
						// which gives -1 when the row view is not in the view.
						IList rows = view;
						info.AddProperty("RowNumber", rows.IndexOf(drview));
					}
				}
			}
			catch (Exception exc)
			{
				EmsInternalError.Add(exc, "object=" + stage);
			}
		}

		/// <summary>
		/// Keeps the ErrorRow numbers free of the current culture.
		/// </summary>
		private CultureInfo InvariantCulture { get { return CultureInfo.InvariantCulture; } }

		#endregion
	}
}
