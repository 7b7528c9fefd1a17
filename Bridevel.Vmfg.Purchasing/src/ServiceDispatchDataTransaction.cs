/*
 * Records service dispatches against purchase orders. The constructor declares the input: DISPATCH
 * header rows keyed by purchase order, each with DISPATCH_LINE child rows. OnBeforeSave prepares
 * three insert updaters, and it must run before OnAfterSave because only it creates them.
 * OnAfterSave walks the header rows in purchase order order. For each row it loads the purchase
 * order, validates and completes the lines, then inserts one SERVICE_DISPATCH row, one
 * SERVICE_DISP_LINE row per line, and a SERVICE_DISPATCHED row for each line with a positive
 * quantity. Finally it accepts the input changes and disposes the shared resources.
 */
namespace Bridevel.Vmfg.Purchasing
{
  using System;
  using System.Data;
  using Bridevel.BusinessLogic;
  using Bridevel.DataLogic;
  using Bridevel.Vmfg.Shared;
  using Bridevel.Data;
  using Bridevel.Vmfg.Inventory;
  using DataSet = Bridevel.Data.DataSet;
  using DataRow = Bridevel.Data.DataRow;

  /// <summary>
  /// Transaction object whose save inserts service dispatch records instead of writing back the
  /// declared DISPATCH tables; the per-save state lives in the fields below.
  /// </summary>
  public class ServiceDispatchDataTransaction : Bridevel.DataLogic.DataTransaction
  {
    /// <summary>
    /// Starts as today and is replaced by a header's TRANSACTION_DATE when one is given; it becomes
    /// DISPATCHED_DATE on the SERVICE_DISPATCH insert.
    /// </summary>
    private DateTime transactionDate = System.DateTime.Today;

    /// <summary>
    /// Set in OnBeforeSave; its UserID fills a header's USER_ID when the input leaves it empty.
    /// </summary>
    private Instance instance;

    private Bridevel.Vmfg.Shared.ApplGlobal applGlobal;
    /// <summary>
    /// Set per header row in SaveServiceDispatchTransaction and written to both the header insert
    /// and each transaction insert for that row.
    /// </summary>
    private string userID = "";
    /// <summary>
    /// Reset to 0 per header row and incremented per line, so a header's lines are numbered 1, 2, 3
    /// in child row order.
    /// </summary>
    private int dispatchLineNo;
    private DataSet workDataSet;

    /// <summary>
    /// Loaded per header row by LoadPurchaseOrder; its data set is read by Validate and
    /// SaveServiceDispatchTransaction for the same row.
    /// </summary>
    PurchaseOrder purchaseOrder;
    DataSet purcOrderDataSet;

    /// <summary>
    /// The updaters below are prepared in OnBeforeSave, filled by parameter index per row, and
    /// disposed in OnAfterSave.
    /// </summary>
    Query nextTransIDQuery;
    Updater updaterLine;
    Updater updaterHeader;
    Updater updaterTrans1;

