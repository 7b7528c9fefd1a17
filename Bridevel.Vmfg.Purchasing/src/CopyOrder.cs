/*
 * Copies one existing purchase order into a new one for each input row: the header, and optionally
 * its lines, line and header binary specs, delivery schedule lines and demand/supply links, then
 * optionally closes the source order. CopyOrder is the caller-facing object that collects
 * COPY_ORDER input rows, and its DataObjectType points to CopyOrderDataTransaction, which does the
 * copying during save. Two PurchaseOrder objects, one for the source and one for the target, are
 * created in OnBeforeSave, reused by every input row in Transact, and disposed in OnAfterSave, so
 * Transact only works inside that save sequence. Per input row, the target order is saved before
 * links are copied and before the source is closed, because both need the target's saved ID.
 */
using System;
using System.EnterpriseServices;

using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Vmfg.Shared;
using Bridevel.Vmfg.Inventory;
using Bridevel.Data;

namespace Bridevel.Vmfg.Purchasing {
  /// <summary>
  /// Caller-facing transaction object; a caller adds one COPY_ORDER row per order to copy with
  /// NewCopyOrderRow, fills the optional columns, then calls Save.
  /// </summary>
  [Serializable]
  public class CopyOrder : BusinessTransaction {

    public CopyOrder() : base() {}
    public CopyOrder(string databaseInstanceName) : base(databaseInstanceName) {}

    // this method must reference your serviced component type
    public override Type ServicedComponentType {
      get {
        return typeof(CopyOrderServicedComponent);
      }
    }

    // this method must reference your data object type
    public override Type DataObjectType {
      get {
        return typeof(CopyOrderDataTransaction);
      }
    }

    public virtual void Prepare() {
      InvokePrepare();
    }

    public virtual void Save() {
      InvokeSave();
    }

    // this method returns a new input row
    public virtual DataRow NewCopyOrderRow(string sourceOrderID) {
      // Only SOURCE_ORDER_ID is set here; the copy flags, target ID and target status stay as the
      // caller leaves them, and a blank target ID or status is defaulted later during the copy.
      DataRow dtRow = (DataRow)Tables["COPY_ORDER"].NewRow();
      dtRow["SOURCE_ORDER_ID"] = sourceOrderID;
      Tables["COPY_ORDER"].Rows.Add(dtRow);
      return dtRow;
    } 
  }

  public class CopyOrderServicedComponent : ServicedTransaction {

    // this method must reference your data object type
    public override Type DataObjectType {
      get {
        return typeof(CopyOrderDataTransaction);
      }
    }

    public CopyOrderServicedComponent() : base() {}
  }


  /// <summary>
  /// Holds the copy logic; its fields carry state between the save hooks and the helper methods, so
  /// the helpers rely on OnBeforeSave having run first.
  /// </summary>
  public class CopyOrderDataTransaction : DataTransaction {

    /// <summary>
    /// sourceDataSet is the DataSet of sourceOrder after its latest Load, so it always describes
    /// the order being copied for the current input row.
    /// </summary>
    private PurchaseOrder sourceOrder;
    private PurchaseOrder targetOrder;
    private DataSet sourceDataSet;
    private Bridevel.Data.DataTable dtDemandLinks;

    /// <summary>
    /// Used only for IsSpecialColumn, which decides which columns the column-by-column copies skip.
    /// </summary>
    private Bridevel.Vmfg.Shared.Utility utility = new Shared.Utility();

    public CopyOrderDataTransaction() : base() {

      // One input row per copy request, keyed by SOURCE_ORDER_ID; every column except
      // SOURCE_ORDER_ID is optional.
      TableDefinition inputTable = DeclareTransaction("VMFG", "COPY_ORDER", "SOURCE_ORDER_ID");

      inputTable.AddColumn("SOURCE_ORDER_ID", typeof(string));
      inputTable.AddColumn("COPY_LINKS", typeof(bool));
      inputTable.AddColumn("COPY_LINE_ITEMS", typeof(bool));
      inputTable.AddColumn("COPY_DEL_SCHED", typeof(bool));
      inputTable.AddColumn("TARGET_ORDER_ID", typeof(string));
      inputTable.AddColumn("TARGET_ORDER_STATUS", typeof(string));
      inputTable.AddColumn("CLOSE_SOURCE_ORDER", typeof(bool));
    }

