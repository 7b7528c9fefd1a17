/*
 * A public transaction over INVENTORY_TRANS input rows and TRACE rows, which callers fill in
 * through the NewInputRow and NewTraceRow helpers before calling Prepare and Save.
 */
using System;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;


namespace Bridevel.Vmfg.Inventory
{
	[Serializable]
	public class InventoryTransaction : BusinessTransaction
	{
		public InventoryTransaction()
		{
		}

		public InventoryTransaction(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		public override Type DataObjectType
		{
			get { return typeof(InventoryTransactionDataTransaction);}
		}

		public override Type ServicedComponentType
		{
			get { return typeof(InventoryTransactionServicedComponent);}
		}

		public virtual void Prepare()
		{
			InvokePrepare();
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		public virtual DataRow NewInputRow()
		{
			// The rows are sorted by ENTRY_NO in descending order and only the first is read, so
			// the next number is the highest plus one. For example, entries 1, 2 and 5 give 6, and
			// an empty table leaves 1.
			int entryNo = 1;
			DataRow  maxISORow;
			System.Data.DataRow[] rows = Tables["INVENTORY_TRANS"].Select("","ENTRY_NO DESC");
			for (int i=0; i<rows.Length; i++)
			{
				maxISORow = (DataRow) rows[i];
				entryNo = maxISORow.ToInt32("ENTRY_NO") + 1;
				break;
			}
			DataRow dataRow = (DataRow) Tables["INVENTORY_TRANS"].NewRow();
			Tables["INVENTORY_TRANS"].Rows.Add(dataRow);
			dataRow["ENTRY_NO"] = entryNo;
			return dataRow;
		}

		public virtual DataRow NewInputRow(int entryNo)
		{
			DataRow dataRow = (DataRow) Tables["INVENTORY_TRANS"].NewRow();
			Tables["INVENTORY_TRANS"].Rows.Add(dataRow);
			dataRow["ENTRY_NO"] = entryNo;
			return dataRow;
		}
		public virtual DataRow NewTraceRow(int entryNo, string traceID)
		{
			// Unlike the input rows, ENTRY_NO and TRACE_ID are set before the row is added.
			// ENTRY_NO ties the trace row to the input row with that number.
			DataRow dataRow = (DataRow) Tables["TRACE"].NewRow();
			dataRow["ENTRY_NO"] = entryNo;
			dataRow["TRACE_ID"] = traceID;
			Tables["TRACE"].Rows.Add(dataRow);
			return dataRow;
		}
	}
}