    public ServiceDispatchDataTransaction()
    {
      TableDefinition tableDef;    // transient definition for 'this' table
      TableDefinition interimRequirementTableDef;   // transient definition for 'CHILD' table

      // The header table is keyed on PURC_ORDER_ID. DISPATCH_ID, the ship and address columns,
      // USER_ID, SITE_ID and TRANSACTION_DATE may be left null and are defaulted during save.
      tableDef = this.DeclareTransaction("VMFG", "DISPATCH", new string[]
      { "PURC_ORDER_ID" });
      tableDef.AddColumn("PURC_ORDER_ID",  typeof(string));
      tableDef.AddColumn("DISPATCH_ID",  typeof(string));
      tableDef.AddColumn("TRANSACTION_DATE",  typeof(DateTime));
      tableDef.AddColumn("SHIP_TO_ADDR_NO",  typeof(int));
      tableDef.AddColumn("SHIP_FROM_ADDR_NO",  typeof(int));
      tableDef.AddColumn("FREE_ON_BOARD",  typeof(string));
      tableDef.AddColumn("SHIP_VIA",  typeof(string));
      tableDef.AddColumn("SHIP_REASON_CD",  typeof(string));
      tableDef.AddColumn("CARRIER_ID",  typeof(string));
      tableDef.AddColumn("FREIGHT_TERMS",  typeof(string));
      tableDef.AddColumn("USER_ID",  typeof(string));
      tableDef.AddColumn("SITE_ID",  typeof(string));
      // The line table is keyed on purchase order and purchase order line. LINE_NO, USAGE_QTY and
      // the work order columns can be filled in by the save, so callers may leave them empty.
      interimRequirementTableDef = tableDef.AddChildTable("DISPATCH_LINE", new string[]
        {"PURC_ORDER_ID", "PURC_ORDER_LINE_NO"});
      interimRequirementTableDef.AddColumn("PURC_ORDER_ID",  typeof(string));
      interimRequirementTableDef.AddColumn("PURC_ORDER_LINE_NO",  typeof(int));
      interimRequirementTableDef.AddColumn("LINE_NO",  typeof(int));
      interimRequirementTableDef.AddColumn("USER_QTY",  typeof(decimal));
      interimRequirementTableDef.AddColumn("USAGE_QTY",  typeof(decimal));
      interimRequirementTableDef.AddColumn("ACT_FREIGHT",  typeof(decimal));
      interimRequirementTableDef.AddColumn("SHIPPING_WEIGHT",  typeof(decimal));
      interimRequirementTableDef.AddColumn("WEIGHT_UM",  typeof(string));
      interimRequirementTableDef.AddColumn("SHIPPING_UM",  typeof(string));
      interimRequirementTableDef.AddColumn("WORKORDER_BASE_ID",  typeof(string));
      interimRequirementTableDef.AddColumn("WORKORDER_LOT_ID",  typeof(string));
      interimRequirementTableDef.AddColumn("WORKORDER_SPLIT_ID",  typeof(string));
      interimRequirementTableDef.AddColumn("WORKORDER_SUB_ID",  typeof(string));
      interimRequirementTableDef.AddColumn("OPERATION_SEQ_NO",  typeof(int));
    }

    /// <summary>
    /// Runs before the rows are saved and sets up the instance info, globals and prepared
    /// statements that Transact uses later in OnAfterSave.
    /// </summary>
    protected override void OnBeforeSave(DataSet dataSet)
    {
      
      base.OnBeforeSave(dataSet);

      instance = Bridevel.Data.Dbms.GetInstanceInfo(this.databaseInstanceName);

      applGlobal = new ApplGlobal(this.DatabaseInstanceName);
      applGlobal.Find();
      workDataSet = new DataSet();

      nextTransIDQuery = this.NewQuery();

      //*****************
      //*Add header in DB
      //*****************

      updaterHeader = this.NewUpdater("SERVICE_DISPATCH");
      // SaveServiceDispatchTransaction sets the 12 parameters by position in this column order, so
      // a column change here needs a matching index change there.
      updaterHeader.Prepare("insert into  SERVICE_DISPATCH (ID,PURC_ORDER_ID,VENDOR_ID,DISPATCHED_DATE,PRINTED_DATE,SHIP_TO_ADDR_NO,SHIP_FROM_ADDR_NO, FREE_ON_BOARD,SHIP_VIA,USER_ID,MARKED_FOR_PURGE,SITE_ID)");

      //*************
      //*Add lines in DB
      //*************

      updaterLine = this.NewUpdater("SERVICE_DISP_LINE");
      // The 20 parameters are filled by position in SaveServiceDispatchLine.
      updaterLine.Prepare("insert into  SERVICE_DISP_LINE (DISPATCH_ID,LINE_NO,PURC_ORDER_ID,PURC_ORDER_LINE_NO,SERVICE_ID,SERVICE_PART_ID,USER_DISPATCH_QTY,DISPATCH_QTY,SHIPPING_WEIGHT,WEIGHT_UM,SHIPPING_UM,PROMISE_DATE,DESIRED_RECV_DATE,CALC_RECV_QTY,VAT_CODE,CARTON_COUNT,PACKAGE_TYPE,RECEIVED_QTY,ACT_FREIGHT,UNIT_COST)");

      //************************
      //*Add transactions in DB
      //************************

      updaterTrans1 = this.NewUpdater("SERVICE_DISPATCHED");
      // The 14 parameters are filled by position in SaveServiceDispatchLineTrans.
      updaterTrans1.Prepare("insert into SERVICE_DISPATCHED (TRANSACTION_ID,WORKORDER_TYPE,WORKORDER_BASE_ID,WORKORDER_LOT_ID,WORKORDER_SPLIT_ID,WORKORDER_SUB_ID,OPERATION_SEQ_NO,SERVICE_ID,PURC_ORDER_ID,PURC_ORDER_LINE_NO,DISPATCH_ID,DISPATCH_LINE_NO,DISPATCHED_QTY, USER_ID)");
    }

