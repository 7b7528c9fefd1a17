/*
 * Lists receiver lines at a site that have a positive inspection quantity, for each
 * GET_INSPECTION_RECEIVERS input row, and adds the trace quantities of their inventory
 * transactions. The caller adds input rows with NewInputRow, which sets SITE_ID, optionally fills
 * part, warehouse/location, order/line or receiver/line filters, then calls Execute; the data
 * service handles each input row in OnExecuteRow. Results go into two child tables:
 * INSPECTION_RECEIVERS, one row per matching receiver line, and INSPECTION_RECEIVERS_TRACE, one
 * row per trace record of each result row's inventory transaction. The database query filters only
 * by site; the other filters are applied afterwards in memory by removing rows from the query
 * result.
 */
using System;
using System.Collections.Generic;

using Bridevel.BusinessLogic;
using Bridevel.DataLogic;
using Bridevel.Data;

namespace Bridevel.Vmfg.Purchasing {
  [Serializable]
  public class GetInspectionReceivers : BusinessService {

    public GetInspectionReceivers() : base() {}
    public GetInspectionReceivers(string databaseInstanceName) : base(databaseInstanceName) {}

    // this method must reference your serviced component type
    public override Type ServicedComponentType {
      get {
        return typeof(GetInspectionReceiversServicedComponent);
      }
    }

    // this method must reference your data object type
    public override Type DataObjectType {
      get {
        return typeof(GetInspectionReceiversDataService);
      }
    }


    public virtual void Prepare() {
      InvokePrepare();
    }

    public virtual void Execute() {
      InvokeExecute();
    }

    public virtual DataRow NewInputRow(string siteID) {
      // Only SITE_ID is set; blank strings and zero line numbers in the other input columns mean
      // that filter is not applied.
      DataRow dtRow = (DataRow)Tables["GET_INSPECTION_RECEIVERS"].NewRow();
      dtRow["SITE_ID"] = siteID;
      Tables["GET_INSPECTION_RECEIVERS"].Rows.Add(dtRow);
      return dtRow;
    } 
  }

  public class GetInspectionReceiversServicedComponent : ServicedService {

    // this method must reference your data object type
    public override Type DataObjectType {
      get {
        return typeof(GetInspectionReceiversDataService);
      }
    }

    public GetInspectionReceiversServicedComponent() : base() {}
  }


  public class GetInspectionReceiversDataService : DataService {

    // reference to application global variables
    private Bridevel.Vmfg.Shared.ApplGlobal applGlobal;

    /// <summary>
    /// Declares the input table and its two result child tables; trace rows hang under a receiver
    /// row through SITE_ID, RECEIVER_ID and RECEIVER_LINE_NO, with TRACE_ID added to their key.
    /// </summary>
    public GetInspectionReceiversDataService() : base() {

      TableDefinition inputTable = DeclareService("SHARED", "GET_INSPECTION_RECEIVERS", "SITE_ID");
      inputTable.AddColumn("SITE_ID", typeof(string));
      inputTable.AddColumn("PART_ID", typeof(string));
      inputTable.AddColumn("WAREHOUSE_ID", typeof(string));
      inputTable.AddColumn("LOCATION_ID", typeof(string));
      inputTable.AddColumn("PURC_ORDER_ID", typeof(string));
      inputTable.AddColumn("PURC_ORDER_LINE_NO", typeof(int));
      inputTable.AddColumn("RECEIVER_ID", typeof(string));
      inputTable.AddColumn("RECEIVER_LINE_NO", typeof(int));

      TableDefinition insptable = inputTable.AddChildTable("INSPECTION_RECEIVERS", "SITE_ID", "RECEIVER_ID", "RECEIVER_LINE_NO");
      insptable.AddColumn("SITE_ID", typeof(string));
      insptable.AddColumn("RECEIVER_ID", typeof(string));
      insptable.AddColumn("RECEIVER_LINE_NO", typeof(int));
      insptable.AddColumn("PURC_ORDER_ID", typeof(string));
      insptable.AddColumn("PURC_ORDER_LINE_NO", typeof(int));
      insptable.AddColumn("PART_ID", typeof(string));
      insptable.AddColumn("INSP_REASON_CODE", typeof(string));
      insptable.AddColumn("DATA_COLL_COMPLETE", typeof(string));
      insptable.AddColumn("TRANSACTION_DATE", typeof(DateTime));
      insptable.AddColumn("VENDOR_ID", typeof(string));
      insptable.AddColumn("INSPECTION_ID", typeof(string));
      insptable.AddColumn("INSPECTION_DOC_ID", typeof(string));
      insptable.AddColumn("STATUS", typeof(string));
      insptable.AddColumn("QTY_RECEIVED", typeof(decimal));
      insptable.AddColumn("QTY_ACCEPTED", typeof(decimal));
      insptable.AddColumn("QTY_REJECTED", typeof(decimal));
      insptable.AddColumn("PURCHASE_UM", typeof(string));
      insptable.AddColumn("STOCK_UM", typeof(string));
      insptable.AddColumn("PIECE_TRACKED", typeof(string));
      insptable.AddColumn("LENGTH", typeof(decimal));
      insptable.AddColumn("WIDTH", typeof(decimal));
      insptable.AddColumn("HEIGHT", typeof(decimal));
      insptable.AddColumn("INV_TRANS_ID", typeof(decimal));

      TableDefinition insptracetable = insptable.AddChildTable("INSPECTION_RECEIVERS_TRACE", "SITE_ID", "RECEIVER_ID", "RECEIVER_LINE_NO", "TRACE_ID");
      insptracetable.AddColumn("SITE_ID", typeof(string));
      insptracetable.AddColumn("RECEIVER_ID", typeof(string));
      insptracetable.AddColumn("RECEIVER_LINE_NO", typeof(int));
      insptracetable.AddColumn("TRACE_ID", typeof(string));
      insptracetable.AddColumn("QTY", typeof(decimal));
    }