    protected override void OnBeforeSave(DataSet dataSet) {
      base.OnBeforeSave(dataSet);
      // Created once per save and shared by every input row; each row reloads them instead of
      // creating new objects.
      sourceOrder = new PurchaseOrder(DatabaseInstanceName);
      targetOrder = new PurchaseOrder(DatabaseInstanceName);
    }

    protected override void OnSaveRow(string tableName, DataRow dataRow) {
      base.OnSaveRow(tableName, dataRow);
    }

    protected override void OnAfterSave(DataSet dataSet) {
      base.OnAfterSave(dataSet);
      // The copy runs after the base save of the input rows, and AcceptChanges then marks the
      // input rows unchanged, including any TARGET_ORDER_ID values written back during the copy.
      Transact(dataSet);
      dataSet.AcceptChanges();

      //Dispose all busobjs and datasets created within this transaction.
      if (!(sourceOrder == null))
        sourceOrder.Dispose();
      if (!(targetOrder == null))
        targetOrder.Dispose();
      if (!(sourceDataSet == null))
        sourceDataSet.Dispose();
      if (!(dtDemandLinks == null))
        dtDemandLinks.Dispose();
      if (!(utility == null))
        utility = null; //IDisposable not implemented.
    }

    private void Transact(DataSet dataSet) {
      // Input rows are copied one at a time in ascending SOURCE_ORDER_ID order, each with its own
      // target save.
      foreach (DataRow inputRow in dataSet.Tables[0].Select(null, "SOURCE_ORDER_ID ASC")) {
        CreateCopyOrder(inputRow);
      }
    }

    private void CreateCopyOrder(DataRow inputRow) {
      bool copyDelSched = false;
      bool copyLines = false;
      bool copyLinks = false;
      bool closeSourceOrder = false;

      // Copying delivery schedules forces copying lines too; for example COPY_DEL_SCHED true with
      // COPY_LINE_ITEMS false still copies lines, line specs and delivery lines.
      if (inputRow.ToBoolean("COPY_DEL_SCHED").Equals(true)) { copyDelSched = true; copyLines = true; }
      if (inputRow.ToBoolean("COPY_LINE_ITEMS").Equals(true)) { copyLines = true; }
      if (inputRow.ToBoolean("COPY_LINKS").Equals(true)) { copyLinks = true; }
      if (inputRow.ToBoolean("CLOSE_SOURCE_ORDER").Equals(true)) { closeSourceOrder = true; }

      // The source must be loaded first because every Populate step reads sourceDataSet, and the
      // header must be created before lines and specs that use the same target ID.
      LoadSourceOrder(inputRow);
      LoadTargetOrder();
      PopulateOrderHeader(inputRow);
      PopulateHeaderSpecs(inputRow);
      
      if (copyLines) {
        PopulateOrderLines(inputRow);
        PopulateLineSpecs(inputRow);
      }

      if (copyDelSched)
        PopulateDelSchedLines(inputRow);

      // The target is saved before its ID is read back and before links are built, because both
      // use the ID held in the saved target header.
      targetOrder.Save();

      // When the input target ID counts as an auto-number ID, for example the "<1>" written for a
      // blank ID, the input row receives the ID found on the saved target header so the caller can
      // see which order was created.
      if (Bridevel.Vmfg.Shared.Helpers.IsAutoNumberID(inputRow.ToString("TARGET_ORDER_ID")) && (targetOrder.Tables[0].Rows.Count > 0)) {
        inputRow["TARGET_ORDER_ID"] = targetOrder.Tables[0].Rows[0]["ID"];
      }      
      
      if (copyLinks) {
        // dtDemandLinks is reassigned inside CopyLinks; the new table here only ensures the field
        // is set before that call.
        dtDemandLinks = new Bridevel.Data.DataTable();
        CopyLinks();
      }

      if(closeSourceOrder){
        // The source is closed only after the target and any links have been saved, and only when
        // CLOSE_SOURCE_ORDER is true.
        sourceOrder.Row["STATUS"] = "C";
        sourceOrder.Save();
      }
    }