    protected override void OnSaveRow(string tableName, DataRow dataRow)
    {
      base.OnSaveRow(tableName, dataRow);
    }

    /// <summary>
    /// All database work happens here, after the base save. If Transact throws, AcceptChanges and
    /// the disposals below are not reached.
    /// </summary>
    protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
    {
      base.OnAfterSave(dataSet);

      this.Transact(dataSet);

      // Keeps the values written back into the input rows, such as a generated DISPATCH_ID,
      // LINE_NO and USAGE_QTY, as their current unchanged values.
      dataSet.AcceptChanges();

      if (this.applGlobal != null)
        this.applGlobal.Dispose();

      if (this.workDataSet != null)
        this.workDataSet.Dispose();

      if (this.purchaseOrder != null)
        this.purchaseOrder.Dispose();

      if (this.purcOrderDataSet !=null)
        this.purcOrderDataSet.Dispose();

      if (this.nextTransIDQuery != null)
        this.nextTransIDQuery.Dispose();

      if (this.updaterLine != null)
        this.updaterLine.Dispose();

      if (this.updaterHeader != null)
        this.updaterHeader.Dispose();

      if (this.updaterTrans1 != null)
        this.updaterTrans1.Dispose();

    }

    private void Transact(Bridevel.Data.DataSet dataSet)
    {
      // Table 0 is the DISPATCH header table. A null filter selects every row, sorted by
      // PURC_ORDER_ID ascending.
      foreach (DataRow row in dataSet.Tables[0].Select(null, "PURC_ORDER_ID ASC"))
      {
        this.Dispatch(row);
      }
    }

    /// <summary>
    /// Validation completes before any insert for this header row, so a rejected row writes
    /// nothing. Rows handled earlier in the loop have already been inserted.
    /// </summary>
    private void Dispatch(DataRow inputRow)
    {
      this.LoadPurchaseOrder(inputRow);
      this.Validate(inputRow);
      this.SaveServiceDispatchTransaction(inputRow);
    }

    private void LoadPurchaseOrder(DataRow inputRow)
    {
      this.purchaseOrder = new PurchaseOrder(DatabaseInstanceName);
      this.purchaseOrder.Load(inputRow.ToString("PURC_ORDER_ID"));
      this.purcOrderDataSet = this.purchaseOrder.DataSet;
      // An order with no header row fails with PurcOrderNotFound before any line is examined.
      if (this.purcOrderDataSet.Tables[0].Rows.Count == 0)
        throw new UserException(this, "PurcOrderNotFound", new object[] {
            inputRow.ToString("PURC_ORDER_ID")});
    }

