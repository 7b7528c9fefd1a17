/*
 * Implements IDataDocument directly, without the DataDocument base, to hand pending outbox entries
 * to a synchronizer and mark them processed. LoadSchema builds a one-table BRIDEVEL_SYNC dataset
 * that describes each event by dataspace, table, command, date and key. Load fills that dataset
 * from COR_OUTBOX_ENTRY rows with C_WAS_PROCESSED = 0: either all of them in C_ID order, or only
 * the highest one. Save takes the dataset back and, for each row the caller deleted, sets the
 * matching entry's flag to 1. Most other members throw NotSupportedException.
 */
using System;
using Bridevel.Data;
using AlviRio;
using Bridevel.DataLogic;


namespace Bridevel.Vmfg.Shared
{					
	/// <summary>Data Document GenericBOD</summary>
	internal class GenericSyncBodDataDocument : IDataDocument
	{
		/// <summary>
		/// Set by LoadSchema and by Save; the queries in Load and the updater in Save use it to
		/// reach the database instance.
		/// </summary>
		private string databaseInstanceName;
		public GenericSyncBodDataDocument()
		{
		}
		public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords) {
			throw new NotSupportedException();
		}
		
		/// <summary>
		/// Builds the fixed BRIDEVEL_SYNC schema. Save accepts only a dataset with this name.
		/// </summary>
		public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
		{						
			DataSet dataSet = new DataSet();
			this.databaseInstanceName = databaseInstanceName;
			dataSet.DataSetName = "BRIDEVEL_SYNC";
			
			DataTable table = new DataTable("BRIDEVEL_SYNC");
			
			table.Columns.Add(new Bridevel.Data.DataColumn("DATASPACE_NAME", typeof(string)));
			table.Columns.Add(new Bridevel.Data.DataColumn("TABLE_NAME", typeof(string)));
			table.Columns.Add(new Bridevel.Data.DataColumn("SYNC_COMMAND", typeof(string)));
			table.Columns.Add(new Bridevel.Data.DataColumn("SYNC_DATE", typeof(DateTime)));
			table.Columns.Add(new Bridevel.Data.DataColumn("KEY_COLUMNS", typeof(string)));
			table.Columns.Add(new Bridevel.Data.DataColumn("KEY_DATA", typeof(string)));
			dataSet.Tables.Add(table);
			
			return dataSet;
		}
		