    private void LoadSourceOrder(DataRow inputRow) {
      sourceOrder.Load(inputRow.ToString("SOURCE_ORDER_ID"));
      sourceDataSet = sourceOrder.DataSet;
      // An unknown source order ID stops the whole save with a UserException carrying that ID,
      // before any target rows are created for that input row.
      if (sourceDataSet.Tables[0].Rows.Count == 0)
        throw new UserException(this, "CopyOrderSourceNotFound", new object[] { inputRow.ToString("SOURCE_ORDER_ID") });
    }

    private void LoadTargetOrder() {
      // The shared target object is loaded with an empty ID before each copy, so the new header,
      // lines and specs are added to it after that load.
      targetOrder.Load("");
    }    

    private void PopulateHeaderSpecs(DataRow inputRow) {
      string targetOrderID = inputRow.ToString("TARGET_ORDER_ID");

      // Each header binary spec is recreated under the target ID with the same TYPE, copying BITS
      // and BITS_LENGTH.
      foreach (DataRow specToCopy in sourceDataSet.Tables["PURC_ORDER_BINARY"].Rows) {
        string type = specToCopy.ToString("TYPE");
        DataRow specRow = targetOrder.NewPurcOrderBinaryRow(targetOrderID, type);
        specRow["BITS"] = specToCopy["BITS"];
        specRow["BITS_LENGTH"] = specToCopy["BITS_LENGTH"];
      }
    }

    private void PopulateLineSpecs(DataRow inputRow) {
      string targetOrderID = inputRow.ToString("TARGET_ORDER_ID");

      foreach (DataRow specToCopy in sourceDataSet.Tables["PURC_LINE_BINARY"].Rows) {
        string type = specToCopy.ToString("TYPE");
        // Line specs keep the source line number, which matches the target lines because
        // PopulateOrderLines also keeps source line numbers.
        int lineNo = specToCopy.ToInt32("PURC_ORDER_LINE_NO");
        DataRow specRow = targetOrder.NewPurcLineBinaryRow(targetOrderID, lineNo, type);
        specRow["BITS"] = specToCopy["BITS"];
        specRow["BITS_LENGTH"] = specToCopy["BITS_LENGTH"];
      }
    }

    private void PopulateOrderHeader(DataRow inputRow) {
      string targetOrderID = inputRow.ToString("TARGET_ORDER_ID");
      string targetOrderStatus = inputRow.ToString("TARGET_ORDER_STATUS");

      // A blank TARGET_ORDER_STATUS gives the new header status "R".
      if (targetOrderStatus.Length == 0)
        targetOrderStatus = "R";

      // A blank TARGET_ORDER_ID becomes "<1>" and is written back to the input row, so the later
      // spec, line and delivery steps, which read the ID from the input row, use the same value.
      if (targetOrderID.Length == 0) {
        targetOrderID = "<1>";
        inputRow["TARGET_ORDER_ID"] = targetOrderID;
      }

      // One target header is created per source header row, each with the target ID and the source
      // vendor.
      foreach (DataRow headerToCopy in sourceDataSet.Tables["PURCHASE_ORDER"].Rows) {
        DataRow orderRow = targetOrder.NewOrderRow(targetOrderID);
        orderRow["VENDOR_ID"] = headerToCopy["VENDOR_ID"];

        foreach (DataColumn col in sourceDataSet.Tables["PURCHASE_ORDER"].Columns) {
          string colName = col.ColumnName;

          // Columns that IsSpecialColumn reports are never copied; the switch then drops received
          // totals, purge and posting flags, ID and VENDOR_ID, which was already set when the row
          // was created.
          if (!utility.IsSpecialColumn(colName)) {
            switch (colName) {
              //SKIP HEADER EXPLICIT COLUMNS
              case "POSTING_CANDIDATE":
              case "MARKED_FOR_PURGE":
              case "BACK_ORDER":
              case "TOTAL_AMT_ORDERED":
              case "TOTAL_AMT_RECVD":
              case "LAST_RECEIVED_DATE":
              case "ID":
              case "VENDOR_ID":
                break;
              case "STATUS":
                // The source status is not copied; the target gets the requested or defaulted
                // status instead.
                orderRow[colName] = targetOrderStatus;
                break;
              default:
                orderRow[colName] = headerToCopy[colName];
                break;
            }//SWITCH
          }//ENDIF
        }//ENDFOR
      }//ENDFOR
    }

