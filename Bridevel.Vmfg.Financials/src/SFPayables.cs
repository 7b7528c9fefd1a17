/*
 * Works with payable vouchers held in a PAYABLE header table and a PAYABLE_LINE detail table,
 * passing browse, load, find, exists and save calls to the base document's Invoke methods, which
 * pair the data document type with the serviced component type given below. Save and every new-row
 * method first ask Helpers whether Global Financials is installed for this database instance and
 * throw a UserException if so. Edits to the PO received quantity, unit price and discount percent
 * columns of a line are rejected.
 */
using System;
using System.IO;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;
using Bridevel.BusinessLogic;

namespace Bridevel.Vmfg.Financials
{
	/// <summary>
	/// Summary description for Payables.
	/// </summary>
	[Serializable]
	public class SFPayables : BusinessDocument
	{
		public SFPayables() {}
		public SFPayables(string databaseInstanceName) : base(databaseInstanceName) {}

		public override Type DataObjectType						{ get { return typeof(SFPayablesDataDocument); } }
		public override Type ServicedComponentType				{ get { return typeof(SFPayablesServicedComponent); } }

		/// <summary>
		/// Passes zero for both the start record and the maximum record count.
		/// </summary>
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)	{ return InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0); }
		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord, int maxRecords)	
																											{ return InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords); }
		public virtual void Load(string voucherID)				{ InvokeLoad(new object[] {voucherID}); }
		public virtual void Load(Stream stream, string voucherID)	{ InvokeLoad(stream, new object[] {voucherID}); }
		public virtual void Find(string voucherID)				{ InvokeFind(new object[] {voucherID}); }
		public virtual bool Exists(string voucherID)			{ return InvokeExists(new object[] {voucherID}); }
		public virtual void Save()
		{
			// The check comes before InvokeSave, so when it throws nothing is saved.
			if (Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
				throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] {GetType().Name});
			InvokeSave(); 
		}

		public virtual DataRow NewPayableRow(string voucherID)
		{
			if (Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
				throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] {GetType().Name});
			// The row is added to the table at once and returned live; only VOUCHER_ID is set, and
			// every other column keeps its default.
			var dataRow = (DataRow)Tables["PAYABLE"].NewRow();
			dataRow["VOUCHER_ID"] = voucherID;
			Tables["PAYABLE"].Rows.Add(dataRow);
			return dataRow;
		}

		public virtual DataRow NewPayableLineRow(string voucherID, int lineNo)
		{
			if (Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
				throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] {GetType().Name});
			var dataRow = (DataRow)Tables["PAYABLE_LINE"].NewRow();
			dataRow["VOUCHER_ID"] = voucherID;
			dataRow["LINE_NO"] = lineNo;
			Tables["PAYABLE_LINE"].Rows.Add(dataRow);
			return dataRow;
		}

		public virtual DataRow NewPayableLineRow(string voucherID)
		{
			if (Helpers.IsGlobalFinancialsInstalled(databaseInstanceName))
				throw new UserException(this, "GlobalFinInstalledSaveNotAllowed", new object[] {GetType().Name});
			int lineNo = 1;
			// A line needs a header row already in PAYABLE, though only the row count is checked,
			// not that the header's VOUCHER_ID matches.
			if (Tables["PAYABLE"].Rows.Count == 0)
				throw new UserException(this, "ParentRecordNotFound", new object[] {voucherID});
			var foundRows = Tables["PAYABLE_LINE"].Select(null, "LINE_NO DESC");
			foreach (DataRow dataRow in foundRows)
			{
				lineNo = dataRow.ToInt32("LINE_NO") + 1;
				break;
			}
			var newRow = (DataRow)Tables["PAYABLE_LINE"].NewRow();
			newRow["VOUCHER_ID"] = voucherID;
			newRow["LINE_NO"] = lineNo;
			Tables["PAYABLE_LINE"].Rows.Add(newRow);
			return newRow;
		}

		protected override void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName, object proposedValue)
		{
			// The base checks run first for every table; only PAYABLE_LINE gets the extra checks
			// below.
			base.OnDataColumnChanging(dataRow, tableName, columnName, proposedValue);

			switch (tableName)
			{
				case "PAYABLE_LINE": OnDataColumnChangingPayableLine(dataRow, columnName); break;
			}
		}

		private void OnDataColumnChangingPayableLine(DataRow dataRow, string columnName)
		{
			string protectedColumnNames = "";
			switch (columnName)
			{
				case "PO_RECV_QTY": 
				case "PO_UNIT_PRICE": 
				case "PO_DISC_PERCENT":
					protectedColumnNames = columnName;
					break;
			}
			if (protectedColumnNames.Length > 0)
			{
				// Prefixes the table name, so the message names, for example,
				// PAYABLE_LINE.PO_UNIT_PRICE.
				protectedColumnNames = protectedColumnNames.Insert(0, dataRow.Table.TableName + ".");
				throw new UserException(this, "ColumnProtected", new object[] {protectedColumnNames});
			}
		}

	}
}