    /// <summary>
    /// Checks each dispatch line against its purchase order line and the demand/supply links, and
    /// fills in USAGE_QTY, ACT_FREIGHT and the work order columns on the line. It throws a
    /// UserException on the first failure.
    /// </summary>
    private void Validate(DataRow inputRow)
    {
      //***************
      //Validate lines
      //***************

      Query interimRequirementLinkQuery = this.NewQuery();
      Query purcOrderRequirementLinkQuery = this.NewQuery();
      // Finds the work order demands supplied by this purchase order line, with SUPPLY_BASE_ID as
      // the order ID and SUPPLY_SEQ_NO as the line number.
      interimRequirementLinkQuery.Prepare("select ID, DEMAND_TYPE, DEMAND_BASE_ID, DEMAND_LOT_ID, DEMAND_SPLIT_ID, DEMAND_SUB_ID, DEMAND_SEQ_NO from VMFG.DEMAND_SUPPLY_LINK " +
        " where SUPPLY_TYPE = 'PO' and SUPPLY_BASE_ID = ? and SUPPLY_SEQ_NO = ?");
      // Finds the supply link for a given work order operation, with DEMAND_TYPE 'W', so the
      // caller's work order can be checked against this line.
      purcOrderRequirementLinkQuery.Prepare("select ID, DEMAND_TYPE, DEMAND_BASE_ID, DEMAND_LOT_ID, DEMAND_SPLIT_ID, DEMAND_SUB_ID, DEMAND_SEQ_NO, SUPPLY_BASE_ID, SUPPLY_SEQ_NO from VMFG.DEMAND_SUPPLY_LINK " +
        " where DEMAND_TYPE = 'W' and DEMAND_BASE_ID = ? and DEMAND_LOT_ID = ? and DEMAND_SPLIT_ID = ? " +
        " and DEMAND_SUB_ID = ? and DEMAND_SEQ_NO = ? "); 

      string purchaseOrderID = inputRow.ToString("PURC_ORDER_ID");
      foreach (DataRow dispatchLineRow in inputRow.GetChildRows("DISPATCH_LINE"))
      {
        int purcOrderLineNo = dispatchLineRow.ToInt32("PURC_ORDER_LINE_NO");

        // find purchase order line
        System.Data.DataRow[] rows = this.purcOrderDataSet.Tables["PURC_ORDER_LINE"].Select("LINE_NO = " + purcOrderLineNo);
        if (rows.Length == 0)
          throw new UserException(this, "PurcOrderLineNotFound",
            new object[] { inputRow.ToString("PURC_ORDER_ID") + "/" + purcOrderLineNo });
        DataRow purcOrderLineRow = (DataRow)rows[0];
        decimal totalDispatchQty = purcOrderLineRow.ToDecimal("TOTAL_USR_DISP_QTY");
        decimal orderQty = purcOrderLineRow.ToDecimal("USER_ORDER_QTY");
        decimal dispatchQty = dispatchLineRow.ToDecimal("USER_QTY");
        // Usage quantity starts equal to the entered quantity and changes only when the units of
        // measure differ.
        decimal usageQty = dispatchQty;  
        dispatchLineRow["USAGE_QTY"] = dispatchLineRow["USER_QTY"];
        string serviceUsageUM = purcOrderLineRow.ToString("VMFG:SERVICE:USAGE_UM");
        string purcOrderUM = purcOrderLineRow.ToString("PURCHASE_UM");
        string serviceID = purcOrderLineRow.ToString("SERVICE_ID");
        // A missing freight amount becomes 0 before the line insert.
        if (dispatchLineRow.IsNull("ACT_FREIGHT"))
          dispatchLineRow["ACT_FREIGHT"] = 0;

        // validate workorder operation requirement
        if (dispatchLineRow.IsNull("WORKORDER_BASE_ID") == false)
        {
          // Check that the entered workorder operation is linked to the purchase order line.
          // Check by selecting the workorder link records by purchase order id and seq no.
          purcOrderRequirementLinkQuery.Parameters[0] = dispatchLineRow.ToString("WORKORDER_BASE_ID");
          purcOrderRequirementLinkQuery.Parameters[1] = dispatchLineRow.ToString("WORKORDER_LOT_ID");
          purcOrderRequirementLinkQuery.Parameters[2] = dispatchLineRow.ToString("WORKORDER_SPLIT_ID");
          purcOrderRequirementLinkQuery.Parameters[3] = dispatchLineRow.ToString("WORKORDER_SUB_ID");
          purcOrderRequirementLinkQuery.Parameters[4] = dispatchLineRow.ToInt32("OPERATION_SEQ_NO");
          try
          {
            purcOrderRequirementLinkQuery.Execute();
            // Only the first link row returned is compared.
            if (purcOrderRequirementLinkQuery.Read())
            {
              // This requirement link appears to be valid - if it is linked to a different purchase
              // order line, however, it is invalid.
              string linkPurcOrderID = purcOrderRequirementLinkQuery.ToString("SUPPLY_BASE_ID");
              int linkReceiverNo = purcOrderRequirementLinkQuery.ToInt32("SUPPLY_SEQ_NO");
              if (linkPurcOrderID.Equals(purchaseOrderID) && linkReceiverNo.Equals(purcOrderLineNo))
                continue;
              // find workorder operation
              string workorderOpKey = new WorkOrderID().DisplayKey(dispatchLineRow, "OPERATION_OTHER");
              throw new UserException(this, "ServiceOperationInvalid",
                new object[] { workorderOpKey, purchaseOrderID, purcOrderLineNo.ToString() });
            }

            // There was no link found - the workbench operation is not valid.
            string woOpKey = new WorkOrderID().DisplayKey(dispatchLineRow, "OPERATION_OTHER");
            throw new UserException(this, "ServiceOperationNotFound",
              new object[] { woOpKey });
          }
          finally
          {
            purcOrderRequirementLinkQuery.Dispose();
          }
        }

        // Find and associate a requirement link header if available.
        // At this time, there can be only one requirement per dispatch line.
        interimRequirementLinkQuery.Parameters[0] = purchaseOrderID;
        interimRequirementLinkQuery.Parameters[1] = purcOrderLineNo;
        int count = 0;
        try
        {
          interimRequirementLinkQuery.Execute();
          while (interimRequirementLinkQuery.Read())
          {
            dispatchLineRow["WORKORDER_BASE_ID"] = interimRequirementLinkQuery["DEMAND_BASE_ID"];
            dispatchLineRow["WORKORDER_LOT_ID"] = interimRequirementLinkQuery["DEMAND_LOT_ID"];
            dispatchLineRow["WORKORDER_SPLIT_ID"] = interimRequirementLinkQuery["DEMAND_SPLIT_ID"];
            dispatchLineRow["WORKORDER_SUB_ID"] = interimRequirementLinkQuery["DEMAND_SUB_ID"];
            dispatchLineRow["OPERATION_SEQ_NO"] = interimRequirementLinkQuery["DEMAND_SEQ_NO"];

            count++;
          }
          if (count > 1)
            throw new UserException(this, "MultipleOperationRequirementsLinked", new object[0] { });

        }
        finally
        {
          interimRequirementLinkQuery.Dispose();
        }
        //Find the conversion factor if PO and SERVICE unit of measures differ
        if (purcOrderUM.Length > 0 && serviceUsageUM.Length > 0 && !purcOrderUM.Equals(serviceUsageUM))
        {
          // this source unit of measure differs from the stock unit, so check
          ServiceUnitofMeasureConv serviceUnitofMeasureConv = new ServiceUnitofMeasureConv(this.DatabaseInstanceName);
          serviceUnitofMeasureConv.Prepare();

          DataRow statementRow = serviceUnitofMeasureConv.NewInputRow(1);
          statementRow["SERVICE_ID"] = serviceID;
          statementRow["FROM_UM"] = purcOrderUM;
          statementRow["TO_UM"] = serviceUsageUM;
          statementRow["FROM_QTY"] = dispatchQty;
          
          serviceUnitofMeasureConv.Execute();
          usageQty = ((DataRow)serviceUnitofMeasureConv.Tables[
            "CONVERT_UM_RESULT"].Rows[0]).ToDecimal("TO_QTY");
          dispatchLineRow["USAGE_QTY"] = usageQty;
        }

        // If dispatch quantity is greater than purchase order quantity, 
        //return an error msg.
        if ((totalDispatchQty + dispatchQty) > orderQty)
        {
          throw new UserException(this, "ServDispQtyExceedsOrderQty",
            new object[] { });
        }

      } // for each dispatch line
    }

