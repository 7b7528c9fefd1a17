/*
 * Renames an entity ID throughout one database instance. OnBeforeSave reads the instance name and
 * type from the first RENAME_ENTITY row and obtains a query object for that instance. For each
 * saved, non-deleted row, FinalizeEntityRename builds a list of (dataspace.table, column) pairs
 * from BRIDEVEL_COLUMN metadata and passes it to UpdateEntities. UpdateEntities copies the
 * SHARED.ENTITY row under the new ID, rewrites every listed column from the old ID to the new one,
 * updates settings and numbering contexts, and then deletes the old ENTITY row. The fields iQuery,
 * updater and columnList are shared across these steps.
 */
using System;
using System.Collections.Generic;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using System.ComponentModel;
using System.Collections;

namespace AlviRio
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class RenameEntityDataTransaction : Bridevel.DataLogic.DataTransaction
    {
        /// <summary>
        /// Set once per save in OnBeforeSave from row 0; every row in the save reuses the name and
        /// type.
        /// </summary>
        string dbInstanceName = string.Empty;
        string dbInstanceType = string.Empty;
        /// <summary>
        /// Stays null when either the instance name or the type is empty, and OnSaveRow then skips
        /// every row.
        /// </summary>
        IGeneralQuery iQuery = null;
        /// <summary>
        /// Reused for each statement; code that assigns a new updater closes the previous one
        /// first.
        /// </summary>
        Updater updater;
        List<string> columnList = new List<string>();      // list of columns in shared.entity table (to insert into new row)

        public RenameEntityDataTransaction()
            : base()
        {
            Bridevel.DataLogic.TableDefinition definition = this.DeclareTransaction(
                "SHARED",
                "RENAME_ENTITY", "NEW_ENTITY_ID", "OLD_ENTITY_ID");
            definition.AddColumn("NEW_ENTITY_ID", typeof(string));
            definition.AddColumn("OLD_ENTITY_ID", typeof(string));
            definition.AddColumn("DATABASE_INSTANCE_TYPE", typeof(string));
            definition.AddColumn("DATABASE_INSTANCE_NAME", typeof(string));
            definition.IsMetaData = true;
        }

        protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);

            // Reset at the start of every save so an instance or query left over from an earlier
            // save is not reused.
            this.dbInstanceName = this.dbInstanceType = string.Empty;
            this.iQuery = null;

            if (dataSet.Tables["RENAME_ENTITY"].Rows.Count > 0)
            {
                this.dbInstanceName = ((DataRow)dataSet.Tables["RENAME_ENTITY"].Rows[0]).ToString("DATABASE_INSTANCE_NAME");
                this.dbInstanceType = ((DataRow)dataSet.Tables["RENAME_ENTITY"].Rows[0]).ToString("DATABASE_INSTANCE_TYPE");
                if (this.dbInstanceName != string.Empty && this.dbInstanceType != string.Empty)
                {
                    // Only reached when both values are non-empty; otherwise iQuery stays null.
                    iQuery = Helpers.GetGeneralQueryObject(this.dbInstanceType, this.dbInstanceName);
                }
            }


            // The disposables list receives the objects the fields hold at this moment. Updaters
            // created later in UpdateEntities are closed there instead.
            this.disposables.Add(this.iQuery);
            this.disposables.Add(this.updater);


        }



        protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);


            // Deleted rows are ignored and cause no database change.
            if (dataRow.IsDeleted)
            {
                // no deletes allows
            }
            else if (this.iQuery != null)
            {
                FinalizeEntityRename(dataRow);
            }
        }

        protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
        }



        private void FinalizeEntityRename(
            Bridevel.Data.DataRow dataRow)
        {

            string[,] tableArray;

            // Only an exact "VTA" type takes the VTA list. Any other non-empty type takes the Vfin
            // list, which adds two SHARED.SOA_ID_MAP columns to the metadata-derived entries.
            if (this.dbInstanceType == "VTA")
            {
                tableArray = this.BuildVtaEntityTable();
            }
            else
            {
                tableArray = this.BuildVfinEntityTable();
            }

            this.UpdateEntities(tableArray, dataRow);
        }



        private void UpdateEntities(
            string[,] tableArray,
            Bridevel.Data.DataRow dataRow)
        {
            string newEntityID = dataRow.ToString("NEW_ENTITY_ID");
            string oldEntityID = dataRow.ToString("OLD_ENTITY_ID");
            string dataspaceName = string.Empty;
            string tableName = string.Empty;
            string columnName = string.Empty;
            int dotPosition = 0;

            // The query object's DataSet persists across rows, so it is cleared before
            // ENTITY_TABLE is reloaded for this row.
            iQuery.DataSet.Clear();    // clear any values previously loaded into memory

            // When no instance info is returned, pooling is left untouched and the queries run
            // with the instance's normal connections.
            Instance instance = Dbms.GetInstanceInfo(dbInstanceName);
            try
            {
                if (instance != null)
                {
                    // Pooling is turned off for the duration of the rename and set back to true in
                    // the finally block, whatever its earlier value.
                    instance.PoolConnections = false;
                    instance.OpenDbAsRemote();
                }

                // the new entity id is created first so that it is available to the table updates

                // 1) get shared.entity row for oldEntityID - access table directly to avoid physical server error
                iQuery.Prepare("ENTITY_TABLE", "select * from SHARED.ENTITY where ID = ?");
                // The row read here feeds CreateNewEntity, which copies every non-ID value from
                // ENTITY_TABLE row 0. This load therefore has to come before that call.
                iQuery.Parameters[0] = oldEntityID;
                iQuery.Execute("ENTITY_TABLE");
                // If the old ID has no SHARED.ENTITY row, the method returns without changing
                // anything; the finally block still restores pooling.
                if (iQuery.DataSet.Tables["ENTITY_TABLE"].Rows.Count == 0)
                {
                    return;
                }

                // 2) build list of columns in shared.entity
                GeneralQuery gq = new GeneralQuery(dbInstanceName);
                // The whole BRIDEVEL_COLUMN result is read and then filtered in memory to the
                // SHARED.ENTITY columns.
                gq.Prepare("COLUMN_LIST", "BRIDEVEL_COLUMN");
                gq.Execute("COLUMN_LIST");
                // columnList is a field reused across rows, so it is emptied before it is refilled
                // for this rename.
                columnList.Clear();

                foreach (DataRow row in gq.Tables[0].Rows)
                {                        
                    if (row.ToString("DATASPACE_NAME") == "SHARED" &&
                        row.ToString("TABLE_NAME") == "ENTITY")
                    {
                        columnList.Add(row.ToString("COLUMN_NAME"));
                    }
                }

                // 3)  create a new row in shared.entity containing new entity id - copy ll other values
                CreateNewEntity(newEntityID);

                //update all entity id's within the database
                for (int i = 0; i < tableArray.GetLength(0); i++)
                {

                    // Entries without a dot are skipped. Otherwise the text before the first dot
                    // is the dataspace and the rest is the table. For example, "SHARED.SOA_ID_MAP"
                    // gives "SHARED" and "SOA_ID_MAP".
                    dotPosition = tableArray[i, 0].IndexOf(".");
                    if (dotPosition != -1)
                    {
                        dataspaceName = tableArray[i, 0].Substring(0, dotPosition);
                        tableName = tableArray[i, 0].Substring(dotPosition + 1);

                        // A query is opened for each entry only so that the table's presence in
                        // the instance can be checked before it is updated.
                        Query query = Dbms.Query(this.dbInstanceName);

                        if (query.Instance.Dataspaces[dataspaceName] != null &&
                              query.Instance.Dataspaces[dataspaceName].Tables[tableName] != null)
                        {

                            columnName = tableArray[i, 1];

                            if (this.updater != null)
                            {
                                this.updater.Close();
                            }
                            this.updater = Dbms.Updater(this.dbInstanceName, dataspaceName, tableName);
                            // The column is both set and matched. For the pair SOA_ID_MAP /
                            // SOR_ENTITY_ID this becomes "update SOA_ID_MAP set SOR_ENTITY_ID = ?
                            // where SOR_ENTITY_ID = ?", with parameters (new ID, old ID).
                            this.updater.Prepare("update " + tableName + " set " + columnName + " = ?" +
                                " where " + columnName + " = ?");
                            this.updater.Parameters[0] = newEntityID;
                            this.updater.Parameters[1] = oldEntityID;
                            this.updater.Execute();

                            if (query != null)
                            {
                                query.Close();
                            }
                        }
                    }
                }

                // Settings and numbering contexts are rewritten only after all table columns point
                // at the new ID.
                this.UpdateSettingsTable(newEntityID, oldEntityID);
                this.UpdateNumberingTable(newEntityID, oldEntityID);

                // remove the old row from shared.entity
                if (this.updater != null)
                {
                    this.updater.Close();
                }
                // The old ENTITY row is deleted last, once the new row exists and the references
                // have been moved to it.
                this.updater = Dbms.Updater(this.dbInstanceName, "SHARED", "ENTITY");
                this.updater.Prepare(
                        "delete from ENTITY where ID = ?");
                this.updater.Parameters[0] = oldEntityID;
                this.updater.Execute();
            }
            finally
            {
                // Closes whichever updater was created last; earlier ones were already closed as
                // they were replaced.
                if (updater != null)
                {
                    updater.Close();
                }
                if (instance != null)
                {
                    instance.PoolConnections = true;
                }
            }
        }


        /// <summary>
        /// Builds an INSERT with one ? for each entry in columnList, in list order. With columns ID
        /// and NAME, for example, it produces "INSERT INTO ENTITY (ID, NAME) values (?, ?)". The
        /// updater is left open, and UpdateEntities closes it before reusing the field.
        /// </summary>
        private void CreateNewEntity(string newEntityID)
        {
            string sql = string.Empty;
            int count = 0;

            this.updater = Dbms.Updater(this.dbInstanceName, "SHARED", "ENTITY");


            //build insert sql
            sql = "INSERT INTO ENTITY (";

            foreach (string col in columnList)
            {
                // column names
                if (count > 0)
                {
                    sql += ", ";
                }
                sql += col;
                count++;
            }
            count = 0;
            sql += ") values (";

            for (int i = 0; i < columnList.Count; i++)
            {
                // value or '?'
                if (count > 0)
                {
                    sql += ", ";
                }
                sql += "?";
                count++;
            }

            sql += ")";

            updater.Prepare(sql);

            // Parameter i matches column i. The ID column receives the new ID, and every other
            // column receives the value from the old row loaded into ENTITY_TABLE.
            for (int i = 0; i < columnList.Count; i++)
            {
                if (columnList[i] == "ID")
                {
                    // new entity is binding row value (ID column)
                    updater.Parameters[i] = newEntityID;
                }
                else
                {
                    //rest of values get dupliocated from existing row
                    updater.Parameters[i] = iQuery.DataSet.Tables["ENTITY_TABLE"].Rows[0][columnList[i]];
                }
            }
            updater.Execute();
        }


        //Update the settings with the new entity id
        private void UpdateSettingsTable(
           string newEntityID, string oldEntityID)
        {
            // Matching settings are collected during the scan and written afterwards with
            // SetSetting. Only names ending in "_ENTITY" whose value equals the old ID are
            // changed.
            ArrayList list = new ArrayList();

            iQuery.Prepare("SETTINGS", "BRIDEVEL_SETTINGS");
            iQuery.Execute("SETTINGS");

            foreach (DataRow dataRow in iQuery.DataSet.Tables["SETTINGS"].Rows)
            {
                if (dataRow.ToString("NAME").EndsWith("_ENTITY") &&
                    dataRow.ToString("SETTING_VALUE") == oldEntityID)
                {
                    string[] values = { dataRow.ToString("NAME"), dataRow.ToString("SETTING_VALUE") };
                    list.Add(values);
                }
            }

            if (list.Count > 0)
            {
                foreach (string[] setting in list)
                {
                    Dbms.SetSetting(this.dbInstanceName, setting[0], newEntityID);
                }
            }
        }

        //Update the numbering contexts with the new entity id
        private void UpdateNumberingTable(
            string newEntityID, string oldEntityID)
        {
            // The scan checks each CONTEXT split on ':'. For example, "X:E1:Y" with old ID E1 and
            // new ID E2 becomes "X:E2:Y", and "X:PERIOD:E1" becomes "X:PERIOD:E2". Contexts with
            // fewer than two parts are ignored, and only one position is replaced.
            ArrayList list = new ArrayList();

            iQuery.Prepare("NUMBERING", "BRIDEVEL_NUMBERING");
            iQuery.Execute("NUMBERING");

            foreach (DataRow dataRow in iQuery.DataSet.Tables["NUMBERING"].Rows)
            {
                bool foundMatch = false;
                string newContext = string.Empty;
                // the entity id is either the second context item, or the third when the second is the period marker
                string[] contextItems = dataRow.ToString("CONTEXT").Split(':');
                if (contextItems.Length >= 2)
                {
                    // Position 1 is tested first, so "PERIOD" in position 1 matches only when
                    // position 2 holds the old ID.
                    if (contextItems[1] == oldEntityID)
                    {
                        foundMatch = true;
                        contextItems[1] = newEntityID;  // update new context
                        foreach (string item in contextItems)
                        {
                            if (newContext.Length > 0)
                                newContext += ":";  // add in the ':'
                            // build new context
                            newContext += item;
                        }

                    }
                    else if ((contextItems.Length >= 3 && contextItems[1] == "PERIOD" && contextItems[2] == oldEntityID))
                    {
                        foundMatch = true;
                        contextItems[2] = newEntityID;  // update new context
                        foreach (string item in contextItems)
                        {
                            if (newContext.Length > 0)
                                newContext += ":";  // add in the ':'
                            // build new context
                            newContext += item;
                        }

                    }
                }
                
                if (foundMatch)
                {
                    // The old context is kept alongside the new one so that UpdateNumberingContext
                    // can locate the row to change.
                    string[] values = { dataRow.ToString("DATASPACE_NAME"), dataRow.ToString("TABLE_NAME"), dataRow.ToString("COLUMN_NAME"), dataRow.ToString("CONTEXT"), newContext };
                    list.Add(values);
                }
            }

            foreach (string[] numbering in list)
            {
                Dbms.UpdateNumberingContext(this.dbInstanceName, numbering[0], numbering[1], numbering[2], numbering[3], numbering[4]);
            }
            
        }

        /// <summary>
        /// Keeps every ENTITY_ID-domain column except SHARED.ENTITY.ID itself, and only for tables
        /// whose SQL_COMMAND is empty. It then adds the two SOA_ID_MAP columns. count tracks the
        /// rows added so the result array can be sized exactly; each result row is
        /// "dataspace.table" plus the column name.
        /// </summary>
        private string[,] BuildVfinEntityTable()
        {
            int count = 0;

            // This local variable shadows the iQuery field; the field's DataSet is not touched
            // here.
            GeneralQuery iQuery = new GeneralQuery(this.dbInstanceName);
            iQuery.Prepare("BRIDEVEL_COLUMN_LIST",
                    "NATIVE_SYNTAX:select C.*, T.SQL_COMMAND from BRIDEVEL_COLUMN C left outer join BRIDEVEL_TABLE T" +
                    " on  C.DATASPACE_NAME = T.DATASPACE_NAME and C.TABLE_NAME = T.TABLE_NAME");
            iQuery.Execute("BRIDEVEL_COLUMN_LIST");

            //make a table of table names and keycolumns
            Bridevel.Data.DataTable table = new Bridevel.Data.DataTable("BRIDEVEL_COLUMNS");
            table.Columns.Add("DATASPACE_NAME");
            table.Columns.Add("TABLE_NAME");
            table.Columns.Add("COLUMN_NAME");




            foreach (Bridevel.Data.DataRow row in iQuery.Tables[0].Rows)
            {
                if (row.ToString("DOMAIN_NAME") == "ENTITY_ID" &&
                    (row.ToString("DATASPACE_NAME") != "SHARED" ||
                    row.ToString("TABLE_NAME") != "ENTITY" || row.ToString("COLUMN_NAME") != "ID"))
                {
                    if (row.ToString("SQL_COMMAND").Length <= 0)
                    {
                        table.Rows.Add(
                            new object[] { row.ToString("DATASPACE_NAME"), row.ToString("TABLE_NAME"), row.ToString("COLUMN_NAME") });
                        count++;
                    }
                }
            }
            table.Rows.Add(new object[] { "SHARED", "SOA_ID_MAP", "SOR_ENTITY_ID" });
            count++;
            table.Rows.Add(new object[] { "SHARED", "SOA_ID_MAP", "SYS_ENTITY_ID" });
            count++;

            string[,] tableArray = new string[count, 2];

            count = 0;
            foreach (Bridevel.Data.DataRow row in table.Rows)
            {
                tableArray[count, 0] = row.ToString("DATASPACE_NAME") + "." + row.ToString("TABLE_NAME");
                tableArray[count, 1] = row.ToString("COLUMN_NAME");
                count++;
            }
            return tableArray;
        }

        /// <summary>
        /// Uses the same metadata filter as BuildVfinEntityTable but without the SOA_ID_MAP
        /// additions.
        /// </summary>
        private string[,] BuildVtaEntityTable()
        {
            int count = 0;

            GeneralQuery iQuery = new GeneralQuery(this.dbInstanceName);
            iQuery.Prepare("BRIDEVEL_COLUMN_LIST",
                    "NATIVE_SYNTAX:select C.*, T.SQL_COMMAND from BRIDEVEL_COLUMN C left outer join BRIDEVEL_TABLE T" +
                    " on  C.DATASPACE_NAME = T.DATASPACE_NAME and C.TABLE_NAME = T.TABLE_NAME");
            iQuery.Execute("BRIDEVEL_COLUMN_LIST");

            //make a table of table names and keycolumns
            Bridevel.Data.DataTable table = new Bridevel.Data.DataTable("BRIDEVEL_COLUMNS");
            table.Columns.Add("DATASPACE_NAME");
            table.Columns.Add("TABLE_NAME");
            table.Columns.Add("COLUMN_NAME");




            foreach (Bridevel.Data.DataRow row in iQuery.Tables[0].Rows)
            {
                if (row.ToString("DOMAIN_NAME") == "ENTITY_ID" &&
                    (row.ToString("DATASPACE_NAME") != "SHARED" ||
                    row.ToString("TABLE_NAME") != "ENTITY" || row.ToString("COLUMN_NAME") != "ID"))
                {
                    if (row.ToString("SQL_COMMAND").Length <= 0)
                    {
                        table.Rows.Add(
                            new object[] { row.ToString("DATASPACE_NAME"), row.ToString("TABLE_NAME"), row.ToString("COLUMN_NAME") });
                        count++;
                    }
                }
            }



            string[,] tableArray = new string[count, 2];

            count = 0;
            foreach (Bridevel.Data.DataRow row in table.Rows)
            {
                tableArray[count, 0] = row.ToString("DATASPACE_NAME") + "." + row.ToString("TABLE_NAME");
                tableArray[count, 1] = row.ToString("COLUMN_NAME");
                count++;
            }
            return tableArray;
        }
    }
}
