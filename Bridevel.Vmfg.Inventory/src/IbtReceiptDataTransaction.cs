/*
 * Records a receipt against an IBT and one of its shippers. The constructor declares the input
 * shape: an IBT_RECEIPT header with IBT_RECEIPT_LINE children, each of which can have TRACE
 * children. OnBeforeSave prepares the shared updaters and trace helper; OnAfterSave runs Transact
 * inside the uncommitted save and then disposes them; OnAfterSaveCommitted runs average costing on
 * the inventory transaction IDs gathered along the way. For each header, Return loads the IBT,
 * builds or validates its lines, and SaveReceipt resolves the shipper and receiver ID and inserts
 * the receiver. Each line matched to a shipper line gets a receiver line and, when its quantity is
 * positive, a linked outbound/inbound INVENTORY_TRANS pair, trace rows and updated IBT quantities.
 */
using System;
using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;
using Bridevel.Vmfg.Inventory;
using Bridevel.Vmfg.Shared;
using System.Collections.Generic;

namespace Bridevel.Vmfg.Inventory
{
    //=========================================================================
    // class IbtReceiptDataTransaction
    //
    /// <summary>
    /// A DataTransaction subclass for the IbtReceiptDataTransaction
    /// </summary>
    //=========================================================================
    public class IbtReceiptDataTransaction : DataTransaction
    {
        //=====================================================================
        // contructor IbtReceiptDataTransaction
        //=====================================================================
        /// <summary>
        /// The IbtReceiptDataTransaction constructor.  It declares the table structure.
        /// </summary>
        //=====================================================================
        public IbtReceiptDataTransaction()
        {
            // The header is the root table; Transact reads it as dataSet.Tables[0] and handles its
            // rows in IBT_ID order.
            TableDefinition headers = DeclareTransaction("VMFG","IBT_RECEIPT", new string[] {"IBT_ID"});
            headers.AddColumn("IBT_ID", typeof(string));
            headers.AddColumn("TRANSACTION_DATE", typeof(DateTime));
            headers.AddColumn("RECEIVER_ID", typeof(string));
            // When true, Return discards any supplied lines and Populate builds one line per open
            // IBT line instead.
            headers.AddColumn("RECEIVE_ALL", typeof(bool));
            // When true, SaveReceiptLineTrans sets the IBT status to "C" even if less than the
            // shipped quantity has arrived.
            headers.AddColumn("CLOSE_SHORT", typeof(bool));
            headers.AddColumn("SHIP_REASON_CD", typeof(string));
            // Optional; when empty, SaveReceipt uses the IBT's only shipper and writes it back
            // here.
            headers.AddColumn("SHIPPER_ID", typeof(string));
            // Optional; when empty, SaveReceipt takes the site from the loaded IBT header.
            headers.AddColumn("SITE_ID", typeof(string));
            // The SITE lookup joins SITE_ID to SITE.ID and brings back ENTITY_ID and SITE_NAME; a
            // missing site is reported under the SiteNotFound message name.
            headers.AddRelatedTable("SITE", "VMFG", "SITE", "SITE_ID", "ID", new string[] { "ENTITY_ID", "SITE_NAME" }).NotFoundErrorMessageName = "SiteNotFound";
            //lines table specs
            TableDefinition lines = headers.AddChildTable("IBT_RECEIPT_LINE", new string[] {"IBT_ID","IBT_LINE_NO"});
            // IBT_RECEIPT_LINE is also the relation name the methods below pass to GetChildRows
            // and GetParentRow.
            lines.AddColumn("IBT_ID", typeof(string));
            lines.AddColumn("IBT_LINE_NO", typeof(int));
            // Quantity in the IBT line's unit of measure; it is what gets added to USER_RECV_QTY.
            lines.AddColumn("USER_QTY", typeof(decimal));
            // Any value the caller sends is overwritten: Validate, Populate and SaveReceipt set it
            // from USER_QTY, converted to the part's stock unit when the units differ.
            lines.AddColumn("STOCK_QTY", typeof(decimal));
            // A null freight is stored as 0 on the receiver line.
            lines.AddColumn("ACT_FREIGHT", typeof(decimal));
            // When empty, DoInventory uses the destination warehouse ID as the inbound location.
            lines.AddColumn("LOCATION_ID", typeof(string));
            lines.AddColumn("SHIPPER_ID", typeof(string));
            lines.AddColumn("SHIPPER_LINE_NO", typeof(int));
            //lines trace table
            TableDefinition traces = lines.AddChildTable("TRACE", new string[] { "IBT_ID", "IBT_LINE_NO", "TRACE_ID" });
            // PrepareTrace selects these rows by IBT_ID and IBT_LINE_NO and consumes their QTY
            // values in order against the received quantity.
            traces.AddColumn("IBT_ID", typeof(string));
            traces.AddColumn("IBT_LINE_NO", typeof(int));
            traces.AddColumn("TRACE_ID", typeof(string));
            traces.AddColumn("QTY", typeof(decimal));
        }
        //private variables
        private Instance instance;
        /// <summary>
        /// Loaded from the first header row in OnBeforeSave and used again after commit for average
        /// costing.
        /// </summary>
        private ApplGlobal applGlobal; 
        /// <summary>
        /// Overwritten whenever a header supplies TRANSACTION_DATE; it dates the receiver, both
        /// inventory rows and IBT.RECEIVED_DATE.
        /// </summary>
        private DateTime transactionDate = DateTime.Today;
        private string userID = "";
        /// <summary>
        /// The caller's TRACE table, set by Transact before each header so PrepareTrace can read
        /// it.
        /// </summary>
        private DataTable traceTable;
        private DataTable dtDemandlinks;
        /// <summary>
        /// Re-prepared by each PrepareTrace call, because the filter it appends depends on the
        /// transaction class.
        /// </summary>
        private Query traceProfileQuery;
        /// <summary>
        /// Prepared once in OnBeforeSave, reused for every header and line, and disposed in
        /// OnAfterSave.
        /// </summary>
        private Updater updaterInvTrans1, updaterIbtLine, updaterIbt,
            updaterReceiverLine, updaterReceiver;
        private bool orderHasTracedParts = false;
        /// <summary>
        /// Filled by DoInventory without duplicates and read by OnAfterSaveCommitted; cleared at
        /// the start of each save.
        /// </summary>
        private List<int> transactionIDs = new List<int>();
        /// <summary>
        /// DoInventory sets outTransID and inTransID for the current line; LinkInventory, the trace
        /// loops and SaveReceiptLine read them, so DoInventory must run first for each line.
        /// </summary>
        private int outTransID, inTransID, receiverLineNo;
        /// <summary>
        /// Shared trace helper; PrepareTrace clears its DataSet before building each entry, so it
        /// only ever holds the latest entry.
        /// </summary>
        private _Trace trace;
        private Ibt ibt;
        /// <summary>
        /// Replaced by LoadIbt for each header; every later step for that header reads the IBT, its
        /// lines and its warehouses from here.
        /// </summary>
        private DataSet ibtDataSet;

