using System;
using System.Data.Common;
using Bridevel.Data;
using Bridevel.Math;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// This class contains methods that read and write information
	/// in the VMFG._DEMAND_SUPPLY_LINK table, which has the following columns:
	/// <list type="bullet">
	/// <item><description><c>ID</c>: Updated elsewhere</description></item>
	/// <item><description><c>SUPPLY_TYPE</c>: Updated elsewhere</description></item>
	/// <item><description><c>SUPPLY_BASE_ID</c>: Base number if ID is shop order</description></item>
	/// <item><description><c>SUPPLY_PART_ID</c>: Part number of option ID is shop order</description></item>
	/// <item><description><c>SUPPLY_LOT_ID</c>: Lot number of option ID is shop order</description></item>
	/// <item><description><c>SUPPLY_SPLIT_ID</c>: Split of option ID is shop order</description></item>
	/// <item><description><c>SUPPLY_SEQ_NO</c>: Sequence number</description></item>
	/// <item><description><c>SUPPLY_NO</c>: Supply transaction number</description></item>
	/// <item><description><c>SUPPLY_DATE</c>: Supply transaction date</description></item>
	/// <item><description><c>DEMAND_TYPE</c>: Updated elsewhere</description></item>
	/// <item><description><c>DEMAND_BASE_ID</c>: Base number if ID is shop order</description></item>
	/// <item><description><c>DEMAND_PART_ID</c>: Part number of option ID is shop order</description></item>
	/// <item><description><c>DEMAND_LOT_ID</c>: Lot number of option ID is shop order</description></item>
	/// <item><description><c>DEMAND_SPLIT_ID</c>: Split of option ID is shop order</description></item>
	/// <item><description><c>DEMAND_SEQ_NO</c>: Sequence of option ID is shop order</description></item>
	/// <item><description><c>DEMAND_NO</c>: Demand transaction number</description></item>
	/// <item><description><c>DEMAND_DATE</c>: Demand transaction date</description></item>
	/// <item><description><c>DEMAND_PIECE_COUNT</c>: Demand# piece count</description></item>
	/// <item><description><c>DEMAND_LENGTH</c>: Length of a piece</description></item>
	/// <item><description><c>DEMAND_WIDTH</c>: Width of a piece</description></item>
	/// <item><description><c>DEMAND_HEIGHT</c>: Height of a piece</description></item>
	/// <item><description><c>ALLOCATED_QTY</c>: Quantity allocated at transaction time</description></item>
	/// <item><description><c>ORDER_QTY</c>: Order size</description></item>
	/// <item><description><c>RECEIVED_QTY</c>: Pcs/Qty/Wgt received or returned or produced</description></item>
	/// <item><description><c>ISSUED_QTY</c>: Quantity issued or backflushed or picklisted</description></item>
	/// <item><description><c>AVAILABLE_QTY</c>: Available to be allocated</description></item>
	/// <item><description><c>COMMITTED_QTY</c>: Committed qty (action 0/action 1/picking)</description></item>
	/// <item><description><c>OPEN_QTY</c>: Open qty</description></item>
	/// <item><description><c>MATERIAL_COST</c>: Material cost</description></item>
	/// <item><description><c>LABOR_COST</c>: Labor cost</description></item>
	/// <item><description><c>BURDEN_COST</c>: Burden cost</description></item>
	/// <item><description><c>SERVICE_COST</c>: Service cost</description></item>
	/// </list>
	/// </summary>
	internal class _DemandSupplyLinkDataTransaction : DataTransaction
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="_DemandSupplyLinkDataTransaction" /> class.
		/// </summary>
		public _DemandSupplyLinkDataTransaction()
		{
			// Establish the DataTransaction's scope.
			TableDefinition demandSupplyLinkTable = this.DeclareTransaction("VMFG", "_DEMAND_SUPPLY_LINK",
				new string[]{"ID"});
			// ID is the key declared above; other columns are stored as given, without any
			// derivation in this class.
			demandSupplyLinkTable.AddColumn("ID", typeof(int));
			demandSupplyLinkTable.AddColumn("SUPPLY_TYPE", typeof(string));
			demandSupplyLinkTable.AddColumn("SUPPLY_BASE_ID", typeof(string));
			demandSupplyLinkTable.AddColumn("SUPPLY_PART_ID", typeof(string));
			demandSupplyLinkTable.AddColumn("SUPPLY_LOT_ID", typeof(string));
			demandSupplyLinkTable.AddColumn("SUPPLY_SPLIT_ID", typeof(string));
			demandSupplyLinkTable.AddColumn("SUPPLY_SEQ_NO", typeof(int));
			demandSupplyLinkTable.AddColumn("SUPPLY_NO", typeof(int));
			demandSupplyLinkTable.AddColumn("SUPPLY_DATE", typeof(DateTime));
			demandSupplyLinkTable.AddColumn("DEMAND_TYPE", typeof(string));
			demandSupplyLinkTable.AddColumn("DEMAND_BASE_ID", typeof(string));
			demandSupplyLinkTable.AddColumn("DEMAND_PART_ID", typeof(string));
			demandSupplyLinkTable.AddColumn("DEMAND_LOT_ID", typeof(string));
			demandSupplyLinkTable.AddColumn("DEMAND_SPLIT_ID", typeof(string));
			demandSupplyLinkTable.AddColumn("DEMAND_SEQ_NO", typeof(int));
			demandSupplyLinkTable.AddColumn("DEMAND_NO", typeof(int));
			demandSupplyLinkTable.AddColumn("DEMAND_DATE", typeof(DateTime));
			demandSupplyLinkTable.AddColumn("DEMAND_PIECE_COUNT", typeof(int));
			demandSupplyLinkTable.AddColumn("DEMAND_LENGTH", typeof(decimal));
			demandSupplyLinkTable.AddColumn("DEMAND_WIDTH", typeof(decimal));
			demandSupplyLinkTable.AddColumn("DEMAND_HEIGHT", typeof(decimal));
			demandSupplyLinkTable.AddColumn("ALLOCATED_QTY", typeof(decimal));
			demandSupplyLinkTable.AddColumn("ORDER_QTY", typeof(decimal));
			demandSupplyLinkTable.AddColumn("RECEIVED_QTY", typeof(decimal));
			demandSupplyLinkTable.AddColumn("ISSUED_QTY", typeof(decimal));
			demandSupplyLinkTable.AddColumn("AVAILABLE_QTY", typeof(decimal));
			demandSupplyLinkTable.AddColumn("COMMITTED_QTY", typeof(decimal));
			demandSupplyLinkTable.AddColumn("OPEN_QTY", typeof(decimal));
			demandSupplyLinkTable.AddColumn("MATERIAL_COST", typeof(decimal));
			demandSupplyLinkTable.AddColumn("LABOR_COST", typeof(decimal));
			demandSupplyLinkTable.AddColumn("BURDEN_COST", typeof(decimal));
			demandSupplyLinkTable.AddColumn("SERVICE_COST", typeof(decimal));
		}
		#endregion

		#region DataTransaction Implementation

		/// <summary>
		/// Override this method to do something with every DataRow 
		/// that will be saved to the DataTransaction.
		/// </summary>
		protected override void OnSaveRow(string tableName, DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);
		}

		/// <summary>
		/// Override this method to do something after the DataTransaction 
		/// is saved to the database.
		/// </summary>
		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);

			// Changes are accepted after the base save so that the same rows are not sent again by
			// a later Save.
			dataSet.AcceptChanges();
		}
		#endregion
	}
}
