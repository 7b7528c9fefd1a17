/*
 * Saves inbox entries with their header rows in two steps. Before the save, each entry row gets a
 * null C_ID, the current time and a C_WAS_PROCESSED of -1, and the header rows are copied into the
 * keys and values lists and removed from the data set. After the save, the entry's C_ID is read
 * back as the largest C_ID still marked -1. The saved headers are inserted under that ID, and the
 * entry is then marked 0.
 */
using System;
using System.Collections;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Data document for inbox entries and their headers.
	/// </summary>
	internal class InboundBodDataDocument : DataDocument
	{
		/// <summary>
		/// Header keys captured by OnBeforeSave for InsertHeaders; index i matches values[i], so
		/// the two lists are always filled and cleared together.
		/// </summary>
		private ArrayList keys = new ArrayList();
		private ArrayList values = new ArrayList();
		
		/// <summary>
		/// Declare the data document as part of the configuration and construction process.
		/// </summary>
		public InboundBodDataDocument()
		{
            TableDefinition inboxTableDefinition = DeclareTable("VMFG", "COR_INBOX_ENTRY", "C_ID");
            inboxTableDefinition.UsePrimaryKey = false;
            TableDefinition inboxHeaderTableDefinition = inboxTableDefinition.AddChildTable("COR_INBOX_HEADERS", "C_INBOX_ID", "C_ID");
            inboxHeaderTableDefinition.UsePrimaryKey = false;
		}

	    override protected void OnBeforeSave(Data.DataSet dataSet)
	    {
	        base.OnBeforeSave (dataSet);
	        
	        // Each entry gets -1 so OnAfterSave can find it again, since its C_ID is cleared here
	        // and only read back after the insert.
	        if (dataSet.Tables.Count > 0) {
	        	foreach (DataRow dr in dataSet.Tables["COR_INBOX_ENTRY"].Rows) {
	        		dr["C_ID"] = System.DBNull.Value;
	        		dr["C_CREATED_DATE_TIME"] = DateTime.Now;
	        		dr["C_WAS_PROCESSED"] = -1;
	        	}
	        }

	        // Headers are taken out of the data set so the save writes only the entry; they are
	        // inserted once the entry's C_ID exists.
	        if (dataSet.Tables.Count > 1) {
	        	keys.Clear();
	        	values.Clear();
	        	foreach (DataRow dr in dataSet.Tables["COR_INBOX_HEADERS"].Rows) {
	        		keys.Add(dr.ToString("C_HEADER_KEY"));
	        		values.Add(dr.ToString("C_HEADER_VALUE"));
	        	}
	        	dataSet.Tables["COR_INBOX_HEADERS"].Clear();
	        }
	    }

        override protected void OnAfterSave(Data.DataSet dataSet)
        {
            base.OnAfterSave (dataSet);
	        
            //When the bod is new, we need to update the processed column to 0 and then save the headers.
            if (dataSet.Tables[0].Rows.Count == 0) return;

            if (((DataRow) dataSet.Tables["COR_INBOX_ENTRY"].Rows[0]).IsDeleted) return;
	        
            //Get the C_ID.
	        string newID = "";
	        using (Query query = NewQuery())
	        {
	            // The largest C_ID still marked -1 is taken as the ID of the entry just saved.
	            query.Prepare(" SELECT MAX(C_ID) AS MAX_ID "
	            			+ "  FROM VMFG.COR_INBOX_ENTRY"
	            			+ " WHERE C_WAS_PROCESSED = -1");
	            query.Execute();
	            while (query.Read())
	            {
	                newID = query.ToString("MAX_ID");
	            }
	        }
	        
	        //Insert the headers.
	        InsertHeaders(newID);
            
	        //Update the C_WAS_PROCESSED Column for this row.
	        using (Updater updater = NewUpdater(DataspaceName, "COR_INBOX_ENTRY"))
	        {
	            // Resetting the flag to 0 after the headers are in removes the -1 marker that the
	            // MAX query relies on.
	            updater.Prepare("update COR_INBOX_ENTRY set C_WAS_PROCESSED = 0 where C_ID = ?");
	            updater.Parameters[0] = newID;
	            updater.Execute();
	        }
        }
        
        private void InsertHeaders(string newID)
        {
            Updater insertUpdater = Dbms.Updater(this.databaseInstanceName, DataspaceName, "COR_INBOX_HEADERS");
            try
            {
	            insertUpdater.Prepare("insert into  COR_INBOX_HEADERS" + 
	            					" (C_INBOX_ID, " +
	            					   "C_HEADER_KEY, " +
	            					   "C_HEADER_VALUE)" +
	            					" values (?, ?, ?)");
	            // The one prepared insert is reused for every captured header; an empty list
	            // inserts nothing.
	            for (int i = 0; i < keys.Count; i++) 
	            {
	                insertUpdater.Parameters[0] = newID;
	                insertUpdater.Parameters[1] = keys[i];
	                insertUpdater.Parameters[2] = values[i];
	                insertUpdater.Execute();
	            }
            }
            catch (Exception)
            {
                // Any prepare or insert failure becomes the BOD_HeaderInsertFailed user error.
                throw new UserException(this, "BOD_HeaderInsertFailed");
            }
            finally
            {
            	insertUpdater.Close();
            	insertUpdater.Dispose();
            }
        }
	}
}
