/*
 * Renames a site ID throughout one database instance. It follows the same path as the entity
 * rename: OnBeforeSave reads the instance from row 0, and OnSaveRow passes each non-deleted row
 * through FinalizeSiteRename to UpdateSites. Only the "VTA" type copies the SHARED.SITE row under
 * the new ID and deletes the old row afterwards. For other types, the SITE row is left alone and
 * only referencing columns and "_SITE" settings change. Numbering contexts are not updated for
 * sites.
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
    public class RenameSiteDataTransaction : Bridevel.DataLogic.DataTransaction
    {
        /// <summary>
        /// Filled from row 0 in OnBeforeSave and shared by every row saved in that call.
        /// </summary>
        string dbInstanceName = string.Empty;
        string dbInstanceType = string.Empty;
        /// <summary>
        /// Stays null when the instance name or type is empty, which makes OnSaveRow skip all rows.
        /// </summary>
        IGeneralQuery iQuery = null;
        Updater updater;
        List<string> columnList = new List<string>();      // list of columns in shared.site table (to insert into new row)


        public RenameSiteDataTransaction()
            : base()
        {
            Bridevel.DataLogic.TableDefinition definition = this.DeclareTransaction(
                "SHARED",
                "RENAME_SITE", "NEW_SITE_ID", "OLD_SITE_ID");
            definition.AddColumn("OLD_SITE_ID", typeof(string));
            definition.AddColumn("NEW_SITE_ID", typeof(string));
            definition.AddColumn("DATABASE_INSTANCE_TYPE", typeof(string));
            definition.AddColumn("DATABASE_INSTANCE_NAME", typeof(string));
            definition.IsMetaData = true;
        }

        protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);

            // Cleared first so a failed lookup cannot leave an earlier save's instance or query in
            // place.
            this.dbInstanceName = this.dbInstanceType = string.Empty;
            this.iQuery = null;

            if (dataSet.Tables["RENAME_SITE"].Rows.Count > 0)
            {
                this.dbInstanceName = ((DataRow)dataSet.Tables["RENAME_SITE"].Rows[0]).ToString("DATABASE_INSTANCE_NAME");
                this.dbInstanceType = ((DataRow)dataSet.Tables["RENAME_SITE"].Rows[0]).ToString("DATABASE_INSTANCE_TYPE");
                if (this.dbInstanceName != string.Empty && this.dbInstanceType != string.Empty)
                {
                    iQuery = Helpers.GetGeneralQueryObject(this.dbInstanceType, this.dbInstanceName);
                }
            }

            // Records the objects held now; later updaters are closed within UpdateSites.
            this.disposables.Add(this.iQuery);
            this.disposables.Add(this.updater);
            

        }

        protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
        {
            base.OnSaveRow(tableName, dataRow);


            // Deleted rows produce no change.
            if (dataRow.IsDeleted)
            {
                // no deletes allows
            }
            else if (this.iQuery != null)
            {
                FinalizeSiteRename(dataRow);
            }
        }

        protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
        }



       private void FinalizeSiteRename(
            Bridevel.Data.DataRow dataRow)
        {
            string[,] tableArray;
        
                // Both list builders apply the same filter, so the choice here yields identical
                // entries for either type.
                if (this.dbInstanceType == "VTA")
                {
                    tableArray = this.BuildVtaSiteTable();
                }
                else
                {
                    tableArray = this.BuildVfinSiteTable();
                }

            this.UpdateSites(tableArray, dataRow);
        }
  


        private void UpdateSites(
            string[,] tableArray,
            Bridevel.Data.DataRow dataRow)
        {
            string newSiteID = dataRow.ToString("NEW_SITE_ID");
            string oldSiteID = dataRow.ToString("OLD_SITE_ID");
            string dataspaceName = string.Empty;
            string tableName = string.Empty;
            string columnName = string.Empty;
            int dotPosition = 0;

            // Clears data loaded for an earlier row before SITE_TABLE and SETTINGS are reloaded.
            iQuery.DataSet.Clear();    // clear any values previously loaded into memory

            // Pooling is disabled while a remote connection is used and forced back to true in the
            // finally block.
            Instance instance = Dbms.GetInstanceInfo(dbInstanceName);
            try
            {
                if (instance != null)
                {
                    instance.PoolConnections = false;
                    instance.OpenDbAsRemote();
                }

                // V does not support foreign keys - so site id from the shared.site table would be replaced in this logic
                // within the table traversal.  This is not ok as need to first create new site id to be universally available
                // in table logic - so need specific handling for v
                if (dbInstanceType == "VTA")
                {
                    // 1) get shared.site row for oldSiteID - access table directly to avoid physical server error
                    iQuery.Prepare("SITE_TABLE", "select * from SHARED.SITE where ID = ?");
                    iQuery.Parameters[0] = oldSiteID;
                    iQuery.Execute("SITE_TABLE");
                    // For VTA, a missing old site ends the rename with no changes. Other types
                    // have no such check and always run the column updates.
                    if (iQuery.DataSet.Tables["SITE_TABLE"].Rows.Count == 0)
                    {
                        return;
                    }

                    // 2) build list of columns in shared.site
                    GeneralQuery gq = new GeneralQuery(dbInstanceName);
                    gq.Prepare("COLUMN_LIST", "BRIDEVEL_COLUMN");
                    gq.Execute("COLUMN_LIST");
                    // Reused field, emptied so that only this instance's SHARED.SITE columns are
                    // listed.
                    columnList.Clear();

                    foreach (DataRow row in gq.Tables[0].Rows)
                    {
                        if (row.ToString("DATASPACE_NAME") == "SHARED" &&
                            row.ToString("TABLE_NAME") == "SITE")
                        {
                            columnList.Add(row.ToString("COLUMN_NAME"));
                        }
                    }

                    // 3)  create a new row in shared.site containing new site id - copy ll other values
                    CreateNewSite(newSiteID);
                }


                //update all site id's within the database
                for (int i = 0; i < tableArray.GetLength(0); i++)
                {

                    // Splits at the first dot; entries without a dot are skipped.
                    dotPosition = tableArray[i, 0].IndexOf(".");
                    if (dotPosition != -1)
                    {
                        dataspaceName = tableArray[i, 0].Substring(0, dotPosition);
                        tableName = tableArray[i, 0].Substring(dotPosition + 1);

                        Query query = Dbms.Query(this.dbInstanceName);

                        // Entries naming a dataspace or table the instance lacks are skipped
                        // without any update.
                        if (query.Instance.Dataspaces[dataspaceName] != null &&
                              query.Instance.Dataspaces[dataspaceName].Tables[tableName] != null)
                        {

                            columnName = tableArray[i, 1];

                            if (this.updater != null)
                            {
                                this.updater.Close();
                            }
                            this.updater = Dbms.Updater(this.dbInstanceName, dataspaceName, tableName);
                            // Sets and matches the same column, binding (new ID, old ID).
                            this.updater.Prepare("update " + tableName + " set " + columnName + " = ?" +
                                " where " + columnName + " = ?");
                            this.updater.Parameters[0] = newSiteID;
                            this.updater.Parameters[1] = oldSiteID;
                            this.updater.Execute();

                            if (query != null)
                            {
                                query.Close();
                            }
                        }
                    }
                }
                // Runs for every instance type, after all column updates.
                this.UpdateSettingsTable(newSiteID, oldSiteID);

                if (dbInstanceType == "VTA")
                {
                    //  VTA specific - no forign key so delete from shared.site
                    if (this.updater != null)
                    {
                        this.updater.Close();
                    }
                    // The old SITE row is removed only after the new row was inserted and
                    // references were moved to it.
                    this.updater = Dbms.Updater(this.dbInstanceName, "SHARED", "SITE");
                    this.updater.Prepare(
                            "delete from SITE where ID = ?");
                    this.updater.Parameters[0] = oldSiteID;
                    this.updater.Execute();

                }

            }
            finally
            {
                // Closes the last updater; earlier ones were closed when replaced.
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
        /// Builds "INSERT INTO SITE (c1, c2, ...) values (?, ?, ...)" from columnList. The ID
        /// column is bound to the new site ID and every other column to the value from SITE_TABLE
        /// row 0, which UpdateSites loaded before this call.
        /// </summary>
        private void CreateNewSite(string newSiteID)
        {
            string sql = string.Empty;
            int count = 0;

            this.updater = Dbms.Updater(this.dbInstanceName, "SHARED", "SITE");


            //build insert sql
            sql = "INSERT INTO SITE (";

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

            for (int i = 0; i < columnList.Count; i++)
            {
                if (columnList[i] == "ID")
                {
                    // new site is binding row value (ID column)
                    updater.Parameters[i] = newSiteID;
                }
                else
                {
                    //rest of values get dupliocated from existing row
                    updater.Parameters[i] = iQuery.DataSet.Tables["SITE_TABLE"].Rows[0][columnList[i]];
                }
            }
            updater.Execute();
        }


        //Update the settings with the new site id
        private void UpdateSettingsTable(
            string newSiteID, string oldSiteID)
        {
            // Collects settings whose name ends in "_SITE" and whose value equals the old ID, then
            // rewrites each one to the new ID after the scan.
            ArrayList list = new ArrayList();

            iQuery.Prepare("SETTINGS", "BRIDEVEL_SETTINGS");
            iQuery.Execute("SETTINGS");

            foreach (DataRow dataRow in iQuery.DataSet.Tables["SETTINGS"].Rows)
            {
                if (dataRow.ToString("NAME").EndsWith("_SITE") &&
                    dataRow.ToString("SETTING_VALUE") == oldSiteID)
                {
                    string[] values = { dataRow.ToString("NAME"), dataRow.ToString("SETTING_VALUE") };
                    list.Add(values);
                }
            }

            if (list.Count > 0)
            {
                foreach (string[] setting in list)
                {
                    Dbms.SetSetting(this.dbInstanceName, setting[0], newSiteID);
                }
            }
        }

        /// <summary>
        /// Keeps SITE_ID-domain columns other than SHARED.SITE.ID, and only for tables with an
        /// empty SQL_COMMAND. count sizes the array, and each row holds "dataspace.table" and the
        /// column. The local iQuery shadows the field.
        /// </summary>
        private string[,] BuildVtaSiteTable()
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
                if (row.ToString("DOMAIN_NAME") == "SITE_ID" &&
                    (row.ToString("DATASPACE_NAME") != "SHARED" ||
                    row.ToString("TABLE_NAME") != "SITE" || row.ToString("COLUMN_NAME") != "ID"))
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

        /// <summary>
        /// Same filter and output shape as BuildVtaSiteTable; no extra columns are appended.
        /// </summary>
        private string[,] BuildVfinSiteTable()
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
                if (row.ToString("DOMAIN_NAME") == "SITE_ID" &&
                    (row.ToString("DATASPACE_NAME") != "SHARED" ||
                    row.ToString("TABLE_NAME") != "SITE" || row.ToString("COLUMN_NAME") != "ID"))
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