    protected override void OnBeforeExecute(DataSet dataSet) {
      base.OnBeforeExecute(dataSet);
      // Created and loaded once per execute, before any input row is processed, and added to
      // disposables.
      applGlobal = new Shared.ApplGlobal(DatabaseInstanceName);
      disposables.Add(applGlobal);
      applGlobal.Load();
    }

    protected override void OnExecuteRow(string tableName, DataRow dataRow) {
      base.OnExecuteRow(tableName, dataRow);
      // Only rows of the input table start a lookup; rows of the child tables reaching this hook
      // are ignored.
      if (tableName == "GET_INSPECTION_RECEIVERS") {
        GetInspectionReceivers(dataRow);
      }
    }

    protected override void OnAfterExecute(DataSet dataSet) {
      base.OnAfterExecute(dataSet);
    }
    
    private void GetInspectionReceivers(DataRow dataRow) {
      Bridevel.Data.DataSet dsInspectionReceivers = new Bridevel.Data.DataSet();
      List<DataRow> deleteRows = new List<DataRow>();

      //Initialize Input Parameters      
      string siteID = dataRow.ToString("SITE_ID");
      string partID = dataRow.ToString("PART_ID");
      string warehouseID = dataRow.ToString("WAREHOUSE_ID");
      string locationID = dataRow.ToString("LOCATION_ID");
      string poID = dataRow.ToString("PURC_ORDER_ID");
      int poLineNo = dataRow.ToInt32("PURC_ORDER_LINE_NO");
      string receiverID = dataRow.ToString("RECEIVER_ID");
      int receiverLineNo = dataRow.ToInt32("RECEIVER_LINE_NO");
      // Results are written into the child tables of the data set that holds the input row, so
      // they are returned with the input.
      Bridevel.Data.DataTable dtInspReceivers = (Bridevel.Data.DataTable)dataRow.Table.DataSet.Tables["INSPECTION_RECEIVERS"];
      Bridevel.Data.DataTable dtInspReceiversTrace = (Bridevel.Data.DataTable)dataRow.Table.DataSet.Tables["INSPECTION_RECEIVERS_TRACE"];
      DataRow newRow;

      // Joins each receiver line to its inventory transaction, receiver, order header and order
      // line; the inspection order and part are outer joins, so inspection fields, stock unit and
      // piece tracking may be null for a line without them.
      string stmt = "NATIVE_SYNTAX: SELECT DISTINCT L.RECEIVER_ID  AS RECEIVER_ID, " +
                     "L.LINE_NO AS RECEIVER_LINE_NO, L.TRANSACTION_ID as TRANSACTION_ID, L.PURC_ORDER_ID AS PURC_ORDER_ID, " +
                     "L.PURC_ORDER_LINE_NO AS PURC_ORDER_LINE_NO, L.INSP_REASON_CD AS INSP_REASON_CODE, " +
                     "L.DATA_COLL_COMP AS DATA_COLL_COMPLETE, I.PART_ID AS PART_ID, I.TRANSACTION_DATE AS TRANSACTION_DATE, " +
                     "P.VENDOR_ID AS VENDOR_ID, P.BUYER AS BUYER, I.SITE_ID AS SITE_ID, INSP.ID AS INSPECTION_ID, " +
                     "I.WAREHOUSE_ID AS WAREHOUSE_ID, I.LOCATION_ID AS LOCATION_ID, " +
                     "INSP.DOCUMENT_ID AS INSPECTION_DOC_ID, INSP.STATUS AS STATUS, INSP.QTY_RECEIVED AS QTY_RECEIVED,  " + 
                     "INSP.QTY_ACCEPTED AS QTY_ACCEPTED, INSP.QTY_REJECTED AS QTY_REJECTED, PL.PURCHASE_UM AS PURCHASE_UM, " +
                     "PRT.STOCK_UM AS STOCK_UM, PRT.PIECE_TRACKED as PIECE_TRACKED,  " + 
                     "PL.LENGTH as LENGTH, PL.WIDTH as WIDTH, PL.HEIGHT as HEIGHT  " + 
                     "FROM RECEIVER_LINE L INNER JOIN INVENTORY_TRANS I ON I.TRANSACTION_ID = L.TRANSACTION_ID  " +
                     "INNER JOIN RECEIVER R ON R.ID = L.RECEIVER_ID AND R.SITE_ID = I.SITE_ID  " +
                     "INNER JOIN PURCHASE_ORDER P ON P.ID = L.PURC_ORDER_ID  " +
                     "INNER JOIN PURC_ORDER_LINE PL ON PL.PURC_ORDER_ID = L.PURC_ORDER_ID AND PL.LINE_NO = L.PURC_ORDER_LINE_NO  " +
                     "LEFT OUTER JOIN INSPECTION_ORDER INSP ON INSP.RECEIVER_ID = L.RECEIVER_ID AND INSP.RECEIVER_LINE_NO = L.LINE_NO  " +
                     "LEFT OUTER JOIN PART PRT ON PRT.ID = PL.PART_ID  " +
                     "WHERE R.SITE_ID = ?  " +
                     "AND L.INSPECT_QTY > 0  " +
                     "ORDER BY I.PART_ID";
      using (Query query = NewQuery()) {
        query.Prepare(stmt);
        // Prepare
        query.Parameters[0] = siteID;

        // Query Outputs 
        query.FillDataSet(dsInspectionReceivers, "INSPECTION");
      }
      // The checks form an else-if chain, so a row is marked once by the first filter it fails;
      // warehouse filtering needs both warehouse and location, and a PO line number of 0 matches
      // every line of the given order.
      foreach (DataRow row in dsInspectionReceivers.Tables["INSPECTION"].Rows) {
        if ((partID.Length > 0) && (row.ToString("PART_ID") != partID))
          deleteRows.Add(row);
        else if ((warehouseID.Length > 0) && (locationID.Length > 0) && ((row.ToString("WAREHOUSE_ID") != warehouseID) || (row.ToString("LOCATION_ID") != locationID)))
          deleteRows.Add(row);
        else if ((poID.Length > 0) && (poLineNo == 0) && (row.ToString("PURC_ORDER_ID") != poID))
          deleteRows.Add(row);
        else if ((poID.Length > 0) && (poLineNo > 0) && ((row.ToString("PURC_ORDER_ID") != poID) || (row.ToInt32("PURC_ORDER_LINE_NO") != poLineNo)))
          deleteRows.Add(row);
        else if ((receiverID.Length > 0) && (row.ToString("RECEIVER_ID") != receiverID)) 
          deleteRows.Add(row);
        else if ((receiverID.Length > 0) && (receiverLineNo > 0) && ((row.ToString("RECEIVER_ID") != receiverID) || (row.ToInt32("RECEIVER_LINE_NO") != receiverLineNo)))
          deleteRows.Add(row);
      }
      // Marked rows are removed in a second pass after the scan, then AcceptChanges commits the
      // removals before the results are copied.
      foreach (DataRow row in deleteRows)
        dsInspectionReceivers.Tables["INSPECTION"].Rows.Remove(row);
      dsInspectionReceivers.AcceptChanges();

      foreach (DataRow row in dsInspectionReceivers.Tables["INSPECTION"].Rows) {
        newRow = (DataRow)dtInspReceivers.NewRow();
        newRow["SITE_ID"] = row["SITE_ID"];
        newRow["RECEIVER_ID"] = row["RECEIVER_ID"];
        newRow["RECEIVER_LINE_NO"] = row["RECEIVER_LINE_NO"];
        newRow["PURC_ORDER_ID"] = row["PURC_ORDER_ID"];
        newRow["PURC_ORDER_LINE_NO"] = row["PURC_ORDER_LINE_NO"];
        newRow["PART_ID"] = row["PART_ID"];
        newRow["INSP_REASON_CODE"] = row["INSP_REASON_CODE"];
        newRow["DATA_COLL_COMPLETE"] = row["DATA_COLL_COMPLETE"];
        newRow["TRANSACTION_DATE"] = row["TRANSACTION_DATE"];
        newRow["VENDOR_ID"] = row["VENDOR_ID"];
        newRow["INSPECTION_ID"] = row["INSPECTION_ID"];
        newRow["INSPECTION_DOC_ID"] = row["INSPECTION_DOC_ID"];
        newRow["STATUS"] = row["STATUS"];
        // Quantities go through ToDecimal, while other columns, including nulls from the outer
        // joins, are copied as they are.
        newRow["QTY_RECEIVED"] = row.ToDecimal("QTY_RECEIVED");
        newRow["QTY_ACCEPTED"] = row.ToDecimal("QTY_ACCEPTED");
        newRow["QTY_REJECTED"] = row.ToDecimal("QTY_REJECTED");
        newRow["PURCHASE_UM"] = row["PURCHASE_UM"];
        newRow["STOCK_UM"] = row["STOCK_UM"];
        newRow["PIECE_TRACKED"] = row["PIECE_TRACKED"];
        // The receiver line's inventory transaction ID is kept so the trace lookup below can find
        // its trace records.
        newRow["INV_TRANS_ID"] = row["TRANSACTION_ID"];
        // A missing dimension on the order line becomes 1; for example a line with LENGTH 4 and
        // null WIDTH and HEIGHT yields 4, 1 and 1.
        if (row.IsNull("LENGTH"))
          newRow["LENGTH"] = 1;
        else
          newRow["LENGTH"] = row["LENGTH"];

        if (row.IsNull("WIDTH"))
          newRow["WIDTH"] = 1;
        else
          newRow["WIDTH"] = row["WIDTH"];

        if (row.IsNull("HEIGHT"))
          newRow["HEIGHT"] = 1;
        else
          newRow["HEIGHT"] = row["HEIGHT"];

        dtInspReceivers.Rows.Add(newRow);
      }

      // Runs over every row now in the result table; a row whose INV_TRANS_ID converts to zero or
      // less gets no trace lookup.
      foreach (DataRow row in dtInspReceivers.Rows) {
        int transactionID = row.ToInt32("INV_TRANS_ID");
        if (transactionID > 0) {
          using (Query query = NewQuery()) {
            // One query per result row; each trace record becomes one trace child row that carries
            // the receiver row's key plus TRACE_ID and QTY.
            query.Prepare("SELECT TRACE_ID, QTY FROM VMFG.TRACE_INV_TRANS where TRANSACTION_ID = ?");
            query.Parameters[0] = transactionID;
            query.Execute();
            while (query.Read()) {
              newRow = (DataRow)dtInspReceiversTrace.NewRow();
              newRow["SITE_ID"] = row["SITE_ID"];
              newRow["RECEIVER_ID"] = row["RECEIVER_ID"];
              newRow["RECEIVER_LINE_NO"] = row["RECEIVER_LINE_NO"];
              newRow["QTY"] = query["QTY"];                 
              newRow["TRACE_ID"] = query["TRACE_ID"];
              dtInspReceiversTrace.Rows.Add(newRow);

            }
          }
        }
      }//END FOREACH
    }
  }
}