    private void PopulateOrderLines(DataRow inputRow) {

      string targetOrderID = inputRow.ToString("TARGET_ORDER_ID");
      foreach (DataRow linesToCopy in sourceDataSet.Tables["PURC_ORDER_LINE"].Rows) {
        // Target lines keep the source LINE_NO, so line numbers stay the same between the two
        // orders.
        DataRow orderLineRow = targetOrder.NewOrderLineRow(targetOrderID, linesToCopy.ToInt32("LINE_NO"));

        foreach (DataColumn col in sourceDataSet.Tables["PURC_ORDER_LINE"].Columns) {
          string colName = col.ColumnName;

          if (!utility.IsSpecialColumn(colName)) {
            switch (colName) {
              //SKIP LINE EXPLICIT COLUMNS
              case "LAST_RECEIVED_DATE":
              case "TOTAL_ACT_FREIGHT":
              case "TOTAL_RECEIVED_QTY":
              case "TOTAL_USR_RECD_QTY":
              case "TOTAL_AMT_RECVD":
              case "FULFILLED_QTY":
              case "ALLOCATED_QTY":
              case "TOTAL_AMT_ORDERED":
              case "TOTAL_DISPATCH_QTY":
              case "TOTAL_USR_DISP_QTY":
              case "LAST_DISPATCH_DATE":
              case "PURC_ORDER_ID":
                break;
              case "LINE_STATUS":
                // Each copied line is given LINE_STATUS "A" whatever the source line status was.
                orderLineRow[colName] = "A";
                break;
              // StartsWith("EDI") drops any column whose name begins with EDI, with or without an
              // underscore.
              default:
                //Skip EDI_ columns
                if(!colName.StartsWith("EDI")) orderLineRow[colName] = linesToCopy[colName];
                break;
            }//SWITCH
          }//ENDIF
        }//ENDFOR
      }//ENDFOR
    }

    private void CopyLinks() {
      GetDemandLinks getDemLinks = new GetDemandLinks(DatabaseInstanceName);
      getDemLinks.Prepare();
      DemandSupplyLink demLink;

      System.Collections.Generic.List<Bridevel.Data.DataTable> linkTables = new System.Collections.Generic.List<Bridevel.Data.DataTable>();

      // Links are read from the source order: first one lookup per delivery schedule line with
      // supply type "PD", then one per order line with "PO", and every result table is kept for
      // the copy loop below.
      foreach (DataRow delLine in sourceOrder.DataSet.Tables["PURC_LINE_DEL"].Rows) {
        dtDemandLinks = GetDemandLinks(delLine, "PD");
        linkTables.Add(dtDemandLinks);
      }

      foreach (DataRow headerLine in sourceOrder.DataSet.Tables["PURC_ORDER_LINE"].Rows) {
        dtDemandLinks = GetDemandLinks(headerLine, "PO");
        linkTables.Add(dtDemandLinks);
      }

      foreach (Bridevel.Data.DataTable linkTable in linkTables)
      foreach (DataRow link in linkTable.Rows) {
        // Each link row becomes its own DemandSupplyLink object, saved and disposed before the
        // next row.
        demLink = new DemandSupplyLink(DatabaseInstanceName);
        demLink.Load("");

        DataRow linkRow = demLink.NewDemandSupplyLinkRow("<1>");
        // The supply side points at the saved target order; other demand and supply keys are
        // copied from the source link unchanged.
        string targetOrderID = targetOrder.DataSet.Tables["PURCHASE_ORDER"].Rows[0]["ID"].ToString();
        linkRow["DEMAND_TYPE"] = link["DEMAND_TYPE"];
        linkRow["DEMAND_BASE_ID"] = link["DEMAND_BASE_ID"];
        linkRow["DEMAND_LOT_ID"] = link["DEMAND_LOT_ID"];
        linkRow["DEMAND_SPLIT_ID"] = link["DEMAND_SPLIT_ID"];
        linkRow["DEMAND_SUB_ID"] = link["DEMAND_SUB_ID"];
        linkRow["DEMAND_SEQ_NO"] = link["DEMAND_SEQ_NO"];
        linkRow["DEMAND_NO"] = link["DEMAND_NO"];
        // DEMAND_PART_ID and SUPPLY_PART_ID both take the link's PART_ID.
        linkRow["DEMAND_PART_ID"] = link["PART_ID"];
        linkRow["SUPPLY_PART_ID"] = link["PART_ID"];
        linkRow["SUPPLY_TYPE"] = link["SUPPLY_TYPE"];
        linkRow["SUPPLY_BASE_ID"] = targetOrderID;
        linkRow["SUPPLY_SEQ_NO"] = link["SUPPLY_SEQ_NO"];
        linkRow["SUPPLY_NO"] = link["SUPPLY_NO"];
        // The new link is allocated QTY_TO_BE_ALLOCATED from the lookup result, with SUPPLY_MODE
        // "A" and USER_ID "SYSADM".
        linkRow["ALLOCATED_QTY"] = link["QTY_TO_BE_ALLOCATED"];
        linkRow["SUPPLY_MODE"] = "A";
        linkRow["USER_ID"] = "SYSADM";

        demLink.Save();
        demLink.Dispose();
      }
    }

