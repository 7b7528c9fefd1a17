/*
 * Defines a transaction over one in-memory _INVENTORY table keyed by ENTRY_NO. The business class
 * adds input rows and calls prepare and save, and its overrides name a serviced-component type and
 * a data-transaction type. The data transaction declares the table in the VMFG schema with typed
 * columns. Around each save it looks up the database instance details first and accepts the data
 * set's changes last. Callers add rows with NewInputRow before calling Save.
 */
using System;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Inventory
{
	[Serializable]
	internal class _Inventory : BusinessTransaction
	{
		public _Inventory()
		{
		}

		public _Inventory(string databaseInstanceName) : base(databaseInstanceName)
		{
		}

		/// <summary>
		/// This class and the serviced component both report the same data-transaction type, so
		/// either path works against the same table definition.
		/// </summary>
		public override Type DataObjectType
		{
			get { return typeof(_InventoryDataTransaction);}
		}

		public override Type ServicedComponentType
		{
			get { return typeof(_InventoryServicedComponent);}
		}

		public virtual void Prepare()
		{
			InvokePrepare();
		}

		public virtual void Save()
		{
			InvokeSave();
		}

		/// <summary>
		/// The row is added to the table before ENTRY_NO is set, so it is already part of the table
		/// when the key is filled in. No check is made that the number is unused, so callers must
		/// pick distinct entry numbers.
		/// </summary>
		public virtual DataRow NewInputRow(int entryNo)
		{
			DataRow dataRow = (DataRow) Tables["_INVENTORY"].NewRow();
			Tables["_INVENTORY"].Rows.Add(dataRow);
			dataRow["ENTRY_NO"] = entryNo;
			return dataRow;
		}
	}
	internal class _InventoryServicedComponent : ServicedTransaction
	{
		public override Type DataObjectType
		{
			get { return typeof(_InventoryDataTransaction);}
		}
	}

	internal class _InventoryDataTransaction : DataTransaction
	{
		/// <summary>
		/// Filled by OnBeforeSave for the database instance this transaction was created with.
		/// </summary>
		private Instance instance;

		public _InventoryDataTransaction()
		{
			// ENTRY_NO is the only key column and matches the number NewInputRow writes into each
			// row.
			TableDefinition tableDef = DeclareTransaction("VMFG", "_INVENTORY", new string[] { "ENTRY_NO" });

			tableDef.AddColumn("ENTRY_NO", typeof(int));
			tableDef.AddColumn("ACT_BURDEN_COST", typeof(decimal));
			tableDef.AddColumn("ACT_LABOR_COST", typeof(decimal));
			tableDef.AddColumn("ACT_MATERIAL_COST", typeof(decimal));
			tableDef.AddColumn("ACT_SERVICE_COST", typeof(decimal));
			tableDef.AddColumn("ADD_BURDEN", typeof(decimal));
			tableDef.AddColumn("ADJ_REASON_ID", typeof(string));
			tableDef.AddColumn("ISSUE_REAS_ID", typeof(string));
			tableDef.AddColumn("CLASS", typeof(string));
			tableDef.AddColumn("COSTED_QTY", typeof(decimal));
			tableDef.AddColumn("CUST_ORDER_ID", typeof(string));
			tableDef.AddColumn("CUST_ORDER_LINE_NO", typeof(int));
			tableDef.AddColumn("DESCRIPTION", typeof(string));
			tableDef.AddColumn("DIMENSIONS_UM", typeof(string));
			tableDef.AddColumn("GL_ADJ_ACCT_ID", typeof(string));
			tableDef.AddColumn("HEIGHT", typeof(decimal));
			tableDef.AddColumn("IBT_ID", typeof(int));
			tableDef.AddColumn("IBT_LINE_NO", typeof(int));
			tableDef.AddColumn("LENGTH", typeof(decimal));
			tableDef.AddColumn("LOCATION_ID", typeof(string));
			tableDef.AddColumn("OPERATION_SEQ_NO", typeof(int));
			tableDef.AddColumn("PART_ID", typeof(string));
			tableDef.AddColumn("PIECE_COUNT", typeof(int));
			tableDef.AddColumn("POSTING_CANDIDATE", typeof(string));
			tableDef.AddColumn("PURC_ORDER_ID", typeof(string));
			tableDef.AddColumn("PURC_ORDER_LINE_NO", typeof(int));
			tableDef.AddColumn("QTY", typeof(decimal));
			tableDef.AddColumn("REQ_PIECE_NO", typeof(int));
			tableDef.AddColumn("TRANSACTION_DATE", typeof(DateTime));
			tableDef.AddColumn("TRANSACTION_ID", typeof(long));
			tableDef.AddColumn("TRANSACTION_TYPE", typeof(string));
			tableDef.AddColumn("TRANSFER_TRANS_ID", typeof(long));
			tableDef.AddColumn("TYPE", typeof(string));
			tableDef.AddColumn("USER_ID", typeof(string));
			tableDef.AddColumn("WAREHOUSE_ID", typeof(string));
			tableDef.AddColumn("WIDTH", typeof(decimal));
			tableDef.AddColumn("WORKORDER_BASE_ID", typeof(string));
			tableDef.AddColumn("WORKORDER_LOT_ID", typeof(string));
			tableDef.AddColumn("WORKORDER_SPLIT_ID", typeof(string));
			tableDef.AddColumn("WORKORDER_SUB_ID", typeof(string));
			tableDef.AddColumn("WORKORDER_TYPE", typeof(string));
			tableDef.AddColumn("XFER_IN_TRANSIT", typeof(string));
			tableDef.AddColumn("SITE_ID", typeof(string));
		}

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave(dataSet);

			// Looked up again on every save rather than kept from an earlier one.
			instance = Dbms.GetInstanceInfo(databaseInstanceName);
		}

		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);
		}

		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);

			// Runs after the base save has finished, so the rows stop being marked as changed only
			// once the save itself has completed.
			dataSet.AcceptChanges();
		}
	}
}