        /// <summary>
        /// OnBeforeSave is a framework-invoked callback that fires once per transaction
        /// before OnSaveRow is called for any row.
        /// </summary>
        /// <remarks>
        /// <strong>Framework callback - overridden from DataTransaction.OnBeforeSave</strong>
        /// </remarks>
        /// <param name="dataSet">
        /// The DataSet that will be saved by this Data Transaction. Any or all of its
        /// rows and columns may be altered by this method.
        /// </param>
        protected override void OnBeforeSave(DataSet dataSet)
        {
            base.OnBeforeSave(dataSet);
            // Supplies the UserID stamped on the receiver and inventory rows and the InstanceName
            // passed to ExecuteInventory.
            instance = Dbms.GetInstanceInfo(databaseInstanceName);
            applGlobal = new ApplGlobal(base.DatabaseInstanceName);
            // Without this, IDs from an earlier save on the same object would be costed again
            // after commit.
            transactionIDs.Clear();
            // Globals come from the first header row only, even when the DataSet holds several
            // headers.
            Helpers.LoadApplicationGlobal((DataRow)dataSet.Tables[0].Rows[0], databaseInstanceName, applGlobal);
            trace = new _Trace(base.DatabaseInstanceName);
            trace.Prepare();
            traceProfileQuery = NewQuery();
            
            updaterIbtLine = NewUpdater("IBT_LINE");
            
            // Parameters are stock received quantity, user received quantity, IBT ID and line
            // number, in the order SaveReceiptLineTrans fills them.
            updaterIbtLine.Prepare("update IBT_LINE set RECEIVED_QTY =  ?, USER_RECV_QTY = ? where IBT_ID = ? and LINE_NO = ?");
            
            updaterIbt = NewUpdater("IBT");
            // Parameters are status, received date and IBT ID; run once per received line.
            updaterIbt.Prepare("update IBT set STATUS = ?, RECEIVED_DATE = ? where ID = ? ");
            
            updaterReceiverLine = NewUpdater("IBT_RECEIVER_LINE");
            // The 13 columns listed match, in order, Parameters[0] to Parameters[12] as
            // SaveReceiptLine sets them.
            updaterReceiverLine.Prepare("insert into  IBT_RECEIVER_LINE (RECEIVER_ID,LINE_NO,IBT_ID,IBT_LINE_NO,USER_RECEIVED_QTY,RECEIVED_QTY,ACT_FREIGHT, WAREHOUSE_ID,LOCATION_ID,IN_TRANSACTION_ID,OUT_TRANSACTION_ID,SHIPPER_ID,SHIPPER_LINE_NO)");
            updaterInvTrans1 = NewUpdater("INVENTORY_TRANS");
            // The 17 columns listed match Parameters[0] to Parameters[16] in DoInventory;
            // TRANSACTION_ID comes first so DoInventory can bump it on retry.
            updaterInvTrans1.Prepare("insert into INVENTORY_TRANS (TRANSACTION_ID, IBT_ID, IBT_LINE_NO,PART_ID,TYPE,CLASS,QTY, TRANSACTION_DATE,WAREHOUSE_ID,LOCATION_ID,USER_ID,POSTING_CANDIDATE,ACT_MATERIAL_COST,ACT_LABOR_COST, ACT_BURDEN_COST,ACT_SERVICE_COST, SITE_ID)");
           
            updaterReceiver = NewUpdater("IBT_RECEIVER");
            // The 8 columns listed match Parameters[0] to Parameters[7] as SaveReceipt sets them.
            updaterReceiver.Prepare("insert into  IBT_RECEIVER (ID,IBT_ID,RECEIVED_DATE,USER_ID,MARKED_FOR_PURGE,SHIP_REASON_CD,SHIPPER_ID,SITE_ID)");

        }

        //=====================================================================
        // method OnSaveRow
        //=====================================================================
        /// <summary>
        /// Override DataLogic.DataTransaction.OnSaveRow.
        /// </summary>
        /// <param name="tableName">
        /// Class.OnSaveRow
        /// </param>
        //=====================================================================
        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            // Rows are saved by the base class only; all receipt work happens in OnAfterSave once
            // every row has been saved.
            base.OnSaveRow(tableName, dataRow);
        }
        //=====================================================================
        // method OnAfterSave
        //=====================================================================

        //=====================================================================
        /// <summary>
        /// The Data Transaction has saved all of the rows to the database
        /// but has not yet committed the changes.
        /// </summary>
        /// <remarks>
        /// <strong>Framework callback </strong>
        /// </remarks>
        /// <param name="dataSet">
        /// The DataSet that was saved. Unlike most other callbacks,
        /// any changes you make to the DataSet, either adding or changing
        /// rows, will automatically be saved.
        /// </param>
        //=====================================================================
        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave(dataSet);
            // Running Transact here puts every insert and update it makes into the same
            // uncommitted save as the input rows.
            Transact(dataSet);
            // Marks all rows unchanged, including lines added by Populate and the RECEIVER_ID,
            // SHIPPER_ID and STOCK_QTY values filled in by Transact.
            dataSet.AcceptChanges();
            
