/*
 * Validates, costs and posts a batch of inventory movements: adjustments in and out, transfers,
 * issues to work-order requirements, auto-issues and work-order receipts. OnBeforeAll declares the
 * INVENTORY_TRANS input table and its TRACE child, and OnBeforeSave prepares the queries, updaters
 * and buffer components for the batch. OnAfterSave calls Transact, which checks and defaults each
 * input row in ENTRY_NO order and stages location, piece, trace and transaction rows in the
 * _PartLocation, _PieceTracking, _Trace and _Inventory buffers. Those buffers are then written,
 * with SaveInventory inserting the transaction rows, assigning IDs, linking transfer halves and
 * updating demand-supply links. The IDs are copied back to the input rows for UpdateWorkOrder and,
 * after commit, for average costing. Many queries and column lists switch at dataspace version
 * 7.1.0, from which part costs, locations and periods are kept per site.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;
using Bridevel.BusinessLogic;
using Bridevel.Math;

namespace Bridevel.Vmfg.Inventory
{
/// <summary>
/// Each batch runs through OnBeforeAll, OnBeforeSave, OnAfterSave and OnAfterSaveCommitted, and the
/// fields below hold state from one step to the next. Most queries and updaters are created again
/// in every OnBeforeSave, and some exist only when the batch holds an issue, auto-issue or receipt.
/// </summary>
public class InventoryTransactionDataTransaction : DataTransaction
{
    /// <summary>
    /// Loaded in OnBeforeSave. Transact takes its UserID as the default user for rows that leave
    /// USER_ID empty.
    /// </summary>
    Instance instance;
    /// <summary>
    /// IDs of the INVENTORY_TRANS rows inserted by SaveInventory, kept without duplicates. Cleared
    /// in OnBeforeSave and read in OnAfterSaveCommitted, one average-costing call per ID.
    /// </summary>
    List<int> transactionIDs = new List<int>();
    /// <summary>
    /// Created first in OnBeforeAll, only to supply DataspaceVersion for the column setup, then
    /// replaced in OnBeforeSave and filled from the batch's first row. Transact overwrites SiteID,
    /// and from 7.1.0 EntityID, for each row it processes, so later code sees the values of the row
    /// being handled.
    /// </summary>
    ApplGlobal applGlobal;
    /// <summary>
    /// Created anew in Transact for each piece-tracked row whose stock unit differs from its
    /// dimensions unit; stays null if no row needs a conversion.
    /// </summary>
    UnitofMeasureConversion unitofMeasureConversion;
    /// <summary>
    /// Set by UpdateDemandSupplyLinkIssue to the supply links found for the current outbound issue.
    /// </summary>
    DataTable dtSupplyLinks;
    /// <summary>
    /// Set by UpdateDemandSupplyLinkReceipt to the demand links found for the current receipt.
    /// </summary>
    DataTable dtDemandLinks;
    /// <summary>
    /// Scratch tables filled by name (PART, PART_SITE, REQUIREMENT, ECN, WORK_ORDER and others).
    /// Transact clears it at the start of each input row, so only tables filled for the current row
    /// are meant to be read; AutoIssue reads the REQUIREMENT table filled by ValidateIssue for the
    /// same row.
    /// </summary>
    DataSet workDataSet;
    /// <summary>
    /// Computed once per batch in OnBeforeSave and read only by UpdateDemandSupplyLinkIssue.
    /// </summary>
    bool isAutoIssue;

    /// <summary>
    /// Location-balance buffer. Each posting routine adds one row under its seqNo, and OnAfterSave
    /// saves it before the other buffers.
    /// </summary>
    _PartLocation partLocation;
    /// <summary>
    /// Working buffer for demand-supply links. It is cleared and refilled for each issue or receipt
    /// being posted and only read back here; nothing calls Save on it.
    /// </summary>
    _DemandSupplyLink dsl;
    /// <summary>
    /// Piece buffer. A row is added only when a posting carries a positive piece count after any
    /// sign reversal.
    /// </summary>
    _PieceTracking pieceTracking;
    /// <summary>
    /// Trace buffer holding a header per posting plus detail rows in _TRACE_DETAIL, one for each
    /// matching TRACE input row.
    /// </summary>
    _Trace trace;
    /// <summary>
    /// Staged INVENTORY_TRANS rows, keyed by entry number or entry plus 10000. SaveInventory writes
    /// them itself through updaterInvTrans; this buffer's own Save is never called.
    /// </summary>
    _Inventory inventory;

    /// <summary>
    /// Prepared in OnBeforeSave with a column list that depends on the dataspace version. From
    /// 7.1.0 the location, cost and backflush columns are not in PART and come from partSiteQuery
    /// instead.
    /// </summary>
    Query partQuery;
    /// <summary>
    /// Prepared only from 7.1.0 on and stays null before that. It takes the part ID and the site
    /// ID, in that order.
    /// </summary>
    Query partSiteQuery;
    Query locationQuery;
    Query warehouseQuery;
    Query partLocQuery;
    /// <summary>
    /// This query and the others down to invReceiptDistQuery are prepared only when the batch holds
    /// an issue, auto-issue or receipt row, and they stay null otherwise. Code that uses them runs
    /// only for those row types.
    /// </summary>
    Query requirementQuery;
    /// <summary>
    /// Used by ValidateIssue to find ECN details that flag both CHILD_NOTIFY and LOCK_NOTIFY for
    /// the same sub ID and operation.
    /// </summary>
    Query ecnParentQuery;
    /// <summary>
    /// Finds ECN rows with STATUS P on the top-level (sub ID 0) work order; both validators loop
    /// over its result.
    /// </summary>
    Query ecnQuery;
    /// <summary>
    /// Used by both validators to find a locking ECN detail for the exact sub ID, operation and
    /// piece.
    /// </summary>
    Query ecnDetailQuery;
    /// <summary>
    /// Used by ValidateIssue to find a locking parent ECN detail for the sub ID, whatever the
    /// operation.
    /// </summary>
    Query ecnParentSubIDQuery;
    Query links2Query;
    /// <summary>
    /// Used by ValidateReceipt to read the top-level work order's part, quantities and warehouse.
    /// </summary>
    Query workOrderQuery;
    /// <summary>
    /// Used by ValidateReceipt when the receipt part is not the work order's own part.
    /// </summary>
    Query coProductQuery;
    /// <summary>
    /// Used by UpdateDemandSupplyLinkIssue to read the receipt distributions of one demand-supply
    /// link.
    /// </summary>
    Query invReceiptDistQuery;
    Updater updaterWarehouse;
    Updater updaterLocation;
    Updater updaterPartLoc;
    /// <summary>
    /// The insert run by SaveInventory. It has 29 parameters before 7.1.0 and 32 from 7.1.0 on.
    /// </summary>
    Updater updaterInvTrans;
    /// <summary>
    /// Writes TRANSFER_TRANS_ID so each transfer half points at the other.
    /// </summary>
    Updater updaterInvTrans2;
    Updater updaterTrace1;
    Updater updaterTrace2;
    Updater updaterTraceNumbering;
    Updater updaterTraceInvTrans;
    /// <summary>
    /// Exists only when the batch holds an issue, auto-issue or receipt.
    /// UpdateDemandSupplyLinkIssue inserts cost distributions through it.
    /// </summary>
    Updater updaterInvTransDist;
    /// <summary>
    /// Exists only for batches with an issue, auto-issue or receipt. UpdateDemandSupplyLinkReceipt
    /// records the receipt quantity given to each demand link through it.
    /// </summary>
    Updater updaterInvReceiptDist;
    /// <summary>
    /// Overwrites ISSUED_QTY with a new total for one link ID; prepared under the same condition as
    /// the two updaters above.
    /// </summary>
    Updater updaterDemandSupplyLink;
    /// <summary>
    /// Used by UpdateWorkOrder for reopened issues; prepared for every batch.
    /// </summary>
    Updater updateRequirement;
    /// <summary>
    /// Used by UpdateWorkOrder for reopened receipts; prepared for every batch.
    /// </summary>
    Updater updateWorkOrder;

    #region public InventoryTransactionDataTransaction()

    /// <summary>
    /// Does no work; setup happens in OnBeforeAll and OnBeforeSave.
    /// </summary>
    public InventoryTransactionDataTransaction()
    {
    }

    #endregion
    #region protected override void OnBeforeAll()

    /// <summary>
    /// Declares the input schema that callers fill: the INVENTORY_TRANS table keyed by ENTRY_NO,
    /// lookups against the reason and site tables, and a TRACE child table keyed by ENTRY_NO and
    /// TRACE_ID.
    /// </summary>
    protected override void OnBeforeAll()
    {
        base.OnBeforeAll();

        // Only DataspaceVersion is needed here, to decide whether the site lookup is declared. The
        // object is added to disposables.
        applGlobal = new ApplGlobal(DatabaseInstanceName);
        disposables.Add(applGlobal);

		// -----------------------------------------------------------------
		// Inventory Transaction table definition.
		// -----------------------------------------------------------------
		TableDefinition tableDefinition = this.DeclareTransaction("VMFG", "INVENTORY_TRANS", "ENTRY_NO");
		// ENTRY_NO orders every pass over the batch, keys the staged buffer rows and links TRACE
		// rows to their input row.
		tableDefinition.AddColumn("ENTRY_NO", typeof(int));
		tableDefinition.AddColumn("TRANSACTION_TYPE", typeof(string));
		tableDefinition.AddColumn("TRANSACTION_DATE", typeof(DateTime));
		tableDefinition.AddColumn("PART_ID", typeof(string));
		tableDefinition.AddColumn("WORKORDER_TYPE", typeof(string));
		tableDefinition.AddColumn("WORKORDER_BASE_ID", typeof(string));
		tableDefinition.AddColumn("WORKORDER_LOT_ID", typeof(string));
		tableDefinition.AddColumn("WORKORDER_SPLIT_ID", typeof(string));
		tableDefinition.AddColumn("WORKORDER_SUB_ID", typeof(string));
		// OPERATION_SEQ_NO and REQ_PIECE_NO, with the WORKORDER_* columns, identify the
		// requirement an issue draws against.
		tableDefinition.AddColumn("OPERATION_SEQ_NO", typeof(int));
		tableDefinition.AddColumn("REQ_PIECE_NO", typeof(int));
		// Transfers need all four warehouse and location columns; adjustments, issues and receipts
		// fill the missing ones with defaults.
		tableDefinition.AddColumn("FROM_WAREHOUSE_ID", typeof(string));
		tableDefinition.AddColumn("FROM_LOCATION_ID", typeof(string));
		tableDefinition.AddColumn("TO_WAREHOUSE_ID", typeof(string));
		tableDefinition.AddColumn("TO_LOCATION_ID", typeof(string));
		// Transact rewrites QTY to the stock quantity before any posting routine reads it; for
		// piece-tracked parts the caller's value is discarded.
		tableDefinition.AddColumn("QTY", typeof(decimal));
		tableDefinition.AddColumn("LENGTH", typeof(decimal));
		tableDefinition.AddColumn("WIDTH", typeof(decimal));
		tableDefinition.AddColumn("HEIGHT", typeof(decimal));
		// Allowed only for piece-tracked parts. A negative count reverses an issue or a receipt.
		tableDefinition.AddColumn("PIECE_COUNT", typeof(int));
		// Copied to GL_ADJ_ACCT_ID on the stored transaction.
		tableDefinition.AddColumn("ACCOUNT_ID", typeof(string));

		// ADJ_REASON_ID,
		tableDefinition.AddColumn("ADJ_REASON_ID", typeof(string));
		// Ties ADJ_REASON_ID to ADJ_REASON.ID; NotFoundErrorMessageName names the message used
		// when the ID has no match.
		tableDefinition.AddRelatedTable(null, "VMFG", "ADJ_REASON", "ADJ_REASON_ID", "ID").NotFoundErrorMessageName = "AdjustmentReasonNotFound";

		// ISSUE_REAS_ID,
		tableDefinition.AddColumn("ISSUE_REAS_ID", typeof(string));
		// Same lookup pattern for issue reasons against ISSUE_REASON.ID.
		tableDefinition.AddRelatedTable(null, "VMFG", "ISSUE_REASON", "ISSUE_REAS_ID", "ID").NotFoundErrorMessageName = "IssueReasonNotFound";

		// Optional unit costs that only AdjustIn reads; the other posting routines cost from the
		// part record.
		tableDefinition.AddColumn("UNIT_MATERIAL_COST", typeof(decimal));
		tableDefinition.AddColumn("UNIT_LABOR_COST", typeof(decimal));
		tableDefinition.AddColumn("UNIT_SERVICE_COST", typeof(decimal));
		tableDefinition.AddColumn("UNIT_BURDEN_COST", typeof(decimal));
		// Read only by AdjustIn, where any supplied value switches off the part's fixed cost and
		// other cost parts.
		tableDefinition.AddColumn("FIXED_COST", typeof(decimal));
		tableDefinition.AddColumn("USER_ID", typeof(string));
		tableDefinition.AddColumn("DESCRIPTION", typeof(string));
		// Copied to NEGATIVE_ALLOWED on each part-location row staged for this input row.
		tableDefinition.AddColumn("ALLOW_NEGATIVE_BALANCE", typeof(bool));
		// When true, UpdateWorkOrder sets the requirement (issues) or work order (receipts) back
		// to status R after posting.
		tableDefinition.AddColumn("REOPEN", typeof(bool));
		// Output column. OnAfterSave copies the generated INVENTORY_TRANS ID here.
		tableDefinition.AddColumn("TRANSACTION_ID", typeof(int));

		tableDefinition.AddColumn("SITE_ID", typeof(string));
		// From 7.1.0 the site lookup brings ENTITY_ID and the site's reason-required flags into
		// the input row; Transact reads ENTITY_ID back under the column name VMFG:SITE:ENTITY_ID.
		if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
		{
            RelatedTableDefinition site = tableDefinition.AddRelatedTable(null, "VMFG", "SITE", "SITE_ID", "ID",
                "ENTITY_ID", "ISS_REAS_REQ_ISS", "ISS_REAS_REQ_ISSRTN", "ADJ_REAS_REQ_ADJIN",
                "ADJ_REAS_REQ_ADJOUT", "TRANSFER_REASON_REQ");
            site.NotFoundErrorMessageName = "SiteNotFound";
		}
	    // -----------------------------------------------------------------
    	// Trace table definition.
    	// -----------------------------------------------------------------
    	TableDefinition traceTableDefinition = tableDefinition.AddChildTable("TRACE", "ENTRY_NO", "TRACE_ID");
    	traceTableDefinition.AddColumn("ENTRY_NO", typeof(int));
    	traceTableDefinition.AddColumn("TRACE_ID", typeof(string));
    	traceTableDefinition.AddColumn("ALPHA_PROPERTY_1", typeof(string));
    	traceTableDefinition.AddColumn("ALPHA_PROPERTY_2", typeof(string));
    	traceTableDefinition.AddColumn("ALPHA_PROPERTY_3", typeof(string));
    	traceTableDefinition.AddColumn("ALPHA_PROPERTY_4", typeof(string));
    	traceTableDefinition.AddColumn("ALPHA_PROPERTY_5", typeof(string));
    	traceTableDefinition.AddColumn("NUMERIC_PROPERTY_1", typeof(decimal));
    	traceTableDefinition.AddColumn("NUMERIC_PROPERTY_2", typeof(decimal));
    	traceTableDefinition.AddColumn("NUMERIC_PROPERTY_3", typeof(decimal));
    	traceTableDefinition.AddColumn("NUMERIC_PROPERTY_4", typeof(decimal));
    	traceTableDefinition.AddColumn("NUMERIC_PROPERTY_5", typeof(decimal));
    	traceTableDefinition.AddColumn("EXPIRATION_DATE", typeof(DateTime));
    	traceTableDefinition.AddColumn("QTY", typeof(decimal));
    	traceTableDefinition.AddColumn("COMMENTS", typeof(string));
    	traceTableDefinition.AddColumn("DISP_IN_QTY", typeof(decimal));
    	traceTableDefinition.AddColumn("DISP_OUT_QTY", typeof(decimal));
    	traceTableDefinition.AddColumn("UNAVAILABLE_QTY", typeof(decimal));
    	traceTableDefinition.AddColumn("OWNER_ID", typeof(string));
    	traceTableDefinition.AddColumn("LOT_ID", typeof(string));
    	traceTableDefinition.AddColumn("SERIAL_ID", typeof(string));
    	traceTableDefinition.AddColumn("COMMITTED_QTY", typeof(decimal));
    	traceTableDefinition.AddColumn("PRODUCTION_DATE", typeof(DateTime));
    	traceTableDefinition.AddColumn("RECEIVE_BY_DATE", typeof(DateTime));
    	traceTableDefinition.AddColumn("AVAILABLE_DATE", typeof(DateTime));
    	traceTableDefinition.AddColumn("SHIP_BY_DATE", typeof(DateTime));
    }
    #endregion
    #region protected override void OnBeforeSave(DataSet dataSet)

    /// <summary>
    /// Runs once per batch before Transact. It loads instance and global settings, prepares the
    /// four buffer components, and prepares the queries and updaters, some of them only when the
    /// batch holds an issue, auto-issue or receipt.
    /// </summary>
    protected override void OnBeforeSave(DataSet dataSet)
    {
        // The base class runs first, and then the instance information is read for the default
        // user ID.
        base.OnBeforeSave (dataSet);

		// -------------------------------------------------------------
   		// Get instance information.
		// -------------------------------------------------------------
		instance = Dbms.GetInstanceInfo(this.databaseInstanceName);

		// -------------------------------------------------------------
		// Prepare internal members.
		// -------------------------------------------------------------
		
		bool rowExists = false;
		// Reset for every save, so a flag left over from an earlier batch does not carry over.
		isAutoIssue = false;
		// Scans the rows in advance so the work-order queries and link updaters are prepared only
		// when an issue or receipt is present; other batches leave them null.
		foreach (DataRow dataRow in dataSet.Tables[0].Select(null, "ENTRY_NO ASC"))
        {
			string transactionType = dataRow.ToString("TRANSACTION_TYPE");
			if (transactionType == "AUTO_ISSUE")
            {
				// The flag stays set for the whole batch, so one auto-issue row stops issue-type
				// demand links from being updated for every row in the batch.
				isAutoIssue = true;
			}
			
			// rowExists turns true at the first issue, auto-issue or receipt. The loop can stop
			// once an auto-issue is found, because both flags are then settled; otherwise it scans
			// to the end.
			if (transactionType == "ISSUE" || transactionType == "RECEIPT" ||
                 transactionType == "AUTO_ISSUE")
            {
                rowExists = true;
                if (isAutoIssue)
                    break;
            }
        }

		// Replaces the ApplGlobal from OnBeforeAll, so settings are loaded fresh for every batch.
		applGlobal = new ApplGlobal(DatabaseInstanceName);
        // Cleared so IDs from an earlier save of this object are not averaged again after the next
        // commit.
        transactionIDs.Clear();
        // Global settings are loaded from the first row only, so a batch is treated as one site
        // for those settings.
        Helpers.LoadApplicationGlobal((DataRow)dataSet.Tables[0].Rows[0], databaseInstanceName, applGlobal);

		// Each buffer component is created and prepared before Transact stages any row in it.
		partLocation = new _PartLocation(DatabaseInstanceName);
        partLocation.Prepare();

		dsl = new _DemandSupplyLink(DatabaseInstanceName);
        dsl.Prepare();

		pieceTracking = new _PieceTracking(DatabaseInstanceName);
        pieceTracking.Prepare();

		trace = new _Trace(DatabaseInstanceName);
        trace.Prepare();

		inventory = new _Inventory(DatabaseInstanceName);
        inventory.Prepare();
 
        // A new, empty scratch set for this batch.
        workDataSet = new DataSet();

		partQuery = this.NewQuery();

		// From dataspace 7.1.0 on, costs and locations live per site in PART_SITE; before that
		// they are read straight from PART.
		if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
        {
            partSiteQuery = this.NewQuery();
            // From 7.1.0 PART supplies only the part flags and units; the cost and location
            // columns are copied onto the same row from PART_SITE in Transact.
            partQuery.Prepare(@"select ID,
			CONSUMABLE, INVENTORY_LOCKED, FABRICATED, PURCHASED, PIECE_TRACKED, INSPECTION_REQD,STOCK_UM, DIMENSIONS_UM,LENGTH_REQD, WIDTH_REQD, HEIGHT_REQD
			from VMFG.PART where ID = ? ");
        
            partSiteQuery.Prepare(@" select 
            PRIMARY_WHS_ID, PRIMARY_LOC_ID, UNIT_MATERIAL_COST,
            UNIT_LABOR_COST, UNIT_BURDEN_COST, UNIT_SERVICE_COST,
            FIXED_COST, BACKFLUSH_LOC_ID, BACKFLUSH_WHS_ID,
            BURDEN_PERCENT, BURDEN_PER_UNIT from VMFG.PART_SITE where PART_ID = ? and SITE_ID = ?");
        }
        else
        {
            // Before 7.1.0 one query returns everything Transact and the posting routines read
            // from the part.
            this.partQuery.Prepare(@"select ID,
			CONSUMABLE, INVENTORY_LOCKED, PRIMARY_WHS_ID, PRIMARY_LOC_ID,
			FABRICATED, PURCHASED, UNIT_MATERIAL_COST, UNIT_LABOR_COST,
			UNIT_BURDEN_COST, UNIT_SERVICE_COST, FIXED_COST, PIECE_TRACKED, INSPECTION_REQD,STOCK_UM, DIMENSIONS_UM,LENGTH_REQD, WIDTH_REQD, HEIGHT_REQD,
			BACKFLUSH_LOC_ID, BACKFLUSH_WHS_ID, BURDEN_PERCENT, BURDEN_PER_UNIT from VMFG.PART where ID = ? ");
        }
		locationQuery = this.NewQuery();
		warehouseQuery = this.NewQuery();
		partLocQuery = this.NewQuery();

		if (rowExists)
        {
			requirementQuery = this.NewQuery();
			// Fetches the requirement's part, usage unit and default warehouse and location;
			// ValidateIssue always passes W as the work-order type.
			requirementQuery.Prepare(@"select PART_ID, USAGE_UM, WAREHOUSE_ID, LOCATION_ID  from VMFG.REQUIREMENT 
                 where WORKORDER_TYPE = ?
                   and WORKORDER_BASE_ID = ?
                   and WORKORDER_LOT_ID = ?
                   and WORKORDER_SPLIT_ID = ?
                   and WORKORDER_SUB_ID = ?
                   and OPERATION_SEQ_NO = ?
                   and PIECE_NO = ? ");

			ecnParentQuery = this.NewQuery();
			ecnParentQuery.Prepare(@"select ECN_ID from VMFG.ECN_DETAIL 
                 where ECN_ID = ?
                   and WORKORDER_SUB_ID = ? 
                   and OPERATION_SEQ_NO = ?
                   and CHILD_NOTIFY = 'Y'
                   and LOCK_NOTIFY = 'Y' ");

			ecnQuery = this.NewQuery();
			ecnQuery.Prepare(@"select ID from VMFG.ECN 
                 where WORKORDER_TYPE  = ?
                    and WORKORDER_BASE_ID = ?
                    and WORKORDER_LOT_ID = ?
                    and WORKORDER_SPLIT_ID = ?
                    and WORKORDER_SUB_ID = '0' 
                    and STATUS = 'P' ");

			ecnDetailQuery = this.NewQuery();
			ecnDetailQuery.Prepare(@"select ECN_ID 
                 from VMFG.ECN_DETAIL where ECN_ID = ?
                   and WORKORDER_SUB_ID = ?
                   and OPERATION_SEQ_NO = ?
                   and PIECE_NO = ?
                   and LOCK_NOTIFY = 'Y' ");

			ecnParentSubIDQuery = this.NewQuery();
			ecnParentSubIDQuery.Prepare(@"select ECN_ID 
                  from VMFG.ECN_DETAIL
                  where ECN_ID = ?
                  and WORKORDER_SUB_ID = ?
                  and CHILD_NOTIFY = 'Y'
                  and LOCK_NOTIFY = 'Y' ");

			links2Query = this.NewQuery();
            // Open links whose supply is the top-level work order and whose allocation is not yet
            // fully received.
            links2Query.Prepare(@"select ID, DEMAND_TYPE, DEMAND_BASE_ID, DEMAND_LOT_ID, 
                DEMAND_SPLIT_ID, DEMAND_SUB_ID, 
                DEMAND_SEQ_NO, DEMAND_NO,
                ALLOCATED_QTY, RECEIVED_QTY, ISSUED_QTY 
                from VMFG.DEMAND_SUPPLY_LINK 
                where SUPPLY_TYPE = ? and SUPPLY_BASE_ID = ?
                and SUPPLY_LOT_ID = ?
                and SUPPLY_SPLIT_ID = ? 
                and SUPPLY_SUB_ID = '0' 
                and  ALLOCATED_QTY > RECEIVED_QTY ");

			workOrderQuery = this.NewQuery();
			// The cost columns are fetched too, but ValidateReceipt reads only the part, the
			// desired and received quantities and the warehouse.
			workOrderQuery.Prepare(@"select PART_ID, DESIRED_WANT_DATE, SCHED_FINISH_DATE,
                DESIRED_QTY, RECEIVED_QTY,EST_MATERIAL_COST,
                EST_LABOR_COST, EST_BURDEN_COST, EST_SERVICE_COST,REM_MATERIAL_COST,
                REM_LABOR_COST, REM_BURDEN_COST, REM_SERVICE_COST,ACT_MATERIAL_COST,
                ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, WAREHOUSE_ID 
                from VMFG.WORK_ORDER 
                where TYPE = 'W' and BASE_ID = ? and LOT_ID = ? and SPLIT_ID = ? 
                and SUB_ID = '0'");

			coProductQuery = this.NewQuery();
			// Joins the co-product to its top-level work order so ValidateReceipt gets the
			// co-product's own desired and received quantities.
			coProductQuery.Prepare(@"select W.DESIRED_WANT_DATE, W.SCHED_FINISH_DATE,
            C.DESIRED_QTY, C.RECEIVED_QTY, C.MAT_COST_PERCENT, C.LAB_COST_PERCENT,
            C.BUR_COST_PERCENT, C.SER_COST_PERCENT, W.EST_MATERIAL_COST, 
            W.EST_LABOR_COST, W.EST_BURDEN_COST, W.EST_SERVICE_COST,
            W.REM_MATERIAL_COST, W.REM_LABOR_COST, W.REM_BURDEN_COST, W.REM_SERVICE_COST,
            W.ACT_MATERIAL_COST, W.ACT_LABOR_COST, W.ACT_BURDEN_COST,
            W.ACT_SERVICE_COST from
            VMFG.CO_PRODUCT AS C, VMFG.WORK_ORDER AS W where
            C.WORKORDER_TYPE = 'W' and C.WORKORDER_BASE_ID = ? and C.WORKORDER_LOT_ID = ? 
            and C.WORKORDER_SPLIT_ID = ? and C.PART_ID = ? and C.WORKORDER_SUB_ID = '0'
            and C.WORKORDER_TYPE = W.TYPE and C.WORKORDER_BASE_ID = W.BASE_ID
            and C.WORKORDER_LOT_ID = W.LOT_ID and C.WORKORDER_SPLIT_ID = W.SPLIT_ID
            and C.WORKORDER_SUB_ID = W.SUB_ID");

			invReceiptDistQuery = this.NewQuery();
			// One row per receipt transaction that fed the given demand-supply link.
			invReceiptDistQuery.Prepare(@"select INV_TRANS_ID, DEMAND_SUPPLY_ID, QTY from 
            VMFG.INV_RECEIPT_DIST where DEMAND_SUPPLY_ID = ?");
		}

		updaterWarehouse = this.NewUpdater("WAREHOUSE");
		updaterWarehouse.Prepare("insert into WAREHOUSE " +
			" (ID, DESCRIPTION)");

		updaterLocation = this.NewUpdater("LOCATION");
		updaterLocation.Prepare("insert into LOCATION " +
			" (WAREHOUSE_ID, ID, TYPE, DESCRIPTION)");

		updaterPartLoc = this.NewUpdater("PART_LOCATION");
		updaterPartLoc.Prepare("insert into PART_LOCATION " +
			" (PART_ID, WAREHOUSE_ID, LOCATION_ID, STATUS, LOCKED, QTY, DESCRIPTION)");

		updaterInvTrans = this.NewUpdater("INVENTORY_TRANS");
        // The column count here must match the parameter indexes set in SaveInventory: 29
        // parameters before 7.1.0, 32 from 7.1.0 on.
        if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
        {
            updaterInvTrans.Prepare("insert into INVENTORY_TRANS " +
                            " (TRANSACTION_ID, TRANSACTION_DATE, CLASS, TYPE, POSTING_CANDIDATE," +
                            "PART_ID, QTY, WAREHOUSE_ID, LOCATION_ID, GL_ADJ_ACCT_ID, ACT_MATERIAL_COST," +
                            "ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, ADD_BURDEN, USER_ID, " +
                            "LENGTH, WIDTH, HEIGHT, PIECE_COUNT, DIMENSIONS_UM, WORKORDER_TYPE, WORKORDER_BASE_ID," +
                            "WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID," +
                            "OPERATION_SEQ_NO, REQ_PIECE_NO, DESCRIPTION, SITE_ID, ADJ_REASON_ID, ISSUE_REAS_ID)");
        }
        else
        {
            updaterInvTrans.Prepare("insert into INVENTORY_TRANS " +
                            " (TRANSACTION_ID, TRANSACTION_DATE, CLASS, TYPE, POSTING_CANDIDATE," +
                            "PART_ID, QTY, WAREHOUSE_ID, LOCATION_ID, GL_ADJ_ACCT_ID, ACT_MATERIAL_COST," +
                            "ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, ADD_BURDEN, USER_ID, " +
                            "LENGTH, WIDTH, HEIGHT, PIECE_COUNT, DIMENSIONS_UM, WORKORDER_TYPE, WORKORDER_BASE_ID," +
                            "WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID," +
                            "OPERATION_SEQ_NO, REQ_PIECE_NO, DESCRIPTION)");
        }
		updaterInvTrans2 = this.NewUpdater("INVENTORY_TRANS");
		// Takes the ID to store first and the row to update second.
		updaterInvTrans2.Prepare(@"update INVENTORY_TRANS set 
			TRANSFER_TRANS_ID = ? where TRANSACTION_ID = ?");

		updaterTrace1 = this.NewUpdater("TRACE");
		updaterTrace1.Prepare("insert into TRACE " +
			" (PART_ID,ID,NUMBERING_ID,OUT_QTY,IN_QTY,REPORTED_QTY,ASSIGNED_QTY,APROPERTY_1,"+
			"APROPERTY_2,APROPERTY_3,APROPERTY_4,APROPERTY_5,NPROPERTY_1,NPROPERTY_2,NPROPERTY_3,"+
			"NPROPERTY_4, NPROPERTY_5,COMMENTS, EXPIRATION_DATE)");

		updaterTrace2 = this.NewUpdater("TRACE");
		updaterTrace2.Prepare(@"update TRACE set 
			OUT_QTY = ?, IN_QTY = ?, REPORTED_QTY = ? where ID = ? and PART_ID = ? ");
		
		updaterTraceNumbering = this.NewUpdater("TRACE_NUMBERING");
		updaterTraceNumbering.Prepare("update TRACE_NUMBERING set NEXT_NUMBER = ? where ID = ?");

		updaterTraceInvTrans = this.NewUpdater("TRACE_INV_TRANS");
		updaterTraceInvTrans.Prepare("insert into TRACE_INV_TRANS (PART_ID, TRACE_ID," +
			"TRANSACTION_ID, QTY)");
            

		if (rowExists)
        {
			updaterInvTransDist = this.NewUpdater("INV_TRANS_DIST");
			// Unlike the transfer distribution that SaveInventory inserts with its own updater,
			// this insert also records DEMAND_SUPPLY_ID.
			updaterInvTransDist.Prepare("insert into INV_TRANS_DIST " +
				"(IN_TRANS_ID,OUT_TRANS_ID,DIST_QTY,ACT_MATERIAL_COST,ACT_LABOR_COST,ACT_BURDEN_COST, ACT_SERVICE_COST,DEMAND_SUPPLY_ID)");

			updaterInvReceiptDist = this.NewUpdater("INV_RECEIPT_DIST");
			updaterInvReceiptDist.Prepare("insert into INV_RECEIPT_DIST " +
				"(INV_TRANS_ID,DEMAND_SUPPLY_ID, QTY)");

			updaterDemandSupplyLink = this.NewUpdater("DEMAND_SUPPLY_LINK");
			// Takes the new issued total first and the link ID second.
			updaterDemandSupplyLink.Prepare("update DEMAND_SUPPLY_LINK set ISSUED_QTY = ? where ID = ?");
		}
		updateRequirement = this.NewUpdater("REQUIREMENT");
		// Parameters are base, lot, split and sub ID, operation and piece; the type is always W.
		updateRequirement.Prepare("update REQUIREMENT set STATUS = 'R' " +
			"where WORKORDER_TYPE = 'W' and WORKORDER_BASE_ID = ?" +
			" and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ?" +
			" and WORKORDER_SUB_ID = ? and OPERATION_SEQ_NO = ?" +
			" and PIECE_NO = ? ");

		updateWorkOrder = this.NewUpdater("WORK_ORDER");
		// Only the top-level work order (sub ID 0) is reopened, matching the sub ID that receipts
		// post against.
		updateWorkOrder.Prepare("update WORK_ORDER set STATUS = 'R' " +
			"where TYPE = 'W' and BASE_ID = ?" +
			" and LOT_ID = ? and SPLIT_ID = ? and SUB_ID = '0' ");
    }
    #endregion
    #region protected override void OnSaveRow(string tableName, DataRow dataRow)

    /// <summary>
    /// Adds nothing to the base row handling; posting happens as a whole in OnAfterSave.
    /// </summary>
    protected override void OnSaveRow(string tableName, DataRow dataRow)
    {
        base.OnSaveRow (tableName, dataRow);
    }
    #endregion
    #region protected override void OnAfterSave(DataSet dataSet)

    /// <summary>
    /// Does all the posting. Transact stages the rows, the buffers are written, the generated IDs
    /// are copied back to the input, requirements or work orders are reopened, and every prepared
    /// object is disposed.
    /// </summary>
    protected override void OnAfterSave(DataSet dataSet)
    {
        base.OnAfterSave(dataSet);

        // Transact only fills the in-memory buffers; nothing is written until the Save calls below
        // run, in this order.
        Transact(dataSet);

        // Balances and pieces are saved before the transaction rows are inserted, and the trace
        // rows after them.
        partLocation.Save();
        pieceTracking.Save();
        // SaveInventory must run before trace.Save, because it stamps INV_TRANSACTION_ID onto the
        // trace detail rows.
        SaveInventory();
        trace.Save();
        
        //Update InventoryData with transactionID.
        foreach(DataRow mainRow in dataSet.Tables[0].Select(null, "ENTRY_NO ASC"))
        {
            // Copies IDs back by entry number, so the input rows show the posted transaction.
            string str = mainRow.ToString("ENTRY_NO");
            // The filter is built from the number as text, for example ENTRY_NO = 7.
            string query = "ENTRY_NO = " + str;
            // For a transfer only the outbound half shares the entry number, so that half's ID is
            // the one that lands here.
            foreach(DataRow invRow in inventory.Tables[0].Select(query))
            {
                mainRow["TRANSACTION_ID"] = invRow["TRANSACTION_ID"];
            }
        }
        // Must come after the copy-back, because it acts only on input rows whose TRANSACTION_ID
        // is above 0.
        UpdateWorkOrder(dataSet);
        // Marks the rewritten input rows (QTY, defaults, TRANSACTION_ID) as unchanged, so the
        // caller sees them as the saved state.
        dataSet.AcceptChanges();
		
		// -------------------------------------------------------------
        // Optionally cleanup resources.
        // -------------------------------------------------------------
		if (unitofMeasureConversion != null) unitofMeasureConversion.Dispose();
		// Objects that were never created stay null and are skipped, such as the work-order
		// queries in a batch with no issue or receipt.
		if (dtSupplyLinks != null) dtSupplyLinks.Dispose();
		if (dtDemandLinks != null) dtDemandLinks.Dispose();
		if (workDataSet != null) workDataSet.Dispose();
		if (partLocation != null) partLocation.Dispose();
		if (dsl != null) dsl.Dispose();
		if (pieceTracking != null) pieceTracking.Dispose();
		if (trace != null) trace.Dispose();
		if (inventory != null) inventory.Dispose();
		if (partQuery != null) partQuery.Dispose();
		if (partSiteQuery != null)	partSiteQuery.Dispose();
		if (locationQuery != null)	locationQuery.Dispose();
		if (warehouseQuery != null)	warehouseQuery.Dispose();
		if (warehouseQuery != null)	warehouseQuery.Dispose();
		if (warehouseQuery != null)	warehouseQuery.Dispose();
		if (ecnParentQuery != null)	ecnParentQuery.Dispose();
		if (ecnQuery != null)	ecnQuery.Dispose();
		if (ecnDetailQuery != null)	ecnDetailQuery.Dispose();
		if (ecnParentSubIDQuery != null)	ecnParentSubIDQuery.Dispose();
		if (links2Query != null)	links2Query.Dispose();
		if (workOrderQuery != null)	workOrderQuery.Dispose();
		if (coProductQuery != null)	coProductQuery.Dispose();
		if (invReceiptDistQuery != null)	invReceiptDistQuery.Dispose();
		if (updaterWarehouse != null)	updaterWarehouse.Dispose();
		if (updaterLocation != null)	updaterLocation.Dispose();
		if (updaterPartLoc != null)	updaterPartLoc.Dispose();
		if (updaterInvTrans != null)	updaterInvTrans.Dispose();
		if (updaterInvTrans2 != null)	updaterInvTrans2.Dispose();
		if (updaterTrace1 != null)	updaterTrace1.Dispose();
		if (updaterTrace2 != null)	updaterTrace2.Dispose();
		if (updaterTraceNumbering != null)	updaterTraceNumbering.Dispose();
		if (updaterTraceInvTrans != null)	updaterTraceInvTrans.Dispose();
		if (updaterInvTransDist != null)	updaterInvTransDist.Dispose();
		if (updaterInvReceiptDist != null)	updaterInvReceiptDist.Dispose();
		if (updaterDemandSupplyLink != null)	updaterDemandSupplyLink.Dispose();
		if (updateRequirement != null)	updateRequirement.Dispose();
		if (updateWorkOrder != null) updateWorkOrder.Dispose();

	}
    #endregion
    #region protected override void OnAfterSaveCommitted(DataSet dataSet)

    /// <summary>
    /// Average costing runs only after the commit, once for each transaction ID collected in
    /// SaveInventory. On any failure the caller's data set is cleared and the exception is
    /// rethrown, even though the stock movements are already committed.
    /// </summary>
    protected override void OnAfterSaveCommitted(DataSet dataSet)
    {
        base.OnAfterSaveCommitted(dataSet);
        // IDs are processed in the order SaveInventory inserted them, and the first failure stops
        // the rest.
        foreach (int transactioID in this.transactionIDs)
        {
            try
            {
                // An empty string means success; any other text is treated as the error message.
                string error = Helpers.PerformAverageCosting(this.applGlobal, transactioID, this.databaseInstanceName);
                if (error.Length > 0)
                {
                    dataSet.Clear();
                    throw new Exception(error);
                }
                
            }
            catch (Exception e)
            {
                dataSet.Clear();
                throw e;
            }
        }
    }
    #endregion
	#region void Transact(DataSet dataSet)

	/// <summary>
	/// Validates, defaults and costs each input row in entry order, then stages it in the buffers.
	/// The first invalid row throws and the whole batch fails.
	/// </summary>
	void Transact(DataSet dataSet)
	{
		// One period query and one trace-profile query serve every row. Both are prepared again
		// for each row because their SQL text depends on the version and on the type.
		Query query = this.NewQuery();
		Query traceProfileQuery = this.NewQuery();

		foreach (DataRow inputRow in dataSet.Tables[0].Select(null, "ENTRY_NO ASC"))
		{
			// The scratch tables are reused for every row; clearing them keeps a previous row's
			// part or requirement from leaking into this one.
			this.workDataSet.Clear();

			// The type must be present and one of six values, in any letter case.
			if (inputRow.IsNull("TRANSACTION_TYPE"))
				throw new UserException(this, "InventoryTransactionTypeReqd", new object[] {});
			
			// Uppercased, so the checks and the switch below accept any letter case; the input row
			// itself keeps the caller's text.
			string transactionType = inputRow.ToString("TRANSACTION_TYPE").ToUpper();
			if (transactionType != "ADJUST_IN" && transactionType != "ADJUST_OUT" && 
				transactionType != "TRANSFER" && transactionType != "ISSUE" &&
                transactionType != "AUTO_ISSUE" && transactionType != "RECEIPT")
					throw new UserException(this, "InventoryTransactionTypeInvalid", new object[] {});

			// Read as given; for a transfer it also sets the key of the inbound half, which is
			// this number plus 10000.
			int entryNo = inputRow.ToInt32("ENTRY_NO");

			string partID = inputRow.ToString("PART_ID");
            // siteID stays empty when the input has no SITE_ID column; it is bound to the period,
            // PART_SITE and trace-profile queries.
            string siteID = "";
            if(inputRow.Table.Columns.Contains("SITE_ID"))
            {
                siteID = inputRow.ToString("SITE_ID");
            }

			DateTime transactionDate = inputRow.ToDateTime("TRANSACTION_DATE");
			
			string fromWarehouseID = inputRow.ToString("FROM_WAREHOUSE_ID");
			string toWarehouseID = inputRow.ToString("TO_WAREHOUSE_ID");

			string fromLocationID = inputRow.ToString("FROM_LOCATION_ID");
			string toLocationID = inputRow.ToString("TO_LOCATION_ID");
			
			decimal qty = inputRow.ToDecimal("QTY");
			// stockQty is what is finally written to QTY for the posting routines.
			decimal stockQty = (decimal)0.0;
			decimal pLength = inputRow.ToDecimal("LENGTH");
			decimal pWidth = inputRow.ToDecimal("WIDTH");
			decimal pHeight = inputRow.ToDecimal("HEIGHT");
			
			// Per-dimension multipliers for piece-tracked parts; each stays 1 unless that
			// dimension is required.
			decimal qtyL = 1;
			decimal qtyW = 1;
			decimal qtyH = 1;
			
			// A null PIECE_COUNT is read as whatever ToInt32 returns for null. Later, a
			// non-piece-tracked row is forced to 0 pieces.
			int pieceCount = inputRow.ToInt32("PIECE_COUNT");
			string accountID = inputRow.ToString("ACCOUNT_ID");
			string userID = inputRow.ToString("USER_ID");
			// SITE_ID is read here even where the check above allowed for the column to be
			// missing.
			this.applGlobal.SiteID = inputRow.ToString("SITE_ID");
            // From 7.1.0 the entity of the row's site is copied into the global settings as well.
            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
            {
                this.applGlobal.EntityID = inputRow.ToString("VMFG:SITE:ENTITY_ID");
            }
			// An explicit value from the caller wins; otherwise the global issue-negative setting
			// decides.
			if (inputRow.IsNull("ALLOW_NEGATIVE_BALANCE"))
			{
				inputRow["ALLOW_NEGATIVE_BALANCE"] = true;
				if (!this.applGlobal.IssueNegative)
				{
					inputRow["ALLOW_NEGATIVE_BALANCE"] = false;
				}
			}
			
			bool isItemPieceTrackedYN = false;
			bool isLengthRequiredYN = false;
			bool isWidthRequiredYN = false;
			bool isHeightRequiredYN = false;

			// Issue validation may replace PART_ID with the requirement's part, so partID is read
			// again below if it came in empty.
			if (transactionType == "ISSUE"  || transactionType == "AUTO_ISSUE")
			{
				// Besides checking the requirement, ValidateIssue may insert one on the fly and
				// always replaces PART_ID with the requirement's part.
				ValidateIssue(inputRow);
				if (partID.Length == 0)
					partID = inputRow.ToString("PART_ID");
			}

			if (transactionType == "RECEIPT")
			{
				// ValidateReceipt checks the work order or co-product and the customer-order
				// allocations, sets PART_ID, and defaults the destination or source warehouse from
				// the work order.
				ValidateReceipt(inputRow);
				if (partID.Length == 0)
					partID = inputRow.ToString("PART_ID");
			}

			// Adjustments and transfers have no other source for the part, so a missing part ID
			// stops the batch here.
			if (partID.Length == 0)
				throw new UserException(this, "PartIDReqd", new object[] {});

			// Any time of day is removed, so the period lookup below and the stored date use the
			// calendar date only.
			if (inputRow.IsNull("TRANSACTION_DATE"))
			{
				// A missing date becomes today, and today's date is also written back to the input
				// row.
				transactionDate = DateTime.Today;
				inputRow["TRANSACTION_DATE"] = transactionDate;
			}
			else
				inputRow["TRANSACTION_DATE"] = transactionDate.Date;


			// The ? binds the transaction date. From 7.1.0 the period must also belong to the
			// row's site, added as a second parameter.
			string sqlText = "Select status from VMFG.ACCOUNT_PERIOD where ? between begin_date and end_date";
            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
            {
                sqlText += " and SITE_ID = ?";
            }
            query.Prepare(sqlText);
			query.Parameters[0] = transactionDate;
            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
            {
                query.Parameters[1] = siteID;
            }
			query.Execute();
			// Every matching period has to be active; if no period covers the date, the check
			// passes.
			while (query.Read())
				if (query["STATUS"].ToString() != "A")
				{
					// The reader is closed before throwing, so the reused query is not left open.
					query.CloseReader();
					throw new UserException(this, "InventoryTransClosedPeriod", new object[] {});
				}
			query.CloseReader();

			// Written back so the stored transaction and the caller's row both show the user that
			// was applied.
			if (userID.Length == 0)
			{
				userID = instance.UserID;
				inputRow["USER_ID"] = userID;
			}

			// The PART table in the cleared scratch set is filled for this row only; an unknown
			// part fails with PartNotFound.
			this.partQuery.Parameters[0] = partID;
			this.partQuery.FillDataSet(workDataSet, "PART");
			if (this.workDataSet.Tables["PART"].Rows.Count == 0)
				throw new UserException(this, "PartNotFound", new object[] {partID});
			DataRow itemRow = (DataRow)this.workDataSet.Tables["PART"].Rows[0];

			if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
            {
                // A part with no PART_SITE row for the row's site fails with PartsSiteNotFound,
                // naming both IDs.
                this.partSiteQuery.Parameters[0] = partID;
                this.partSiteQuery.Parameters[1] = siteID;
                this.partSiteQuery.FillDataSet(workDataSet, "PART_SITE");

                if (this.workDataSet.Tables["PART_SITE"].Rows.Count == 0)
                {
                    throw new UserException(this, "PartsSiteNotFound",new object[] { partID, siteID });
                }
                DataRow partSiteRow = (DataRow)this.workDataSet.Tables["PART_SITE"].Rows[0];

                // The columns are added as strings, so the costs copied from PART_SITE are read
                // back later through ToDecimal conversions.
                if(!this.workDataSet.Tables["PART"].Columns.Contains("PRIMARY_WHS_ID"))
                {
                    this.workDataSet.Tables["PART"].Columns.Add(new DataColumn("PRIMARY_WHS_ID", typeof (string)));
                }
                if(!this.workDataSet.Tables["PART"].Columns.Contains("PRIMARY_LOC_ID"))
                {
                    this.workDataSet.Tables["PART"].Columns.Add(new DataColumn("PRIMARY_LOC_ID", typeof (string)));
                }
                if(!this.workDataSet.Tables["PART"].Columns.Contains("UNIT_MATERIAL_COST"))
                {
                    this.workDataSet.Tables["PART"].Columns.Add(new DataColumn("UNIT_MATERIAL_COST", typeof (string)));
                }
                if(!this.workDataSet.Tables["PART"].Columns.Contains("UNIT_LABOR_COST"))
                {
                    this.workDataSet.Tables["PART"].Columns.Add(new DataColumn("UNIT_LABOR_COST", typeof (string)));
                }
                if(!this.workDataSet.Tables["PART"].Columns.Contains("UNIT_BURDEN_COST"))
                {
                    this.workDataSet.Tables["PART"].Columns.Add(new DataColumn("UNIT_BURDEN_COST", typeof (string)));
                }
                if(!this.workDataSet.Tables["PART"].Columns.Contains("UNIT_SERVICE_COST"))
                {
                    this.workDataSet.Tables["PART"].Columns.Add(new DataColumn("UNIT_SERVICE_COST", typeof (string)));
                }
                if (!this.workDataSet.Tables["PART"].Columns.Contains("FIXED_COST"))
                {
                    this.workDataSet.Tables["PART"].Columns.Add(new DataColumn("FIXED_COST", typeof(string)));
                }
                if (!this.workDataSet.Tables["PART"].Columns.Contains("BACKFLUSH_LOC_ID"))
                {
                    this.workDataSet.Tables["PART"].Columns.Add(new DataColumn("BACKFLUSH_LOC_ID", typeof(string)));
                }

                if (!this.workDataSet.Tables["PART"].Columns.Contains("BACKFLUSH_WHS_ID"))
                {
                    this.workDataSet.Tables["PART"].Columns.Add(new DataColumn("BACKFLUSH_WHS_ID", typeof(string)));
                }
                if (!this.workDataSet.Tables["PART"].Columns.Contains("BURDEN_PERCENT"))
                {
                    this.workDataSet.Tables["PART"].Columns.Add(new DataColumn("BURDEN_PERCENT", typeof(string)));
                }
                if (!this.workDataSet.Tables["PART"].Columns.Contains("BURDEN_PER_UNIT"))
                {
                    this.workDataSet.Tables["PART"].Columns.Add(new DataColumn("BURDEN_PER_UNIT", typeof(string)));
                }

                // After this copy itemRow carries the same column names in both dataspace layouts,
                // so the checks and posting routines below need no version branch.
                itemRow["PRIMARY_WHS_ID"] = partSiteRow["PRIMARY_WHS_ID"];
                itemRow["PRIMARY_LOC_ID"] = partSiteRow["PRIMARY_LOC_ID"];
                itemRow["UNIT_MATERIAL_COST"] = partSiteRow["UNIT_MATERIAL_COST"];
                itemRow["UNIT_LABOR_COST"] = partSiteRow["UNIT_LABOR_COST"];
                itemRow["UNIT_BURDEN_COST"] = partSiteRow["UNIT_BURDEN_COST"];
                itemRow["UNIT_SERVICE_COST"] = partSiteRow["UNIT_SERVICE_COST"];
                itemRow["FIXED_COST"] = partSiteRow["FIXED_COST"];
                itemRow["BACKFLUSH_LOC_ID"] = partSiteRow["BACKFLUSH_LOC_ID"];
                itemRow["BACKFLUSH_WHS_ID"] = partSiteRow["BACKFLUSH_WHS_ID"];
                itemRow["BURDEN_PERCENT"] = partSiteRow["BURDEN_PERCENT"];
                itemRow["BURDEN_PER_UNIT"] = partSiteRow["BURDEN_PER_UNIT"];
            }
			
			// Consumable parts and parts whose inventory is locked cannot be moved by any of the
			// six types.
			if (itemRow.ToString("CONSUMABLE") == "Y")
				throw new UserException(this, "InventoryTransConsumablePartNotAllowed", new object[] {partID});
			if (itemRow.ToString("INVENTORY_LOCKED") == "Y")
				throw new UserException(this, "PartInventoryLocked", new object[] {partID});

			// A new GetPartLocations is run for every row from 7.1.0. It lists the part's
			// locations with the lock, status and type columns that the filters below test.
			GetPartLocations getPartLoc = null;
			if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
			{
				getPartLoc = new GetPartLocations(DatabaseInstanceName);
				getPartLoc.Prepare();
				getPartLoc.NewInputRow(partID);
				getPartLoc.Execute();
			}

			string filter = "";
			// With no dimensions unit, dimensions are taken as stock units, so no conversion is
			// run later.
			string stockUM = itemRow.ToString("STOCK_UM");
			string dimensionsUM = itemRow.ToString("DIMENSIONS_UM");
			if (dimensionsUM.Length == 0)
				dimensionsUM = stockUM;

			// An inbound adjustment ignores any source given and fills a missing destination from
			// the part's primary warehouse and location, writing the defaults back to the input
			// row.
			if (transactionType == "ADJUST_IN")
			{
				fromLocationID = "";
				fromWarehouseID = "";

				if (toWarehouseID.Length == 0)
				{
					toWarehouseID = itemRow.ToString("PRIMARY_WHS_ID");
					inputRow["TO_WAREHOUSE_ID"] = toWarehouseID;
				}
				if (toLocationID.Length == 0)
				{
					toLocationID = itemRow.ToString("PRIMARY_LOC_ID");
					inputRow["TO_LOCATION_ID"] = toLocationID;
				}
					
				// The location checks run only from dataspace 7.1.0 on, where the allowed part
				// locations are fetched.
				if (getPartLoc != null)
				{
					// The destination must be a listed location for the part with INV_LOCKED and
					// PART_LOC_LOCKED both N.
					filter = DataTable.FormatExpression(
						"WAREHOUSE_ID = '{0}' AND LOCATION_ID = '{1}' AND INV_LOCKED = 'N' " +
						"AND PART_LOC_LOCKED = 'N' ", 
						new object[] {toWarehouseID, toLocationID});
					System.Data.DataRow[] dataRows = getPartLoc.Tables["PART_LOCATIONS"].Select(filter);
					if (dataRows.Length == 0)
					{
						throw new UserException(this, "InvalidToWarehouseLocationForPart",
							new object[] {toWarehouseID, toLocationID, partID});
					}
				}
			}
			else if (transactionType == "ADJUST_OUT")
			{
				// The mirror image for an outbound adjustment: the destination is cleared and a
				// missing source defaults to the primary location.
				toLocationID = "";
				toWarehouseID = "";

				if (fromWarehouseID.Length == 0)
				{
					fromWarehouseID = itemRow.ToString("PRIMARY_WHS_ID");
					inputRow["FROM_WAREHOUSE_ID"] = fromWarehouseID;
				}
				if (fromLocationID.Length == 0)
				{
					fromLocationID = itemRow.ToString("PRIMARY_LOC_ID");
					inputRow["FROM_LOCATION_ID"] = fromLocationID;
				}

				if (getPartLoc != null)
				{
					filter = DataTable.FormatExpression(
						"WAREHOUSE_ID = '{0}' AND LOCATION_ID = '{1}' AND INV_LOCKED = 'N' " +
						"AND PART_LOC_LOCKED = 'N' ", 
						new object[] {fromWarehouseID, fromLocationID});
					System.Data.DataRow[] dataRows = getPartLoc.Tables["PART_LOCATIONS"].Select(filter);
					if (dataRows.Length == 0)
					{
						throw new UserException(this, "InvalidFromWarehouseLocationForPart",
							new object[] {fromWarehouseID, fromLocationID, partID});
					}
		
					// An outbound adjustment is refused from a location on hold, or an unavailable
					// one unless its type is V.
					filter = DataTable.FormatExpression(
						"WAREHOUSE_ID = '{0}' AND LOCATION_ID = '{1}' AND (STATUS = 'H' OR "+
							"(STATUS = 'U' AND TYPE <> 'V')) ",
						new object[] {fromWarehouseID, fromLocationID});
					dataRows = getPartLoc.Tables["PART_LOCATIONS"].Select(filter);
					if (dataRows.Length > 0)
						throw new UserException(this, "PartLocationOnHold",
							new object[] {fromWarehouseID, fromLocationID, partID});
				}
			}
			else if (transactionType == "TRANSFER")
			{
				// A transfer gets no defaults: all four identifiers must be supplied.
				if (fromWarehouseID.Length == 0)
					throw new UserException(this, "InventoryTransFromWhseReqd", new object[] {});
				if (fromLocationID.Length == 0)
					throw new UserException(this, "InventoryTransFromLocReqd", new object[] {});
				if (toWarehouseID.Length == 0)
					throw new UserException(this, "InventoryTransToWhseReqd", new object[] {});
				if (toLocationID.Length == 0)
					throw new UserException(this, "InventoryTransToLocReqd", new object[] {});

				// Both ends must exist for the part and be unlocked. The on-hold test applies only
				// to outbound adjustments, not to a transfer's source.
				if (getPartLoc != null)
				{
					filter = DataTable.FormatExpression(
						"WAREHOUSE_ID  = '{0}' AND LOCATION_ID = '{1}' AND INV_LOCKED = 'N' " +
						"AND PART_LOC_LOCKED = 'N' ", 
						new object[] {fromWarehouseID, fromLocationID});
					System.Data.DataRow[] dataRows = getPartLoc.Tables["PART_LOCATIONS"].Select(filter);
					if (dataRows.Length == 0)
					{
						throw new UserException(this, "InvalidFromWarehouseLocationForPart",
							new object[] {fromWarehouseID, fromLocationID, partID});
					}
		
					filter = DataTable.FormatExpression(
						"WAREHOUSE_ID = '{0}' AND LOCATION_ID = '{1}' AND INV_LOCKED = 'N' " +
						"AND PART_LOC_LOCKED = 'N'", 
						new object[] {toWarehouseID, toLocationID});
					dataRows = getPartLoc.Tables["PART_LOCATIONS"].Select(filter);
					if (dataRows.Length == 0)
					{
						throw new UserException(this, "InvalidToWarehouseLocationForPart",
							new object[] {toWarehouseID, toLocationID, partID});
					}
				}
			}

			// The flag is compared after uppercasing, so y and Y both count as piece-tracked.
			if(itemRow.ToString("PIECE_TRACKED").ToUpper() == "Y")
				isItemPieceTrackedYN = true;

			// Dimensions and piece count are accepted only for piece-tracked parts; otherwise they
			// must be absent.
			if (!isItemPieceTrackedYN)
			{
				if (inputRow.IsNotNull("LENGTH"))
					throw new UserException(this, "InventoryTransLengthInvalid", new object[] {});
				if (inputRow.IsNotNull("WIDTH"))
					throw new UserException(this, "InventoryTransWidthInvalid", new object[] {});
				if (inputRow.IsNotNull("HEIGHT"))
					throw new UserException(this, "InventoryTransHeightInvalid", new object[] {});
				if (inputRow.IsNotNull("PIECE_COUNT"))
					throw new UserException(this, "InventoryTransPieceCountInvalid", new object[] {});
			}
			else
			{
				// Missing dimensions become 0 in the input row, so the transaction and piece rows
				// copied from it carry numbers, not nulls.
				if (inputRow.IsNull("LENGTH"))
					inputRow["LENGTH"] = 0;
				if (inputRow.IsNull("WIDTH"))
					inputRow["WIDTH"] = 0;
				if (inputRow.IsNull("HEIGHT"))
					inputRow["HEIGHT"] = 0;
			}
			
			// These flags decide which dimensions multiply into the stock quantity; they matter
			// only for piece-tracked parts.
			if (itemRow.ToString("LENGTH_REQD").ToUpper() == "Y")
					isLengthRequiredYN = true;
			if (itemRow.ToString("WIDTH_REQD").ToUpper() == "Y")
				isWidthRequiredYN = true;
			if (itemRow.ToString("HEIGHT_REQD").ToUpper() == "Y")
				isHeightRequiredYN = true;

			// For piece-tracked parts the entered quantity is ignored and stock quantity is worked
			// out from pieces and dimensions below.
			if (isItemPieceTrackedYN)
			{
				qty = (decimal)0.0;

				if (isLengthRequiredYN)		//This variable field. Does not uses default value.
				{
					// A required dimension must be above zero; zero or a negative value stops the
					// batch.
					if (pLength <= 0)
						throw new UserException(this, "InventoryTransLengthReqd", new object[] {});
				}
				else
					pLength = 0;

				if (isWidthRequiredYN)	//This variable field. Does not uses default value.
				{
					if (pWidth <= 0)
						throw new UserException(this, "InventoryTransWidthReqd", new object[] {});
				}
				else
					pWidth = 0;

				if (isHeightRequiredYN)	//This variable field. Does not uses default value.
				{
					if (pHeight <= 0)
						throw new UserException(this, "InventoryTransHeightReqd", new object[] {});
				}
				else
					pHeight = 0;

				if (isLengthRequiredYN)		// 1 is Not "Mentioned" in Business Rules for variable dimentions
					qtyL = pLength;
				else
					qtyL = 1;

				if (isWidthRequiredYN)
					qtyW = pWidth;
				else
					qtyW = 1;

				if (isHeightRequiredYN)
					qtyH = pHeight;
				else
					qtyH = 1;
			}
			else
			{
				// Non-piece-tracked rows carry no dimensions or pieces, and the entered quantity
				// is used as the stock quantity.
				pLength = 0;
				pWidth = 0;
				pHeight = 0;
				pieceCount = 0;
				dimensionsUM = "";
				stockQty = qty;
			}

			if (isItemPieceTrackedYN)
			{
				// Each dimension that is not required counts as 1. Example: 4 pieces, length 2.5
				// required, width and height not required gives 4 × 2.5 × 1 × 1 = 10 in the
				// dimensions unit; the sign of the piece count is put back afterwards.
				decimal convertQty = (pieceCount < 0 ? pieceCount * -1 : pieceCount) * qtyL * qtyW * qtyH;
				if (stockUM != dimensionsUM)
				{
					// Converts the unsigned dimension quantity from DIMENSIONS_UM to STOCK_UM for
					// this part.
					this.unitofMeasureConversion = new UnitofMeasureConversion(DatabaseInstanceName);
					this.unitofMeasureConversion.Prepare();
					// Input key 1; the result is read from the first row of CONVERT_UM_RESULT.
					DataRow inputRow_UnitofMeasureConversion = this.unitofMeasureConversion.NewInputRow(1);
					inputRow_UnitofMeasureConversion["PART_ID"] = partID;
					inputRow_UnitofMeasureConversion["FROM_UM"] = dimensionsUM;
					inputRow_UnitofMeasureConversion["TO_UM"] = stockUM;
					inputRow_UnitofMeasureConversion["FROM_QTY"] = convertQty;
					this.unitofMeasureConversion.Execute();
					// Converting from the dimensions unit to the stock unit comes back unsigned,
					// so a negative piece count flips the result.
					stockQty = ((DataRow)((DataTable)this.unitofMeasureConversion.Tables["CONVERT_UM_RESULT"]).Rows[0]).ToDecimal("TO_QTY")
						* (pieceCount < 0 ? -1 : 1);
				}
				else 
				{
					// Same units, so no conversion is needed. Example: -3 pieces of length 2 gives
					// 3 × 2 = 6, then -6.
					stockQty = convertQty * (pieceCount < 0 ? -1 : 1);
				}
			}
			
			// From here on QTY holds the stock quantity, and every posting routine below reads
			// this value.
			inputRow["QTY"] = stockQty;

			// Auto-issues never require trace data. A movement needs trace rows when the part has
			// a trace profile for its direction, inbound or outbound.
			if (inputRow.ToDecimal("QTY") != 0 &&
				transactionType != "AUTO_ISSUE")
			{
				string traceProfileSql = "select PART_ID from VMFG.TRACE_PROFILE where PART_ID = ?";
			    if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
			    {
			        traceProfileSql = traceProfileSql + " and SITE_ID = ?";
			    }
                // A transfer is checked against the receiving flag only, not the issuing one.
                if (transactionType == "ADJUST_IN" || transactionType == "RECEIPT" || transactionType == "TRANSFER")
				{
					traceProfileSql = traceProfileSql +  " and APPLY_TO_REC = 'Y'";
				}
				else if (transactionType == "ADJUST_OUT" || transactionType == "ISSUE")
				{
					traceProfileSql = traceProfileSql +  " and APPLY_TO_ISSUE = 'Y'";
				}

				// The same query object is prepared again with this row's SQL text.
				traceProfileQuery.Prepare(traceProfileSql);
				traceProfileQuery.Parameters[0] = partID;
			    if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
			    {
                    traceProfileQuery.Parameters[1] = siteID;    
			    }
				traceProfileQuery.Execute();
				if (traceProfileQuery.Read())
				{
					// Checks that the batch has any trace row at all, not that this entry has one.
					if (dataSet.Tables["TRACE"].Rows.Count <= 0)
					{
						traceProfileQuery.CloseReader();
						throw new UserException(this, "InventoryTraceRequired", new object[] {});
					}
				}
				traceProfileQuery.CloseReader();
			}
			
			// Each routine stages rows under the key it is given and reads the updated QTY, dates
			// and defaults from inputRow.
			switch (transactionType)
			{
				case "ADJUST_IN":
					AdjustIn(inputRow, itemRow, dataSet.Tables["TRACE"], entryNo);
					break;
				case "ADJUST_OUT":
					AdjustOut(inputRow, itemRow, dataSet.Tables["TRACE"], entryNo);
					break;
				case "ISSUE":
					Issue(inputRow, itemRow, dataSet.Tables["TRACE"], entryNo);
					break;
				case "AUTO_ISSUE":
					AutoIssue(inputRow, itemRow, dataSet.Tables["TRACE"], entryNo);
					break;
				case "RECEIPT":
					Receipt(inputRow, itemRow, dataSet.Tables["TRACE"], entryNo);
					break;
				case "TRANSFER":
					AdjustOut(inputRow, itemRow, dataSet.Tables["TRACE"], entryNo);
					// The inbound half of a transfer is keyed at entry number plus 10000 so it
					// does not collide with the outbound half in the shared buffers; SaveInventory
					// pairs the two halves by this same offset, so both places must change
					// together.
					AdjustIn(inputRow, itemRow, dataSet.Tables["TRACE"], entryNo+10000);
					break;
				default :
					throw new UserException(this, "InventoryTransactionTypeInvalid", new object[] {});
			}
		}

		// Both row-loop queries are disposed only when the loop finishes without throwing.
		query.Dispose();
		traceProfileQuery.Dispose();

	}
	#endregion
	#region void AdjustIn(DataRow inputRow, DataRow partRow, DataTable traceTable, int seqNo)

	/// <summary>
	/// Posts an inbound adjustment, or the inbound half of a transfer, using seqNo as the buffer
	/// key. Quantity must be positive.
	/// </summary>
	void AdjustIn(DataRow inputRow, DataRow partRow, System.Data.DataTable traceTable, int seqNo)
	{
		int entryNo = inputRow.ToInt32("ENTRY_NO");
		// This counts trace rows for the whole batch, so a trace header is staged whenever the
		// batch has any trace input, even if none matches this entry.
		int traceCount = traceTable.Rows.Count;
		decimal materialCost = (decimal)0.0;
		decimal laborCost = (decimal)0.0;
		decimal burdenCost = (decimal)0.0;
		decimal serviceCost = (decimal)0.0;
		// Already the stock quantity that Transact computed.
		decimal qty = inputRow.ToDecimal("QTY");
		int pieceCount = inputRow.ToInt32("PIECE_COUNT");

		bool isFabricatedYN = false;
		
		string transType = inputRow.ToString("TRANSACTION_TYPE");

		// There is no sign reversal here, unlike issues and receipts: a zero or negative inbound
		// quantity stops the batch.
		if (qty <= 0)
			throw new UserException(this, "InventoryTransInvalidQty", new object[] {});

		if (partRow.ToString("FABRICATED") == "Y")
			isFabricatedYN = true;

		// Every posting stages a location change; piece and trace rows are staged only when there
		// is something to record.
		DataRow partLocRow = this.partLocation.NewInputRow(seqNo);
		DataRow pieceRow = null;
		if (pieceCount > 0)
			pieceRow = this.pieceTracking.NewInputRow(seqNo);

		DataRow traceRow = null;
		if (traceCount > 0)
			traceRow = this.trace.NewInputRow(seqNo);

		DataRow transRow = this.inventory.NewInputRow(seqNo);
		// Keeps the input type, ADJUST_IN or TRANSFER, which SaveInventory uses to find the two
		// halves of a transfer.
		transRow["TRANSACTION_TYPE"] = inputRow["TRANSACTION_TYPE"];
		transRow["ADJ_REASON_ID"] = inputRow["ADJ_REASON_ID"];
		transRow["CLASS"] = "A";
		transRow["DESCRIPTION"] = inputRow["DESCRIPTION"];
		transRow["DIMENSIONS_UM"] = partRow["DIMENSIONS_UM"];
		transRow["GL_ADJ_ACCT_ID"] = inputRow["ACCOUNT_ID"];
		transRow["LENGTH"] = inputRow["LENGTH"];
		transRow["WIDTH"] = inputRow["WIDTH"];
		transRow["HEIGHT"] = inputRow["HEIGHT"];
		transRow["LOCATION_ID"] = inputRow["TO_LOCATION_ID"];
		transRow["WAREHOUSE_ID"] = inputRow["TO_WAREHOUSE_ID"];
		transRow["PART_ID"] = inputRow["PART_ID"];
		transRow["PIECE_COUNT"] = inputRow["PIECE_COUNT"];
		// Adjustments and transfers are marked Y; issues, auto-issues and receipts are marked N.
		transRow["POSTING_CANDIDATE"] = "Y";
		transRow["QTY"] = inputRow["QTY"];
		transRow["TRANSACTION_DATE"] = inputRow["TRANSACTION_DATE"];
		transRow["TYPE"] = "I";
		transRow["USER_ID"] = inputRow["USER_ID"];
        if(transRow.Table.Columns.Contains("SITE_ID") && inputRow.Table.Columns.Contains("SITE_ID"))
            transRow["SITE_ID"] = inputRow["SITE_ID"];

		transRow["DIMENSIONS_UM"] = partRow["DIMENSIONS_UM"];

		// Each supplied unit cost is multiplied by the stock quantity. Example: unit material 3
		// and quantity 4 give 12.
		if (!inputRow.IsNull("UNIT_MATERIAL_COST"))
		{
			materialCost = inputRow.ToDecimal("UNIT_MATERIAL_COST") * qty;
		}

		if (!inputRow.IsNull("UNIT_LABOR_COST"))
		{
			laborCost = inputRow.ToDecimal("UNIT_LABOR_COST") * qty;
		}

		if (!inputRow.IsNull("UNIT_BURDEN_COST"))
		{
			burdenCost = inputRow.ToDecimal("UNIT_BURDEN_COST") * qty;
		}

		if (!inputRow.IsNull("UNIT_SERVICE_COST"))
		{
			serviceCost = inputRow.ToDecimal("UNIT_SERVICE_COST") * qty;
		}

		// A supplied fixed cost zeroes the other cost parts and turns off fabricated-part costing;
		// only material keeps its value.
		if (!inputRow.IsNull("FIXED_COST"))
		{
			laborCost = (decimal)0.0;
			burdenCost = (decimal)0.0;
			serviceCost = (decimal)0.0;
			isFabricatedYN = false;
		}
	

		if (isFabricatedYN)	// FOR FABRICATED, do not stay to the currect cost settings
		{
			// A fabricated part falls back to all four part unit costs whenever any one unit cost
			// is missing from the input.
			if (inputRow.IsNull("UNIT_MATERIAL_COST") ||
				inputRow.IsNull("UNIT_LABOR_COST") ||
				inputRow.IsNull("UNIT_BURDEN_COST") ||
				inputRow.IsNull("UNIT_SERVICE_COST"))
			{
				decimal partMaterialCost = partRow.ToDecimal("UNIT_MATERIAL_COST");
				decimal partLaborCost = partRow.ToDecimal("UNIT_LABOR_COST");
				decimal partBurdenCost = partRow.ToDecimal("UNIT_BURDEN_COST");
				decimal partServiceCost = partRow.ToDecimal("UNIT_SERVICE_COST");

				// Material Costing of FABRICATED, will get from Unit Mat Cost 
				materialCost = partMaterialCost * qty;

				// Labour Costing of FABRICATED, will get from Unit Lab Cost
				laborCost = partLaborCost * qty;

				// Burden Costing of FABRICATED, will get from Unit Burden Cost
				burdenCost = partBurdenCost * qty;

				// Service Costing of FABRICATED, will get from Unit Service Cost
				serviceCost = partServiceCost * qty;
			}
		}
		else
		{ 
			// Without an input material cost, the part cost is used and any labor, burden or
			// service cost that was supplied is dropped.
			if (inputRow.IsNull("UNIT_MATERIAL_COST"))
			{
				materialCost = partRow.ToDecimal("UNIT_MATERIAL_COST") * qty;
				laborCost = (decimal)0.0;
				burdenCost = (decimal)0.0;
				serviceCost = (decimal)0.0;
			}

			// Without an input fixed cost, the part's fixed cost is added once to material, not
			// per unit. Example: material 12 and part fixed cost 5 give 17.
			if (inputRow.IsNull("FIXED_COST"))
			{
				decimal partFixedCost = partRow.ToDecimal("FIXED_COST");
				materialCost = materialCost + partFixedCost;
			}
		}
        // When FIFO is not by location, both transfer halves post at zero cost; SaveInventory then
        // adds a distribution row that carries the inbound cost.
        if (transType == "TRANSFER" && !this.applGlobal.FifoByLocation)
        {
            materialCost = 0;
            laborCost = 0;
            burdenCost = 0;
            serviceCost = 0;
        }
		// AdjustIn stores these costs unrounded, unlike Issue and AutoIssue.
		transRow["ACT_MATERIAL_COST"] = materialCost;
		transRow["ACT_LABOR_COST"] = laborCost;
		transRow["ACT_BURDEN_COST"] = burdenCost;
		transRow["ACT_SERVICE_COST"] = serviceCost;

		// The location change is the positive stock quantity, passed with the negative-balance and
		// inspection flags from the input and the part.
		partLocRow["PART_ID"] = transRow["PART_ID"];
		partLocRow["WAREHOUSE_ID"] = transRow["WAREHOUSE_ID"];
		partLocRow["LOCATION_ID"] = transRow["LOCATION_ID"];
		partLocRow["STOCK_QTY"] = transRow["QTY"];
		partLocRow["NEGATIVE_ALLOWED"] = inputRow["ALLOW_NEGATIVE_BALANCE"];
		partLocRow["INSPECTION_REQD"] = partRow["INSPECTION_REQD"];
		partLocRow["TRANSACTION_CLASS"] = "A";
        if (partLocRow.Table.Columns.Contains("SITE_ID") && inputRow.Table.Columns.Contains("SITE_ID"))
        {
            partLocRow["SITE_ID"] = inputRow["SITE_ID"];
        }
		
		if (pieceRow != null) 
		{
			pieceRow["PART_ID"] = transRow["PART_ID"];
			pieceRow["WAREHOUSE_ID"] = transRow["WAREHOUSE_ID"];
			pieceRow["LOCATION_ID"] = transRow["LOCATION_ID"];
			pieceRow["PIECE_COUNT"] = pieceCount;
			pieceRow["LENGTH"] = transRow["LENGTH"];
			pieceRow["WIDTH"] = transRow["WIDTH"];
			pieceRow["HEIGHT"] = transRow["HEIGHT"];
			pieceRow["DIMENSIONS_UM"] = partRow["DIMENSIONS_UM"];
			// OUTBOUND false marks these pieces as coming into the location.
			pieceRow["OUTBOUND"] = false;			
		}
            
		// Replaces the description set earlier: a transfer with no description names its source
		// warehouse and location.
		if (transType == "TRANSFER" && inputRow.IsNull("DESCRIPTION"))
		{
			string desc = "Transfer From " + inputRow.ToString("FROM_WAREHOUSE_ID") + "/" 
				+ inputRow.ToString("FROM_LOCATION_ID");
			transRow["DESCRIPTION"] = desc;
		}
		else 
		{
			transRow["DESCRIPTION"] = inputRow["DESCRIPTION"];
		}
		
		// traceRow exists only when traceCount is above 0, so returning here keeps it from being
		// used while null.
		if (traceCount == 0)
			return;
		
		traceRow["PART_ID"] = transRow["PART_ID"];
		if (transType == "TRANSFER")
			traceRow["TRANSACTION_CLASS"] = "T";
		else
			traceRow["TRANSACTION_CLASS"] = "A";
		traceRow["TRANSACTION_TYPE"] = "I";
		traceRow["TRANSACTION_QTY"] = transRow["QTY"];
        // Trace rows are looked up by the real entry number, while the staged rows use seqNo,
        // which may be entry plus 10000.
        foreach (DataRow checkRow in traceTable.Select("ENTRY_NO = " + entryNo.ToString()))
		{
			string traceID = checkRow.ToString("TRACE_ID");
			// One detail row per TRACE_ID, keyed by seqNo so it follows this posting, including
			// the inbound half of a transfer.
			DataRow detailRow = this.trace.NewDetailRow(seqNo, traceID);
			detailRow["ALPHA_PROPERTY_1"] = checkRow["ALPHA_PROPERTY_1"];
			detailRow["ALPHA_PROPERTY_2"] = checkRow["ALPHA_PROPERTY_2"];
			detailRow["ALPHA_PROPERTY_3"] = checkRow["ALPHA_PROPERTY_3"];
			detailRow["ALPHA_PROPERTY_4"] = checkRow["ALPHA_PROPERTY_4"];
			detailRow["ALPHA_PROPERTY_5"] = checkRow["ALPHA_PROPERTY_5"];
			detailRow["NUMERIC_PROPERTY_1"] = checkRow["NUMERIC_PROPERTY_1"];
			detailRow["NUMERIC_PROPERTY_2"] = checkRow["NUMERIC_PROPERTY_2"];
			detailRow["NUMERIC_PROPERTY_3"] = checkRow["NUMERIC_PROPERTY_3"];
			detailRow["NUMERIC_PROPERTY_4"] = checkRow["NUMERIC_PROPERTY_4"];
			detailRow["NUMERIC_PROPERTY_5"] = checkRow["NUMERIC_PROPERTY_5"];
			detailRow["EXPIRATION_DATE"] = checkRow["EXPIRATION_DATE"];
			detailRow["COMMENTS"] = checkRow["COMMENTS"];
			detailRow["QTY"] = checkRow["QTY"];
			detailRow["DISP_IN_QTY"] = checkRow["DISP_IN_QTY"];
			detailRow["DISP_OUT_QTY"] = checkRow["DISP_OUT_QTY"];
			detailRow["UNAVAILABLE_QTY"] = checkRow["UNAVAILABLE_QTY"];
			detailRow["OWNER_ID"] = checkRow["OWNER_ID"];
			detailRow["LOT_ID"] = checkRow["LOT_ID"];
			detailRow["SERIAL_ID"] = checkRow["SERIAL_ID"];
			detailRow["COMMITTED_QTY"] = checkRow["COMMITTED_QTY"];
			detailRow["PRODUCTION_DATE"] = checkRow["PRODUCTION_DATE"];
			detailRow["RECEIVE_BY_DATE"] = checkRow["RECEIVE_BY_DATE"];
			detailRow["AVAILABLE_DATE"] = checkRow["AVAILABLE_DATE"];
			detailRow["SHIP_BY_DATE"] = checkRow["SHIP_BY_DATE"];
		}
	}
	#endregion AdjustIn
	#region void AdjustOut(DataRow inputRow, DataRow partRow, DataTable traceTable, int seqNo)
	
	/// <summary>
	/// Posts an outbound adjustment or the outbound half of a transfer under the key seqNo. It
	/// mirrors AdjustIn but uses the FROM location, stages a negative location change, and always
	/// costs from the part record, ignoring any unit costs in the input.
	/// </summary>
	void AdjustOut(DataRow inputRow, DataRow partRow, System.Data.DataTable traceTable, int seqNo)
	{
		int entryNo = inputRow.ToInt32("ENTRY_NO");
		// Counts the whole batch's TRACE rows, as in AdjustIn.
		int traceCount = traceTable.Rows.Count;

		decimal materialCost = (decimal)0.0;
		decimal laborCost = (decimal)0.0;
		decimal burdenCost = (decimal)0.0;
		decimal serviceCost = (decimal)0.0;
		decimal qty = inputRow.ToDecimal("QTY");
		int pieceCount = inputRow.ToInt32("PIECE_COUNT");
		string transType = inputRow.ToString("TRANSACTION_TYPE");

		// As in AdjustIn, a zero or negative quantity is refused rather than reversed.
		if (qty <= 0)
			throw new UserException(this, "InventoryTransInvalidQty", new object[] {});

		DataRow partLocRow = this.partLocation.NewInputRow(seqNo);
		DataRow pieceRow = null;
		if (pieceCount > 0)
			pieceRow = this.pieceTracking.NewInputRow(seqNo);

		DataRow traceRow = null;
		if (traceCount > 0)
			traceRow = this.trace.NewInputRow(seqNo);

		DataRow transRow = this.inventory.NewInputRow(seqNo);
		// A transfer's outbound half is stored with type TRANSFER and TYPE O, the combination
		// SaveInventory searches for when pairing halves.
		transRow["TRANSACTION_TYPE"] = transType;
		transRow["ADJ_REASON_ID"] = inputRow["ADJ_REASON_ID"];
		transRow["CLASS"] = "A";
		// A transfer with no description names its destination warehouse and location.
		if (transType == "TRANSFER" && inputRow.IsNull("DESCRIPTION"))
		{
			string desc = "Transfer To " + inputRow.ToString("TO_WAREHOUSE_ID") + "/" 
				+ inputRow.ToString("TO_LOCATION_ID");
			transRow["DESCRIPTION"] = desc;
		}
		else 
		{
			transRow["DESCRIPTION"] = inputRow["DESCRIPTION"];
		}
		transRow["DIMENSIONS_UM"] = partRow["DIMENSIONS_UM"];
		transRow["GL_ADJ_ACCT_ID"] = inputRow["ACCOUNT_ID"];
		transRow["LENGTH"] = inputRow["LENGTH"];
		transRow["WIDTH"] = inputRow["WIDTH"];
		transRow["HEIGHT"] = inputRow["HEIGHT"];
		transRow["LOCATION_ID"] = inputRow["FROM_LOCATION_ID"];
		transRow["WAREHOUSE_ID"] = inputRow["FROM_WAREHOUSE_ID"];
		transRow["PART_ID"] = inputRow["PART_ID"];
		transRow["PIECE_COUNT"] = inputRow["PIECE_COUNT"];
		transRow["POSTING_CANDIDATE"] = "Y";
		transRow["QTY"] = inputRow["QTY"];
		transRow["TRANSACTION_DATE"] = inputRow["TRANSACTION_DATE"];
		transRow["TYPE"] = "O";
		transRow["USER_ID"] = inputRow["USER_ID"];
        if(transRow.Table.Columns.Contains("SITE_ID") && inputRow.Table.Columns.Contains("SITE_ID"))
            transRow["SITE_ID"] = inputRow["SITE_ID"];

		decimal fixedCost = partRow.ToDecimal("FIXED_COST");
		decimal unitMaterialCost = partRow.ToDecimal("UNIT_MATERIAL_COST");
		// Outbound cost always comes from the part record. Example: fixed 5, unit material 2,
		// quantity 10 gives material 5 + 2 × 10 = 25.
		materialCost = fixedCost + (unitMaterialCost * qty);
		laborCost = partRow.ToDecimal("UNIT_LABOR_COST") * qty;
		burdenCost = partRow.ToDecimal("UNIT_BURDEN_COST") * qty;
		serviceCost = partRow.ToDecimal("UNIT_SERVICE_COST") * qty;

        // Same zero-cost rule for transfers as in AdjustIn.
        if (transType == "TRANSFER" && !this.applGlobal.FifoByLocation)
        {
            materialCost = 0;
            laborCost = 0;
            burdenCost = 0;
            serviceCost = 0;
        }
		transRow["ACT_MATERIAL_COST"] = materialCost;
		transRow["ACT_LABOR_COST"] = laborCost;
		transRow["ACT_BURDEN_COST"] = burdenCost;
		transRow["ACT_SERVICE_COST"] = serviceCost;

		partLocRow["PART_ID"] = transRow["PART_ID"];
		partLocRow["WAREHOUSE_ID"] = transRow["WAREHOUSE_ID"];
		partLocRow["LOCATION_ID"] = transRow["LOCATION_ID"];
		// The balance change is negative for an outbound movement; the part-location component
		// enforces NEGATIVE_ALLOWED.
		partLocRow["STOCK_QTY"] = qty * -1;
		partLocRow["NEGATIVE_ALLOWED"] = inputRow["ALLOW_NEGATIVE_BALANCE"];
		partLocRow["INSPECTION_REQD"] = partRow["INSPECTION_REQD"];
		partLocRow["TRANSACTION_CLASS"] = "A";
        // The site is taken from transRow, which holds it only when both tables have the column.
        if (partLocRow.Table.Columns.Contains("SITE_ID") && transRow.Table.Columns.Contains("SITE_ID"))
        {
            partLocRow["SITE_ID"] = transRow["SITE_ID"];
        }
		if (pieceRow != null) 
		{
			pieceRow["PART_ID"] = transRow["PART_ID"];
			pieceRow["WAREHOUSE_ID"] = transRow["WAREHOUSE_ID"];
			pieceRow["LOCATION_ID"] = transRow["LOCATION_ID"];
			pieceRow["PIECE_COUNT"] = pieceCount;
			pieceRow["LENGTH"] = transRow["LENGTH"];
			pieceRow["WIDTH"] = transRow["WIDTH"];
			pieceRow["HEIGHT"] = transRow["HEIGHT"];
			pieceRow["DIMENSIONS_UM"] = partRow["DIMENSIONS_UM"];
			// OUTBOUND true marks these pieces as leaving the location.
			pieceRow["OUTBOUND"] = true;	
		}

		// Without trace rows in the batch, no trace header was staged and the routine ends here.
		if (traceCount == 0)
			return;
		
		traceRow["PART_ID"] = transRow["PART_ID"];
		if (transType == "TRANSFER")
			traceRow["TRANSACTION_CLASS"] = "T";
		else
			traceRow["TRANSACTION_CLASS"] = "A";
		traceRow["TRANSACTION_TYPE"] = "O";
		traceRow["TRANSACTION_QTY"] = transRow["QTY"];
        // Trace input is matched by the real entry number, and the details are stored under seqNo.
        foreach (DataRow checkRow in traceTable.Select("ENTRY_NO = " + entryNo.ToString()))
		{
			string traceID = checkRow.ToString("TRACE_ID");
			DataRow detailRow = this.trace.NewDetailRow(seqNo, traceID);
			detailRow["ALPHA_PROPERTY_1"] = checkRow["ALPHA_PROPERTY_1"];
			detailRow["ALPHA_PROPERTY_2"] = checkRow["ALPHA_PROPERTY_2"];
			detailRow["ALPHA_PROPERTY_3"] = checkRow["ALPHA_PROPERTY_3"];
			detailRow["ALPHA_PROPERTY_4"] = checkRow["ALPHA_PROPERTY_4"];
			detailRow["ALPHA_PROPERTY_5"] = checkRow["ALPHA_PROPERTY_5"];
			detailRow["NUMERIC_PROPERTY_1"] = checkRow["NUMERIC_PROPERTY_1"];
			detailRow["NUMERIC_PROPERTY_2"] = checkRow["NUMERIC_PROPERTY_2"];
			detailRow["NUMERIC_PROPERTY_3"] = checkRow["NUMERIC_PROPERTY_3"];
			detailRow["NUMERIC_PROPERTY_4"] = checkRow["NUMERIC_PROPERTY_4"];
			detailRow["NUMERIC_PROPERTY_5"] = checkRow["NUMERIC_PROPERTY_5"];
			detailRow["EXPIRATION_DATE"] = checkRow["EXPIRATION_DATE"];
			detailRow["COMMENTS"] = checkRow["COMMENTS"];
			detailRow["QTY"] = checkRow["QTY"];
			detailRow["DISP_IN_QTY"] = checkRow["DISP_IN_QTY"];
			detailRow["DISP_OUT_QTY"] = checkRow["DISP_OUT_QTY"];
			detailRow["UNAVAILABLE_QTY"] = checkRow["UNAVAILABLE_QTY"];
			detailRow["OWNER_ID"] = checkRow["OWNER_ID"];
			detailRow["LOT_ID"] = checkRow["LOT_ID"];
			detailRow["SERIAL_ID"] = checkRow["SERIAL_ID"];
			detailRow["COMMITTED_QTY"] = checkRow["COMMITTED_QTY"];
			detailRow["PRODUCTION_DATE"] = checkRow["PRODUCTION_DATE"];
			detailRow["RECEIVE_BY_DATE"] = checkRow["RECEIVE_BY_DATE"];
			detailRow["AVAILABLE_DATE"] = checkRow["AVAILABLE_DATE"];
			detailRow["SHIP_BY_DATE"] = checkRow["SHIP_BY_DATE"];
        }
	}
	#endregion AdjustOut
	#region void RequirementOnTheFly(DataRow inputRow, string partID)

	/// <summary>
	/// Inserts a requirement with zero quantity for a part issued against an operation that has
	/// none, so the issue has a requirement to post against. Costs are copied from the part record.
	/// </summary>
	void RequirementOnTheFly(DataRow inputRow, string partID)
	{
		// A local updater, prepared and executed once for each call.
		Updater updaterReq = this.NewUpdater("REQUIREMENT");

		// A local data set, so the shared scratch tables that Transact and ValidateIssue read are
		// not overwritten.
		DataSet workDataSet = new DataSet();
		DataRow partRow = null, partSiteRow = null;
		// From 7.1.0 only PART_SITE is read, since that is where the costs live; PART is read only
		// in older dataspaces.
		if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
        {
            this.partSiteQuery.Parameters[0] = partID;
            this.partSiteQuery.Parameters[1] = inputRow["SITE_ID"];
            this.partSiteQuery.FillDataSet(workDataSet, "PART_SITE");
            if (workDataSet.Tables["PART_SITE"].Rows.Count == 0)
                throw new UserException(this, "PartNotFound", new object[] {partID});
            partSiteRow = (DataRow)workDataSet.Tables["PART_SITE"].Rows[0];
        }
        else
        {
            this.partQuery.Parameters[0] = partID;
            this.partQuery.FillDataSet(workDataSet, "PART");
            if (workDataSet.Tables["PART"].Rows.Count == 0)
                throw new UserException(this, "PartNotFound", new object[] {partID});
            partRow = (DataRow)workDataSet.Tables["PART"].Rows[0];
        }
		
		if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
        {
            updaterReq.Prepare(@"insert into REQUIREMENT (WORKORDER_TYPE,WORKORDER_BASE_ID,
			WORKORDER_LOT_ID,WORKORDER_SPLIT_ID,WORKORDER_SUB_ID,OPERATION_SEQ_NO,PIECE_NO,
			STATUS,PART_ID,QTY_PER,QTY_PER_TYPE,CALC_QTY,REQUIRED_DATE,UNIT_MATERIAL_COST,UNIT_LABOR_COST,
			UNIT_BURDEN_COST,UNIT_SERVICE_COST,BURDEN_PERCENT,BURDEN_PER_UNIT,FIXED_COST, SITE_ID)");
        }
        else
        {
            updaterReq.Prepare(@"insert into REQUIREMENT (WORKORDER_TYPE,WORKORDER_BASE_ID,
                WORKORDER_LOT_ID,WORKORDER_SPLIT_ID,WORKORDER_SUB_ID,OPERATION_SEQ_NO,PIECE_NO,
                STATUS,PART_ID,QTY_PER,QTY_PER_TYPE,CALC_QTY,REQUIRED_DATE,UNIT_MATERIAL_COST,UNIT_LABOR_COST,
                UNIT_BURDEN_COST,UNIT_SERVICE_COST,BURDEN_PERCENT,BURDEN_PER_UNIT,FIXED_COST)");
        }
            
		// Parameter order follows the column list: type W, status R, QTY_PER 0 of type S, CALC_QTY
		// 0, and today as the required date.
		updaterReq.Parameters[0] = "W";
		updaterReq.Parameters[1] = inputRow["WORKORDER_BASE_ID"];
		updaterReq.Parameters[2] = inputRow["WORKORDER_LOT_ID"];
		updaterReq.Parameters[3] = inputRow["WORKORDER_SPLIT_ID"];
		updaterReq.Parameters[4] = inputRow["WORKORDER_SUB_ID"];
		updaterReq.Parameters[5] = inputRow["OPERATION_SEQ_NO"];
		updaterReq.Parameters[6] = inputRow["REQ_PIECE_NO"];
		updaterReq.Parameters[7] = "R";
		updaterReq.Parameters[8] = partID;
		updaterReq.Parameters[9] = 0;
		updaterReq.Parameters[10] = "S";
		updaterReq.Parameters[11] = 0;
		updaterReq.Parameters[12] = DateTime.Today;
		if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
		{
			updaterReq.Parameters[13] = partSiteRow["UNIT_MATERIAL_COST"];
			updaterReq.Parameters[14] = partSiteRow["UNIT_LABOR_COST"];
			updaterReq.Parameters[15] = partSiteRow["UNIT_BURDEN_COST"];
			updaterReq.Parameters[16] = partSiteRow["UNIT_SERVICE_COST"];
			updaterReq.Parameters[17] = partSiteRow["BURDEN_PERCENT"];
			updaterReq.Parameters[18] = partSiteRow["BURDEN_PER_UNIT"];
            updaterReq.Parameters[19] = partSiteRow["FIXED_COST"];
            // From 7.1.0 the row's site is stored as the requirement's SITE_ID.
            updaterReq.Parameters[20] = inputRow["SITE_ID"];
		}
		else
        {
            updaterReq.Parameters[13] = partRow["UNIT_MATERIAL_COST"];
            updaterReq.Parameters[14] = partRow["UNIT_LABOR_COST"];
            updaterReq.Parameters[15] = partRow["UNIT_BURDEN_COST"];
            updaterReq.Parameters[16] = partRow["UNIT_SERVICE_COST"];
            updaterReq.Parameters[17] = partRow["BURDEN_PERCENT"];
            updaterReq.Parameters[18] = partRow["BURDEN_PER_UNIT"];
            updaterReq.Parameters[19] = partRow["FIXED_COST"];
        }
		// The insert runs right away, within this transaction, so ValidateIssue can read the new
		// row back.
		updaterReq.Execute();
	}
	#endregion RequirementOnTheFly
	#region void Issue(DataRow inputRow, DataRow partRow, DataTable traceTable, int seqNo)

	/// <summary>
	/// A negative quantity or piece count turns the issue into a return (type I); its magnitude is
	/// stored and positiveQty marks the direction.
	/// </summary>
	void Issue(DataRow inputRow, DataRow partRow, System.Data.DataTable traceTable, int seqNo)
	{
		int entryNo = inputRow.ToInt32("ENTRY_NO");
		int traceCount = traceTable.Rows.Count;
		bool positiveQty = true;

		// The stock quantity from Transact. For piece-tracked parts its sign follows the piece
		// count.
		decimal qty = inputRow.ToDecimal("QTY");
		int pieceCount = 0;
		if (!inputRow.IsNull("PIECE_COUNT"))
			pieceCount = inputRow.ToInt32("PIECE_COUNT");

		string transType = "O";
		if (qty < 0)
		{
			transType = "I";
			qty = qty * -1;
			inputRow["QTY"] = qty;
			positiveQty = false;
		}

		// A negative piece count alone reverses the direction, even when the quantity is positive.
		if (pieceCount < 0)
		{
			transType = "I";
			pieceCount = pieceCount * -1;
			inputRow["PIECE_COUNT"] = pieceCount;
			positiveQty = false;
		}
		// Read again because the reversal above may have rewritten PART_COUNT's sign in the input
		// row.
		pieceCount = inputRow.ToInt32("PIECE_COUNT");

		// Every issue or return stages a location change; piece and trace rows are staged only
		// when there is something to record.
		DataRow partLocRow = this.partLocation.NewInputRow(seqNo);
		DataRow pieceRow = null;
		if (pieceCount > 0)
			pieceRow = this.pieceTracking.NewInputRow(seqNo);

		DataRow traceRow = null;
		if (traceCount > 0)
			traceRow = this.trace.NewInputRow(seqNo);

		DataRow transRow = this.inventory.NewInputRow(seqNo);
		// TRANSACTION_TYPE is set to the direction letter here, unlike adjustments, which keep the
		// input type.
		transRow["TRANSACTION_TYPE"] = transType;
		transRow["ISSUE_REAS_ID"] = inputRow["ISSUE_REAS_ID"];
		transRow["CLASS"] = "I";
		transRow["DESCRIPTION"] = inputRow["DESCRIPTION"];
		transRow["DIMENSIONS_UM"] = partRow["DIMENSIONS_UM"];
		transRow["GL_ADJ_ACCT_ID"] = inputRow["ACCOUNT_ID"];
		transRow["LENGTH"] = inputRow["LENGTH"];
		transRow["WIDTH"] = inputRow["WIDTH"];
		transRow["HEIGHT"] = inputRow["HEIGHT"];
        if (transRow.Table.Columns.Contains("SITE_ID") && inputRow.Table.Columns.Contains("SITE_ID"))
            transRow["SITE_ID"] = inputRow["SITE_ID"];

		// An issue takes stock from the FROM location; a return puts it into the TO location.
		if (transType == "O")
		{
			transRow["LOCATION_ID"] = inputRow["FROM_LOCATION_ID"];
			transRow["WAREHOUSE_ID"] = inputRow["FROM_WAREHOUSE_ID"];
		}
		else
		{
			transRow["LOCATION_ID"] = inputRow["TO_LOCATION_ID"];
			transRow["WAREHOUSE_ID"] = inputRow["TO_WAREHOUSE_ID"];
		}

		transRow["PART_ID"] = inputRow["PART_ID"];
		transRow["PIECE_COUNT"] = inputRow["PIECE_COUNT"];
		transRow["POSTING_CANDIDATE"] = "N";
		transRow["QTY"] = inputRow["QTY"];
		transRow["TRANSACTION_DATE"] = inputRow["TRANSACTION_DATE"];
		transRow["TYPE"] = transType;
		transRow["USER_ID"] = inputRow["USER_ID"];
				
		// These start as the caller's location, if any, and may be replaced below.
		string locationID = transRow.ToString("LOCATION_ID");
		string warehouseID = transRow.ToString("WAREHOUSE_ID");
		// If the caller named no location, the primary location is only a candidate; when it does
		// not exist it is dropped quietly instead of failing.
		if (locationID.Length == 0)
		{
			locationID = partRow.ToString("PRIMARY_LOC_ID");
			warehouseID = partRow.ToString("PRIMARY_WHS_ID");
		}
		
		// A named or primary location is checked in PART_LOCATION for this part.
		if (locationID.Length > 0)
		{
			using (Query query = this.NewQuery())
			{
				query.Prepare(@"select QTY, LOCATION_ID, WAREHOUSE_ID,
				PART_ID, STATUS, TRANSIT, LOCKED from VMFG.PART_LOCATION 
				where PART_ID = ? and WAREHOUSE_ID = ? and LOCATION_ID = ?");
				query.Parameters[0] = inputRow["PART_ID"];
				query.Parameters[1] = warehouseID;
				query.Parameters[2] = locationID;
				query.Execute();
				if (query.Read())
				{
					// The identifiers are taken as they are stored in PART_LOCATION.
					locationID = query.ToString("LOCATION_ID");
					warehouseID = query.ToString("WAREHOUSE_ID");
					
					// Status, transit and lock are checked only when the caller named the
					// location; a primary-location default that matches is dropped and a location
					// is searched for below.
					if (!transRow.IsNull("LOCATION_ID"))
					{
						if (query.ToString("STATUS") != "A")
							throw new UserException(this, "PartLocationOnHoldUnavailable",
								new object[] {warehouseID, locationID, inputRow["PART_ID"]});
								
						if (query.ToString("TRANSIT") == "Y")
							throw new UserException(this, "PartLocationTransitOnly",
								new object[] {warehouseID, locationID, inputRow["PART_ID"]});

						if (query.ToString("LOCKED") == "Y")
							throw new UserException(this, "PartLocationLocked",
								new object[] {warehouseID, locationID, inputRow["PART_ID"]});
					}
					else
					{
						warehouseID = "";
						locationID = "";
					}
				}
				else 
				{
					// A named location that does not exist for the part stops the batch; a
					// primary-location default is simply dropped.
					if (!transRow.IsNull("LOCATION_ID"))
						throw new UserException(this, "PartLocationNotFound",
							new object[] {warehouseID, locationID, inputRow["PART_ID"]});

					warehouseID = "";
					locationID = "";
				}
			}
		}

		// The fallback takes the first usable location in warehouse then location order; if none
		// exists, the row is posted with empty identifiers.
		if (locationID.Length == 0)
		{
			// Created and disposed within this block.
			using (Query query = this.NewQuery())
			{
				query.Prepare(@"select QTY, LOCATION_ID, WAREHOUSE_ID from VMFG.PART_LOCATION 
				where PART_ID = ? and STATUS = 'A' and TRANSIT = 'N' and LOCKED = 'N' 
				order by WAREHOUSE_ID, LOCATION_ID");
				query.Parameters[0] = inputRow["PART_ID"];
				query.Execute();
				if (query.Read())
				{
					locationID = query.ToString("LOCATION_ID");
					warehouseID = query.ToString("WAREHOUSE_ID");
				}
			}
		}
		
		// May be empty if the part has no usable location; the row is still staged.
		transRow["LOCATION_ID"] = locationID;
		transRow["WAREHOUSE_ID"] = warehouseID;


		// Zero is the default cost, kept for returns under standard costing.
		transRow["ACT_MATERIAL_COST"] = 0;
		transRow["ACT_LABOR_COST"] = 0;
		transRow["ACT_BURDEN_COST"] = 0;
		transRow["ACT_SERVICE_COST"] = 0;


		// Returns under standard costing keep zero cost. Example: unit material 2, quantity 10,
		// fixed 5, labor 1, burden 0, service 0, burden per unit 0.5, burden 10% gives material
		// 25, labor 10, burden 5 + 35 × 0.10 = 8.5.
		if (positiveQty || (!positiveQty && !this.applGlobal.StandardCosting))
		{
			//Material Cost
			decimal partUnitMaterialCost = partRow.ToDecimal("UNIT_MATERIAL_COST");
			decimal partFixedCost = partRow.ToDecimal("FIXED_COST");
			decimal partUnitLaborCost = partRow.ToDecimal("UNIT_LABOR_COST");
			decimal partUnitBurdenCost = partRow.ToDecimal("UNIT_BURDEN_COST");
			decimal partUnitServiceCost = partRow.ToDecimal("UNIT_SERVICE_COST");
			decimal partBurdenPercent = partRow.ToDecimal("BURDEN_PERCENT");
			decimal partBurdenPerUnit = partRow.ToDecimal("BURDEN_PER_UNIT");

			// Fixed cost is added once per issue, and the burden below is figured on the sum of
			// all four parts before rounding.
			decimal materialCost = (partUnitMaterialCost * qty) + partFixedCost;
			decimal laborCost = partUnitLaborCost * qty;
			decimal burdenCost = partUnitBurdenCost * qty;
			decimal serviceCost = partUnitServiceCost * qty;
			decimal burden = qty * partBurdenPerUnit + 
				((materialCost + laborCost + burdenCost + serviceCost) * 
                    (partBurdenPercent / (decimal)100.0));
			
			burdenCost += burden;
			// Rounded to 2 places here; AdjustIn, AdjustOut and Receipt store unrounded costs.
			transRow["ACT_MATERIAL_COST"] = MathExtensions.DecimalRound(materialCost, 2);
			transRow["ACT_LABOR_COST"] = MathExtensions.DecimalRound(laborCost, 2);
			transRow["ACT_BURDEN_COST"] = MathExtensions.DecimalRound(burdenCost, 2);
			transRow["ACT_SERVICE_COST"] = MathExtensions.DecimalRound(serviceCost, 2);
		}

		// Issues always post against a type W work order, with all other keys taken from the
		// input.
		transRow["WORKORDER_TYPE"] = "W";
		transRow["WORKORDER_BASE_ID"] = inputRow["WORKORDER_BASE_ID"];
		transRow["WORKORDER_LOT_ID"] = inputRow["WORKORDER_LOT_ID"];
		transRow["WORKORDER_SPLIT_ID"] = inputRow["WORKORDER_SPLIT_ID"];
		transRow["WORKORDER_SUB_ID"] = inputRow["WORKORDER_SUB_ID"];
		transRow["OPERATION_SEQ_NO"] = inputRow["OPERATION_SEQ_NO"];
		transRow["REQ_PIECE_NO"] = inputRow["REQ_PIECE_NO"];

		
        partLocRow["PART_ID"] = transRow["PART_ID"];
		partLocRow["WAREHOUSE_ID"] = transRow["WAREHOUSE_ID"];
		partLocRow["LOCATION_ID"] = transRow["LOCATION_ID"];
		// An issue lowers the location balance and a return raises it by the same unsigned
		// quantity.
		if (positiveQty)
			partLocRow["STOCK_QTY"] = qty * -1;
		else
			partLocRow["STOCK_QTY"] = qty;
		partLocRow["NEGATIVE_ALLOWED"] = inputRow["ALLOW_NEGATIVE_BALANCE"];
		partLocRow["INSPECTION_REQD"] = partRow["INSPECTION_REQD"];
		partLocRow["TRANSACTION_CLASS"] = "I";
        if (partLocRow.Table.Columns.Contains("SITE_ID") && inputRow.Table.Columns.Contains("SITE_ID"))
        {
            partLocRow["SITE_ID"] = inputRow["SITE_ID"];
        }
		
		if (pieceRow != null) 
		{
			pieceRow["PART_ID"] = transRow["PART_ID"];
			pieceRow["WAREHOUSE_ID"] = transRow["WAREHOUSE_ID"];
			pieceRow["LOCATION_ID"] = transRow["LOCATION_ID"];
			pieceRow["PIECE_COUNT"] = pieceCount;
			pieceRow["LENGTH"] = transRow["LENGTH"];
			pieceRow["WIDTH"] = transRow["WIDTH"];
			pieceRow["HEIGHT"] = transRow["HEIGHT"];
			pieceRow["DIMENSIONS_UM"] = partRow["DIMENSIONS_UM"];
			// OUTBOUND follows the direction: true for an issue, false for a return.
			pieceRow["OUTBOUND"] = positiveQty;	
		}

		if (traceCount == 0)
			return;
		
		traceRow["PART_ID"] = transRow["PART_ID"];
		traceRow["TRANSACTION_CLASS"] = "I";
		traceRow["TRANSACTION_TYPE"] = transType;
		traceRow["TRANSACTION_QTY"] = transRow["QTY"];
        foreach (DataRow checkRow in traceTable.Select("ENTRY_NO = " + entryNo.ToString()))
		{
			string traceID = checkRow.ToString("TRACE_ID");
			DataRow detailRow = this.trace.NewDetailRow(seqNo, traceID);
			detailRow["ALPHA_PROPERTY_1"] = checkRow["ALPHA_PROPERTY_1"];
			detailRow["ALPHA_PROPERTY_2"] = checkRow["ALPHA_PROPERTY_2"];
			detailRow["ALPHA_PROPERTY_3"] = checkRow["ALPHA_PROPERTY_3"];
			detailRow["ALPHA_PROPERTY_4"] = checkRow["ALPHA_PROPERTY_4"];
			detailRow["ALPHA_PROPERTY_5"] = checkRow["ALPHA_PROPERTY_5"];
			detailRow["NUMERIC_PROPERTY_1"] = checkRow["NUMERIC_PROPERTY_1"];
			detailRow["NUMERIC_PROPERTY_2"] = checkRow["NUMERIC_PROPERTY_2"];
			detailRow["NUMERIC_PROPERTY_3"] = checkRow["NUMERIC_PROPERTY_3"];
			detailRow["NUMERIC_PROPERTY_4"] = checkRow["NUMERIC_PROPERTY_4"];
			detailRow["NUMERIC_PROPERTY_5"] = checkRow["NUMERIC_PROPERTY_5"];
			detailRow["EXPIRATION_DATE"] = checkRow["EXPIRATION_DATE"];
			detailRow["COMMENTS"] = checkRow["COMMENTS"];
			detailRow["QTY"] = checkRow["QTY"];
			detailRow["DISP_IN_QTY"] = checkRow["DISP_IN_QTY"];
			detailRow["DISP_OUT_QTY"] = checkRow["DISP_OUT_QTY"];
			detailRow["UNAVAILABLE_QTY"] = checkRow["UNAVAILABLE_QTY"];
			detailRow["OWNER_ID"] = checkRow["OWNER_ID"];
			detailRow["LOT_ID"] = checkRow["LOT_ID"];
			detailRow["SERIAL_ID"] = checkRow["SERIAL_ID"];
			detailRow["COMMITTED_QTY"] = checkRow["COMMITTED_QTY"];
			detailRow["PRODUCTION_DATE"] = checkRow["PRODUCTION_DATE"];
			detailRow["RECEIVE_BY_DATE"] = checkRow["RECEIVE_BY_DATE"];
			detailRow["AVAILABLE_DATE"] = checkRow["AVAILABLE_DATE"];
			detailRow["SHIP_BY_DATE"] = checkRow["SHIP_BY_DATE"];
        }
	}
	#endregion Issue
	#region void AutoIssue(DataRow inputRow, DataRow partRow, DataTable traceTable, int seqNo)

	/// <summary>
	/// Staged only in the transaction buffer: an auto-issue changes no location balance, piece or
	/// trace rows here, and zero or negative quantities are ignored.
	/// </summary>
	void AutoIssue(DataRow inputRow, DataRow partRow, System.Data.DataTable traceTable, int seqNo)
	{
		int entryNo = inputRow.ToInt32("ENTRY_NO");

		decimal materialCost = (decimal)0.0;
		decimal laborCost = (decimal)0.0;
		decimal burdenCost = (decimal)0.0;
		decimal serviceCost = (decimal)0.0;
		decimal qty = inputRow.ToDecimal("QTY");

		if (qty <= 0)
			return;

		string locationID = "";
		string warehouseID = "";
		// An auto-issue always posts TYPE O.
		string transType = "O";

		DataRow transRow = this.inventory.NewInputRow(seqNo);
		transRow["TRANSACTION_TYPE"] = transType;
		// Copies ADJ_REASON_ID, whereas Issue copies ISSUE_REAS_ID.
		transRow["ADJ_REASON_ID"] = inputRow["ADJ_REASON_ID"];
		transRow["CLASS"] = "I";
		transRow["DESCRIPTION"] = inputRow["DESCRIPTION"];
		transRow["PART_ID"] = inputRow["PART_ID"];
		// Auto-issues carry no pieces, dimensions or dimension unit.
		transRow["PIECE_COUNT"] = 0;
		transRow["POSTING_CANDIDATE"] = "N";
		transRow["QTY"] = inputRow["QTY"];
		transRow["TRANSACTION_DATE"] = inputRow["TRANSACTION_DATE"];
		transRow["TYPE"] = transType;
		transRow["USER_ID"] = inputRow["USER_ID"];
        if(transRow.Table.Columns.Contains("SITE_ID") && inputRow.Table.Columns.Contains("SITE_ID"))
            transRow["SITE_ID"] = inputRow["SITE_ID"];
		// Relies on ValidateIssue having filled REQUIREMENT for this row earlier in Transact.
		if (this.workDataSet.Tables["REQUIREMENT"].Rows.Count != 0)
		{
			DataRow requirementRow = (DataRow)this.workDataSet.Tables["REQUIREMENT"].Rows[0];
			warehouseID = requirementRow.ToString("WAREHOUSE_ID");
			locationID = requirementRow.ToString("LOCATION_ID");
		}

		string fromLocationID = inputRow.ToString("FROM_LOCATION_ID");
		string fromWarehouseID = inputRow.ToString("FROM_WAREHOUSE_ID");
		
		// Location is picked in this order: input, requirement, the best stocked auto-issue
		// location in the requirement warehouse, backflush, primary, then the part's best stocked
		// location anywhere.
		if (fromLocationID.Length == 0)
		{
			fromLocationID = locationID;
			fromWarehouseID = warehouseID;
			if (warehouseID.Length > 0 && locationID.Length == 0)
			{
				// Among flagged auto-issue locations in that warehouse that are not locked and
				// have status A, the one with the largest quantity wins.
				using (Query query = this.NewQuery())
				{
					query.Prepare(@"select LOCATION_ID from VMFG.PART_LOCATION 
						where PART_ID = ? and WAREHOUSE_ID = ? and AUTO_ISSUE_LOC = 'Y'
						and LOCKED != 'Y' and STATUS = 'A' order by QTY desc");
					query.Parameters[0] = inputRow["PART_ID"];
					query.Parameters[1] = warehouseID;
					query.Execute();
					if (query.Read())
					{
						fromLocationID = query.ToString("LOCATION_ID");
					}
				}
			}
		}

		if (fromLocationID.Length == 0)	// Backflush location not found, we will get it from the Part master.
		{
			fromLocationID = partRow.ToString("BACKFLUSH_LOC_ID");
			fromWarehouseID = partRow.ToString("BACKFLUSH_WHS_ID");
		}

		// Fills a missing warehouse even when a location was already found, so a location can end
		// up paired with the backflush warehouse.
		if (fromWarehouseID.Length == 0) // We will get the Backflush From WHS from the Part master.
			fromWarehouseID = partRow.ToString("BACKFLUSH_WHS_ID");

		if (fromLocationID.Length == 0) // We will get the Primary Loaction from the Part master.
		{
			fromLocationID = partRow.ToString("PRIMARY_LOC_ID");
			fromWarehouseID = partRow.ToString("PRIMARY_WHS_ID");
		}

		if (fromWarehouseID.Length == 0) // We will get the Primary Warehouse from the Part master.
			fromWarehouseID = partRow.ToString("PRIMARY_WHS_ID");

		if (fromLocationID.Length == 0)	// if Primary loaction is also empty, We will get the any location from that warehouse.
		{
			// The last fallback ignores status, locks and the auto-issue flag and picks the
			// location holding the most of the part.
			using (Query query = this.NewQuery())
			{
				query.Prepare(@"select QTY, LOCATION_ID, WAREHOUSE_ID from VMFG.PART_LOCATION 
					where PART_ID = ? order by QTY desc");
				query.Parameters[0] = inputRow["PART_ID"];
				query.Execute();
				if (query.Read())
				{
					fromLocationID = query.ToString("LOCATION_ID");
					fromWarehouseID = query.ToString("WAREHOUSE_ID");
				}
			}
		}

		// May still be empty if the part has no location at all.
		transRow["LOCATION_ID"] = fromLocationID;
		transRow["WAREHOUSE_ID"] = fromWarehouseID;

		decimal fixedCost = partRow.ToDecimal("FIXED_COST");
		decimal unitMaterialCost = partRow.ToDecimal("UNIT_MATERIAL_COST");
		// The same rule as AdjustOut: fixed cost once plus unit costs times quantity, then rounded
		// to 2 places with Helpers.VENumberRound.
		materialCost = (fixedCost + (unitMaterialCost * qty));
		laborCost = partRow.ToDecimal("UNIT_LABOR_COST") * qty;
		burdenCost = partRow.ToDecimal("UNIT_BURDEN_COST") * qty;
		serviceCost = partRow.ToDecimal("UNIT_SERVICE_COST") * qty;

		transRow["ACT_MATERIAL_COST"] = Helpers.VENumberRound(materialCost, 2);
		transRow["ACT_LABOR_COST"] = Helpers.VENumberRound(laborCost, 2);
		transRow["ACT_BURDEN_COST"] = Helpers.VENumberRound(burdenCost, 2);
		transRow["ACT_SERVICE_COST"] = Helpers.VENumberRound(serviceCost, 2);

		transRow["WORKORDER_TYPE"] = "W";
		transRow["WORKORDER_BASE_ID"] = inputRow["WORKORDER_BASE_ID"];
		transRow["WORKORDER_LOT_ID"] = inputRow["WORKORDER_LOT_ID"];
		transRow["WORKORDER_SPLIT_ID"] = inputRow["WORKORDER_SPLIT_ID"];
		transRow["WORKORDER_SUB_ID"] = inputRow["WORKORDER_SUB_ID"];
		transRow["OPERATION_SEQ_NO"] = inputRow["OPERATION_SEQ_NO"];
		transRow["REQ_PIECE_NO"] = inputRow["REQ_PIECE_NO"];
	}
	#endregion AutoIssue
	#region void Receipt(DataRow inputRow, DataRow partRow, DataTable traceTable, int seqNo)
	
	/// <summary>
	/// A negative quantity or piece count turns the receipt into an outbound reversal, taken from
	/// the FROM location, and sets OUTBOUND on the piece row.
	/// </summary>
	void Receipt(DataRow inputRow, DataRow partRow, System.Data.DataTable traceTable, int seqNo)
	{
		int entryNo = inputRow.ToInt32("ENTRY_NO");
		int traceCount = traceTable.Rows.Count;
		// Set when either the quantity or the piece count is negative.
		bool negative = false;

		decimal qty = inputRow.ToDecimal("QTY");
		string transType = "I";
		// A negative quantity is stored unsigned, and the input row is rewritten to match.
		if (qty < 0)
		{
			transType = "O";
			qty = qty * -1;
			inputRow["QTY"] = qty;
			negative = true;
		}

		int pieceCount = inputRow.ToInt32("PIECE_COUNT");
		if (pieceCount < 0)
		{
			transType = "O";
			pieceCount = pieceCount * -1;
			inputRow["PIECE_COUNT"] = pieceCount;
			negative = true;
		}
		
		DataRow pieceRow = null;
		if (pieceCount > 0)
			pieceRow = this.pieceTracking.NewInputRow(seqNo);

		DataRow traceRow = null;
		if (traceCount > 0)
			traceRow = this.trace.NewInputRow(seqNo);
		
		// Now Start.
		DataRow transRow = this.inventory.NewInputRow(seqNo);
		
		transRow["TRANSACTION_TYPE"] = transType;
		transRow["ADJ_REASON_ID"] = inputRow["ADJ_REASON_ID"];
		transRow["CLASS"] = "R";
		transRow["DESCRIPTION"] = inputRow["DESCRIPTION"];
		transRow["DIMENSIONS_UM"] = partRow["DIMENSIONS_UM"];
		transRow["GL_ADJ_ACCT_ID"] = inputRow["ACCOUNT_ID"];
		transRow["LENGTH"] = inputRow["LENGTH"];
		transRow["WIDTH"] = inputRow["WIDTH"];
		transRow["HEIGHT"] = inputRow["HEIGHT"];
		if (transType == "O")
		{
			transRow["LOCATION_ID"] = inputRow["FROM_LOCATION_ID"];
			transRow["WAREHOUSE_ID"] = inputRow["FROM_WAREHOUSE_ID"];
		}
		else
		{
			transRow["LOCATION_ID"] = inputRow["TO_LOCATION_ID"];
			transRow["WAREHOUSE_ID"] = inputRow["TO_WAREHOUSE_ID"];
		}
		transRow["PART_ID"] = inputRow["PART_ID"];
		transRow["PIECE_COUNT"] = inputRow["PIECE_COUNT"];
		transRow["POSTING_CANDIDATE"] = "N";
		transRow["QTY"] = inputRow["QTY"];
		transRow["TRANSACTION_DATE"] = inputRow["TRANSACTION_DATE"];
		transRow["TYPE"] = transType;
		transRow["USER_ID"] = inputRow["USER_ID"];
        if(transRow.Table.Columns.Contains("SITE_ID") && inputRow.Table.Columns.Contains("SITE_ID"))
            transRow["SITE_ID"] = inputRow["SITE_ID"];
		// Warehouse and location fall back to the primary values separately, so a given warehouse
		// can be paired with the primary location.
		string warehouseID = transRow.ToString("WAREHOUSE_ID");
		if (warehouseID.Length == 0)
			warehouseID = partRow.ToString("PRIMARY_WHS_ID");

		string locationID = transRow.ToString("LOCATION_ID");
		if (locationID.Length == 0)
			locationID = partRow.ToString("PRIMARY_LOC_ID");

		if (locationID.Length > 0)
		{
			// The location is looked up for this part only.
			using (Query query = this.NewQuery())
			{
				query.Prepare(@"select QTY, LOCATION_ID, WAREHOUSE_ID,
					PART_ID, STATUS, TRANSIT, LOCKED from VMFG.PART_LOCATION 
					where PART_ID = ? and WAREHOUSE_ID = ? and LOCATION_ID = ?");
				query.Parameters[0] = inputRow["PART_ID"];
				query.Parameters[1] = warehouseID;
				query.Parameters[2] = locationID;
				query.Execute();
				if (query.Read())
				{
					locationID = query.ToString("LOCATION_ID");
					warehouseID = query.ToString("WAREHOUSE_ID");
					
					// Unlike an issue, a receipt may go into a location that is not available;
					// only transit-only and locked locations are refused.
					if (!transRow.IsNull("LOCATION_ID"))
					{
						if (query.ToString("TRANSIT") == "Y")
							throw new UserException(this, "PartLocationTransitOnly",
								new object[] {warehouseID, locationID, inputRow["PART_ID"]});

						if (query.ToString("LOCKED") == "Y")
							throw new UserException(this, "PartLocationLocked",
								new object[] {warehouseID, locationID, inputRow["PART_ID"]});
					}
					else 
					{
						warehouseID = "";
						locationID = "";
					}
				}
				else 
				{
					// A named location that does not exist stops the batch; a primary-location
					// default is dropped and searched for below.
					if (!transRow.IsNull("LOCATION_ID"))
						throw new UserException(this, "PartLocationNotFound",
							new object[] {warehouseID, locationID, inputRow["PART_ID"]});

					warehouseID = "";
					locationID = "";
				}
			}
		}

		// Same fallback as Issue: the first usable location in warehouse then location order.
		if (locationID.Length == 0)
		{
			Query query = this.NewQuery();
			query.Prepare(@"select QTY, LOCATION_ID, WAREHOUSE_ID from VMFG.PART_LOCATION 
				where PART_ID = ? and STATUS = 'A' and TRANSIT = 'N' and LOCKED = 'N' 
				order by WAREHOUSE_ID, LOCATION_ID");
			query.Parameters[0] = inputRow["PART_ID"];
			query.Execute();
			if (query.Read())
			{
				locationID = query.ToString("LOCATION_ID");
				warehouseID = query.ToString("WAREHOUSE_ID");
			}
			query.Close();
		}
		
		transRow["LOCATION_ID"] = locationID;
		transRow["WAREHOUSE_ID"] = warehouseID;

		// Receipts cost from the part record, like outbound adjustments. Example: unit material 4,
		// quantity 3 and fixed 1 give material 13.
		transRow["ACT_MATERIAL_COST"] = partRow.ToDecimal("UNIT_MATERIAL_COST") *
			transRow.ToDecimal("QTY") + partRow.ToDecimal("FIXED_COST"); 
		transRow["ACT_LABOR_COST"] = partRow.ToDecimal("UNIT_LABOR_COST") * transRow.ToDecimal("QTY");
		transRow["ACT_BURDEN_COST"] = partRow.ToDecimal("UNIT_BURDEN_COST") * transRow.ToDecimal("QTY");
		transRow["ACT_SERVICE_COST"] = partRow.ToDecimal("UNIT_SERVICE_COST") * transRow.ToDecimal("QTY");

		transRow["WORKORDER_TYPE"] = "W";
		transRow["WORKORDER_BASE_ID"] = inputRow["WORKORDER_BASE_ID"];
		transRow["WORKORDER_LOT_ID"] = inputRow["WORKORDER_LOT_ID"];
		transRow["WORKORDER_SPLIT_ID"] = inputRow["WORKORDER_SPLIT_ID"];
		// Receipts always post against the top-level work order, sub ID 0, whatever the input
		// holds.
		transRow["WORKORDER_SUB_ID"] = "0";

		// The location row is staged only after the location is settled; a reversal lowers the
		// balance and a receipt raises it.
		DataRow partLocRow = this.partLocation.NewInputRow(seqNo);
		partLocRow["PART_ID"] = transRow["PART_ID"];
		partLocRow["WAREHOUSE_ID"] = transRow["WAREHOUSE_ID"];
		partLocRow["LOCATION_ID"] = transRow["LOCATION_ID"];
		if (negative)
			partLocRow["STOCK_QTY"] = qty * -1;
		else
			partLocRow["STOCK_QTY"] = qty;
		partLocRow["NEGATIVE_ALLOWED"] = inputRow["ALLOW_NEGATIVE_BALANCE"];
		partLocRow["INSPECTION_REQD"] = partRow["INSPECTION_REQD"];
		partLocRow["TRANSACTION_CLASS"] = "R";
        if (partLocRow.Table.Columns.Contains("SITE_ID") && inputRow.Table.Columns.Contains("SITE_ID"))
        {
            partLocRow["SITE_ID"] = inputRow["SITE_ID"];
        }
	
		if (pieceRow != null) 
		{
			pieceRow["PART_ID"] = transRow["PART_ID"];
			pieceRow["WAREHOUSE_ID"] = transRow["WAREHOUSE_ID"];
			pieceRow["LOCATION_ID"] = transRow["LOCATION_ID"];
			pieceRow["PIECE_COUNT"] = pieceCount;
			pieceRow["LENGTH"] = transRow["LENGTH"];
			pieceRow["WIDTH"] = transRow["WIDTH"];
			pieceRow["HEIGHT"] = transRow["HEIGHT"];
			pieceRow["DIMENSIONS_UM"] = partRow["DIMENSIONS_UM"];
			// OUTBOUND is true only for a reversal.
			pieceRow["OUTBOUND"] = negative;	
		}

		if (traceCount == 0)
			return;
		
		traceRow["PART_ID"] = transRow["PART_ID"];
		// The trace header uses class R and the direction letter as its type.
		traceRow["TRANSACTION_CLASS"] = "R";
		traceRow["TRANSACTION_TYPE"] = transType;
		traceRow["TRANSACTION_QTY"] = transRow["QTY"];
        foreach (DataRow checkRow in traceTable.Select("ENTRY_NO = " + entryNo.ToString()))
		{
			string traceID = checkRow.ToString("TRACE_ID");
			DataRow detailRow = this.trace.NewDetailRow(seqNo, traceID);
			detailRow["ALPHA_PROPERTY_1"] = checkRow["ALPHA_PROPERTY_1"];
			detailRow["ALPHA_PROPERTY_2"] = checkRow["ALPHA_PROPERTY_2"];
			detailRow["ALPHA_PROPERTY_3"] = checkRow["ALPHA_PROPERTY_3"];
			detailRow["ALPHA_PROPERTY_4"] = checkRow["ALPHA_PROPERTY_4"];
			detailRow["ALPHA_PROPERTY_5"] = checkRow["ALPHA_PROPERTY_5"];
			detailRow["NUMERIC_PROPERTY_1"] = checkRow["NUMERIC_PROPERTY_1"];
			detailRow["NUMERIC_PROPERTY_2"] = checkRow["NUMERIC_PROPERTY_2"];
			detailRow["NUMERIC_PROPERTY_3"] = checkRow["NUMERIC_PROPERTY_3"];
			detailRow["NUMERIC_PROPERTY_4"] = checkRow["NUMERIC_PROPERTY_4"];
			detailRow["NUMERIC_PROPERTY_5"] = checkRow["NUMERIC_PROPERTY_5"];
			detailRow["EXPIRATION_DATE"] = checkRow["EXPIRATION_DATE"];
			detailRow["COMMENTS"] = checkRow["COMMENTS"];
			detailRow["QTY"] = checkRow["QTY"];
			detailRow["DISP_IN_QTY"] = checkRow["DISP_IN_QTY"];
			detailRow["DISP_OUT_QTY"] = checkRow["DISP_OUT_QTY"];
			detailRow["UNAVAILABLE_QTY"] = checkRow["UNAVAILABLE_QTY"];
			detailRow["OWNER_ID"] = checkRow["OWNER_ID"];
			detailRow["LOT_ID"] = checkRow["LOT_ID"];
			detailRow["SERIAL_ID"] = checkRow["SERIAL_ID"];
			detailRow["COMMITTED_QTY"] = checkRow["COMMITTED_QTY"];
			detailRow["PRODUCTION_DATE"] = checkRow["PRODUCTION_DATE"];
			detailRow["RECEIVE_BY_DATE"] = checkRow["RECEIVE_BY_DATE"];
			detailRow["AVAILABLE_DATE"] = checkRow["AVAILABLE_DATE"];
			detailRow["SHIP_BY_DATE"] = checkRow["SHIP_BY_DATE"];
        }
	}
	#endregion Receipt
	#region public bool ExecuteInventory(Updater updaterInvTrans)

	/// <summary>
	/// Returns false only for a unique-key violation, recognised by message text on SQL Server or
	/// Oracle, so the caller can retry with a new ID; other errors are rethrown.
	/// </summary>
	public bool ExecuteInventory(Updater updaterInvTrans)
	{
		try
		{
			// Any failure is caught so the message text can be checked.
			updaterInvTrans.Execute();
		}
		catch (Exception e)
		{
			Instance instanceInfo = Dbms.GetInstanceInfo(this.databaseInstanceName);
			string message = e.Message;
			// For any other database type every failure is rethrown and false is never returned.
			if (instanceInfo.DbmsType == DbmsType.SqlServer)
			{
				if (message.IndexOf("duplicate key") > -1) return false;
			}
			else if (instanceInfo.DbmsType == DbmsType.Oracle)          
			{
				if ((message.IndexOf("unique constraint") > -1) && (message.IndexOf("violated") > -1)) return false;
			}            
			throw e;
		}
		return true;
	}
    #endregion
	#region	public bool ExecuteInventory(Updater updaterInvTrans, string instanceName)

	/// <summary>
	/// The same check as the other overload, but the database type is read for the given instance
	/// name rather than this transaction's instance.
	/// </summary>
	public bool ExecuteInventory(Updater updaterInvTrans, string instanceName)
	{
		try
		{
			updaterInvTrans.Execute();
		}
		catch (Exception e)
		{
			string message = e.Message;
			if (Dbms.GetInstanceInfo(instanceName).DbmsType == DbmsType.SqlServer)
			{
				if (message.IndexOf("duplicate key") > -1) return false;
			}
			else if (Dbms.GetInstanceInfo(instanceName).DbmsType == DbmsType.Oracle)
			{
				if ((message.IndexOf("unique constraint") > -1) && (message.IndexOf("violated") > -1)) return false;
			}
			throw e;
		}
		return true;
	}

	#endregion
	#region void SaveInventory()

	/// <summary>
	/// Inserts the staged transaction rows into INVENTORY_TRANS in entry order. It assigns each row
	/// a free ID, stamps the ID on its trace details and updates demand-supply links for issues and
	/// receipts, then cross-links transfer halves and, when FIFO is not by location, adds a cost
	/// distribution for each transfer.
	/// </summary>
	void SaveInventory()
    {

		// ---------------------------------------------------------------
        // Now save inventory data.
        // ---------------------------------------------------------------
		Utility utility = new Utility(this.databaseInstanceName);

		int transId = 0;
		int entryNo = 0;

		// Read once, because the setting decides the transfer distributions at the end.
		bool fifoByLocation = applGlobal.FifoByLocation;

		foreach (DataRow dataRow in inventory.Tables[0].Select(null, "ENTRY_NO ASC"))
		{
			// Rows with zero or negative quantity are never inserted and never get a transaction
			// ID, so UpdateWorkOrder skips them as well.
			if (dataRow.ToDecimal("QTY") <= 0) continue;

			entryNo = dataRow.ToInt32("ENTRY_NO");
			// The number handed out here is only a starting guess; the retry loop below may bump
			// it if another session already took it.
			transId = utility.NextTransID("INVENTORY_TRANS");
			// The parameter indexes follow the column list prepared in OnBeforeSave.
			updaterInvTrans.Parameters[0] = transId;
			updaterInvTrans.Parameters[1] = dataRow["TRANSACTION_DATE"];
			updaterInvTrans.Parameters[2] = dataRow["CLASS"];
			updaterInvTrans.Parameters[3] = dataRow["TYPE"];
			updaterInvTrans.Parameters[4] = dataRow["POSTING_CANDIDATE"];
			updaterInvTrans.Parameters[5] = dataRow["PART_ID"];
			updaterInvTrans.Parameters[6] = dataRow.ToDecimal("QTY");
			updaterInvTrans.Parameters[7] = dataRow["WAREHOUSE_ID"];
			updaterInvTrans.Parameters[8] = dataRow["LOCATION_ID"];
			updaterInvTrans.Parameters[9] = dataRow["GL_ADJ_ACCT_ID"];
			updaterInvTrans.Parameters[10] = dataRow.ToDecimal("ACT_MATERIAL_COST");
			updaterInvTrans.Parameters[11] = dataRow.ToDecimal("ACT_LABOR_COST");
			updaterInvTrans.Parameters[12] = dataRow.ToDecimal("ACT_BURDEN_COST");
			updaterInvTrans.Parameters[13] = dataRow.ToDecimal("ACT_SERVICE_COST");
			updaterInvTrans.Parameters[14] = dataRow.ToDecimal("ADD_BURDEN");
			updaterInvTrans.Parameters[15] = dataRow["USER_ID"];
			updaterInvTrans.Parameters[16] = dataRow["LENGTH"];
			updaterInvTrans.Parameters[17] = dataRow["WIDTH"];
			updaterInvTrans.Parameters[18] = dataRow["HEIGHT"];
			updaterInvTrans.Parameters[19] = dataRow["PIECE_COUNT"];
			updaterInvTrans.Parameters[20] = dataRow["DIMENSIONS_UM"];
			updaterInvTrans.Parameters[21] = dataRow["WORKORDER_TYPE"];
			updaterInvTrans.Parameters[22] = dataRow["WORKORDER_BASE_ID"];
			updaterInvTrans.Parameters[23] = dataRow["WORKORDER_LOT_ID"];
			updaterInvTrans.Parameters[24] = dataRow["WORKORDER_SPLIT_ID"];
			updaterInvTrans.Parameters[25] = dataRow["WORKORDER_SUB_ID"];
			updaterInvTrans.Parameters[26] = dataRow["OPERATION_SEQ_NO"];
			updaterInvTrans.Parameters[27] = dataRow["REQ_PIECE_NO"];
			updaterInvTrans.Parameters[28] = dataRow["DESCRIPTION"];
			

            // These three exist only in the 7.1.0 column list.
            if (this.CompareDataspaceVersions(applGlobal.DataspaceVersion, "7.1.0") >= 0)
            {
                updaterInvTrans.Parameters[29] = dataRow["SITE_ID"];
                updaterInvTrans.Parameters[30] = dataRow["ADJ_REASON_ID"];
                updaterInvTrans.Parameters[31] = dataRow["ISSUE_REAS_ID"];
            }
			// A duplicate-key failure returns false, so the loop retries with the next number
			// until the insert succeeds; any other database error is rethrown by ExecuteInventory.
			while (!this.ExecuteInventory(updaterInvTrans))
			{
				// Example: if ID 500 is taken, 501 is tried next, and so on until the insert
				// succeeds.
				transId += 1;
				updaterInvTrans.Parameters[0] = transId;
			}
			// Written back so the transfer pairing below and the copy to the input rows in
			// OnAfterSave can find the stored ID.
			dataRow["TRANSACTION_ID"] = transId;
			// Each ID is averaged once after commit, even if it shows up again in this list.
			if(!this.transactionIDs.Contains(transId))
                transactionIDs.Add(transId);

            // Trace detail rows are matched by entry number, so for the inbound half of a transfer
            // this picks up the rows at entry plus 10000.
            foreach (DataRow traceRow in trace.Tables["_TRACE_DETAIL"].Select("ENTRY_NO = " + entryNo.ToString()))
			{
				traceRow["INV_TRANSACTION_ID"] = transId;
			}

            // Only outbound issues and inbound receipts touch demand-supply links; reversals,
            // adjustments and transfers do not.
            if (dataRow.ToString("CLASS").Equals("I") && dataRow.ToString("TYPE").Equals("O"))
                UpdateDemandSupplyLinkIssue(dataRow);
            else if (dataRow.ToString("CLASS").Equals("R") && dataRow.ToString("TYPE").Equals("I"))
                UpdateDemandSupplyLinkReceipt(dataRow);
		}

		// Each transfer half gets the other half's ID in TRANSFER_TRANS_ID, so the two rows always
		// point at each other.
		foreach (DataRow transDataRow in inventory.Tables[0].Select(
			"TRANSACTION_TYPE = 'TRANSFER' AND TYPE = 'O' ", "ENTRY_NO ASC"))		
		{
			// Only rows that were inserted have a TRANSACTION_ID; a zero-quantity half was skipped
			// above.
			DataRow dataRow = transDataRow;
			string transactionID = dataRow.ToString("TRANSACTION_ID");
			int transactionIDOUT = dataRow.ToInt32("TRANSACTION_ID");
			
			int entryNoOUT = dataRow.ToInt32("ENTRY_NO");
			// Must match the offset used for the inbound half in Transact; entry 3 pairs its
			// outbound row with inbound entry 10003.
			entryNoOUT = entryNoOUT + 10000;
			string entryNoStr = entryNoOUT.ToString();

			// ENTRY_NO is compared as quoted text built from entry plus 10000.
			foreach (DataRow transDataRowIN in inventory.Tables[0].Select(
				"TRANSACTION_TYPE = 'TRANSFER' AND TYPE = 'I' AND ENTRY_NO = '"+entryNoStr+"'"))
			{
				
				int transactionIDIN = transDataRowIN.ToInt32("TRANSACTION_ID");
				
				this.updaterInvTrans2.Parameters[0] = transactionIDIN;
				this.updaterInvTrans2.Parameters[1] = transactionIDOUT;
				updaterInvTrans2.Execute();

				this.updaterInvTrans2.Parameters[0] = transactionIDOUT;
				this.updaterInvTrans2.Parameters[1] = transactionIDIN;
				updaterInvTrans2.Execute();

			    // When FIFO is not by location, both transfer halves were posted at zero cost, so
			    // this distribution row carries the inbound cost across to the outbound
			    // transaction.
			    if (!fifoByLocation)
			    {
			        // We need to make mat cost difference
			        // for avg transaction because the out will have 0 XMat
			        decimal qty = transDataRowIN.ToDecimal("QTY");
                    decimal matCostIN = transDataRowIN.ToDecimal("ACT_MATERIAL_COST");
                    decimal labCostIN = transDataRowIN.ToDecimal("ACT_LABOR_COST");
                    decimal burCostIN = transDataRowIN.ToDecimal("ACT_BURDEN_COST");
                    decimal serCostIN = transDataRowIN.ToDecimal("ACT_SERVICE_COST");

			        // A separate updater is built here because updaterInvTransDist exists only in
			        // batches with issues or receipts; this insert leaves out DEMAND_SUPPLY_ID.
			        Updater updaterTransDist = Dbms.Updater(this.databaseInstanceName, this.DataspaceName, "INV_TRANS_DIST");
                    updaterTransDist.Prepare(@"insert into  INV_TRANS_DIST 
                        (IN_TRANS_ID,OUT_TRANS_ID,DIST_QTY,ACT_MATERIAL_COST,
                        ACT_LABOR_COST,ACT_BURDEN_COST,ACT_SERVICE_COST) values (?, ?, ?, ?, ?, ?, ?)");
			        updaterTransDist.Parameters[0] = transactionIDIN;
			        updaterTransDist.Parameters[1] = transactionIDOUT;
			        // The whole inbound quantity and its costs are distributed to the outbound
			        // transaction.
			        updaterTransDist.Parameters[2] = qty;
			        updaterTransDist.Parameters[3] = matCostIN;
			        updaterTransDist.Parameters[4] = labCostIN;
			        updaterTransDist.Parameters[5] = burCostIN;
			        updaterTransDist.Parameters[6] = serCostIN;
			        updaterTransDist.Execute();
			    }
            }
        }
    }
    #endregion
	#region DataTable GetSupplyLinks(DataRow inputRow, string demandType)

	/// <summary>
	/// Runs the GetSupplyLinks component with the posted row's work-order requirement as the demand
	/// and its quantity as the transaction quantity, and returns the SUPPLY_LINKS_RESULT table.
	/// </summary>
	DataTable GetSupplyLinks(DataRow inputRow, string demandType)
	{
		GetSupplyLinks getSupplyLinks = new GetSupplyLinks(DatabaseInstanceName);
		
		getSupplyLinks.Prepare();
		// One request under input key 1 per call.
		DataRow getInputRow = getSupplyLinks.NewInputRow(1);
		getInputRow["TRANSACTION_QTY"] = inputRow["QTY"];
		getInputRow["DEMAND_TYPE"] = demandType;
		getInputRow["DEMAND_BASE_ID"] = inputRow["WORKORDER_BASE_ID"];
		getInputRow["DEMAND_LOT_ID"] = inputRow["WORKORDER_LOT_ID"];
		getInputRow["DEMAND_SPLIT_ID"] = inputRow["WORKORDER_SPLIT_ID"];
		getInputRow["DEMAND_SUB_ID"] = inputRow["WORKORDER_SUB_ID"];
		getInputRow["DEMAND_SEQ_NO"] = inputRow["OPERATION_SEQ_NO"];
		getInputRow["DEMAND_NO"] = inputRow["REQ_PIECE_NO"];
	
		getSupplyLinks.Execute();

		return (DataTable)getSupplyLinks.Tables["SUPPLY_LINKS_RESULT"];
	}

    #endregion
	#region DataTable GetDemandLinks(DataRow inputRow, string supplyType)

	/// <summary>
	/// Runs the GetDemandLinks component with the posted row's work order as the supply and its
	/// quantity as the transaction quantity, and returns the DEMAND_LINKS_RESULT table.
	/// </summary>
	DataTable GetDemandLinks(DataRow inputRow, string supplyType)
	{
		GetDemandLinks getDemandLinks = new GetDemandLinks(DatabaseInstanceName);
		
		getDemandLinks.Prepare();
		DataRow getInputRow = getDemandLinks.NewInputRow(1);
		getInputRow["TRANSACTION_QTY"] = inputRow["QTY"];
		getInputRow["SUPPLY_TYPE"] = supplyType;
		getInputRow["SUPPLY_BASE_ID"] = inputRow["WORKORDER_BASE_ID"];
		getInputRow["SUPPLY_LOT_ID"] = inputRow["WORKORDER_LOT_ID"];
		getInputRow["SUPPLY_SPLIT_ID"] = inputRow["WORKORDER_SPLIT_ID"];
		getInputRow["SUPPLY_SUB_ID"] = inputRow["WORKORDER_SUB_ID"];					
		getDemandLinks.Execute();

		return (DataTable)getDemandLinks.Tables["DEMAND_LINKS_RESULT"];
	}

    #endregion
	#region	void UpdateDemandSupplyLinkIssue(DataRow inventoryRow)

	/// <summary>
	/// Spreads an issue over supply links that still have received stock not yet issued, earliest
	/// date first. For purchase and work-order supply it writes cost distributions; for issue-type
	/// links it raises ISSUED_QTY.
	/// </summary>
	void UpdateDemandSupplyLinkIssue(DataRow inventoryRow)
    {
		// ---------------------------------------------------------------
        // Update Demand Supply Link.
        // ---------------------------------------------------------------
		
		this.dtSupplyLinks = new DataTable();
		// The demand is looked up as type RQ, keyed by the requirement fields of the posted row.
		this.dtSupplyLinks = this.GetSupplyLinks(inventoryRow, "RQ");

		// Clear out any previous demand supply links.
		this.dsl.DataSet.Clear();
		
		int dslID;
		string supplyType, supplyBaseID, supplyLotID, supplySplitID;
		decimal linkReceivedQty = (decimal)0.0;
		decimal linkIssuedQty = (decimal)0.0;
		decimal linkOpenQty = (decimal)0.0;
		decimal materialCost = (decimal)0.0;
		decimal laborCost = (decimal)0.0;
		decimal burdenCost = (decimal)0.0;
		decimal serviceCost = (decimal)0.0;

		DataTable table = this.dtSupplyLinks;
	

		foreach (DataRow dataRow in table.Select("LINK_RECEIVED_QTY > LINK_ISSUED_QTY",
				"DESIRED_RECV_DATE, DSL_ID"))
		{
			dslID = dataRow.ToInt32("DSL_ID");
			supplyType = dataRow.ToString("SUPPLY_TYPE");
			supplyBaseID = dataRow.ToString("SUPPLY_BASE_ID");
			supplyLotID = dataRow.ToString("SUPPLY_LOT_ID");
			supplySplitID = dataRow.ToString("SUPPLY_SPLIT_ID");
			int supplySeqNo = dataRow.ToInt32("SUPPLY_SEQ_NO");
			int supplyNo = dataRow.ToInt32("SUPPLY_NO");
			linkReceivedQty = dataRow.ToDecimal("LINK_RECEIVED_QTY");
			linkIssuedQty = dataRow.ToDecimal("LINK_ISSUED_QTY");
			// Example: received 8 and issued 3 leave 5 open.
			linkOpenQty = linkReceivedQty - linkIssuedQty;
			// Unit cost times the open quantity. Example: material 100 for quantity 20 with 5 open
			// gives 100 / 20 × 5 = 25. The zero-quantity check in SaveInventory prevents dividing
			// by zero.
			materialCost = inventoryRow.ToDecimal("ACT_MATERIAL_COST") 
				/ inventoryRow.ToDecimal("QTY") * linkOpenQty;
			laborCost    = inventoryRow.ToDecimal("ACT_LABOR_COST")
				/ inventoryRow.ToDecimal("QTY") * linkOpenQty;
			burdenCost   = inventoryRow.ToDecimal("ACT_BURDEN_COST") 
				/ inventoryRow.ToDecimal("QTY") * linkOpenQty;
			serviceCost  = inventoryRow.ToDecimal("ACT_SERVICE_COST")
				/ inventoryRow.ToDecimal("QTY") * linkOpenQty;

			// Staged in dsl under the link ID so the second loop can read these rows back with
			// their costs.
			DataRow row = this.dsl.NewInputRow(dslID);
			row["SUPPLY_TYPE"] = supplyType;
			row["SUPPLY_BASE_ID"] = supplyBaseID;
			row["SUPPLY_LOT_ID"] = supplyLotID;
			row["SUPPLY_SPLIT_ID"] = supplySplitID;
			row["SUPPLY_DATE"] = DateTime.Today;
			row["ISSUED_QTY"] = linkIssuedQty;
			row["OPEN_QTY"] = linkOpenQty;
			row["MATERIAL_COST"] = materialCost;
			row["LABOR_COST"] = laborCost;
			row["BURDEN_COST"] = burdenCost;
			row["SERVICE_COST"] = serviceCost;
				
		}

		// qty is what still has to be spread over the links; each link lowers it until it runs
		// out.
		decimal qty = inventoryRow.ToDecimal("QTY");
		foreach (DataRow demandSupplyRow in this.dsl.Tables[0].Select(null, "SUPPLY_DATE ASC"))
		{
			if (qty <= 0)
				break;

			dslID = demandSupplyRow.ToInt32("ID");
			supplyType = demandSupplyRow.ToString("SUPPLY_TYPE");
			materialCost = demandSupplyRow.ToDecimal("MATERIAL_COST");
			laborCost = demandSupplyRow.ToDecimal("LABOR_COST");
			burdenCost = demandSupplyRow.ToDecimal("BURDEN_COST");
			serviceCost = demandSupplyRow.ToDecimal("SERVICE_COST");

			linkOpenQty = demandSupplyRow.ToDecimal("OPEN_QTY");
			linkIssuedQty = demandSupplyRow.ToDecimal("ISSUED_QTY");
			
			if (supplyType == "PO" || supplyType == "PD" || supplyType == "WH" ||
				supplyType == "WO")
			{
				this.invReceiptDistQuery.Parameters[0] = dslID;
				this.invReceiptDistQuery.FillDataSet(workDataSet, "INV_RECEIPT_DIST");
				foreach (DataRow row in this.workDataSet.Tables["INV_RECEIPT_DIST"].Rows)
				{
					int invTransID = row.ToInt32("INV_TRANS_ID");
					decimal irQty = row.ToDecimal("QTY");

					// Each receipt distribution caps the amount, limited to what is still left to
					// issue.
					if (irQty < linkOpenQty) linkOpenQty = irQty;
					if (linkOpenQty > qty) linkOpenQty = qty;					

					// With FIFO by location no distribution is written, but the remaining quantity
					// still goes down.
					if (!this.applGlobal.FifoByLocation)
					{
						this.updaterInvTransDist.Parameters[0] = invTransID;
						this.updaterInvTransDist.Parameters[1] = inventoryRow["TRANSACTION_ID"];
						this.updaterInvTransDist.Parameters[2] = linkOpenQty;
						this.updaterInvTransDist.Parameters[3] = materialCost;
						this.updaterInvTransDist.Parameters[4] = laborCost;
						this.updaterInvTransDist.Parameters[5] = burdenCost;
						this.updaterInvTransDist.Parameters[6] = serviceCost;
						this.updaterInvTransDist.Parameters[7] = dslID;
						this.updaterInvTransDist.Execute();
					}
					
					qty = qty - linkOpenQty;
					if (qty <= 0)
						break;

					
				}
			}
			else if (supplyType == "I" && !this.isAutoIssue)
			{
				// Example: ISSUED_QTY 2, open 5 and 3 left to issue write 2 + 3 = 5 and leave
				// nothing to issue.
				if (linkOpenQty > qty) linkOpenQty = qty;

				this.updaterDemandSupplyLink.Parameters[0] = demandSupplyRow.ToDecimal("ISSUED_QTY") 
					+ linkOpenQty;
				this.updaterDemandSupplyLink.Parameters[1] = dslID;
				this.updaterDemandSupplyLink.Execute();
				qty = qty - linkOpenQty;
			}
		}
	}

    #endregion
	#region	void UpdateDemandSupplyLinkReceipt(DataRow inventoryRow)

	/// <summary>
	/// Records how much of a work-order receipt goes to each demand link that is still short, in
	/// date order, and stops when the receipt quantity runs out.
	/// </summary>
	void UpdateDemandSupplyLinkReceipt(DataRow inventoryRow)
	{
		// ---------------------------------------------------------------
        // Update Demand Supply Link.
        // ---------------------------------------------------------------
		
		this.dtDemandLinks = new DataTable();
		// Supply type WO, keyed by the posted row's base, lot, split and sub ID; Receipt always
		// sets the sub ID to 0.
		this.dtDemandLinks = this.GetDemandLinks(inventoryRow, "WO");

		// Clear out any previous demand supply links.
		this.dsl.DataSet.Clear();

		int dslID;
		string demandType, demandBaseID, demandLotID, demandSplitID;
		int demandSeqNo, demandNo;

		decimal receivedQty = (decimal)0.0;
		decimal allocatedQty = (decimal)0.0;
		decimal issuedQty = (decimal)0.0;

		DataTable table = this.dtDemandLinks;
	
		foreach (DataRow supplyLinkRow in table.Select("ALLOCATED_QTY > RECEIVED_QTY",
				"DEMAND_REQUIRED_DATE, DSL_ID"))
		{
			dslID = supplyLinkRow.ToInt32("DSL_ID");
			demandType = supplyLinkRow.ToString("DEMAND_TYPE");
			demandBaseID = supplyLinkRow.ToString("DEMAND_BASE_ID");
			demandLotID = supplyLinkRow.ToString("DEMAND_LOT_ID");
			demandSplitID = supplyLinkRow.ToString("DEMAND_SPLIT_ID");
			demandSeqNo = supplyLinkRow.ToInt32("DEMAND_SEQ_NO");
			demandNo = supplyLinkRow.ToInt32("DEMAND_NO");
			receivedQty = supplyLinkRow.ToDecimal("RECEIVED_QTY");
			allocatedQty = supplyLinkRow.ToDecimal("ALLOCATED_QTY");
			// The unreceived part of the allocation. Example: allocated 10 and received 4 give 6.
			issuedQty = allocatedQty - receivedQty;

			DataRow row = this.dsl.NewInputRow(dslID);
			row["DEMAND_TYPE"] = demandType;
			row["DEMAND_BASE_ID"] = demandBaseID;
			row["DEMAND_LOT_ID"] = demandLotID;
			row["DEMAND_SPLIT_ID"] = demandSplitID;
			row["DEMAND_DATE"] = DateTime.Today;
			row["ISSUED_QTY"] = issuedQty;
		}


		decimal qty = inventoryRow.ToDecimal("QTY");
        foreach (DataRow demandSupplyRow in this.dsl.Tables[0].Select(null, "DEMAND_DATE ASC"))
		{
			if (qty <= 0)
				break;

			dslID = demandSupplyRow.ToInt32("ID");
			issuedQty = demandSupplyRow.ToDecimal("ISSUED_QTY");
			// Capped at what is left of the receipt. Example: shortfalls 6 and 5 with a receipt of
			// 8 write 6, then 2.
			if (issuedQty > qty) issuedQty = qty;

			// The posted receipt's ID, set by SaveInventory just before this call.
			this.updaterInvReceiptDist.Parameters[0] = inventoryRow["TRANSACTION_ID"];
			this.updaterInvReceiptDist.Parameters[1] = dslID;
			this.updaterInvReceiptDist.Parameters[2] = issuedQty;
			this.updaterInvReceiptDist.Execute();

			qty = qty - issuedQty;
			
			if (qty <= 0)
				break;
		}
				
	}

    #endregion
	#region	void UpdateWorkOrder(DataSet dataSet)

	/// <summary>
	/// Sets the requirement or work order back to status R only for rows that posted and asked to
	/// reopen.
	/// </summary>
	void UpdateWorkOrder(DataSet dataSet)
    {
		foreach (DataRow dataRow in dataSet.Tables[0].Select(null, "ENTRY_NO ASC"))
		{
			if (dataRow.ToInt32("TRANSACTION_ID") > 0 && dataRow.ToBoolean("REOPEN"))
			{
				if (dataRow.ToString("TRANSACTION_TYPE") == "ISSUE")
				{
					// Keys are taken from the input row; the type is fixed to W in the statement.
					this.updateRequirement.Parameters[0] = dataRow.ToString("WORKORDER_BASE_ID");
					this.updateRequirement.Parameters[1] = dataRow.ToString("WORKORDER_LOT_ID");
					this.updateRequirement.Parameters[2] = dataRow.ToString("WORKORDER_SPLIT_ID");
					this.updateRequirement.Parameters[3] = dataRow.ToString("WORKORDER_SUB_ID");
					this.updateRequirement.Parameters[4] = dataRow.ToString("OPERATION_SEQ_NO");
					this.updateRequirement.Parameters[5] = dataRow.ToString("REQ_PIECE_NO");
					updateRequirement.Execute();
				}
				else if (dataRow.ToString("TRANSACTION_TYPE") == "RECEIPT")
				{
					// A receipt reopens the top-level work order (sub ID 0), matching the sub ID
					// the receipt posted against.
					this.updateWorkOrder.Parameters[0] = dataRow.ToString("WORKORDER_BASE_ID");
					this.updateWorkOrder.Parameters[1] = dataRow.ToString("WORKORDER_LOT_ID");
					this.updateWorkOrder.Parameters[2] = dataRow.ToString("WORKORDER_SPLIT_ID");
					updateWorkOrder.Execute();
				}
			}
		}
	}

    #endregion
	#region	void ValidateIssue(DataRow inputRow)

	/// <summary>
	/// Checks that an issue points at a requirement, inserting one on the fly when a part is given
	/// and none exists. It then replaces PART_ID with the requirement's part and refuses the issue
	/// if an ECN with status P on the work order has a locking detail for this operation, its
	/// parent or its sub ID.
	/// </summary>
	void ValidateIssue(DataRow inputRow)
	{
		Bridevel.Vmfg.Shared.WorkOrderID workOrderID = new Bridevel.Vmfg.Shared.WorkOrderID();

		// Requirement keys may be missing only when a part is supplied.
		if (inputRow.IsNull("WORKORDER_BASE_ID") || inputRow.IsNull("WORKORDER_LOT_ID") ||
			inputRow.IsNull("WORKORDER_SPLIT_ID") || inputRow.IsNull("WORKORDER_SUB_ID") ||
			inputRow.IsNull("OPERATION_SEQ_NO") || inputRow.IsNull("REQ_PIECE_NO"))
		{
			if (inputRow.IsNull("PART_ID"))
				throw new UserException(this, "InventoryTransRequirementKeyMissing", new object[] {});
		}
			
		// The lookup also runs when key fields are null; with a part given, an empty result leads
		// to RequirementOnTheFly.
		this.requirementQuery.Parameters[0] = "W";
		this.requirementQuery.Parameters[1] = inputRow["WORKORDER_BASE_ID"];
		this.requirementQuery.Parameters[2] = inputRow["WORKORDER_LOT_ID"];
		this.requirementQuery.Parameters[3] = inputRow["WORKORDER_SPLIT_ID"];
		this.requirementQuery.Parameters[4] = inputRow["WORKORDER_SUB_ID"];
		this.requirementQuery.Parameters[5] = inputRow["OPERATION_SEQ_NO"];
		this.requirementQuery.Parameters[6] = inputRow["REQ_PIECE_NO"];
		this.requirementQuery.FillDataSet(workDataSet, "REQUIREMENT");
		if (this.workDataSet.Tables["REQUIREMENT"].Rows.Count == 0)
		{
			if (!inputRow.IsNull("PART_ID"))
			{			
				RequirementOnTheFly(inputRow, inputRow.ToString("PART_ID"));
				this.requirementQuery.Parameters[0] = "W";
				this.requirementQuery.Parameters[1] = inputRow["WORKORDER_BASE_ID"];
				this.requirementQuery.Parameters[2] = inputRow["WORKORDER_LOT_ID"];
				this.requirementQuery.Parameters[3] = inputRow["WORKORDER_SPLIT_ID"];
				this.requirementQuery.Parameters[4] = inputRow["WORKORDER_SUB_ID"];
				this.requirementQuery.Parameters[5] = inputRow["OPERATION_SEQ_NO"];
				this.requirementQuery.Parameters[6] = inputRow["REQ_PIECE_NO"];
				// Read back so the part and default location come from the stored row.
				this.requirementQuery.FillDataSet(workDataSet, "REQUIREMENT");

				if (this.workDataSet.Tables["REQUIREMENT"].Rows.Count == 0)
					throw new UserException(this, "RequirementNotFound", 
						new object[] {workOrderID.DisplayKey(inputRow)});
			}
			else
				throw new UserException(this, "RequirementNotFound", 
					new object[] {workOrderID.DisplayKey(inputRow)});
		}

		// The requirement's part overrides the caller's part.
		string demandPartID = ((DataRow)this.workDataSet.Tables["REQUIREMENT"].Rows[0]).ToString("PART_ID");

		// Written back so Transact and the posting routines use the requirement's part.
		inputRow["PART_ID"] = demandPartID;

		// ECNs are found on the top-level work order (sub ID 0) with status P.
		this.ecnQuery.Parameters[0] = "W";
		this.ecnQuery.Parameters[1] = inputRow["WORKORDER_BASE_ID"];
		this.ecnQuery.Parameters[2] = inputRow["WORKORDER_LOT_ID"];
		this.ecnQuery.Parameters[3] = inputRow["WORKORDER_SPLIT_ID"];
		this.ecnQuery.FillDataSet(workDataSet, "ECN");
		// Any pending engineering change with a lock on this operation, its parents or its sub ID
		// blocks the issue.
		foreach (DataRow row in this.workDataSet.Tables["ECN"].Rows)
		{
			string ecnID = row.ToString("ID");
			
			// Validate previous, parent, and moving child ecns.
			this.ecnDetailQuery.Parameters[0] = ecnID;
			this.ecnDetailQuery.Parameters[1] = inputRow["WORKORDER_SUB_ID"];
			this.ecnDetailQuery.Parameters[2] = inputRow["OPERATION_SEQ_NO"];
			this.ecnDetailQuery.Parameters[3] = inputRow["REQ_PIECE_NO"];
			this.ecnDetailQuery.FillDataSet(workDataSet, "ECN_DETAIL");
			if (this.workDataSet.Tables["ECN_DETAIL"].Rows.Count != 0)
				throw new UserException(this, "InventoryTransECNLocked", new object[] {ecnID});

			// Validate parent ecns of the parents.
			this.ecnParentQuery.Parameters[0] = ecnID;
			this.ecnParentQuery.Parameters[1] = inputRow["WORKORDER_SUB_ID"];
			this.ecnParentQuery.Parameters[2] = inputRow["OPERATION_SEQ_NO"];
			// Fills ECN_PARENT, a table separate from ECN_DETAIL, so each check reads only its own
			// result.
			this.ecnParentQuery.FillDataSet(workDataSet, "ECN_PARENT");
			if (this.workDataSet.Tables["ECN_PARENT"].Rows.Count != 0)
				throw new UserException(this, "InventoryTransECNLocked", new object[] {ecnID});

			// Validate parent ecns for the same parent at sub level too.
			this.ecnParentSubIDQuery.Parameters[0] = ecnID;
			this.ecnParentSubIDQuery.Parameters[1] = inputRow["WORKORDER_SUB_ID"];
			this.ecnParentSubIDQuery.FillDataSet(workDataSet, "ECN_PARENT_SUB_ID");
			if (this.workDataSet.Tables["ECN_PARENT_SUB_ID"].Rows.Count != 0)
				throw new UserException(this, "InventoryTransECNLocked", new object[] {ecnID});
		}
	}

    #endregion
	#region	void ValidateReceipt(DataRow inputRow)

	/// <summary>
	/// Checks a receipt against its work order: the key must be complete, the part must be the work
	/// order's part or one of its co-products, customer-order allocations must leave room, and no
	/// ECN detail may lock it. It then sets PART_ID and fills a missing warehouse from the work
	/// order.
	/// </summary>
	void ValidateReceipt(DataRow inputRow)
    {
		Bridevel.Vmfg.Shared.WorkOrderID workOrderID = new Bridevel.Vmfg.Shared.WorkOrderID();
		
        if (inputRow.IsNull("WORKORDER_BASE_ID") || inputRow.IsNull("WORKORDER_LOT_ID") ||
				inputRow.IsNull("WORKORDER_SPLIT_ID"))
		{
			throw new UserException(this, "MissingWorkOrderKey", new object[] {});
		}

		string workOrderPartID;
		// Still the entered quantity. For a piece-tracked part Transact replaces QTY only after
		// this check.
		decimal receiptQty = inputRow.ToDecimal("QTY");

		this.workOrderQuery.Parameters[0] = inputRow["WORKORDER_BASE_ID"];
		this.workOrderQuery.Parameters[1] = inputRow["WORKORDER_LOT_ID"];
		this.workOrderQuery.Parameters[2] = inputRow["WORKORDER_SPLIT_ID"];
		this.workOrderQuery.FillDataSet(workDataSet, "WORK_ORDER");
		if (this.workDataSet.Tables["WORK_ORDER"].Rows.Count == 0)
		{
			throw new UserException(this, "WorkOrderNotFound", 
				new object[] {workOrderID.DisplayKey(inputRow)});
		}
		DataRow workOrderRow = (DataRow)this.workDataSet.Tables["WORK_ORDER"].Rows[0];
		workOrderPartID = workOrderRow.ToString("PART_ID");
		string receiptPartID = inputRow.ToString("PART_ID");
		decimal desiredQty = workOrderRow.ToDecimal("DESIRED_QTY");
		decimal receivedQty = workOrderRow.ToDecimal("RECEIVED_QTY");

		// An empty receipt part means the work order's own part.
		if (receiptPartID.Length == 0)
			receiptPartID = workOrderPartID;

		if (!receiptPartID.Equals(workOrderPartID))
		{
			this.coProductQuery.Parameters[0] = inputRow["WORKORDER_BASE_ID"];
			this.coProductQuery.Parameters[1] = inputRow["WORKORDER_LOT_ID"];
			this.coProductQuery.Parameters[2] = inputRow["WORKORDER_SPLIT_ID"];
			this.coProductQuery.Parameters[3] = receiptPartID;
			this.coProductQuery.FillDataSet(workDataSet, "CO_PRODUCT");
			if (this.workDataSet.Tables["CO_PRODUCT"].Rows.Count == 0)
			{
				throw new UserException(this, "CoProductNotFound", new object[] {receiptPartID});
			}
			DataRow coproductRow = (DataRow)this.workDataSet.Tables["CO_PRODUCT"].Rows[0];
			// A co-product's own desired and received quantities replace the work order's.
			desiredQty = coproductRow.ToDecimal("DESIRED_QTY");
			receivedQty = coproductRow.ToDecimal("RECEIVED_QTY");
		}
			
		// Sums the links whose supply is this top-level work order or co-product (types WO, CP)
		// and whose DEMAND_TYPE is CO or CD.
		Query custOrderQuery = this.NewQuery();
		custOrderQuery.Prepare(@"select SUM(ALLOCATED_QTY) as ALLOCATED_QTY, SUM(ISSUED_QTY) as ISSUED_QTY
			from VMFG.DEMAND_SUPPLY_LINK 
			where SUPPLY_TYPE IN ('WO', 'CP') and SUPPLY_BASE_ID = ? and SUPPLY_LOT_ID = ?
			and SUPPLY_SPLIT_ID = ? and SUPPLY_SUB_ID = '0' 
			and DEMAND_TYPE IN ('CO', 'CD') and SUPPLY_PART_ID = ? ");
		
		custOrderQuery.Parameters[0] = inputRow["WORKORDER_BASE_ID"];
		custOrderQuery.Parameters[1] = inputRow["WORKORDER_LOT_ID"];
		custOrderQuery.Parameters[2] = inputRow["WORKORDER_SPLIT_ID"];
		custOrderQuery.Parameters[3] = receiptPartID;
		custOrderQuery.FillDataSet(workDataSet, "CUST_ORDER");
		// An aggregate query returns one row even when no link matches, so null sums are read as
		// 0.
		if (this.workDataSet.Tables["CUST_ORDER"].Rows.Count != 0)
		{
			DataRow custOrderRow = (DataRow)this.workDataSet.Tables["CUST_ORDER"].Rows[0];
			decimal cAllocatedQty = custOrderRow.IsNotNull("ALLOCATED_QTY") ? 
				custOrderRow.ToDecimal("ALLOCATED_QTY") : (decimal)0.0;

			decimal cIssuedQty = custOrderRow.IsNotNull("ISSUED_QTY") ? 
				custOrderRow.ToDecimal("ISSUED_QTY") : (decimal)0.0;
			
			// If customer orders take all of the desired quantity, receipt here is refused.
			// Otherwise the receipt must leave the unissued allocation. Example: desired 100,
			// allocated 30, issued 10, received 70: a receipt over 0 is refused, since 70 +
			// receipt must not exceed 100 − 30 + 10 = 80, and any amount above 10 fails.
			if (cAllocatedQty > (decimal)0.0)
			{
				if (cAllocatedQty >= desiredQty)
				{
					throw new UserException(this, "InventoryTransWOCannotBeLinkedtoCO", new object[] {});
				}
				else 
				{
				    if (((cAllocatedQty - cIssuedQty) > (decimal)0.0) 
						&& (receiptQty + receivedQty > desiredQty - cAllocatedQty + cIssuedQty))
					{
						// The error names whether the work order's part or a co-product is
						// involved.
						if (receiptPartID == workOrderPartID)
						    throw new UserException(this, "InventoryTransWOPartiallyLinkedToCO", new object[] {});

					    throw new UserException(this, "InventoryTransCPPartiallyLinkedToCO", new object[] {});
					}
				}
			}
		}

		// Only the exact-detail lock is checked for receipts; the parent checks in ValidateIssue
		// are not repeated here.
		this.ecnQuery.Parameters[0] = "W";
		this.ecnQuery.Parameters[1] = inputRow["WORKORDER_BASE_ID"];
		this.ecnQuery.Parameters[2] = inputRow["WORKORDER_LOT_ID"];
		this.ecnQuery.Parameters[3] = inputRow["WORKORDER_SPLIT_ID"];
		this.ecnQuery.FillDataSet(workDataSet, "ECN");
		foreach (DataRow dataRow in this.workDataSet.Tables["ECN"].Rows)
		{
			string ecnID = dataRow.ToString("ID");
			this.ecnDetailQuery.Parameters[0] = ecnID;
			this.ecnDetailQuery.Parameters[1] = inputRow["WORKORDER_SUB_ID"];
			this.ecnDetailQuery.Parameters[2] = inputRow["OPERATION_SEQ_NO"];
			this.ecnDetailQuery.Parameters[3] = inputRow["REQ_PIECE_NO"];
			this.ecnDetailQuery.FillDataSet(workDataSet, "ECN_DETAIL");
			if (this.workDataSet.Tables["ECN_DETAIL"].Rows.Count != 0)
				throw new UserException(this, "InventoryTransECNLocked", new object[] {ecnID});
		}

		// The part is settled from here on: the entered part, or the work order's part when none
		// was given.
		inputRow["PART_ID"] = receiptPartID;
		// The work order's warehouse is the fallback in both directions; the location is left for
		// Receipt to default.
		string toWarehouseID = workOrderRow.ToString("WAREHOUSE_ID");
		
		// The work order's warehouse is used as the default destination for receipts and as the
		// default source for reversals.
		if (receiptQty > (decimal)0.0)
		{
			if (inputRow.IsNull("TO_WAREHOUSE_ID"))
				inputRow["TO_WAREHOUSE_ID"] = toWarehouseID;
		}
		else
		{
			if (inputRow.IsNull("FROM_WAREHOUSE_ID"))
				inputRow["FROM_WAREHOUSE_ID"] = toWarehouseID;
		}
	}

    #endregion
}
}
