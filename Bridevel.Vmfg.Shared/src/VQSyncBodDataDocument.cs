/*
 * Lists the unprocessed rows of VQ.COR_OUTBOX_ENTRY as BRIDEVEL_SYNC rows, each an INSERT event.
 * When the caller deletes rows and saves, the matching entries are marked processed. LoadSchema
 * builds the empty table and records the database instance name. Load fills the table from the
 * outbox query. Save walks the deleted rows and sets C_WAS_PROCESSED on each entry. Apart from
 * these, only QueryRelatedData and QueryData return values (an empty array and null); every other
 * interface member throws NotSupportedException.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Represents a data document for synchronizing outbound BOD entries.
	/// </summary>
	internal class VQSyncBodDataDocument : IDataDocument
	{
		/// <summary>
		/// Set by LoadSchema and by Save; Load depends on LoadSchema having set it before the Query
		/// opens.
		/// </summary>
		private string databaseInstanceName;

		public VQSyncBodDataDocument()
		{
		}

		#region Methods
		public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			throw new NotSupportedException();
		}

		public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
		{
			DataSet dataSet = new DataSet();
			this.databaseInstanceName = databaseInstanceName;

			// Save rejects any DataSet whose name is not BRIDEVEL_SYNC, so this name must match
			// the check there.
			dataSet.DataSetName = "BRIDEVEL_SYNC";
			DataTable dataTable = new DataTable("BRIDEVEL_SYNC");
			dataTable.Columns.Add(new DataColumn("DATASPACE_NAME", typeof(string)));
			dataTable.Columns.Add(new DataColumn("TABLE_NAME", typeof(string)));
			dataTable.Columns.Add(new DataColumn("SYNC_COMMAND", typeof(string)));
			dataTable.Columns.Add(new DataColumn("SYNC_DATE", typeof(DateTime)));
			dataTable.Columns.Add(new DataColumn("KEY_COLUMNS", typeof(string)));
			dataTable.Columns.Add(new DataColumn("KEY_DATA", typeof(string)));
			dataSet.Tables.Add(dataTable);

			return dataSet;
		}

		public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			// This call must come first: besides building the table, it stores
			// databaseInstanceName, which the Query below reads.
			DataSet dataSet = LoadSchema(databaseInstanceName, additionalRelatedColumns);

			using (Query query = new Query(Dbms.GetInstanceInfo(this.databaseInstanceName)))
			{
				// Each outbox entry with C_WAS_PROCESSED = 0 becomes one row whose KEY_DATA holds
				// its C_ID, the value Save later uses to mark that entry processed.
				query.Prepare("select 'VQ' as DATASPACE_NAME, 'COR_OUTBOX_ENTRY' AS TABLE_NAME, 'INSERT' AS SYNC_COMMAND, C_CREATED_DATE_TIME AS SYNC_DATE, 'C_ID' AS KEY_COLUMNS, C_ID AS KEY_DATA  from VQ.COR_OUTBOX_ENTRY WHERE C_WAS_PROCESSED = 0");
				
				// When exactly two key values are given, they are read as the start record and the
				// maximum row count and must be boxed ints; any other count loads every pending
				// entry.
				if (keyValues.Length == 2)
					query.FillDataSet(dataSet, "BRIDEVEL_SYNC", (int)keyValues[0], (int)keyValues[1]);
				else
					query.FillDataSet(dataSet, "BRIDEVEL_SYNC");

				// Accepting changes leaves the loaded rows Unchanged, so a later Delete marks them
				// Deleted while keeping the original values that Save reads.
				dataSet.AcceptChanges();
			}

			return dataSet;
		}

		public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity)
		{
			throw new NotSupportedException();
		}

		public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			throw new NotSupportedException();
		}

		public bool Exists(string databaseInstanceName, params object[] keyValues)
		{
			throw new NotSupportedException();
		}

		public DataSet Load(System.IO.Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			throw new NotSupportedException();
		}

		public void Save(string databaseInstanceName, System.IO.Stream stream, DataSet dataSet)
		{
			throw new NotSupportedException();
		}
		public DataSet Save(string databaseInstanceName, DataSet dataSet)
		{
			this.databaseInstanceName = databaseInstanceName;

			Updater updater = new Updater(Dbms.GetInstanceInfo(this.databaseInstanceName), "VQ", "COR_OUTBOX_ENTRY"); 

			if (dataSet.DataSetName != "BRIDEVEL_SYNC")
				throw new System.Exception("Invalid dataset sent to Sync.Save()");

			try 
			{ 
				updater.Prepare("update COR_OUTBOX_ENTRY set C_WAS_PROCESSED = 1 where C_ID = ?");

				// Only deleted rows count as acknowledgements. Their original KEY_DATA is read
				// because a deleted row has no current values, and rows with an empty key are
				// skipped.
				foreach (DataRow dataRow in dataSet.Tables["BRIDEVEL_SYNC"].Rows)
					if (dataRow.IsDeleted)
						if (dataRow.ToOrigString("KEY_DATA").Length != 0)
						{
							updater.Parameters[0] = dataRow.ToOrigString("KEY_DATA");
							updater.Execute();
						}
			}
			catch 
			{	
				// Any failure while preparing or executing the updates surfaces as this single
				// user message, so the underlying database error is not passed on.
				throw new UserException(this, "Sync_CannotDeleteEvents", "BRIDEVEL_SYNC");
			}
			finally 
			{
				updater.Close();
				updater.Dispose();
			}

			// Accepting changes removes the deleted rows, so the returned DataSet holds only the
			// entries that are still pending.
			dataSet.AcceptChanges();
			return dataSet;
		}

		public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
		{
			return new object[0];
		}

		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
		{
			return null;
		}

		public string LoadWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity)
		{
			throw new NotSupportedException();
		}

		public void SaveWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity, string workflowData, bool active)
		{
			throw new NotSupportedException();
		}
		public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes)
		{
			throw new NotSupportedException();
		}		
		#endregion
	}

	
}
