/*
 * Records the return of received purchase-order goods or services as one save transaction. The
 * constructor declares the input: RETURN header rows keyed by PURC_ORDER_ID, whose RETURN_LINE
 * children carry DEL_SCHED_LINE and TRACE rows. OnAfterSave runs Transact, which for each order
 * loads it, rebuilds or validates its lines, gathers demand links, then writes a RECEIVER with
 * negative lines plus inventory, service, schedule and requirement rows. Helpers share per-order
 * fields such as warehouseID, locationID, receiverLineNo and dsDemandLinks, so SaveReturn must set
 * them before the helpers run. Average costing of the collected inventory transactions runs only
 * after the commit.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Bridevel.Vmfg.Purchasing
{
    /// <summary>
    /// <para>Vmfg Return Data Transaction</para>
    /// </summary>
    public class ReturnDataTransaction : Bridevel.DataLogic.DataTransaction
    {
        #region Declarations
        /// <summary>
        /// Created by SetWarehouseLocation only when a return line lacks a warehouse or location
        /// and its order line names a part. It stays null on saves that never need a default, which
        /// is why the disposal in OnAfterSave checks it first.
        /// </summary>
        private Bridevel.Vmfg.Shared.GetPartDefaultWhseLoc getPartDefaultWhseLoc;
        /// <summary>
        /// Connection details for the database instance, fetched in OnBeforeSave. Its InstanceName
        /// is passed to ExecuteInventory. Its UserID is the fallback when a header row has no
        /// USER_ID, and it is the user written on service receipts.
        /// </summary>
        private Bridevel.Data.Instance instance;
        /// <summary>
        /// Defaults to today and is replaced in SaveReturn when the header row has a
        /// TRANSACTION_DATE. It is written as the RECEIVER received date, as the inventory and
        /// service receipt transaction date, and as the schedule line's ACTUAL_RECV_DATE.
        /// </summary>
        private DateTime transactionDate = DateTime.Today;
        /// <summary>
        /// Set per order in SaveReturn from the header's USER_ID or the instance login. It is
        /// written on the RECEIVER row and on both kinds of inventory transaction.
        /// </summary>
        private string userID = "";
        /// <summary>
        /// Both flags are recomputed by Return for each order before Populate or Validate runs.
        /// Validate, PopulateDSLLinks and SaveReturn read them, and a true value for either one
        /// blocks a return-all.
        /// </summary>
        private bool orderHasDelSched = false;
        private bool orderHasTracedParts = false;
        /// <summary>
        /// Receiver line counter, reset to zero in SaveReturn for each order and raised by one per
        /// return line, so lines are numbered 1, 2, 3 in RETURN_LINE child order. SaveReturnLine
        /// and PreparePieceTrack read this field directly rather than their parameter.
        /// </summary>
        private int receiverLineNo;
        /// <summary>
        /// Set from each return line in SaveReturn before its transactions are written.
        /// SaveReturnTrans calls SetWarehouseLocation to fill a blank value from the order line and
        /// the part default. SaveReturnLine, PreparePieceTrack and both inventory inserts read the
        /// values left here.
        /// </summary>
        private string warehouseID = "";
        private string locationID = "";
        /// <summary>
        /// Created in OnBeforeSave and given the entity of the first header row. SaveInvTransCurr
        /// switches EntityID to the order's entity. StandardCosting selects the cost rules in
        /// CostPurchaseReturn and SaveServiceTrans, and OnAfterSaveCommitted passes this object to
        /// average costing.
        /// </summary>
        private Bridevel.Vmfg.Shared.ApplGlobal applGlobal;
        /// <summary>
        /// Collect trace and piece-tracking input rows for every order during Transact. OnAfterSave
        /// saves both only after all orders are processed, so nothing is written for them when
        /// Transact throws.
        /// </summary>
        private Bridevel.Vmfg.Inventory._Trace trace;
        private Bridevel.Vmfg.Inventory._PieceTracking pieceTracking;
        /// <summary>
        /// Assigned the TRACE table of the saved DataSet on each pass of Transact, and disposed at
        /// the end of OnAfterSave.
        /// </summary>
        private Bridevel.Data.DataTable traceTable;
        /// <summary>
        /// Scratch DataSet for SaveServiceTrans. It is cleared before the SERVICE_LINKS fill, then
        /// also receives the SERVICE_DISP_LINE rows for the same line.
        /// </summary>
        private Bridevel.Data.DataSet workDataSet;
        /// <summary>
        /// Inventory transaction IDs written in this save. The list is cleared in OnBeforeSave, and
        /// SaveReturnTrans adds each ID once after a successful insert. OnAfterSaveCommitted walks
        /// the list to run average costing outside the database transaction.
        /// </summary>
        private List<int> transactionIDs = new List<int>();
        /// <summary>
        /// Replaced for each header row by LoadPurchaseOrder. The DataSet's PURCHASE_ORDER,
        /// PURC_ORDER_LINE and PURC_LINE_DEL tables hold the order data that every later step
        /// reads. Order line rows also expose part and part-site values through columns such as
        /// VMFG:PART:STOCK_UM.
        /// </summary>
        private PurchaseOrder purchaseOrder;
        private Bridevel.Data.DataSet purcOrderDataSet;
        /// <summary>
        /// dtDemandLinks holds the links found for the return line being processed. dsDemandLinks
        /// is rebuilt per order with one copy per return line. Each copy is named order ID,
        /// underscore, line number, and is tagged with PURC_ORDER_ID and LINE_NO extended
        /// properties that SaveReturnTrans matches.
        /// </summary>
        private Bridevel.Data.DataTable dtDemandLinks;
        private Bridevel.Data.DataSet dsDemandLinks;

        /// <summary>
        /// Prepared once per save by PrepareQueries before Transact runs, and disposed at the end
        /// of OnAfterSave.
        /// </summary>
        private Bridevel.Data.Query queryRequirement;
        private Bridevel.Data.Query queryDslOperation;
        private Bridevel.Data.Query queryPartLocation;
        private Bridevel.Data.Query queryServiceDispLine;
        private Bridevel.Data.Query queryPurcLineDel;
        /// <summary>
        /// Prepared once per save by PrepareUpdaters and reused for every order and line. Each
        /// Parameters index follows the column order of the statement the updater was prepared
        /// with, so a change to a column list must be matched in every place that fills that
        /// updater.
        /// </summary>
        private Bridevel.Data.Updater updaterInvRecDist;
        private Bridevel.Data.Updater updaterInvTrans1;
        private Bridevel.Data.Updater updaterInvTrans2;
        private Bridevel.Data.Updater updaterPurcOrderLine;
        private Bridevel.Data.Updater updaterPurcLineDel;
        private Bridevel.Data.Updater updaterPurchaseOrder;
        private Bridevel.Data.Updater updaterReceiverLine;
        private Bridevel.Data.Updater updaterInvTransDist;
        private Bridevel.Data.Updater updaterServiceReturn;
        private Bridevel.Data.Updater updaterServiceRcvrDisp;
        private Bridevel.Data.Updater updaterReceiverLineDel;
        private Bridevel.Data.Updater updaterReceiver;
        #endregion
        /// <summary>
        /// Constructor for the ReturnDataTransaction Class
        /// </summary>
        public ReturnDataTransaction()
        {
            // Declares the RETURN header table keyed by PURC_ORDER_ID. Transact processes every
            // header row, so several orders may be returned in one save.
            Bridevel.DataLogic.TableDefinition header = this.DeclareTransaction(
                "VMFG",
                "RETURN",
                "PURC_ORDER_ID");

            // Header columns
            header.AddColumn("PURC_ORDER_ID", typeof(System.String));
            // TRANSACTION_DATE, RECEIVER_ID, USER_ID and SITE_ID are optional. SaveReturn falls
            // back to the current field date, a generated receiver ID, the login user and the
            // order's site. RETURN_ALL selects Populate over Validate, and each REOPEN flag counts
            // as true unless it is explicitly false.
            header.AddColumn("TRANSACTION_DATE", typeof(System.DateTime));
            header.AddColumn("RECEIVER_ID", typeof(System.String));
            header.AddColumn("RETURN_ALL", typeof(System.Boolean));
            header.AddColumn("REOPEN_ORDER", typeof(System.Boolean));
            header.AddColumn("REOPEN_LINKED_OPS", typeof(System.Boolean));
            header.AddColumn("REOPEN_LINKED_REQS", typeof(System.Boolean));
            header.AddColumn("USER_ID", typeof(string));
            header.AddColumn("SITE_ID", typeof(string));

            // Joins SITE_ID to the SITE table, so the header row carries SITE:ENTITY_ID, the first
            // choice in LoadApplicationGlobal. The property names the error message used when no
            // site matches.
            header.AddRelatedTable("SITE",
                    "VMFG",
                    "SITE",
                    "SITE_ID", "ID", "ENTITY_ID", "SITE_NAME").NotFoundErrorMessageName = "SiteNotFound";


            // One row per order line being returned. USER_QTY is in the purchase unit. STOCK_QTY
            // is recomputed from USER_QTY with ConvertUM in SaveReturn, so a value supplied by the
            // caller does not survive.
            Bridevel.DataLogic.TableDefinition line = header.AddChildTable(
                                "RETURN_LINE",
                                "PURC_ORDER_ID",
                                "PURC_ORDER_LINE_NO");
            // Line columns
            line.AddColumn("PURC_ORDER_ID", typeof(System.String));
            line.AddColumn("PURC_ORDER_LINE_NO", typeof(System.Int32));
            line.AddColumn("USER_QTY", typeof(System.Decimal));
            line.AddColumn("STOCK_QTY", typeof(System.Decimal));
            // PIECE_COUNT and the three dimensions matter only for piece-tracked parts, where
            // Validate derives USER_QTY from them. A blank WAREHOUSE_ID or LOCATION_ID is filled
            // from defaults in SetWarehouseLocation.
            line.AddColumn("PIECE_COUNT", typeof(System.Int32));
            line.AddColumn("LENGTH", typeof(System.Decimal));
            line.AddColumn("WIDTH", typeof(System.Decimal));
            line.AddColumn("HEIGHT", typeof(System.Decimal));
            line.AddColumn("LOCATION_ID", typeof(System.String));
            line.AddColumn("WAREHOUSE_ID", typeof(System.String));

            // Splits a return line across delivery schedules. Validate sums these rows into the
            // parent line. SaveReturnLineDelSched looks up each DEL_SCHED_LINE_NO in PURC_LINE_DEL
            // and fails if it is absent.
            Bridevel.DataLogic.TableDefinition dslLine = line.AddChildTable(
                    "DEL_SCHED_LINE",
                    "PURC_ORDER_ID",
                    "PURC_ORDER_LINE_NO",
                    "DEL_SCHED_LINE_NO");
            dslLine.AddColumn("PURC_ORDER_ID", typeof(System.String));
            dslLine.AddColumn("PURC_ORDER_LINE_NO", typeof(System.Int32));
            dslLine.AddColumn("DEL_SCHED_LINE_NO", typeof(System.Int32));
            dslLine.AddColumn("USER_QTY", typeof(System.Decimal));
            dslLine.AddColumn("PIECE_COUNT", typeof(System.Int32));
            dslLine.AddColumn("STOCK_QTY", typeof(System.Decimal));

            // Trace detail rows for traced parts. PrepareTrace copies every property column into
            // the trace component and caps QTY at the quantity still to be traced. When the order
            // has traced parts, Validate needs at least one of these rows across the order's
            // lines.
            Bridevel.DataLogic.TableDefinition traceLine = line.AddChildTable(
                    "TRACE",
                    "PURC_ORDER_ID",
                    "PURC_ORDER_LINE_NO",
                    "TRACE_ID");
            traceLine.AddColumn("PURC_ORDER_ID", typeof(System.String));
            traceLine.AddColumn("PURC_ORDER_LINE_NO", typeof(System.Int32));
            traceLine.AddColumn("TRACE_ID", typeof(System.String));
            traceLine.AddColumn("ALPHA_PROPERTY_1", typeof(System.String));
            traceLine.AddColumn("ALPHA_PROPERTY_2", typeof(System.String));
            traceLine.AddColumn("ALPHA_PROPERTY_3", typeof(System.String));
            traceLine.AddColumn("ALPHA_PROPERTY_4", typeof(System.String));
            traceLine.AddColumn("ALPHA_PROPERTY_5", typeof(System.String));
            traceLine.AddColumn("NUMERIC_PROPERTY_1", typeof(System.Decimal));
            traceLine.AddColumn("NUMERIC_PROPERTY_2", typeof(System.Decimal));
            traceLine.AddColumn("NUMERIC_PROPERTY_3", typeof(System.Decimal));
            traceLine.AddColumn("NUMERIC_PROPERTY_4", typeof(System.Decimal));
            traceLine.AddColumn("NUMERIC_PROPERTY_5", typeof(System.Decimal));
            traceLine.AddColumn("EXPIRATION_DATE", typeof(System.DateTime));
            traceLine.AddColumn("QTY", typeof(System.Decimal));
            traceLine.AddColumn("COMMENTS", typeof(System.String));
            traceLine.AddColumn("DISP_IN_QTY", typeof(System.Decimal));
            traceLine.AddColumn("DISP_OUT_QTY", typeof(System.Decimal));
            traceLine.AddColumn("UNAVAILABLE_QTY", typeof(System.Decimal));
            traceLine.AddColumn("OWNER_ID", typeof(System.String));
            traceLine.AddColumn("LOT_ID", typeof(System.String));
            traceLine.AddColumn("SERIAL_ID", typeof(System.String));
            traceLine.AddColumn("COMMITTED_QTY", typeof(System.Decimal));
            traceLine.AddColumn("PRODUCTION_DATE", typeof(System.DateTime));
            traceLine.AddColumn("RECEIVE_BY_DATE", typeof(System.DateTime));
            traceLine.AddColumn("AVAILABLE_DATE", typeof(System.DateTime));
            traceLine.AddColumn("SHIP_BY_DATE", typeof(System.DateTime));
        }

        #region Create Updaters
        /// <summary>
        /// Called from OnAfterSave right before Transact. The inserts list only their target
        /// columns; the values are supplied by position through each updater's Parameters array.
        /// </summary>
        private void PrepareUpdaters()
        {
            // An updater for updating inventory ids and their quantities
            this.updaterInvTrans1 = this.NewUpdater("INVENTORY_TRANS");
            // The outbound transaction for the returned quantity. It is tied to the order line,
            // has no work order columns, and SaveReturnTrans fills its 22 parameters.
            String ici_sql = "insert into  INVENTORY_TRANS (TRANSACTION_ID, PURC_ORDER_ID, PURC_ORDER_LINE_NO, TYPE, CLASS, QTY, TRANSACTION_DATE, PART_ID, WAREHOUSE_ID, LOCATION_ID, ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, USER_ID, POSTING_CANDIDATE, PIECE_COUNT, LENGTH, WIDTH, HEIGHT, DIMENSIONS_UM, SITE_ID)";
            this.updaterInvTrans1.Prepare(ici_sql);

            this.updaterInvRecDist = NewUpdater("INV_RECEIPT_DIST");
            // Records how much of the outbound transaction goes to each demand link.
            // SaveReturnTrans writes one row per requirement link, with the quantity negated.
            ici_sql = "insert into  INV_RECEIPT_DIST (INV_TRANS_ID, DEMAND_SUPPLY_ID, QTY)";
            this.updaterInvRecDist.Prepare(ici_sql);

            this.updaterInvTrans2 = this.NewUpdater("INVENTORY_TRANS");
            // The issue transaction against a linked work order requirement. It carries the work
            // order keys and ADD_BURDEN, for 30 parameters in all.
            ici_sql = "insert into  INVENTORY_TRANS (TRANSACTION_ID, WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID, OPERATION_SEQ_NO, REQ_PIECE_NO, PURC_ORDER_ID, PURC_ORDER_LINE_NO,TYPE, CLASS, QTY, TRANSACTION_DATE, PART_ID, WAREHOUSE_ID, LOCATION_ID, ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, USER_ID, POSTING_CANDIDATE, ADD_BURDEN, PIECE_COUNT, LENGTH, WIDTH, HEIGHT,DIMENSIONS_UM, SITE_ID)";
            this.updaterInvTrans2.Prepare(ici_sql);

            this.updaterPurcOrderLine = this.NewUpdater("PURC_ORDER_LINE");
            ici_sql = "update PURC_ORDER_LINE set LINE_STATUS = ? where PURC_ORDER_ID = ? and LINE_NO = ?";
            this.updaterPurcOrderLine.Prepare(ici_sql);

            this.updaterPurcLineDel = this.NewUpdater("PURC_LINE_DEL");
            // Lowers a schedule line's received quantities in SaveReturnLineDelSched. The three
            // SET values come first and the three key values last.
            ici_sql = "update PURC_LINE_DEL set RECEIVED_QTY = ?, USER_RECEIVED_QTY = ?, ACTUAL_RECV_DATE = ? where PURC_ORDER_ID = ? and PURC_ORDER_LINE_NO = ? and DEL_SCHED_LINE_NO = ?";
            this.updaterPurcLineDel.Prepare(ici_sql);

            this.updaterReceiverLine = this.NewUpdater("RECEIVER_LINE");
            // One negative receiver line per return line; SaveReturnLine decides which values are
            // negated.
            ici_sql = "insert into  RECEIVER_LINE (RECEIVER_ID, LINE_NO, PURC_ORDER_ID, PURC_ORDER_LINE_NO,RECEIVED_QTY, INSPECT_QTY, USER_RECEIVED_QTY, ACT_FREIGHT, WAREHOUSE_ID, LOCATION_ID, TRANSACTION_ID, SERV_TRANS_ID, PIECE_COUNT, LENGTH, HEIGHT, WIDTH, DIMENSIONS_UM,HTS_CODE, ORIG_COUNTRY_ID, UNIT_PRICE)";
            this.updaterReceiverLine.Prepare(ici_sql);

            this.updaterReceiver = this.NewUpdater("RECEIVER");
            // One RECEIVER row per order, written by SaveReturn before any of its lines.
            ici_sql = "insert into  RECEIVER (ID,PURC_ORDER_ID,RECEIVED_DATE,USER_ID,MARKED_FOR_PURGE,SHIP_REASON_CD, SITE_ID)";
            this.updaterReceiver.Prepare(ici_sql);

            this.updaterInvTransDist = this.NewUpdater("INV_TRANS_DIST");
            // Links each issue transaction (IN_TRANS_ID) to the outbound return transaction
            // (OUT_TRANS_ID). Each row carries the quantity, the four costs and the demand link
            // ID.
            ici_sql = "insert into  INV_TRANS_DIST (IN_TRANS_ID, OUT_TRANS_ID, DIST_QTY, ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, DEMAND_SUPPLY_ID)";
            this.updaterInvTransDist.Prepare(ici_sql);

            this.updaterServiceReturn = this.NewUpdater("SERVICE_RECEIPT");
            // Service receipts written by SaveServiceTrans, one per linked operation, with the
            // good quantity and costs negated.
            ici_sql = "insert into  SERVICE_RECEIPT (TRANSACTION_ID, WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID, OPERATION_SEQ_NO, RECEIVER_ID, RECEIVER_LINE_NO, PURC_ORDER_ID, PURC_ORDER_LINE_NO, GOOD_QTY, BAD_QTY, TRANSACTION_DATE, SERVICE_ID, SERVICE_PART_ID, UNIT_COST, FIXED_COST, USER_ID, SITE_ID)";
            this.updaterServiceReturn.Prepare(ici_sql);

            this.updaterServiceRcvrDisp = this.NewUpdater("SERVICE_RCVR_DISP");
            // Ties a receiver line to the open service dispatch lines that absorb the returned
            // service quantity.
            ici_sql = "insert into  SERVICE_RCVR_DISP (RECEIVER_ID, RECEIVER_LINE_NO, DISPATCH_ID, DISPATCH_LINE_NO, QTY)";
            this.updaterServiceRcvrDisp.Prepare(ici_sql);

            this.updaterReceiverLineDel = this.NewUpdater("RECEIVER_LINE_DEL");
            // Per-schedule receiver lines, numbered from 1 within each receiver line.
            ici_sql = "insert into  RECEIVER_LINE_DEL (RECEIVER_ID, RECEIVER_LINE_NO, LINE_NO, PURC_ORDER_ID, PURC_ORDER_LINE_NO, PURC_DEL_LINE_NO, USER_RECEIVED_QTY, RECEIVED_QTY, PIECE_COUNT)";
            this.updaterReceiverLineDel.Prepare(ici_sql);

            this.updaterPurchaseOrder = this.NewUpdater("PURCHASE_ORDER");
            // Used by SetPurchaseOrderStatus when the header asks to reopen the order.
            ici_sql = "update PURCHASE_ORDER set STATUS = ? where ID =  ?";
            this.updaterPurchaseOrder.Prepare(ici_sql);

        }
        #endregion Create Updaters

        #region Create Queries
        /// <summary>
        /// Called from OnAfterSave before PrepareUpdaters and Transact, so each query is ready
        /// before any order is processed.
        /// </summary>
        private void PrepareQueries()
        {
            this.queryRequirement = this.NewQuery();
            string srl_sql = "select BURDEN_PERCENT, BURDEN_PER_UNIT" +
                " from VMFG.REQUIREMENT " +
            " where WORKORDER_TYPE = 'W' and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ?" +
                " and WORKORDER_SUB_ID = ? and OPERATION_SEQ_NO = ? and PIECE_NO = ?";
            this.queryRequirement.Prepare(srl_sql);


            // Finds the work order operations that consume this order line as supply, whether the
            // link is to the line (PO) or to one of its delivery schedules (PD). Operations whose
            // status is 'X' are skipped. SaveServiceTrans spreads a service return across these
            // rows using CALC_END_QTY minus COMPLETED_QTY.
            this.queryDslOperation = this.NewQuery();
            srl_sql = "select WORKORDER_TYPE, WORKORDER_BASE_ID, WORKORDER_LOT_ID, WORKORDER_SPLIT_ID, WORKORDER_SUB_ID" +
                ", SEQUENCE_NO, CALC_END_QTY, COMPLETED_QTY, RUN_COST_PER_UNIT, SERVICE_BASE_CHG, O.ALLOCATED_QTY AS ALLOCATED_QTY, O.FULFILLED_QTY AS FULFILLED_QTY" +
                " from VMFG.DEMAND_SUPPLY_LINK as L, VMFG.OPERATION as O" +
                " where L.SUPPLY_TYPE in ('PO', 'PD') and L.SUPPLY_BASE_ID = ?" +
                " and L.SUPPLY_SEQ_NO = ? and O.WORKORDER_TYPE = 'W' " +
                " and L.DEMAND_TYPE = 'OP' and L.DEMAND_BASE_ID = O.WORKORDER_BASE_ID and L.DEMAND_LOT_ID = O.WORKORDER_LOT_ID and L.DEMAND_SPLIT_ID = O.WORKORDER_SPLIT_ID" +
                " and L.DEMAND_SUB_ID = O.WORKORDER_SUB_ID and L.DEMAND_SEQ_NO = O.SEQUENCE_NO ";
            srl_sql += " and O.STATUS != 'X'";
            this.queryDslOperation.Prepare(srl_sql);

            this.queryPartLocation = this.NewQuery();
            srl_sql = "select STATUS, LOCKED from VMFG.PART_LOCATION where PART_ID = ? and WAREHOUSE_ID = ? and LOCATION_ID = ?";
            this.queryPartLocation.Prepare(srl_sql);

            // Open dispatch lines for the order line, meaning those with more dispatched than
            // received. SaveServiceTrans assigns the returned quantity to them in the order the
            // rows come back.
            this.queryServiceDispLine = this.NewQuery();
            srl_sql = "select "
                 + "  DISPATCH_ID, LINE_NO, DISPATCH_QTY, RECEIVED_QTY "
                 + "from "
                    + " VMFG.SERVICE_DISP_LINE "
                 + "where PURC_ORDER_ID = ? and PURC_ORDER_LINE_NO = ? "
                + " and DISPATCH_QTY > RECEIVED_QTY";
            this.queryServiceDispLine.Prepare(srl_sql);

            this.queryPurcLineDel = this.NewQuery();
            srl_sql = " select USER_RECEIVED_QTY, RECEIVED_QTY from VMFG.PURC_LINE_DEL where PURC_ORDER_ID = ? "
                    + "and PURC_ORDER_LINE_NO = ? and DEL_SCHED_LINE_NO = ?";
            this.queryPurcLineDel.Prepare(srl_sql);
        }
        #endregion Create Queries

        #region Overridden Base Class Methods
        /// <summary>
        /// Called before the save portion of the transaction is processed
        /// </summary>
        /// <param name="dataSet">The <b>DataSet</b>that is passed to the transaction on save
        /// </param>
        protected override void OnBeforeSave(Bridevel.Data.DataSet dataSet)
        {
            // Runs before the save rows are processed. Only the first header row decides the
            // initial entity; SaveInvTransCurr may change it later per order. Clearing
            // transactionIDs here keeps IDs from an earlier save on the same object out of this
            // save's costing.
            base.OnBeforeSave(dataSet);
            instance = Bridevel.Data.Dbms.GetInstanceInfo(this.DatabaseInstanceName);
            applGlobal = new Bridevel.Vmfg.Shared.ApplGlobal(base.DatabaseInstanceName);
            transactionIDs.Clear();

            LoadApplicationGlobal((Bridevel.Data.DataRow)dataSet.Tables[0].Rows[0]);

            // Both components are prepared here and filled during Transact. OnAfterSave saves them
            // once, after every order has been processed.
            trace = new Bridevel.Vmfg.Inventory._Trace(this.DatabaseInstanceName);
            trace.Prepare();
            pieceTracking = new Bridevel.Vmfg.Inventory._PieceTracking(this.DatabaseInstanceName);
            pieceTracking.Prepare();
            workDataSet = new Bridevel.Data.DataSet();
        }
        /// <summary>
        /// Runs only after the save is committed. A non-empty message from average costing is
        /// turned into an exception. The catch clears the DataSet and rethrows, so the first
        /// failure stops the loop and later IDs are not costed in this call.
        /// </summary>
        protected override void OnAfterSaveCommitted(Bridevel.Data.DataSet dataSet)
        {

            base.OnAfterSaveCommitted(dataSet);
            // perform average costing for all transactions, these cannot be part of the database transaction
            foreach (int tranid in transactionIDs)
            {
                try
                {
                    string errMsg = Shared.Helpers.PerformAverageCosting(applGlobal, tranid, this.DatabaseInstanceName);
                    if (errMsg.Length > 0)
                    {
                        dataSet.Clear();
                        throw new Exception(errMsg);
                    }
                }
                catch (Exception ex)
                {
                    dataSet.Clear();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Called for each DataRow before the save is processed
        /// </summary>
        /// <param name="tableName">The table containing the DataRow being saved
        /// </param>
        /// <param name="dataRow">The DataRow being saved
        /// </param>
        protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
        {
            // Adds nothing beyond the base handling; all work is done in OnAfterSave.
            base.OnSaveRow(tableName, dataRow);
        }

        /// <summary>
        /// Called after the save portion of the transaction is processed
        /// </summary>
        /// <param name="dataSet">The <b>DataSet</b> that is passed to the transaction on save
        /// </param>
        protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
        {
            // The order of steps matters. Statements are prepared first, then Transact writes
            // every order. Next, the piece tracking and trace input gathered across all orders is
            // saved. Finally, AcceptChanges marks the DataSet as unchanged, including the
            // generated RECEIVER_ID and USER_ID values.
            base.OnAfterSave(dataSet);
            this.PrepareQueries();
            this.PrepareUpdaters();
            this.Transact(dataSet);           
            pieceTracking.Save();
            trace.Save();
            dataSet.AcceptChanges();


            // Each disposal is guarded because several fields are set only on some paths. For
            // example, getPartDefaultWhseLoc is set only when a line needed a default location,
            // and the order fields only once an order was loaded.
            if (getPartDefaultWhseLoc != null)
            {
                getPartDefaultWhseLoc.Dispose();
            }
            if (trace != null)
            {
                trace.Dispose();
            }
            if (pieceTracking != null)
            {
                pieceTracking.Dispose();
            }
            if (traceTable != null)
            {
                traceTable.Dispose();
            }
            if (workDataSet != null)
            {
                workDataSet.Dispose();
            }
            if (purchaseOrder != null)
            {
                purchaseOrder.Dispose();
            }
            if (purcOrderDataSet != null)
            {
                purcOrderDataSet.Dispose();
            }
            if (dtDemandLinks != null)
            {
                dtDemandLinks.Dispose();
            }

            if (queryRequirement != null)
            {
                queryRequirement.Dispose();
            }
            if (queryDslOperation != null)
            {
                queryDslOperation.Dispose();
            }
            if (queryPartLocation != null)
            {
                queryPartLocation.Dispose();
            }
            if (queryServiceDispLine != null)
            {
                queryServiceDispLine.Dispose();
            }
            if (queryPurcLineDel != null)
            {
                queryPurcLineDel.Dispose();
            }

            if (updaterInvRecDist != null)
            {
                updaterInvRecDist.Dispose();
            }
            if (updaterInvTrans1 != null)
            {
                updaterInvTrans1.Dispose();
            }
            if (updaterInvTrans2 != null)
            {
                updaterInvTrans2.Dispose();
            }
            if (updaterPurcOrderLine != null)
            {
                updaterPurcOrderLine.Dispose();
            }
            if (updaterPurcLineDel != null)
            {
                updaterPurcLineDel.Dispose();
            }
            if (updaterPurchaseOrder != null)
            {
                updaterPurchaseOrder.Dispose();
            }
            if (updaterReceiverLine != null)
            {
                updaterReceiverLine.Dispose();
            }
            if (updaterInvTransDist != null)
            {
                updaterInvTransDist.Dispose();
            }
            if (updaterServiceReturn != null)
            {
                updaterServiceReturn.Dispose();
            }
            if (updaterServiceRcvrDisp != null)
            {
                updaterServiceRcvrDisp.Dispose();
            }
            if (updaterReceiverLineDel != null)
            {
                updaterReceiverLineDel.Dispose();
            }
            if (updaterReceiver != null)
            {
                updaterReceiver.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Decides the entity. The first choice is the ENTITY_ID pulled through the SITE related
        /// table; the second is one loaded from the Site record named by SITE_ID. EntityID is
        /// assigned after applGlobal.Load and receives whatever was found, which can be empty when
        /// neither source gives a value.
        /// </summary>
        private void LoadApplicationGlobal(Bridevel.Data.DataRow dataRow)
        {
            // 1st choice, the enity id is specified
            string entityID = dataRow.ToString("SITE:ENTITY_ID");

            // 2nd choice determine the entity from the site id
            if (entityID.Length == 0 && dataRow.IsNotNull("SITE_ID"))
            {
                using (Bridevel.Vmfg.Shared.Site site = new Vmfg.Shared.Site(this.DatabaseInstanceName))
                {
                    site.Load(dataRow.ToString("SITE_ID"));
                    if (site.Row != null)
                    {
                        entityID = site.Row.ToString("ENTITY_ID");
                    }
                }
            }

            applGlobal.Load();
            applGlobal.EntityID = entityID;
        }

        /// <summary>
        /// This is the workhouse method for the Transaction
        /// </summary>
        /// <param name="dataSet">The Dataset that is passed on save to a Transaction</param>
        private void Transact(Bridevel.Data.DataSet dataSet)
        {
            // support multiple return purchase orders
            foreach (Bridevel.Data.DataRow inputRow in dataSet.Tables[0].Select(null, "PURC_ORDER_ID ASC"))
            {
                // Header rows come in ascending PURC_ORDER_ID order from the Select above. Each
                // Return call replaces the per-order fields (order data, flags, demand links,
                // receiver line counter) before the next order starts.
                traceTable = (Bridevel.Data.DataTable)dataSet.Tables["TRACE"];
                this.Return(inputRow);
            }
        }

        /// <summary>
        /// Writes INV_TRANS_CURR rows for one outbound inventory transaction: one for the order's
        /// non-tracking currency and one per tracking currency of the entity. Each row converts the
        /// four costs by the newest buy rate on or before the receipt date. Nothing is written for
        /// dataspaces older than 7.1.0, for orders without an entity, or when the order currency
        /// equals the system currency. Costs arrive unrounded and are rounded to two places after
        /// conversion.
        /// </summary>
        private void SaveInvTransCurr(Bridevel.Data.DataRow receiverLineRow, Bridevel.Data.DataRow purcOrderLineRow, string receiverID, int receiverLineNo,
                                      int invTransID, decimal actMatCost, decimal actLabCost, decimal actBurCost, decimal actSerCost)
        {
            // 7.1 and later has multi-currency
            if (CompareDataspaceVersions(this.applGlobal.DataspaceVersion, "7.1.0") < 0)
            {
                return;
            }

            // The parent row reached through the PURC_ORDER_LINE relation is the order header,
            // which holds ENTITY_ID and CURRENCY_ID.
            Bridevel.Data.DataRow purcOrderRow = (Bridevel.Data.DataRow)purcOrderLineRow.GetParentRow("PURC_ORDER_LINE");
            string entityID = purcOrderRow.ToString("ENTITY_ID");
            // shouldn't happen, but return if no entity
            if (entityID.Length == 0)
            {
                return;
            }
            // This change stays on the shared applGlobal, so later lines and the average costing
            // after commit see this order's entity.
            this.applGlobal.EntityID = entityID;
            string sysCurr = this.applGlobal.SystemCurrencyID;
            string custCurr = purcOrderRow.ToString("CURRENCY_ID");
            // shouldn't happen, but also protect against multi-currency only
            if (sysCurr == custCurr)
            {
                return;
            }

            // get trackable and non-trackable currencies along with their exchange rates
            Bridevel.Data.DataSet set = new Bridevel.Data.DataSet();
            Bridevel.Data.DataTable tblCurrencyTracking = null;
            Bridevel.Data.DataTable tblCurrencyNonTracking = null;

            using (Bridevel.Data.Query query = this.NewQuery())
            {
                // Rows come newest first. The CONVERTED_* columns are selected from SELL_RATE only
                // so that the table has those columns; their values are overwritten before the
                // insert.
                query.Prepare(
                    "select CE.CURRENCY_ID as CURRENCY_ID, CEX.BUY_RATE AS BUY_RATE, CEX.SELL_RATE AS SELL_RATE, " +
                    "  CEX.SELL_RATE AS CONVERTED_MAT_AMT, CEX.SELL_RATE AS CONVERTED_LAB_AMT, CEX.SELL_RATE AS CONVERTED_BUR_AMT, CEX.SELL_RATE AS CONVERTED_SER_AMT, " +
                    " CEX.EFFECTIVE_DATE AS EFFECTIVE_DATE " +
                    " from VMFG.CURRENCY_ENTITY CE " +
                    " left outer join VMFG.CURRENCY_EXCHANGE CEX " +
                    " ON CE.CURRENCY_ID = CEX.CURRENCY_ID and Ce.ENTITY_ID = CEX.ENTITY_ID " +
                    " where TRACKING_CURRENCY = 'N' and CE.CURRENCY_ID = ? and CE.ENTITY_ID = ? and " +
                    " CEX.EFFECTIVE_DATE <= ? " +
                    " ORDER BY CEX.EFFECTIVE_DATE DESC");
                query.Parameters[0] = custCurr;
                query.Parameters[1] = purcOrderRow["ENTITY_ID"];
                // The date of an earlier positive receipt for this order line, or today when none
                // is found; see GetReceiptDate.
                query.Parameters[2] = this.GetReceiptDate(purcOrderLineRow, receiverLineRow);

                query.FillDataSet(set, "CURRENCY_NON_TRACKING");

                if (set.Tables.Contains("CURRENCY_NON_TRACKING") && set.Tables["CURRENCY_NON_TRACKING"].Rows.Count > 0)
                {
                    // Clone copies only the schema, and ImportRow then keeps only the newest rate
                    // row.
                    tblCurrencyNonTracking = (Bridevel.Data.DataTable)set.Tables["CURRENCY_NON_TRACKING"].Clone();
                    tblCurrencyNonTracking.ImportRow(set.Tables["CURRENCY_NON_TRACKING"].Rows[0]);
                }
            }

            if (tblCurrencyNonTracking != null)
            {
                // The table holds at most one row. Example: material cost 100 and buy rate 1.25
                // give CONVERTED_MAT_AMT 125.00, and labour cost 40 gives 50.00.
                foreach (Bridevel.Data.DataRow nonTrackingRow in tblCurrencyNonTracking.Select("", "EFFECTIVE_DATE DESC"))
                {
                    decimal buyRate = nonTrackingRow.ToDecimal("BUY_RATE");
                    decimal convertedValue = (actMatCost * buyRate);
                    nonTrackingRow["CONVERTED_MAT_AMT"] = Bridevel.Math.MathExtensions.DecimalRound(convertedValue, 2);
                    convertedValue = actLabCost * buyRate;
                    nonTrackingRow["CONVERTED_LAB_AMT"] = Bridevel.Math.MathExtensions.DecimalRound(convertedValue, 2);
                    convertedValue = actBurCost * buyRate;
                    nonTrackingRow["CONVERTED_BUR_AMT"] = Bridevel.Math.MathExtensions.DecimalRound(convertedValue, 2);
                    convertedValue = actSerCost * buyRate;
                    nonTrackingRow["CONVERTED_SER_AMT"] = Bridevel.Math.MathExtensions.DecimalRound(convertedValue, 2);
                    break;
                }
                tblCurrencyNonTracking.AcceptChanges();
            }

            using (Bridevel.Data.Query query = this.NewQuery())
            {
                // Unlike the first query, this one has no currency filter. It returns every
                // tracking currency of the entity, grouped by currency, with the newest rate first
                // within each.
                query.Prepare(
                    " select CE.CURRENCY_ID as CURRENCY_ID, CEX.BUY_RATE AS BUY_RATE, CEX.SELL_RATE AS SELL_RATE, CEX.EFFECTIVE_DATE, " +
                    "  CEX.SELL_RATE AS CONVERTED_MAT_AMT, CEX.SELL_RATE AS CONVERTED_LAB_AMT, CEX.SELL_RATE AS CONVERTED_BUR_AMT, CEX.SELL_RATE AS CONVERTED_SER_AMT " +
                    " from VMFG.CURRENCY_ENTITY CE " +
                    " left outer join VMFG.CURRENCY_EXCHANGE CEX " +
                    " ON CE.CURRENCY_ID = CEX.CURRENCY_ID and CE.ENTITY_ID = CEX.ENTITY_ID " +
                    " where TRACKING_CURRENCY = 'Y' and CE.ENTITY_ID = ? and " +
                    "  CEX.EFFECTIVE_DATE <= ? " +
                    " order by CE.CURRENCY_ID, CEX.EFFECTIVE_DATE DESC");
                query.Parameters[0] = purcOrderRow["ENTITY_ID"];
                query.Parameters[1] = this.GetReceiptDate(purcOrderLineRow, receiverLineRow);

                query.FillDataSet(set, "CURRENCY_TRACKING");

                if (set.Tables.Contains("CURRENCY_TRACKING") && set.Tables["CURRENCY_TRACKING"].Rows.Count > 0)
                {
                    tblCurrencyTracking = (Bridevel.Data.DataTable)set.Tables["CURRENCY_TRACKING"].Clone();
                    // create the tracking table which includes only the first occurrence for each currency which is the current exchange rate
                    for (int ii = 0; ii < set.Tables["CURRENCY_TRACKING"].Rows.Count; ii++)
                    {
                        // Because rows are sorted by currency, a row is kept when it is the first
                        // row or when its currency differs from the previous row. Example: (C1
                        // newest), (C1 older), (C2 newest) keeps the first and third rows.
                        if (ii == 0)
                        {
                            tblCurrencyTracking.ImportRow(set.Tables["CURRENCY_TRACKING"].Rows[ii]);
                        }
                        else if (ii > 0 && set.Tables["CURRENCY_TRACKING"].Rows[ii - 1]["CURRENCY_ID"].ToString() != set.Tables["CURRENCY_TRACKING"].Rows[ii]["CURRENCY_ID"].ToString())
                        {
                            tblCurrencyTracking.ImportRow(set.Tables["CURRENCY_TRACKING"].Rows[ii]);
                        }
                    }
                    tblCurrencyTracking.AcceptChanges();
                }
            }

            if (tblCurrencyTracking != null)
            {
                // Every kept tracking currency gets its own converted amounts, rounded the same
                // way as the non-tracking row.
                foreach (Bridevel.Data.DataRow trackingRow in tblCurrencyTracking.Rows)
                {
                    decimal buyRate = trackingRow.ToDecimal("BUY_RATE");
                    decimal convertedValue = actMatCost * buyRate;
                    trackingRow["CONVERTED_MAT_AMT"] = Bridevel.Math.MathExtensions.DecimalRound(convertedValue, 2);
                    convertedValue = actLabCost * buyRate;
                    trackingRow["CONVERTED_LAB_AMT"] = Bridevel.Math.MathExtensions.DecimalRound(convertedValue, 2);
                    convertedValue = actBurCost * buyRate;
                    trackingRow["CONVERTED_BUR_AMT"] = Bridevel.Math.MathExtensions.DecimalRound(convertedValue, 2);
                    convertedValue = actSerCost * buyRate;
                    trackingRow["CONVERTED_SER_AMT"] = Bridevel.Math.MathExtensions.DecimalRound(convertedValue, 2);
                }
                tblCurrencyTracking.AcceptChanges();
            }

            // Unlike the shared updaters, this one is prepared per call and disposed by the using
            // block. All rows share the transaction ID; only the currency, converted costs and
            // rates differ.
            using (Bridevel.Data.Updater updater = this.NewUpdater("INV_TRANS_CURR"))
            {
                updater.Prepare(
                    "insert into INV_TRANS_CURR " +
                    " (TRANSACTION_ID, CURRENCY_ID, ACT_MATERIAL_COST, ACT_LABOR_COST, ACT_BURDEN_COST, ACT_SERVICE_COST, SELL_RATE, BUY_RATE) ");
                if (tblCurrencyNonTracking != null)
                {
                    foreach (Bridevel.Data.DataRow nonTrackingRow in tblCurrencyNonTracking.Select("", "EFFECTIVE_DATE DESC"))
                    {
                        // first row should be the latest exchange effective date and the exchange to use
                        updater.Parameters[0] = invTransID;
                        updater.Parameters[1] = nonTrackingRow["CURRENCY_ID"];
                        updater.Parameters[2] = nonTrackingRow["CONVERTED_MAT_AMT"];
                        updater.Parameters[3] = nonTrackingRow["CONVERTED_LAB_AMT"];
                        updater.Parameters[4] = nonTrackingRow["CONVERTED_BUR_AMT"];
                        updater.Parameters[5] = nonTrackingRow["CONVERTED_SER_AMT"];
                        updater.Parameters[6] = nonTrackingRow["SELL_RATE"];
                        updater.Parameters[7] = nonTrackingRow["BUY_RATE"];
                        updater.Execute();
                        break;
                    }
                }

                if (tblCurrencyTracking != null)
                {
                    // One insert per tracking currency kept above.
                    foreach (Bridevel.Data.DataRow trackingRow in tblCurrencyTracking.Rows)
                    {
                        updater.Parameters[0] = invTransID;
                        updater.Parameters[1] = trackingRow["CURRENCY_ID"];
                        updater.Parameters[2] = trackingRow["CONVERTED_MAT_AMT"];
                        updater.Parameters[3] = trackingRow["CONVERTED_LAB_AMT"];
                        updater.Parameters[4] = trackingRow["CONVERTED_BUR_AMT"];
                        updater.Parameters[5] = trackingRow["CONVERTED_SER_AMT"];
                        updater.Parameters[6] = trackingRow["SELL_RATE"];
                        updater.Parameters[7] = trackingRow["BUY_RATE"];
                        updater.Execute();
                    }
                }
            }
        }

        /// <summary>
        /// Handles one header row. Return-all is refused for orders with delivery schedules or
        /// traced parts, because Populate removes any schedule and trace rows and builds only plain
        /// return lines.
        /// </summary>
        private void Return(Bridevel.Data.DataRow inputRow)
        {
            LoadPurchaseOrder(inputRow);

            orderHasDelSched = OrderHasDelSchedule();
            orderHasTracedParts = OrderHasTracedParts();

            if (inputRow.ToBoolean("RETURN_ALL"))
            {
                if (orderHasDelSched == true)
                {
                    throw new Bridevel.DataLogic.UserException(this,
                    "ReturnPOHasDelSchedRecvAllNotAllowed", inputRow.ToString("PURC_ORDER_ID"));
                }
                if (orderHasTracedParts == true)
                {
                    throw new Bridevel.DataLogic.UserException(this,
                    "ReturnPOHasTraceRecvAllNotAllowed", inputRow.ToString("PURC_ORDER_ID"));
                }
                this.Populate(inputRow);
            }
            else
            {
                this.Validate(inputRow);
            }

            // Runs after Populate or Validate because GetDemandLinks reads the STOCK_QTY they set.
            // It runs before SaveReturn because SaveReturnTrans reads dsDemandLinks.
            PopulateDSLLinks(inputRow);
            this.SaveReturn(inputRow);
        }

        /// <summary>
        /// True when the loaded order has any PURC_LINE_DEL rows at all; OrderLineHasDelSched
        /// answers the same question for a single line.
        /// </summary>
        private bool OrderHasDelSchedule()
        {
            if (((DataTable)purcOrderDataSet.Tables["PURC_LINE_DEL"]).Rows.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True as soon as one order line with a part has a TRACE_PROFILE row with APPLY_TO_REC 'Y'
        /// for the line's site. The loop stops checking after the first hit, and lines without a
        /// part are skipped.
        /// </summary>
        private bool OrderHasTracedParts()
        {
            Boolean bTraceParts = false;
            Bridevel.Data.Query query = NewQuery();

            query.Prepare("select PART_ID from VMFG.TRACE_PROFILE where PART_ID = ? and APPLY_TO_REC = 'Y' and SITE_ID = ? ");

            foreach (Bridevel.Data.DataRow purcOrderLineRow in purcOrderDataSet.Tables["PURC_ORDER_LINE"].Rows)
            {
                if (bTraceParts == true)
                {
                    break;
                }
                if (purcOrderLineRow.IsNull("VMFG:PART:ID") == false)
                {
                    query.Parameters[0] = purcOrderLineRow["VMFG:PART:ID"];
                    query.Parameters[1] = purcOrderLineRow["SITE_ID"];
                    query.Execute();
                    bTraceParts = query.Read();
                }
            }
            query.CloseReader();
            return bTraceParts;
        }

        /// <summary>
        /// Builds dsDemandLinks for the current order. A line that has delivery schedules gets PD
        /// links, looked up per DEL_SCHED_LINE row; any other line gets PO links for the whole
        /// line. Each result is copied under its own table name, so SaveReturnTrans can find the
        /// links for a given order line.
        /// </summary>
        private void PopulateDSLLinks(Bridevel.Data.DataRow inputRow)
        {
            this.dsDemandLinks = new Bridevel.Data.DataSet();
            dtDemandLinks = new Bridevel.Data.DataTable();

            String orderLineKey = "";
            foreach (Bridevel.Data.DataRow returnLineRow in inputRow.GetChildRows("RETURN_LINE"))
            {
                orderLineKey = returnLineRow.ToString("PURC_ORDER_ID") + "_" + returnLineRow["PURC_ORDER_LINE_NO"];
                if (orderHasDelSched == true && OrderLineHasDelSched(returnLineRow))
                {
                    Bridevel.Data.DataTable delSchedDemandLinks = null;
                    foreach (Bridevel.Data.DataRow returnLineDelSchedRow in  returnLineRow.GetChildRows("DEL_SCHED_LINE"))
                    {
                        // For a line with delivery schedules, lookups are made per schedule line.
                        // The results are merged, so the copy below holds the links of every
                        // schedule line.
                        Bridevel.Data.DataTable schedLineLinks = GetDemandLinks(returnLineDelSchedRow, "PD");
                        if (delSchedDemandLinks == null)
                        {
                            delSchedDemandLinks = (Bridevel.Data.DataTable)schedLineLinks.Copy();
                        }
                        else
                        {
                            delSchedDemandLinks.Merge(schedLineLinks);
                        }
                    }
                    if (delSchedDemandLinks != null)
                    {
                        dtDemandLinks = delSchedDemandLinks;
                    }
                }
                else
                {
                    dtDemandLinks = GetDemandLinks(returnLineRow, "PO");
                }


                // if orders have been returned partially, we need to clone the dtDemandLinks;
                // keeping its original values, we need one set of records for each purchase order
                // line.
                Bridevel.Data.DataTable copyOfDtDemandLinks = new Bridevel.Data.DataTable();
                copyOfDtDemandLinks = (Bridevel.Data.DataTable)dtDemandLinks.Copy();
                copyOfDtDemandLinks.TableName = orderLineKey;
                // SaveReturnTrans matches these two properties against the order ID and line
                // number rather than parsing the table name.
                copyOfDtDemandLinks.ExtendedProperties.Add("PURC_ORDER_ID", returnLineRow.ToString("PURC_ORDER_ID"));
                copyOfDtDemandLinks.ExtendedProperties.Add("LINE_NO", returnLineRow["PURC_ORDER_LINE_NO"].ToString());
                dsDemandLinks.Tables.Add(copyOfDtDemandLinks);

            }

        }
        /// <summary>
        /// Runs the shared GetDemandLinks component for one row: either a return line with supply
        /// type PO, or a schedule row with PD, which also sends the schedule line number as
        /// SUPPLY_NO. The quantity is the row's STOCK_QTY negated, so 5 becomes -5. The result is
        /// the component's DEMAND_LINKS_RESULT table, whose QTY_TO_BE_ISSUED, DEMAND_TYPE and
        /// DEMAND_* key columns SaveReturnTrans uses.
        /// </summary>
        private Bridevel.Data.DataTable GetDemandLinks(Bridevel.Data.DataRow inputRow, string supplyType)
        {
            // Retrieve linked demands
            Bridevel.Vmfg.Shared.GetDemandLinks getDemandLinks = new Bridevel.Vmfg.Shared.GetDemandLinks(this.DatabaseInstanceName);
            getDemandLinks.Prepare();
            Bridevel.Data.DataRow newGetDemandLinksRow = getDemandLinks.NewInputRow(1);
            newGetDemandLinksRow["TRANSACTION_QTY"] = inputRow.ToDecimal("STOCK_QTY") * -1;
            if (supplyType.Equals("PD"))
            {
                newGetDemandLinksRow["SUPPLY_TYPE"] = supplyType;
                newGetDemandLinksRow["SUPPLY_BASE_ID"] = inputRow["PURC_ORDER_ID"];
                newGetDemandLinksRow["SUPPLY_SEQ_NO"] = inputRow["PURC_ORDER_LINE_NO"];
                newGetDemandLinksRow["SUPPLY_NO"] = inputRow["DEL_SCHED_LINE_NO"];
            }
            else
            {
                newGetDemandLinksRow["SUPPLY_TYPE"] = supplyType;
                newGetDemandLinksRow["SUPPLY_BASE_ID"] = inputRow["PURC_ORDER_ID"];
                newGetDemandLinksRow["SUPPLY_SEQ_NO"] = inputRow["PURC_ORDER_LINE_NO"];
            }
            getDemandLinks.Execute();
            return (Bridevel.Data.DataTable)getDemandLinks.Tables["DEMAND_LINKS_RESULT"];
        }

        /// <summary>
        /// Replaces the order fields for the next header row. Throws PurcOrderNotFound when the
        /// first table of the loaded DataSet is empty.
        /// </summary>
        private void LoadPurchaseOrder(Bridevel.Data.DataRow inputRow)
        {
            purchaseOrder = new PurchaseOrder(this.DatabaseInstanceName);
            purchaseOrder.Load(inputRow.ToString("PURC_ORDER_ID"));
            purcOrderDataSet = purchaseOrder.DataSet;
            if (purcOrderDataSet.Tables[0].Rows.Count == 0)
            {
                throw new Bridevel.DataLogic.UserException(this, "PurcOrderNotFound", inputRow.ToString("PURC_ORDER_ID"));
            }
        }

        /// <summary>
        /// Used only for RETURN_ALL. Every order line with a positive TOTAL_USR_RECD_QTY becomes a
        /// return line for that amount; lines with nothing received are skipped.
        /// </summary>
        private void Populate(Bridevel.Data.DataRow inputRow)
        {
            DataTable returnLineTable = (DataTable)inputRow.Table.DataSet.Tables["RETURN_LINE"];
            // Return-all throws away any lines, schedule rows and trace rows the caller sent for
            // this order. One line is then rebuilt per order line from its received quantity.
            foreach (Bridevel.Data.DataRow oldReturnLineRow in inputRow.GetChildRows("RETURN_LINE"))
            {
                // GetChildRows returns an array, so removing rows during the loop leaves the
                // iteration intact. Children are removed before their parent line.
                foreach (DataRow childRow in oldReturnLineRow.GetChildRows("DEL_SCHED_LINE"))
                {
                    childRow.Table.Rows.Remove(childRow);
                }
                foreach (DataRow childRow in oldReturnLineRow.GetChildRows("TRACE"))
                {
                    childRow.Table.Rows.Remove(childRow);
                }
                returnLineTable.Rows.Remove(oldReturnLineRow);
            }

            Decimal returnQtyUserQty = 0.0M;
            int lineNo = 0;
            foreach (Bridevel.Data.DataRow purcOrderLineRow in purcOrderDataSet.Tables["PURC_ORDER_LINE"].Rows)
            {
                purcOrderLineRow.ToDecimal("USER_ORDER_QTY");
                returnQtyUserQty = purcOrderLineRow.ToDecimal("TOTAL_USR_RECD_QTY");
                purcOrderLineRow.ToString("LINE_STATUS");

                lineNo = purcOrderLineRow.ToInt32("LINE_NO");

                // The new line starts with USER_QTY and STOCK_QTY both equal to the received user
                // quantity of the order line.
                if (returnQtyUserQty > 0)
                {
                    Bridevel.Data.DataRow newReturnLineRow = (Bridevel.Data.DataRow)returnLineTable.NewRow();
                    newReturnLineRow["PURC_ORDER_ID"] = inputRow["PURC_ORDER_ID"];
                    newReturnLineRow["PURC_ORDER_LINE_NO"] = lineNo;
                    newReturnLineRow["USER_QTY"] = returnQtyUserQty;
                    newReturnLineRow["STOCK_QTY"] = newReturnLineRow["USER_QTY"];

                    // Handle dimension parts
                    if (purcOrderLineRow.ToString("VMFG:PART:PIECE_TRACKED").Equals("Y"))
                    {
                        // Piece-tracked lines replace the quantity with pieces times dimensions. A
                        // missing dimension counts as 1 and is left null on the new line. Example:
                        // 4 pieces, length 2.5, no width, height 2 give USER_QTY 20.
                        decimal length = 1.0M;
                        decimal width = 1.0M;
                        decimal height = 1.0M;
                        newReturnLineRow["LENGTH"] = DBNull.Value;
                        newReturnLineRow["WIDTH"] = DBNull.Value;
                        newReturnLineRow["HEIGHT"] = DBNull.Value;
                        int pieceCount = purcOrderLineRow.ToInt32("PIECE_COUNT");
                        if (!purcOrderLineRow.IsNull("LENGTH"))
                        {
                            length = purcOrderLineRow.ToDecimal("LENGTH");
                            newReturnLineRow["LENGTH"] = length;
                        }
                        if (!purcOrderLineRow.IsNull("WIDTH"))
                        {
                            width = purcOrderLineRow.ToDecimal("WIDTH");
                            newReturnLineRow["WIDTH"] = width;
                        }
                        if (!purcOrderLineRow.IsNull("HEIGHT"))
                        {
                            height = purcOrderLineRow.ToDecimal("HEIGHT");
                            newReturnLineRow["HEIGHT"] = height;
                        }
                        decimal qty = pieceCount * length * width * height;
                        newReturnLineRow["PIECE_COUNT"] = pieceCount;
                        newReturnLineRow["USER_QTY"] = qty;
                        newReturnLineRow["STOCK_QTY"] = newReturnLineRow["USER_QTY"];

                    }

                    // Convert the nominal qty (delta qty taken out in trans save) to stock um
                    if (!purcOrderLineRow.IsNull("VMFG:PART:ID"))
                    {
                        string toUM = purcOrderLineRow.ToString("VMFG:PART:STOCK_UM");
                        string fromUM = purcOrderLineRow.ToString("PURCHASE_UM");

                        // The conversion takes the received user quantity, and its result becomes
                        // STOCK_QTY only when the purchase and stock units differ. SaveReturn
                        // later recomputes STOCK_QTY from USER_QTY through ConvertUM in any case.
                        if (fromUM.Equals(toUM) == false)
                        {
                            Decimal stockQty = 0.0M;
                            Bridevel.Vmfg.Shared.UnitofMeasureConversion unitofMeasureConv = new Bridevel.Vmfg.Shared.UnitofMeasureConversion(this.DatabaseInstanceName);
                            unitofMeasureConv.Prepare();
                            Bridevel.Data.DataRow newUnitofMeasureConvRow = unitofMeasureConv.NewInputRow(1);
                            newUnitofMeasureConvRow["PART_ID"] = purcOrderLineRow.ToString("VMFG:PART:ID");
                            newUnitofMeasureConvRow["FROM_UM"] = fromUM;
                            newUnitofMeasureConvRow["TO_UM"] = toUM;
                            newUnitofMeasureConvRow["FROM_QTY"] = returnQtyUserQty;

                            unitofMeasureConv.Execute();

                            stockQty = ((Bridevel.Data.DataRow)((DataTable)unitofMeasureConv.Tables["CONVERT_UM_RESULT"]).Rows[0]).ToDecimal("TO_QTY");
                            newReturnLineRow["STOCK_QTY"] = stockQty;
                        }
                    }

                    // Adding the row attaches the line to the header through PURC_ORDER_ID, so
                    // later GetChildRows calls on inputRow find it.
                    returnLineTable.Rows.Add(newReturnLineRow);
                }
            }
        }

        /// <summary>
        /// Checks and completes caller-supplied lines. For an order with traced parts, it only
        /// requires at least one TRACE row somewhere among the order's lines, not one on each line.
        /// </summary>
        private void Validate(Bridevel.Data.DataRow inputRow)
        {
            Boolean hasReturnQty = false;
            if (orderHasTracedParts == true)
            {
                foreach (Bridevel.Data.DataRow returnLineRow in inputRow.GetChildRows("RETURN_LINE"))
                {
                    if (returnLineRow.GetChildRows("TRACE").Length != 0)
                    {
                        hasReturnQty = true;
                    }
                }
                if (hasReturnQty == false)
                {
                    throw new Bridevel.DataLogic.UserException(this, "TraceReqdForThisTrans");
                }
            }
            foreach (Bridevel.Data.DataRow returnLineRow in inputRow.GetChildRows("RETURN_LINE"))
            {
                decimal length = 1.0M;
                decimal width = 1.0M;
                decimal height = 1.0M;
                Boolean isPieceTracked = false;
                int purcOrderLineNo = returnLineRow.ToInt32("PURC_ORDER_LINE_NO");
                string filter = "LINE_NO = " + purcOrderLineNo;
                DataRow[] purcOrderLineRows = purcOrderDataSet.Tables["PURC_ORDER_LINE"].Select(filter);
                if (purcOrderLineRows.Length == 0)
                {
                    throw new Bridevel.DataLogic.UserException(this, "PurcOrderLineNotFound", inputRow.ToString("PURC_ORDER_ID") + "/" + purcOrderLineNo);
                }
                Bridevel.Data.DataRow purcOrderLineRow = (Bridevel.Data.DataRow)purcOrderLineRows[0];

                // Dimenion handling
                if (purcOrderLineRow.IsNull("PART_ID") == false && purcOrderLineRow.ToString("VMFG:PART:PIECE_TRACKED").Equals("Y")
                    && purcOrderLineRow.ToString("VMFG:PART:LENGTH_REQD").Equals("Y"))
                {
                    if (returnLineRow.IsNull("LENGTH"))
                    {
                        throw new Bridevel.DataLogic.UserException(this, "LengthRequired");
                    }
                    length = returnLineRow.ToDecimal("LENGTH");

                    if (returnLineRow.IsNull("WIDTH"))
                    {
                        throw new Bridevel.DataLogic.UserException(this, "WidthRequired");
                    }
                    width = returnLineRow.ToDecimal("WIDTH");

                    if (returnLineRow.IsNull("HEIGHT"))
                    {
                        throw new Bridevel.DataLogic.UserException(this, "HeightRequired");
                    }
                    height = returnLineRow.ToDecimal("HEIGHT");
                    isPieceTracked = true;
                    // Nominal qty, delta qty taken out in trans save
                    returnLineRow["USER_QTY"] = length * width * height * returnLineRow.ToInt32("PIECE_COUNT");
                }

                // A line with schedule rows is rebuilt from them. If the order line has schedules
                // but the return line has no schedule rows, PurcOrderDelSchedLineReqd is raised.
                // Lines without schedules simply convert USER_QTY to STOCK_QTY.
                if (orderHasDelSched == true)
                {
                    if (OrderLineHasDelSched(returnLineRow))
                    {
                        bool hasStockQty = false;
                        decimal totalReturnQtyUnitQty = 0;
                        decimal totalReturnQtyStockQty = 0;
                        int pieceCount = 0;
                        foreach (Bridevel.Data.DataRow returnLineDelSchedRow in returnLineRow.GetChildRows("DEL_SCHED_LINE"))
                        {
                            hasStockQty = true;
                            if (isPieceTracked == true && returnLineDelSchedRow.IsNull("PIECE_COUNT"))
                            {
                                throw new Bridevel.DataLogic.UserException(this, "PieceCountReqd");
                            }

                            // Example with dimensions 2 × 1 × 1: schedule rows with 2 and 3 pieces
                            // get USER_QTY 4 and 6, and the line ends with PIECE_COUNT 5 and
                            // USER_QTY 10.
                            if (isPieceTracked == true)
                            {
                                pieceCount = pieceCount + returnLineDelSchedRow.ToInt32("PIECE_COUNT");
                                returnLineDelSchedRow["USER_QTY"] = returnLineDelSchedRow.ToInt32("PIECE_COUNT") * length * width * height;
                                returnLineDelSchedRow["STOCK_QTY"] = ConvertUM(purcOrderLineRow, returnLineDelSchedRow.ToDecimal("USER_QTY"));
                            }
                            else
                            {
                                // Plain quantities are summed as given: schedule rows with 4 and 6
                                // give a line USER_QTY of 10. Each row gets its own converted
                                // STOCK_QTY.
                                totalReturnQtyUnitQty = totalReturnQtyUnitQty + returnLineDelSchedRow.ToDecimal("USER_QTY");
                                returnLineDelSchedRow["STOCK_QTY"] = ConvertUM(purcOrderLineRow, returnLineDelSchedRow.ToDecimal("USER_QTY"));
                                totalReturnQtyStockQty = totalReturnQtyStockQty + returnLineDelSchedRow.ToDecimal("STOCK_QTY");
                            }

                        }

                        if (hasStockQty == false)
                        {
                            throw new Bridevel.DataLogic.UserException(this,
                                "PurcOrderDelSchedLineReqd", returnLineRow.ToString("PURC_ORDER_ID"), returnLineRow.ToString("PURC_ORDER_LINE_NO"));
                        }
                        // The line's STOCK_QTY comes from converting its total USER_QTY, not from
                        // adding up the rows' STOCK_QTY values.
                        if (isPieceTracked == true)
                        {
                            returnLineRow["PIECE_COUNT"] = pieceCount;
                            returnLineRow["USER_QTY"] = pieceCount * length * width * height;
                            returnLineRow["STOCK_QTY"] = ConvertUM(purcOrderLineRow, returnLineRow.ToDecimal("USER_QTY"));
                        }
                        else
                        {
                            returnLineRow["USER_QTY"] = totalReturnQtyUnitQty;
                            returnLineRow["STOCK_QTY"] = ConvertUM(purcOrderLineRow, returnLineRow.ToDecimal("USER_QTY"));
                        }
                    }
                    else
                    {
                        returnLineRow["STOCK_QTY"] = ConvertUM(purcOrderLineRow, returnLineRow.ToDecimal("USER_QTY"));
                    }
                }
                else
                {
                    returnLineRow["STOCK_QTY"] = ConvertUM(purcOrderLineRow, returnLineRow.ToDecimal("USER_QTY"));
                }


                Decimal returnQtyUnitQty = returnLineRow.ToDecimal("USER_QTY");
                Decimal totalOrderQtyUnitQty = Convert.ToDecimal(purcOrderLineRows[0]["TOTAL_RECEIVED_QTY"].ToString());
                String line_status = (String)purcOrderLineRows[0]["LINE_STATUS"].ToString();

            }
        }

        /// <summary>
        /// Converts a purchase-unit quantity to the part's stock unit. The input comes back
        /// unchanged for lines without a part, or when both units match. Otherwise the
        /// UnitofMeasureConversion component is run and the TO_QTY of its first result row is
        /// returned.
        /// </summary>
        private decimal ConvertUM(Bridevel.Data.DataRow purcOrderLineRow, decimal fromQty)
        {
            decimal toQty = fromQty;
            if (!purcOrderLineRow.IsNull("VMFG:PART:ID"))
            {
                string toUM = purcOrderLineRow.ToString("VMFG:PART:STOCK_UM");
                string fromUM = purcOrderLineRow.ToString("PURCHASE_UM");

                if (fromUM.Equals(toUM) == false)
                {
                    Bridevel.Vmfg.Shared.UnitofMeasureConversion unitofMeasureConv = new Bridevel.Vmfg.Shared.UnitofMeasureConversion(this.DatabaseInstanceName);
                    unitofMeasureConv.Prepare();
                    Bridevel.Data.DataRow newUnitofMeasureConvRow = unitofMeasureConv.NewInputRow(1);
                    newUnitofMeasureConvRow["PART_ID"] = purcOrderLineRow.ToString("VMFG:PART:ID");
                    newUnitofMeasureConvRow["FROM_UM"] = fromUM;
                    newUnitofMeasureConvRow["TO_UM"] = toUM;
                    newUnitofMeasureConvRow["FROM_QTY"] = fromQty;

                    unitofMeasureConv.Execute();

                    toQty = ((Bridevel.Data.DataRow)((DataTable)unitofMeasureConv.Tables["CONVERT_UM_RESULT"]).Rows[0]).ToDecimal("TO_QTY");
                }
            }
            return toQty;
        }

        /// <summary>
        /// True when PURC_LINE_DEL has any row with this row's PURC_ORDER_LINE_NO.
        /// </summary>
        private bool OrderLineHasDelSched(Bridevel.Data.DataRow dataRow)
        {
            string purcOrderLineNo = dataRow.ToString("PURC_ORDER_LINE_NO");
            if (purcOrderDataSet.Tables["PURC_LINE_DEL"].Select("PURC_ORDER_LINE_NO = " + purcOrderLineNo).Length != 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes everything for one order. First the RECEIVER row; then, per return line, the
        /// inventory or service transactions, the RECEIVER_LINE and its schedule rows; and finally
        /// the order status when reopening is asked for.
        /// </summary>
        private void SaveReturn(Bridevel.Data.DataRow headerRow)
        {
            String receiverID = headerRow.ToString("RECEIVER_ID");
            String purcOrderID = headerRow.ToString("PURC_ORDER_ID");
            // Each reopen flag defaults to true and only an explicit false turns it off, so a null
            // column still reopens.
            Boolean reopenPurcOrder = true;
            if (headerRow.IsNull("REOPEN_ORDER") == false)
            {
                if (headerRow.ToBoolean("REOPEN_ORDER") == false)
                {
                    reopenPurcOrder = false;
                }
            }
            Boolean reopenReqs = true;
            if (headerRow.IsNull("REOPEN_LINKED_REQS") == false)
            {
                if (headerRow.ToBoolean("REOPEN_LINKED_REQS") == false)
                {
                    reopenReqs = false;
                }
            }
            Boolean reopenOps = true;
            if (headerRow.IsNull("REOPEN_LINKED_OPS") == false)
            {
                if (headerRow.ToBoolean("REOPEN_LINKED_OPS") == false)
                {
                    reopenOps = false;
                }
            }
            string filter = "ID = '" + purcOrderID + "'";
            DataRow[] purcOrderRows = purcOrderDataSet.Tables["PURCHASE_ORDER"].Select(filter);
            Bridevel.Data.DataRow purcOrderRow = (Bridevel.Data.DataRow)purcOrderRows[0];
            purcOrderRow.ToString("VENDOR_ID");
            Bridevel.Data.DataRow purcOrderLineRow;
            string purcOrderLineNo = "";

            // get the siteID and user id from the return transaction record if it exists
            // if not, get the siteID from the purchase order
            // and get the userId from the dataspace instance login
            string siteId = string.IsNullOrWhiteSpace(headerRow.ToString("SITE_ID"))
                ? purcOrderRow.ToString("SITE_ID") : headerRow.ToString("SITE_ID");
            // When the header has no user, the login user is written back into the header row, so
            // the saved DataSet shows who made the return.
            userID = headerRow.ToString("USER_ID");
            if (userID.Length == 0)
            {
                userID = instance.UserID;
                headerRow["USER_ID"] = userID;
            }

            // A null TRANSACTION_DATE leaves the field unchanged.
            if (headerRow.IsNull("TRANSACTION_DATE") == false)
            {
                transactionDate = headerRow.ToDateTime("TRANSACTION_DATE");
            }

            // Reset for each line below: true for lines without SERVICE_ID, which go through
            // SaveReturnTrans, and false for service lines.
            bool hasReceipts = true;
            Decimal totalReturnQtyUserQty = 0.0M;
            if (receiverID.Length == 0)
            {
                // Generate a recieverID
                // first get site id
                // then get get next number and advance it
                // since GET_NEXT_NUMBER only returns exceptions if fatal situations like can't find RECEIVER tblKeyData record, we need to
                // test after saving the RECEIVER record for duplicate number use
                short num_digits;
                string prefix;
                string suffix;
                int nextnum;
                bool zero_pad;
                bool keepLooking = true;

                // Each pass takes and advances the next receiver number for the site. The loop
                // ends at the first number that has no RECEIVER row.
                while (keepLooking == true)
                {
                    receiverID = Bridevel.Data.Dbms.GetNextNumberAndAdvance(DatabaseInstanceName, "VMFG", "RECEIVER", "ID", "GENERAL",siteId, out prefix, out suffix, out nextnum, out zero_pad, out num_digits);
                    Bridevel.Data.Query query = this.NewQuery();
                    query.Prepare("select ID from VMFG.RECEIVER where ID = ? ");
                    query.Parameters[0] = receiverID;
                    query.Execute();
                    keepLooking = query.Read();
                    query.CloseReader();
                }
                // The generated ID is written back to the header row, so the caller can read it
                // after the save.
                headerRow["RECEIVER_ID"] = receiverID;
            }
            // The received date is transactionDate, MARKED_FOR_PURGE is 'N' and SHIP_REASON_CD is
            // null.
            updaterReceiver.Parameters[0] = receiverID;
            updaterReceiver.Parameters[1] = purcOrderID;
            updaterReceiver.Parameters[2] = transactionDate;
            updaterReceiver.Parameters[3] = userID;
            updaterReceiver.Parameters[4] = "N";
            updaterReceiver.Parameters[5] =  DBNull.Value;
            updaterReceiver.Parameters[6] = siteId;
            updaterReceiver.Execute(); //generating entry only in Receiver Table;

            receiverLineNo = 0;
            Decimal totalOrderQty = 0.0M;
            Decimal returnQtyUnitQty = 0.0M;
           
            // Return lines are matched to order lines by order ID and line number, and the first
            // match is used.
            foreach (Bridevel.Data.DataRow returnLineRow in headerRow.GetChildRows("RETURN_LINE"))
            {
                purcOrderLineNo = returnLineRow.ToString("PURC_ORDER_LINE_NO");
                string filter1 = "PURC_ORDER_ID = '" + purcOrderID + "' and LINE_NO = " + purcOrderLineNo;
                DataRow[] purcOrderLineRows = purcOrderDataSet.Tables["PURC_ORDER_LINE"].Select(filter1);
                purcOrderLineRow = (Bridevel.Data.DataRow)purcOrderLineRows[0];
                receiverLineNo = receiverLineNo + 1;
                // These fields carry the line's warehouse and location into SaveReturnTrans,
                // SetWarehouseLocation, PreparePieceTrack and SaveReturnLine. A blank value is
                // filled only inside SaveReturnTrans.
                this.warehouseID = returnLineRow.ToString("WAREHOUSE_ID");
                this.locationID = returnLineRow.ToString("LOCATION_ID");
                returnQtyUnitQty = returnLineRow.ToDecimal("USER_QTY");
                totalReturnQtyUserQty = totalReturnQtyUserQty + returnQtyUnitQty;
                totalOrderQty = totalOrderQty + purcOrderLineRow.ToDecimal("USER_ORDER_QTY");

                if (orderHasDelSched == true)
                {
                    OrderLineHasDelSched(returnLineRow);
                }
                if (purcOrderLineRow.IsNull("SERVICE_ID"))
                {
                    hasReceipts = true;
                }
                else
                {
                    hasReceipts = false;
                }

                // STOCK_QTY is recomputed here from USER_QTY for every line, overriding whatever
                // Populate or Validate stored, and the transactions below read this value.
                // Example: if the conversion turns 2 purchase units into 24 stock units, STOCK_QTY
                // becomes 24.
                returnLineRow["STOCK_QTY"] = ConvertUM(purcOrderLineRow, returnQtyUnitQty);

                int serviceTransID = 0;
                if (hasReceipts)
                {
                    // For goods, the returned ID is the outbound inventory transaction, or 0 when
                    // nothing was written. It becomes RECEIVER_LINE.TRANSACTION_ID; service lines
                    // leave it at 0.
                    serviceTransID = SaveReturnTrans(returnLineRow, purcOrderLineRow, receiverID, this.receiverLineNo, reopenReqs);
                }
                else
                {
                    SaveServiceTrans(returnLineRow, purcOrderLineRow, receiverID, this.receiverLineNo, reopenOps);
                }
                SaveReturnLine(returnLineRow, purcOrderLineRow, receiverID, this.receiverLineNo, serviceTransID);
                // Schedule rows are written after the receiver line, and both use the same
                // receiverLineNo.
                SaveReturnLineDelSched(returnLineRow, purcOrderLineRow, receiverID, this.receiverLineNo);
            }

            if (reopenPurcOrder)
            {
                SetPurchaseOrderStatus(purcOrderID);
            }
        }

        /// <summary>
        /// Inserts one RECEIVER_LINE for a return line. Quantities and piece count are negated, so
        /// STOCK_QTY 5 and USER_QTY 5 become RECEIVED_QTY -5 and USER_RECEIVED_QTY -5. Inspect
        /// quantity, freight and service transaction ID are 0, and HTS code and origin country are
        /// null. UNIT_PRICE is copied from an earlier positive receipt of the same order line, or 0
        /// when there is none.
        /// </summary>
        private void SaveReturnLine(Bridevel.Data.DataRow receiverLineRow, Bridevel.Data.DataRow purcOrderLineRow, string receiverID, int receiverLineNo,  int transID)
        {
            // added to get unit price from receiver line
            Bridevel.Data.DataSet dsReceiverLines = new Bridevel.Data.DataSet();
            updaterReceiverLine.Parameters[0] = receiverID;
            // Uses the receiverLineNo field, which SaveReturn keeps equal to the parameter of the
            // same name.
            updaterReceiverLine.Parameters[1] = this.receiverLineNo;
            updaterReceiverLine.Parameters[2] = purcOrderLineRow["PURC_ORDER_ID"];
            updaterReceiverLine.Parameters[3] = purcOrderLineRow["LINE_NO"];
            updaterReceiverLine.Parameters[4] = receiverLineRow.ToDecimal("STOCK_QTY") * -1;
            updaterReceiverLine.Parameters[5] = 0;
            updaterReceiverLine.Parameters[6] = receiverLineRow.ToDecimal("USER_QTY") * -1;
            updaterReceiverLine.Parameters[7] = 0;
            updaterReceiverLine.Parameters[8] = warehouseID;
            updaterReceiverLine.Parameters[9] = locationID;
            updaterReceiverLine.Parameters[10] = transID;
            updaterReceiverLine.Parameters[11] = 0;
            updaterReceiverLine.Parameters[12] = receiverLineRow.ToInt32("PIECE_COUNT") * -1;
            updaterReceiverLine.Parameters[13] = receiverLineRow["LENGTH"];
            updaterReceiverLine.Parameters[14] = receiverLineRow["WIDTH"];
            updaterReceiverLine.Parameters[15] = receiverLineRow["HEIGHT"];
            updaterReceiverLine.Parameters[16] = purcOrderLineRow["DIMENSIONS_UM"];
            // Save hts_code and orig_country_id to RECEIVER_LINE
            updaterReceiverLine.Parameters[17] =  DBNull.Value;
            updaterReceiverLine.Parameters[18] =  DBNull.Value;
            decimal unitPrice = 0.0M;
            using (Bridevel.Data.Query query = this.NewQuery())
            {
                // RECEIVED_QTY > 0 skips earlier return lines, whose quantities are negative. The
                // price is taken from the first row returned.
                query.Prepare(
                    "select " +
                    " UNIT_PRICE " +
                    " from VMFG.RECEIVER_LINE " +
                    " where PURC_ORDER_ID = ? and PURC_ORDER_LINE_NO = ? " +
                    " and RECEIVED_QTY > 0");

                query.Parameters[0] = purcOrderLineRow["PURC_ORDER_ID"];
                query.Parameters[1] = purcOrderLineRow["LINE_NO"];

                query.FillDataSet(dsReceiverLines, "RECEIPT");

                if (dsReceiverLines.Tables.Contains("RECEIPT") && dsReceiverLines.Tables["RECEIPT"].Rows.Count > 0)
                {
                    unitPrice = Convert.ToDecimal(dsReceiverLines.Tables["RECEIPT"].Rows[0]["UNIT_PRICE"]);
                }
            }

            // Unit Price
                updaterReceiverLine.Parameters[19] = unitPrice;

            this.updaterReceiverLine.Execute();
        }

        /// <summary>
        /// Sets the order status to 'R' with the prepared update. It is called once per order,
        /// after all its lines.
        /// </summary>
        private void SetPurchaseOrderStatus(string purcOrderID)
        {
            string statusFlag = "R";
            updaterPurchaseOrder.Parameters[0] = statusFlag;
            updaterPurchaseOrder.Parameters[1] = purcOrderID;
            updaterPurchaseOrder.Execute();
        }

        /// <summary>
        /// Writes the schedule part of a return line. For each DEL_SCHED_LINE row it finds the
        /// matching PURC_LINE_DEL row, raising PurcOrderLineDelSchedNotFound if there is none, and
        /// skips schedule lines with nothing received. Example: received 10, user received 10, and
        /// a return of 4 (stock 4) give a RECEIVER_LINE_DEL row of -4 and a schedule line updated
        /// to 6 and 6.
        /// </summary>
        private void SaveReturnLineDelSched(Bridevel.Data.DataRow receiverLineRow, Bridevel.Data.DataRow purcOrderLineRow, string receiverID, int receiverLineNo)
        {
            int returnLineDelSchedNo = 0;

            foreach (Bridevel.Data.DataRow returnLineDelSchedRow in receiverLineRow.GetChildRows("DEL_SCHED_LINE"))
            {
                int purcOrderLineNo = receiverLineRow.ToInt32("PURC_ORDER_LINE_NO");
                int purcDelSchedLineNo = returnLineDelSchedRow.ToInt32("DEL_SCHED_LINE_NO");
                string filter = "PURC_ORDER_LINE_NO = " + purcOrderLineNo + " and DEL_SCHED_LINE_NO = " + purcDelSchedLineNo;
                DataRow[] tableRows = purcOrderDataSet.Tables["PURC_LINE_DEL"].Select(filter);
                if (tableRows.Length == 0)
                {
                    throw new Bridevel.DataLogic.UserException(this,
                                       "PurcOrderLineDelSchedNotFound", receiverLineRow.ToString("PURC_ORDER_ID"), purcOrderLineNo.ToString(), purcDelSchedLineNo.ToString());
                }

                Bridevel.Data.DataRow purcOrderLineDelSchedRow = (Bridevel.Data.DataRow)tableRows[0];

                // The totals come from the order DataSet loaded at the start of Return, not from a
                // fresh read.
                decimal totalReceivedQtyUserQty = purcOrderLineDelSchedRow.ToDecimal("USER_RECEIVED_QTY");
                decimal totalReceivedQty = purcOrderLineDelSchedRow.ToDecimal("RECEIVED_QTY");

                if (totalReceivedQty > 0)
                {
                    updaterReceiverLineDel.Parameters[0] = receiverID;
                    updaterReceiverLineDel.Parameters[1] = receiverLineNo;
                    // The counter rises only when a row is written, so RECEIVER_LINE_DEL line
                    // numbers run 1, 2, 3 without gaps.
                    updaterReceiverLineDel.Parameters[2] = (returnLineDelSchedNo = returnLineDelSchedNo + 1);
                    updaterReceiverLineDel.Parameters[3] = purcOrderLineRow["PURC_ORDER_ID"];
                    updaterReceiverLineDel.Parameters[4] = purcOrderLineNo;
                    updaterReceiverLineDel.Parameters[5] = purcDelSchedLineNo;
                    updaterReceiverLineDel.Parameters[6] = returnLineDelSchedRow.ToDecimal("USER_QTY") * -1;
                    updaterReceiverLineDel.Parameters[7] = returnLineDelSchedRow.ToDecimal("STOCK_QTY") * -1;
                    updaterReceiverLineDel.Parameters[8] = returnLineDelSchedRow.ToDecimal("PIECE_COUNT") * -1;
                    this.updaterReceiverLineDel.Execute();

                    updaterPurcLineDel.Parameters[0] = totalReceivedQty - returnLineDelSchedRow.ToDecimal("STOCK_QTY");
                    updaterPurcLineDel.Parameters[1] = totalReceivedQtyUserQty - returnLineDelSchedRow.ToDecimal("USER_QTY");
                    updaterPurcLineDel.Parameters[2] = transactionDate;
                    updaterPurcLineDel.Parameters[3] = purcOrderLineRow["PURC_ORDER_ID"];
                    updaterPurcLineDel.Parameters[4] = purcOrderLineNo;
                    updaterPurcLineDel.Parameters[5] = purcDelSchedLineNo;
                    this.updaterPurcLineDel.Execute();
                }
            }
        }
        /// <summary>
        /// Adds a piece-tracking input row, but only for piece-tracked parts. The key is the
        /// receiverLineNo field, and the location comes from the current warehouseID and
        /// locationID. Outbound is true for the returned pieces and false for pieces issued to a
        /// requirement.
        /// </summary>
        private void PreparePieceTrack(Bridevel.Data.DataRow receiverLineRow, Bridevel.Data.DataRow purcOrderLineRow, int pieceCount, bool outbound)
        {
            if (purcOrderLineRow.ToString("VMFG:PART:PIECE_TRACKED").Equals("Y") == false)
            {
                return;
            }

            Bridevel.Data.DataRow newPieceTrackRow = pieceTracking.NewInputRow(receiverLineNo);

            newPieceTrackRow["PART_ID"] = purcOrderLineRow["PART_ID"];
            newPieceTrackRow["WAREHOUSE_ID"] = warehouseID;
            newPieceTrackRow["LOCATION_ID"] = this.locationID;
            newPieceTrackRow["PIECE_COUNT"] = pieceCount;
            newPieceTrackRow["LENGTH"] = receiverLineRow["LENGTH"];
            newPieceTrackRow["WIDTH"] = receiverLineRow["WIDTH"];
            newPieceTrackRow["HEIGHT"] = receiverLineRow["HEIGHT"];
            newPieceTrackRow["DIMENSIONS_UM"] = purcOrderLineRow["DIMENSIONS_UM"];
            newPieceTrackRow["OUTBOUND"] = outbound;
        }

        /// <summary>
        /// Writes the goods side of one return line: an outbound inventory transaction with its
        /// cost and currency rows, plus piece and trace input. Then, for each linked requirement,
        /// it writes an issue transaction, receipt and cost distributions, and optionally reopens
        /// the requirement. Returns the outbound transaction ID, or 0 when USER_QTY is not
        /// positive.
        /// </summary>
        private int SaveReturnTrans(Bridevel.Data.DataRow receiverLineRow, Bridevel.Data.DataRow purcOrderLineRow, string receiverID, int receiverLineNo, bool reopenReqs)
        {
            int workorderTransID = 0;
            int transID = 0;
            bool isConsumable = false;
            bool IsInspect = false;
            string dbInstanceName = instance.InstanceName;
            // Used only for ExecuteInventory; a false result from it makes the loops below try the
            // next transaction ID.
            Bridevel.Vmfg.Inventory.InventoryTransactionDataTransaction invTransTran = new Vmfg.Inventory.InventoryTransactionDataTransaction();

            // Consumable parts still go through the lock and location checks with their part ID,
            // but the ID is blanked before the inventory rows are written.
            if (purcOrderLineRow.ToString("VMFG:PART:CONSUMABLE").Equals("Y"))
            {
                isConsumable = true;
            }

            // dataspace has ability to return zero $ qty with costing, user input is required
            if (receiverLineRow.ToDecimal("USER_QTY") <= 0)
            {
                return 0;
            }


            Decimal orderQty = purcOrderLineRow.ToDecimal("USER_ORDER_QTY");
            string partID = purcOrderLineRow.ToString("PART_ID");
            string purcOrderID = purcOrderLineRow.ToString("PURC_ORDER_ID");
            int purchaseOrderLineID = purcOrderLineRow.ToInt32("LINE_NO");

            if (partID.Length > 0 && purcOrderLineRow.ToString("VMFG:PART:INVENTORY_LOCKED").Equals("Y"))
            {
                throw new Bridevel.DataLogic.UserException(this, "PartInventoryLocked", partID);
            }

            // IsInspect stays false in this method. A missing location is therefore defaulted with
            // the non-inspection status, and the check below requires a location that is not
            // locked.
            if (warehouseID.Length == 0 || locationID.Length == 0)
            {
                SetWarehouseLocation(purcOrderLineRow, IsInspect);
            }

            // validate that part/location/warehouse inventory is not unavailable for issue
            Bridevel.Data.Query query = this.NewQuery();
            string sql = "";
            if (IsInspect)
            {
                sql = " and LOCKED = 'Y' ";
            }
            else
            {
                sql = " and LOCKED <> 'Y' ";
            }
            query.Prepare("select STATUS, LOCKED from VMFG.PART_LOCATION where PART_ID = ? and LOCATION_ID = ? and WAREHOUSE_ID = ? " + sql);
            query.Parameters[0] = partID;
            query.Parameters[1] = locationID;
            query.Parameters[2] = warehouseID;

            try
            {
                query.Execute();

                // Raised only when part, warehouse and location are all known. With IsInspect
                // false, the error is ReturnPartLocInventoryNotActive.
                if (query.Read() == false && partID.Length > 0 && locationID.Length > 0 && warehouseID.Length > 0)
                {
                    if (IsInspect == false)
                    {
                        throw new Bridevel.DataLogic.UserException(this, "ReturnPartLocInventoryNotActive", partID, warehouseID, locationID);

                    }
                    throw new Bridevel.DataLogic.UserException(this, "ReturnPartLocInventoryNotHold", partID, warehouseID, locationID);
                }
            }
            finally
            {
                query.CloseReader();
            }

            if (isConsumable == true)
            {
                partID = "";
            }

            Decimal actMatCost = 0m;
            Decimal actLabCost = 0m;
            Decimal actBurCost = 0m;
            Decimal actSerCost = 0m;
            Decimal unitMatCost = 0m;
            Decimal unitLabCost = 0m;
            Decimal unitBurCost = 0m;
            Decimal unitSerCost = 0m;

            Decimal purcBurPercent = 0m;
            Decimal purcBurPerUnit = 0m;
            Decimal burdenPercent = 0m;
            Decimal burdenPerUnit = 0m;


            Decimal receiptQty = receiverLineRow.ToDecimal("STOCK_QTY"); // user_qty is returned not required
            // Costs the whole return line. The four act costs are totals for STOCK_QTY, and the
            // burden values come back for the ADD_BURDEN calculation on issues.
            CostPurchaseReturn(
                out actMatCost,
                out actLabCost,
                out actBurCost,
                out actSerCost,
                out purcBurPercent,
                out purcBurPerUnit,
                out burdenPercent,
                out burdenPerUnit,
                receiverLineRow,
                purcOrderLineRow);

            // Unit costs are taken from the rounded totals. Example: material 100.00 for 8 stock
            // units gives 12.5 per unit, which is later multiplied by each issued quantity.
            unitMatCost = Bridevel.Math.MathExtensions.DecimalRound(actMatCost, 2) / receiptQty;
            unitLabCost = Bridevel.Math.MathExtensions.DecimalRound(actLabCost, 2) / receiptQty;
            unitBurCost = Bridevel.Math.MathExtensions.DecimalRound(actBurCost, 2) / receiptQty;
            unitSerCost = Bridevel.Math.MathExtensions.DecimalRound(actSerCost, 2) / receiptQty;

            // The number from GetNextInvTransID may already be taken; the loop below raises it by
            // one until ExecuteInventory accepts it.
            transID = GetNextInvTransID();

            // insert a positive transaction for the return to inventory
            updaterInvTrans1.Parameters[0] = transID;
            updaterInvTrans1.Parameters[1] = purcOrderID;
            updaterInvTrans1.Parameters[2] = purchaseOrderLineID;
            // Type 'O' and class 'R' mark the outbound row for the returned quantity, which is
            // costed at the rounded totals.
            updaterInvTrans1.Parameters[3] = "O";
            updaterInvTrans1.Parameters[4] = "R";
            updaterInvTrans1.Parameters[5] = receiptQty; // user_qty is returned not required
            updaterInvTrans1.Parameters[6] = transactionDate;
            updaterInvTrans1.Parameters[7] = partID;
            updaterInvTrans1.Parameters[8] = warehouseID;
            updaterInvTrans1.Parameters[9] = locationID;
            updaterInvTrans1.Parameters[10] = Bridevel.Math.MathExtensions.DecimalRound(actMatCost, 2);
            updaterInvTrans1.Parameters[11] = Bridevel.Math.MathExtensions.DecimalRound(actLabCost, 2);
            updaterInvTrans1.Parameters[12] = Bridevel.Math.MathExtensions.DecimalRound(actBurCost, 2);
            updaterInvTrans1.Parameters[13] = Bridevel.Math.MathExtensions.DecimalRound(actSerCost, 2);
            updaterInvTrans1.Parameters[14] = userID;
            updaterInvTrans1.Parameters[15] = "N";
            updaterInvTrans1.Parameters[16] = receiverLineRow["PIECE_COUNT"];
            updaterInvTrans1.Parameters[17] = receiverLineRow["LENGTH"];
            updaterInvTrans1.Parameters[18] = receiverLineRow["WIDTH"];
            updaterInvTrans1.Parameters[19] = receiverLineRow["HEIGHT"];
            updaterInvTrans1.Parameters[20] = purcOrderLineRow["DIMENSIONS_UM"];
            updaterInvTrans1.Parameters[21] = purcOrderLineRow["SITE_ID"];

            while (true)
            {
                // Each accepted ID is queued once for average costing after commit.
                if (invTransTran.ExecuteInventory(updaterInvTrans1, dbInstanceName))
                {
                    if (transactionIDs.Contains(transID) == false)
                    {
                        transactionIDs.Add(transID);
                    }
                    break;
                }
                else
                {
                    // Increase the transation id until we find an available id.
                    transID++;
                    updaterInvTrans1.Parameters[0] = transID;
                }

            }
            // The currency rows use the unrounded costs and the ID that was finally accepted.
            SaveInvTransCurr(
                 receiverLineRow,
                 purcOrderLineRow,
                 receiverID,
                 receiverLineNo,
                 transID,
                 actMatCost,
                 actLabCost,
                 actBurCost,
                 actSerCost);

            // Get lot attributes and insert record into piece tracking instance
            PreparePieceTrack(receiverLineRow, purcOrderLineRow, receiverLineRow.ToInt32("PIECE_COUNT"), true);

            PrepareTrace(receiverLineRow, purcOrderLineRow, receiptQty);

            string orderLineKey = "";

            // Finds the demand-link copy that PopulateDSLLinks built for this order line, matching
            // on its extended properties.
            foreach(DataTable dataTable in dsDemandLinks.Tables)
            {
                string purcOrderId = dataTable.ExtendedProperties["PURC_ORDER_ID"].ToString();
                int lineNo = Convert.ToInt32(dataTable.ExtendedProperties["LINE_NO"]);
                if(purcOrderId == purcOrderID && purchaseOrderLineID == lineNo)
                {
                    orderLineKey = dataTable.TableName;
                    break;
                }
            }

            decimal qty = 0m;

            // Requirement links only, earliest required date first; the loop stops at the first
            // link with nothing to issue. Example: quantities 3, 2, 0, 4 write rows for 3 and 2
            // only. Each row records the link's quantity, negated, against the outbound
            // transaction.
            foreach (Bridevel.Data.DataRow dsl in dsDemandLinks.Tables[orderLineKey].Select("DEMAND_TYPE = 'RQ'", "DEMAND_REQUIRED_DATE"))
            {
                qty = dsl.ToDecimal("QTY_TO_BE_ISSUED");
                if (qty <= decimal.Zero)
                {
                    break;
                }

                this.updaterInvRecDist.Parameters[0] = transID;
                this.updaterInvRecDist.Parameters[1] = dsl["DSL_ID"];
                this.updaterInvRecDist.Parameters[2] = qty * -1;
                this.updaterInvRecDist.Execute();
            }

            decimal fulfilledQty = 0m;
            int pieceNo = 0;

            // Walks the same links in the same order, writing one issue per requirement with costs
            // scaled from the unit costs.
            foreach (Bridevel.Data.DataRow dsl in dsDemandLinks.Tables[orderLineKey].Select("DEMAND_TYPE = 'RQ'", "DEMAND_REQUIRED_DATE"))
            {
                fulfilledQty = dsl.ToDecimal("QTY_TO_BE_ISSUED");
                if (fulfilledQty <= decimal.Zero)
                {
                    break;
                }

                actMatCost = unitMatCost * fulfilledQty;
                actLabCost = unitLabCost * fulfilledQty;
                actBurCost = unitBurCost * fulfilledQty;
                actSerCost = unitSerCost * fulfilledQty;

                // Example: issuing 2 at unit material 12.5 gives material 25. With burdenPerUnit 1
                // and burdenPercent 10, the added burden is 2 + 2.5 = 4.5, rounded to two places.
                decimal addBur = fulfilledQty * burdenPerUnit + (actMatCost + actLabCost + actBurCost + actSerCost) * (burdenPercent / 100m);
                addBur = (Bridevel.Math.MathExtensions.DecimalRound(addBur, 2));

                // Type and class 'I' issue the quantity to the work order requirement named by the
                // link's DEMAND_* keys. The same retry-on-taken-ID loop applies.
                workorderTransID = GetNextInvTransID();
                updaterInvTrans2.Parameters[0] = workorderTransID;
                updaterInvTrans2.Parameters[1] = "W";
                updaterInvTrans2.Parameters[2] = dsl["DEMAND_BASE_ID"];
                updaterInvTrans2.Parameters[3] = dsl["DEMAND_LOT_ID"];
                updaterInvTrans2.Parameters[4] = dsl["DEMAND_SPLIT_ID"];
                updaterInvTrans2.Parameters[5] = dsl["DEMAND_SUB_ID"];
                updaterInvTrans2.Parameters[6] = dsl["DEMAND_SEQ_NO"];
                updaterInvTrans2.Parameters[7] = dsl["DEMAND_NO"];
                updaterInvTrans2.Parameters[8] = purcOrderID;
                updaterInvTrans2.Parameters[9] = purchaseOrderLineID;
                updaterInvTrans2.Parameters[10] = "I";
                updaterInvTrans2.Parameters[11] = "I";
                updaterInvTrans2.Parameters[12] = fulfilledQty;
                updaterInvTrans2.Parameters[13] = transactionDate;
                updaterInvTrans2.Parameters[14] = partID;
                updaterInvTrans2.Parameters[15] = warehouseID;
                updaterInvTrans2.Parameters[16] = locationID;
                updaterInvTrans2.Parameters[17] = actMatCost;
                updaterInvTrans2.Parameters[18] = actLabCost;
                updaterInvTrans2.Parameters[19] = actBurCost;
                updaterInvTrans2.Parameters[20] = actSerCost;
                updaterInvTrans2.Parameters[21] = userID;
                updaterInvTrans2.Parameters[22] = "N";
                updaterInvTrans2.Parameters[23] = addBur;
                // The number of pieces for the issued quantity, truncated; 0 for parts that are
                // not piece tracked.
                pieceNo = ConvertQtyToPieces(receiverLineRow, purcOrderLineRow, fulfilledQty);
                updaterInvTrans2.Parameters[24] = pieceNo;
                updaterInvTrans2.Parameters[25] = receiverLineRow["LENGTH"];
                updaterInvTrans2.Parameters[26] = receiverLineRow["WIDTH"];
                updaterInvTrans2.Parameters[27] = receiverLineRow["HEIGHT"];
                updaterInvTrans2.Parameters[28] = purcOrderLineRow["DIMENSIONS_UM"];
                updaterInvTrans2.Parameters[29] = purcOrderLineRow["SITE_ID"];

                while (true)
                {
                    if (invTransTran.ExecuteInventory(updaterInvTrans2, dbInstanceName))
                    {
                        if (transactionIDs.Contains(workorderTransID) == false)
                        {
                            transactionIDs.Add(workorderTransID);
                        }
                        break;
                    }
                    else
                    {
                        // Increase the transation id until we find an available id.
                        workorderTransID++;
                        updaterInvTrans2.Parameters[0] = workorderTransID;
                    }

                }


                // Ties the issue to the outbound return row, with the same costs and the link's
                // ID.
                updaterInvTransDist.Parameters[0] = workorderTransID;
                updaterInvTransDist.Parameters[1] = transID;
                updaterInvTransDist.Parameters[2] = fulfilledQty;
                updaterInvTransDist.Parameters[3] = actMatCost;
                updaterInvTransDist.Parameters[4] = actLabCost;
                updaterInvTransDist.Parameters[5] = actBurCost;
                updaterInvTransDist.Parameters[6] = actSerCost;
                updaterInvTransDist.Parameters[7] = dsl["DSL_ID"];
                updaterInvTransDist.Execute();

                PreparePieceTrack(receiverLineRow, purcOrderLineRow, pieceNo, false);
                PrepareTrace(receiverLineRow, purcOrderLineRow, fulfilledQty);


                if (reopenReqs)
                {
                    // The updater is created, used and closed per requirement, and only when
                    // REOPEN_LINKED_REQS is not false.
                    Bridevel.Data.Updater requirementUpdater = this.NewUpdater("VMFG", "REQUIREMENT");
                    requirementUpdater.Prepare(
                        "update REQUIREMENT set STATUS = 'R' where WORKORDER_TYPE = 'W' " +
                    "and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and WORKORDER_SUB_ID = ? " +
                    " and OPERATION_SEQ_NO = ? and PIECE_NO = ?");
                    requirementUpdater.Parameters[0] = dsl["DEMAND_BASE_ID"];
                    requirementUpdater.Parameters[1] = dsl["DEMAND_LOT_ID"];
                    requirementUpdater.Parameters[2] = dsl["DEMAND_SPLIT_ID"];
                    requirementUpdater.Parameters[3] = dsl["DEMAND_SUB_ID"];
                    requirementUpdater.Parameters[4] = dsl["DEMAND_SEQ_NO"];
                    requirementUpdater.Parameters[5] = dsl["DEMAND_NO"];
                    requirementUpdater.Execute();
                    requirementUpdater.Close();
                }
            }
            return transID;
        }

        /// <summary>
        /// Writes the service side of one return line. The quantity is spread over the linked
        /// operations: each takes CALC_END_QTY minus COMPLETED_QTY up to what remains, and the last
        /// takes the rest. Example: 10 over operations with 4 and 3 open gives 4 and 6. The same
        /// quantity is then assigned to open dispatch lines. Returns the last service receipt ID,
        /// or 0 when USER_QTY is not positive.
        /// </summary>
        private int SaveServiceTrans(Bridevel.Data.DataRow receiverLineRow, Bridevel.Data.DataRow purcOrderLineRow, string receiverID, int receiverLineNo, bool reopenOps)
        {
            Bridevel.Vmfg.Shared.Utility utility = new Bridevel.Vmfg.Shared.Utility(this.DatabaseInstanceName);
            
            int transID = 0;
            Decimal qty = receiverLineRow.ToDecimal("USER_QTY");
            if (qty <= 0)
            {
                return 0;
            }
            string purcOrderID = purcOrderLineRow.ToString("PURC_ORDER_ID");
            int purchaseOrderLineID = purcOrderLineRow.ToInt32("LINE_NO");
            string serviceUM = purcOrderLineRow.ToString("VMFG:SERVICE:USAGE_UM");
            string purcUM = purcOrderLineRow.ToString("PURCHASE_UM");
            string serviceID = purcOrderLineRow.ToString("SERVICE_ID");
            string partID = purcOrderLineRow.ToString("PART_ID");
            Decimal unitCost = purcOrderLineRow.ToDecimal("UNIT_PRICE");
            Decimal unitMatCost = 0m;
            Decimal fixedCost = purcOrderLineRow.ToDecimal("FIXED_CHARGE");

            // For a positive qty this is simply the unit price.
            unitMatCost = unitCost * qty / qty;

            // Assign returns to services links
            workDataSet.Clear();
            queryDslOperation.Parameters[0] = purcOrderID;
            queryDslOperation.Parameters[1] = purchaseOrderLineID;
            queryDslOperation.FillDataSet(workDataSet, "SERVICE_LINKS");
            int serviceCount = 0;
            int serviceTotal = ((DataTable)workDataSet.Tables["SERVICE_LINKS"]).Rows.Count;
            Decimal remainingQty = qty;
            Decimal calcEndQty = 0m;
            Decimal returnedQty = 0m;
            Decimal availableQty = 0m;
            foreach (Bridevel.Data.DataRow serviceLinkRow in ((DataTable)workDataSet.Tables["SERVICE_LINKS"]).Rows)
            {
                if (remainingQty <= 0)
                {
                    break;
                }
                serviceCount = serviceCount + 1;
                calcEndQty = serviceLinkRow.ToDecimal("CALC_END_QTY");
                returnedQty = serviceLinkRow.ToDecimal("COMPLETED_QTY");
                availableQty = calcEndQty - returnedQty;

                // The last link absorbs any remainder, even one larger than its open quantity. An
                // earlier link whose open quantity exceeds what remains gets only the remainder:
                // returning 10 when the first link has 12 open ends the loop after one receipt.
                if ((serviceCount == serviceTotal) || (availableQty > remainingQty))
                {
                    availableQty = remainingQty;
                }

                // remainingQty is reduced in purchase units before any conversion, so the spread
                // itself is always done in purchase units.
                remainingQty = remainingQty - availableQty;

                // Do qty conversion
                if (purcUM.Length > 0 && serviceUM.Length > 0)
                {
                    if (purcUM.Equals(serviceUM) == false)
                    {
                        Bridevel.Vmfg.Shared.ServiceUnitofMeasureConv serviceUnitofMeasureConv = new Bridevel.Vmfg.Shared.ServiceUnitofMeasureConv(this.DatabaseInstanceName);
                        serviceUnitofMeasureConv.Prepare();
                        Bridevel.Data.DataRow newServiceUnitofMeasureConvRow = serviceUnitofMeasureConv.NewInputRow(1);
                        newServiceUnitofMeasureConvRow["SERVICE_ID"] = serviceID;
                        newServiceUnitofMeasureConvRow["FROM_UM"] = purcUM;
                        newServiceUnitofMeasureConvRow["TO_UM"] = serviceUM;
                        newServiceUnitofMeasureConvRow["FROM_QTY"] = availableQty;

                        serviceUnitofMeasureConv.Execute();

                        // The converted quantity replaces the quantity written to the service
                        // receipt.
                        decimal convertedQty = ((Bridevel.Data.DataRow)((DataTable)serviceUnitofMeasureConv.Tables["CONVERT_UM_RESULT"]).Rows[0]).ToDecimal("TO_QTY");
                        availableQty = convertedQty;
                    }
                }
                // Under standard costing, the operation's run cost and base charge replace the
                // line's price and fixed charge. The replaced values carry over to the next link.
                if (applGlobal.StandardCosting)
                {
                    unitMatCost = serviceLinkRow.ToDecimal("RUN_COST_PER_UNIT");
                    fixedCost = serviceLinkRow.ToDecimal("SERVICE_BASE_CHG");
                }

                // NextTransID may return a taken ID. ExecuteServiceReturn reports a duplicate as
                // false, and the loop then tries the next number.
                transID = utility.NextTransID("SERVICE_RECEIPT");
                updaterServiceReturn.Parameters[0] = transID;
                updaterServiceReturn.Parameters[1] = serviceLinkRow["WORKORDER_TYPE"];
                updaterServiceReturn.Parameters[2] = serviceLinkRow["WORKORDER_BASE_ID"];
                updaterServiceReturn.Parameters[3] = serviceLinkRow["WORKORDER_LOT_ID"];
                updaterServiceReturn.Parameters[4] = serviceLinkRow["WORKORDER_SPLIT_ID"];
                updaterServiceReturn.Parameters[5] = serviceLinkRow["WORKORDER_SUB_ID"];
                updaterServiceReturn.Parameters[6] = serviceLinkRow["SEQUENCE_NO"];
                updaterServiceReturn.Parameters[7] = receiverID;
                updaterServiceReturn.Parameters[8] = receiverLineNo;
                updaterServiceReturn.Parameters[9] = purcOrderID;
                updaterServiceReturn.Parameters[10] = purchaseOrderLineID;
                // The good quantity and both costs are negated and the bad quantity is 0. USER_ID
                // is the instance login rather than the header user.
                updaterServiceReturn.Parameters[11] = availableQty * -1;
                updaterServiceReturn.Parameters[12] = 0;
                updaterServiceReturn.Parameters[13] = transactionDate;
                updaterServiceReturn.Parameters[14] = serviceID;
                updaterServiceReturn.Parameters[15] = partID;
                updaterServiceReturn.Parameters[16] = unitMatCost * -1;
                updaterServiceReturn.Parameters[17] = fixedCost * -1;
                updaterServiceReturn.Parameters[18] = this.instance.UserID;
                updaterServiceReturn.Parameters[19] = purcOrderLineRow["SITE_ID"];

                while (true)
                {
                    if (this.ExecuteServiceReturn(updaterServiceReturn))
                    {
                        break;
                    }
                    else
                    {
                        // Increase the transation id until we find an available id.
                        transID++;
                        updaterServiceReturn.Parameters[0] = transID;
                    }
                }

                if (reopenOps)
                {
                    // The updater is created, used and closed per linked operation, and only when
                    // REOPEN_LINKED_OPS is not false.
                    Bridevel.Data.Updater operationUpdater = this.NewUpdater("VMFG", "OPERATION");
                    operationUpdater.Prepare(
                        "update OPERATION set STATUS = 'R' where WORKORDER_TYPE = ? "
                    + "and WORKORDER_BASE_ID = ? and WORKORDER_LOT_ID = ? and WORKORDER_SPLIT_ID = ? and WORKORDER_SUB_ID = ? "
                    + " and SEQUENCE_NO = ?");
                    operationUpdater.Parameters[0] = serviceLinkRow["WORKORDER_TYPE"];
                    operationUpdater.Parameters[1] = serviceLinkRow["WORKORDER_BASE_ID"];
                    operationUpdater.Parameters[2] = serviceLinkRow["WORKORDER_LOT_ID"];
                    operationUpdater.Parameters[3] = serviceLinkRow["WORKORDER_SPLIT_ID"];
                    operationUpdater.Parameters[4] = serviceLinkRow["WORKORDER_SUB_ID"];
                    operationUpdater.Parameters[5] = serviceLinkRow["SEQUENCE_NO"];
                    operationUpdater.Execute();
                    operationUpdater.Close();
                }
            }

            //Create dispatch receipts as needed
            remainingQty = qty;
            // Dispatch assignment starts again from the full returned quantity. Example: returning
            // 5 against open dispatch lines of 3 and 4 writes 3 and then 2, in purchase units and
            // as positive values.
            this.queryServiceDispLine.Parameters[0] = purcOrderID;
            this.queryServiceDispLine.Parameters[1] = purchaseOrderLineID;
            this.queryServiceDispLine.FillDataSet(this.workDataSet, "SERVICE_DISP_LINE");
            string dispatchID = "";
            int serviceDispLineNo = 0;
            Decimal dispatchQty = 0;
            Decimal receivedQty = 0;
            availableQty = 0;
            foreach (Bridevel.Data.DataRow serviceDispRow in ((DataTable)workDataSet.Tables["SERVICE_DISP_LINE"]).Rows)
            {
                if (remainingQty <= 0)
                {
                    break;
                }

                dispatchID = serviceDispRow.ToString("DISPATCH_ID");
                serviceDispLineNo = serviceDispRow.ToInt32("LINE_NO");
                dispatchQty = serviceDispRow.ToDecimal("DISPATCH_QTY");
                receivedQty = serviceDispRow.ToDecimal("RECEIVED_QTY");
                availableQty = dispatchQty - receivedQty;

                if (availableQty > remainingQty)
                {
                    availableQty = remainingQty;
                }
                remainingQty = remainingQty - availableQty;

                updaterServiceRcvrDisp.Parameters[0] = receiverID;
                updaterServiceRcvrDisp.Parameters[1] = receiverLineNo;
                updaterServiceRcvrDisp.Parameters[2] = dispatchID;
                updaterServiceRcvrDisp.Parameters[3] = serviceDispLineNo;
                updaterServiceRcvrDisp.Parameters[4] = availableQty;
                updaterServiceRcvrDisp.Execute();
            }

            return transID;
        }

        /// <summary>
        /// Executes an updater and returns false instead of throwing when the database reports a
        /// duplicate key. Duplicates are detected by message text: "duplicate key" on SQL Server,
        /// or "unique constraint" plus "violated" on Oracle. Any other error, or a duplicate on
        /// another database type, is rethrown.
        /// </summary>
        public bool ExecuteServiceReturn(Bridevel.Data.Updater updater)
        {
            try
            {
                updater.Execute();
                return true;
            }
            catch (Exception e)
            {
                Bridevel.Data.Instance instance = Bridevel.Data.Dbms.GetInstanceInfo(this.DatabaseInstanceName);
                Exception ex = e;
                string s = ex.Message;
                if (instance.DbmsType == Bridevel.Data.DbmsType.SqlServer)
                {
                    if (s.IndexOf("duplicate key") > -1)
                    {
                        return false;
                    }
                }
                else if (instance.DbmsType == Bridevel.Data.DbmsType.Oracle)
                {
                    if (s.IndexOf("unique constraint") > -1 && s.IndexOf("violated") > -1)
                    {
                        return false;
                    }
                }
                // if we get here, not a duplicate record exception
                throw ex;
            }

        }

        /// <summary>
        /// Returns number of pieces of the part to fulfill the input qty
        /// </summary>
        /// <param name="receiverLineRow"></param>
        /// <param name="purcOrderLineRow"></param>
        /// <param name="qty"></param>
        /// <returns></returns>
        private int ConvertQtyToPieces(Bridevel.Data.DataRow receiverLineRow, Bridevel.Data.DataRow purcOrderLineRow, decimal qty)
        {
            int pieceNo = 0;
            decimal length = 1.0m;
            decimal width = 1.0m;
            decimal height = 1.0m;

            // Parts that are not piece tracked return 0. Otherwise the quantity is divided by the
            // piece volume from the receiver line, with a missing dimension counted as 1. Example:
            // 9 with dimensions 2 × 2 × 1 gives 2.25, truncated to 2.
            if (purcOrderLineRow.ToString("VMFG:PART:PIECE_TRACKED").Equals("Y"))
            {
                if (receiverLineRow.IsNull("LENGTH") == false)
                {
                    length = receiverLineRow.ToDecimal("LENGTH");
                }
                if (receiverLineRow.IsNull("WIDTH") == false)
                {
                    width = receiverLineRow.ToDecimal("WIDTH");
                }
                if (receiverLineRow.IsNull("HEIGHT") == false)
                {
                    height = receiverLineRow.ToDecimal("HEIGHT");
                }
                // Truncate to integer (nominal qty, integer pieces not required)
                pieceNo = Convert.ToInt32(decimal.Truncate(qty / (length * width * height)));
            }
            return pieceNo;
        }

        /// <summary>
        /// Finds the order currency's sell rate at the date of an earlier receipt. It looks up a
        /// receiver with a positive quantity for this line, takes that receiver's RECEIVED_DATE,
        /// then the newest SELL_RATE for the currency and entity effective on or before that date.
        /// The rate stays 1 when no rate row is found, and the date stays today when no RECEIVER
        /// row is returned.
        /// </summary>
        private decimal GetReceiptSellRate(Bridevel.Data.DataRow purcOrderLineRow, Bridevel.Data.DataRow receiverLineRow)
        {
            Decimal sellRate = 1.0M;
            Bridevel.Data.DataRow purcOrderRow = (Bridevel.Data.DataRow)
                purcOrderLineRow.GetParentRow("PURC_ORDER_LINE");
            Bridevel.Data.DataSet set = new Bridevel.Data.DataSet();
            DateTime receiptDate = DateTime.Today;
            string receiverID = "";

            using (Bridevel.Data.Query query = this.NewQuery())
            {
                query.Prepare(
                    "select " +
                    " RECEIVER_ID " +
                    " from VMFG.RECEIVER_LINE " +
                    " where PURC_ORDER_ID = ? and PURC_ORDER_LINE_NO = ? " +
                    " and RECEIVED_QTY > 0");

                query.Parameters[0] = receiverLineRow["PURC_ORDER_ID"];
                query.Parameters[1] = receiverLineRow["PURC_ORDER_LINE_NO"];
                query.FillDataSet(set, "RECEIPT");

                if (set.Tables.Contains("RECEIPT") && set.Tables["RECEIPT"].Rows.Count > 0)
                {
                    receiverID = set.Tables["RECEIPT"].Rows[0]["RECEIVER_ID"].ToString();
                }
            }

            using (Bridevel.Data.Query query = this.NewQuery())
            {
                // get first receipt date sorted above
                query.Prepare(
                    "select " +
                    " RECEIVED_DATE " +
                    " from VMFG.RECEIVER " +
                    " where ID = ? ");
                query.Parameters[0] = receiverID;
                query.FillDataSet(set, "DATE");

                if (set.Tables.Contains("DATE") && set.Tables["DATE"].Rows.Count > 0)
                {
                    receiptDate = Convert.ToDateTime(set.Tables["DATE"].Rows[0]["RECEIVED_DATE"]);
                }
            }

            // get the tracking exch rate for last receipt to compute buy
            using (Bridevel.Data.Query query = this.NewQuery())
            {
                query.Prepare(
                    "select " +
                    " SELL_RATE " +
                    " from VMFG.CURRENCY_EXCHANGE " +
                    " where CURRENCY_ID = ? and ENTITY_ID = ? and " +
                    " EFFECTIVE_DATE <= ? " +
                    " ORDER BY EFFECTIVE_DATE DESC");
                query.Parameters[0] = purcOrderRow["CURRENCY_ID"];
                query.Parameters[1] = purcOrderRow["ENTITY_ID"];
                query.Parameters[2] = receiptDate;

                query.FillDataSet(set, "SELL_RATE");

                if (set.Tables.Contains("SELL_RATE") && set.Tables["SELL_RATE"].Rows.Count > 0)
                {
                    sellRate = Convert.ToDecimal(set.Tables["SELL_RATE"].Rows[0]["SELL_RATE"]);
                }
            }

            return sellRate;
        }

        /// <summary>
        /// Runs the same first two lookups as GetReceiptSellRate and returns the date instead of a
        /// rate. The result is today when the RECEIVER lookup returns no row.
        /// </summary>
        private DateTime GetReceiptDate(Bridevel.Data.DataRow purcOrderLineRow, Bridevel.Data.DataRow receiverLineRow)
        {
            Bridevel.Data.DataRow purcOrderRow = (Bridevel.Data.DataRow)
                purcOrderLineRow.GetParentRow("PURC_ORDER_LINE");
            Bridevel.Data.DataSet set = new Bridevel.Data.DataSet();
            DateTime receiptDate = DateTime.Today;
            string receiverID = "";

            using (Bridevel.Data.Query query = this.NewQuery())
            {
                query.Prepare(
                    "select " +
                    " RECEIVER_ID " +
                    " from VMFG.RECEIVER_LINE " +
                    " where PURC_ORDER_ID = ? and PURC_ORDER_LINE_NO = ? " +
                    " and RECEIVED_QTY > 0");

                query.Parameters[0] = receiverLineRow["PURC_ORDER_ID"];
                query.Parameters[1] = receiverLineRow["PURC_ORDER_LINE_NO"];
                query.FillDataSet(set, "RECEIPT");

                if (set.Tables.Contains("RECEIPT") && set.Tables["RECEIPT"].Rows.Count > 0)
                {
                    receiverID = set.Tables["RECEIPT"].Rows[0]["RECEIVER_ID"].ToString();
                }
            }

            using (Bridevel.Data.Query query = this.NewQuery())
            {
                // get first receipt date sorted above
                query.Prepare(
                    "select " +
                    " RECEIVED_DATE " +
                    " from VMFG.RECEIVER " +
                    " where ID = ? ");
                query.Parameters[0] = receiverID;
                query.FillDataSet(set, "DATE");

                if (set.Tables.Contains("DATE") && set.Tables["DATE"].Rows.Count > 0)
                {
                    receiptDate = Convert.ToDateTime(set.Tables["DATE"].Rows[0]["RECEIVED_DATE"]);
                }
            }

            return receiptDate;
        }

        /// <summary>
        /// Computes the four cost totals for a returned line, plus the burden settings. Costing is
        /// switched off for consumable parts. Close-out means the return brings TOTAL_RECEIVED_QTY
        /// minus STOCK_QTY to zero; only then does a fixed cost enter the total: the line's fixed
        /// charge under actual costing, or the part-site fixed cost under standard costing.
        /// </summary>
        private void CostPurchaseReturn(out decimal actMatCost, out decimal actLabCost, out decimal actBurCost, out decimal actSerCost,
                        out decimal purcBurPercent, out decimal purcBurPerUnit, out decimal burdenPercent, out decimal burdenPerUnit, Bridevel.Data.DataRow receiverLineRow,
                        Bridevel.Data.DataRow purcOrderLineRow)
        {
            decimal unitMatCost = 0m;
            decimal unitLabCost = 0m;
            decimal unitBurCost = 0m;
            decimal unitSerCost = 0m;
            decimal varianceCost = 0m;

            // Used to convert the line price to an actual cost in the price path below; 1 when no
            // rate is found.
            decimal sellRate = GetReceiptSellRate(purcOrderLineRow, receiverLineRow);

            Bridevel.Data.DataRow purcOrderRow = (Bridevel.Data.DataRow)
                purcOrderLineRow.GetParentRow("PURC_ORDER_LINE");

            decimal fixedCost = purcOrderLineRow.ToDecimal("FIXED_CHARGE");
            decimal fixedMatCost = Bridevel.Math.MathExtensions.DecimalRound(fixedCost, 2);

            bool closeOut = false;

            purcBurPercent = 0m;
            purcBurPerUnit = 0m;
            burdenPercent = 0m;
            burdenPerUnit = 0m;
            decimal unitFixedMatCost = 0m;

            decimal tradeDisc = purcOrderLineRow.ToDecimal("TRADE_DISC_PERCENT");

            Decimal orderQty = purcOrderLineRow.ToDecimal("ORDER_QTY");
            Decimal receiptQty = receiverLineRow.ToDecimal("USER_QTY");
            Decimal stockReceiptQty = receiverLineRow.ToDecimal("STOCK_QTY");

            // If user purchase order qty - totalRecieved = 0, this is the close out transaction
            // we pull the fixedCost off, otherwise, we include all fixed cost
            if ((purcOrderLineRow.ToDecimal("TOTAL_RECEIVED_QTY") - stockReceiptQty) == 0)
            {
                closeOut = true;
            }
            else
            {
                fixedMatCost = 0m;
            }

            bool isCosting = true;
            if (purcOrderLineRow.ToString("VMFG:PART:CONSUMABLE").Equals("Y"))
            {
                isCosting = false;
            }

            if (isCosting)
            {
                // Part-site unit costs, the close-out fixed cost and the burden settings. Only
                // costing parts load them, so consumables keep zero burden values.
                unitMatCost = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:UNIT_MATERIAL_COST");
                unitLabCost = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:UNIT_LABOR_COST");
                unitBurCost = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:UNIT_BURDEN_COST");
                unitSerCost = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:UNIT_SERVICE_COST");

                if (closeOut)
                {
                    unitFixedMatCost = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:FIXED_COST");
                }
                else
                {
                    unitFixedMatCost = 0m;
                }

                purcBurPercent = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:PURC_BUR_PERCENT");
                purcBurPerUnit = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:PURC_BUR_PER_UNIT");
                burdenPercent = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:BURDEN_PERCENT");
                burdenPerUnit = purcOrderLineRow.ToDecimal("VMFG:PART_SITE:BURDEN_PER_UNIT");
            }

            // Non-standard costing or non-costing parts return the actual cost of the purchase order line
            // Consumable do not have a standard cost, should be zero
            if (!(applGlobal.StandardCosting) || !(isCosting))
            {
                // Example: price 10, USER_QTY 4 and sellRate 1 give 40; with STOCK_QTY 4, the unit
                // material cost is 10. Consumable parts under standard costing also take this
                // path, so their material cost comes from the price.
                actMatCost = purcOrderLineRow.ToDecimal("UNIT_PRICE") * receiptQty * sellRate;
                unitMatCost = actMatCost / stockReceiptQty;
                unitLabCost = 0;
                unitBurCost = 0;
                unitSerCost = 0;
            }

            if (applGlobal.StandardCosting)
            { // standard costing cost the val tran at the standard cost for the part
                // Standard costing multiplies each unit cost by STOCK_QTY; material also receives
                // the part-site fixed cost on close-out.
                varianceCost = unitMatCost * stockReceiptQty + unitFixedMatCost;
                actMatCost = varianceCost;
                varianceCost = unitLabCost * stockReceiptQty;
                actLabCost = varianceCost;
                varianceCost = unitBurCost * stockReceiptQty;
                actBurCost = varianceCost;
                varianceCost = unitSerCost * stockReceiptQty;
                actSerCost = varianceCost;
            }
            else
            {
                // Actual costing puts the whole discounted value into material. Example: unit 10,
                // STOCK_QTY 4 and a discount of 5 give 38, plus the rounded fixed charge on
                // close-out.
                varianceCost = (unitMatCost + unitLabCost + unitBurCost + unitSerCost) *
                    stockReceiptQty * (1 - tradeDisc / 100) + fixedMatCost;
                actMatCost = varianceCost;
                actLabCost = 0;
                actBurCost = 0;
                actSerCost = 0;
            }

            decimal totalCost = actMatCost + actLabCost + actBurCost + actSerCost;

            if (!applGlobal.StandardCosting)
            {
                // Adds purchase burden: a percentage of the total plus a per-unit amount. Example:
                // total 38, purcBurPercent 10, purcBurPerUnit 0.5 and STOCK_QTY 4 give 3.8 + 2 =
                // 5.8, added to burden.
                varianceCost = (totalCost) * (purcBurPercent / 100) + stockReceiptQty * purcBurPerUnit;
                actBurCost = actBurCost + varianceCost;
            }
        }

        /// <summary>
        /// Adds trace input for one quantity of a line. One input row, keyed by order line number
        /// with class R and type I, is created only if the line has TRACE rows. Then each TRACE row
        /// gets a detail row, with QTY capped at what is left. Example: quantity 5 over traces of
        /// 3, 4 and 2 gives 3 and 2, and the third is skipped. Called for the returned quantity and
        /// again for each issued quantity.
        /// </summary>
        private void PrepareTrace(Bridevel.Data.DataRow receiverLineRow, Bridevel.Data.DataRow purcOrderLineRow, decimal qty)
        {
            Bridevel.Data.DataRow traceInputRow = null;
            int purcOrderLineID = receiverLineRow.ToInt32("PURC_ORDER_LINE_NO");
            Decimal transactionQty = qty;
            Decimal traceQty = 0m;

            foreach (Bridevel.Data.DataRow flowTraceRow in receiverLineRow.GetChildRows("TRACE"))
            {
                if (traceInputRow == null)
                {
                    traceInputRow = trace.NewInputRow(purcOrderLineID);
                    traceInputRow["PART_ID"] = purcOrderLineRow["PART_ID"];
                    traceInputRow["TRANSACTION_CLASS"] = "R"; //R - Receipt
                    traceInputRow["TRANSACTION_TYPE"] = "I"; //I - purchased
                    traceInputRow["TRANSACTION_QTY"] = qty;
                }

                if (transactionQty <= 0)
                {
                    break;
                }

                string traceID = flowTraceRow.ToString("TRACE_ID");
                Bridevel.Data.DataRow traceDetailRow = trace.NewDetailRow(purcOrderLineID, traceID);

                traceDetailRow["ALPHA_PROPERTY_1"] = flowTraceRow["ALPHA_PROPERTY_1"];
                traceDetailRow["ALPHA_PROPERTY_2"] = flowTraceRow["ALPHA_PROPERTY_2"];
                traceDetailRow["ALPHA_PROPERTY_3"] = flowTraceRow["ALPHA_PROPERTY_3"];
                traceDetailRow["ALPHA_PROPERTY_4"] = flowTraceRow["ALPHA_PROPERTY_4"];
                traceDetailRow["ALPHA_PROPERTY_5"] = flowTraceRow["ALPHA_PROPERTY_5"];
                traceDetailRow["NUMERIC_PROPERTY_1"] = flowTraceRow["NUMERIC_PROPERTY_1"];
                traceDetailRow["NUMERIC_PROPERTY_2"] = flowTraceRow["NUMERIC_PROPERTY_2"];
                traceDetailRow["NUMERIC_PROPERTY_3"] = flowTraceRow["NUMERIC_PROPERTY_3"];
                traceDetailRow["NUMERIC_PROPERTY_4"] = flowTraceRow["NUMERIC_PROPERTY_4"];
                traceDetailRow["NUMERIC_PROPERTY_5"] = flowTraceRow["NUMERIC_PROPERTY_5"];
                traceDetailRow["EXPIRATION_DATE"] = flowTraceRow["EXPIRATION_DATE"];
                traceDetailRow["COMMENTS"] = flowTraceRow["COMMENTS"];
                traceDetailRow["DISP_IN_QTY"] = flowTraceRow["DISP_IN_QTY"];
                traceDetailRow["DISP_OUT_QTY"] = flowTraceRow["DISP_OUT_QTY"];
                traceDetailRow["UNAVAILABLE_QTY"] = flowTraceRow["UNAVAILABLE_QTY"];
                traceDetailRow["OWNER_ID"] = flowTraceRow["OWNER_ID"];
                traceDetailRow["LOT_ID"] = flowTraceRow["LOT_ID"];
                traceDetailRow["SERIAL_ID"] = flowTraceRow["SERIAL_ID"];
                traceDetailRow["COMMITTED_QTY"] = flowTraceRow["COMMITTED_QTY"];
                traceDetailRow["PRODUCTION_DATE"] = flowTraceRow["PRODUCTION_DATE"];
                traceDetailRow["RECEIVE_BY_DATE"] = flowTraceRow["RECEIVE_BY_DATE"];
                traceDetailRow["AVAILABLE_DATE"] = flowTraceRow["AVAILABLE_DATE"];
                traceDetailRow["SHIP_BY_DATE"] = flowTraceRow["SHIP_BY_DATE"];

                traceQty = flowTraceRow.ToDecimal("QTY");
                if (traceQty > transactionQty)
                {
                    traceQty = transactionQty;
                }

                traceDetailRow["QTY"] = traceQty;
                transactionQty -= traceQty;
            }
        }

        /// <summary>
        /// Fills a blank warehouse or location for the current line, returning at once when both
        /// are set. Otherwise a blank warehouse takes the order line's WAREHOUSE_ID. For lines with
        /// a part, the GetPartDefaultWhseLoc component then overwrites both fields from its first
        /// result row, asking for status 'I' on inspection or 'A' otherwise. Lines without a part
        /// keep any blank location.
        /// </summary>
        private void SetWarehouseLocation(Bridevel.Data.DataRow purcOrderLineRow, bool inspection)
        {
            if (warehouseID.Length > 0 && locationID.Length > 0)
            {
                return;
            }

            string partID = purcOrderLineRow.ToString("PART_ID");
            string defaultWarehouse = purcOrderLineRow.ToString("WAREHOUSE_ID");

            // get warehouse id from purchase order line if not supplied
            if (warehouseID.Length == 0)
            {
                this.warehouseID = defaultWarehouse;
            }
            if (partID.Length > 0)
            {
                getPartDefaultWhseLoc = new Bridevel.Vmfg.Shared.GetPartDefaultWhseLoc(this.DatabaseInstanceName);
                getPartDefaultWhseLoc.Prepare();
                Bridevel.Data.DataRow newGetPartDefWhseLocRow = getPartDefaultWhseLoc.NewInputRow(1);
                newGetPartDefWhseLocRow["PART_ID"] = partID;
                newGetPartDefWhseLocRow["INSPECTION"] = inspection;
                newGetPartDefWhseLocRow["WAREHOUSE_ID"] = this.warehouseID;
                newGetPartDefWhseLocRow["SITE_ID"] = purcOrderLineRow["SITE_ID"];
                if (inspection)
                {
                    newGetPartDefWhseLocRow["REQUESTED_STATUS"] = "I";
                }
                else
                {
                    newGetPartDefWhseLocRow["REQUESTED_STATUS"] = "A";
                }
                getPartDefaultWhseLoc.Execute();
                Bridevel.Data.DataRow defaultWarehouseRow = 
                    (Bridevel.Data.DataRow)((DataTable)getPartDefaultWhseLoc.Tables["GET_DEF_WHSE_LOC_RESULT"]).Rows[0];
                this.warehouseID = defaultWarehouseRow.ToString("WAREHOUSE_ID");
                this.locationID = defaultWarehouseRow.ToString("LOCATION_ID");
            }
        }
        /// <summary>
        /// Returns the next transaction id
        /// </summary>
        /// <returns></returns>
        private int GetNextInvTransID()
        {
            // A new Utility is created on each call. Callers treat the number as a starting point
            // and step past IDs that are already used.
            Bridevel.Vmfg.Shared.Utility utility = new Bridevel.Vmfg.Shared.Utility(this.databaseInstanceName);
            return utility.NextTransID("INVENTORY_TRANS");
        }
    }


}
