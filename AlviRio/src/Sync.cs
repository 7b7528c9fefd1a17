/*
 * Sync and SyncServicedComponent both name SyncDataDocument as their data type, and Sync's Load
 * and Save only hand off to the base class's InvokeLoad and InvokeSave. SyncDataDocument builds a
 * seven-column BRIDEVEL_SYNC table and fills it from a Dbms query over that table, either whole or
 * as a page. On save it walks the rows and acts only on deleted ones, passing each row's original
 * values to Dbms.DeleteSync. Most of its other interface members throw NotImplementedException.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.EnterpriseServices;
using Bridevel;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace AlviRio
{
	[Serializable]
	[EditorBrowsable(EditorBrowsableState.Never)]
	public class Sync : BusinessDocument
	{
		public Sync()
		{}

		public Sync(string databaseInstanceName) : base(databaseInstanceName)
		{}

		/// <summary>
		/// These two properties tell the base class which data document and serviced component to
		/// use. Both lead to SyncDataDocument, so the load and save logic below applies whichever
		/// path the base class takes.
		/// </summary>
		public override Type DataObjectType { get {return typeof(SyncDataDocument);} }
		public override Type ServicedComponentType { get {return typeof(SyncServicedComponent);} }

		public virtual void Load()
		{
			InvokeLoad();
		}

		/// <summary>
		/// This is the paged form of Load. The start record and maximum count are handed to
		/// InvokeLoad unchanged, and no range check is made here.
		/// </summary>
		public virtual void Load(int startRecord, int maxRecords)
		{
			InvokeLoad(startRecord, maxRecords);
		}

		public virtual void Save()
		{
			InvokeSave();
		}

	}

	[EditorBrowsable(EditorBrowsableState.Never)]
	public class SyncServicedComponent : ServicedDocument
	{
		public override Type DataObjectType { get {return typeof(SyncDataDocument);} }
	}

	/// <summary>
	/// Sync records can be listed and deleted but not edited; most other members throw or return
	/// empty results.
	/// </summary>
	class SyncDataDocument : IDataDocument
	{
		private string databaseInstanceName;

		public SyncDataDocument()
		{}

		public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			throw new NotImplementedException();
		}
		
		/// <summary>
		/// No key or constraint is declared on the table. SYNC_DATE is the only DateTime column.
		/// KEY_COLUMNS and KEY_DATA are loaded here but take no part in Save.
		/// </summary>
		public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
		{
			DataSet dataSet = new DataSet();
			this.databaseInstanceName = databaseInstanceName;
			dataSet.DataSetName = "BRIDEVEL_SYNC";

			DataTable dataTable = new DataTable("BRIDEVEL_SYNC");
			dataTable.Columns.Add(new DataColumn("DATASPACE_NAME", typeof(string)));
			dataTable.Columns.Add(new DataColumn("TABLE_NAME", typeof(string)));
			dataTable.Columns.Add(new DataColumn("DATA_IDENTITY", typeof(string)));
			dataTable.Columns.Add(new DataColumn("SYNC_COMMAND", typeof(string)));
			dataTable.Columns.Add(new DataColumn("SYNC_DATE", typeof(DateTime)));
			dataTable.Columns.Add(new DataColumn("KEY_COLUMNS", typeof(string)));
			dataTable.Columns.Add(new DataColumn("KEY_DATA", typeof(string)));

			dataSet.Tables.Add(dataTable);
			return dataSet;
		}
		
		public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			DataSet dataSet = LoadSchema(databaseInstanceName, additionalRelatedColumns);

			// The using block disposes the query even when a key value fails its int cast and
			// throws.
			using(Query query = Dbms.Query(databaseInstanceName))
			{
				query.Prepare("BRIDEVEL_SYNC");
				// Exactly two key values are read as start record and maximum record count, both
				// cast to int, so other types throw here; any other count loads every row.
				if(keyValues.Length == 2)
					query.FillDataSet(dataSet, "BRIDEVEL_SYNC", (int) keyValues[0], (int) keyValues[1]);
				else
					query.FillDataSet(dataSet, "BRIDEVEL_SYNC");
			}
			
			// Rows just filled are marked unchanged so that only later deletions count as changes
			// in Save.
			dataSet.AcceptChanges();
			return dataSet;
		}

		public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity)
		{
			throw new NotImplementedException();
		}
		
		public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			throw new NotImplementedException();
		}

		public bool Exists(string databaseInstanceName, params object[] keyValues)
		{
			throw new NotImplementedException();
		}
		
		public DataSet Load(Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
		{
			throw new NotImplementedException();
		}
		
		public void Save(string databaseInstanceName, Stream stream, DataSet dataSet)
		{
			throw new NotImplementedException();
		}
		
		public DataSet Save(string databaseInstanceName, DataSet dataSet)
		{
			this.databaseInstanceName = databaseInstanceName;
			// The dataset must carry the name LoadSchema gives it, or nothing is saved.
			if(dataSet.DataSetName != "BRIDEVEL_SYNC")
				throw new Exception("Invalid dataset sent to Sync.Save()");

			// Rows are visited in table order, so deletions are sent one at a time in that order,
			// with no batching.
			foreach(DataRow row in dataSet.Tables["BRIDEVEL_SYNC"].Rows)
			{
				// Only deletions are written; added or modified rows are dropped by the
				// AcceptChanges below without reaching the database.
				if(row.IsDeleted)
					Dbms.DeleteSync(
						databaseInstanceName,
						row.ToOrigString("DATASPACE_NAME"),
						row.ToOrigString("TABLE_NAME"),
						row.ToOrigString("DATA_IDENTITY"),
						row.ToOrigString("SYNC_COMMAND"),
						row.ToOrigDateTime("SYNC_DATE"));
			}

			// If any DeleteSync call throws, this line is not reached and every row keeps its
			// pending state. Calling Save again then resends all the deletions, including those
			// that already succeeded.
			dataSet.AcceptChanges();
			return dataSet;
		}

		public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
		{
			return new object[0];
		}

		/// <summary>
		/// This returns null rather than the dataset passed in, so a caller gets no result set from
		/// this document.
		/// </summary>
		public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
		{
			return null;
		}

		public string LoadWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity)
		{
			throw new NotImplementedException();
		}

		public void SaveWorkflow(string databaseInstanceName, string className, string workflowName, string dataIdentity, string workflowData, bool active)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// SaveBod, like the workflow members above, throws for every input, so no business-object
		/// or workflow data can be stored through sync records.
		/// </summary>
		public void SaveBod(string databaseInstanceName, DataSet dataSet, SeldaDexAttribute[] bodAttributes)
		{
			throw new NotImplementedException();
		}
	}
}