		/// <summary>
		/// The first key value picks the mode. A value of -1 selects only the highest pending entry
		/// and is replaced by 0 in the caller's array. Any other number, or a value Convert.ToInt32
		/// cannot read, selects every pending entry. With no key values, onlyNewLines stays false,
		/// so the single-entry mode applies.
		/// </summary>
		public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues) {
			bool onlyNewLines = false;
			if (keyValues.Length > 0) {
				try {
					if (Convert.ToInt32(keyValues[0]) == -1) {
						onlyNewLines = false;
						keyValues[0] = 0;
					} else {
						onlyNewLines = true;
					}
				}
				catch {
					onlyNewLines = true;
				}
			}
			
			DataSet tempDataSet = LoadSchema(databaseInstanceName, additionalRelatedColumns);
			
			// find MAX key
			DataSet maxDataSet = LoadSchema(databaseInstanceName, additionalRelatedColumns);
			String maxString = "";
			// Used only in the all-entries mode; ordering by C_ID returns the events in id order.
			String query = "select 'BOD' as DATASPACE_NAME, 'COR_OUTBOX_ENTRY' AS TABLE_NAME, 'INSERT' AS SYNC_COMMAND, C_CREATED_DATE_TIME AS SYNC_DATE, 'C_ID' AS KEY_COLUMNS, C_ID AS KEY_DATA  from BOD.COR_OUTBOX_ENTRY WHERE C_WAS_PROCESSED = 0 order by C_ID ";
			
			if (!onlyNewLines) {
				// get the highest KEY_DATA
				using (Bridevel.Data.Query q = new Bridevel.Data.Query(Bridevel.Data.Dbms.GetInstanceInfo(this.databaseInstanceName))) {
					q.Prepare("select MAX(C_ID) AS KEY_DATA from BOD.COR_OUTBOX_ENTRY WHERE C_WAS_PROCESSED = 0");
					// With exactly two key values, the max query is filled with a start of 0 and a
					// cap of 1000 rows.
					if (keyValues.Length == 2) {
						q.FillDataSet(maxDataSet, "BRIDEVEL_SYNC", 0, 1000);    // here is the limit
					} else {
						q.FillDataSet(maxDataSet, "BRIDEVEL_SYNC");    // here is the limit
					}
					maxDataSet.AcceptChanges();
				}
				// The rows are sorted by KEY_DATA descending, and the loop stops after reading the
				// first row. If the sort yields no rows, maxString stays empty.
				System.Data.DataRow[] rows = maxDataSet.Tables[0].Select("", "KEY_DATA DESC");
				for(int i = 0; i<rows.Length; i++) {
					maxString = ((DataRow)rows[i]).ToString("KEY_DATA");
					break;
				}
			}
			
			
			using (Bridevel.Data.Query q = new Bridevel.Data.Query(Bridevel.Data.Dbms.GetInstanceInfo(this.databaseInstanceName))) {
				if (!onlyNewLines) {
					// Single quotes in the id are doubled before the id is placed inside the SQL
					// string literal.
					q.Prepare("select 'BOD' as DATASPACE_NAME, 'COR_OUTBOX_ENTRY' AS TABLE_NAME, 'INSERT' AS SYNC_COMMAND, C_CREATED_DATE_TIME AS SYNC_DATE, 'C_ID' AS KEY_COLUMNS, C_ID AS KEY_DATA  from BOD.COR_OUTBOX_ENTRY WHERE C_WAS_PROCESSED = 0 and C_ID = '" + maxString.Replace("'", "''") + "'");
				} else {
					q.Prepare(query);
				}
				q.FillDataSet(tempDataSet, "BRIDEVEL_SYNC");
				// Accepting the loaded rows means rows the caller later deletes keep their
				// original values, which Save reads with ToOrigString.
				tempDataSet.AcceptChanges();
			}
			return tempDataSet;
		}
		
		public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity) {
			throw new NotSupportedException();
		}
		public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues) {
			throw new NotSupportedException();
		}
		public bool Exists(string databaseInstanceName, params object[] keyValues) {
			throw new NotSupportedException();
		}
		public DataSet Load(System.IO.Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues) {
			throw new NotSupportedException();
		}
		
		public void Save(string databaseInstanceName, System.IO.Stream stream, DataSet dataSet) {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Only a dataset named BRIDEVEL_SYNC, as built by LoadSchema, passes the name check; any
		/// other name throws before any update runs.
		/// </summary>
		public DataSet Save(string databaseInstanceName, DataSet dataSet) {
			this.databaseInstanceName = databaseInstanceName;
			Bridevel.Data.Updater update = new Bridevel.Data.Updater(Bridevel.Data.Dbms.GetInstanceInfo(this.databaseInstanceName), "VMFG", "COR_OUTBOX_ENTRY");
			// do not filter the changes, the user is not expected to change anything
			if (dataSet.DataSetName != "BRIDEVEL_SYNC") {
				throw new Exception("Invalid dataset sent to Sync.Save()");
			}

			try {
				// Outbox Event Routing Control entries - Remove logically
				update.Prepare("update COR_OUTBOX_ENTRY set C_WAS_PROCESSED = 1 where C_ID = ?");
				foreach (DataRow dataRow in dataSet.Tables["BRIDEVEL_SYNC"].Rows) {
					// Only deleted rows count, since deleting a row is what marks its entry
					// processed. Rows whose original KEY_DATA is empty are skipped.
					if (dataRow.IsDeleted) {
						if (dataRow.ToOrigString("KEY_DATA").Length > 0) {
							update.Parameters[0] = dataRow.ToOrigString("KEY_DATA");
							update.Execute();
						}
	        		}
				}
			}catch {
				// Any failure during the updates is reported as the Sync_CannotDeleteEvents user
				// error, and the finally block closes the updater either way.
				throw new UserException(this, "Sync_CannotDeleteEvents", new String[] {"BRIDEVEL_SYNC"});
			}finally{
				update.Close();
				update.Dispose();
			}

		    // Accepting changes drops the deleted rows, so the returned dataset holds only the
		    // rows that were not deleted.
		    dataSet.AcceptChanges();
			return dataSet;
		}
				
		public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters) {
			return new object[0];
		}

		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet) {
			return null;
		}
		
		public string LoadWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity) {
			throw new NotSupportedException();
		}
		public void SaveWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity, string workflowData, bool active) {
			throw new NotSupportedException();
		}
		public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes) {
			throw new NotSupportedException();
		}
	}
}
