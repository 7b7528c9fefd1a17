using System;
using System.Data.Common;
using Bridevel.Data;
using Bridevel.Math;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;

// Turn off warnings about non-CLS-compliant members
#pragma warning disable 3021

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
	[Serializable]
	internal class _DemandSupplyLink : BusinessTransaction
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="_DemandSupplyLink" /> class.
		/// </summary>
		public _DemandSupplyLink()
		{ }


		/// <summary>
		/// Initializes a new instance of the <see cref="_DemandSupplyLink" /> class.
		/// </summary>
		/// <param name="databaseInstanceName">Database instance name</param>
		public _DemandSupplyLink(string databaseInstanceName)
			: base(databaseInstanceName)
		{ }
		#endregion

		#region Infrastructure

		/// <summary>
		/// Returns the programmatic name for the DataObject.
		/// </summary>
		public override Type DataObjectType
		{
			// Save work is carried out by _DemandSupplyLinkDataTransaction, and the COM+ host is
			// _DemandSupplyLinkServicedComponent.
			get { return typeof(_DemandSupplyLinkDataTransaction); }
		}


		/// <summary>
		/// Returns the programmatic name for the ServicedComponent.
		/// </summary>
		public override Type ServicedComponentType
		{
			get { return typeof(_DemandSupplyLinkServicedComponent); }
		}


		/// <summary>
		/// Prepares a new _DemandSupplyLink for input.
		/// </summary>
		public virtual void Prepare()
		{
			base.InvokePrepare();
		}


		/// <summary>
		/// Saves the _DemandSupplyLink to the database.
		/// </summary>
		public virtual void Save()
		{
			base.InvokeSave();
		}


		/// <summary>
		/// Create a new row with default values and place it in the proper DataTable.
		/// </summary>
		/// <param name="id">ID</param>
		/// <returns>New DataRow</returns>
		public virtual DataRow NewInputRow(int id)
		{
			// The row is added to the table before ID is set, so column-change handling sees a row
			// that is already attached.
			DataRow inputRow = (DataRow) base.Tables["_DEMAND_SUPPLY_LINK"].NewRow();
			base.Tables["_DEMAND_SUPPLY_LINK"].Rows.Add(inputRow);
			// The caller supplies ID; nothing here checks it for uniqueness.
			inputRow["ID"] = id;
			return inputRow;
		}
		#endregion // Infrastructure
	}
}
