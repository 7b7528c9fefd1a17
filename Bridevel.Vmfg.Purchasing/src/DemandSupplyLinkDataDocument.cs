/*
 * Data-layer logic for DEMAND_SUPPLY_LINK. It declares the table keyed by ID, with lookups into
 * PART, WAREHOUSE and SITE. After a load it sets column defaults and allowed values, and before a
 * save it assigns a new ID. While saving, it validates each new or modified row: required fields
 * first, then the supply side chosen by SUPPLY_TYPE (purchase order line or delivery schedule,
 * with a quantity-availability check), then the demand side chosen by DEMAND_TYPE. Each check
 * queries one VMFG table and throws UserException on a miss. The instance field is set in
 * OnBeforeLoad and read in OnAfterLoad, so it is only usable after a load has begun.
 */
using System;
using Bridevel.Data;
using Bridevel.DataLogic;

namespace Bridevel.Vmfg.Purchasing
{
	/// <summary>
	/// This Data Document class incorporates logic of Demand Supply Link table.
	/// </summary>
	public class DemandSupplyLinkDataDocument : DataDocument
	{
		/// <summary>
		/// Holds database instance information; it is null until OnBeforeLoad runs and is read by
		/// OnAfterLoad for the USER_ID default.
		/// </summary>
		private Instance	instance;

		public DemandSupplyLinkDataDocument() : base()
		{
			TableDefinition table = DeclareTable("VMFG", "DEMAND_SUPPLY_LINK", new String[] {"ID"});

			// Both part lookups join to PART.ID and are told apart by their first argument; a
			// missing part reports PartNotFound in either case.
			table.AddRelatedTable("SUPPLY", "VMFG", "PART", "SUPPLY_PART_ID", "ID").NotFoundErrorMessageName = "PartNotFound";
			table.AddRelatedTable("DEMAND", "VMFG", "PART", "DEMAND_PART_ID", "ID").NotFoundErrorMessageName = "PartNotFound";
			// Unlike the other lookups, the warehouse link is declared with a null first argument.
			table.AddRelatedTable(null, "VMFG", "WAREHOUSE", "WAREHOUSE_ID", "ID").NotFoundErrorMessageName = "WarehouseNotFound";
			table.AddRelatedTable("SUPPLY_SITE", "VMFG", "SITE", "SUPPLY_SITE_ID", "ID").NotFoundErrorMessageName = "SiteNotFound";
			table.AddRelatedTable("DEMAND_SITE", "VMFG", "SITE", "DEMAND_SITE_ID", "ID").NotFoundErrorMessageName = "SiteNotFound";
		}

		protected override void OnBeforeLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnBeforeLoad(dataSet, keyValues);

			// Get the Instance object for the database instance name for this Serviced Component instance.
			instance = Dbms.GetInstanceInfo(databaseInstanceName);
		}

		protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
		{
			base.OnAfterLoad (dataSet, keyValues);

			DataColumn column;

			// The allowed values PO and PD are the only ones ValidateSupply accepts; any other
			// value makes it throw InvalidSupplyType.
			column = (DataColumn) dataSet.Tables["DEMAND_SUPPLY_LINK"].Columns["SUPPLY_TYPE"];
			column.DefaultValue = "PO";
			column.RangeList = "PO,PD";

			column = (DataColumn) dataSet.Tables["DEMAND_SUPPLY_LINK"].Columns["DEMAND_TYPE"];
			// No default is set here, so DEMAND_TYPE stays empty until it is assigned. The six
			// listed codes match the six cases in ValidateDemand.
			column.RangeList = "CD,CO,I,RQ,WH,OP";

			column = (DataColumn) dataSet.Tables["DEMAND_SUPPLY_LINK"].Columns["SUPPLY_MODE"];
			// A is both the default and the only allowed value, so SUPPLY_MODE effectively has a
			// single value.
			column.DefaultValue = "A";
			column.RangeList = "A";

			column = (DataColumn) dataSet.Tables["DEMAND_SUPPLY_LINK"].Columns["USER_ID"];
			// This depends on instance having been set in OnBeforeLoad during the same load.
			column.DefaultValue = instance.UserID;
		}

