using System;
using Bridevel.Vmfg;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
    /// <summary>
    /// Represents a data document class.
    /// </summary>
    internal class VQInboundBodDataDocument : DataDocument
    {
        #region Declarations

        /// <summary>
        /// Holds the header keys and values between OnBeforeSave and OnAfterSave; the two lists
        /// stay index-aligned.
        /// </summary>
        private System.Collections.ArrayList keys = new System.Collections.ArrayList();
        private System.Collections.ArrayList values = new System.Collections.ArrayList();

        #endregion

        #region Public Constructors

        public VQInboundBodDataDocument()
        {

            TableDefinition entry = DeclareTable("VQ", "COR_INBOX_ENTRY", new string[] { "C_ID" });
            // Primary keys are turned off because C_ID is cleared before insert and only known
            // after the save.
            entry.UsePrimaryKey = false;

            TableDefinition headers = entry.AddChildTable("COR_INBOX_HEADERS", new string[] { "C_INBOX_ID", "C_ID" });
            headers.UsePrimaryKey = false;
        }

        #endregion

        #region Public Methods
        protected override void OnBeforeAll()
        {
            base.OnBeforeAll();

        }

        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);

            if (dataSet.Tables.Count > 0)
            {
                // We need to manually add the date, esb can not know what it is.
                DateTime transtime = DateTime.Now;
                // This format uses a 12-hour clock with an AM or PM marker, for example "05 Mar
                // 2024 02:07:09PM".
                string created = transtime.ToString("dd MMM yyyy hh:mm:sstt");
                // We also will set the processed down to -1 so the AfterSave can set it properly after we know our ID.
                foreach (DataRow row in dataSet.Tables["COR_INBOX_ENTRY"].Rows)
                {
                    row["C_ID"] = DBNull.Value;
                    row["C_CREATED_DATE_TIME"] = created;
                    // A value of -1 marks the row as pending until its headers are written;
                    // OnAfterSave looks for that value.
                    row["C_WAS_PROCESSED"] = -1;  // We won't yet know the unique id untill we are after Save().
                }
            }

            // The second table holds the headers if they exist. Keep them for later processing in After Save.

            if (dataSet.Tables.Count > 1)
            {
                // The lists are cleared only when a headers table exists, so a save without one
                // keeps headers left from an earlier save.
                keys.Clear();
                values.Clear();
                foreach (DataRow header in dataSet.Tables["COR_INBOX_HEADERS"].Rows)
                {
                    keys.Add(header.ToString("C_HEADER_KEY"));
                    values.Add(header.ToString("C_HEADER_VALUE"));
                }
                // The headers table is emptied so the base save does not insert the rows a second
                // time.
                dataSet.Tables["COR_INBOX_HEADERS"].Clear();
            }

        }


        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);

            // Don't do anything if we don't have a Inbox_Entry row.
            if (dataSet.Tables[0].Rows.Count == 0)
                return;

            // Or if the row was deleted, as nothing was saved then.
            if (((DataRow)dataSet.Tables["COR_INBOX_ENTRY"].Rows[0]).IsDeleted)
                return;

            // Get the unique id that was just created.
            string newID = "";
            using (Query query = base.NewQuery())
            {
                // The new ID is taken as the highest C_ID still marked -1, which assumes only one
                // entry is pending at a time.
                query.Prepare(" SELECT MAX(C_ID) AS MAX_ID " +
                              "  FROM VQ.COR_INBOX_ENTRY WHERE C_WAS_PROCESSED = -1");
                query.Execute();
                while (query.Read())
                    newID = query.ToString("MAX_ID");
            }


            // The headers are saved manually now that the id is known.
            InsertHeaders(newID);

            // Now that the headers are done we will set the processed value to 0. 
            using (Updater updater = base.NewUpdater(base.DataspaceName, "COR_INBOX_ENTRY"))
            {
                updater.Prepare("update COR_INBOX_ENTRY set C_WAS_PROCESSED = 0 where C_ID = ?");
                updater.Parameters[0] = newID;
                updater.Execute();
            }

        }


        private void InsertHeaders(string newID)
        {
            // We have to have a Query or an Update before we can set the columns on the parameter. 
            Updater u = Dbms.Updater(databaseInstanceName, base.DataspaceName, "COR_INBOX_HEADERS");
            try
            {
                u.Prepare("insert into  COR_INBOX_HEADERS (C_INBOX_ID, C_HEADER_KEY, C_HEADER_VALUE) values (?, ?, ?)");

                for (int i = 0; i < keys.Count; i++)
                {
                    u.Parameters[0] = newID;
                    u.Parameters[1] = keys[i];
                    u.Parameters[2] = values[i];
                    u.Execute();
                }
            }
            catch (Exception)
            {
                // Any failure becomes one user message, and the entry stays at -1 because the flag
                // update that follows is skipped.
                throw new UserException(this, "BOD_HeaderInsertFailed");
            }
            finally
            {
                u.Close();
                u.Dispose();
            }
        }

        #endregion
    }
}
