/*
 * Stores inbound messages in BOD.COR_INBOX_ENTRY and their key and value headers in
 * COR_INBOX_HEADERS. OnBeforeSave stamps each entry as pending with flag -1. It also copies the
 * header rows into the keys and values lists and clears them from the dataset, so the framework
 * saves only the entries. OnAfterSave then reads back the newest pending entry id, inserts the
 * held headers against it through InsertHeaders, and sets that entry's flag to 0. The two lists
 * carry state between the hooks, so both must run in that order on the same instance.
 */
using System;
using System.Collections;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg;


namespace Bridevel.Vmfg.Shared
{					
	/// <summary>Data Document GenericBOD</summary>
	internal class GenericInboundBodDataDocument : DataDocument
	{
		/// <summary>
		/// These hold header keys and values at matching indexes; InsertHeaders pairs keys[i] with
		/// values[i].
		/// </summary>
		private ArrayList keys = new ArrayList();
		private ArrayList values = new ArrayList();
		
		public GenericInboundBodDataDocument()
		{
			#region table COR_INBOX_ENTRY
			TableDefinition table;
			table = DeclareTable("BOD", "COR_INBOX_ENTRY", new string[] {
				"C_ID"
			});
			table.UsePrimaryKey = false;
			table.AddChildTable("COR_INBOX_HEADERS", new string[] {
				"C_INBOX_ID","C_ID"
			}).UsePrimaryKey = false;
				#endregion
		}
		
		protected override void OnBeforeAll() {
			base.OnBeforeAll();
		}	
		
		
		protected override void OnBeforeSave(DataSet dataSet) {
			base.OnBeforeSave(dataSet);
			
			if (((DataSet)dataSet).Tables.Count > 0) {
				DateTime date = DateTime.Now;
				string now = date.ToString("dd MMM yyyy hh:mm:sstt");
				foreach (DataRow dataRow in ((DataSet)dataSet).Tables["COR_INBOX_ENTRY"].Rows) {
					// C_ID is cleared on every entry, and the stored id is read back afterwards as
					// MAX(C_ID). The stamp uses 12-hour time with the AM or PM designator written
					// directly after the seconds.
					dataRow["C_ID"] = System.DBNull.Value;
					dataRow["C_CREATED_DATE_TIME"] = now;
					dataRow["C_WAS_PROCESSED"] = -1;
				}
			}
			
			if (((DataSet)dataSet).Tables.Count > 1) {
				keys.Clear();
				values.Clear();
				foreach (DataRow dataRow in ((DataSet)dataSet).Tables["COR_INBOX_HEADERS"].Rows) {
					keys.Add(dataRow.ToString("C_HEADER_KEY"));
					values.Add(dataRow.ToString("C_HEADER_VALUE"));
				}
				
				((DataSet)dataSet).Tables["COR_INBOX_HEADERS"].Clear();
			}
		}
		
		protected override void OnAfterSave(DataSet dataSet) {
			base.OnAfterSave(dataSet);
			if ( ((DataSet)dataSet).Tables[0].Rows.Count == 0) {
				return;
			}
			if (((DataRow)((DataSet)dataSet).Tables["COR_INBOX_ENTRY"].Rows[0]).IsDeleted) {
				return;
			}
			
			// get the highest id inserted
			string newID = "";
			// The new id is the largest C_ID still flagged -1. If no row matches, newID stays an
			// empty string.
			using(Bridevel.Data.Query query = NewQuery()) {
				query.Prepare(" SELECT MAX(C_ID) AS MAX_ID " +
									"  FROM BOD.COR_INBOX_ENTRY WHERE C_WAS_PROCESSED = -1");
				query.Execute();
				while (query.Read()) {
					newID = query.ToString("MAX_ID");
				}
			}
			
			InsertHeaders(newID);
			
			// update the input flag
			using(Updater update = NewUpdater(DataspaceName, "COR_INBOX_ENTRY")) {
				update.Prepare("update COR_INBOX_ENTRY set C_WAS_PROCESSED = 0 where C_ID = ?");
				update.Parameters[0]= newID;
				update.Execute();
			}
		}
		/// <summary>
		/// Reuses one prepared insert for every held header and closes it in all cases. Any failure
		/// becomes the GenericBOD_HeaderInsertFailed user error.
		/// </summary>
		private void InsertHeaders(string newID) {
			Bridevel.Data.Updater update = Dbms.Updater(databaseInstanceName, DataspaceName, "COR_INBOX_HEADERS");
			try {
				update.Prepare("insert into  COR_INBOX_HEADERS (C_INBOX_ID, C_HEADER_KEY, C_HEADER_VALUE) values (?, ?, ?)");
				for (int i=0; i<keys.Count; i++) {
					update.Parameters[0] = newID;
					update.Parameters[1] = keys[i];
					update.Parameters[2] = values[i];
					update.Execute();
				}
			}catch (Exception) {
				throw new UserException(this, "GenericBOD_HeaderInsertFailed", new object[0]);
			}finally{
				update.Close();
				update.Dispose();
			}
		}

	}
}
