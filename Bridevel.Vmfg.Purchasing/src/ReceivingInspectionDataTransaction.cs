/*
 * Validates and posts the result of inspecting one received purchase line: the quantity released
 * to stock and the quantity rejected back to the vendor, optionally split across trace IDs. The
 * constructor declares the RECEIVING_INSPECTION table, keyed by receiver and line, with a lookup
 * into INSPECTION_REASON and a TRACE child table. OnBeforeSave loads global settings and runs
 * Validate, which checks the receiver, purchase order, part, trace and location data, converts
 * quantities to stock units and appends them to parallel lists. OnAfterSave then runs Transact,
 * which writes the release and return inventory rows and reduces the receiver line's inspection
 * quantity. Validate must run first, because posting reads siteID, inspReceiverRow and the lists
 * it fills.
 */
using System;
using System.Collections.Generic;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Inventory;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Purchasing
{
	/// <summary>
	/// One instance carries state from validation to posting through the private fields declared at
	/// the end, so the before-save and after-save hooks of a save share those values.
	/// </summary>
	public class ReceivingInspectionDataTransaction : DataTransaction
	{
        /// <summary>
        /// Declares the transaction's schema: a header row keyed by RECEIVER_ID and
        /// RECEIVER_LINE_NO, and a TRACE child keyed by the same pair plus TRACE_ID.
        /// </summary>
        public ReceivingInspectionDataTransaction()
        {
            // The key columns given here are the same pair that Validate and Transact use to find
            // the receiver line.
            TableDefinition tableDefinition = DeclareTransaction(
                "VMFG", 
                "RECEIVING_INSPECTION", 
                new string[] {"RECEIVER_ID", "RECEIVER_LINE_NO"});

            tableDefinition.AddColumn("RECEIVER_ID", typeof(string));
            tableDefinition.AddColumn("RECEIVER_LINE_NO", typeof(int));
            tableDefinition.AddColumn("TRANSACTION_DATE", typeof(DateTime));
            tableDefinition.AddColumn("QTY_RELEASED", typeof(decimal));
            tableDefinition.AddColumn("QTY_REJECTED", typeof(decimal));
            tableDefinition.AddColumn("RELEASE_TO_WAREHOUSE_ID", typeof(string));
            tableDefinition.AddColumn("RELEASE_TO_LOCATION_ID", typeof(string));
            tableDefinition.AddColumn("INSPECTION_REASON", typeof(string));
            // Ties the INSPECTION_REASON column to the ID column of the INSPECTION_REASON table,
            // so the entered reason is looked up there.
            RelatedTableDefinition relationDefinition = tableDefinition.AddRelatedTable(
                null /* no table alias */,
                "VMFG", 
                "INSPECTION_REASON", 
                "INSPECTION_REASON", 
                "ID");
            // Names the message resource attached to this lookup for a reason that has no matching
            // INSPECTION_REASON row.
            relationDefinition.NotFoundErrorMessageName = "InspectionReasonNotFound";
            tableDefinition.AddColumn("DATA_COLLECTION_COMPLETE", typeof(bool));

            // Each trace row splits the header quantities by trace ID; Validate requires the trace
            // released and rejected totals to equal the header's.
            TableDefinition traceDefinition = tableDefinition.AddChildTable("TRACE", new string[] {"RECEIVER_ID", "RECEIVER_LINE_NO", "TRACE_ID"});
            traceDefinition.AddColumn("RECEIVER_ID", typeof(string));
            traceDefinition.AddColumn("RECEIVER_LINE_NO", typeof(int));
            traceDefinition.AddColumn("TRACE_ID", typeof(string));
            traceDefinition.AddColumn("QTY_RELEASED", typeof(decimal));
            traceDefinition.AddColumn("QTY_REJECTED", typeof(decimal));
        }

		/// <summary>
		/// Runs after the base hook and before any posting; caches the application settings used
		/// for costing and then validates, so any UserException thrown by Validate propagates out
		/// of this hook before Transact can run.
		/// </summary>
		protected override void OnBeforeSave(DataSet dataSet) 
		{
			base.OnBeforeSave(dataSet);

            instance = Dbms.GetInstanceInfo(databaseInstanceName);

            applGlobal = new ApplGlobal(DatabaseInstanceName);
            // Find loads the settings row; ReleaseReceiverTransactions later reads
            // applGlobal.StandardCosting from it.
            applGlobal.Find();
			workDataSet = new DataSet();
			Validate(dataSet);
        }

		protected override void OnSaveRow(String tableName, DataRow dataRow)
		{
			base.OnSaveRow(tableName, dataRow);
		}

        /// <summary>
        /// Posting happens only after the base save has completed, and the validated state from
        /// OnBeforeSave is still held in this instance's fields.
        /// </summary>
        protected override void OnAfterSave(DataSet dataSet)
		{
			base.OnAfterSave(dataSet);

            Transact(dataSet);

            // Reached only when Transact returns normally, so an exception from posting leaves the
            // dataset's changes unaccepted.
            dataSet.AcceptChanges();
		}

		/// <summary>
		/// Checks the single inspection row against the receiver, purchase order, part, trace
		/// profile and stock location, fills in a default release location when none is given, and
		/// records the user and stock quantities in the parallel lists. It also sets siteID,
		/// receiverDataSet and inspReceiverRow, which the posting methods read later. Every failed
		/// check throws a UserException with a named message.
		/// </summary>
		private void Validate(DataSet dataSet)
		{
			DataRow traceProfileRow = null;

			// An empty header table returns at once, leaving the lists and siteID untouched;
			// Transact then finds no rows to post.
			if (dataSet.Tables["RECEIVING_INSPECTION"].Rows.Count == 0)
				return;

			// More than one header row is refused, so each call adds at most one entry to each
			// parallel list.
			if (dataSet.Tables["RECEIVING_INSPECTION"].Rows.Count > 1)
				throw new UserException(this, "ReceivingInspectionMultipleRowsNotSupported");

			// The lookup object is created once per instance and prepared again for each row
			// below.
			if (inspectionReceivers == null)
				inspectionReceivers = new GetInspectionReceivers(databaseInstanceName);

			DataRow purcLine = null;
			DataRow purcOrderLine = null;
			DataRow partRow = null;
			string partID = "";
			// These start as the entered quantities and are replaced by converted values only when
			// the purchase and stock units differ.
			decimal stockReturnQty, stockReleaseQty;
			foreach (DataRow row in dataSet.Tables["RECEIVING_INSPECTION"].Rows)
			{
                string receiverID = row.ToString("RECEIVER_ID");
                int receiverLineNo = row.ToInt32("RECEIVER_LINE_NO");

                // The receiver is disposed at the end of this block, so the site ID and its
                // dataset are kept in fields for the trace check and for posting.
                using (Receiver receiver = new Receiver(databaseInstanceName))
                {
					receiver.Load(receiverID);

					if (receiver.Row == null)
						throw new UserException(this, "ReceivingInspectionReceiverNotFound", receiverID);
					// Any RECEIVER_LINE_DEL row for this receiver line makes the inspection
					// unsupported.
					if (((DataTable)receiver.Tables["RECEIVER_LINE_DEL"]).Select("RECEIVER_ID = '{0}' and RECEIVER_LINE_NO = {1}", null, receiverID, receiverLineNo).Length > 0)
						throw new UserException(this, "ReceivingInspectionReceiverDelSchedNotSupported", receiverID, receiverLineNo);
					// The receiver line is matched on LINE_NO; the first match supplies the
					// purchase order reference and INSPECT_QTY.
					DataRow[] lines = ((DataTable)receiver.Tables["RECEIVER_LINE"]).Select("RECEIVER_ID = '{0}' and LINE_NO = {1}", null, receiverID, receiverLineNo);
					if (lines.Length == 0)
						throw new UserException(this, "ReceivingInspectionReceiverLineNotFound", receiverID, receiverLineNo);
                    purcLine = lines[0];

                    siteID = receiver.Row.ToString("SITE_ID");
                    receiverDataSet = receiver.DataSet;
				}

				// The lookup runs for the receiver's site with this receiver and line as input;
				// its first result row becomes inspReceiverRow, which later supplies PART_ID and
				// the purchase and stock units.
				inspectionReceivers.Prepare();
				DataRow iparm = inspectionReceivers.NewInputRow(siteID);
				iparm["RECEIVER_ID"] = receiverID;
				iparm["RECEIVER_LINE_NO"] = receiverLineNo;
				inspectionReceivers.Execute();

                if (inspectionReceivers.Tables["INSPECTION_RECEIVERS"].Rows.Count == 0)
                    throw new UserException(this, "ReceivingInspectionNoItemsFound", receiverID, receiverLineNo);

                inspReceiverRow = (DataRow)inspectionReceivers.Tables["INSPECTION_RECEIVERS"].Rows[0];

                // At least one of the two quantities must be non-zero.
                if (row.ToDecimal("QTY_RELEASED") == 0 && row.ToDecimal("QTY_REJECTED") == 0)
					throw new UserException(this, "ReceivingInspectionNoQtysSpecified");

				// Released plus rejected may not exceed the line's inspection quantity: with
				// INSPECT_QTY 10, releasing 6 and rejecting 4 passes, but 6 and 5 (total 11)
				// throws.
				if (purcLine.ToDecimal("INSPECT_QTY") < (row.ToDecimal("QTY_RELEASED") + row.ToDecimal("QTY_REJECTED")))
					throw new UserException(this, "ReceivingInspectionQtyExceedsInspQty");

                // The purchase order line found here gives the part ID used for the part, trace
                // profile, location and unit checks below.
                using (PurchaseOrder purchaseOrder = new PurchaseOrder(databaseInstanceName))
                {
					purchaseOrder.Load(purcLine.ToString("PURC_ORDER_ID"));

					if (purchaseOrder.Row == null)
						throw new UserException(this, "ReceivingInspectionPurcOrderNotFound", purcLine.ToString("PURC_ORDER_ID"));

					DataRow[] orderLines = ((DataTable)purchaseOrder.Tables["PURC_ORDER_LINE"]).Select("PURC_ORDER_ID = '{0}' and LINE_NO = {1}", null, purcLine.ToString("PURC_ORDER_ID"), purcLine.ToInt32("PURC_ORDER_LINE_NO"));
					if (orderLines.Length == 0)
						throw new UserException(this, "ReceivingInspectionPurchaseOrderLineNotFound", purcLine.ToString("PURC_ORDER_ID"), purcLine.ToInt32("PURC_ORDER_LINE_NO"));
					purcOrderLine = orderLines[0];
				}

                using (Part part = new Part(databaseInstanceName))
                {
					part.Load(purcOrderLine.ToString("PART_ID"));

					if (part.Row == null)
						throw new UserException(this, "ReceivingInspectionPartNotFound", purcOrderLine.ToString("PART_ID"));
                    // Parts flagged PIECE_TRACKED = "Y" cannot be inspected through this
                    // transaction.
                    if (part.Row.ToString("PIECE_TRACKED") == "Y")
						throw new UserException(this, "ReceivingInspectionPieceTrackedPartNotSupported");

					partRow = part.Row;
                    partDataSet = part.DataSet;
					partID = partRow.ToString("ID");
				}

                // The trace profile is looked up by site and part; traceProfileRow stays null when
                // none exists.
                using (TraceProfile traceProfile = new TraceProfile(databaseInstanceName))
                {
					traceProfile.Load(siteID, partID);
					traceProfileRow = traceProfile.Row;
				}

                // Three cases: trace rows supplied need a profile with APPLY_TO_REC = "Y" and
                // matching totals; no trace rows but a profile present throws below; neither
                // present goes on without trace checks. An empty part ID skips both branches.
                if (partID.Length > 0 && dataSet.Tables["TRACE"].Rows.Count > 0)
                {
					if (traceProfileRow == null)
						throw new UserException(this, "ReceivingInspectionTracedPartNotTraced", partID);
					if (traceProfileRow.ToString("APPLY_TO_REC") != "Y")
						throw new UserException(this, "ReceivingInspectionTraceProfleNotApplicable", partID);

					// The header is row 0, the only row allowed by the count check above.
					DataRow inspPar = (DataRow)dataSet.Tables["RECEIVING_INSPECTION"].Rows[0];
					decimal trlqty = 0;
					decimal trrqty = 0;
					// Example: header released 5 and rejected 2 with trace rows A (3, 1) and B (2,
					// 1) gives totals 5 and 2, which match; any difference throws.
					foreach (DataRow ctrace in dataSet.Tables["TRACE"].Rows)
					{
						trlqty += ctrace.ToDecimal("QTY_RELEASED");
						trrqty += ctrace.ToDecimal("QTY_REJECTED");
					}

					if (inspPar.ToDecimal("QTY_RELEASED") != trlqty || inspPar.ToDecimal("QTY_REJECTED") != trrqty)
						throw new UserException(this, "ReceivingInspectionTraceQtysDoNotMachHeader"); 
					
					// Every RECEIVER_LINE row of the loaded receiver is paired with every trace
					// row, and each pair needs a TRACE_INV_TRANS row for the part, trace ID and
					// that line's TRANSACTION_ID.
					foreach (DataRow crRow in receiverDataSet.Tables["RECEIVER_LINE"].Rows )
					{
						int cTransactionID = crRow.ToInt32("TRANSACTION_ID");
						foreach (DataRow trdr in dataSet.Tables["TRACE"].Rows)
						{
							using (Query q = NewQuery())
							{
								q.Prepare("select PART_ID, TRACE_ID from VMFG.TRACE_INV_TRANS where PART_ID = ? and TRACE_ID = ? and TRANSACTION_ID = ?  ");
								q.Parameters[0] = partID;
								q.Parameters[1] = trdr.ToString("TRACE_ID");
								q.Parameters[2] = cTransactionID;
								q.Execute();
								if (q.Read() == false)
									throw new UserException(this, "ReceivingInspectionInvalidTraceID");
							}
						}
					}
                }
                else if (partID.Length > 0 && dataSet.Tables["TRACE"].Rows.Count == 0 && traceProfileRow != null)
					throw new UserException(this, "ReceivingInspectionTraceRequired");

                // A release location is accepted only when both IDs are given; otherwise both are
                // replaced by the part's default.
                if (row.IsNotNull("RELEASE_TO_WAREHOUSE_ID") && row.IsNotNull("RELEASE_TO_LOCATION_ID"))
                {
                    warehouseID = row.ToString("RELEASE_TO_WAREHOUSE_ID");
                    locationID = row.ToString("RELEASE_TO_LOCATION_ID");
                    using (Query q = NewQuery())
                    {
                        // The location must have a PART_LOCATION row for this part whose STATUS is
                        // not 'H'.
                        q.Prepare("select STATUS, LOCKED from VMFG.PART_LOCATION where PART_ID = ? and LOCATION_ID = ? and WAREHOUSE_ID = ? and STATUS <> 'H' ");
                        q.Parameters[0] = partID;
                        q.Parameters[1] = locationID;
                        q.Parameters[2] = warehouseID;
                        q.Execute();
                        if (q.Read() == false)
                            throw new UserException(this, "ReceivingInspectionPartLocInventoryNotActive", locationID, warehouseID, partID);
                    }
                }
                else
                {
                    // Asks for the part's default warehouse and location at the site with
                    // INSPECTION false and REQUESTED_STATUS "A"; the first result row supplies
                    // both IDs.
                    getPartDefaultWhseLoc = new GetPartDefaultWhseLoc(DatabaseInstanceName);
                    getPartDefaultWhseLoc.Prepare();
                    DataRow inputRow = getPartDefaultWhseLoc.NewInputRow(1);
                    inputRow["PART_ID"] = partID;
                    inputRow["INSPECTION"] = false;
                    inputRow["SITE_ID"] = siteID;
                    inputRow["REQUESTED_STATUS"] = "A";
                    getPartDefaultWhseLoc.Execute();
                    DataRow defaultLocationRow = (DataRow)getPartDefaultWhseLoc.Tables["GET_DEF_WHSE_LOC_RESULT"].Rows[0];
                    warehouseID = defaultLocationRow.ToString("WAREHOUSE_ID");
                    locationID = defaultLocationRow.ToString("LOCATION_ID");

                    // Writing the default back onto the header row means the row Transact posts
                    // carries the same location, which the release transfer reads.
                    row["RELEASE_TO_WAREHOUSE_ID"] = this.warehouseID;
                    row["RELEASE_TO_LOCATION_ID"] = this.locationID;
                }

				decimal returnQty = row.ToDecimal("QTY_REJECTED");
				stockReturnQty = row.ToDecimal("QTY_REJECTED");
				decimal releaseQty = row.ToDecimal("QTY_RELEASED");
				stockReleaseQty = row.ToDecimal("QTY_RELEASED");
                // Conversion happens only for a part line whose purchase unit differs from its
                // stock unit; the rejected and released quantities are converted separately with
                // the same lookup, prepared again before each run.
                if (partID.Length > 0 && inspReceiverRow.ToString("PURCHASE_UM") != inspReceiverRow.ToString("STOCK_UM"))
				{
                    using (UnitofMeasureConversion umConversion = new UnitofMeasureConversion(DatabaseInstanceName))
                    {
                        umConversion.Prepare();
                        DataRow rtnParms = umConversion.NewInputRow(1);
                        rtnParms["PART_ID"] = partID;
                        rtnParms["FROM_UM"] = inspReceiverRow.ToString("PURCHASE_UM");
                        rtnParms["TO_UM"] = inspReceiverRow.ToString("STOCK_UM");
                        rtnParms["FROM_QTY"] = returnQty;
                        umConversion.Execute();
                        // Example: if converting from the purchase unit to the stock unit
                        // multiplies by 12, a rejected quantity of 2 becomes a stock quantity of
                        // 24.
                        stockReturnQty = ((DataRow)umConversion.Tables["CONVERT_UM_RESULT"].Rows[0]).ToDecimal("TO_QTY");

                        umConversion.Prepare();
                        DataRow relParms = umConversion.NewInputRow(1);
                        relParms["PART_ID"] = partID;
                        relParms["FROM_UM"] = inspReceiverRow.ToString("PURCHASE_UM");
                        relParms["TO_UM"] = inspReceiverRow.ToString("STOCK_UM");
                        relParms["FROM_QTY"] = releaseQty;
                        umConversion.Execute();
                        stockReleaseQty = ((DataRow)umConversion.Tables["CONVERT_UM_RESULT"].Rows[0]).ToDecimal("TO_QTY");
                    }
				}
				// The lists grow together, one entry each per validated row; the posting methods
				// read them by the index of their own query's result row.
				this.naReturnUserQty.Add(returnQty);
				this.naReturnStockQty.Add(stockReturnQty);
				this.naReleaseUserQty.Add(releaseQty);
				this.naReleaseStockQty.Add(stockReleaseQty);
				this.saEditWarehouseID.Add(row.ToString("RELEASE_TO_WAREHOUSE_ID"));
				this.saEditLocationID.Add(row.ToString("RELEASE_TO_LOCATION_ID"));
				this.saPurchaseUM.Add(inspReceiverRow.ToString("PURCHASE_UM"));
				this.saStockUM.Add(inspReceiverRow.ToString("STOCK_UM"));
			}
		}

		/// <summary>
		/// Posts each header row in receiver and line order: the release first, then the return,
		/// then the receiver line update. The order matters because both posting queries select
		/// only lines with INSPECT_QTY &gt; 0, and the update below lowers INSPECT_QTY, possibly to
		/// zero.
		/// </summary>
		private void Transact(DataSet dataSet)
		{
			foreach (DataRow row in dataSet.Tables[0].Select(null, "RECEIVER_ID, RECEIVER_LINE_NO ASC"))
			{
				// The flag is written onto the receiver line as "Y" or "N".
				bool dataCollectionComplete = row.ToBoolean("DATA_COLLECTION_COMPLETE");
				if (row.ToDecimal("QTY_RELEASED") > 0)
					ReleaseReceiverTransactions(row);
				if (row.ToDecimal("QTY_REJECTED") > 0)
					ReturnReceiverTransactions(row);
				using (Receiver receiver = new Receiver(databaseInstanceName))
				{
					receiver.Load(row.ToString("RECEIVER_ID"));

					if (receiver.Row != null)
					{
						// The filter quotes the receiver ID and compares LINE_NO to the header's
						// line number.
						string filter = DataTable.FormatExpression("RECEIVER_ID = '{0}' AND LINE_NO = {1} ",
							row.ToString("RECEIVER_ID"), row.ToString("RECEIVER_LINE_NO"));
						foreach (DataRow rcRow in receiver.Tables["RECEIVER_LINE"].Select(filter))
						{
							// Example: INSPECT_QTY 10 with 6 released and 3 rejected leaves 1
							// still to inspect.
							decimal insp = rcRow.ToDecimal("INSPECT_QTY")- row.ToDecimal("QTY_RELEASED")- row.ToDecimal("QTY_REJECTED");

							rcRow["DATA_COLL_COMP"] = dataCollectionComplete ? "Y" : "N";
							rcRow["INSPECT_QTY"] = insp;
							// The inspection reason is copied to the receiver line only when
							// nothing was released.
							if (row.ToDecimal("QTY_RELEASED") == 0)
								rcRow["INSP_REASON_CD"] = row["INSPECTION_REASON"];
						}
					}
					receiver.Save();
				}
			}
		}

        /// <summary>
        /// Runs the given MAX query into a fresh dataset and returns the result plus one, or -1
        /// when no row comes back; for a MAX_ID of 5000 it returns 5001. Callers treat this as a
        /// first guess and retry with higher IDs on a duplicate key.
        /// </summary>
        private int GetNextInvTransID(Query invTransQuery, string sql)
        {
            DataSet dataSet = new DataSet();
            int invTransID = -1;

            invTransQuery.Prepare(sql);
            invTransQuery.FillDataSet(dataSet, "INV_TRANS");

            if (dataSet.Tables["INV_TRANS"].Rows.Count > 0)
                invTransID = ((DataRow)dataSet.Tables["INV_TRANS"].Rows[0]).ToInt32("MAX_ID") + 1;

            return invTransID;
        }

        /// <summary>
        /// Returns true when the insert succeeds and false only when the exception message contains
        /// "duplicate key", so callers can retry with the next ID; any other exception is rethrown.
        /// </summary>
        private bool ExecuteInventory(Updater updaterInventory)
        {
            try
            {
                updaterInventory.Execute();
                return true;
            }
            catch (Exception e)
            {
                if (e.Message.IndexOf("duplicate key") > -1)
                    return false;
                else
                    throw e;
            }
        }

		/// <summary>
		/// Posts the released quantity for the receiver line. For each matching line it works out
		/// costs per stock unit, issues as much as possible straight to linked work-order
		/// requirements with an INVENTORY_TRANS, TRACE_INV_TRANS and INV_TRANS_DIST row per
		/// requirement, and moves any remainder from the receipt location to the release location
		/// as an outgoing and an incoming INVENTORY_TRANS pair. It returns early when no line
		/// qualifies, when work orders take the whole release, or when the line is consumable.
		/// </summary>
		private void ReleaseReceiverTransactions(DataRow dataRow)
		{
			int transactionID = -1;
			decimal relQty = dataRow.ToDecimal("QTY_RELEASED");


			// Accumulates the quantity issued to work orders across requirement rows.
			decimal thisissueqty = 0;
            decimal ln_std_mat_unit = 0, ln_std_lbr_unit = 0, ln_std_bdn_unit = 0, ln_std_svc_unit = 0;
			decimal ln_ext_mat_ext = 0, ln_ext_lbr_ext = 0, ln_ext_bdn_ext = 0, ln_ext_svc_ext = 0, ln_extbdn_bord_ext = 0;
            decimal ln_conv_factor = 0;
            decimal ln_rcv_qty = 0, ln_extbdn_bord_perc = 0, ln_extbdn_bord_unit = 0, ln_bdn_borden = 0;
            decimal ln_org_rcv_indx = 0, ln_recv_len = 0, ln_burden_percent = 0, ln_burden_perunit = 0;
            int i;

			// Site and accounting entity are loaded once per instance from the siteID set in
			// Validate; the accounting entity supplies COSTING_INTERLEVEL for the issue costs.
			if (site == null)
			{
				site = new Site(databaseInstanceName);
				site.Load(siteID);
			}

			if (accountingEntity == null)
			{
				accountingEntity = new AccountingEntity(databaseInstanceName);
				accountingEntity.Load(siteID);
			}

			string receiverID = dataRow.ToString("RECEIVER_ID");
			int receiverLineNo = dataRow.ToInt32("RECEIVER_LINE_NO");
			DataSet dataSet = new DataSet();
			// Joins the receiver line to its purchase order line, the order, part site, part,
			// matching payable line and the original receipt inventory transaction; only lines
			// with INSPECT_QTY > 0 are returned, and the outer-joined columns may be DBNull.
			string query = "NATIVE_SYNTAX: SELECT RL.PURC_ORDER_ID as sPurcOrderID, " +
						" RL.PURC_ORDER_LINE_NO as nLINE_NO, RL.RECEIVED_QTY as nRECEIVED_QTY,  " +
						" RL.INSPECT_QTY as nUSER_REMAINING_QTY, RL.USER_RECEIVED_QTY as nUSER_RECEIVED_QTY, RL.TRANSACTION_ID as nRCV_TRANSACTION_ID, " +
						" PL.PART_ID as sPART_ID, PL.UNIT_PRICE as nUNIT_PRICE, PL.FIXED_CHARGE as nFIXED_CHARGE, " +
						" PL.ORDER_QTY as nORDER_QTY,  PL.USER_ORDER_QTY as nUSER_ORDER_QTY, " +
						" PL.VENDOR_PART_ID as sVENDOR_PART_ID, PL.WAREHOUSE_ID as sPURC_WAREHOUSE_ID, PL.ALLOCATED_QTY as nALLOCATED_QTY, " +
						" PL.FULFILLED_QTY as nFULFILLED_QTY,  PL.PURCHASE_UM as sPURCHASE_UM,  PO.SELL_RATE as nSELL_RATE," +
						"RL.INVOICE_ID as sINVOICE_ID,   RL.DIMENSIONS_UM as sDIMENSIONS_UM, " +
						" PL.TRADE_DISC_PERCENT as nTRADE_DISC_PERCENT,  PL.WBS_CODE as sWBS_CODE," +
						"PL.PROJ_REF_SEQ_NO as nPROJ_REF_SEQ_NO, PL.PROJ_REF_SUB_ID as sPROJ_REF_SUB_ID," +
						"RL.LINE_NO as nRECV_LINE_NO, IT.WAREHOUSE_ID AS sOLD_WAREHOUSE_ID," +
						"IT.LOCATION_ID AS sOLD_LOCATION_ID, IT.COST_CATEGORY_ID AS sCOST_CATEGORY_ID," +
						" IT.DEPARTMENT_ID AS sDEPARTMENT_ID, APL.AMOUNT AS nINVOICE_AMOUNT, APL.QTY AS nINVOICE_QTY, " +
						" APL.FIXED_CHARGE AS APL_FIXED_CHARGE, PS.UNIT_MATERIAL_COST AS nUNIT_MATERIAL_COST," +
						" PS.UNIT_LABOR_COST AS nUNIT_LABOR_COST, PS.UNIT_BURDEN_COST AS nUNIT_BURDEN_COST, " +
						" PS.UNIT_SERVICE_COST AS nUNIT_SERVICE_COST, PS.FIXED_COST AS nFIXED_COST," +
						" PS.PURC_BUR_PERCENT as nPURC_BUR_PERCENT, PS.PURC_BUR_PER_UNIT as nPURC_BUR_PER_UNIT, " +
						" PS.BURDEN_PERCENT as nBURDEN_PERCENT, PS.BURDEN_PER_UNIT as nBURDEN_PER_UNIT," +
                        " P.CONSUMABLE as PART_CONSUMABLE, PS.CONSUMABLE AS PS_CONSUMABLE" +
                        " FROM RECEIVER_LINE RL inner join PURC_ORDER_LINE PL on RL.PURC_ORDER_ID = PL.PURC_ORDER_ID " +
                        " AND RL.PURC_ORDER_LINE_NO = PL.LINE_NO inner join " +
                        " PURCHASE_ORDER PO on RL.PURC_ORDER_ID = PO.ID left outer join " +
                        " PART_SITE PS ON PS.SITE_ID = PO.SITE_ID AND PS.PART_ID = PL.PART_ID left outer join " +
                        " PART P ON PS.PART_ID = P.ID left outer join PAYABLE_LINE APL on APL.PURC_ORDER_ID = " +
                        " PL.PURC_ORDER_ID and APL.PURC_ORDER_LINE_NO = PL.LINE_NO and APL.RECEIVER_ID = " +
                        " RL.RECEIVER_ID AND APL.VOUCHER_ID = RL.INVOICE_ID left outer join INVENTORY_TRANS IT " +
                        " ON IT.TRANSACTION_ID = RL.TRANSACTION_ID WHERE " +
                        "  RL.RECEIVER_ID = ? " +
                        "  AND RL.LINE_NO = ? " +
                        "      AND RL.INSPECT_QTY > 0 " +
                        "  ORDER BY " +
                        " RL.PURC_ORDER_LINE_NO";
			using (Query receiverLineQuery = NewQuery())
			{
				receiverLineQuery.Prepare(query);
				receiverLineQuery.Parameters[0] = receiverID;
				receiverLineQuery.Parameters[1] = receiverLineNo;

				receiverLineQuery.FillDataSet(dataSet, "hSql1");

				// No line still waiting on inspection means nothing is posted.
				if (dataSet.Tables["hSql1"].Rows.Count == 0)
					return;
			}
			for (i = 0; i < dataSet.Tables["hSql1"].Rows.Count; ++i)
			{
                this.inspReceiverRow.ToString("STOCK_UM");
                

				// Totals CALC_QTY and ISSUED_QTY of the work-order requirements linked to this
				// purchase order line, leaving out requirements with STATUS 'X'.
				using (Query linkedDemandQuery = NewQuery())
				{
                    string querystring ="NATIVE_SYNTAX: SELECT SUM(R.CALC_QTY) AS CALC_QTY, SUM(R.ISSUED_QTY) AS ISSUED_QTY " +
                                  " FROM DEMAND_SUPPLY_LINK L, REQUIREMENT R " +
                                  " WHERE L.SUPPLY_TYPE = 'PO' " +
                                  " AND L.SUPPLY_BASE_ID = ? " +
                                  " AND L.SUPPLY_SEQ_NO = ? " +
                                  "AND R.WORKORDER_TYPE = 'W' AND L.DEMAND_TYPE = 'RQ' " +
                                  " AND L.DEMAND_BASE_ID = R.WORKORDER_BASE_ID " +
                                  " AND L.DEMAND_LOT_ID = R.WORKORDER_LOT_ID " +
                                  " AND L.DEMAND_SPLIT_ID = R.WORKORDER_SPLIT_ID " +
                                  " AND L.DEMAND_SUB_ID = R.WORKORDER_SUB_ID " +
                                  " AND L.DEMAND_SEQ_NO = R.OPERATION_SEQ_NO " +
                                  " AND L.DEMAND_NO = R.PIECE_NO" +
                                  " AND R.STATUS != 'X' ";
					linkedDemandQuery.Prepare(querystring);
					linkedDemandQuery.Parameters[0] = (string)dataSet.Tables["hSql1"].Rows[i]["sPurcOrderID"].ToString();
					linkedDemandQuery.Parameters[1] = (string)dataSet.Tables["hSql1"].Rows[i]["nLINE_NO"].ToString();
					try
					{
						linkedDemandQuery.FillDataSet(dataSet, "DSL");

						if (dataSet.Tables["DSL"].Rows.Count > 0)
						{
							// A null total counts as zero, and any exception from the query also
							// sets both totals to zero.
							if (dataSet.Tables["DSL"].Rows[0]["CALC_QTY"] == DBNull.Value)
								ln_rcv_qty = 0;
							else
								ln_rcv_qty = Convert.ToDecimal(dataSet.Tables["DSL"].Rows[0]["CALC_QTY"]);
							if (dataSet.Tables["DSL"].Rows[0]["ISSUED_QTY"] == DBNull.Value)
								ln_org_rcv_indx = 0;
							else
								ln_org_rcv_indx = Convert.ToDecimal(dataSet.Tables["DSL"].Rows[0]["ISSUED_QTY"]);
						}
					}
					catch
					{
						ln_rcv_qty = 0;
						ln_org_rcv_indx = 0;
					}
				}

				// Outstanding linked demand, capped at the released quantity: CALC 10 and ISSUED 4
				// give 6, and a release of 5 caps it at 5.
				ln_recv_len = ln_rcv_qty - ln_org_rcv_indx;
				if (ln_recv_len > relQty)
					ln_recv_len = relQty;

				// The query's received quantities are replaced by the validated release
				// quantities, stock and user units, taken at the same index.
				dataSet.Tables["hSql1"].Rows[i]["nRECEIVED_QTY"] = this.naReleaseStockQty[i];
				dataSet.Tables["hSql1"].Rows[i]["nUSER_RECEIVED_QTY"] = this.naReleaseUserQty[i];
				string pWarehouseID = this.saEditWarehouseID[i];
				string pLocationID = this.saEditLocationID[i];

				// The query filter already requires a positive INSPECT_QTY here.
				if (Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[i]["nUSER_REMAINING_QTY"]) > 0)
				{
					// When the receipt transaction ID is null, costing and the work-order link
					// query are skipped and woLinkTable keeps whatever it held before.
					if (dataSet.Tables["hSql1"].Rows[i]["nRCV_TRANSACTION_ID"] != DBNull.Value)
					{
						string lc_oap_lntype_part_flag;
						// Burden percent and per-unit amounts come from the part site only for
						// part lines; other lines use zero.
						if (dataSet.Tables["hSql1"].Rows[i]["sPART_ID"].ToString().Length > 0)
						{
							ln_burden_percent = Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[i]["nBURDEN_PERCENT"]);
							ln_burden_perunit = Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[i]["nBURDEN_PER_UNIT"]);
						}
						else
						{
							ln_burden_percent = 0;
							ln_burden_perunit = 0;
						}
						// Without standard costing the unit price is taken from the invoice when
						// both amount and quantity exist, extended over the user quantity, and
						// turned into a cost per stock unit: price 2.50 × user quantity 4 = 10.00,
						// and 10.00 / 48 stock units = 0.208333. With standard costing both the
						// factor and the fixed charge are zero.
						if (!applGlobal.StandardCosting)
						{
							if (dataSet.Tables["hSql1"].Rows[i]["nINVOICE_AMOUNT"] != DBNull.Value &&
								dataSet.Tables["hSql1"].Rows[i]["nINVOICE_QTY"] != DBNull.Value)
								dataSet.Tables["hSql1"].Rows[i]["nUNIT_PRICE"] =
									Math.MathExtensions.DecimalRound((Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[i]["nINVOICE_AMOUNT"]) /
									Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[i]["nINVOICE_QTY"])), 6);

							ln_extbdn_bord_ext = Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[i]["nUNIT_PRICE"]) * Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[i]["nUSER_RECEIVED_QTY"]);
							ln_extbdn_bord_ext = Math.MathExtensions.DecimalRound(ln_extbdn_bord_ext, 2);

							// A zero stock received quantity makes this decimal division throw.
							ln_conv_factor = Math.MathExtensions.DecimalRound((ln_extbdn_bord_ext/ Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[i]["nRECEIVED_QTY"])), 6);
							
							ln_bdn_borden = Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[i]["nFIXED_CHARGE"]);
							ln_bdn_borden = Math.MathExtensions.DecimalRound(ln_bdn_borden, 4);
						}
						else
						{
							ln_conv_factor = 0;
							ln_bdn_borden = 0;
						}

						// ln_rcv_qty now holds the stock received quantity rather than the demand
						// total used above.
						ln_rcv_qty = Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[i]["nRECEIVED_QTY"]);
						ln_extbdn_bord_perc = Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[i]["nTRADE_DISC_PERCENT"]);
						// Turns the trade discount percent into a multiplier: 10 gives 0.9.
						ln_extbdn_bord_perc = 1 - (ln_extbdn_bord_perc/ 100);
						// Example: 48 × 0.208333 × 0.9 + fixed charge 0 rounds to 9.00.
						ln_ext_mat_ext = Math.MathExtensions.DecimalRound(ln_rcv_qty * ln_conv_factor * ln_extbdn_bord_perc +
							ln_bdn_borden, 2);

						// Labor, burden and service extents hold whatever the locals carry at this
						// point, zero on the first pass.
						var sumOfMaterialAndLabelOverlapAndBurden = ln_ext_mat_ext + ln_ext_lbr_ext + ln_ext_bdn_ext + ln_ext_svc_ext;

						// Purchase burden percent and per-unit amount are read from the first
						// result row.
						ln_extbdn_bord_perc = Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[0]["nPURC_BUR_PERCENT"]);
						ln_extbdn_bord_perc /= 100;
						ln_extbdn_bord_unit = Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[0]["nPURC_BUR_PER_UNIT"]);

						// Example: a sum of 9.00 at 5% gives 0.45, plus 48 × 0.01 per unit = 0.48,
						// so 0.93 is added to the burden extent.
						var purchasedBurdenExtended = sumOfMaterialAndLabelOverlapAndBurden * ln_extbdn_bord_perc;
						var totalBurden = ln_rcv_qty * ln_extbdn_bord_unit;
						ln_extbdn_bord_ext = Math.MathExtensions.DecimalRound(purchasedBurdenExtended + totalBurden, 2);
						
						ln_ext_bdn_ext += ln_extbdn_bord_ext;

                        // Unit costs per stock unit, rounded to six places, are what each
                        // work-order issue below is priced from.
                        ln_std_mat_unit = Math.MathExtensions.DecimalRound(ln_ext_mat_ext / ln_rcv_qty, 6);
                        ln_std_lbr_unit = Math.MathExtensions.DecimalRound(ln_ext_lbr_ext / ln_rcv_qty,6);
                        ln_std_bdn_unit = Math.MathExtensions.DecimalRound(ln_ext_bdn_ext / ln_rcv_qty,6);
                        ln_std_svc_unit = Math.MathExtensions.DecimalRound(ln_ext_svc_ext / ln_rcv_qty,6);

						// Lists each linked requirement with its link ID, for supply types 'PO'
						// and 'PD', excluding requirements with STATUS 'X'.
						lc_oap_lntype_part_flag = "NATIVE_SYNTAX: SELECT L.ID as nDSL_ID, " +
                                                "R.WORKORDER_TYPE as sTYPE, R.WORKORDER_BASE_ID as sBASE_ID, "  +
                                                "R.WORKORDER_LOT_ID as sLOT_ID, R.WORKORDER_SPLIT_ID as sSPLIT_ID, "  +
                                                "R.WORKORDER_SUB_ID as sSUB_ID, R.OPERATION_SEQ_NO as nSEQ_NO, " +
                                                "R.PIECE_NO as nPIECE_NO, R.CALC_QTY as nCALC_QTY, "+
                                                "R.ISSUED_QTY as nISSUED_QTY, R.ALLOCATED_QTY as nALLOCATED_QTY, " +
                                                "R.FULFILLED_QTY as nFULFILLED_QTY  FROM DEMAND_SUPPLY_LINK L, REQUIREMENT R " +
                                                " WHERE L.SUPPLY_TYPE IN ( 'PO', 'PD') " +
                                                " AND L.SUPPLY_BASE_ID = ? " +
                                                " AND L.SUPPLY_SEQ_NO =  ? " +
                                               " AND R.WORKORDER_TYPE = 'W' " +
                                               " AND L.DEMAND_TYPE = 'RQ' " +
                                               " AND L.DEMAND_BASE_ID = R.WORKORDER_BASE_ID " +
                                               " AND L.DEMAND_LOT_ID = R.WORKORDER_LOT_ID " +
                                               " AND L.DEMAND_SPLIT_ID = R.WORKORDER_SPLIT_ID " +
                                               " AND L.DEMAND_SUB_ID = R.WORKORDER_SUB_ID " +
                                               " AND L.DEMAND_SEQ_NO = R.OPERATION_SEQ_NO " +
                                               " AND L.DEMAND_NO = R.PIECE_NO" +
                                               " AND R.STATUS NOT IN ('X')";
						using (Query woLinkQuery = NewQuery())
						{
							woLinkQuery.Prepare(lc_oap_lntype_part_flag);
							woLinkQuery.Parameters[0] = (string)dataSet.Tables["hSql1"].Rows[i]["sPurcOrderID"].ToString();
                            woLinkQuery.Parameters[1] = (string)dataSet.Tables["hSql1"].Rows[i]["nLINE_NO"].ToString();
							woLinkQuery.FillDataSet(dataSet, "woLink");
							// The copy outlives this query and is shared with
							// ReturnReceiverTransactions, which reads its issued quantities to
							// reverse work-order issues.
							woLinkTable = (Bridevel.Data.DataTable)dataSet.Tables["woLink"].Copy();
						}
					}

					// Issues to each linked requirement in turn: the issue quantity is the smaller
					// of the release still unissued and the requirement's outstanding quantity.
					// With 5 unissued and requirements outstanding 3 and 4, the first gets 3 and
					// the second 2.
					foreach (DataRow row in woLinkTable.Rows)
					{
						if (Convert.ToDecimal(dataSet.Tables["hSql1"].Rows[i]["nUSER_REMAINING_QTY"]) <= 0) 
							break;

						decimal ln_outstand_qty = row.ToDecimal("nCALC_QTY") - row.ToDecimal("nISSUED_QTY");
                        decimal ln_issue_qty = System.Math.Min(ln_recv_len, ln_outstand_qty);

						ln_ext_mat_ext = Math.MathExtensions.DecimalRound(ln_std_mat_unit * ln_issue_qty, 2);
						ln_ext_lbr_ext = Math.MathExtensions.DecimalRound(ln_std_lbr_unit * ln_issue_qty, 2);
						ln_ext_bdn_ext = Math.MathExtensions.DecimalRound(ln_std_bdn_unit * ln_issue_qty, 2);
						ln_ext_svc_ext = Math.MathExtensions.DecimalRound(ln_std_svc_unit * ln_issue_qty, 2);

						// Part-site burden is added on top of the issue's extended costs: per-unit
						// burden × issue quantity plus the cost sum × burden percent.
						decimal ln_bdn_unit_ext = ln_issue_qty * ln_burden_perunit;
						decimal ln_bdn_perc = ln_burden_percent / 100;

						var sum = ln_ext_mat_ext + ln_ext_lbr_ext + ln_ext_bdn_ext + ln_ext_svc_ext;
						ln_extbdn_bord_ext = ln_bdn_unit_ext + (sum * ln_bdn_perc);
						
						ln_extbdn_bord_ext = Math.MathExtensions.DecimalRound(ln_extbdn_bord_ext, 2);
						ln_ext_bdn_ext += ln_extbdn_bord_ext;
						// With COSTING_INTERLEVEL "F" all four costs are folded into material, the
						// others are zeroed, and the burden cost ends up equal to the added burden
						// when that is non-zero.
						if (((DataRow)accountingEntity.Row).ToString("COSTING_INTERLEVEL") == "F")
						{
							ln_ext_mat_ext = ln_ext_mat_ext + ln_ext_lbr_ext + ln_ext_bdn_ext + ln_ext_svc_ext;
							ln_ext_lbr_ext = 0;
							ln_ext_bdn_ext = 0;
							ln_ext_svc_ext = 0;
							if (ln_extbdn_bord_ext != 0)
							{
								ln_ext_bdn_ext = ln_ext_mat_ext - ln_extbdn_bord_ext;
								ln_ext_bdn_ext = ln_extbdn_bord_ext;
							}
						}

						// Requirements with nothing outstanding, or nothing left to issue, post no
						// rows.
						if (ln_issue_qty > 0)
						{
							using (Query invTransQuery = NewQuery())
								transactionID = GetNextInvTransID(invTransQuery, "select MAX(TRANSACTION_ID) as MAX_ID from VMFG.INVENTORY_TRANS");

							// Parameters are assigned by position in the same order as this column
							// list.
							string lc_iu_wo_inv = "INSERT " +
								" INTO " +
								" INVENTORY_TRANS " +
								"      (" +
								"          TRANSACTION_ID, " +
								"          SITE_ID, " +
								"          WORKORDER_TYPE, " +
								"          WORKORDER_BASE_ID, " +
								"          WORKORDER_LOT_ID, " +
								"          WORKORDER_SPLIT_ID, " +
								"          WORKORDER_SUB_ID, " +
								"          OPERATION_SEQ_NO, " +
								"          REQ_PIECE_NO, " +
								"          PURC_ORDER_ID, " +
								"          PURC_ORDER_LINE_NO, " +
								"          TYPE, " +
								"          CLASS, " +
								"          QTY, " +
								"          TRANSACTION_DATE, " +
								"          PART_ID, " +
								"          WAREHOUSE_ID, " +
								"          LOCATION_ID, " +
								"          ACT_MATERIAL_COST, " +
								"          ACT_LABOR_COST, " +
								"          ACT_BURDEN_COST, " +
								"          ACT_SERVICE_COST, " +
								"          USER_ID, " +
								"          POSTING_CANDIDATE, " +
								"          ADD_BURDEN, " +
								"          DESCRIPTION, " +
								"          COST_CATEGORY_ID, " +
								"          DEPARTMENT_ID " +
								"      )";

							using (Updater updaterInventory = NewUpdater("INVENTORY_TRANS"))
							{
								// prepare once before the while loop to save time
								updaterInventory.Prepare(lc_iu_wo_inv);

								updaterInventory.Parameters[0] = transactionID;
								updaterInventory.Parameters[1] = siteID;
								updaterInventory.Parameters[2] = row.ToString("sTYPE");
								updaterInventory.Parameters[3] = row.ToString("sBASE_ID");
								updaterInventory.Parameters[4] = row.ToString("sLOT_ID");
								updaterInventory.Parameters[5] = row.ToString("sSPLIT_ID");
								updaterInventory.Parameters[6] = row.ToString("sSUB_ID");
								updaterInventory.Parameters[7] = row.ToInt32("nSEQ_NO");
								updaterInventory.Parameters[8] = row.ToInt32("nPIECE_NO");
								updaterInventory.Parameters[9] = (string)dataSet.Tables["hSql1"].Rows[i]["sPurcOrderID"].ToString();
                                updaterInventory.Parameters[10] = (string)dataSet.Tables["hSql1"].Rows[i]["nLINE_NO"].ToString();
								updaterInventory.Parameters[11] = "O";
								updaterInventory.Parameters[12] = "I";
								updaterInventory.Parameters[13] = ln_issue_qty;
								updaterInventory.Parameters[14] = DateTime.Today;
								updaterInventory.Parameters[15] = (string)this.inspReceiverRow.ToString("PART_ID");
								updaterInventory.Parameters[16] = (string)dataSet.Tables["hSql1"].Rows[i]["sOLD_WAREHOUSE_ID"].ToString();
								updaterInventory.Parameters[17] = (string)dataSet.Tables["hSql1"].Rows[i]["sOLD_LOCATION_ID"].ToString();
								updaterInventory.Parameters[18] = ln_ext_mat_ext;
								updaterInventory.Parameters[19] = ln_ext_lbr_ext;
								updaterInventory.Parameters[20] = ln_ext_bdn_ext;
								updaterInventory.Parameters[21] = ln_ext_svc_ext;
								updaterInventory.Parameters[22] = "APIToolkit";
								updaterInventory.Parameters[23] = "N";
								updaterInventory.Parameters[24] = ln_extbdn_bord_ext;
								updaterInventory.Parameters[25] = GetMessage("ReceivingInspectionReleaseToWorkOrder", receiverID, row.ToString("sBASE_ID"));
								updaterInventory.Parameters[26] = (string)dataSet.Tables["hSql1"].Rows[i]["sCOST_CATEGORY_ID"].ToString();
								updaterInventory.Parameters[27] = (string)dataSet.Tables["hSql1"].Rows[i]["sDEPARTMENT_ID"].ToString();
 
								// Each duplicate key moves the ID up by one until the insert
								// succeeds; transactionID then holds the posted ID used by the
								// trace and distribution rows below.
								while (!ExecuteInventory(updaterInventory))
								{
									transactionID++;
									updaterInventory.Parameters[0] = transactionID;
								}
								thisissueqty += ln_issue_qty;
								ln_recv_len -= ln_issue_qty;
								// The issued quantity replaces the link row's nISSUED_QTY, which
								// later caps the reversal of this issue on a return.
								row["nISSUED_QTY"] = ln_issue_qty;
							}

							// Splits the issue across trace rows in order, each taking at most its
							// released quantity until the issue is used up, stored as negatives:
							// an issue of 3 with traces A 2 and B 4 writes A −2 and B −1.
							decimal ln_recv_lenrem = ln_issue_qty;
							foreach (DataRow trow1 in dataRow.Table.DataSet.Tables["TRACE"].Rows)
							{
								decimal cqty = trow1.ToDecimal("QTY_RELEASED");
								if (cqty > ln_recv_lenrem) cqty = ln_recv_lenrem;

								using (Updater traceInvTransInsert = NewUpdater("TRACE_INV_TRANS"))
								{
									traceInvTransInsert.Prepare("INSERT INTO TRACE_INV_TRANS ( PART_ID, TRACE_ID, TRANSACTION_ID,QTY)");
									traceInvTransInsert.Parameters[0] = this.inspReceiverRow.ToString("PART_ID");
									traceInvTransInsert.Parameters[1] = trow1["TRACE_ID"];
									traceInvTransInsert.Parameters[2] = transactionID;
									traceInvTransInsert.Parameters[3] = cqty * -1;
									traceInvTransInsert.Execute();
								}
								ln_recv_lenrem -= cqty;
								if (ln_recv_lenrem <= 0) break;
							}

							// Links the receipt transaction to this issue with its quantity, costs
							// and the demand-supply link ID.
							using (Updater invTransDistInsert = NewUpdater("INV_TRANS_DIST"))
							{
								invTransDistInsert.Prepare("INSERT INTO INV_TRANS_DIST ( IN_TRANS_ID, OUT_TRANS_ID, DIST_QTY," +
									"ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, DEMAND_SUPPLY_ID)");
								invTransDistInsert.Parameters[0] = (string)dataSet.Tables["hSql1"].Rows[i]["nRCV_TRANSACTION_ID"].ToString();
								invTransDistInsert.Parameters[1] = transactionID;
								invTransDistInsert.Parameters[2] = ln_issue_qty;
								invTransDistInsert.Parameters[3] = ln_ext_mat_ext;
								invTransDistInsert.Parameters[4] = ln_ext_lbr_ext;
								invTransDistInsert.Parameters[5] = ln_ext_bdn_ext;
								invTransDistInsert.Parameters[6] = ln_ext_svc_ext;
								invTransDistInsert.Parameters[7] = row["nDSL_ID"];
								invTransDistInsert.Execute();
							}
						}
					}
					// When work orders took the whole release nothing is left to move; otherwise
					// the remainder is transferred, so a release of 5 with 3 issued moves 2.
					if (thisissueqty >= relQty)
						return;

					relQty -= thisissueqty;
					// The part-site consumable flag wins over the part's own; a "Y" ends the
					// release without a stock transfer.
					string pc_exp_line = "N";
					if (dataSet.Tables["hSql1"].Rows[i]["PS_CONSUMABLE"] != DBNull.Value)
						pc_exp_line = dataSet.Tables["hSql1"].Rows[i]["PS_CONSUMABLE"].ToString();
					else if (dataSet.Tables["hSql1"].Rows[i]["PART_CONSUMABLE"] != DBNull.Value)
						pc_exp_line = dataSet.Tables["hSql1"].Rows[i]["PART_CONSUMABLE"].ToString();

					if (pc_exp_line == "Y")
						return;
                    // Holds the outgoing row's ID so the incoming row can point back to it.
                    int liposttrans = -1;
                    using (Query invTransQuery = NewQuery())
                        transactionID = GetNextInvTransID(invTransQuery, "select MAX(TRANSACTION_ID) as MAX_ID from VMFG.INVENTORY_TRANS");

					string lc_iu_inv = 
					       "INSERT " +
						   "INTO " + 
						   "INVENTORY_TRANS " +
						   "    (TRANSACTION_ID, " + 
						   "        SITE_ID, " + 
						   "        TYPE, " + 
						   "        CLASS, " + 
						   "        QTY, " + 
						   "        TRANSACTION_DATE, " + 
						   "        PART_ID, " + 
						   "        WAREHOUSE_ID, " + 
						   "        LOCATION_ID, " + 
						   "        DESCRIPTION, " + 
						   "        USER_ID, " + 
						   "        POSTING_CANDIDATE, " + 
						   "        ACT_MATERIAL_COST, " + 
						   "        ACT_LABOR_COST, " + 
						   "        ACT_BURDEN_COST, "  + 
						   "        ACT_SERVICE_COST, "  + 
						   "        TRANSFER_TRANS_ID, "  + 
						   "        COST_CATEGORY_ID, " + 
						   "        DEPARTMENT_ID, " + 
						   "        WBS_CODE, " + 
						   "        PROJ_REF_SEQ_NO, "  + 
						   "        PROJ_REF_SUB_ID ) ";

					// The outgoing row is written at the original receipt warehouse and location
					// with zero costs, and its TRANSFER_TRANS_ID is set to the next ID after its
					// own.
					using (Updater updaterInventory = NewUpdater("INVENTORY_TRANS"))
					{
						// prepare once before the while loop to save time
						updaterInventory.Prepare(lc_iu_inv);

						updaterInventory.Parameters[0] = transactionID;
						updaterInventory.Parameters[1] = siteID;
						updaterInventory.Parameters[2] = "O";
						updaterInventory.Parameters[3] = "A";
						updaterInventory.Parameters[4] = relQty;
						updaterInventory.Parameters[5] = DateTime.Today;
						updaterInventory.Parameters[6] = this.inspReceiverRow["PART_ID"];
						updaterInventory.Parameters[7] = (string)dataSet.Tables["hSql1"].Rows[i]["sOLD_WAREHOUSE_ID"].ToString();
						updaterInventory.Parameters[8] = (string)dataSet.Tables["hSql1"].Rows[i]["sOLD_LOCATION_ID"].ToString();

						updaterInventory.Parameters[9] = GetMessage("ReceivingInspectionReleaseFrom", receiverID, (string)dataSet.Tables["hSql1"].Rows[i]["sOLD_WAREHOUSE_ID"].ToString(),(string)dataSet.Tables["hSql1"].Rows[i]["sOLD_LOCATION_ID"].ToString());
						updaterInventory.Parameters[10] = "APIToolkit";
						updaterInventory.Parameters[11] = "Y";
						updaterInventory.Parameters[12] = 0;
						updaterInventory.Parameters[13] = 0;
						updaterInventory.Parameters[14] = 0;
						updaterInventory.Parameters[15] = 0;
						updaterInventory.Parameters[16] = transactionID+1;
						updaterInventory.Parameters[17] = (string)dataSet.Tables["hSql1"].Rows[i]["sCOST_CATEGORY_ID"].ToString();
						updaterInventory.Parameters[18] = (string)dataSet.Tables["hSql1"].Rows[i]["sDEPARTMENT_ID"].ToString();
						updaterInventory.Parameters[19] = (string)dataSet.Tables["hSql1"].Rows[i]["sWBS_CODE"].ToString();
						updaterInventory.Parameters[20] = (string)dataSet.Tables["hSql1"].Rows[i]["nPROJ_REF_SEQ_NO"].ToString();
						updaterInventory.Parameters[21] = (string)dataSet.Tables["hSql1"].Rows[i]["sPROJ_REF_SUB_ID"].ToString();

						while (!ExecuteInventory(updaterInventory))
						{
							transactionID++;
							updaterInventory.Parameters[0] = transactionID;
						}

						liposttrans = transactionID;

						// Trace quantities for the outgoing row are negative, split across trace
						// rows in order as for work-order issues.
						decimal ln_recv_lenrem = relQty;
						foreach (DataRow trow1 in dataRow.Table.DataSet.Tables["TRACE"].Rows)
						{
							decimal cqty = trow1.ToDecimal("QTY_RELEASED");
							if (cqty > ln_recv_lenrem) cqty = ln_recv_lenrem;

							using (Updater traceInvTransInsert = NewUpdater("TRACE_INV_TRANS"))
							{
								traceInvTransInsert.Prepare("INSERT INTO TRACE_INV_TRANS ( PART_ID, TRACE_ID, TRANSACTION_ID,QTY)");
								traceInvTransInsert.Parameters[0] = this.inspReceiverRow.ToString("PART_ID");
								traceInvTransInsert.Parameters[1] = trow1["TRACE_ID"];
								traceInvTransInsert.Parameters[2] = transactionID;
								traceInvTransInsert.Parameters[3] = cqty * -1;
								traceInvTransInsert.Execute();
							}
							ln_recv_lenrem -= cqty;
							if (ln_recv_lenrem <= 0) break;
						}

						// The same statement is prepared again for the incoming row; parameter 0
						// still carries the outgoing row's ID, and the retry loop below advances
						// it on a duplicate key.
						updaterInventory.Prepare(lc_iu_inv);
						updaterInventory.Parameters[0] = transactionID;
						updaterInventory.Parameters[1] = siteID;
						updaterInventory.Parameters[2] = "I";
						updaterInventory.Parameters[3] = "A";
						updaterInventory.Parameters[4] = relQty;
						updaterInventory.Parameters[5] = DateTime.Today;
						updaterInventory.Parameters[6] = this.inspReceiverRow["PART_ID"];
						// The destination is the release location on the header row, which
						// Validate filled in when none was given.
						updaterInventory.Parameters[7] = dataRow["RELEASE_TO_WAREHOUSE_ID"];
						updaterInventory.Parameters[8] = dataRow["RELEASE_TO_LOCATION_ID"];
						updaterInventory.Parameters[9] = GetMessage("ReceivingInspectionReleaseTo", receiverID, dataRow.ToString("RELEASE_TO_WAREHOUSE_ID"), dataRow.ToString("RELEASE_TO_LOCATION_ID"));
						updaterInventory.Parameters[10] = "APIToolkit";
						updaterInventory.Parameters[11] = "Y";
						updaterInventory.Parameters[12] = 0;
						updaterInventory.Parameters[13] = 0;
						updaterInventory.Parameters[14] = 0;
						updaterInventory.Parameters[15] = 0;
						updaterInventory.Parameters[16] = liposttrans;
						updaterInventory.Parameters[17] = (string)dataSet.Tables["hSql1"].Rows[i]["sCOST_CATEGORY_ID"].ToString();
						updaterInventory.Parameters[18] = (string)dataSet.Tables["hSql1"].Rows[i]["sDEPARTMENT_ID"].ToString();
						updaterInventory.Parameters[19] = (string)dataSet.Tables["hSql1"].Rows[i]["sWBS_CODE"].ToString();
						updaterInventory.Parameters[20] = (string)dataSet.Tables["hSql1"].Rows[i]["nPROJ_REF_SEQ_NO"].ToString();
						updaterInventory.Parameters[21] = (string)dataSet.Tables["hSql1"].Rows[i]["sPROJ_REF_SUB_ID"].ToString();

						while (!ExecuteInventory(updaterInventory))
						{
							transactionID++;
							updaterInventory.Parameters[0] = transactionID;
						}

						// Trace quantities for the incoming row use the same split as the outgoing
						// row but are positive.
						ln_recv_lenrem = relQty;
						foreach (DataRow trow1 in dataRow.Table.DataSet.Tables["TRACE"].Rows)
						{
							decimal cqty = trow1.ToDecimal("QTY_RELEASED");
							if (cqty > ln_recv_lenrem) cqty = ln_recv_lenrem;

							using (Updater traceInvTransInsert = NewUpdater("TRACE_INV_TRANS"))
							{
								traceInvTransInsert.Prepare("INSERT INTO TRACE_INV_TRANS ( PART_ID, TRACE_ID, TRANSACTION_ID,QTY)");
								traceInvTransInsert.Parameters[0] = this.inspReceiverRow.ToString("PART_ID");
								traceInvTransInsert.Parameters[1] = trow1["TRACE_ID"];
								traceInvTransInsert.Parameters[2] = transactionID;
								traceInvTransInsert.Parameters[3] = cqty;
								traceInvTransInsert.Execute();
							}
							ln_recv_lenrem -= cqty;
							if (ln_recv_lenrem <= 0) break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Posts the rejected quantity back to the vendor. For each matching line it creates a new
		/// receiver, writes an INVENTORY_TRANS of the rejected quantity costed from the original
		/// receipt, negative trace rows, and a receiver line with negative quantities, then sets
		/// the purchase order and its line back to open statuses. When the release step has filled
		/// woLinkTable it also writes negative INV_RECEIPT_DIST rows against the linked
		/// requirements.
		/// </summary>
		private void ReturnReceiverTransactions(DataRow dataRow)
		{
			int lastIssueTransID = -1;
			decimal returnQty = dataRow.ToDecimal("QTY_REJECTED");

			decimal ln_ext_mat_ext, ln_ext_lbr_ext, ln_ext_bdn_ext, ln_ext_svc_ext;

			string receiverID = dataRow.ToString("RECEIVER_ID");
			int receiverLineNo = dataRow.ToInt32("RECEIVER_LINE_NO");
			DataSet dataSet = new DataSet();
			// Unit costs are derived in SQL by dividing each actual cost of the original receipt
			// transaction by its quantity.
			string query = "NATIVE_SYNTAX: SELECT L.PURC_ORDER_ID AS sPurcOrderID, " +
                                               "  L.PURC_ORDER_LINE_NO as nLINE_NO, " +
											   "  L.LINE_NO as nRECEIVER_LINE_NO, " +
											   "  L.USER_RECEIVED_QTY as nUSER_RECEIVED_QTY, L.RECEIVED_QTY as nRECEIVED_QTY, " +
											   "  L.INSPECT_QTY as nUSER_REMAINING_QTY, L.TRANSACTION_ID as nORG_RCV_TRANS_ID, L.SERV_TRANS_ID as nORG_SRV_TRANS_ID, L.DIMENSIONS_UM as sDIMENSIONS_UM, L.WAREHOUSE_ID as sORIG_WAREHOUSE_ID, " +
											   " L.LOCATION_ID as sORIG_LOCATION_ID, L.INSP_REASON_CD as sINSP_REASON_CD, L.UNIT_PRICE as nUNIT_PRICE, IT.PART_ID AS sPART_ID, " +
											   " IT.WAREHOUSE_ID AS sWAREHOUSE_ID, IT.LOCATION_ID AS sLOCATION_ID, IT.ACT_MATERIAL_COST as nACT_MATERIAL_COST, IT.ACT_LABOR_COST as nACT_LABOR_COST, " +
											   " IT.ACT_BURDEN_COST as nACT_BURDEN_COST, IT.ACT_SERVICE_COST as nACT_SERVICE_COST, " +
											   " IT.ACT_MATERIAL_COST / IT.QTY as nUNIT_MATERIAL_COST, IT.ACT_LABOR_COST / IT.QTY as nUNIT_LABOR_COST, IT.ACT_BURDEN_COST / IT.QTY as nUNIT_BURDEN_COST, " +
											   " IT.ACT_SERVICE_COST / IT.QTY as nUNIT_SERVICE_COST, IT.QTY as nORG_RCV_QTY, IT.COST_CATEGORY_ID as sCOST_CATEGORY_ID," +
											   " IT.DEPARTMENT_ID  as sDEPARTMENT_ID FROM RECEIVER_LINE L LEFT OUTER JOIN INVENTORY_TRANS IT " +
											   " ON IT.TRANSACTION_ID = L.TRANSACTION_ID WHERE L.RECEIVER_ID = ? AND" +
											   " l.LINE_NO = ?" +
											   " AND L.INSPECT_QTY > 0 ORDER BY L.PURC_ORDER_LINE_NO";
			using (Query receiverLineQuery = NewQuery())
			{
				receiverLineQuery.Prepare(query);
				receiverLineQuery.Parameters[0] = receiverID;
				receiverLineQuery.Parameters[1] = receiverLineNo;

				receiverLineQuery.FillDataSet(dataSet, "hSql2");

				if (dataSet.Tables["hSql2"].Rows.Count == 0)
					return;
			}
			for (int i = 0; i < dataSet.Tables["hSql2"].Rows.Count; ++i)
			{
				string newReceiverID = "";
				using (Receiver rcv = new Receiver(databaseInstanceName))
				{
					// The new receiver row gets the placeholder ID; the ID actually stored is read
					// back from rcv.Row after Save.
					rcv.Load("");
					DataRow newRcv = (DataRow)rcv.Tables["RECEIVER"].NewRow();
					newRcv["ID"] = "<AUTO>";
					rcv.Tables["RECEIVER"].Rows.Add(newRcv);
					newRcv["PURC_ORDER_ID"] = (string)dataSet.Tables["hSql2"].Rows[i]["sPurcOrderID"].ToString();
					newRcv["SITE_ID"] = this.siteID;
					newRcv["RECEIVED_DATE"] = DateTime.Today;
					newRcv["MARKED_FOR_PURGE"] = "N";
					newRcv["USER_ID"] = "APIToolkit";
					rcv.Save();
					newReceiverID = rcv.Row.ToString("ID");
				}
				// Each cost is unit cost × rejected quantity rounded to two places: 1.234567 × 4 =
				// 4.938268 gives 4.94.
				ln_ext_mat_ext = Convert.ToDecimal(dataSet.Tables["hSql2"].Rows[i]["nUNIT_MATERIAL_COST"]) * returnQty;
				ln_ext_mat_ext = Math.MathExtensions.DecimalRound(ln_ext_mat_ext, 2);
				ln_ext_lbr_ext = Convert.ToDecimal(dataSet.Tables["hSql2"].Rows[i]["nUNIT_LABOR_COST"]) * returnQty;
				ln_ext_lbr_ext = Math.MathExtensions.DecimalRound(ln_ext_lbr_ext, 2);
				ln_ext_bdn_ext = Convert.ToDecimal(dataSet.Tables["hSql2"].Rows[i]["nUNIT_BURDEN_COST"]) * returnQty;
				ln_ext_bdn_ext = Math.MathExtensions.DecimalRound(ln_ext_bdn_ext, 2);
				ln_ext_svc_ext = Convert.ToDecimal(dataSet.Tables["hSql2"].Rows[i]["nUNIT_SERVICE_COST"]) * returnQty;
				ln_ext_svc_ext = Math.MathExtensions.DecimalRound(ln_ext_svc_ext, 2);

				int invTransID;
				using (Query invTransQuery = NewQuery())
					invTransID = GetNextInvTransID(invTransQuery, "select MAX(TRANSACTION_ID) as MAX_ID from VMFG.INVENTORY_TRANS");

				string inventoryTransInsert = "INSERT INTO INVENTORY_TRANS (TRANSACTION_ID,  PURC_ORDER_ID, " +
											" PURC_ORDER_LINE_NO,  TYPE, CLASS, QTY,  TRANSACTION_DATE,  PART_ID, " +
											" WAREHOUSE_ID,  LOCATION_ID, ACT_MATERIAL_COST,  ACT_LABOR_COST, ACT_BURDEN_COST, " +
											" ACT_SERVICE_COST, USER_ID,  POSTING_CANDIDATE,  PIECE_COUNT,  LENGTH,  WIDTH,  HEIGHT," +
											" DIMENSIONS_UM,  DESCRIPTION, COST_CATEGORY_ID, DEPARTMENT_ID, SITE_ID) ";

				using (Updater updaterInventory = NewUpdater("INVENTORY_TRANS"))
				{
					// prepare once before the while loop to save time

					updaterInventory.Prepare(inventoryTransInsert);

					updaterInventory.Parameters[0] = invTransID;
					updaterInventory.Parameters[1] = dataSet.Tables["hSql2"].Rows[i]["sPurcOrderID"].ToString();
					updaterInventory.Parameters[2] = dataSet.Tables["hSql2"].Rows[i]["nLINE_NO"].ToString();
					updaterInventory.Parameters[3] = "O";
					updaterInventory.Parameters[4] = "R";
					updaterInventory.Parameters[5] = returnQty;
					updaterInventory.Parameters[6] = DateTime.Today;
					updaterInventory.Parameters[7] = dataSet.Tables["hSql2"].Rows[i]["sPART_ID"].ToString();
					updaterInventory.Parameters[8] = dataSet.Tables["hSql2"].Rows[i]["sWAREHOUSE_ID"].ToString();
					updaterInventory.Parameters[9] = dataSet.Tables["hSql2"].Rows[i]["sLOCATION_ID"].ToString();
					updaterInventory.Parameters[10] = ln_ext_mat_ext;
					updaterInventory.Parameters[11] = ln_ext_lbr_ext;
					updaterInventory.Parameters[12] = ln_ext_bdn_ext;
					updaterInventory.Parameters[13] = ln_ext_svc_ext;
					updaterInventory.Parameters[14] = "APIToolkit";
					updaterInventory.Parameters[15] = "N";
					updaterInventory.Parameters[16] = 0;
					updaterInventory.Parameters[17] = 0;
					updaterInventory.Parameters[18] = 0;
					updaterInventory.Parameters[19] = 0;
					// DIMENSIONS_UM is written as a database null.
					updaterInventory.Parameters[20] = DBNull.Value;
					updaterInventory.Parameters[21] = GetMessage("ReceivingInspectionReturnFromInsp", receiverID, receiverLineNo);
					updaterInventory.Parameters[22] = dataSet.Tables["hSql2"].Rows[i]["sCOST_CATEGORY_ID"].ToString();
					updaterInventory.Parameters[23] = dataSet.Tables["hSql2"].Rows[i]["sDEPARTMENT_ID"].ToString();
					updaterInventory.Parameters[24] = siteID;

					while (!ExecuteInventory(updaterInventory))
					{
						invTransID++;
						updaterInventory.Parameters[0] = invTransID;
					}

					// The posted ID becomes the new receiver line's TRANSACTION_ID and the
					// INV_RECEIPT_DIST reference below.
					lastIssueTransID = invTransID;


					decimal ln_recv_lenrem = returnQty;
					// Splits the rejected quantity across trace rows in order, each taking at most
					// its rejected quantity, stored as negatives.
					foreach (DataRow trow1 in dataRow.Table.DataSet.Tables["TRACE"].Rows)
					{
						decimal cqty = trow1.ToDecimal("QTY_REJECTED");
						if (cqty > ln_recv_lenrem) cqty = ln_recv_lenrem;

						using (Updater traceInvTransInsert = NewUpdater("TRACE_INV_TRANS"))
						{
							traceInvTransInsert.Prepare("INSERT INTO TRACE_INV_TRANS ( PART_ID, TRACE_ID, TRANSACTION_ID,QTY)");
							traceInvTransInsert.Parameters[0] = this.inspReceiverRow.ToString("PART_ID");
							traceInvTransInsert.Parameters[1] = trow1["TRACE_ID"];
							traceInvTransInsert.Parameters[2] = invTransID;
							traceInvTransInsert.Parameters[3] = cqty * -1;
							traceInvTransInsert.Execute();
						}
						ln_recv_lenrem -= cqty;
						if (ln_recv_lenrem <= 0) break;
					}
				}

				string receiverLineInsert = "INSERT INTO RECEIVER_LINE (RECEIVER_ID,LINE_NO, PURC_ORDER_ID, PURC_ORDER_LINE_NO, RECEIVED_QTY, "+
											" USER_RECEIVED_QTY, "+
											" INSPECT_QTY, "+
											" ACT_FREIGHT, WAREHOUSE_ID, "+
											" LOCATION_ID, TRANSACTION_ID, SERV_TRANS_ID, PIECE_COUNT, LENGTH, "+
											" HEIGHT,  WIDTH, DIMENSIONS_UM,  UNIT_PRICE)";

				using (Updater updaterRcvrLine = NewUpdater("RECEIVER_LINE"))
				{
					updaterRcvrLine.Prepare(receiverLineInsert);

					updaterRcvrLine.Parameters[0] = newReceiverID;
					// Lines on the new receiver are numbered from 1 by result row, and the
					// received quantities are the converted return quantities negated, so a stock
					// return of 4 is stored as −4.
					updaterRcvrLine.Parameters[1] = i + 1;
					updaterRcvrLine.Parameters[2] = dataSet.Tables["hSql2"].Rows[i]["sPurcOrderID"];
					updaterRcvrLine.Parameters[3] = dataSet.Tables["hSql2"].Rows[i]["nLINE_NO"];
					updaterRcvrLine.Parameters[4] = this.naReturnStockQty[i] * -1;
					updaterRcvrLine.Parameters[5] = this.naReturnUserQty[i] * -1;
					updaterRcvrLine.Parameters[6] = 0;
					updaterRcvrLine.Parameters[7] = 0;
					updaterRcvrLine.Parameters[8] = dataSet.Tables["hSql2"].Rows[i]["sWAREHOUSE_ID"];
					updaterRcvrLine.Parameters[9] = dataSet.Tables["hSql2"].Rows[i]["sLOCATION_ID"];
					updaterRcvrLine.Parameters[10] = lastIssueTransID;
					updaterRcvrLine.Parameters[11] = 0;
					updaterRcvrLine.Parameters[12] = 0;
					updaterRcvrLine.Parameters[13] = 0;
					updaterRcvrLine.Parameters[14] = 0;
					updaterRcvrLine.Parameters[15] = 0;
					updaterRcvrLine.Parameters[16] = DBNull.Value;
					updaterRcvrLine.Parameters[17] = dataSet.Tables["hSql2"].Rows[i]["nUNIT_PRICE"];
					updaterRcvrLine.Execute();
				}

				// Sets the purchase order's status to 'R' and its line's LINE_STATUS to 'A'.
				string purchaseOrderReopen = "update PURCHASE_ORDER set status = 'R'" +
								 "\twhere id = ?";
				using (Updater updaterPurchaseOrder = NewUpdater("PURCHASE_ORDER"))
				{
					updaterPurchaseOrder.Prepare(purchaseOrderReopen);
					updaterPurchaseOrder.Parameters[0] = dataSet.Tables["hSql2"].Rows[i]["sPurcOrderID"];
					updaterPurchaseOrder.Execute();
				}
				string poLineReopen = "update PURC_ORDER_LINE set LINE_STATUS = 'A'" +
						 "\twhere PURC_ORDER_ID = ? and LINE_NO = ?";
				using (Updater updaterPurchaseOrderLine = NewUpdater("PURC_ORDER_LINE"))
				{
					updaterPurchaseOrderLine.Prepare(poLineReopen);
					updaterPurchaseOrderLine.Parameters[0] = dataSet.Tables["hSql2"].Rows[i]["sPurcOrderID"];
					updaterPurchaseOrderLine.Parameters[1] = dataSet.Tables["hSql2"].Rows[i]["nLINE_NO"];
					updaterPurchaseOrderLine.Execute();
				}


				#region Update DemandSupplyLinks
				// woLinkTable is assigned only in ReleaseReceiverTransactions, so without a prior
				// release that reached the link query no distribution rows are written.
				if (woLinkTable == null)
					continue;

				decimal issueQty;
				foreach (DataRow row in woLinkTable.Rows)
				{
					if (returnQty <= 0) break;

					// Reverses issues up to the rejected quantity: with 4 rejected and links that
					// issued 3 and 2, rows of −3 and −1 are written. returnQty keeps its reduced
					// value for any later result row.
					issueQty = System.Math.Min(row.ToDecimal("nISSUED_QTY"), returnQty);
					if (issueQty > 0)
					{
						string receiptDistInsert = "INSERT INTO INV_RECEIPT_DIST (INV_TRANS_ID, DEMAND_SUPPLY_ID, QTY)";

						using (Updater updaterInvReceiptDist = NewUpdater("INV_RECEIPT_DIST"))
						{
							updaterInvReceiptDist.Prepare(receiptDistInsert);
							updaterInvReceiptDist.Parameters[0] = lastIssueTransID;
							updaterInvReceiptDist.Parameters[1] = row["nDSL_ID"];
							updaterInvReceiptDist.Parameters[2] = issueQty * -1;
							updaterInvReceiptDist.Execute();
							returnQty -= issueQty;
						}
					}
				}
				#endregion
			}
		}

        /// <summary>
        /// Overload that gets the next INVENTORY_TRANS ID from Utility.NextTransID instead of
        /// querying the current maximum.
        /// </summary>
        private int GetNextInvTransID()
        {
            Bridevel.Vmfg.Shared.Utility utility = new Utility(databaseInstanceName);
            int transID = utility.NextTransID("INVENTORY_TRANS");
            return transID;
        }

		/// <summary>
		/// Site and accounting entity are loaded on the first release and reused for later ones on
		/// the same instance.
		/// </summary>
		private Bridevel.Vmfg.Shared.Site site;
		private Bridevel.Vmfg.Shared.AccountingEntity accountingEntity;
        private GetInspectionReceivers inspectionReceivers;
        /// <summary>
        /// First row of the inspection-receiver lookup from Validate; posting reads PART_ID and the
        /// purchase and stock units from it.
        /// </summary>
        private DataRow inspReceiverRow;

        /// <summary>
        /// The loaded receiver's dataset, kept past the Receiver's disposal for the trace
        /// transaction check.
        /// </summary>
        private DataSet receiverDataSet;
		private DataSet partDataSet;

        /// <summary>
        /// Parallel lists filled by Validate, one entry each per validated row, holding user-unit
        /// and stock-unit quantities, the release location and the two units; posting reads them by
        /// result row index.
        /// </summary>
        private List<decimal> naReturnUserQty = new List<decimal>();
        private List<decimal> naReturnStockQty = new List<decimal>();
        private List<decimal> naReleaseUserQty = new List<decimal>();
        private List<decimal> naReleaseStockQty = new List<decimal>();
        private List<string> saEditWarehouseID = new List<string>();
        private List<string> saEditLocationID = new List<string>();
        private List<string> saPurchaseUM = new List<string>();
        private List<string> saStockUM = new List<string>();

		/// <summary>
		/// Set from the receiver in Validate and used for the default location, the unit lookups,
		/// posted rows and the new return receiver.
		/// </summary>
		private string siteID = "";
		private DateTime transactionDate = DateTime.Today;
		/// <summary>
		/// The release-to location chosen by the last Validate call, given or defaulted.
		/// </summary>
		private string warehouseID = "";
		private string locationID = "";
		private GetPartDefaultWhseLoc getPartDefaultWhseLoc;
        private Instance instance;
        private ApplGlobal applGlobal;
		private DataSet workDataSet;
		/// <summary>
		/// Copy of the linked work-order requirements from the release step, whose nISSUED_QTY
		/// values are updated as issues post and then read when a rejection is reversed.
		/// </summary>
		private Bridevel.Data.DataTable woLinkTable;
	}
}