    /// <summary>
    /// Defaults the header columns from the purchase order, generates a dispatch ID if none is
    /// given, inserts the header, then numbers and inserts each line and its transaction.
    /// </summary>
    private void SaveServiceDispatchTransaction(DataRow headerRow)
    {
      string purchaseOrderID = headerRow.ToString("PURC_ORDER_ID");
      string purchaseOrderSelect = "ID = '" + purchaseOrderID + "'";
      // The purchase order header row supplies the vendor and every default below.
      DataRow vendorRow=(DataRow)purcOrderDataSet.Tables["PURCHASE_ORDER"].Select(purchaseOrderSelect)[0];
      string vendorID = vendorRow.ToString("VENDOR_ID");
      DataRow purcOrderLineRow;

      string dispatchID = headerRow.ToString("DISPATCH_ID");
      string purchaseOrderLineNo="";
      string siteID = String.Empty;

     
      //set default values
      if (headerRow.IsNull("FREE_ON_BOARD"))
      {
        // Each default applies only when the caller left the column null. The ship-to address
        // defaults from PURC_ORD_ADDR_NO and the ship-from address from SHIPTO_ADDR_NO.
        headerRow["FREE_ON_BOARD"] = vendorRow["FREE_ON_BOARD"];
      }
      if (headerRow.IsNull("SHIP_VIA"))
        headerRow["SHIP_VIA"] = vendorRow["SHIP_VIA"];
      if (headerRow.IsNull("SHIP_TO_ADDR_NO"))
        headerRow["SHIP_TO_ADDR_NO"] = vendorRow["PURC_ORD_ADDR_NO"];
      if (headerRow.IsNull("SHIP_FROM_ADDR_NO"))
        headerRow["SHIP_FROM_ADDR_NO"] = vendorRow["SHIPTO_ADDR_NO"];

      userID = headerRow.ToString("USER_ID");
      // An empty USER_ID falls back to the instance's user and is written back to the input row.
      if (userID.Length == 0)
      {
        userID = instance.UserID;
        headerRow["USER_ID"] = userID;
      }

      if (!headerRow.IsNull("TRANSACTION_DATE"))
        transactionDate = headerRow.ToDateTime("TRANSACTION_DATE");

      if (headerRow.IsNull("SITE_ID"))
        headerRow["SITE_ID"] = vendorRow["SITE_ID"];

      siteID = headerRow.ToString("SITE_ID");

      // Draws and advances the next number for the site until it yields an ID that no
      // SERVICE_DISPATCH row already uses. The result is written back to the input row.
      if (dispatchID.Length == 0)
      {
        string errMsg;
        string nextNumberText;
        int nextNumber;
        bool lastIncremented;
        short increment;
        bool nextNumberRecordFound = true;

        while (nextNumberRecordFound)
        {
           dispatchID = Bridevel.Data.Dbms.GetNextNumberAndAdvance(databaseInstanceName,
                "VMFG", "SERVICE_DISPATCH", "ID", "GENERAL", siteID,
                out errMsg, out nextNumberText, out nextNumber, out lastIncremented, out increment);
          Query shipmentQuery = NewQuery();
          shipmentQuery.Prepare("select ID from VMFG.SERVICE_DISPATCH where ID = ?");
          shipmentQuery.Parameters[0] = dispatchID;
          shipmentQuery.Execute();
          nextNumberRecordFound = shipmentQuery.Read();
          shipmentQuery.Dispose();
        }
        headerRow["DISPATCH_ID"] = dispatchID;
      }


      updaterHeader.Parameters[0] = dispatchID;
      updaterHeader.Parameters[1] = purchaseOrderID;
      updaterHeader.Parameters[2] = vendorRow["VENDOR_ID"];
      updaterHeader.Parameters[3] = this.transactionDate;
      // PRINTED_DATE starts null and MARKED_FOR_PURGE starts as 'N'.
      updaterHeader.Parameters[4] = System.Convert.DBNull;
      updaterHeader.Parameters[5] = headerRow["SHIP_TO_ADDR_NO"];
      updaterHeader.Parameters[6] = headerRow["SHIP_FROM_ADDR_NO"];
      updaterHeader.Parameters[7] = headerRow["FREE_ON_BOARD"];
      updaterHeader.Parameters[8] = headerRow["SHIP_VIA"];
      updaterHeader.Parameters[9] = userID;
      updaterHeader.Parameters[10] = "N";
      updaterHeader.Parameters[11] = headerRow["SITE_ID"];

      updaterHeader.Execute();

      // Restarts the dispatch line numbering for each header row.
      dispatchLineNo = 0;

      foreach (DataRow dispatchLine in headerRow.GetChildRows("DISPATCH_LINE"))
      {

        purchaseOrderLineNo = dispatchLine.ToString("PURC_ORDER_LINE_NO");
        // Re-fetches the purchase order line, this time matching on both the order ID and the line
        // number.
        string purchaseOrderLineSelect = "PURC_ORDER_ID = '" + purchaseOrderID +
          "' and LINE_NO = " + purchaseOrderLineNo;
        purcOrderLineRow = (DataRow)purcOrderDataSet.Tables["PURC_ORDER_LINE"].Select(purchaseOrderLineSelect)[0];

        this.dispatchLineNo = this.dispatchLineNo + 1;

        dispatchLine["LINE_NO"] = this.dispatchLineNo;

        SaveServiceDispatchLine(dispatchLine, purcOrderLineRow, dispatchID);

        SaveServiceDispatchLineTrans(dispatchLine, purcOrderLineRow, dispatchID, dispatchLineNo);

      } // for each line

    }

