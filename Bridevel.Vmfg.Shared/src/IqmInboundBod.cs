/*
 * Saves an inbound entry to IQM.COR_INBOX_ENTRY and its header rows to COR_INBOX_HEADERS in two
 * phases, linked by the data document's keys and values lists. IqmInboundBod forwards Load, Find,
 * Exists and Save to the base Invoke methods, which run IqmInboundBodDataDocument. Before the
 * save, entry rows are stamped and flagged -1, and header pairs are copied out and removed. After
 * the save, the new entry's C_ID is looked up, the headers are inserted under it, and the flag is
 * set to 0.
 */
using System;
using System.Collections;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Shared
{
	// BUSINESS DOCUMENT

	[Serializable]
	internal class IqmInboundBod : BusinessDocument
	{
		// constructors

		public IqmInboundBod() : base()
		{
		}

		public IqmInboundBod(string databaseInstanceName) : base(databaseInstanceName)
		{
		}


		// virtuals

		public override Type DataObjectType
		{
			get
			{
				return typeof(IqmInboundBodDataDocument);
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return typeof(IqmInboundBodServicedComponent);
			}
		}


		// business methods

		public virtual void Load()
		{
			InvokeLoad();
		}

		public virtual void Find()
		{
			InvokeFind();
		}

		public virtual bool Exists(string id)
		{
			return (bool)InvokeExists(id);
		}

		public virtual void Save()
		{
			InvokeSave();
		}

	}

	// SERVICED COMPONENT

	internal class IqmInboundBodServicedComponent : ServicedDocument
	{
		// virtual properties

		public override Type DataObjectType
		{
			get
			{
				return typeof(IqmInboundBodDataDocument);
			}
		}


		// constructors

		public IqmInboundBodServicedComponent() : base()
		{
		}
	}

	// DATA DOCUMENT

	internal class IqmInboundBodDataDocument : DataDocument
	{
		/// <summary>
		/// Header keys and values are captured in OnBeforeSave and written by InsertHeaders; item i
		/// of keys pairs with item i of values.
		/// </summary>
		ArrayList keys = new ArrayList();
		ArrayList values = new ArrayList();

		// constructors

		public IqmInboundBodDataDocument() : base()
		{
			TableDefinition coe;

			coe = DeclareTable("IQM", "COR_INBOX_ENTRY", "C_ID");
			
			coe.UsePrimaryKey = false;

			{
				TableDefinition coh;
				
				// Headers point to their entry through C_INBOX_ID, which InsertHeaders fills with
				// the entry's C_ID.
				coh = coe.AddChildTable("COR_INBOX_HEADERS", "C_INBOX_ID", "C_ID");
				
				coh.UsePrimaryKey = false;
			}
		}

		// virtual member functions

		protected override void OnBeforeAll()
		{
			base.OnBeforeAll();
		}

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);

			if (dataSet.Tables.Count > 0)
			{
				DateTime dt = DateTime.Now;

				// Day, short month name, year and 12-hour time with an AM/PM designator, assigned
				// as a string.
				string formattedDate = dt.ToString("dd MMM yyyy hh:mm:sstt");

				foreach (DataRow dataRow in dataSet.Tables["COR_INBOX_ENTRY"].Rows)
				{
					// C_ID is cleared, and -1 marks the row as unfinished; OnAfterSave finds the
					// new ID as the highest C_ID still at -1.
					dataRow["C_ID"] = DBNull.Value;
					dataRow["C_CREATED_DATE_TIME"] = formattedDate;
					dataRow["C_WAS_PROCESSED"] = -1;
				}
				
			}

			if (dataSet.Tables.Count > 1)
			{			
				keys.Clear();
				values.Clear();

				foreach (DataRow dataRow in dataSet.Tables["COR_INBOX_HEADERS"].Rows)
				{
					keys.Add(dataRow.ToString("C_HEADER_KEY"));
					values.Add(dataRow.ToString("C_HEADER_VALUE"));
				}

				// Emptying the header table keeps those rows out of the base save; they are
				// inserted once the entry's ID is known.
				dataSet.Tables["COR_INBOX_HEADERS"].Clear();
			}
		}

		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);

			// With no entry, or a deleted first entry, nothing more runs, so the collected headers
			// are not written.
			if(dataSet.Tables[0].Rows.Count == 0)
				return;

			if(((DataRow)dataSet.Tables["COR_INBOX_ENTRY"].Rows[0]).IsDeleted)
				return;

			string newID = "";

			using(Query query = NewQuery())
			{
				query.Prepare(" SELECT MAX(C_ID) AS MAX_ID "
					+ "  FROM IQM.COR_INBOX_ENTRY WHERE C_WAS_PROCESSED = -1");
				
				query.Execute();
				// newID stays empty if the query returns no row.
				while (query.Read())
				{
					newID = query.ToString("MAX_ID") ;
				}
			}

			// If the header insert throws, the flag update below is skipped and the entry keeps
			// -1.
			InsertHeaders(newID);

			using(Updater updater = NewUpdater(DataspaceName, "COR_INBOX_ENTRY"))
			{
				updater.Prepare("update COR_INBOX_ENTRY set C_WAS_PROCESSED = 0 where C_ID = ?");
				updater.Parameters[0] = newID;
				
				updater.Execute();
			}
		}
	
		private void InsertHeaders(string newID)
		{
			// Runs one insert per collected pair, all under the same inbox ID; with no pairs,
			// nothing runs. Any failure becomes UserException BOD_HeaderInsertFailed, and the
			// updater is closed and disposed either way.
			Updater updater = Dbms.Updater(databaseInstanceName, DataspaceName, "COR_INBOX_HEADERS");
			try
			{
				updater.Prepare("insert into  COR_INBOX_HEADERS (C_INBOX_ID, C_HEADER_KEY, C_HEADER_VALUE) values (?, ?, ?)");
				
				for (int index = 0; index < keys.Count; index++)
				{
					updater.Parameters[0] = newID;
					updater.Parameters[1] = keys[index];
					updater.Parameters[2] = values[index];
					
					updater.Execute();
				}
			}
			catch(Exception)
			{
				throw new UserException(this, "BOD_HeaderInsertFailed");
			}
			finally
			{
				updater.Close();
				updater.Dispose();
			}
		}		
	}
}
