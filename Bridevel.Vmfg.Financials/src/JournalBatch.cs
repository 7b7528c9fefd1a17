/*
 * Manages journal batches. JournalBatch is the internal caller-facing document for browsing,
 * loading, finding and saving batches. JournalBatchDataDocument declares the JOURNAL_BATCH table
 * with its JOURNAL child rows, assigns IDs to new batches and rejects saves of modified ones. The
 * dataspace version decides whether a batch links to an ENTITY row (before 7.1.0) or to a SITE row
 * and, through that site's ENTITY_ID, to ACCOUNTING_ENTITY. New IDs come from the GENERAL
 * numbering sequence, which is advanced past any value already used by a batch.
 */
using System;
using System.Data;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;
using DataRow = Bridevel.Data.DataRow;
using DataSet = Bridevel.Data.DataSet;

namespace Bridevel.Vmfg.Financials
{
	/// <summary>
	/// Provides management of Journal Batches including LockKey constants, properties 
	/// and methods.
	/// </summary>
	[Serializable]
	internal class JournalBatch : BusinessDocument
	{
		public JournalBatch()
		{
		}

		public JournalBatch(string databaseInstanceName)
			:base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return(typeof(JournalBatchDataDocument));
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return(typeof(JournalBatchServicedComponent));
			}
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0));
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord,
			int maxRecords)
		{
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords));
		}		

		public virtual void Load(string batchID)
		{
			InvokeLoad(new object[]{batchID});
		}

		public virtual void Load(System.IO.Stream stream, string batchID)
		{
			InvokeLoad(stream, new object[]{batchID});
		}

		public virtual void Find(string batchID)
		{
			InvokeFind(new object[]{batchID});
		}

		public virtual bool Exists(string batchID)
		{
			return(InvokeExists(new object[]{batchID}));
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		/// <summary>
		/// Only defers to the base handler; no batch column is checked here.
		/// </summary>
		protected override void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName,
			object proposedValue)
		{
			base.OnDataColumnChanging(dataRow, tableName, columnName, proposedValue);
		}
	}

	internal class JournalBatchServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
			get
			{
				return(typeof(JournalBatchDataDocument));
			}
		}

		public JournalBatchServicedComponent()
		{
		}
	}

	internal class JournalBatchDataDocument : DataDocument
	{
		/// <summary>
		/// Set and loaded in OnBeforeAll, where its DataspaceVersion chooses the table layout.
		/// </summary>
		private ApplGlobal applGlobal;

		public JournalBatchDataDocument()
		{
		}

		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();

			applGlobal = new ApplGlobal(DatabaseInstanceName);
			this.disposables.Add(applGlobal);
			applGlobal.Load();
			
			TableDefinition tableDef = DeclareTable("VMFG", "JOURNAL_BATCH", new string[]{
				"ID"});
			// JOURNAL rows sit under a batch, keyed by BATCH_ID and TRANSACTION_ID, and
			// UsePrimaryKey is switched off for them.
			TableDefinition childTable = tableDef.AddChildTable("JOURNAL",
				new string[]{"BATCH_ID", "TRANSACTION_ID"});
			childTable.UsePrimaryKey = false;
			// A result of -1 selects the pre-7.1.0 layout: an ENTITY_ID column checked against
			// VMFG.ENTITY, with EntityNotFound raised when no entity has that ID.
			if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") == -1)
			{
				tableDef.AddColumn("ENTITY_ID", DataType.String);
				RelatedTableDefinition relatedDef = tableDef.AddRelatedTable(null, "VMFG", "ENTITY",
					"ENTITY_ID", "ID", new string[0]);
				relatedDef.NotFoundErrorMessageName = "EntityNotFound";
			}
			else
			{
				// From 7.1.0 on, the batch points to a SITE row and brings in that row's ENTITY_ID
				// and SITE_NAME.
				RelatedTableDefinition relatedDef = tableDef.AddRelatedTable(null, "VMFG", "SITE",
					"SITE_ID", "ID", new string[]{"ENTITY_ID", "SITE_NAME"});
				relatedDef.NotFoundErrorMessageName = "SiteNotFound";
				tableDef.AddColumn("ENTITY_ID", DataType.String);
				// VMFG:SITE:ENTITY_ID refers to the ENTITY_ID brought in by the SITE link just
				// above, so this link depends on that one.
				relatedDef = tableDef.AddRelatedTable(null, "VMFG", "ACCOUNTING_ENTITY",
					"VMFG:SITE:ENTITY_ID", "ID", new string[]{"ENTITY_NAME"});
				relatedDef.NotFoundErrorMessageName = "AccountingEntityNotFound";
			}
		}

		protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad(dataSet, keyValues);
		}

		/// <summary>
		/// Gives a new JOURNAL_BATCH row its ID; rows of other tables only get the base call.
		/// </summary>
		protected override void OnBeforeAutoNumberRow(string tableName, DataRow dataRow)
		{
			base.OnBeforeAutoNumberRow(tableName, dataRow);
			if (tableName=="JOURNAL_BATCH")
			{
				string key = "";
				string group, level;
				int pad;
				bool isPadded;
				short siteNumber;
				bool generateKey = true;
				Query query = this.NewQuery();

				// The presence of a SITE_ID column marks the site-based layout, where an ID only
				// has to be unused within the same site.
				if(dataRow.Table.Columns.Contains("SITE_ID"))
				{
					string siteID = dataRow.ToString("SITE_ID");
					query.Prepare("select ID from VMFG.JOURNAL_BATCH where ID = ? and SITE_ID = ?");
					try
					{
						// Each pass takes the next number, advancing the sequence, then looks for
						// a batch that already uses it; Read returns true on a hit, which repeats
						// the loop. Example: if the sequence yields 1001 and batch 1001 exists,
						// the next pass tries 1002 and stops once no row comes back.
						while(generateKey)
						{
							key = Dbms.GetNextNumberAndAdvance(this.databaseInstanceName, "VMFG",
								"JOURNAL_BATCH", "ID", "GENERAL", siteID, out group, out level, out pad, out
								isPadded, out siteNumber);
							query.Parameters[0] = key;
							query.Parameters[1] = siteID;
							query.Execute();
							generateKey = query.Read();
						}
					}
					finally
					{
						// Disposed in finally, so the query is released even if numbering or the
						// lookup throws.
						query.Dispose();
					}
				}
				else
				{
					// Without SITE_ID the check covers every batch, and the numbering overload
					// without a site argument is used.
					query.Prepare("select ID from VMFG.JOURNAL_BATCH where ID = ?");
					try
					{
						while(generateKey)
						{
							key = Dbms.GetNextNumberAndAdvance(this.databaseInstanceName, "VMFG",
								"JOURNAL_BATCH", "ID", "GENERAL", out group, out level, out pad, out
								isPadded, out siteNumber);
							query.Parameters[0] = key;
							query.Execute();
							generateKey = query.Read();
						}
					}
					finally
					{
						query.Dispose();
					}
				}
				// Written only once an unused value has been found; the group, level, pad,
				// isPadded and siteNumber outputs are not read.
				dataRow["ID"] = key;
			}
		}

		/// <summary>
		/// Saving a modified row reaches this throw after the base call, so existing batches cannot be
		/// changed through this document.
		/// </summary>
		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow (tableName, dataRow);

			if (dataRow.RowState == DataRowState.Modified)
				throw new UserException(this, "JournalChangesNotAllowed", new object[0]);
		}
	}
}
