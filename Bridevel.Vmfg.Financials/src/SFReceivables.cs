using System;
using System.IO;
using System.Data.SqlClient;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Financials
{
	/// <summary>
	/// Serializable so the document can be passed to and from the serviced component.
	/// </summary>
	[Serializable()]
	public class SFReceivables : BusinessDocument
	{
		public SFReceivables() : base() {}
		public SFReceivables(string databaseInstanceName) : base(databaseInstanceName) {}
		public override Type DataObjectType { get { return(typeof(SFReceivablesDataDocument)); } }
		public override Type ServicedComponentType { get { return(typeof(SFReceivablesServicedComponent)); } }
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			// invoke
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0));
		}
		/// <summary>
		/// A startRecord and maxRecords of 0 are what the shorter overload passes.
		/// </summary>
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)
		{
			// invoke
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords));
		}
		public virtual void Load(string invoiceID)
		{
			InvokeLoad(new object[] {invoiceID});
		}
		public virtual void Load(Stream stream, string invoiceID)
		{
			InvokeLoad(stream, new object[] {invoiceID});
		}
		public virtual void Find(string invoiceID)
		{
			InvokeFind(new object[] {invoiceID});
		}
		public virtual bool Exists(string invoiceID)
		{
			return(InvokeExists(new object[] {invoiceID}));
		}
		/// <summary>
		/// Saving is refused in a global financials database; the same check guards every new-row
		/// method.
		/// </summary>
		public virtual void Save()
		{
			// Cannot save in a global database
			if(!Bridevel.Vmfg.Shared.Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
				InvokeSave();
			else // Cannot perform this function in a global database
				throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] {this.GetType().Name});
		}
		public virtual DataRow NewReceivableRow(string invoiceID)
		{
			DataRow row = null;

			// Cannot perform this function in a global database
			if(!Bridevel.Vmfg.Shared.Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
			{
				row = (DataRow) Tables["RECEIVABLE"].NewRow();
				row["INVOICE_ID"] = invoiceID;
				Tables["RECEIVABLE"].Rows.Add(row);
			}
			else // Cannot perform this function in a global database
				throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] {this.GetType().Name});

			// return the new row
			return(row);
		}
		public virtual DataRow NewReceivableRow(string invoiceID, string siteID, string customerID)
		{
			DataRow row = null;

			// Cannot perform this function in a global database
			if(!Bridevel.Vmfg.Shared.Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
			{
				row = (DataRow) Tables["RECEIVABLE"].NewRow();
				row["INVOICE_ID"] = invoiceID;
				row["SITE_ID"] = siteID;
				row["CUSTOMER_ID"] = customerID;
				Tables["RECEIVABLE"].Rows.Add(row);
			}
			else // Cannot perform this function in a global database
				throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] {this.GetType().Name});
			// return the new row
			return(row);
		}
		/// <summary>
		/// The caller supplies lineNo; no check is made for a duplicate line number.
		/// </summary>
		public virtual DataRow NewReceivableLineRow(string invoiceID, int lineNo)
		{
			DataRow row = null;

			// Cannot perform this function in a global database
			if(!Bridevel.Vmfg.Shared.Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
			{
				row = (DataRow) Tables["RECEIVABLE_LINE"].NewRow();
				row["INVOICE_ID"] = invoiceID;
				row["LINE_NO"] = lineNo;
				Tables["RECEIVABLE_LINE"].Rows.Add(row);
			}
			else // Cannot perform this function in a global database
				throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] {this.GetType().Name});

			// return the new row
			return(row);
		}
		/// <summary>
		/// Picks the next line number from the rows held in memory, not from the database, so lines
		/// saved elsewhere but not loaded are not counted.
		/// </summary>
		public virtual DataRow NewReceivableLineRow(string invoiceID)
		{
			DataRow row = null;

			// Cannot perform this function in a global database
			if(!Bridevel.Vmfg.Shared.Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
			{
				// Perform required operations before create
				int lineNo = 1;

				// this is a detail child table
				if(((Bridevel.Data.DataTable) Tables["RECEIVABLE"]).Rows.Count == 0)
					throw new UserException(this, "ParentRecordNotFound", new object[] {invoiceID});

				// Locate all child rows, highest line number first
				System.Data.DataRow[] rows = Tables["RECEIVABLE_LINE"].Select("", "LINE_NO DESC");


				// Set to next sequence no
				for(int i = 0; i < rows.Length; i++)
				{
					// Rows are sorted by LINE_NO descending, so the first row holds the highest
					// number and the loop stops after it; with lines 1, 2 and 5 the new line gets
					// 6. With no lines the default of 1 stands.
					lineNo = ((Bridevel.Data.DataRow) rows[i]).ToInt32("LINE_NO") + 1;
					break;
				}

				row = (DataRow) Tables["RECEIVABLE_LINE"].NewRow();
				row["INVOICE_ID"] = invoiceID;
				row["LINE_NO"] = lineNo;
				Tables["RECEIVABLE_LINE"].Rows.Add(row);
			}
			else // Cannot perform this function in a global database
				throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] {this.GetType().Name});

			// return the new row
			return(row);
		}
		/// <summary>
		/// The base handler runs first, so its checks apply before the receivable column guard.
		/// </summary>
		protected override void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName, object proposedValue)
		{
			// Invoke parent handler
			base.OnDataColumnChanging(dataRow, tableName, columnName, proposedValue);

			// tableName specific
			if(tableName == "RECEIVABLE") OnDataColumnChangingReceivable(dataRow, columnName);
		}
		private void OnDataColumnChangingReceivable(DataRow dataRow, string columnName)
		{
			// Server-side processing of data column changes for protection of certain columns
			string protectedColumnName = "";
			// These payment and print fields are never editable through this object; any change to
			// them in RECEIVABLE throws, whatever the proposed value.
			if(columnName == "PAID_AMOUNT" || columnName == "DISCOUNT_GIVEN" || columnName == "LAST_PAID_DATE" || columnName == "PRINTED_DATE" || columnName == "ZERO_DATE" )
				protectedColumnName = columnName;

			// check if it's protected
			if(protectedColumnName.Length > 0)
			{
				// Prefixes the table name so the message names the column as
				// RECEIVABLE.PAID_AMOUNT and so on.
				protectedColumnName = protectedColumnName.Insert(0, dataRow.Table.TableName + ".");
				throw new UserException(this, "ColumnProtected", new object[] {protectedColumnName});
			}
		}
	}
}