    /// <summary>
    /// Inserts one SERVICE_DISP_LINE row. The entered quantity goes to USER_DISPATCH_QTY and the
    /// converted quantity to DISPATCH_QTY.
    /// </summary>
    private void SaveServiceDispatchLine(DataRow dispatchLineRow, DataRow purcOrderLineRow, string dispatchID)
    {
      
      updaterLine.Parameters[0] = dispatchID;
      updaterLine.Parameters[1] = dispatchLineRow["LINE_NO"];
      updaterLine.Parameters[2] = purcOrderLineRow["PURC_ORDER_ID"];
      updaterLine.Parameters[3] = purcOrderLineRow["LINE_NO"];
      updaterLine.Parameters[4] = purcOrderLineRow["SERVICE_ID"];
      updaterLine.Parameters[5] = purcOrderLineRow["PART_ID"];
      updaterLine.Parameters[6] = dispatchLineRow["USER_QTY"];
      updaterLine.Parameters[7] = dispatchLineRow["USAGE_QTY"];
      updaterLine.Parameters[8] = dispatchLineRow["SHIPPING_WEIGHT"];
      updaterLine.Parameters[9] = dispatchLineRow["WEIGHT_UM"];
      updaterLine.Parameters[10] = dispatchLineRow["SHIPPING_UM"];
      updaterLine.Parameters[11] = purcOrderLineRow["PROMISE_DATE"];
      updaterLine.Parameters[12] = purcOrderLineRow["DESIRED_RECV_DATE"];
      // CALC_RECV_QTY, VAT_CODE, CARTON_COUNT and PACKAGE_TYPE start null, RECEIVED_QTY starts at
      // 0, and UNIT_COST starts null.
      updaterLine.Parameters[13] = System.Convert.DBNull;
      updaterLine.Parameters[14] = System.Convert.DBNull;
      updaterLine.Parameters[15] = System.Convert.DBNull;
      updaterLine.Parameters[16] = System.Convert.DBNull;
      updaterLine.Parameters[17] = 0;
      updaterLine.Parameters[18] = dispatchLineRow["ACT_FREIGHT"];
      updaterLine.Parameters[19] = System.Convert.DBNull;

      updaterLine.Execute();

    }

