/*
 * Edits payable vouchers through an internal document over the PAYABLE, PAYABLE_CURR,
 * PAYABLE_LINE, PAYB_LINE_CURR and PAYABLE_DIST tables. The browse, load, find, exists and save
 * calls pass the voucher ID as the key. Each New...Row helper fills only the key-like columns,
 * adds the row to its table straight away and returns it for the caller to complete. Column
 * changes on PAYABLE_LINE pass through a check that rejects edits to three PO columns.
 */
using System;
using System.Data;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;
using DataRow = Bridevel.Data.DataRow;
using DataSet = Bridevel.Data.DataSet;

namespace Bridevel.Vmfg.Financials
{
	/// <summary>
	/// Provides management of Payables Vouchers including lock key constants, properties 
	/// and methods.
	/// </summary>
	[Serializable]
	internal class Payables : BusinessDocument
	{
		public Payables()
		{
		}

		public Payables(string databaseInstanceName)
			:base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get
			{
				return(typeof(PayablesDataDocument));
			}
		}

		public override Type ServicedComponentType
		{
			get
			{
				return(typeof(PayablesServicedComponent));
			}
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns)
		{
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, 0, 0));
		}

		public virtual DataSet Browse(string columnNames, string searchCondition, string sortColumns, int startRecord,
			int maxRecords)
		{
			return(InvokeBrowse(columnNames, searchCondition, sortColumns, startRecord, maxRecords));
		}		

		public virtual void Load(string voucherID)
		{
			InvokeLoad(new object[]{voucherID});
		}

		public virtual void Load(System.IO.Stream stream, string voucherID)
		{
			InvokeLoad(stream, new object[]{voucherID});
		}

		public virtual void Find(string voucherID)
		{
			InvokeFind(new object[]{voucherID});
		}

		public virtual bool Exists(string voucherID)
		{
			return(InvokeExists(new object[]{voucherID}));
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		/// <summary>
		/// Sets only VOUCHER_ID; the other columns are left for the caller to fill.
		/// </summary>
		public virtual DataRow NewPayableRow(string voucherID)
		{
			DataRow dataRow = (DataRow) Tables["PAYABLE"].NewRow();
			dataRow["VOUCHER_ID"] = voucherID;
			Tables["PAYABLE"].Rows.Add(dataRow);
			return(dataRow);
		}

		public virtual DataRow NewPayableCurrRow(string voucherID, string currencyID)
		{
			DataRow dataRow = (DataRow) Tables["PAYABLE_CURR"].NewRow();
			dataRow["VOUCHER_ID"] = voucherID;
			dataRow["CURRENCY_ID"] = currencyID;
			Tables["PAYABLE_CURR"].Rows.Add(dataRow);
			return(dataRow);
		}

		/// <summary>
		/// The caller supplies LINE_NO; the overload below computes it instead.
		/// </summary>
		public virtual DataRow NewPayableLineRow(string voucherID, int lineNo)
		{
			DataRow dataRow = (DataRow) Tables["PAYABLE_LINE"].NewRow();
			dataRow["VOUCHER_ID"] = voucherID;
			dataRow["LINE_NO"] = lineNo;
			Tables["PAYABLE_LINE"].Rows.Add(dataRow);
			return(dataRow);
		}

		public virtual DataRow NewPayableLineRow(string voucherID)
		{
			int lineNo = 1;
			// Requires at least one PAYABLE row in memory; otherwise ParentRecordNotFound is
			// thrown with the voucher ID as its argument.
			if (Tables["PAYABLE"].Rows.Count == 0)
				throw new UserException(this, "ParentRecordNotFound", new Object[]{voucherID});
			System.Data.DataRow[] foundRows = Tables["PAYABLE_LINE"].Select("", "LINE_NO DESC");
			// The descending sort puts the largest number first, so the loop reads one row and
			// stops. Select with this signature returns only current rows, so deleted lines are
			// not counted.
			for(int i=0; i<foundRows.Length; i++) {
				lineNo = ((Bridevel.Data.DataRow)foundRows[i]).ToInt32("LINE_NO") + 1;
				break;
			}
			DataRow dataRow = (DataRow) Tables["PAYABLE_LINE"].NewRow();
			dataRow["VOUCHER_ID"] = voucherID;
			dataRow["LINE_NO"] = lineNo;
			Tables["PAYABLE_LINE"].Rows.Add(dataRow);
			return(dataRow);
		}

		public virtual DataRow NewPayableLineCurrRow(string voucherID, int lineNo, string currencyID)
		{
			DataRow dataRow = (DataRow) Tables["PAYB_LINE_CURR"].NewRow();
			dataRow["VOUCHER_ID"] = voucherID;
			dataRow["LINE_NO"] = lineNo;
			dataRow["CURRENCY_ID"] = currencyID;
			Tables["PAYB_LINE_CURR"].Rows.Add(dataRow);
			return(dataRow);
		}

		/// <summary>
		/// All four values come from the caller; nothing is numbered automatically here.
		/// </summary>
		public virtual DataRow NewPayableDistRow(string voucherID, int distNo, int entryNo, string currencyID)
		{
			DataRow dataRow = (DataRow) Tables["PAYABLE_DIST"].NewRow();
			dataRow["VOUCHER_ID"] = voucherID;
			dataRow["DIST_NO"] = distNo;
			dataRow["ENTRY_NO"] = entryNo;
			dataRow["CURRENCY_ID"] = currencyID;
			Tables["PAYABLE_DIST"].Rows.Add(dataRow);
			return(dataRow);
		}

		/// <summary>
		/// Base checks run first, then PAYABLE_LINE changes go on to the protected-column check.
		/// </summary>
		protected override void OnDataColumnChanging(DataRow dataRow, string tableName, string columnName, object proposedValue)
		{
			base.OnDataColumnChanging(dataRow, tableName, columnName, proposedValue);
			if (tableName == "PAYABLE_LINE")
			{
				OnDataColumnChangingPayableLine(dataRow, columnName);
			}
		}

		private void OnDataColumnChangingPayableLine(DataRow dataRow, string columnName)
		{
			string columnNames = "";
			// Only these three columns are blocked; any other column leaves columnNames empty and
			// the change is not stopped here.
			if (columnName == "PO_RECV_QTY" || columnName == "PO_UNIT_PRICE" || columnName ==  "PO_DISC_PERCENT")
				columnNames = columnName;
			if (columnNames.Length > 0)
			{
				// Prefixes the table name, giving for example PAYABLE_LINE.PO_UNIT_PRICE as the
				// ColumnProtected argument.
				string fullName = columnNames.Insert(0, dataRow.Table.TableName + ".");
				throw new UserException(this, "ColumnProtected", new Object[]{fullName});
			}
		}
	}

	/// <summary>
	/// Names the same data document type as Payables.DataObjectType, so the serviced side works on
	/// the same tables.
	/// </summary>
	internal class PayablesServicedComponent : ServicedDocument
	{
		public override Type DataObjectType
		{
			get
			{
				return(typeof(PayablesDataDocument));
			}
		}

		public PayablesServicedComponent()
		{
		}
	}
}
