/*
 * Implements IDataDocument directly, with no declared tables, to expose unprocessed
 * VMFG.COR_OUTBOX_ENTRY rows as a sync feed and to mark them processed. Load builds a
 * BRIDEVEL_SYNC data set whose rows describe entries with C_WAS_PROCESSED = 0, each as an INSERT
 * keyed by C_ID. Save takes that set back and sets C_WAS_PROCESSED to 1 for each row the caller
 * deleted. The instance name passed to LoadSchema or Save is stored in a field that the queries
 * and updater then use. Most other members throw NotSupportedException, and the two query members
 * return an empty array or null.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.DataLogic;


namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Represents a data document class.
    /// </summary>
    class VmfgSyncBodDataDocument : IDataDocument
    {
        #region Declarations

        /// <summary>
        /// Set by LoadSchema and Save and read when queries and updaters are opened. Load's queries
        /// therefore depend on LoadSchema having run earlier in the same call.
        /// </summary>
        private string databaseInstanceName;

        #endregion

        #region Public Constructors

        public VmfgSyncBodDataDocument()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Browsing is not offered; the feed is read only through Load.
        /// </summary>
        public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition,
       string sortColumns, int startRecord, int maxRecords)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds an empty schema: one BRIDEVEL_SYNC table whose six columns carry the same names
        /// as the aliases in Load's SELECT statements.
        /// </summary>
        public DataSet LoadSchema(string databaseInstanceName,Bridevel.Data.AdditionalRelatedColumn[] additionalRelatedColumns)
        {
            DataSet dataSet = new DataSet();
            this.databaseInstanceName = databaseInstanceName;
            // Save rejects any dataset whose name is not BRIDEVEL_SYNC, so this name must stay in
            // step with that check.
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

        public DataSet Load(string databaseInstanceName, Bridevel.Data.AdditionalRelatedColumn[] additionalRelatedColumns, params
       object[] keyValues)
        {
            // Make sure we actually have some parameters. The Track query will
            // not pass us any params.
            bool noDataFilter = false;
            // With no arguments the filter stays on, so only the newest unprocessed entry is
            // returned. For example, Load() gives one row, Load(5, 10) gives every unprocessed
            // entry in C_ID order, and Load(-1, 10) gives one row again.
            if (keyValues.Length != 0)
            {
                try
                {
                    // A first argument of -1 resets it to 0 and keeps the filter on the latest entry.
                    if (Convert.ToInt32(keyValues[0]) == -1)
                    {
                        noDataFilter = false;
                        keyValues[0] = 0;
                    }
                    else
                    {
                        noDataFilter = true;
                    }
                }
                catch
                {
                    // A first argument that Convert.ToInt32 rejects, such as "abc", also selects
                    // the full unfiltered list.
                    noDataFilter = true;
                }
            }
            // Two separate copies of the schema are used. maxSet takes only the max-id result, so
            // dataSet holds nothing but the rows returned.
            DataSet dataSet = LoadSchema(databaseInstanceName, additionalRelatedColumns);
            DataSet maxSet = LoadSchema(databaseInstanceName, additionalRelatedColumns);
            // Holds the largest unprocessed C_ID as text, read from the KEY_DATA alias. It stays
            // empty when the filter is off.
            string newMaxDateTime = "";
            // Used only when the filter is off: it selects every unprocessed entry, lowest C_ID
            // first, shaped like the BRIDEVEL_SYNC columns.
            string getMaxRows = "select 'VMFG' as DATASPACE_NAME, 'COR_OUTBOX_ENTRY' AS TABLE_NAME, 'INSERT' AS SYNC_COMMAND, C_CREATED_DATE_TIME AS SYNC_DATE, 'C_ID' AS KEY_COLUMNS, C_ID AS KEY_DATA  from VMFG.COR_OUTBOX_ENTRY WHERE C_WAS_PROCESSED = 0 order by C_ID ";
            if (!noDataFilter)
            {
                using (Query query = (new Query(Dbms.GetInstanceInfo(this.databaseInstanceName))))
                {
                    query.Prepare("select MAX(C_ID) AS KEY_DATA from VMFG.COR_OUTBOX_ENTRY WHERE C_WAS_PROCESSED = 0");
                    // With exactly two load arguments, the fill receives 0 and 1000 as extra
                    // values. MAX returns a single row either way, so the chosen id does not
                    // change.
                    if (keyValues.Length == 2)
                        query.FillDataSet(maxSet, "BRIDEVEL_SYNC", 0, 1000);
                    else
                        query.FillDataSet(maxSet, "BRIDEVEL_SYNC");
                    maxSet.AcceptChanges();
                }
                // Sorting by KEY_DATA descending and leaving the loop after the first row picks
                // the top value. With no rows, the value stays empty.
                System.Data.DataRow[] rows = maxSet.Tables[0].Select("", "KEY_DATA DESC");
                for (int i = 0; i < rows.Length; i++)
                {
                    DataRow row = rows[i] as Bridevel.Data.DataRow;
                    newMaxDateTime = row.ToString("KEY_DATA");
                    break;
                }
            }
            using (Query query = (new Query(Dbms.GetInstanceInfo(this.databaseInstanceName))))
            {
                // Filtered path: reloads only the entry whose C_ID equals the max found above, so
                // the result has at most one row.
                if (!noDataFilter)
                {
                    query.Prepare("select 'VMFG' as DATASPACE_NAME, 'COR_OUTBOX_ENTRY' AS TABLE_NAME, 'INSERT' AS SYNC_COMMAND, C_CREATED_DATE_TIME AS SYNC_DATE, 'C_ID' AS KEY_COLUMNS, C_ID AS KEY_DATA  from VMFG.COR_OUTBOX_ENTRY WHERE C_WAS_PROCESSED = 0 and C_ID = ?");
                    query.Parameters[0] = newMaxDateTime;
                }
                else
                {
                    query.Prepare(getMaxRows);
                }
                query.FillDataSet(dataSet, "BRIDEVEL_SYNC");
                // Accepting the loaded rows marks them unchanged, so in Save only the rows the
                // caller later deletes count, and their original KEY_DATA is still readable.
                dataSet.AcceptChanges();
            }
            return dataSet;
        }

        public DataSet LoadByIdentity(string databaseInstanceName, Bridevel.Data.AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity)
        {
            throw new NotSupportedException();
        }

        public DataSet Find(string databaseInstanceName,Bridevel.Data.AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
        {
            throw new NotSupportedException();
        }

        public bool Exists(string databaseInstanceName, params object[] keyValues)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Stream-based load and save are not offered; only the database-backed Load and
        /// Save(string, DataSet) do any work.
        /// </summary>
        public DataSet Load(Stream stream,string databaseInstanceName, Bridevel.Data.AdditionalRelatedColumn[] additionalRelatedColumns, params
       object[] keyValues)
        {
            throw new NotSupportedException();
        }

        public void Save(string databaseInstanceName, Stream stream, DataSet dataSet)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deleting a row acts as its acknowledgement. For example, if ids 7 and 8 were loaded and
        /// only 8 was deleted, C_ID 8 gets C_WAS_PROCESSED = 1 and 7 stays for the next Load.
        /// </summary>
        public DataSet Save(string databaseInstanceName,DataSet dataSet)
        {
            this.databaseInstanceName = databaseInstanceName;
            Updater u = new Updater(Dbms.GetInstanceInfo(this.databaseInstanceName), "VMFG", "COR_OUTBOX_ENTRY");
            if (dataSet.DataSetName != "BRIDEVEL_SYNC")
                throw new Exception("Invalid dataset sent to Sync.Save()");
            try
            {
                u.Prepare("update COR_OUTBOX_ENTRY set C_WAS_PROCESSED = 1 where C_ID = ?");
                foreach (Bridevel.Data.DataRow row in dataSet.Tables["BRIDEVEL_SYNC"].Rows)
                {
                    // Added and modified rows are ignored. ToOrigString reads the original value,
                    // which a deleted row still holds, and empty keys are skipped.
                    if (row.IsDeleted && row.ToOrigString("KEY_DATA").Length > 0)
                    {
                        u.Parameters[0] = row.ToOrigString("KEY_DATA");
                        u.Execute();
                    }
                }
            }
            catch 
            {
                throw new Bridevel.DataLogic.UserException(this, "Sync_CannotDeleteEvents", "BRIDEVEL_SYNC");
            }
            finally
            {
                u.Close();
                u.Dispose();
            }
            // Accepting changes removes the deleted rows from the set, so the caller gets back
            // only the rows it kept.
            dataSet.AcceptChanges();
            return dataSet;
        }

        /// <summary>
        /// Returns an empty array without querying.
        /// </summary>
        public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
        {
            return new object[] { };
        }

        /// <summary>
        /// Returns null without querying, ignoring the data set it is given.
        /// </summary>
        public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters,
       DataSet dataSet)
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
        public void SaveBod(string databaseInstanceName, Bridevel.Data.DataSet dataSet, SeldaDexAttribute[] bodAttributes)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