    /// <summary>
    /// A line with USER_QTY of zero or less still gets its SERVICE_DISP_LINE row from the caller
    /// but gets no transaction row here.
    /// </summary>
    private void SaveServiceDispatchLineTrans(DataRow dispatchLineRow, DataRow purcOrderLineRow, string dispatchID, int dispatchLineNo)
    {

      if (dispatchLineRow.ToDecimal("USER_QTY") <= decimal.Zero)
        return;
      int transactionID = GetNextTransID();

      updaterTrans1.Parameters[0] = transactionID;
      // The transaction always records a work order type of 'W', with the work order columns as
      // validated or filled in by Validate.
      updaterTrans1.Parameters[1] = "W";
      updaterTrans1.Parameters[2] = dispatchLineRow["WORKORDER_BASE_ID"];
      updaterTrans1.Parameters[3] = dispatchLineRow["WORKORDER_LOT_ID"];
      updaterTrans1.Parameters[4] = dispatchLineRow["WORKORDER_SPLIT_ID"];
      updaterTrans1.Parameters[5] = dispatchLineRow["WORKORDER_SUB_ID"];
      updaterTrans1.Parameters[6] = dispatchLineRow["OPERATION_SEQ_NO"];
      updaterTrans1.Parameters[7] = purcOrderLineRow["SERVICE_ID"];
      updaterTrans1.Parameters[8] = purcOrderLineRow["PURC_ORDER_ID"];
      updaterTrans1.Parameters[9] = purcOrderLineRow["LINE_NO"];
      updaterTrans1.Parameters[10] = dispatchID;
      updaterTrans1.Parameters[11] = dispatchLineNo;
      // DISPATCHED_QTY records the usage-unit quantity rather than the purchase-unit quantity.
      updaterTrans1.Parameters[12] = dispatchLineRow["USAGE_QTY"];
      updaterTrans1.Parameters[13] = userID;
      updaterTrans1.Execute();

    }


    /// <summary>
    /// Creates a Utility on each call and takes the next ID for the SERVICE_DISPATCHED table from
    /// it.
    /// </summary>
    private int GetNextTransID()
    {
      Utility util = new Utility(this.databaseInstanceName);
      return util.NextTransID("SERVICE_DISPATCHED");

    }

  }
}