    private Bridevel.Data.DataTable GetDemandLinks(DataRow inputRow, string supplyType) {
      GetDemandLinks getDemLinks = new GetDemandLinks(DatabaseInstanceName);
      getDemLinks.Prepare();
      // A single input row per lookup, with TRANSACTION_QTY taken from the source row's ORDER_QTY.
      DataRow inputGet = getDemLinks.NewInputRow(1);
      inputGet["TRANSACTION_QTY"] = inputRow["ORDER_QTY"];

      // "PD" rows are delivery schedule lines and also pass DEL_SCHED_LINE_NO as SUPPLY_NO; any
      // other type uses the order line's LINE_NO as SUPPLY_SEQ_NO with no SUPPLY_NO.
      if (supplyType.Equals("PD")) {
        inputGet["SUPPLY_TYPE"] = supplyType;
        inputGet["SUPPLY_BASE_ID"] = inputRow["PURC_ORDER_ID"];
        inputGet["SUPPLY_SEQ_NO"] = inputRow["PURC_ORDER_LINE_NO"];
        inputGet["SUPPLY_NO"] = inputRow["DEL_SCHED_LINE_NO"];
      }
      else {
        inputGet["SUPPLY_TYPE"] = supplyType;
        inputGet["SUPPLY_BASE_ID"] = inputRow["PURC_ORDER_ID"];
        inputGet["SUPPLY_SEQ_NO"] = inputRow["LINE_NO"];
      }

      getDemLinks.Execute();
      // The result is the lookup's DEMAND_LINKS_RESULT table, which may hold zero or more link
      // rows.
      return (Bridevel.Data.DataTable)(object)((BusinessObject)getDemLinks).Tables["DEMAND_LINKS_RESULT"];
    }


    private void PopulateDelSchedLines(DataRow inputRow) {

      string targetOrderID = inputRow.ToString("TARGET_ORDER_ID");
      foreach (DataRow delSchedToCopy in sourceDataSet.Tables["PURC_LINE_DEL"].Rows) {
        // Each delivery line is keyed by the target ID plus the source order line number and
        // delivery line number, so it attaches to the copied line with the same number.
        DataRow orderLineDelSchedRow = targetOrder.NewOrderLineDelSchedRow(targetOrderID, delSchedToCopy.ToInt32("PURC_ORDER_LINE_NO"), delSchedToCopy.ToInt32("DEL_SCHED_LINE_NO"));

        foreach (DataColumn col in sourceDataSet.Tables["PURC_LINE_DEL"].Columns) {
          string colName = col.ColumnName;

          if (!utility.IsSpecialColumn(colName)) {
            switch (colName) {
              //SKIP DEL SCHED EXPLICIT COLUMNS
              case "ACTUAL_RECV_DATE":
              case "RECEIVED_QTY":
              case "USER_RECEIVED_QTY":
              case "FULFILLED_QTY":
              case "ALLOCATED_QTY":
              case "PURC_ORDER_ID":
                break;
              default:
                orderLineDelSchedRow[colName] = delSchedToCopy[colName];
                break;
            }//SWITCH
          }//ENDIF
        }//ENDFOR
      }//ENDFOR
    }
  }//END CLASS
}//END NAMESPACE