		protected override void OnBeforeSave(DataSet dataSet)
		{
			base.OnBeforeSave (dataSet);

			Bridevel.Vmfg.Shared.Utility utility = new Bridevel.Vmfg.Shared.Utility(databaseInstanceName);
			// Only the ID of the first row in the first table is replaced, and it is stored as a
			// string. The row state is not checked here, so that row receives a newly drawn id
			// whenever this hook runs.
			dataSet.Tables[0].Rows[0]["ID"] = utility.NextTransID("DEMAND_SUPPLY_LINK").ToString();
		}

		protected override void OnSaveRow(String tableName, DataRow dataRow)
		{
			base.OnSaveRow (tableName, dataRow);

			// Rows that are neither new nor modified skip all validation.
			if (dataRow.IsNewOrModified == false)
				return;

			// Any UserException raised during validation propagates out of the save.
			FinalizeDemandSupplyLink(dataRow);
		}

		protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave (dataSet);
		}

		private void FinalizeDemandSupplyLink(DataRow dataRow)
		{
			// Validate Demand First
			if (dataRow.IsNull("DEMAND_TYPE"))
				throw new UserException(this, "DemandSupplyLink_DemandTypeReqd");
			// Demand fields are checked before supply fields, so when several are missing the
			// first missing demand field determines the message.
			if (dataRow.IsNull("DEMAND_BASE_ID"))
				throw new UserException(this, "DemandSupplyLink_DemandBaseIDReqd");

			// Validate Supply Second
			if (dataRow.IsNull("SUPPLY_TYPE"))
				throw new UserException(this, "DemandSupplyLink_SupplyTypeReqd");
			if (dataRow.IsNull("SUPPLY_BASE_ID"))
				throw new UserException(this, "DemandSupplyLink_SupplyBaseIDReqd");

			// Supply is validated before demand, so an invalid supply is reported even if the
			// demand is also invalid.
			ValidateSupply(dataRow);
			ValidateDemand(dataRow);
		}

		#region Supply Validations

		private void ValidateSupply(DataRow dataRow)
		{
			string supplyType = dataRow.ToString("SUPPLY_TYPE");

			// The match is exact and case-sensitive; for example, "po" falls to the default and
			// throws.
			switch (supplyType)
			{
				case "PO":
					ValidatePO(dataRow);
					break;
				case "PD":
					ValidatePODelSched(dataRow);
					break;
				default:
					throw new UserException(this, "InvalidSupplyType", supplyType);
			}
		}

		private void ValidatePO(DataRow dataRow)
		{
			string purcOrderID = dataRow.ToString("SUPPLY_BASE_ID");
			// SUPPLY_SEQ_NO is used as the purchase order LINE_NO.
			int lineNo = dataRow.ToInt32("SUPPLY_SEQ_NO");
			decimal allocatedQty = dataRow.ToDecimal("ALLOCATED_QTY");

			Query query = NewQuery();
			DataSet dataSet = new DataSet();

			try
			{
				query.Prepare(" select PURC_ORDER_ID, LINE_NO, ORDER_QTY, TOTAL_RECEIVED_QTY, ALLOCATED_QTY, FULFILLED_QTY " +
					" from VMFG.PURC_ORDER_LINE where PURC_ORDER_ID = ? " +
					" and LINE_NO = ? ");

				query.Parameters[0] = purcOrderID;
				query.Parameters[1] = lineNo;

				query.FillDataSet(dataSet, "PURC_ORDER_LINE");

				if (dataSet.Tables["PURC_ORDER_LINE"].Rows.Count == 0)
					throw new UserException(this, "PurcOrderLineNotFound", purcOrderID + "/" + lineNo.ToString());

				DataRow purchLineRow = (DataRow)dataSet.Tables["PURC_ORDER_LINE"].Rows[0];

				decimal totalReceivedQty = purchLineRow.ToDecimal("TOTAL_RECEIVED_QTY");
				decimal existingAllocatedQty = purchLineRow.ToDecimal("ALLOCATED_QTY");
				decimal fulfilledQty = purchLineRow.ToDecimal("FULFILLED_QTY");

				decimal orderQty = purchLineRow.ToDecimal("ORDER_QTY");
				// Example: order 100, existing allocated 30, received 50 and fulfilled 20 give 100
				// - 30 - 50 + 20 = 40 available.
				decimal availableQty = orderQty - existingAllocatedQty - totalReceivedQty + fulfilledQty;

				// Only a strict excess fails. With 40 available, allocating 40 passes and
				// allocating 41 throws.
				if (allocatedQty > availableQty)
					throw new UserException(this, "DemSuppLinkAllocQtyExceedsAvailQty", allocatedQty, availableQty);
			}
			finally
			{
				// Both the query and the DataSet are disposed whether the checks pass or throw.
				dataSet.Dispose();
				query.Dispose();
			}
		}

		private void ValidatePODelSched(DataRow dataRow)
		{
			string purcOrderID = dataRow.ToString("SUPPLY_BASE_ID");
			int lineNo = dataRow.ToInt32("SUPPLY_SEQ_NO");
			// SUPPLY_NO selects the delivery schedule line within that purchase order line.
			int schedLineNo = dataRow.ToInt32("SUPPLY_NO");
			decimal allocatedQty = dataRow.ToDecimal("ALLOCATED_QTY");

			Query query = NewQuery();
			DataSet dataSet = new DataSet();

			try
			{
				query.Prepare(" select PURC_ORDER_ID, ORDER_QTY, RECEIVED_QTY, ALLOCATED_QTY, FULFILLED_QTY from VMFG.PURC_LINE_DEL " +
					" where PURC_ORDER_ID = ? " +
					"  and PURC_ORDER_LINE_NO = ? and DEL_SCHED_LINE_NO = ? ");

				query.Parameters[0] = purcOrderID;
				query.Parameters[1] = lineNo;
				query.Parameters[2] = schedLineNo;

				query.FillDataSet(dataSet, "PURC_LINE_DEL");

				if (dataSet.Tables["PURC_LINE_DEL"].Rows.Count == 0)
					throw new UserException(this, "PurcOrderLineDelSchedNotFound", purcOrderID, lineNo, schedLineNo);

				DataRow purchLineDelRow = (DataRow)dataSet.Tables["PURC_LINE_DEL"].Rows[0];

				// The query loads these quantity columns along with PURC_ORDER_ID.
				decimal receivedQty = purchLineDelRow.ToDecimal("RECEIVED_QTY");
				decimal existingAllocatedQty = purchLineDelRow.ToDecimal("ALLOCATED_QTY");
				decimal fulfilledQty = purchLineDelRow.ToDecimal("FULFILLED_QTY");

				decimal orderQty = purchLineDelRow.ToDecimal("ORDER_QTY");
				// This uses the same formula as ValidatePO, applied to the schedule line's
				// RECEIVED_QTY. For example, 50 - 10 - 20 + 5 = 25 available.
				decimal availableQty = orderQty - existingAllocatedQty - receivedQty + fulfilledQty;

				if (allocatedQty > availableQty)
					throw new UserException(this, "DemSuppLinkAllocQtyExceedsAvailQty", allocatedQty, availableQty);
			}
			finally
			{
				dataSet.Dispose();
				query.Dispose();
			}
		}

		#endregion

		#region Demand Validations

		private void ValidateDemand(DataRow dataRow)
		{
			string demandType = dataRow.ToString("DEMAND_TYPE");

			switch (demandType)
			{
				case "CO":
					ValidateCO(dataRow);
					break;
				case "CD":
					ValidateCODelSched(dataRow);
					break;
				case "I":
					ValidateInventory(dataRow);
					break;
				case "RQ":
					ValidateRequirement(dataRow);
					break;
				case "OP":
					ValidateOperation(dataRow);
					break;
				case "WH":
					ValidateIBT(dataRow);
					break;
				default:
					throw new UserException(this, "InvalidDemandType", demandType);
			}
		}

		private void ValidateCO(DataRow dataRow)
		{
			string custOrderID = dataRow.ToString("DEMAND_BASE_ID");
			// DEMAND_SEQ_NO is matched against the customer order LINE_NO.
			int lineNo = dataRow.ToInt32("DEMAND_SEQ_NO");

			Query query = NewQuery();
			DataSet dataSet = new DataSet();

			try
			{
				query.Prepare(" select CUST_ORDER_ID from VMFG.CUST_ORDER_LINE " +
					" where CUST_ORDER_ID = ? " +
					"  and LINE_NO = ? ");

				query.Parameters[0] = custOrderID;
				query.Parameters[1] = lineNo;

				query.FillDataSet(dataSet, "CUST_ORDER_LINE");

				if (dataSet.Tables["CUST_ORDER_LINE"].Rows.Count == 0)
					throw new UserException(this, "CustOrderLineNotFound", custOrderID + "/" + lineNo.ToString());
			}
			finally
			{
				dataSet.Dispose();
				query.Dispose();
			}
		}

		private void ValidateCODelSched(DataRow dataRow)
		{
			string custOrderID = dataRow.ToString("DEMAND_BASE_ID");
			int lineNo = dataRow.ToInt32("DEMAND_SEQ_NO");
			// DEMAND_NO is matched against DEL_SCHED_LINE_NO of the customer order line.
			int schedLineNo = dataRow.ToInt32("DEMAND_NO");

			Query query = NewQuery();
			DataSet dataSet = new DataSet();

			try
			{
				query.Prepare(" select CUST_ORDER_ID from VMFG.CUST_LINE_DEL " +
					" where CUST_ORDER_ID = ? " +
					"  and CUST_ORDER_LINE_NO = ? and  DEL_SCHED_LINE_NO = ?");

				query.Parameters[0] = custOrderID;
				query.Parameters[1] = lineNo;
				query.Parameters[2] = schedLineNo;

				query.FillDataSet(dataSet, "CUST_LINE_DEL");

				if (dataSet.Tables["CUST_LINE_DEL"].Rows.Count == 0)
					throw new UserException(this, "CustOrderLineDelSchedNotFound", custOrderID, lineNo, schedLineNo);
			}
			finally
			{
				dataSet.Dispose();
				query.Dispose();
			}
		}

		private void ValidateInventory(DataRow dataRow)
		{
			string demandBaseID = dataRow.ToString("DEMAND_BASE_ID");
			string demandPartID = dataRow.ToString("DEMAND_PART_ID");

			// An empty part id is rejected before any query is run.
			if (demandPartID.Length == 0)
				throw new UserException(this, "DemandPartIDRequired");

			Query query = NewQuery();
			DataSet dataSet = new DataSet();

			try
			{
				query.Prepare(" select WAREHOUSE_ID from VMFG.PART_WAREHOUSE " +
					" where WAREHOUSE_ID = ? " +
					"  and PART_ID = ? ");

				// For inventory demand, DEMAND_BASE_ID is used as the warehouse id, and the part
				// must be stocked in that warehouse.
				query.Parameters[0] = demandBaseID;
				query.Parameters[1] = demandPartID;

				query.FillDataSet(dataSet, "PART_WAREHOUSE");

				if (dataSet.Tables["PART_WAREHOUSE"].Rows.Count == 0)
					throw new UserException(this, "PartWarehouseNotFound2", demandBaseID, demandPartID);
			}
			finally
			{
				dataSet.Dispose();
				query.Dispose();
			}
		}

		private void ValidateIBT(DataRow dataRow)
		{
			string ibtID = dataRow.ToString("DEMAND_BASE_ID");
			// DEMAND_SEQ_NO is used as the IBT line number.
			int lineNo = dataRow.ToInt32("DEMAND_SEQ_NO");

			Query query = NewQuery();
			DataSet dataSet = new DataSet();

			try
			{
				query.Prepare(" select IBT_ID from VMFG.IBT_LINE " +
					" where IBT_ID = ? " +
					"  and LINE_NO = ? ");

				query.Parameters[0] = ibtID;
				query.Parameters[1] = lineNo;

				query.FillDataSet(dataSet, "IBT_LINE");

				if (dataSet.Tables["IBT_LINE"].Rows.Count == 0)
					throw new UserException(this, "IBTLineNotFound", ibtID, lineNo);
			}
			finally
			{
				dataSet.Dispose();
				query.Dispose();
			}
		}

		private void ValidateRequirement(DataRow dataRow)
		{
			// The five work order key columns plus DEMAND_NO, used as PIECE_NO, must match a
			// single requirement.
			string woID = dataRow.ToString("DEMAND_BASE_ID");
			string lotID = dataRow.ToString("DEMAND_LOT_ID");
			string splitID = dataRow.ToString("DEMAND_SPLIT_ID");
			string subID = dataRow.ToString("DEMAND_SUB_ID");
			int seqNo = dataRow.ToInt32("DEMAND_SEQ_NO");
			int pieceNo = dataRow.ToInt32("DEMAND_NO");

			Query query = NewQuery();
			DataSet dataSet = new DataSet();

			try
			{
				// Only rows with WORKORDER_TYPE 'W' can match, whatever the link row holds.
				query.Prepare(" select WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, " +
					" WORKORDER_SUB_ID, OPERATION_SEQ_NO, PIECE_NO " +
					" from VMFG.REQUIREMENT where WORKORDER_TYPE = 'W' " +
					" and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and WORKORDER_SUB_ID = " +
					" ? and OPERATION_SEQ_NO = ? and PIECE_NO = ?");

				query.Parameters[0] = woID;
				query.Parameters[1] = lotID;
				query.Parameters[2] = splitID;
				query.Parameters[3] = subID;
				query.Parameters[4] = seqNo;
				query.Parameters[5] = pieceNo;

				query.FillDataSet(dataSet, "REQUIREMENT");

				// This object is used only to format the row's work order key for the error
				// message.
				Bridevel.Vmfg.Shared.WorkOrderID workOrderID = new Bridevel.Vmfg.Shared.WorkOrderID();
				
				if (dataSet.Tables["REQUIREMENT"].Rows.Count == 0)
					throw new UserException(this, "RequirementNotFound", workOrderID.DisplayKey(dataRow));
			}
			finally
			{
				dataSet.Dispose();
				query.Dispose();
			}
		}

		private void ValidateOperation(DataRow dataRow)
		{
			string woID = dataRow.ToString("DEMAND_BASE_ID");
			string lotID = dataRow.ToString("DEMAND_LOT_ID");
			string splitID = dataRow.ToString("DEMAND_SPLIT_ID");
			string subID = dataRow.ToString("DEMAND_SUB_ID");
			int seqNo = dataRow.ToInt32("DEMAND_SEQ_NO");

			Query query = NewQuery();
			DataSet dataSet = new DataSet();

			try
			{
				// An operation counts only if it has a SERVICE_ID; operations without one are
				// treated as not found.
				query.Prepare(" select WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, " +
					" WORKORDER_SUB_ID, SEQUENCE_NO, SERVICE_ID " +
					" from VMFG.OPERATION where WORKORDER_TYPE = 'W' " +
					" and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and WORKORDER_SUB_ID = " +
					" ? and SEQUENCE_NO = ? and SERVICE_ID is not NULL ");

				query.Parameters[0] = woID;
				query.Parameters[1] = lotID;
				query.Parameters[2] = splitID;
				query.Parameters[3] = subID;
				query.Parameters[4] = seqNo;

				query.FillDataSet(dataSet, "OPERATION");

				if (dataSet.Tables["OPERATION"].Rows.Count == 0)
					throw new UserException(this, "DemandSuppLinkInvalidPOLinkForOp", "W", woID, lotID, splitID, subID, seqNo);

				// The first row's SERVICE_ID is taken, and the purchase order line must carry that
				// same service.
				string serviceID = ((DataRow)dataSet.Tables["OPERATION"].Rows[0]).ToString("SERVICE_ID");

				//////////
				// Check for matching PO Line
				//////////
				string purcOrderID = dataRow.ToString("SUPPLY_BASE_ID");
				// The supply fields read here were already validated against PURC_ORDER_LINE when
				// SUPPLY_TYPE is PO.
				int purcOrderLineNo = dataRow.ToInt32("SUPPLY_SEQ_NO");

				// The DataSet can be reused, but the Query must be another instance
				Query poLineQuery = NewQuery();
				// Clearing removes the operation rows, so the PURC_ORDER_LINE row count below
				// reflects only the second query.
				dataSet.Clear();

				// Check for matching purchase order line.
				poLineQuery.Prepare(" select SERVICE_ID from VMFG.PURC_ORDER_LINE " +
					" where PURC_ORDER_ID = ? " +
					" and LINE_NO = ? and SERVICE_ID = ? ");

				poLineQuery.Parameters[0] = purcOrderID;
				poLineQuery.Parameters[1] = purcOrderLineNo;
				// The purchase order line matches only if it has the same service as the
				// operation.
				poLineQuery.Parameters[2] = serviceID;

				poLineQuery.FillDataSet(dataSet, "PURC_ORDER_LINE");

				if (dataSet.Tables["PURC_ORDER_LINE"].Rows.Count == 0)
					throw new UserException(this, "DemandSuppLinkInvalidPOLinkForOp2", purcOrderID, purcOrderLineNo);

				poLineQuery.Dispose();
			}
			finally
			{
				dataSet.Dispose();
				query.Dispose();
			}
		}

		#endregion
	}
}