            // Releases the objects prepared in OnBeforeSave; the null checks allow for ones that
            // were never created.
            if (trace != null) trace.Dispose();
            if (traceProfileQuery != null) traceProfileQuery.Dispose();
            if (updaterIbtLine != null) updaterIbtLine.Dispose();
            if (updaterIbt != null) updaterIbt.Dispose();
            if (updaterReceiverLine != null) updaterReceiverLine.Dispose();
            if (updaterInvTrans1 != null) updaterInvTrans1.Dispose();
            if (updaterReceiver != null) updaterReceiver.Dispose();
        }



        private void Transact(DataSet dataSet)
        {
            // Select with no filter returns every header row, here sorted by IBT_ID so IBTs are
            // received in a fixed order.
            System.Data.DataRow[] rows = dataSet.Tables[0].Select(null, "IBT_ID ASC");
            foreach (DataRow row in rows)
            {
                // The same TRACE table is used for every header; PrepareTrace narrows it by IBT_ID
                // and line.
                traceTable = (DataTable)dataSet.Tables["TRACE"];
                Return(row);
            }
        }

        private void Return(DataRow inputRow)
        {
            // Must come first: OrderHasTracedParts, Populate, Validate and SaveReceipt all read
            // ibtDataSet.
            LoadIbt(inputRow);
            orderHasTracedParts = OrderHasTracedParts();
            // Receive-all builds its lines in Populate, which clears this header's traces. A transfer
            // with a traced part would then always fail in PrepareTrace with IbtTraceReqd, so it
            // is rejected here first.
            if (inputRow.ToBoolean("RECEIVE_ALL"))
            {
                if (orderHasTracedParts)
                {
                    throw new UserException(this, "IbtHasTrcReceiveAllNotAllowed", new Object[] { inputRow.ToString("IBT_ID") });
                }
                else
                {
                    Populate(inputRow);
                }
            }
            else
            {
                Validate(inputRow);
            }
            // Gives each header a new, empty demand-link table.
            PopulateDSLLinks(inputRow);
            // Runs for both branches, after the lines have been built or checked.
            SaveReceipt(inputRow);
        }

        private bool OrderHasTracedParts()
        {
            // Returns true as soon as any IBT line's part has a TRACE_PROFILE row; lines without a
            // part are skipped and an IBT with no lines gives false.
            bool hasTracedParts = false;
            Query query = NewQuery();
            query.Prepare("select PART_ID from VMFG.TRACE_PROFILE where PART_ID = ?");
            foreach (DataRow ibtLineRow in ibtDataSet.Tables["IBT_LINE"].Rows)
            {
                // Once a match is found, the remaining lines are not queried.
                if (hasTracedParts)
                    break;
                // The part comes from the related-part column VMFG:PART:ID on the loaded IBT line.
                if (ibtLineRow.IsNull("VMFG:PART:ID") == false)
                {
                    query.Parameters[0] = ibtLineRow["VMFG:PART:ID"];
                    query.Execute();
                    hasTracedParts = query.Read();
                }
            }
            // The reader is closed once, after the loop.
            query.CloseReader();
            return hasTracedParts;
        }

        private void LoadIbt(DataRow inputRow)
        {
            // A new Ibt object is loaded for each header, so nothing from a previous IBT is
            // carried over.
            ibt = new Ibt(base.DatabaseInstanceName);
            ibt.Load(inputRow.ToString("IBT_ID"));
            ibtDataSet = ibt.DataSet;
            // An empty header table means the IBT_ID did not match, and the whole receipt stops
            // with IbtReceiverIbtNotFound.
            if (ibtDataSet.Tables[0].Rows.Count == 0)
            {
                throw new UserException(this, "IbtReceiverIbtNotFound", new Object[] { inputRow.ToString("IBT_ID") });
            }
        }

        private void Validate(DataRow inputRow)
        {
            bool overReceiptAllowed = false;
            string lineStatus = "";
            decimal receivedQty = 0.0M;
            decimal userQty = 0.0M;
            foreach (DataRow childRow in inputRow.GetChildRows("IBT_RECEIPT_LINE"))
            {
                int ibtLineNo = childRow.ToInt32("IBT_LINE_NO");
                // Each supplied line must match a LINE_NO on the loaded IBT; otherwise
                // IbtReceiverIbtLineNotFound names it as IBT/line.
                System.Data.DataRow[] ibtLines = ibtDataSet.Tables["IBT_LINE"].Select("LINE_NO = " + ibtLineNo.ToString());
                if (ibtLines.Length == 0)
                {
                    throw new UserException(this, "IbtReceiverIbtLineNotFound", new Object[] { inputRow.ToString("IBT_ID") + "/" + ibtLineNo.ToString() });
                }
                DataRow ibtLineRow = (DataRow)ibtLines[0];
                // Stock quantity defaults to the user quantity and is replaced only for a part
                // line whose IBT unit differs from the part's stock unit.
                childRow["STOCK_QTY"] = childRow["USER_QTY"];
                if (ibtLineRow.IsNull("PART_ID") == false)
                {
                    string stockUM = ibtLineRow.ToString("VMFG:PART:STOCK_UM");
                    string ibtUnitOfMeasure = ibtLineRow.ToString("IBT_UM");
                    // Unlike Populate and SaveReceipt, an empty IBT_UM is not swapped for the
                    // stock unit here, so it is passed to the conversion as FROM_UM when it
                    // differs.
                    if (!ibtUnitOfMeasure.Equals(stockUM))
                    {
                        decimal ibtStockQty = 0.0M;
                        UnitofMeasureConversion unitOfMeasureConversion = new UnitofMeasureConversion(DatabaseInstanceName);
                        unitOfMeasureConversion.Prepare();
                        // One input row with entry 1; the single result row in CONVERT_UM_RESULT
                        // gives TO_QTY. For example, if a box is defined as 12 of the stock unit,
                        // USER_QTY 2 becomes STOCK_QTY 24.
                        DataRow umInputRow = unitOfMeasureConversion.NewInputRow(1);
                        umInputRow["PART_ID"] = ibtLineRow.ToString("PART_ID");
                        umInputRow["FROM_UM"] = ibtUnitOfMeasure;
                        umInputRow["TO_UM"] = stockUM;
                        umInputRow["FROM_QTY"] = childRow.ToDecimal("USER_QTY");
                        unitOfMeasureConversion.Execute();
                        ibtStockQty = ((DataRow)unitOfMeasureConversion.Tables["CONVERT_UM_RESULT"].Rows[0]).ToDecimal("TO_QTY");
                        childRow["STOCK_QTY"] = ibtStockQty;
                    }
                }
                userQty = childRow.ToDecimal("USER_QTY");
                // ToString on a null column gives an empty string, which is read as 0 received.
                string receivedText = ibtLines[0]["USER_RECV_QTY"].ToString();
                if (receivedText.Length == 0)
                {
                    receivedText = "0.0";
                }
                receivedQty = Convert.ToDecimal(receivedText);
                lineStatus = ibtLines[0]["LINE_STATUS"].ToString();
                // overReceiptAllowed is never set to true in this method, so every line is
                // checked.
                if (!overReceiptAllowed)
                {
                    // The line is refused when its earlier received quantity is at least its
                    // ordered quantity, or when its status is anything but "A".
                    if (receivedQty >= ibtLineRow.ToDecimal("USER_ORDER_QTY") || lineStatus != "A")
                    {
                        // The message takes no arguments, so it does not name which line was
                        // refused.
                        throw new UserException(this, "IbtLineFullyReceived", new object[] { });
                    }
                }
            }
        }

        private void Populate(DataRow inputRow)
        {
            // The header's own DataSet, so the new lines land in the same table OnAfterSave
            // returns.
            DataTable lines = (DataTable)inputRow.Table.DataSet.Tables["IBT_RECEIPT_LINE"];
            // Supplied lines and their TRACE children are removed so the receipt holds only the
            // lines built below.
            foreach (DataRow oldLine in inputRow.GetChildRows("IBT_RECEIPT_LINE"))
            {
                foreach (DataRow oldTrace in oldLine.GetChildRows("TRACE"))
                {
                    inputRow.Table.DataSet.Tables["TRACE"].Rows.Remove(oldTrace);
                }
                lines.Rows.Remove(oldLine);
            }
            decimal orderQty = 0.0M;
            decimal receivedQty = 0.0M;
            string lineStatus = "";
            int lineNo = 0;
            // Only IBT lines with positive ordered quantity, quantity still open and status "A"
            // get a line; the rest are left out.
            foreach (DataRow ibtLineRow in ibtDataSet.Tables["IBT_LINE"].Rows)
            {
                orderQty = ibtLineRow.ToDecimal("USER_ORDER_QTY");
                receivedQty = ibtLineRow.ToDecimal("USER_RECV_QTY");
                lineStatus = ibtLineRow.ToString("LINE_STATUS");
                lineNo = ibtLineRow.ToInt32("LINE_NO");
                if (orderQty > 0 && orderQty > receivedQty && lineStatus.Equals("A"))
                {
                    DataRow lineRow = (DataRow)lines.NewRow();
                    lineRow["IBT_ID"] = inputRow["IBT_ID"];
                    lineRow["IBT_LINE_NO"] = lineNo;
                    // Receives the whole open balance: ordered 10 with 4 received gives USER_QTY
                    // 6.
                    lineRow["USER_QTY"] = orderQty - receivedQty;
                    lineRow["STOCK_QTY"] = lineRow["USER_QTY"];
                    if (ibtLineRow.IsNull("PART_ID") == false)
                    {
                        string stockUM = ibtLineRow.ToString("VMFG:PART:STOCK_UM");
                        string ibtUnitOfMeasure = ibtLineRow.ToString("IBT_UM");
                        // An empty IBT unit is read as the stock unit, which avoids a conversion.
                        if (ibtUnitOfMeasure.Length == 0)
                        {
                            ibtUnitOfMeasure = stockUM;
                        }
                        if (!ibtUnitOfMeasure.Equals(stockUM))
                        {
                            decimal ibtStockQty = 0.0M;
                            UnitofMeasureConversion unitOfMeasureConversion = new UnitofMeasureConversion(DatabaseInstanceName);
                            unitOfMeasureConversion.Prepare();
                            DataRow umInputRow = unitOfMeasureConversion.NewInputRow(1);
                            umInputRow["PART_ID"] = ibtLineRow.ToString("PART_ID");
                            umInputRow["FROM_UM"] = ibtUnitOfMeasure;
                            umInputRow["TO_UM"] = stockUM;
                            umInputRow["FROM_QTY"] = lineRow["USER_QTY"];
                            unitOfMeasureConversion.Execute();
                            ibtStockQty = ((DataRow)unitOfMeasureConversion.Tables["CONVERT_UM_RESULT"].Rows[0]).ToDecimal("TO_QTY");
                            lineRow["STOCK_QTY"] = ibtStockQty;
                        }
                    }
                    // The row is added only after STOCK_QTY is final.
                    lines.Rows.Add(lineRow);
                }
            }
        }

        private void PopulateDSLLinks(DataRow inputRow)
        {
            dtDemandlinks = new DataTable();
        }

        private DataTable GetDemandLinks(DataRow inputRow, string supplyType)
        {
            // Builds one input row whose entry number is the IBT line number, asking for demand
            // links against this IBT line as supply of the given type.
            Bridevel.Vmfg.Shared.GetDemandLinks demandLinks = new Bridevel.Vmfg.Shared.GetDemandLinks(DatabaseInstanceName);
            demandLinks.Prepare();
            DataRow linkInputRow = demandLinks.NewInputRow(inputRow.ToInt32("IBT_LINE_NO"));
            // The stock quantity, not the user quantity, is the transaction quantity looked up.
            linkInputRow["TRANSACTION_QTY"] = inputRow["STOCK_QTY"];
            linkInputRow["SUPPLY_TYPE"] = supplyType;
            linkInputRow["SUPPLY_BASE_ID"] = inputRow["IBT_ID"];
            linkInputRow["SUPPLY_SEQ_NO"] = inputRow["IBT_LINE_NO"];
            demandLinks.Execute();
            // The caller reads DEMAND_LINKS_RESULT, filtering it by ENTRY_NO.
            return (DataTable)demandLinks.Tables["DEMAND_LINKS_RESULT"];
        }

        private void SaveReceipt(DataRow headerRow)
        {
            Query query = NewQuery();
            
            // CLOSE_SHORT counts only when it is present and true; null means false.
            bool closeShort = false;
            if (headerRow.IsNull("CLOSE_SHORT") == false)
            {
                if (headerRow.ToBoolean("CLOSE_SHORT").Equals(true))
                {
                    closeShort = true;
                }
            }
            string ibtID = headerRow.ToString("IBT_ID");
            string siteID = headerRow.ToString("SITE_ID");
            string shipperID = headerRow.ToString("SHIPPER_ID");
            int recCount = 0;
            // With no shipper given, the IBT must have exactly one; reading stops at the second
            // row, since two are already too many.
            if (shipperID.Length == 0)
            {
                query.Prepare("select SHIPPER_ID  from VMFG.IBT_SHIPPER where IBT_ID = ?");
                query.Parameters[0] = ibtID;
                query.Execute(); 
                while (query.Read())
                {
                    shipperID = query.ToString("SHIPPER_ID");
                    recCount++;
                    if (recCount > 1) 
                        break;
                }
                query.CloseReader();
                if (recCount > 1)
                {
                    // Two or more shippers: the caller has to choose one.
                    throw new UserException(this, "IbtReceiptShipperIDReqd", new object[] { });
                }
                else if (recCount == 0)
                {
                    throw new UserException(this, "IbtReceiptNoShipperIDsFound", new object[] { });
                }
            }
            else
            {
                // A supplied shipper must belong to this IBT; a count other than 1 is rejected
                // with IbtReceiptShipperIDNotFound.
                query.Prepare("select count(*) as RECORD_COUNT from VMFG.IBT_SHIPPER where SHIPPER_ID = ? and IBT_ID = ?");
                query.Parameters[0] = shipperID;
                query.Parameters[1] = ibtID;
                query.Execute();
                if (query.Read())
                {
                    recCount = query.ToInt32("RECORD_COUNT");
                }
                query.CloseReader();

                if (recCount != 1)
                {
                    throw new UserException(this, "IbtReceiptShipperIDNotFound", new Object[] { shipperID });
                }
            }
            // Written back so the receiver insert below and the returned DataSet carry the
            // resolved shipper.
            headerRow["SHIPPER_ID"] = shipperID;

            // The IBT header row supplies the site fallback here and the warehouses in
            // DoInventory.
            DataRow ibtHeaderRow = (DataRow)ibtDataSet.Tables["IBT"].Rows[0];

            if (siteID.Length == 0) siteID = ibtHeaderRow.ToString("SITE_ID");

            DataRow ibtLineDetailRow = null;
            DataRow ibtLineRow = null;
            string receiverID = headerRow.ToString("RECEIVER_ID");
            userID = instance.UserID;
            decimal ibtLineUserQty = 0.0M;
            //incoming transaction date for receipt.
            if (headerRow.IsNull("TRANSACTION_DATE") == false)
            {
                transactionDate = headerRow.ToDateTime("TRANSACTION_DATE");
            }

            // With no receiver ID given, numbers are drawn from the IBT_RECEIVER numbering until
            // one is found that is not already in IBT_RECEIVER; each draw advances the counter, so
            // a taken number is skipped.
            if (receiverID.Length == 0)
            {
                string tableName, columnName;
                int lastUsed;
                bool partPrefix;
                short maxLength;
                bool exists = true;
                while (exists)
                {
                    receiverID = Dbms.GetNextNumberAndAdvance(databaseInstanceName, "VMFG", "IBT_RECEIVER", "ID", "GENERAL", siteID,
                                        out tableName, out columnName,
                                        out lastUsed, out partPrefix, out maxLength);
                    Query exQ = NewQuery();
                    exQ.Prepare("select ID from VMFG.IBT_RECEIVER where ID = ?");
                    exQ.Parameters[0] = receiverID;
                    exQ.Execute();
                    exists = exQ.Read();
                    exQ.Dispose();
                }
                // Written back so the caller can see the generated receiver ID.
                headerRow["RECEIVER_ID"] = receiverID;
            }
            
            // The receiver header is inserted before any of its lines; MARKED_FOR_PURGE starts as
            // "N".
            updaterReceiver.Parameters[0] = receiverID;
            updaterReceiver.Parameters[1] = ibtID;
            updaterReceiver.Parameters[2] = transactionDate;
            updaterReceiver.Parameters[3] = userID;
            updaterReceiver.Parameters[4] = "N";
            updaterReceiver.Parameters[5] = headerRow["SHIP_REASON_CD"];
            updaterReceiver.Parameters[6] = headerRow["SHIPPER_ID"];
            updaterReceiver.Parameters[7] = siteID;
            updaterReceiver.Execute();
            // Receiver line numbers follow the input line order, starting at 1; a line with no
            // matching shipper line still uses up a number.
            receiverLineNo = 0;
            int ibtLineNo = 0;
            foreach (DataRow childRow in headerRow.GetChildRows("IBT_RECEIPT_LINE"))
            {
                receiverLineNo++;
                ibtLineNo = childRow.ToInt32("IBT_LINE_NO");
                ibtLineUserQty = childRow.ToDecimal("USER_QTY");
                string criteria = "IBT_ID = '" + ibtID + "' and LINE_NO = " + ibtLineNo.ToString();
                // The loaded IBT line is used only for the part's stock unit of measure.
                ibtLineRow = (DataRow)ibtDataSet.Tables["IBT_LINE"].Select(criteria)[0];
                DataSet stuff = new DataSet();
                query = NewQuery();
                
                // Joins the shipper line, shipper, IBT and IBT line for this shipper, IBT and
                // line; the first row supplies the quantities, units, status and transit location
                // used below.
                query.Prepare("select IL.IBT_ID AS IBT_ID, IL.LINE_NO AS LINE_NO, SL.LINE_NO AS SL_LINE_NO, SL.SHIPPER_ID as SL_SHIPPER_ID, IL.SHIPPED_QTY AS SHIPPED_QTY, IL.USER_SHIPPED_QTY AS USER_SHIPPED_QTY, IL.IBT_UM AS IBT_UM, IL.PART_ID AS PART_ID, IL.USER_RECV_QTY AS USER_RECV_QTY, IL.RECEIVED_QTY AS RECEIVED_QTY,  I.RECEIVED_DATE AS RECEIVED_DATE, IL.UNIT_PRICE AS UNIT_PRICE, IL.LINE_STATUS AS LINE_STATUS, IL.DEM_ALLOCATED_QTY AS DEM_ALLOCATED_QTY, IL.DEM_FULFILLED_QTY AS DEM_FULFILLED_QTY, IL.TRANSIT_LOC_ID AS TRANSIT_LOC_ID, I.TO_WHSE_ID AS TO_WHSE_ID, SL.USER_SHIPPED_QTY AS SL_USER_SHIPPED_QTY, IL.USER_ORDER_QTY AS USER_ORDER_QTY from VMFG.IBT_SHIPPER_LINE AS SL, VMFG.IBT_SHIPPER AS S, VMFG.IBT AS I, VMFG.IBT_LINE AS IL where S.SHIPPER_ID = ? and SL.IBT_LINE_NO = ? and SL.IBT_ID = ? and S.SHIPPER_ID = SL.SHIPPER_ID and I.ID = S.IBT_ID and IL.IBT_ID = I.ID and IL.LINE_NO = SL.IBT_LINE_NO");
                query.Parameters[0] = shipperID;
                query.Parameters[1] = ibtLineNo;
                query.Parameters[2] = ibtID;
                query.FillDataSet(stuff, "IBT_LINE_DETAIL");
                query.Close();
                query.Dispose();
                // A line on the IBT that is missing from the chosen shipper gets no receiver line,
                // inventory or IBT updates.
                if (stuff.Tables["IBT_LINE_DETAIL"].Rows.Count != 0)
                {
                    ibtLineDetailRow = (DataRow)stuff.Tables["IBT_LINE_DETAIL"].Rows[0];
                    if (ibtLineDetailRow.IsNull("PART_ID") == false)
                    {
                        // STOCK_QTY is worked out again here from USER_QTY and the queried IBT_UM,
                        // replacing whatever Validate or Populate set; lines without a part keep
                        // the earlier value.
                        string stockUM = ibtLineRow.ToString("VMFG:PART:STOCK_UM");
                        string ibtUnitOfMeasure = ibtLineDetailRow.ToString("IBT_UM");
                        if (ibtUnitOfMeasure.Length == 0)
                        {
                            ibtUnitOfMeasure = stockUM;
                        }
                        if (!ibtUnitOfMeasure.Equals(stockUM))
                        {
                            decimal ibtStockQty = 0.0M;
                            //Lets see if UM conversions are defined
                            UnitofMeasureConversion unitOfMeasureConversion = new UnitofMeasureConversion(DatabaseInstanceName);
                            unitOfMeasureConversion.Prepare();
                            DataRow umInputRow = unitOfMeasureConversion.NewInputRow(1);
                            umInputRow["PART_ID"] = ibtLineDetailRow.ToString("PART_ID");
                            umInputRow["FROM_UM"] = ibtUnitOfMeasure;
                            umInputRow["TO_UM"] = stockUM;
                            umInputRow["FROM_QTY"] = ibtLineUserQty;
                            unitOfMeasureConversion.Execute();
                            ibtStockQty = ((DataRow)unitOfMeasureConversion.Tables["CONVERT_UM_RESULT"].Rows[0]).ToDecimal("TO_QTY");
                            childRow["STOCK_QTY"] = ibtStockQty;
                        }
                        else
                        {
                            childRow["STOCK_QTY"] = ibtLineUserQty;
                        }

                    }
                    // Must run before SaveReceiptLine, which writes the inbound and outbound
                    // transaction IDs this call sets.
                    SaveReceiptLineTrans(childRow, ibtLineDetailRow, closeShort);
                    SaveReceiptLine(childRow, ibtLineDetailRow, receiverID, receiverLineNo);
                    // Clears the detail rows before the next line fills a new DataSet.
                    stuff.Clear();
                }
            }
        }

        private void SaveReceiptLine(DataRow receiverLineRow, DataRow ibtLineRow, string receiverID, int lineNo)
        {
            updaterReceiverLine.Parameters[0] = receiverID;
            updaterReceiverLine.Parameters[1] = lineNo;
            // ibtLineRow here is the shipper-line detail row, so IBT_ID, LINE_NO and the SL_
            // columns come from the joined query.
            updaterReceiverLine.Parameters[2] = ibtLineRow["IBT_ID"];
            updaterReceiverLine.Parameters[3] = ibtLineRow["LINE_NO"];
            updaterReceiverLine.Parameters[4] = receiverLineRow["USER_QTY"];
            updaterReceiverLine.Parameters[5] = receiverLineRow["STOCK_QTY"];
            updaterReceiverLine.Parameters[6] = (receiverLineRow.IsNull("ACT_FREIGHT")) ? 0 : receiverLineRow["ACT_FREIGHT"];
            // The receiving warehouse is always the IBT header's TO_WHSE_ID.
            updaterReceiverLine.Parameters[7] = ibtDataSet.Tables["IBT"].Rows[0]["TO_WHSE_ID"];
            updaterReceiverLine.Parameters[8] = receiverLineRow["LOCATION_ID"];
            // Set by DoInventory for the current line.
            updaterReceiverLine.Parameters[9] = inTransID;
            updaterReceiverLine.Parameters[10] = outTransID;
            updaterReceiverLine.Parameters[11] = ibtLineRow["SL_SHIPPER_ID"];
            updaterReceiverLine.Parameters[12] = ibtLineRow["SL_LINE_NO"];
            updaterReceiverLine.Execute();
        }

        private void SaveReceiptLineTrans(DataRow receiverLineRow, DataRow ibtLineRow, bool closeShort)
        {
            decimal recvUserQty = receiverLineRow.ToDecimal("USER_QTY");
            // A zero or negative quantity writes no inventory, trace or IBT changes; SaveReceipt
            // still inserts the receiver line.
            if (recvUserQty <= 0) return;
            decimal recvStockQty = receiverLineRow.ToDecimal("STOCK_QTY");
            string ibtID = receiverLineRow.ToString("IBT_ID");
            string ibtLineNo = receiverLineRow.ToString("IBT_LINE_NO");
            // The outbound side runs first: DoInventory sets outTransID, then PrepareTrace builds
            // its trace entry.
            DoInventory(receiverLineRow, ibtLineRow, "O");
            int entryNum;
            // PrepareTrace returns 0 when there is nothing to trace; the entries it builds start
            // at 1.
            entryNum = PrepareTrace(recvStockQty, ibtLineRow, "A", "O");
            foreach (DataRow row in trace.Tables["_TRACE_DETAIL"].Select("ENTRY_NO = " + entryNum.ToString()))
            {
                // The transaction ID is stamped on each detail row before LinkTrace reads it back.
                row["INV_TRANSACTION_ID"] = outTransID;
                LinkTrace(row, "O");
            }

            DoInventory(receiverLineRow, ibtLineRow, "I");
            // A second PrepareTrace call clears the first entry and rebuilds it from the same
            // input traces for the inbound side.
            entryNum = PrepareTrace(recvStockQty, ibtLineRow, "A", "I");
            foreach (DataRow row in trace.Tables["_TRACE_DETAIL"].Select("ENTRY_NO = " + entryNum.ToString()))
            {
                row["INV_TRANSACTION_ID"] = inTransID;
                LinkTrace(row, "I");
            }
            //Now we need to link the inventory records to each other.
            LinkInventory();
            // The receipt date, or its fallback, is written to IBT.RECEIVED_DATE.
            DataRow receiverRow = (DataRow)receiverLineRow.GetParentRow("IBT_RECEIPT_LINE");
            // "S" is kept unless the line is closed short or is now fully received; for example,
            // shipped 10, previously received 6, now receiving 4 gives 10 >= 10 and status "C".
            string ibtStatus = "S";
            //closeShort indicating intentional closing of receipt line
            //or a total received quantity that is greater than or equal to ship quantity indicates completed
            if (closeShort || (ibtLineRow.ToDecimal("RECEIVED_QTY") + recvStockQty >= ibtLineRow.ToDecimal("SHIPPED_QTY")))
            {
                ibtStatus = "C";
            }
            // The IBT header is updated once per received line, so its stored status is the one
            // worked out for the last line processed.
            updaterIbt.Parameters[0] = ibtStatus;
            updaterIbt.Parameters[1] = transactionDate;
            updaterIbt.Parameters[2] = ibtID;
            updaterIbt.Execute();

            // Both received quantities come from the detail query, so they are the values before
            // this receipt: received 6 plus 4 in stock units stores 10.
            decimal userReceivedQty = ibtLineRow.ToDecimal("USER_RECV_QTY");
            decimal receivedQty = ibtLineRow.ToDecimal("RECEIVED_QTY");
            updaterIbtLine.Parameters[0] = receivedQty + recvStockQty;
            updaterIbtLine.Parameters[1] = userReceivedQty + recvUserQty;
            updaterIbtLine.Parameters[2] = ibtID;
            updaterIbtLine.Parameters[3] = ibtLineNo;
            updaterIbtLine.Execute();
        }

        private void DoDemandSupplyLink(DataRow receiverLineRow, DataRow ibtLineRow)
        {
            // Demand links are requested with supply type "WH" for this receipt line.
            dtDemandlinks = GetDemandLinks(receiverLineRow, "WH");
            int lineNo = ibtLineRow.ToInt32("LINE_NO");
            decimal qtyToReceive = 0.0M;
            string whseStatus = string.Empty;
            // Only result rows for this line with positive received and assigned quantities
            // produce an INV_TRANS_DIST row linking the inbound and outbound transactions.
            foreach (DataRow childRow in dtDemandlinks.Select("ENTRY_NO = " + lineNo.ToString() + " and LINK_RECEIVED_QTY > 0 and ASSIGN_QTY > 0"))
            {
                Updater distUpdater = NewUpdater("INV_TRANS_DIST");
                distUpdater.Prepare("insert into  INV_TRANS_DIST (IN_TRANS_ID, OUT_TRANS_ID, DIST_QTY, DEMAND_SUPPLY_ID))");
                distUpdater.Parameters[0] = inTransID;
                distUpdater.Parameters[1] = outTransID;
                distUpdater.Parameters[2] = qtyToReceive;
                distUpdater.Parameters[3] = whseStatus;
                distUpdater.Execute();
                distUpdater.Dispose();
            }
        }

        private void LinkTrace(DataRow traceRow, string direction)
        {
            DataRow detailRow = (DataRow)traceRow.GetParentRow("_TRACE_DETAIL");
            // A detail row with no parent entry writes nothing.
            if (detailRow == null) return;
            string partID = detailRow.ToString("PART_ID");
            decimal qty = traceRow.ToDecimal("QTY");
            // The same trace quantity is stored negative for the outbound transaction and positive
            // for the inbound, so 5 units give -5 and 5.
            if (direction == "O")
            {
                //Qty must be negative on outbound
                qty *= -1;
            }
            string traceID = traceRow.ToString("TRACE_ID");
            int transactionID = traceRow.ToInt32("INV_TRANSACTION_ID");

            // A new updater is prepared and disposed for each trace row.
            Updater updaterTracedInventory = NewUpdater("TRACE_INV_TRANS");
            updaterTracedInventory.Prepare("insert into  TRACE_INV_TRANS (PART_ID, TRACE_ID, TRANSACTION_ID, QTY)");
            updaterTracedInventory.Parameters[0] = partID;
            updaterTracedInventory.Parameters[1] = traceID;
            updaterTracedInventory.Parameters[2] = transactionID;
            updaterTracedInventory.Parameters[3] = qty;
            updaterTracedInventory.Execute();
            updaterTracedInventory.Dispose();
        }

        protected override void OnAfterSaveCommitted(DataSet dataSet)
        {
            base.OnAfterSaveCommitted(dataSet);
            // Costs each collected inventory transaction in the order DoInventory added it.
            foreach(int t in transactionIDs)
            {
                try
                {
                    String errMsg= Helpers.PerformAverageCosting(applGlobal, t, databaseInstanceName);
                                    // A non-empty message is turned into an exception; either way
                                    // the DataSet is cleared and the exception rethrown, and later
                                    // IDs in the list are not costed.
                                    if (errMsg.Length > 0)
                                    {
                                        {
                                            dataSet.Clear();
                                            throw new Exception(errMsg);
                                        }

                                    }
                }
                catch (Exception e)
                {
                    dataSet.Clear();
                    throw e;
                }
            }

        }
        private void DoInventory(DataRow receiverLineRow, DataRow ibtLineRow, string transType)
        {
            int transactionID = 0;
            string locationID = string.Empty;
            string whseID = string.Empty;
            string siteID = string.Empty;
            // Outbound moves leave the source warehouse at the line's transit location; inbound
            // moves arrive at the destination warehouse.
            string fromWhseID = ibtDataSet.Tables["IBT"].Rows[0]["FROM_WHSE_ID"].ToString();
            string toWhseID = ibtDataSet.Tables["IBT"].Rows[0]["TO_WHSE_ID"].ToString();
            string transitLocID = ibtLineRow.ToString("TRANSIT_LOC_ID");
            string toLocationID = receiverLineRow.ToString("LOCATION_ID");
            // When no location is given, the destination warehouse ID is used as the inbound
            // location.
            if (toLocationID.Length == 0) toLocationID = toWhseID;
            if (transType == "I")
            {
                inTransID = 0;
                inTransID = GetNextTransID();
                transactionID = inTransID;
                locationID = toLocationID;
                whseID = toWhseID;
                // The inbound site is read from the destination warehouse's SITE_ID column on the
                // IBT row.
                siteID = ibtDataSet.Tables["IBT"].Rows[0]["TO_WAREHOUSE:SITE_ID"].ToString();
            }
            else
            {
                outTransID = 0;
                outTransID = GetNextTransID();
                transactionID = outTransID;
                locationID = transitLocID;
                whseID = fromWhseID;
                // The outbound site is read from the source warehouse's SITE_ID column on the IBT
                // row.
                siteID = ibtDataSet.Tables["IBT"].Rows[0]["FROM_WAREHOUSE:SITE_ID"].ToString();
            }
            String instanceName = instance.InstanceName;
            // Used only to run the prepared insert through ExecuteInventory.
            InventoryTransactionDataTransaction itdt = new InventoryTransactionDataTransaction();
            updaterInvTrans1.Parameters[0] = transactionID;
            updaterInvTrans1.Parameters[1] = ibtLineRow["IBT_ID"];
            updaterInvTrans1.Parameters[2] = ibtLineRow["LINE_NO"];
            updaterInvTrans1.Parameters[3] = ibtLineRow["PART_ID"];
            updaterInvTrans1.Parameters[4] = transType;
            updaterInvTrans1.Parameters[5] = "A";
            // Both directions store the same positive stock quantity; TYPE "I" or "O" tells them
            // apart.
            updaterInvTrans1.Parameters[6] = receiverLineRow["STOCK_QTY"];
            updaterInvTrans1.Parameters[7] = transactionDate;
            updaterInvTrans1.Parameters[8] = whseID;
            updaterInvTrans1.Parameters[9] = locationID;
            updaterInvTrans1.Parameters[10] = userID;
            // Rows are flagged as posting candidates with all four actual costs at zero.
            updaterInvTrans1.Parameters[11] = "Y";
            updaterInvTrans1.Parameters[12] = 0.0M;
            updaterInvTrans1.Parameters[13] = 0.0M;
            updaterInvTrans1.Parameters[14] = 0.0M;
            updaterInvTrans1.Parameters[15] = 0.0M;
            updaterInvTrans1.Parameters[16] = siteID;
            // When ExecuteInventory returns false, the insert is retried with the next ID: if 500
            // fails, 501 is tried, and so on until one succeeds.
            while (!itdt.ExecuteInventory(updaterInvTrans1, instanceName))
            {
                
                transactionID++;
                updaterInvTrans1.Parameters[0] = transactionID;
            }
            // Stores the ID that was actually written, which may be higher than the one
            // GetNextTransID gave.
            if (transType == "I")
            {
                inTransID = transactionID;
            }
            else
            {
                outTransID = transactionID;
            }
            //If this is the first time that we get a successful inventory write for a line
            //we add it to transaction id list for performing average costing.
            if (!transactionIDs.Contains(transactionID))
                transactionIDs.Add(transactionID);
        }

        /// <summary>
        /// Points each transaction of the pair at the other: with out 500 and in 501, row 500 gets
        /// TRANSFER_TRANS_ID 501 and row 501 gets 500.
        /// </summary>
        private void LinkInventory()
        {
            Updater updInvTrans;
            updInvTrans = NewUpdater("INVENTORY_TRANS");
            updInvTrans.Prepare("update INVENTORY_TRANS set TRANSFER_TRANS_ID = ? where TRANSACTION_ID = ?");
            updInvTrans.Parameters[0] = inTransID;
            updInvTrans.Parameters[1] = outTransID;
            updInvTrans.Execute();
            updInvTrans.Dispose();
            updInvTrans = NewUpdater("INVENTORY_TRANS");
            updInvTrans.Prepare("update INVENTORY_TRANS set TRANSFER_TRANS_ID = ? where TRANSACTION_ID = ?");
            updInvTrans.Parameters[0] = outTransID;
            updInvTrans.Parameters[1] = inTransID;
            updInvTrans.Execute();
            updInvTrans.Dispose();
        }

        private int GetNextTransID()
        {
            Utility utility = new Utility(databaseInstanceName);
            // Gives a starting ID only; DoInventory moves past it if the insert is refused.
            return utility.NextTransID("INVENTORY_TRANS");
        }

        private int PrepareTrace(decimal recvQty, DataRow ibtLineRow,
                string transClass, string transType)
        {
            int entryNum = 0;
            string partID = ibtLineRow.ToString("PART_ID");
            // Lines without a part give entry 0 and no trace rows.
            if (partID.Length == 0) return entryNum;
            decimal qtyRemaining = recvQty;
            string criteria = "";
            string wherex = " and";

            // Chooses the TRACE_PROFILE flag filter; this class passes only "A", which matches
            // either the receipt or the issue flag.
            if (transClass.Equals("R"))
            {
                wherex = wherex + " APPLY_TO_REC = 'Y' ";
            }
            else if (transClass.Equals("I"))
            {
                wherex = wherex + " APPLY_TO_ISSUE = 'Y' ";
            }
            else if (transClass.Equals("A"))
            {
                wherex = wherex + " (APPLY_TO_ISSUE = 'Y' OR APPLY_TO_REC = 'Y') ";
            }

            criteria = "select PART_ID,NUMBERING_ID,APPLY_TO_REC,APPLY_TO_ISSUE,APPLY_TO_ADJ, APPLY_TO_LABOR,APROPERTY_1_REQD,APROPERTY_2_REQD,APROPERTY_3_REQD,APROPERTY_4_REQD, APROPERTY_5_REQD,NPROPERTY_1_REQD,NPROPERTY_2_REQD,NPROPERTY_3_REQD,NPROPERTY_4_REQD, NPROPERTY_5_REQD,MAX_LOT_QTY  from VMFG.TRACE_PROFILE  where PART_ID = ?";
            criteria = criteria + wherex;
            traceProfileQuery.Prepare(criteria);
            traceProfileQuery.Parameters[0] = partID;
            traceProfileQuery.Execute();
            // A part with no matching profile is not traced, and entry 0 is returned without
            // touching the trace DataSet.
            if (traceProfileQuery.Read() == false)
            {
                traceProfileQuery.CloseReader();
                return entryNum;
            }
            traceProfileQuery.CloseReader();

            string docType = "IBT";
            string baseID = ibtLineRow.ToString("IBT_ID");
            string childID = ibtLineRow.ToString("LINE_NO");
            // Picks the caller's TRACE rows for this IBT line.
            criteria = " IBT_ID = '" + baseID + "'";
            criteria = criteria + " and IBT_LINE_NO = " + childID;

            System.Data.DataRow[] rows = traceTable.Select(criteria);
            // A traced part must come with at least one trace row for its line, otherwise
            // IbtTraceReqd names IBT, line and part.
            if (rows.Length == 0)
            {
                throw new UserException(this, "IbtTraceReqd", new Object[] { baseID, childID, partID });
            }
            // Drops any earlier entry so that this call builds a single entry numbered 1.
            trace.DataSet.Clear();
            entryNum = 0;
            for (int i = 0; i < rows.Length; i++)
            {
                DataRow traceRow = (DataRow)rows[i];
                // The entry's input row is created on the first trace row only, carrying the full
                // received quantity.
                if (i == 0)
                {
                    DataRow inputRow = trace.NewInputRow(++entryNum);
                    inputRow["PART_ID"] = partID;
                    inputRow["TRANSACTION_CLASS"] = transClass;
                    inputRow["TRANSACTION_TYPE"] = transType;
                    inputRow["TRANSACTION_QTY"] = recvQty;
                    inputRow["DOCUMENT_TYPE"] = docType;
                }
                // Trace rows left over once the received quantity is used up are skipped.
                if (qtyRemaining <= 0)
                {
                    break;
                }
                string traceID = traceRow.ToString("TRACE_ID");
                Query query = NewQuery();
                // Each trace ID must already exist for this part in VMFG.TRACE, otherwise
                // IbtRecvTraceIDNotFound is raised.
                query.Prepare("select ID, SITE_ID from VMFG.TRACE where PART_ID = ? and ID = ?");
                query.Parameters[0] = partID;
                query.Parameters[1] = traceID;
                query.Execute();
                bool found = false;
                while (query.Read())
                {
                    found = true;
                }
                query.CloseReader();
                if (!found)
                {
                    throw new UserException(this, "IbtRecvTraceIDNotFound", new Object[] { traceID });
                }
                DataRow detailRow = trace.NewDetailRow(entryNum, traceID);
                detailRow["BASE_DOCUMENT_ID"] = baseID;
                detailRow["BASE_DOCUMENT_LINE_NO"] = childID;
                decimal traceQty = traceRow.ToDecimal("QTY");
                //Fix overcommitted quantity in Trace
                if (traceQty > qtyRemaining)
                {
                    traceQty = qtyRemaining;
                }
                qtyRemaining = qtyRemaining - traceQty;
                detailRow["QTY"] = traceQty;
            }
            // Returns 1 when trace detail rows were built for this call.
            return entryNum;
        }
    }
}
