/*
 * Builds a one-table DataSet named BRIDEVEL_SYNC, fills it from VMFG.BRIDEVEL_SYNC, and writes
 * added and deleted rows back to that table. LoadSchema stores the instance name in a field, and
 * Load calls LoadSchema first so that field is set before the database lookup. Save checks the
 * DataSet's name, then walks the rows once to insert new rows and delete keyed ones. A second pass
 * deletes rows whose key data was empty. Any failure is rethrown as a UserException, and
 * QueryRelatedData and QueryData return an empty array and null.
 */
using System;
using System.Data.OleDb;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Summary description for SyncDataDocument.
    /// </summary>
    internal partial class SyncDataDocument : IDataDocument
    {
        /// <summary>
        /// Set by both LoadSchema and Save; Load reads it instead of its own parameter, so Load
        /// depends on the LoadSchema call that comes before it.
        /// </summary>
        private string databaseInstanceName;

        /// <remarks/>
        public SyncDataDocument()
        {
        }

        // ******************************************************
        // IDataDocument Members
        // ******************************************************
        /// <remarks/>
        public DataSet LoadSchema(string databaseInstanceName,
							  AdditionalRelatedColumn[] additionalRelatedColumns)
		{
			DataSet dataSet = new DataSet();

			// Save these values for internal use later
			this.databaseInstanceName = databaseInstanceName;
			
			// Save rejects any DataSet whose name differs, so this name and the check in Save must
			// stay the same.
			dataSet.DataSetName = "BRIDEVEL_SYNC";

			DataTable syncTable = new DataTable("BRIDEVEL_SYNC");
			syncTable.Columns.Add(new DataColumn("DATASPACE_NAME", typeof(string)));
			syncTable.Columns.Add(new DataColumn("TABLE_NAME", typeof(string)));
			syncTable.Columns.Add(new DataColumn("SYNC_COMMAND", typeof(string)));
			// The value a caller puts here is never written; Save stores DateTime.Now instead.
			syncTable.Columns.Add(new DataColumn("SYNC_DATE", typeof(DateTime)));
			syncTable.Columns.Add(new DataColumn("KEY_COLUMNS", typeof(string)));
			syncTable.Columns.Add(new DataColumn("KEY_DATA", typeof(string)));
			dataSet.Tables.Add(syncTable);

			return dataSet;
		}

        /// <remarks/>
        public DataSet Load(string databaseInstanceName,
						AdditionalRelatedColumn[] additionalRelatedColumns,
						params object[] keyValues)
		{
			DataSet dataSet = LoadSchema(databaseInstanceName, additionalRelatedColumns);

			Instance instanceInfo = Dbms.GetInstanceInfo(this.databaseInstanceName);
            using (Query query = new Query(instanceInfo))
            {
                query.Prepare("select * from VMFG.BRIDEVEL_SYNC");
                // Exactly two key values are cast to int and passed to FillDataSet; a cast throws
                // if either is not a boxed int. Any other count, including none, uses the overload
                // without extra arguments.
                if (keyValues.Length == 2)
                {
                    query.FillDataSet(dataSet, "BRIDEVEL_SYNC", (int)keyValues[0], (int)keyValues[1]);
                }
                else
                {
                    query.FillDataSet(dataSet, "BRIDEVEL_SYNC");
                }
                // Marks the loaded rows unchanged, so a later Save acts only on rows added or
                // deleted after loading.
                dataSet.AcceptChanges();
            }

			return dataSet;
		}

        /// <remarks/>
        public DataSet Save(string databaseInstanceName, DataSet dataSet)
        {

            // Save this value so we can get at the database instance name from
            // other methods
            this.databaseInstanceName = databaseInstanceName;

            Instance instanceInfo = Dbms.GetInstanceInfo(this.databaseInstanceName);

            Updater updater = new Updater(instanceInfo, "VMFG", "BRIDEVEL_SYNC");

            bool deletedNullKey = false;

            // Runs before any row is processed, so a wrong DataSet writes nothing.
            if (dataSet.DataSetName != "BRIDEVEL_SYNC")
            {
                throw new Exception("Invalid dataset sent to Sync.Save()");
            }

            try
            {
                foreach (DataRow row in dataSet.Tables["BRIDEVEL_SYNC"].Rows)
                {
                    if (row.IsDeleted)
                    {
                        updater.Prepare("delete from BRIDEVEL_SYNC where TABLE_NAME\t = ? " +
                                        "and SYNC_COMMAND = ? and KEY_COLUMNS = ? and KEY_DATA = ?");
                        // In SQL, "KEY_DATA = ?" never matches a NULL column, so deleted rows with
                        // empty key data are left for the second pass, which uses "is null".
                        if (row.ToOrigString("KEY_DATA").Length == 0)
                        {
                            deletedNullKey = true;
                        }
                        else
                        {                            
                            updater.Parameters[0] = row.ToOrigString("TABLE_NAME");
                            updater.Parameters[1] = row.ToOrigString("SYNC_COMMAND");
                            updater.Parameters[2] = row.ToOrigString("KEY_COLUMNS");
                            updater.Parameters[3] = row.ToOrigString("KEY_DATA");
                            updater.Execute();
                        }
                    }
                    else if (row.IsNew)
                    {
                        // Rows that are only modified match neither branch and produce no
                        // statement.
                        updater.Prepare("insert into BRIDEVEL_SYNC (DATASPACE_NAME, TABLE_NAME, SYNC_COMMAND, " +
                                        "SYNC_DATE, KEY_COLUMNS, KEY_DATA) values (?, ?, ?, ?, ?, ?)");
                        // The dataspace is fixed to "VMFG" whatever the row holds.
                        updater.Parameters[0] = "VMFG";
                        updater.Parameters[1] = row.ToString("TABLE_NAME");
                        updater.Parameters[2] = row.ToString("SYNC_COMMAND");
                        updater.Parameters[3] = DateTime.Now;
                        updater.Parameters[4] = row.ToString("KEY_COLUMNS");
                        updater.Parameters[5] = row.ToString("KEY_DATA");                       
                        updater.Execute();
                    }
                }

                // This second pass runs once per save, and only if at least one deleted row had
                // empty key data. It then goes through the deleted rows with empty key data again.
                if (deletedNullKey)
                {
                    // Prepared once before the loop because every matching row uses the same
                    // statement with three parameters.
                    updater.Prepare("delete from BRIDEVEL_SYNC where TABLE_NAME = ? " +
                                    "and SYNC_COMMAND = ? and KEY_COLUMNS = ? AND KEY_DATA is null");
                    foreach (DataRow row in dataSet.Tables[TableNames.BRIDEVEL_SYNC].Rows)
                    {
                        if (row.IsDeleted && row.ToOrigString("KEY_DATA").Length == 0)
                        {
                            updater.Parameters[0] = row.ToOrigString("TABLE_NAME");
                            updater.Parameters[1] = row.ToOrigString("SYNC_COMMAND");
                            updater.Parameters[2] = row.ToOrigString("KEY_COLUMNS");
                            updater.Execute();
                        }
                    }
                }
            }
            catch
            {
                // Any failure in either pass, inserts included, becomes this one error about
                // deleting events, and the original exception is not attached.
                throw new UserException(this, Errors.Sync_CannotDeleteEvents, new object[] { TableNames.BRIDEVEL_SYNC });
            }
            finally
            {
                // Runs on success and on failure, so the updater is closed and disposed either
                // way.
                updater.Close();
                updater.Dispose();
            }

            // Reached only when every statement succeeded; deleted rows drop out and new rows
            // become unchanged, so saving the same DataSet again writes nothing.
            dataSet.AcceptChanges();

            return dataSet;
        }

        /// <remarks/>
        public object[] QueryRelatedData(string databaseInstanceName,
                                         string tableName,
                                         string sqlCommand,
                                         string additionalWhereClause,
                                         object[] parameters)
        {
            // Returns an empty array whatever the arguments are.
            return new object[0];
        }

        /// <remarks/>
        public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
        {
            return null;
        }
    }
}
