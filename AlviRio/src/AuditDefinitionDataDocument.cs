/*
 * Loads the audit settings of every database instance that a role and domain can reach into an
 * editable three-level dataset, and saves edits back as audit definition rows and generated audit
 * triggers. Load asks the login-context tables for instance names and opens each instance with the
 * given credentials. It then builds INSTANCE, TABLE and AUDIT_DEFINITION rows from column metadata
 * and any stored definitions, and totals the tracked counts. Save writes the modified definition
 * rows per instance; for instances with changes it calls WriteTriggers, which rebuilds the
 * user-context procedure and function and calls WriteTrigger for each changed table and action.
 * WriteTrigger puts the key rows and tracked rows in fields that DeclareList, ColumnList,
 * FetchList, KeyQuery and ColumnStmts all read, so those builders must number their positional
 * variables the same way. The instance field filled by Save chooses SQL Server or Oracle syntax
 * throughout, so the trigger methods depend on Save having set it.
 */
using System;
using System.Linq;
using System.IO;

using Bridevel;

using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace AlviRio
{
    /// <summary>
    /// Working state for trigger generation lives in fields rather than parameters, so two
    /// overlapping Save calls on one object would overwrite each other's key rows, column rows and
    /// DBMS info.
    /// </summary>
    class AuditDefinitionDataDocument : IDataDocument
    {
        /// <summary>
        /// Connection name last given to LoadSchema or Save. Load runs its login-context query on
        /// it, and Save reads the DBMS info of it.
        /// </summary>
        private string databaseInstanceName;
        /// <summary>
        /// Oracle trigger-name abbreviation for the table being processed. An empty string means it
        /// has not been computed yet, and WriteTriggers resets it before each table.
        /// </summary>
        private string abbrevTrigTableName = "";
        /// <summary>
        /// Key columns (COLUMN_NAME, DATA_TYPE, NUMERIC_SCALE) of the table whose trigger is being
        /// composed, as returned by GetPrimaryKeys. It is null when the table has no key columns.
        /// </summary>
        private Bridevel.Data.DataRow[] pkRows = null;
        /// <summary>
        /// Tracked column rows for the current table and action, each carrying COLUMN_NAME and the
        /// three-letter COLUMN_TYPE code. WriteTrigger sets this before any text builder runs.
        /// </summary>
        private System.Data.DataRow[] auditDefRows = null;
        /// <summary>
        /// DBMS info of the instance named in Save's argument. Its DbmsType is applied to the
        /// triggers of every instance row in the dataset; it is not looked up per instance.
        /// </summary>
        private Instance instance = null;

        #region IDataDocument Members

        /// <summary>
        /// Browsing is not supported; rows come only from Load.
        /// </summary>
        public DataSet Browse(string databaseInstanceName, string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the three-level schema: INSTANCE, then TABLE (by INSTANCE_NAME), then
        /// AUDIT_DEFINITION (by INSTANCE_NAME and TABLE_NAME). Load and Save rely on the relation
        /// names "TABLE" and "AUDIT_DEFINITION" to total the counts.
        /// </summary>
        public DataSet LoadSchema(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns)
        {
            // Create the dataset
            DataSet dataSet = new DataSet();
            // Stored so that Load's first query runs on this connection. LoadSchema itself adds no
            // rows.
            this.databaseInstanceName = databaseInstanceName;

            // Create the BRIDEVEL_AUDIT_DEFINITION dataset
            dataSet.DataSetName = "BRIDEVEL_AUDIT_DEFINITION";
            // Add the INSTANCE table

            Bridevel.Data.DataTable dataTable = new Bridevel.Data.DataTable("INSTANCE");
            // AUDIT_REPORT_TIMES reflects whether the report marker row exists. The two totals are
            // computed by Load and recomputed by Save after writing.
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("INSTANCE_NAME", typeof(string)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("AUDIT_REPORT_TIMES", typeof(bool)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("TOTAL_TABLES_TRACKED", typeof(int)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("TOTAL_COLUMNS_TRACKED", typeof(int)));
            dataSet.Tables.Add(dataTable);

            // One row per instance and table. TABLE_NAME holds the combined DATASPACE_TABLE form,
            // and the total counts the tracked child columns.
            dataTable = new Bridevel.Data.DataTable("TABLE");
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("INSTANCE_NAME", typeof(string)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("TABLE_NAME", typeof(string)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("TOTAL_COLUMNS_TRACKED", typeof(int)));
            dataSet.Tables.Add(dataTable);

            // One row per candidate column. COLUMN_TYPE holds a three-letter code rather than the
            // raw type, and TRACK with the three FOR_ flags are the values a user edits.
            dataTable = new Bridevel.Data.DataTable("AUDIT_DEFINITION");
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("INSTANCE_NAME", typeof(string)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("TABLE_NAME", typeof(string)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("COLUMN_NAME", typeof(string)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("COLUMN_TYPE", typeof(string)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("PRIMARY_KEY", typeof(bool)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("MAX_LENGTH", typeof(int)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("NUMERIC_PREC", typeof(int)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("NUMERIC_SCALE", typeof(int)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("DESCRIPTION", typeof(string)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("TRACK", typeof(bool)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("FOR_INSERT", typeof(bool)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("FOR_UPDATE", typeof(bool)));
            dataTable.Columns.Add(new Bridevel.Data.DataColumn("FOR_DELETE", typeof(bool)));
            dataSet.Tables.Add(dataTable);

            // Create the relation on which the master table relates to the tables
            dataSet.Relations.Add("TABLE", dataSet.Tables["INSTANCE"].Columns["INSTANCE_NAME"], dataSet.Tables["TABLE"].Columns["INSTANCE_NAME"]);            
            // The child relation joins on both instance and table name. A table name that exists
            // in two instances therefore keeps separate children under each.
            dataSet.Relations.Add("AUDIT_DEFINITION", new System.Data.DataColumn[] { dataSet.Tables["TABLE"].Columns["INSTANCE_NAME"], dataSet.Tables["TABLE"].Columns["TABLE_NAME"] },
                                                      new System.Data.DataColumn[] { dataSet.Tables["AUDIT_DEFINITION"].Columns["INSTANCE_NAME"], dataSet.Tables["AUDIT_DEFINITION"].Columns["TABLE_NAME"] });

            // The dataset is returned without rows; Load fills it.
            return dataSet;
        }

        /// <summary>
        /// keyValues are role, domain, user name and password, in that order. Missing ones stay
        /// empty.
        /// </summary>
        public DataSet Load(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
        {
            // Create the dataset
            DataSet dataSet = this.LoadSchema(databaseInstanceName, additionalRelatedColumns);

            // Cast to the library's DataTable, whose rows offer the typed accessors used below.
            DataTable auditDefTable = (DataTable)dataSet.Tables["AUDIT_DEFINITION"];

            // Stays empty if the login-context query returns nothing. In that case no INSTANCE
            // rows are created and Load returns an empty dataset.
            String[] insts = new String[0];
            string username = "";
            string upassword = "";
            string userRole = "";
            string domainName = "";
            string dbSelectWhere = "";

            // Each value is optional. Example: keyValues of ("AUDITOR", "MAIN") set role and
            // domain, while user name and password stay "" when passed to OpenLocal.
            if (keyValues.Length > 0)
                userRole = DataRow.ConvertToString(keyValues[0]);
            if (keyValues.Length > 1)
                domainName = DataRow.ConvertToString(keyValues[1]);
            if (keyValues.Length > 2)
                username = DataRow.ConvertToString(keyValues[2]);
            if (keyValues.Length > 3)
                upassword = DataRow.ConvertToString(keyValues[3]);

            DataTable instTable = (DataTable)dataSet.Tables["INSTANCE"];
            DataTable tableTable = (DataTable)dataSet.Tables["TABLE"];
            try
            {
                Bridevel.Data.DataSet dataSet2 = new Bridevel.Data.DataSet();
                // This query runs on the connection given to Load, not on each target instance.
                using (Query query = Dbms.Query(this.databaseInstanceName))
                {
                    if (dbSelectWhere.Length > 0)
                        dbSelectWhere = " and INSTANCE_NAME in (" + dbSelectWhere + ")";
                    // Instance names are found by joining the login row for the role and domain to
                    // its context instances. They are limited to instance types in a fixed list
                    // and sorted by name. The parameters are positional: role first, domain
                    // second.
                    query.Prepare("NATIVE_SYNTAX:select C.INSTANCE_NAME from BRIDEVEL_LOGIN_CONTEXT L, BRIDEVEL_CONTEXT_INSTANCE C where L.ROLE_NAME = ? and L.DOMAIN_NAME = ? " +
                                    "and L.ROLE_NAME = C.ROLE_NAME and L.DOMAIN_NAME = C.DOMAIN_NAME " +
                                    "and C.INSTANCE_NAME in " +
                                    " (select instance_name from BRIDEVEL_DATABASE_INSTANCE where INSTANCE_TYPE IN ('BRIDEVEL', 'VFIN', 'VTA'))"
                                    + dbSelectWhere +
                                    " order by C.INSTANCE_NAME");
                    query.Parameters[0] = userRole;
                    query.Parameters[1] = domainName;
                    query.FillDataSet(dataSet2, "DATABASE_INSTANCE");
                    // The names are copied into an array, so the loop below runs after this query
                    // has been disposed.
                    insts = new String[dataSet2.Tables["DATABASE_INSTANCE"].Rows.Count];
                    for (int i = 0; i < dataSet2.Tables["DATABASE_INSTANCE"].Rows.Count; i++)
                        insts[i] = dataSet2.Tables[0].Rows[i]["INSTANCE_NAME"].ToString();
                }

                // Create "INSTANCE" data rows for every database instance returned from query
                foreach (string dbInstanceName in insts)
                {
                    // Blank instance names are skipped.
                    if (dbInstanceName.Length == 0)
                        continue;
                    // When a login instance group is set, the connection name is the group plus a
                    // colon plus the instance. Rows still store only the bare instance name.
                    string inst = (BusinessObject.LoginInstanceGroup.Length > 0 ? BusinessObject.LoginInstanceGroup + ":" + dbInstanceName : dbInstanceName);
                    try
                    {
                        // Instances that cannot be opened with these credentials are silently left
                        // out of the result.
                        Dbms.OpenLocal(inst, username, upassword); ;
                    }
                    catch
                    {
                        // No INSTANCE row is added, so nothing from this instance reaches the
                        // dataset or a later Save.
                        continue;
                    }
                    // Rows store the bare instance name, which is what the relations and Save's
                    // filters match on. Only connections use the grouped name.
                    DataRow instRow = (DataRow)instTable.NewRow();
                    instRow["INSTANCE_NAME"] = dbInstanceName;
                    instTable.Rows.Add(instRow);

                    // Query source database entities that belong to the tracked audit entities and data objects
                    using (Query query = Dbms.Query(inst))
                    {
                        // Candidate columns are documented, non-binary columns of tables that have
                        // no SQL_COMMAND. They are ordered so that all columns of one table arrive
                        // together.
                        query.Prepare("NATIVE_SYNTAX:select C.DATASPACE_NAME, C.TABLE_NAME, C.COLUMN_NAME, C.PRIMARY_KEY, C.DATA_TYPE, C.MAX_LENGTH, C.NUMERIC_PREC, C.NUMERIC_SCALE, C.DOCUMENTATION from BRIDEVEL_COLUMN C, BRIDEVEL_TABLE T " +
                            "where C.DATASPACE_NAME = T.DATASPACE_NAME and C.TABLE_NAME = T.TABLE_NAME and SQL_COMMAND IS NULL and C.DOCUMENTATION IS NOT NULL and DATA_TYPE <> N'BINARY' order by C.DATASPACE_NAME, C.TABLE_NAME, " +
                            "C.COLUMN_NAME");
                        // Each row read is one candidate column of this instance.
                        query.Execute();
                        while (query.Read())
                        {
                            // The dataset uses DATASPACE_TABLE as the table name. GetDataspaceName
                            // and GetTableShortName split it back apart.
                            string tableName = query.ToString("DATASPACE_NAME") + "_" + query.ToString("TABLE_NAME");
                            // Find-or-create of the parent TABLE row. Example: three columns of
                            // AP_VENDOR produce one TABLE row and three AUDIT_DEFINITION rows,
                            // because the second and third lookups find the row the first one
                            // added.
                            DataRow tableRow = tableTable.SelectRow(DataTable.FormatExpression("INSTANCE_NAME = '{0}' and TABLE_NAME = '{1}'", dbInstanceName, tableName));
                            if (tableRow == null)
                            {
                                // The new TABLE row's total is filled in only after every instance
                                // has been read.
                                tableRow = (DataRow)tableTable.NewRow();
                                tableRow["INSTANCE_NAME"] = dbInstanceName;
                                tableRow["TABLE_NAME"] = tableName;
                                tableTable.Rows.Add(tableRow);
                            }
                            DataRow dataRow = (DataRow)auditDefTable.NewRow();
                            dataRow["INSTANCE_NAME"] = dbInstanceName;
                            dataRow["TABLE_NAME"] = tableName;
                            dataRow["COLUMN_NAME"] = query["COLUMN_NAME"];
                            // The type is stored as a code. Example: DECIMAL becomes DEC and TEXT
                            // becomes STR; a type with no match is stored as it came.
                            dataRow["COLUMN_TYPE"] = TranslateColumnType(query.ToString("DATA_TYPE"));
                            dataRow["PRIMARY_KEY"] = query["PRIMARY_KEY"];
                            dataRow["MAX_LENGTH"] = query["MAX_LENGTH"];
                            dataRow["NUMERIC_PREC"] = query["NUMERIC_PREC"];
                            dataRow["NUMERIC_SCALE"] = query["NUMERIC_SCALE"];
                            // DOCUMENTATION cannot be null here, since the query filters those
                            // columns out.
                            dataRow["DESCRIPTION"] = query["DOCUMENTATION"];
                            // Lookup column in database audit defintion table to mark flags if previously tracked
                            using (Query auditDefQuery = Dbms.Query(inst))
                            {
                                // This runs on the instance's own connection, so table and column
                                // name alone identify the definition row. The table name is in the
                                // combined DATASPACE_TABLE form, the same form Save writes.
                                auditDefQuery.Prepare("select FOR_INSERT, FOR_UPDATE, FOR_DELETE from BRIDEVEL.AUDIT_DEFINITION where TABLE_NAME = ? AND COLUMN_NAME = ?");
                                auditDefQuery.Parameters[0] = tableName;
                                auditDefQuery.Parameters[1] = query["COLUMN_NAME"];
                                auditDefQuery.Execute();
                                // When a definition exists, its stored flags decide the row's
                                // state.
                                if (auditDefQuery.Read())
                                {
                                    // TRACK is derived. A column is tracked when any of its three
                                    // action flags is set.
                                    dataRow["TRACK"] = (auditDefQuery.ToBoolean("FOR_INSERT") || auditDefQuery.ToBoolean("FOR_UPDATE") || auditDefQuery.ToBoolean("FOR_DELETE") ? true : false);
                                    // The stored flags are copied as they are; TRACK above is
                                    // computed from them.
                                    dataRow["FOR_INSERT"] = auditDefQuery["FOR_INSERT"];
                                    dataRow["FOR_UPDATE"] = auditDefQuery["FOR_UPDATE"];
                                    dataRow["FOR_DELETE"] = auditDefQuery["FOR_DELETE"];
                                }
                                else
                                {
                                    // With no stored definition, the column starts untracked with
                                    // every flag off.
                                    dataRow["TRACK"] = false;
                                    dataRow["FOR_INSERT"] = false;
                                    dataRow["FOR_UPDATE"] = false;
                                    dataRow["FOR_DELETE"] = false;
                                }
                            }
                            // The row is added after its flags are set. Its TABLE parent already
                            // exists from the lookup above.
                            auditDefTable.Rows.Add(dataRow);
                        }
                    }

                    // The report-times option is stored as a marker row whose table and column are
                    // both "AuditDataReport.rpx".
                    using (Query auditDefQuery = Dbms.Query(inst))
                    {
                        // Only the presence of the marker row sets AUDIT_REPORT_TIMES; no value in
                        // it is read.
                        auditDefQuery.Prepare("select COLUMN_NAME from BRIDEVEL.AUDIT_DEFINITION where TABLE_NAME = ? AND COLUMN_NAME = ?");
                        auditDefQuery.Parameters[0] = "AuditDataReport.rpx";
                        auditDefQuery.Parameters[1] = "AuditDataReport.rpx";
                        auditDefQuery.Execute();
                        // True when the marker row is found, false otherwise.
                        instRow["AUDIT_REPORT_TIMES"] = (auditDefQuery.Read() ? true : false);
                    }

                }

                // Update counts of tracked columns and tracked tables
                foreach (DataRow instRow in dataSet.Tables["INSTANCE"].Rows)
                {
                    // Every TABLE row is recomputed on each pass of the outer loop, so the result
                    // does not depend on how many instances there are. Sum adds TRACK as 0 or 1.
                    // Example: columns tracked true, false, true give 2.
                    foreach (DataRow tableRow in dataSet.Tables["TABLE"].Rows)
                    {
                        tableRow["TOTAL_COLUMNS_TRACKED"] = tableRow.GetChildRows("AUDIT_DEFINITION").Sum(row => row.ToInt32("TRACK"));
                    }
                    // Reads the table totals written just above, so it must follow the inner loop.
                    // Example: two tables with 2 and 0 tracked columns give 2 columns here, and 1
                    // table on the next line.
                    instRow["TOTAL_COLUMNS_TRACKED"] = instRow.GetChildRows("TABLE").Sum(row => row.ToInt32("TOTAL_COLUMNS_TRACKED"));
                    // This counts tables with at least one tracked column.
                    instRow["TOTAL_TABLES_TRACKED"] = instRow.GetChildRows("TABLE").Count(row => row.ToInt32("TOTAL_COLUMNS_TRACKED") > 0);
                }

                // This clears row states so that later edits are the only changes Save sees.
                dataSet.AcceptChanges();

                // All rows are in the Unchanged state when returned.
                return dataSet;
            }
            catch (System.Exception ex)
            {
                // Any failure propagates to the caller, and no partly filled dataset is returned.
                throw ex;
            }
        }

        /// <summary>
        /// Loading by record identity is not supported.
        /// </summary>
        public DataSet LoadByIdentity(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, string recordIdentity)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Find, Exists and the stream-based Load and Save below are not supported and throw.
        /// </summary>
        public DataSet Find(string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
        {
            throw new NotSupportedException();
        }

        public bool Exists(string databaseInstanceName, params object[] keyValues)
        {
            throw new NotSupportedException();
        }
        public DataSet Load(Stream stream, string databaseInstanceName, AdditionalRelatedColumn[] additionalRelatedColumns, params object[] keyValues)
        {
            throw new NotSupportedException();
        }

        public void Save(string databaseInstanceName, Stream stream, DataSet dataSet)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Saves per instance. Modified definition rows are inserted, updated or deleted in
        /// BRIDEVEL_AUDIT_DEFINITION. Then, if that instance had changes, its triggers are
        /// regenerated. Finally the report marker row is toggled.
        /// </summary>
        public DataSet Save(string databaseInstanceName, DataSet dataSet)
        {
            // Kept for GetInstanceInfo below. The per-instance work uses the names stored in the
            // INSTANCE rows.
            this.databaseInstanceName = databaseInstanceName;

            // Only datasets built by LoadSchema carry this name.
            if (dataSet.DataSetName != "BRIDEVEL_AUDIT_DEFINITION")
                throw new Exception("Invalid dataset sent to AuditDefinition.Save()");

            // Reassigned for each definition row and for the marker write.
            Updater updater = null;
            // The modified rows are captured before AcceptChanges runs at the end. Only Modified
            // rows are used; Added rows are not saved.
            Bridevel.Data.DataTable auditDefModTable = (Bridevel.Data.DataTable)dataSet.Tables["AUDIT_DEFINITION"].GetChanges(System.Data.DataRowState.Modified);

            // Read before the HasChanges check, so the instance info is refreshed even when Save
            // returns early.
            this.instance = Dbms.GetInstanceInfo(this.databaseInstanceName);

            //Check if there are any changes to be saved
            if (!dataSet.HasChanges())
                return dataSet;

            try
            {
                // Prepare lookup query for previously tracked data objects          
                foreach (Bridevel.Data.DataRow instRow in ((Bridevel.Data.DataTable)dataSet.Tables["INSTANCE"]).Rows)
                {
                    // The bare name, used to filter rows in the dataset.
                    String dbInstanceName = instRow.ToString("INSTANCE_NAME");
                    // The connection name: the login instance group, a colon and the instance when
                    // a group is set, otherwise the instance alone.
                    string inst = (BusinessObject.LoginInstanceGroup.Length > 0 ? BusinessObject.LoginInstanceGroup + ":" + dbInstanceName : dbInstanceName);
                    // auditDefModTable is null when no row was Modified. In that case the code
                    // goes straight to the trigger and marker checks.
                    if (auditDefModTable != null && auditDefModTable.Rows.Count > 0)
                    {
                        // Takes only this instance's modified definition rows.
                        foreach (Bridevel.Data.DataRow dataRow in auditDefModTable.Select(DataTable.FormatExpression("INSTANCE_NAME = '{0}'", dbInstanceName), ""))
                        {
                            // A fresh updater on this instance's connection for each row. It is
                            // closed at the end of the row.
                            updater = Dbms.Updater(inst);

                            // The stored definition is checked so that the row can be updated,
                            // inserted or deleted as needed.
                            bool rowExists = false;
                            using (Query auditDefQuery = Dbms.Query(inst))
                            {
                                auditDefQuery.Prepare("select column_name from BRIDEVEL.AUDIT_DEFINITION where TABLE_NAME = ? AND COLUMN_NAME = ?");
                                auditDefQuery.Parameters[0] = dataRow["TABLE_NAME"];
                                auditDefQuery.Parameters[1] = dataRow["COLUMN_NAME"];
                                auditDefQuery.Execute();
                                rowExists = (auditDefQuery.Read() ? true : false);
                            }
                            // A tracked row whose flags are all false is neither written nor
                            // deleted.
                            if (dataRow.ToBoolean("TRACK"))
                            {
                                // With at least one flag set, an existing definition is updated
                                // and a missing one is inserted.
                                if (dataRow.ToBoolean("FOR_INSERT") || dataRow.ToBoolean("FOR_UPDATE") || dataRow.ToBoolean("FOR_DELETE"))
                                {
                                    if (rowExists)
                                    {
                                        String updSt = "";
                                        foreach (Bridevel.Data.DataColumn col in dataRow.Table.Columns)
                                        {
                                            // IsChangedValue compares the current value with the
                                            // loaded one. Example: if only FOR_UPDATE went from
                                            // false to true, the SET list becomes "set FOR_UPDATE
                                            // = 1".
                                            if (dataRow.IsChangedValue(col.ColumnName))
                                            {
                                                if (col.ColumnName == "FOR_INSERT"
                                                    || col.ColumnName == "FOR_UPDATE"
                                                    || col.ColumnName == "FOR_DELETE")
                                                {
                                                    // Only the changed flags go into the SET list,
                                                    // written as 0 or 1. Column names come from the
                                                    // fixed set checked above.
                                                    updSt += (updSt.Length > 0 ? ", " : "");
                                                    DataTable.FormatExpression(updSt += col.ColumnName + " = " + dataRow.ToInt16(col.ColumnName));
                                                }
                                            }
                                        }
                                        // Nothing is sent when no flag changed, for example when
                                        // only TRACK was edited while the flags already held their
                                        // values.
                                        if (updSt.Length > 0)
                                        {
                                            updSt = " set " + updSt;
                                            updater.Prepare("NATIVE_SYNTAX:update BRIDEVEL_AUDIT_DEFINITION " + updSt + " where TABLE_NAME = ? AND COLUMN_NAME = ?");
                                            updater.Parameters[0] = dataRow["TABLE_NAME"];
                                            updater.Parameters[1] = dataRow["COLUMN_NAME"];
                                            updater.Execute();
                                        }
                                    }
                                    else
                                    {
                                        // A new definition stores the table, the column, the type
                                        // code and the three flags as 0 or 1.
                                        updater.Prepare("NATIVE_SYNTAX:insert into BRIDEVEL_AUDIT_DEFINITION (TABLE_NAME, COLUMN_NAME, COLUMN_TYPE, FOR_INSERT, FOR_UPDATE, FOR_DELETE) values (?,?,?,?,?,?)");
                                        updater.Parameters[0] = dataRow.ToString("TABLE_NAME");
                                        updater.Parameters[1] = dataRow.ToString("COLUMN_NAME");
                                        updater.Parameters[2] = TranslateColumnType(dataRow.ToString("COLUMN_TYPE"));
                                        updater.Parameters[3] = dataRow.ToInt16("FOR_INSERT");
                                        updater.Parameters[4] = dataRow.ToInt16("FOR_UPDATE");
                                        updater.Parameters[5] = dataRow.ToInt16("FOR_DELETE");
                                        updater.Execute();
                                    }
                                }
                            }
                            else
                            {
                                // An untracked row removes the stored definition if there is one.
                                // With none stored, nothing is executed.
                                if (rowExists)
                                {
                                    updater.Prepare("NATIVE_SYNTAX:delete from BRIDEVEL_AUDIT_DEFINITION where TABLE_NAME = ? and COLUMN_NAME = ?");
                                    updater.Parameters[0] = dataRow.ToString("TABLE_NAME");
                                    updater.Parameters[1] = dataRow.ToString("COLUMN_NAME");
                                    updater.Execute();
                                }
                            }
                            // Closed per row; the next row takes a new updater.
                            updater.Close();
                        }
                    }
                    // This GetChanges counts every kind of change, not only Modified rows, and is
                    // filtered to this instance. Triggers are rebuilt only for instances with such
                    // changes.
                    if (dataSet.Tables["AUDIT_DEFINITION"].GetChanges() != null && dataSet.Tables["AUDIT_DEFINITION"].GetChanges().Select(DataTable.FormatExpression("INSTANCE_NAME = '{0}'", dbInstanceName)).Length > 0)
                    {
                        // Regeneration uses the full table, not just the changes. Each table's
                        // triggers must list every column that is still tracked.
                        WriteTriggers(dbInstanceName, (Bridevel.Data.DataTable)dataSet.Tables["AUDIT_DEFINITION"]);
                        // Runs after WriteTriggers has rebuilt FN_GET_USER_CONTEXT. On SQL Server
                        // it returns at once.
                        CompileOracleDeleteTriggers(dbInstanceName);
                    }

                    // The marker row is touched only when the report-times flag was edited.
                    if (instRow.IsChangedValue("AUDIT_REPORT_TIMES"))
                    {
                        // A new updater for the marker write, closed at the end of this block.
                        updater = Dbms.Updater(inst);
                        bool rowExists = false;
                        using (Query auditDefQuery = Dbms.Query(inst))
                        {
                            auditDefQuery.Prepare("select column_name from BRIDEVEL.AUDIT_DEFINITION where TABLE_NAME = ? AND COLUMN_NAME = ?");
                            auditDefQuery.Parameters[0] = "AuditDataReport.rpx";
                            auditDefQuery.Parameters[1] = "AuditDataReport.rpx";
                            auditDefQuery.Execute();
                            rowExists = (auditDefQuery.Read() ? true : false);
                        }
                        // Turning the option on inserts the marker only when it is absent, and
                        // turning it off deletes it only when present, so a save never adds a
                        // second marker row.
                        if (instRow.ToBoolean("AUDIT_REPORT_TIMES"))
                        {
                            if (!rowExists)
                            {
                                // The marker row carries only table and column name; its flags are
                                // left unset.
                                updater.Prepare("NATIVE_SYNTAX:insert into BRIDEVEL_AUDIT_DEFINITION (TABLE_NAME, COLUMN_NAME) values (?,?)");
                                updater.Parameters[0] = "AuditDataReport.rpx";
                                updater.Parameters[1] = "AuditDataReport.rpx";
                                updater.Execute();
                            }
                        }
                        else
                        {
                            if (rowExists)
                            {
                                updater.Prepare("NATIVE_SYNTAX:delete from BRIDEVEL_AUDIT_DEFINITION where TABLE_NAME = ? and COLUMN_NAME = ?");
                                updater.Parameters[0] = "AuditDataReport.rpx";
                                updater.Parameters[1] = "AuditDataReport.rpx";
                                updater.Execute();
                            }
                        }
                        updater.Close();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failure skips the totals and AcceptChanges below, so the dataset keeps its
                // pending changes and can be saved again.
                throw ex;
            }
            finally
            {
                // Only the last updater is disposed here. Earlier ones in the loop are closed
                // after use.
                if (updater != null)
                    updater.Dispose();
            }

            // Fill out totals
            foreach (Bridevel.Data.DataRow instRow in ((Bridevel.Data.DataTable)dataSet.Tables["INSTANCE"]).Rows)
            {
                // The same totals as in Load, so the counts match the flags just saved.
                foreach (Bridevel.Data.DataRow tableRow in ((Bridevel.Data.DataTable)dataSet.Tables["TABLE"]).Rows)
                {
                    tableRow["TOTAL_COLUMNS_TRACKED"] = tableRow.GetChildRows("AUDIT_DEFINITION").Sum(row => row.ToInt32("TRACK"));
                }
                instRow["TOTAL_COLUMNS_TRACKED"] = instRow.GetChildRows("TABLE").Sum(row => row.ToInt32("TOTAL_COLUMNS_TRACKED"));
                instRow["TOTAL_TABLES_TRACKED"] = instRow.GetChildRows("TABLE").Count(row => row.ToInt32("TOTAL_COLUMNS_TRACKED") > 0);
            }

            // Changes are accepted only after every instance has been written, so the next Save
            // sees only new edits.
            dataSet.AcceptChanges();

            return dataSet;
        }
        /// <summary>
        /// Regenerates triggers for one instance. It only touches tables that have pending changes
        /// in the dataset. The context procedure and function are rebuilt first, because the DELETE
        /// triggers call FN_GET_USER_CONTEXT.
        /// </summary>
        private void WriteTriggers(string instanceName, Bridevel.Data.DataTable auditDefTable)
        {
            // Get a list of applicable tables
            System.Data.DataRow[] tableRows = auditDefTable.DefaultView.ToTable(true, "INSTANCE_NAME", "TABLE_NAME").Select(DataTable.FormatExpression("INSTANCE_NAME = '{0}'", instanceName));

            // The context objects are created only if some column in this instance is audited for
            // delete. Otherwise they are dropped and not recreated.
            bool auditDeletesExist = auditDefTable.Select(DataTable.FormatExpression("INSTANCE_NAME = '{0}' AND FOR_DELETE = 1", instanceName)).Length > 0;
            // Both context objects are rebuilt before any trigger, so the DELETE triggers created
            // below compile against the current function.
            CreateContextSP(instanceName, auditDeletesExist);
            CreateContextFunc(instanceName, auditDeletesExist);

            // tableRows lists each distinct table of this instance once.
            foreach (System.Data.DataRow tableRow in tableRows)
            {
                // If table data has changed
                if (auditDefTable.GetChanges() != null && auditDefTable.GetChanges().Select(DataTable.FormatExpression("TABLE_NAME = '{0}'", tableRow["TABLE_NAME"].ToString())).Length > 0)
                {
                    // For each action, the tracked columns of this table whose flag is 1 are
                    // taken, sorted by COLUMN_NAME. This order fixes the variable numbering in the
                    // generated text.
                    System.Data.DataRow[] insertColumns = auditDefTable.DefaultView.ToTable(false, "FOR_INSERT", "INSTANCE_NAME", "TABLE_NAME", "COLUMN_NAME", "COLUMN_TYPE").
                    Select(DataTable.FormatExpression("INSTANCE_NAME = '{0}' AND TABLE_NAME = '{1}' AND FOR_INSERT = 1",
                        tableRow["INSTANCE_NAME"].ToString(), tableRow["TABLE_NAME"].ToString()), "COLUMN_NAME");

                    System.Data.DataRow[] updateColumns = auditDefTable.DefaultView.ToTable(false, "FOR_UPDATE", "INSTANCE_NAME", "TABLE_NAME", "COLUMN_NAME", "COLUMN_TYPE").
                        Select(DataTable.FormatExpression("INSTANCE_NAME = '{0}' AND TABLE_NAME = '{1}' AND FOR_UPDATE = 1",
                            tableRow["INSTANCE_NAME"].ToString(), tableRow["TABLE_NAME"].ToString()), "COLUMN_NAME");

                    // A column appears in one, two or all three lists, depending on its flags.
                    System.Data.DataRow[] deleteColumns = auditDefTable.DefaultView.ToTable(false, "FOR_DELETE", "INSTANCE_NAME", "TABLE_NAME", "COLUMN_NAME", "COLUMN_TYPE").
                        Select(DataTable.FormatExpression("INSTANCE_NAME = '{0}' AND TABLE_NAME = '{1}' AND FOR_DELETE = 1",
                            tableRow["INSTANCE_NAME"].ToString(), tableRow["TABLE_NAME"].ToString()), "COLUMN_NAME");

                    // This resets the cached Oracle abbreviation so that the three triggers of one
                    // table share it and it is never carried over to the next table.
                    this.abbrevTrigTableName = "";
                    // All three actions are rewritten for a changed table, even when only one
                    // action's flags changed.
                    WriteTrigger(instanceName, "INSERT", (string)tableRow["TABLE_NAME"], insertColumns);
                    WriteTrigger(instanceName, "UPDATE", (string)tableRow["TABLE_NAME"], updateColumns);
                    WriteTrigger(instanceName, "DELETE", (string)tableRow["TABLE_NAME"], deleteColumns);
                }
            }
        }

        /// <summary>
        /// Drops and recreates one trigger for one table and action. An empty or null column list
        /// leaves the trigger dropped. This is how turning off all columns for an action removes
        /// that trigger.
        /// </summary>
        private void WriteTrigger(string instanceName, string action, string tableName, System.Data.DataRow[] dataRows)
        {
            // One updater serves the drop and then the create. It is closed in between and
            // disposed in finally.
            Updater updater = Dbms.Updater((BusinessObject.LoginInstanceGroup.Length > 0 ? BusinessObject.LoginInstanceGroup + ":" + instanceName : instanceName));
            // The composed trigger text goes into element 0.
            string[] triggerSql = new string[24];
            string triggerName = "";
            string sqlAction = "";
            bool mixedTypes = false;
            int mixedFetchOffset = 0;

            // These fields are read by DeclareList, ColumnList, FetchList, KeyQuery and
            // ColumnStmts, so they must be set before the trigger text is composed.
            pkRows = GetPrimaryKeys(instanceName, tableName);
            auditDefRows = dataRows;

            try
            {
                // This throws if the table or any requested column is unknown in BRIDEVEL_COLUMN.
                // It runs before anything is dropped, so the existing trigger stays in place.
                VerifyAuditColumns(instanceName, tableName, dataRows);

                // Compose the trigger name
                if (this.instance.DbmsType == DbmsType.SqlServer)
                {
                    // SQL Server names keep the full table name. Example: UPDATE on AP_VENDOR
                    // gives UPDATE_AP_VENDOR_AUD.
                    triggerName = action + "_" + tableName + "_AUD";
                }
                else
                {
                    // Oracle trigger names are limited to 30 characters. The prefix and suffix add
                    // 8 (a 3-letter prefix, "_" and "_AUD"). Example: a 25-character table name
                    // gives 33, so the name is abbreviated.
                    if (tableName.Length + 8 > 30)
                    {
                        // Example: AP_PAYABLE_INVOICE_LINE has 23 characters, 31 with the
                        // additions, so it becomes AP_PYB_INVOICE_LN and the UPDATE trigger is
                        // named TBU_AP_PYB_INVOICE_LN_AUD.
                        if (this.abbrevTrigTableName == "")
                            this.abbrevTrigTableName = GetAbbrevTableName(tableName);
                        triggerName = "_" + this.abbrevTrigTableName + "_AUD";
                    }
                    else
                    {
                        triggerName = "_" + tableName + "_AUD";
                    }
                    // The prefixes are TAI for insert, TBU for update and TBD for delete.
                    // CompileOracleDeleteTriggers finds the delete triggers by the TBD prefix.
                    switch (action)
                    {
                        case "INSERT":
                            triggerName = "TAI" + triggerName;
                            break;
                        case "UPDATE":
                            triggerName = "TBU" + triggerName;
                            break;
                        case "DELETE":
                            triggerName = "TBD" + triggerName;
                            break;
                    }
                }

                // Compose the type of action to react to
                switch (action)
                {
                    // Insert triggers fire after the row is written on both systems.
                    case "INSERT":
                        sqlAction = "AFTER INSERT";
                        break;
                    case "UPDATE":
                        // SQL Server has no BEFORE triggers, so UPDATE and DELETE use FOR (after).
                        // Oracle uses BEFORE so the :O values are still available.
                        if (this.instance.DbmsType == DbmsType.SqlServer)
                            sqlAction = "FOR UPDATE";
                        else
                            sqlAction = "BEFORE UPDATE";
                        break;
                    case "DELETE":
                        if (this.instance.DbmsType == DbmsType.SqlServer)
                            sqlAction = "FOR DELETE";
                        else
                            sqlAction = "BEFORE DELETE";
                        break;
                }

                // Drop the trigger, ignore errors
                try
                {
                    // SQL Server drops the trigger only when sys.triggers lists its name, so a
                    // missing trigger raises no error.
                    if (this.instance.DbmsType == DbmsType.SqlServer)
                    {
                        updater.Prepare("NATIVE_SYNTAX:IF EXISTS(select NAME from sys.triggers where NAME = ?) DROP TRIGGER " + triggerName);
                        updater.Parameters[0] = triggerName;
                        updater.Execute();

                    }
                    else
                    {
                        // A PL/SQL block counts the name in USER_TRIGGERS and drops the trigger
                        // only when it is found.
                        updater.Prepare("NATIVE_SYNTAX:declare c number; begin select count(*) into c from USER_TRIGGERS where TRIGGER_NAME = '" + triggerName + "'; if c = 1 then execute immediate 'DROP TRIGGER " + triggerName + "'; end if; end;");
                        updater.Execute();
                    }
                }
                catch { }

                // Closing here ends the drop statement before the same updater prepares the
                // create.
                updater.Close();

                // If auditDefRows == null, which means that there are no columns to track, then we are done
                if (auditDefRows == null || auditDefRows.Length == 0)
                    return;

                if (this.instance.DbmsType == DbmsType.SqlServer)
                {
                    // Compose the SQL Server trigger text
                    String triggerTable = "";
                    switch (action)
                    {
                        case "INSERT":
                            // INSERT reads the new rows from the INSERTED pseudo-table.
                            triggerTable = "INSERTED";
                            break;
                        case "UPDATE":
                            // The old and new rows are paired on RECORD_IDENTITY. Each table is
                            // expected to have that column.
                            triggerTable = "INSERTED N, DELETED O WHERE N.RECORD_IDENTITY = O.RECORD_IDENTITY";
                            break;
                        case "DELETE":
                            // DELETE reads the old rows from the DELETED pseudo-table.
                            triggerTable = " DELETED";
                            break;
                    }

                    // The SQL Server trigger walks the affected rows with a cursor. For each row
                    // it fetches the key and tracked columns plus @RU and @RMU, sets @U and @K,
                    // inserts one audit row per logged value, and fetches again until
                    // @@fetch_status is -1. DeclareList strips its own trailing comma because it
                    // follows the comma after @RMU.
                    triggerSql[0] = "NATIVE_SYNTAX:CREATE TRIGGER " + triggerName + " ON " + tableName + " " + sqlAction + " AS" + Environment.NewLine +
                        " SET NOCOUNT ON" + Environment.NewLine +
                        " DECLARE @U NVARCHAR(20),@TB NVARCHAR(50),@D DATETIME,@K NVARCHAR(255),@A NVARCHAR(15),@RU NVARCHAR(20),@RMU NVARCHAR(20)," + DeclareList(action, mixedTypes,
                        out mixedFetchOffset) + Environment.NewLine +
                        " SELECT @TB='" + tableName + "',@D=GetDate(),@A='" + action + "'" + Environment.NewLine +
                        " DECLARE C1 CURSOR LOCAL FAST_FORWARD FOR" + Environment.NewLine +
                        "    SELECT " + ColumnList(action, mixedTypes, out mixedFetchOffset) + Environment.NewLine +
                        "    FROM " + triggerTable + Environment.NewLine +
                        " OPEN C1" + Environment.NewLine +
                        " FETCH C1 INTO " + FetchList(action, mixedTypes, out mixedFetchOffset) + Environment.NewLine +
                        " WHILE @@fetch_status<>-1" + Environment.NewLine +
                        " BEGIN " + Environment.NewLine +
                        GetUserStatement(action, instanceName) + Environment.NewLine +
                        KeyQuery(action, tableName) + ColumnStmts(action, tableName, mixedTypes, out mixedFetchOffset) + Environment.NewLine +
                        "    FETCH C1 INTO " + FetchList(action, mixedTypes, out mixedFetchOffset) + Environment.NewLine +
                        " END;" + Environment.NewLine +
                        " SET NOCOUNT OFF;";
                }
                else
                {
                    // Compose the Oracle trigger text
                    triggerSql[0] =
                        "NATIVE_SYNTAX:create or replace TRIGGER " + triggerName + " " + sqlAction + " ON " + tableName + " REFERENCING OLD AS O NEW AS N FOR EACH ROW " +
                        "DECLARE tb NVARCHAR2(80);c NVARCHAR2(80);oc NVARCHAR2(255);nc NVARCHAR2(255);a NVARCHAR2(15);k NVARCHAR2(255);d DATE;u NVARCHAR2(20); " +
                        "BEGIN tb:='" + tableName + "';a:='" + action + "';" + GetUserStatement(action, instanceName) + "d:=SYSDATE;" + KeyQuery(action, tableName) + ColumnStmts(action, tableName, mixedTypes, out mixedFetchOffset) + "END;";
                }

                // On Oracle this creates or replaces the trigger; the drop above has already
                // removed any old one.
                updater.Prepare(triggerSql[0]);
                updater.Execute();
            }
            catch (System.Exception ex)
            {
                // Errors from VerifyAuditColumns or from the create propagate to Save. Drop errors
                // were swallowed above.
                throw ex;
            }
            finally
            {
                // The updater is disposed whether the trigger was created or not.
                if (updater != null)
                    updater.Dispose();
            }
        }

        /// <summary>
        /// Builds the SQL Server DECLARE list of positional variables. The numbering must match
        /// FetchList and ColumnStmts exactly. Key columns are declared DECIMAL(22,0), while tracked
        /// numeric columns are declared DECIMAL(22,4), so fractional key values are not kept.
        /// </summary>
        private string DeclareList(string action, bool split, out int offset)
        {
            // offset is set to 0 and not changed.
            offset = 0;
            string declareList = "";
            // Slots are numbered from 1: key columns first, then tracked non-key columns, and on
            // UPDATE each column takes two consecutive slots. Example: key ID (INTEGER) and
            // tracked NAME (TEXT) on UPDATE give @1 and @2 as DECIMAL(22,0), then @3 and @4 as
            // NVARCHAR(255).
            int index = 1;
            string dataType;

            index = 1;
            if (pkRows != null)
            {
                foreach (Bridevel.Data.DataRow dataRow in pkRows)
                {
                    // Key rows hold the raw DATA_TYPE, so it is translated here.
                    dataType = TranslateColumnType(dataRow.ToString("DATA_TYPE"));
                    if (declareList != "")
                        declareList += Environment.NewLine;
                    // A code with no case appends no declaration but still uses a slot number, so
                    // later numbers stay aligned with FetchList.
                    switch (dataType)
                    {
                        case "STR":
                            declareList += "@" + index.ToString() + " NVARCHAR(255),";
                            break;
                        case "BIN":
                            declareList += "@" + index.ToString() + " VARBINARY(MAX),";
                            break;
                        case "NUM":
                        case "SMA":
                        case "INT":
                        case "DEC":
                            declareList += "@" + index.ToString() + " DECIMAL(22,0),";
                            break;
                        case "DAT":
                            declareList += "@" + index.ToString() + " DATETIME,";
                            break;
                    }
                    index++;

                    // The second slot holds the new value from the N. column.
                    if (action == "UPDATE")
                    {
                        switch (dataType)
                        {
                            case "STR":
                                declareList += "@" + index.ToString() + " NVARCHAR(255),";
                                break;
                            case "BIN":
                                declareList += "@" + index.ToString() + " VARBINARY(MAX),";
                                break;
                            case "NUM":
                            case "SMA":
                            case "INT":
                            case "DEC":
                                declareList += "@" + index.ToString() + " DECIMAL(22,0),";
                                break;
                            case "DAT":
                                declareList += "@" + index.ToString() + " DATETIME,";
                                break;
                        }
                        index++;
                    }
                }
            }

            // Tracked columns that are also key columns are skipped here because they were already
            // declared in the key block above. ColumnList, FetchList and ColumnStmts skip them in
            // the same way.
            foreach (System.Data.DataRow dataRow in auditDefRows)
            {
                var colName = DataRow.ConvertToString(dataRow["COLUMN_NAME"]);
                if (pkRows != null && pkRows.Any(dr => dr.ToString("COLUMN_NAME") == colName))
                    continue;

                // Tracked rows already carry the code from TranslateColumnType, so no translation
                // is needed.
                dataType = DataRow.ConvertToString(dataRow["COLUMN_TYPE"]);

                if (declareList != "")
                    declareList += Environment.NewLine;
                switch (dataType)
                {
                    case "STR":
                        declareList += "@" + index.ToString() + " NVARCHAR(255),";
                        break;
                    case "BIN":
                        declareList += "@" + index.ToString() + " VARBINARY(MAX),";
                        break;
                    case "NUM":
                    case "SMA":
                    case "INT":
                    case "DEC":
                        declareList += "@" + index.ToString() + " DECIMAL(22,4),";
                        break;
                    case "DAT":
                        declareList += "@" + index.ToString() + " DATETIME,";
                        break;
                }
                index++;

                if (action == "UPDATE")
                {
                    switch (dataType)
                    {
                        case "STR":
                            declareList += "@" + index.ToString() + " NVARCHAR(255),";
                            break;
                        case "BIN":
                            declareList += "@" + index.ToString() + " VARBINARY(MAX),";
                            break;
                        case "NUM":
                        case "SMA":
                        case "INT":
                        case "DEC":
                            declareList += "@" + index.ToString() + " DECIMAL(22,4),";
                            break;
                        case "DAT":
                            declareList += "@" + index.ToString() + " DATETIME,";
                            break;
                    }
                    index++;
                }
            }
            // Every entry ends with a comma. Only the last one is removed, since the caller
            // appends this list after its own comma.
            if (declareList != "")
                declareList = declareList.Substring(0, declareList.Length - 1);

            // Returns "" when there are no key or tracked columns.
            return declareList;
        }

        /// <summary>
        /// Builds the cursor SELECT list in the same order as DeclareList. For UPDATE, each column
        /// appears as old (O.) and then new (N.), matching the two variable slots.
        /// </summary>
        private string ColumnList(string action, bool split, out int offset)
        {
            // offset is set to 0 and not changed.
            offset = 0;
            string columnList = "";

            if (pkRows != null)
            {
                foreach (Bridevel.Data.DataRow dataRow in pkRows)
                {
                    // Key columns come first, without type handling. The O. and N. prefixes match
                    // the aliases in WriteTrigger's UPDATE FROM clause.
                    if (action == "UPDATE")
                        columnList += "O." + dataRow.ToString("COLUMN_NAME") + ",N." + dataRow.ToString("COLUMN_NAME") + ",";
                    else
                        columnList += dataRow.ToString("COLUMN_NAME") + ",";
                }
            }

            // Tracked non-key columns follow in the sorted order of auditDefRows.
            foreach (System.Data.DataRow dataRow in auditDefRows)
            {
                var colName = DataRow.ConvertToString(dataRow["COLUMN_NAME"]);

                if (pkRows != null && pkRows.Any(dr => dr.ToString("COLUMN_NAME") == colName))
                    continue;

                // On SQL Server, a column whose name contains PERCENT is selected as a bracketed
                // identifier, so the cursor returns the column value.
                if (instance.DbmsType == DbmsType.SqlServer && colName.Contains("PERCENT"))
                {
                    if (action == "UPDATE")
                        columnList += "O.[" + colName + "],N.[" + colName + "],";
                    else
                        columnList += "[" + colName + "],";
                }
                else
                {
                    // Other columns are selected by plain name, prefixed O. and N. on UPDATE.
                    if (action == "UPDATE")
                        columnList += "O." + colName + ",N." + colName + ",";
                    else
                        columnList += colName + ",";
                }
            }

            // The record-user columns are fetched into @RU and @RMU last, only when some column is
            // listed. GetUserStatement reads them to pick the audited user.
            if (columnList != "")
            {
                // On UPDATE the record-user values come from the new row. Example: a single key ID
                // on INSERT gives "ID, RECORD_USER, RECORD_MODIFY_USER ".
                if (action == "UPDATE")
                    columnList += " N.RECORD_USER, N.RECORD_MODIFY_USER ";
                else
                    columnList += " RECORD_USER, RECORD_MODIFY_USER ";
            }
            return columnList;
        }

        private string FetchList(string action, bool split, out int offset)
        {
            offset = 0;
            string fetchList = "";
            int index = 1;
            // Key columns take one slot, or two on UPDATE, exactly as in DeclareList.
            if (pkRows != null)
            {
                foreach (Bridevel.Data.DataRow dataRow in pkRows)
                {
                    fetchList += "@" + index.ToString() + ",";
                    index++;
                    if (action == "UPDATE")
                    {
                        fetchList += "@" + index.ToString() + ",";
                        index++;
                    }
                }
            }
            // Key columns were already numbered above. Tracked key columns are skipped to keep the
            // count equal to ColumnList's.
            foreach (System.Data.DataRow dataRow in auditDefRows)
            {
                var colName = DataRow.ConvertToString(dataRow["COLUMN_NAME"]);

                if (pkRows != null && pkRows.Any(dr => dr.ToString("COLUMN_NAME") == colName))
                    continue;

                if (split)
                {
                    fetchList += "@" + index.ToString() + ",";
                    index++;
                    if (action == "UPDATE")
                    {
                        fetchList += "@" + index.ToString() + ",";
                        index++;
                    }
                }
                else
                {
                    fetchList += "@" + index.ToString() + ",";
                    index++;
                    if (action == "UPDATE")
                    {
                        fetchList += "@" + index.ToString() + ",";
                        index++;
                    }
                }
            }
            // The record-user targets are appended only when some slot was listed, as ColumnList
            // does.
            if (fetchList != "")
            {
                if (action == "UPDATE")
                    fetchList += " @RU, @RMU ";
                else
                    fetchList += " @RU, @RMU ";
            }

            return fetchList;
        }

        private string KeyQuery(string action, string tableName)
        {
            string inStatement = "", keyQuery = "";
            int index = 0;
            string castStatement = "";
            string concatClause = "";

            if (pkRows != null)
            {
                // "~" separates the key parts in the stored key text.
                inStatement = "~";

                index = 1;
                foreach (Bridevel.Data.DataRow dataRow in pkRows)
                {
                    string dataType = TranslateColumnType(dataRow.ToString("DATA_TYPE"));
                    // For UPDATE the slot is advanced first, so the key reads the new value (the
                    // second slot of each pair). Example: a single key on UPDATE uses @2.
                    if (action == "UPDATE")
                        index++;
                    if (this.instance.DbmsType == DbmsType.SqlServer)
                    {
                        castStatement = "IsNull(@" + index.ToString() + ",'')";
                        if (dataType == "DAT" || dataType == "DEC" || dataType == "INT" || dataType == "SMA" || dataType == "NUM")
                            castStatement = "IsNull(CAST(@" + index.ToString() + " AS NVARCHAR(50)),'')";
                        if (concatClause != "")
                            concatClause += " + '" + inStatement + "' + ";
                        concatClause += castStatement;
                    }
                    else if (this.instance.DbmsType == DbmsType.Oracle || this.instance.DbmsType == DbmsType.Ascend)
                    {
                        // Oracle reads keys straight from the row: new values on INSERT, old
                        // values on UPDATE and DELETE.
                        if (action == "INSERT")
                            castStatement = ":N." + dataRow.ToString("COLUMN_NAME");
                        else
                            castStatement = ":O." + dataRow.ToString("COLUMN_NAME");
                        concatClause += "nvl(" + castStatement + ",'') || '" + inStatement + "' || ";
                    }
                    // This advances to the next key column's first slot. Together with the
                    // increment above, that makes two slots per key column on UPDATE.
                    index++;
                }
                if (this.instance.DbmsType == DbmsType.SqlServer)
                {
                    // For SQL Server, CAST is applied to date and numeric keys so they can be
                    // concatenated with NVARCHAR text. IsNull turns a null part into an empty
                    // string, so it does not null the whole key.
                    keyQuery = " SELECT @K=" + concatClause;
                }
                else if (this.instance.DbmsType == DbmsType.Oracle || this.instance.DbmsType == DbmsType.Ascend)
                {
                    // This strips the trailing " || '~' || " that the loop appends after every key
                    // part. That text is exactly 11 characters long.
                    if (concatClause != "")
                        concatClause = concatClause.Substring(0, concatClause.Length - 11);
                    keyQuery = "k:=" + concatClause + ";";
                }
            }
            // Empty when the table has no key columns. The key variable is then never set and
            // stays null in the audit rows.
            return keyQuery;
        }

        /// <summary>
        /// Emits one insert into BRIDEVEL_AUDIT_DATA per audited value. The values are user, table,
        /// column, date, key, action, old value and new value. INSERT and DELETE log only non-null
        /// values. UPDATE logs only when the value changed, and the null checks count a change to
        /// or from null as a change.
        /// </summary>
        private string ColumnStmts(string action, string tableName, bool split, out int offset)
        {
            offset = 0;
            // Slots are walked in DeclareList's order, starting at 1.
            int index = 1;
            string columnStmts = "";
            string newOldConst = "";
            string colRef = "";

            if (this.instance.DbmsType == DbmsType.SqlServer)
            {
                // Handle PK column statements
                if (pkRows != null)
                {
                    foreach (Bridevel.Data.DataRow dataRow in pkRows)
                    {
                        // Key columns are logged as well, using the same slot numbering as
                        // DeclareList.
                        if (action == "INSERT")
                            columnStmts += Environment.NewLine + "IF @" + index.ToString() + " IS NOT NULL INSERT INTO BRIDEVEL_AUDIT_DATA VALUES(@U,@TB,'" + dataRow.ToString("COLUMN_NAME") + "',@D,@K,@A,NULL,@" + index.ToString() + ")";
                        else if (action == "DELETE")
                            columnStmts += Environment.NewLine + "IF @" + index.ToString() + " IS NOT NULL INSERT INTO BRIDEVEL_AUDIT_DATA VALUES(@U,@TB,'" + dataRow.ToString("COLUMN_NAME") + "',@D,@K,@A,@" + index.ToString() + ",NULL)";
                        else if (action == "UPDATE")
                        {
                            // Example for a key ID in slots @1 and @2: the row is logged when @1
                            // and @2 differ or exactly one of them is null, writing @1 as the old
                            // value and @2 as the new one.
                            columnStmts += Environment.NewLine + "IF (@" + index.ToString() + " IS NULL AND @" + (index + 1).ToString() + " IS NOT NULL)" +
                                " OR (@" + index.ToString() + " IS NOT NULL AND @" + (index + 1).ToString() + " IS NULL)" +
                                " OR (@" + index.ToString() + " IS NOT NULL AND @" + (index + 1).ToString() + " IS NOT NULL AND @" + index.ToString() + "!=@" + (index + 1).ToString() + ")" + Environment.NewLine +
                                "INSERT INTO BRIDEVEL_AUDIT_DATA VALUES(@U,@TB,'" + dataRow.ToString("COLUMN_NAME") + "',@D,@K,@A,@" + index.ToString() + ",@" + (index + 1).ToString() + ")";
                            // UPDATE used two slots, so the index moves past the new-value slot.
                            // The shared increment below then moves to the next pair.
                            index++;
                        }
                        index++;
                    }
                }


                // Tracked non-key columns continue numbering after the key slots.
                foreach (System.Data.DataRow dataRow in auditDefRows)
                {
                    var colName = DataRow.ConvertToString(dataRow["COLUMN_NAME"]);

                    if (pkRows != null && pkRows.Any(dr => dr.ToString("COLUMN_NAME") == colName))
                        continue;

                    if (split)
                    {
                        switch (action)
                        {
                            case "INSERT":
                                columnStmts += Environment.NewLine + "IF @" + index.ToString() + " IS NOT NULL INSERT INTO BRIDEVEL_AUDIT_DATA VALUES(@U,@TB,'" + colName + "',@D,@K,@A,NULL,@" + index.ToString() + ")";
                                break;
                            case "DELETE":
                                columnStmts += Environment.NewLine + "IF @" + index.ToString() + " IS NOT NULL INSERT INTO BRIDEVEL_AUDIT_DATA VALUES(@U,@TB,'" + colName + "',@D,@K,@A,@" + index.ToString() + ",NULL)";
                                break;
                            case "UPDATE":
                                columnStmts += Environment.NewLine + "IF (@" + index.ToString() + " IS NULL AND @" + (index + 1).ToString() + " IS NOT NULL)" +
                                    " OR (@" + index.ToString() + " IS NOT NULL AND @" + (index + 1).ToString() + " IS NULL)" +
                                    " OR (@" + index.ToString() + " IS NOT NULL AND @" + (index + 1).ToString() + " IS NOT NULL AND @" + index.ToString() + "!=@" + (index + 1).ToString() + ")" + Environment.NewLine +
                                    "INSERT INTO BRIDEVEL_AUDIT_DATA VALUES(@U,@TB,'" + colName + "',@D,@K,@A,@" + index.ToString() + ",@" + (index + 1).ToString() + ")";
                                index++;
                                break;
                        }
                    }
                    else
                    {
                        switch (action)
                        {
                            case "INSERT":
                                columnStmts += Environment.NewLine + "IF @" + index.ToString() + " IS NOT NULL INSERT INTO BRIDEVEL_AUDIT_DATA VALUES(@U,@TB,'" + colName + "',@D,@K,@A,NULL,@" + index.ToString() + ")";
                                break;
                            case "DELETE":
                                columnStmts += Environment.NewLine + "IF @" + index.ToString() + " IS NOT NULL INSERT INTO BRIDEVEL_AUDIT_DATA VALUES(@U,@TB,'" + colName + "',@D,@K,@A,@" + index.ToString() + ",NULL)";
                                break;
                            case "UPDATE":
                                columnStmts += Environment.NewLine + "IF (@" + index.ToString() + " IS NULL AND @" + (index + 1).ToString() + " IS NOT NULL)" +
                                    " OR (@" + index.ToString() + " IS NOT NULL AND @" + (index + 1).ToString() + " IS NULL)" +
                                    " OR (@" + index.ToString() + " IS NOT NULL AND @" + (index + 1).ToString() + " IS NOT NULL AND @" + index.ToString() + "!=@" + (index + 1).ToString() + ")" + Environment.NewLine +
		                            "INSERT INTO BRIDEVEL_AUDIT_DATA VALUES(@U,@TB,'" + colName + "',@D,@K,@A,@" + index.ToString() + ",@" + (index + 1).ToString() + ")";
                                index++;
                                break;
                        }
                    }
                    // Each column moves one slot; UPDATE already moved past its second slot above.
                    index++;
                }
            }
            else if (this.instance.DbmsType == DbmsType.Oracle || this.instance.DbmsType == DbmsType.Ascend)
            {
                // If it is Oracle
                newOldConst = ":O.";
                // INSERT logs :N values and DELETE logs :O values; UPDATE reads both itself below.
                if (action == "INSERT")
                    newOldConst = ":N.";

                // In the Oracle row trigger, columns are read straight from :O/:N, so key columns
                // are not skipped here.
                foreach (System.Data.DataRow dataRow in auditDefRows)
                {
                    var colName = DataRow.ConvertToString(dataRow["COLUMN_NAME"]);

                    colRef = newOldConst + colName;
                    if (action == "INSERT")
                        columnStmts += "if " + colRef + " is not null then insert into BRIDEVEL_AUDIT_DATA values(u,tb,'" + colName + "',d,k,a,null," + colRef + ");end if;";
                    else if (action == "DELETE")
                        columnStmts += "if " + colRef + " is not null then insert into BRIDEVEL_AUDIT_DATA values(u,tb,'" + colName + "',d,k,a," + colRef + ",null);end if;";
                    else if (action == "UPDATE")
                    {
                        // Old and new values pass through NVARCHAR2(255) variables before they are
                        // compared and logged.
                        columnStmts += " c:='" + colName + "';oc:=:O." + colName + ";nc:=:N." + colName + ";if((nc is not null and oc is null)or(nc is null and oc is not null)or(nc is not null and oc is not null and nc!=oc)) then insert into BRIDEVEL_AUDIT_DATA values(u,tb,c,d,k,a,oc,nc);end if;";
                    }
                }
            }
            // Empty when there are no columns to log for this action.
            return columnStmts;
        }

        /// <summary>
        /// The table name is DATASPACE_TABLE. Only the first underscore separates the two parts,
        /// and the recombined name must match exactly (ordinal comparison).
        /// </summary>
        private void VerifyAuditColumns(string instanceName, string tableName, System.Data.DataRow[] dataRows)
        {
            var inst = (BusinessObject.LoginInstanceGroup.Length > 0 ? BusinessObject.LoginInstanceGroup + ":" + instanceName : instanceName);
            // Ordinal comparison makes the column check case-sensitive.
            var columnNames = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            using (Query query = Dbms.Query(inst))
            {
                query.Prepare("NATIVE_SYNTAX:select DATASPACE_NAME, TABLE_NAME, COLUMN_NAME from BRIDEVEL_COLUMN where DATASPACE_NAME = ? and TABLE_NAME = ?");
                // Example: AP_VENDOR_LINE queries dataspace AP and table VENDOR_LINE.
                query.Parameters[0] = GetDataspaceName(tableName);
                query.Parameters[1] = GetTableShortName(tableName);
                query.Execute();
                while (query.Read())
                {
                    // Only rows whose recombined name equals tableName are counted.
                    if (string.Equals(query.ToString("DATASPACE_NAME") + "_" + query.ToString("TABLE_NAME"), tableName, StringComparison.Ordinal))
                        columnNames.Add(query.ToString("COLUMN_NAME"));
                }
            }
            // No matching columns means the table is unknown.
            if (columnNames.Count == 0)
                throw new Exception("Unknown table " + tableName + " sent to AuditDefinition.Save()");
            // With a null list, only the table is checked.
            if (dataRows != null)
            {
                foreach (System.Data.DataRow dataRow in dataRows)
                {
                    // Any requested column missing from the metadata stops the whole trigger
                    // write.
                    if (!columnNames.Contains(DataRow.ConvertToString(dataRow["COLUMN_NAME"])))
                        throw new Exception("Unknown column of table " + tableName + " sent to AuditDefinition.Save()");
                }
            }
        }

        /// <summary>
        /// When the session user is not the instance name, the database login is recorded.
        /// Otherwise the application user is taken from RECORD_MODIFY_USER or RECORD_USER, or, for
        /// DELETE, from the context set by SP_SET_USER_CONTEXT. Quotes in the instance name are
        /// doubled because it is embedded in trigger text.
        /// </summary>
        private string GetUserStatement(string action, string instanceName)
        {
            instanceName = instanceName.Replace("'", "''");
            if (this.instance.DbmsType == DbmsType.SqlServer)
            {
                // Example on SQL Server DELETE: a session logged in as another user records that
                // login. The instance's own login records the context user, or SYSTEM_USER if none
                // is set.
                if (action == "DELETE")
                    return " IF SYSTEM_USER <> '" + instanceName + "' SELECT @U = SYSTEM_USER " +
                        "ELSE SELECT @U = ISNULL(dbo.FN_GET_USER_CONTEXT(), SYSTEM_USER) ";
                else if (action == "INSERT")
                    return " SELECT @U = ISNULL(ISNULL(@RMU, @RU), SYSTEM_USER) ";
                else
                    return " IF SYSTEM_USER <> '" + instanceName + "' SELECT @U = SYSTEM_USER " +
                        "ELSE SELECT @U = ISNULL(@RMU, SYSTEM_USER) ";
            }
            else
            {
                // The application user is cut to 20 characters to fit u NVARCHAR2(20).
                if (action == "DELETE")
                    return " IF USER <> '" + instanceName + "' THEN u:=USER; " +
                        "ELSE u:=SUBSTR(FN_GET_USER_CONTEXT(), 1, 20); END IF; ";
                else if (action == "INSERT")
                    return " u:=SUBSTR(NVL(NVL(:N.RECORD_MODIFY_USER, :N.RECORD_USER), USER), 1, 20); ";
                else
                    return " IF USER <> '" + instanceName + "' THEN u:=USER; " +
                            "ELSE u:=SUBSTR(NVL(:N.RECORD_MODIFY_USER, USER), 1, 20); END IF; ";
            }
        }

        /// <summary>
        /// Always drops and then optionally recreates the procedure that stores the deleting user
        /// in the session. On SQL Server it uses CONTEXT_INFO (VARBINARY(128)). On Oracle it uses
        /// the BRIDEVEL_AUDIT_DATA application context, which may only be set through this
        /// procedure.
        /// </summary>
        private void CreateContextSP(string instanceName, bool auditDeletes)
        {
            var updInst = (BusinessObject.LoginInstanceGroup.Length > 0 ? BusinessObject.LoginInstanceGroup + ":" + instanceName : instanceName);
            if (this.instance.DbmsType == DbmsType.SqlServer)
            {
                using (Updater updater = Dbms.Updater(updInst))
                {
                    // The procedure is dropped when sys.objects lists it as a procedure, so the
                    // create below never meets an existing object.
                    updater.Prepare("NATIVE_SYNTAX:IF EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'SP_SET_USER_CONTEXT')" +
                        "AND type in (N'P', N'PC'))" +
                        "DROP PROCEDURE SP_SET_USER_CONTEXT");
                    updater.Execute();
                    if (auditDeletes)
                    {
                        // The user ID is stored in the session's CONTEXT_INFO, where
                        // FN_GET_USER_CONTEXT reads it back.
                        updater.Prepare("NATIVE_SYNTAX:CREATE PROCEDURE [dbo].[SP_SET_USER_CONTEXT] " +
                            "@delUserID NVARCHAR (20) " +
                            "AS " +
                            "BEGIN " +
                            "DECLARE @context VARBINARY(128) " +
                            "SET @context = CONVERT(VARBINARY(128), @delUserID) " +
                            "SET CONTEXT_INFO @context " +
                            "END");
                        updater.Execute();
                    }
                }
            }
            else
            {
                using (Updater updater = Dbms.Updater(updInst))
                {
                    // Dropped only when USER_OBJECTS lists the procedure.
                    updater.Prepare("NATIVE_SYNTAX:declare c number; begin select count(*) into c from USER_OBJECTS where OBJECT_TYPE = N'PROCEDURE' and OBJECT_NAME = N'SP_SET_USER_CONTEXT'; if c = 1 then execute immediate 'DROP PROCEDURE SP_SET_USER_CONTEXT'; end if; end;");
                    updater.Execute();
                    // The context is looked up in dba_context and dropped when present, so both
                    // objects are gone when no deletes are audited.
                    updater.Prepare("NATIVE_SYNTAX:declare c number; begin select count(*) into c from dba_context where NAMESPACE = 'BRIDEVEL_AUDIT_DATA'; if c = 1 then execute immediate 'DROP CONTEXT BRIDEVEL_AUDIT_DATA'; end if; end;");
                    updater.Execute();
                    if (auditDeletes)
                    {
                        // Stores the user ID under the delUserID attribute of the context.
                        updater.Prepare("NATIVE_SYNTAX:CREATE OR REPLACE PROCEDURE SP_SET_USER_CONTEXT (delUserID IN VARCHAR2) AS BEGIN DBMS_SESSION.SET_CONTEXT('BRIDEVEL_AUDIT_DATA', 'delUserID', delUserID); END SP_SET_USER_CONTEXT; ");
                        updater.Execute();

                        // The context is created after the procedure because it names
                        // SP_SET_USER_CONTEXT as its only setter.
                        updater.Prepare("NATIVE_SYNTAX:BEGIN execute immediate 'CREATE OR REPLACE CONTEXT BRIDEVEL_AUDIT_DATA USING SP_SET_USER_CONTEXT'; END;");
                        updater.Execute();
                    }
                }
            }
        }

        /// <summary>
        /// This reads back the deleting user. On SQL Server it falls back to SYSTEM_USER when no
        /// context is set.
        /// </summary>
        private void CreateContextFunc(string instanceName, bool auditDeletes)
        {
            string updInst = (BusinessObject.LoginInstanceGroup.Length > 0 ? BusinessObject.LoginInstanceGroup + ":" + instanceName : instanceName);
            if (this.instance.DbmsType == DbmsType.SqlServer)
            {
                using (Updater updater = Dbms.Updater(updInst))
                {
                    // Dropped only when sys.objects lists a scalar function of that name.
                    updater.Prepare("NATIVE_SYNTAX:IF EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'FN_GET_USER_CONTEXT')" +
                        "AND type = N'FN')" +
                        "DROP FUNCTION FN_GET_USER_CONTEXT");
                    updater.Execute();
                    if (auditDeletes)
                    {
                        // Converts CONTEXT_INFO back to NVARCHAR(20), the reverse of
                        // SP_SET_USER_CONTEXT.
                        updater.Prepare("NATIVE_SYNTAX:CREATE FUNCTION [dbo].[FN_GET_USER_CONTEXT] () " +
                            "RETURNS NVARCHAR (20) " +
                            "AS " +
                            "BEGIN " +
                            "DECLARE @delUserID NVARCHAR(20) " +
                            "IF CONTEXT_INFO() IS NOT NULL SELECT @delUserID = CONVERT(NVARCHAR (20), CONTEXT_INFO()) " +
                            "ELSE SELECT @delUserID = SYSTEM_USER " +
                            "RETURN @delUserID " +
                            "END");
                        updater.Execute();
                    }
                }
            }
            else
            {
                using (Updater updater = Dbms.Updater(updInst))
                {
                    updater.Prepare("NATIVE_SYNTAX:declare c number; begin select count(*) into c from USER_OBJECTS where OBJECT_TYPE=N'FUNCTION' and OBJECT_NAME=N'FN_GET_USER_CONTEXT'; if c = 1 then execute immediate 'DROP FUNCTION FN_GET_USER_CONTEXT'; end if; end;");
                    updater.Execute();
                    if (auditDeletes)
                    {
                        // Reads the delUserID attribute. SYS_CONTEXT yields null when the
                        // attribute was never set, and the DELETE trigger then stores a null user.
                        updater.Prepare("NATIVE_SYNTAX:CREATE OR REPLACE FUNCTION FN_GET_USER_CONTEXT " +
                            "RETURN VARCHAR2 " +
                            "IS userID VARCHAR2 (20); " +
                            "BEGIN " +
                            "SELECT SYS_CONTEXT ('BRIDEVEL_AUDIT_DATA', 'delUserID') delUserID into userID FROM DUAL; " +
                            "RETURN userID; " +
                            "END;");
                        updater.Execute();
                    }
                }
            }
        }

        /// <summary>
        /// On Oracle, the delete triggers that reference FN_GET_USER_CONTEXT become invalid when it
        /// is dropped and recreated. Recompiling every TBD_%_AUD trigger revalidates them.
        /// Per-trigger errors are ignored.
        /// </summary>
        private void CompileOracleDeleteTriggers(string instanceName)
        {
            // SQL Server needs no recompilation, so only the Oracle types go on.
            if (this.instance.DbmsType != DbmsType.Oracle && this.instance.DbmsType != DbmsType.Ascend)
                return;

            string updInst = (BusinessObject.LoginInstanceGroup.Length > 0 ? BusinessObject.LoginInstanceGroup + ":" + instanceName : instanceName);
            using (Updater updater = Dbms.Updater(updInst))
            {
                using (Query query = Dbms.Query(updInst))
                {
                    // In LIKE, each underscore matches any single character. The pattern therefore
                    // takes every name that starts with TBD and ends with AUD and has at least two
                    // characters between them.
                    query.Prepare("NATIVE_SYNTAX:select TRIGGER_NAME from USER_TRIGGERS where 1 = 1 and TRIGGER_NAME like N'TBD_%_AUD'");
                    query.Execute();
                    while (query.Read())
                    {
                        try
                        {
                            // The query stays open while the separate updater runs each ALTER.
                            updater.Prepare("NATIVE_SYNTAX:ALTER TRIGGER " + query.ToString("TRIGGER_NAME") + " COMPILE");
                            updater.Execute();
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the key rows ordered by COLUMN_NAME, or null when the table has no key columns.
        /// Null is the signal the trigger builders test for.
        /// </summary>
        private Bridevel.Data.DataRow[] GetPrimaryKeys(string instanceName, string tableName)
        {
            var inst = (BusinessObject.LoginInstanceGroup.Length > 0 ? BusinessObject.LoginInstanceGroup + ":" + instanceName : instanceName);
            Bridevel.Data.DataSet dataSet = new Bridevel.Data.DataSet(inst);
            using (Query query = Dbms.Query(inst))
            {
                // A PRIMARY_KEY value above zero marks a key column. Ordering by name gives the
                // order in which the trigger builders number the key slots.
                query.Prepare("NATIVE_SYNTAX:select COLUMN_NAME, DATA_TYPE, NUMERIC_SCALE from BRIDEVEL_COLUMN where PRIMARY_KEY > 0 and DATASPACE_NAME = ? and TABLE_NAME = ? order by COLUMN_NAME");
                query.Parameters[0] = GetDataspaceName(tableName);
                query.Parameters[1] = GetTableShortName(tableName);
                query.Execute();
                // FillDataSet returns the row count; zero falls through to null.
                if (query.FillDataSet(dataSet, "PK_COLUMN") > 0)
                    return ((Bridevel.Data.DataTable)dataSet.Tables["PK_COLUMN"]).Select();
            }
            return null;
        }

        /// <summary>
        /// Returns the text before the first underscore. Example: "AP_VENDOR_LINE" gives "AP".
        /// </summary>
        private string GetDataspaceName(string tableName)
        {
            // Example: "AP_VENDOR" gives "AP"; a name without an underscore is returned whole.
            string[] tableParts = tableName.Split('_');
            if (tableParts.Length > 0)
                return tableParts[0];
            return "";
        }

        /// <summary>
        /// Splits at the first underscore only. Example: "AP_VENDOR_LINE" gives "VENDOR_LINE". With
        /// no underscore it returns "".
        /// </summary>
        private string GetTableShortName(string tableName)
        {
            // A limit of 2 keeps any later underscores inside the second part.
            string[] tableParts = tableName.Split(new char[] { '_' }, 2);
            if (tableParts.Length > 1)
                return tableParts[1];
            return "";
        }

        /// <summary>
        /// Maps the column's data type to the three-letter codes used by the trigger builders.
        /// Unknown types are returned unchanged and get no declaration. This is applied again in
        /// Save to the code already stored in COLUMN_TYPE, which passes through unchanged.
        /// </summary>
        private string TranslateColumnType(string columnType)
        {
            // Example: "BIGINTEGER" and "BOOLEAN" both give NUM, and "TIME" gives DAT. "BINARY"
            // gives BIN, which Load's query excludes but which key columns from GetPrimaryKeys can
            // still have.
            string dataType = columnType;
            switch (columnType)
            {
                case "CHARACTER":
                case "TEXT":
                case "ENUM":
                    dataType = "STR";
                    break;
                case "BINARY":
                    dataType = "BIN";
                    break;
                case "DECIMAL":
                    dataType = "DEC";
                    break;
                case "INTEGER":
                    dataType = "INT";
                    break;
                case "SMALLINTEGER":
                    dataType = "SMA";
                    break;
                case "BIGINTEGER":
                case "BOOLEAN":
                    dataType = "NUM";
                    break;
                case "DATETIME":
                case "DATE":
                case "TIME":
                    dataType = "DAT";
                    break;
            }
            return dataType;
        }

        /// <summary>
        /// Shortens each underscore-separated word with a fixed table; unknown words are kept. If
        /// the result still exceeds 22 characters, it is truncated to 22 so that name plus 8 fits
        /// 30. Different tables can therefore end up with the same trigger name.
        /// </summary>
        private string GetAbbrevTableName(string tbName)
        {
            string retVal = "";
            // Each word is matched in upper case, but an unknown word is appended as written.
            foreach (string tb in tbName.Split('_'))
            {
                if (retVal != "")
                    retVal += "_";
                switch (tb.ToUpper())
                {
                    case "CASHMGMT":
                        retVal += "CSMT";
                        break;
                    case "LEDGER":
                        retVal += "LDGR";
                        break;
                    case "PAYABLE":
                    case "PAYABLES":
                        retVal += "PYB";
                        break;
                    case "RECEIVABLE":
                    case "RECEIVABLES":
                        retVal += "RCV";
                        break;
                    case "SHARED":
                        retVal += "SHRD";
                        break;
                    case "CUSTOMER":
                    case "CUSTOMERS":
                        retVal += "CUST";
                        break;
                    case "SUPPLIER":
                    case "SUPPLIERS":
                        retVal += "SUPP";
                        break;
                    case "BANK":
                    case "BANKS":
                        retVal += "BNK";
                        break;
                    case "CASH":
                        retVal += "CSH";
                        break;
                    case "PAYMENT":
                    case "PAYMENTS":
                        retVal += "PYMT";
                        break;
                    case "ACCOUNT":
                    case "ACCOUNTS":
                    case "ACCOUNTING":
                        retVal += "ACCT";
                        break;
                    case "REPORT":
                    case "REPORTS":
                    case "REPORTING":
                        retVal += "RPT";
                        break;
                    case "ORDER":
                    case "ORDERS":
                        retVal += "ORD";
                        break;
                    case "CREDIT":
                    case "CREDITS":
                        retVal += "CR";
                        break;
                    case "DEBIT":
                    case "DEBITS":
                        retVal += "DR";
                        break;
                    case "LINE":
                    case "LINES":
                        retVal += "LN";
                        break;
                    case "BILLING":
                        retVal += "BLNG";
                        break;
                    case "CONTACT":
                        retVal += "CNT";
                        break;
                    case "ENTITY":
                        retVal += "ENT";
                        break;
                    case "SHIPPER":
                        retVal += "SHPR";
                        break;
                    case "DOCUMENT":
                    case "DOCUMENTS":
                        retVal += "DOC";
                        break;
                    case "ADDRESS":
                        retVal += "ADR";
                        break;
                    case "CURRENCY":
                    case "CURRENCIES":
                        retVal += "CURR";
                        break;
                    case "LANGUAGE":
                        retVal += "LNG";
                        break;
                    case "FORMAT":
                        retVal += "FMT";
                        break;
                    case "INDUSTRY":
                        retVal += "IND";
                        break;
                    case "SUMMARY":
                        retVal += "SUM";
                        break;
                    case "INSTALLMENT":
                    case "INSTALLMENTS":
                        retVal += "INST";
                        break;
                    case "TERRITORY":
                        retVal += "TERR";
                        break;
                    case "ATTACHMENT":
                    case "ATTACHMENTS":
                        retVal += "ATCHMT";
                        break;
                    case "LABOR":
                        retVal += "LBR";
                        break;
                    case "EMPLOYEE":
                    case "EMPLOYEES":
                        retVal += "EMP";
                        break;
                    case "ATTENDANCE":
                        retVal += "ATTND";
                        break;
                    case "DEPARTMENT":
                    case "DEPARTMENTS":
                        retVal += "DEPT";
                        break;
                    case "INDIRECT":
                        retVal += "INDR";
                        break;
                    case "CALENDAR":
                    case "CALENDARS":
                        retVal += "CAL";
                        break;
                    case "EARNING":
                    case "EARNINGS":
                        retVal += "EARN";
                        break;
                    case "PREMIUM":
                    case "PREMIUMS":
                        retVal += "PREM";
                        break;
                    case "RESOURCE":
                    case "RESOURCES":
                        retVal += "RES";
                        break;
                    case "STATUS":
                        retVal += "STAT";
                        break;
                    case "TICKET":
                    case "TICKETS":
                        retVal += "TX";
                        break;
                    case "TRANSACTION":
                    case "TRANSACTIONS":
                        retVal += "TXN";
                        break;
                    case "SCHEDULE":
                    case "SCHEDULES":
                        retVal += "SCHD";
                        break;
                    case "PRORATE":
                    case "PRORATED":
                        retVal += "PRT";
                        break;
                    case "ACCRUAL":
                        retVal += "ACCR";
                        break;
                    case "ADJUST":
                    case "ADJUSTED":
                        retVal += "ADJ";
                        break;
                    case "EXCEPTION":
                    case "EXCEPTIONS":
                        retVal += "EXPT";
                        break;
                    case "ENTRY":
                        retVal += "ENT";
                        break;
                    case "TIME":
                        retVal += "TM";
                        break;
                    case "SHEET":
                        retVal += "SHT";
                        break;
                    case "APPROVE":
                    case "APPROVAL":
                    case "APPROVER":
                        retVal += "APPR";
                        break;
                    case "TEMPLATE":
                        retVal += "TEMP";
                        break;
                    case "GROUP":
                        retVal += "GRP";
                        break;
                    case "CERIDIAN":
                        retVal += "CRDN";
                        break;
                    case "COMPANY":
                        retVal += "CO";
                        break;
                    case "RATE":
                        retVal += "RT";
                        break;
                    case "COUNTRY":
                        retVal += "CTRY";
                        break;
                    case "REASON":
                        retVal += "RSN";
                        break;
                    case "PIECEWORK":
                        retVal += "PCWK";
                        break;
                    case "PAYROLL":
                        retVal += "PYRL";
                        break;
                    case "HOUR":
                    case "HOURS":
                        retVal += "HR";
                        break;
                    case "MULTIPLIER":
                        retVal += "MULT";
                        break;
                    case "HISTORY":
                        retVal += "HIST";
                        break;
                    case "SUPERVISOR":
                    case "SUPERVISORS":
                        retVal += "SPVSR";
                        break;
                    case "ADMINISTRATOR":
                    case "ADMINISTRATORS":
                        retVal += "ADMIN";
                        break;
                    case "EXTERNAL":
                        retVal += "EXT";
                        break;
                    case "SYSTEM":
                        retVal += "SYS";
                        break;
                    case "PROJECT":
                    case "PROJECTS":
                        retVal += "PRJ";
                        break;
                    case "CATEGORY":
                    case "CATEGORIES":
                        retVal += "CAT";
                        break;
                    case "TRANSFORM":
                    case "TRANSFORMATION":
                        retVal += "TRANS";
                        break;
                    case "EXCHANGE":
                        retVal += "VXC";
                        break;
                    case "ACTIVITY":
                        retVal += "ACT";
                        break;
                    case "DATABASE":
                    case "DATABASES":
                        retVal += "DB";
                        break;
                    case "INSTANCE":
                    case "INSTANCES":
                        retVal += "INST";
                        break;
                    case "ERROR":
                        retVal += "ERR";
                        break;
                    case "SUBSCRIPTION":
                        retVal += "SUB";
                        break;
                    case "PERMISSION":
                        retVal += "PERM";
                        break;
                    case "COMMAND":
                        retVal += "CMD";
                        break;
                    case "NOTATION":
                    case "NOTATIONS":
                        retVal += "NOT";
                        break;
                    case "CONTEXT":
                        retVal += "CTX";
                        break;
                    default:
                        // Words with no entry are kept unchanged, so a long unknown word can still
                        // force truncation.
                        retVal += tb;
                        break;
                }

            }

            // Trigger names can not be more than 30 characters in Oracle
            if (retVal.Length + 8 > 30)
                retVal = retVal.Substring(0, 22);
            // Example: HR_EMPLOYEE_ATTENDANCE_EXCEPTION_REASON_HISTORY becomes
            // HR_EMP_ATTND_EXPT_RSN_HIST, which has 26 characters. It is cut to
            // HR_EMP_ATTND_EXPT_RSN_, giving the delete trigger TBD_HR_EMP_ATTND_EXPT_RSN__AUD,
            // exactly 30 characters.
            return retVal;
        }

        /// <summary>
        /// Returns no related data.
        /// </summary>
        public object[] QueryRelatedData(string databaseInstanceName, string tableName, string sqlCommand, string additionalWhereClause, object[] parameters)
        {
            return new object[0];

        }

        /// <summary>
        /// Returns null for every query.
        /// </summary>
        public DataSet QueryData(string databaseInstanceName, string tableName, string sqlCommand, object[] parameters, DataSet dataSet)
        {
            return null;

        }
        #endregion

        #region IDataDocument Members under construction (000)

        /// <summary>
        /// The workflow and business-object members below are not supported and throw.
        /// </summary>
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
