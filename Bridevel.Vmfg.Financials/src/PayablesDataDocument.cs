/*
 * Maintains supplier invoice vouchers: PAYABLE headers, their PAYABLE_LINE lines, PAYABLE_DIST
 * general-ledger distributions, and the per-currency PAYABLE_CURR and PAYB_LINE_CURR rows.
 * OnBeforeAll declares the tables and lookups. It uses a SITE_ID layout for dataspace 7.1.0 or
 * later and an ENTITY_ID layout before that, and keeps the chosen column name for all later SQL.
 * On save, OnBeforeSave prepares the updaters, payableDist and glInterface that the later hooks
 * share. OnSaveRow then defaults and validates each changed header and line and builds
 * distribution entries for headers, which OnAfterSave writes to PAYABLE_DIST. A data set flagged
 * SYNCHRONIZING also gets exchange rates and line currency amounts computed, and its new
 * distribution rows posted to a journal batch.
 */
using System;
using Bridevel.BusinessLogic;
using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Math;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Financials
{
  /***
   * Replacing the ENTITY_ID column from the PAYABLE, PAYABLE_LINE and PAYABLE_DIST tables
   * with a new column called "SITE_ID"
   * The issue that we were having is when we are making payment to vendors (Payables) the system will create
   * a entry in the JournalHeader and JournalTransaction there we were making the code change (if databaseversion is
   * >= 7.1.0 then get ENTITY_ID for the site else entity will be ENTITY_ID column value "
   * */
  class PayablesDataDocument : DataDocument
  {
    /// <summary>
    /// Filled in OnBeforeSave from the database instance info; FinalizePayable reads its UserID to
    /// fill an empty USER_ID, so it must be set before any PAYABLE row is saved.
    /// </summary>
    private Instance instance;
    /// <summary>
    /// Created and loaded in OnBeforeAll and disposed with the document. It supplies the dataspace
    /// version that picks the table layout, plus the default entity, the system currency, the VAT,
    /// withholding and costing switches, and the currency rounding data used by the save methods.
    /// </summary>
    private ApplGlobal applGlobal;
    /// <summary>
    /// Created in OnBeforeSave and reloaded for each saved PAYABLE row with that row's site or
    /// entity value; FinalizePayableDist takes its default accrual, variance, VAT, duty and return
    /// accounts from it.
    /// </summary>
    private GLInterfaceAccounts glInterface;
    /// <summary>
    /// These three values are copied by ValidateReceiver from the receiver line tied to the payable
    /// line being finalized; each call overwrites the values left by the previous line.
    /// </summary>
    private int transactionID;
    private int serviceTransID;
    private decimal userReceivedQty;
    /// <summary>
    /// Starts true and is cleared in OnBeforeAll when the dataspace version is 7.1.0 or later; it
    /// chooses between the ENTITY_ID and SITE_ID lookups and the purchase order entity check in
    /// FinalizePayableLine.
    /// </summary>
    bool dbVersionLT71 = true;
    /// <summary>
    /// Set true in OnBeforeSave when the data set's SYNCHRONIZING extended property is true. While
    /// set, OnSaveRow skips building distributions, an unvoid does not throw, and OnAfterSave posts
    /// journal entries.
    /// </summary>
    bool synchronizing = false;
    /// <summary>
    /// In-memory distribution entries built by FindOrAdd during OnSaveRow. Entries for every
    /// voucher in one save accumulate here, and SavePayableDist inserts them into PAYABLE_DIST in
    /// OnAfterSave.
    /// </summary>
    _PayableDist payableDist;
    /// <summary>
    /// Deletes a voucher's PAYABLE_DIST rows whose POSTING_STATUS is 'U'; FinalizePayableDist runs
    /// it before rebuilding that voucher's entries.
    /// </summary>
    Updater updaterPayableDist;
    /// <summary>
    /// Inserts one PAYABLE_DIST row per payableDist entry; its twelve parameters are bound by
    /// position in SavePayableDist and must follow the column list prepared in OnBeforeSave.
    /// </summary>
    Updater updaterPayableDist2;
    /// <summary>
    /// Writes the journal batch ID onto one PAYABLE_DIST row identified by voucher, DIST_NO,
    /// ENTRY_NO and currency.
    /// </summary>
    Updater updaterPayableDist3;
    /// <summary>
    /// Holds "SITE_ID" or "ENTITY_ID" after OnBeforeAll and is empty until then. It is spliced into
    /// SQL text and used as a row column name throughout, so every save path depends on OnBeforeAll
    /// having run.
    /// </summary>
    String siteEntityColName = "";

    public PayablesDataDocument()
      : base()
    {
    }

    /// <summary>
    /// Declares the table graph once per document. PAYABLE is keyed by VOUCHER_ID and has lookup
    /// tables whose NotFound and NotAvailable message names are raised when a key has no match or
    /// fails the extra filter. Its child tables are PAYABLE_LINE, PAYABLE_DIST and PAYABLE_CURR,
    /// and PAYB_LINE_CURR hangs under the lines.
    /// </summary>
    protected override void OnBeforeAll()
    {
      base.OnBeforeAll();

      // applGlobal has to be loaded before the version test below, because its DataspaceVersion
      // decides which lookup tables are declared.
      applGlobal = new ApplGlobal(base.DatabaseInstanceName);
      disposables.Add(applGlobal);
      applGlobal.Load();

      TableDefinition payableTable = base.DeclareTable("VMFG", "PAYABLE", "VOUCHER_ID");
      // The vendor's payment terms and default payable account come through this lookup;
      // FinalizePayable and FinalizePayableLine copy them into empty header fields.
      RelatedTableDefinition vendorTable = payableTable.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID");
      vendorTable.DataColumnNames = CreateStringArray(
        "TERMS_NET_TYPE",
        "TERMS_NET_DAYS",
        "TERMS_NET_DATE",
        "DEF_PAYB_ACCT_ID",
        "TERMS_DISC_TYPE",
        "TERMS_DISC_DAYS",
        "TERMS_DISC_DATE",
        "TERMS_DISC_PERCENT",
        "TERMS_DESCRIPTION"
      );
      vendorTable.NotFoundErrorMessageName = "VendorNotFound";
      //Fix for task VMFGTRAC 9954
      if (this.CompareDataspaceVersions(((BusinessObject)applGlobal).DataspaceVersion, "7.1.0") >= 0)
      {
        // CompareDataspaceVersions returns zero or more for an equal or later version, so a
        // dataspace at exactly 7.1.0 takes the SITE_ID layout.
        dbVersionLT71 = false;
        siteEntityColName = "SITE_ID";
      }
      if (dbVersionLT71)
      {
        // In the older layout the header's own ENTITY_ID column is checked against the ENTITY
        // table.
        dbVersionLT71 = true;
        siteEntityColName = "ENTITY_ID";
        RelatedTableDefinition entityTable = payableTable.AddRelatedTable(null, "VMFG", "ENTITY", "ENTITY_ID", "ID");
        entityTable.NotFoundErrorMessageName = "EntityNotFound";
      }
      else
      {
        // In the newer layout the header carries SITE_ID, and the site lookup brings back the
        // ENTITY_ID that the rest of the code treats as the header's entity.
        RelatedTableDefinition siteTable = payableTable.AddRelatedTable(null, "VMFG", "SITE", "SITE_ID", "ID");
        siteTable.DataColumnNames = CreateStringArray(
          "ENTITY_ID",
          "SITE_NAME"
          );
        siteTable.NotFoundErrorMessageName = "SiteNotFound";

        // Adds ENTITY_ID as a document column, so code reading the header's ENTITY_ID works in
        // both layouts; OnAfterLoad fills it from the site lookup.
        payableTable.AddColumn("ENTITY_ID", DataType.String);
        // Chained lookup: its parent column is the ENTITY_ID returned by the SITE lookup declared
        // just above, so it depends on that definition existing first.
        RelatedTableDefinition accEntityTable = payableTable.AddRelatedTable(null, "VMFG", "ACCOUNTING_ENTITY", "VMFG:SITE:ENTITY_ID", "ID");
        accEntityTable.DataColumnNames = CreateStringArray(
          "ENTITY_NAME"
          );
        accEntityTable.NotFoundErrorMessageName = "AccountingEntityNotFound";
      }

      RelatedTableDefinition withholdingTable = payableTable.AddRelatedTable(null, "VMFG", "WITHHOLDING", "WITHHOLDING_CODE", "CODE");
      withholdingTable.NotFoundErrorMessageName = "WithholdingCodeNotFound";

      // Two-column key: the header's VENDOR_ID and REMIT_ADDR_NO are matched by position to
      // VENDOR_ID and ADDR_NO in the remit address table.
      RelatedTableDefinition remitToTable = payableTable.AddRelatedTable(null, "VMFG", "VENDOR_REMIT_ADDR");
      remitToTable.ParentColumnNames = CreateStringArray("VENDOR_ID", "REMIT_ADDR_NO");
      remitToTable.KeyColumnNames = CreateStringArray("VENDOR_ID", "ADDR_NO");
      remitToTable.NotFoundErrorMessageName = "RemitToAddrNoNotFound";

      RelatedTableDefinition currencyTable = payableTable.AddRelatedTable(null, "VMFG", "CURRENCY", "CURRENCY_ID", "ID");
      currencyTable.NotFoundErrorMessageName = "CurrencyNotFound";

      // The payable account must exist and must not be a summary account. A missing ID raises
      // PayableGLAcctIDNotFound, and an ID found only as a summary account raises
      // PayableGLAcctIDInvalid.
      RelatedTableDefinition payableGLAcctIDTable = payableTable.AddRelatedTable(null, "VMFG", "ACCOUNT");
      payableGLAcctIDTable.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
      payableGLAcctIDTable.NotFoundErrorMessageName = "PayableGLAcctIDNotFound";
      payableGLAcctIDTable.NotAvailableErrorMessageName = "PayableGLAcctIDInvalid";
      payableGLAcctIDTable.ParentColumnNames = CreateStringArray("PAYB_GL_ACCT_ID");
      payableGLAcctIDTable.KeyColumnNames = CreateStringArray("ID");
      payableGLAcctIDTable.DataColumnNames = CreateStringArray("TYPE", "SUMMARY_ACCOUNT");

      // Lines are keyed by the parent's VOUCHER_ID plus LINE_NO, which lets FinalizePayable and
      // FinalizePayableDist reach them through GetChildRows.
      TableDefinition payableLineTable = payableTable.AddChildTable("PAYABLE_LINE", "VOUCHER_ID", "LINE_NO");

      RelatedTableDefinition purchaseOrderTable = payableLineTable.AddRelatedTable(null, "VMFG", "PURCHASE_ORDER");
      purchaseOrderTable.ParentColumnNames = CreateStringArray("PURC_ORDER_ID");
      purchaseOrderTable.KeyColumnNames = CreateStringArray("ID");
      // The two column lists differ only in ENTITY_ID versus SITE_ID; FinalizePayableLine reads
      // whichever one the layout loaded when it checks the purchase order against the header.
      if (dbVersionLT71)
        purchaseOrderTable.DataColumnNames = CreateStringArray(
          "VENDOR_ID", "ENTITY_ID", "CURRENCY_ID", "SELL_RATE", "EXCH_RATE_FIXED", 
          "TERMS_NET_TYPE", "TERMS_NET_DAYS", "TERMS_NET_DATE", "TERMS_DISC_TYPE", "TERMS_DISC_DAYS", "TERMS_DISC_DATE", "TERMS_DISC_PERCENT", "TERMS_DESCRIPTION"
        );
      else
        purchaseOrderTable.DataColumnNames = CreateStringArray(
          "VENDOR_ID", "SITE_ID", "CURRENCY_ID", "SELL_RATE", "EXCH_RATE_FIXED",
          "TERMS_NET_TYPE", "TERMS_NET_DAYS", "TERMS_NET_DATE", "TERMS_DISC_TYPE", "TERMS_DISC_DAYS", "TERMS_DISC_DATE", "TERMS_DISC_PERCENT", "TERMS_DESCRIPTION"
        );
      purchaseOrderTable.NotFoundErrorMessageName = "PurcOrderNotFound";

      RelatedTableDefinition purchaseOrderLineTable = payableLineTable.AddRelatedTable(null, "VMFG", "PURC_ORDER_LINE");
      purchaseOrderLineTable.ParentColumnNames = CreateStringArray("PURC_ORDER_ID", "PURC_ORDER_LINE_NO");
      purchaseOrderLineTable.KeyColumnNames = CreateStringArray("PURC_ORDER_ID", "LINE_NO");
      purchaseOrderLineTable.DataColumnNames = CreateStringArray("SERVICE_ID", "MINIMUM_CHARGE", "UNIT_PRICE", "TRADE_DISC_PERCENT", "FIXED_CHARGE");
      purchaseOrderLineTable.NotFoundErrorMessageName = "PurcOrderLineNotFound";

      // The receiver line is matched on four columns. Its TRANSACTION_ID, SERV_TRANS_ID and
      // USER_RECEIVED_QTY are what ValidateReceiver reads when the line names a receiver.
      RelatedTableDefinition receiverLineTable = payableLineTable.AddRelatedTable(null, "VMFG", "RECEIVER_LINE");
      receiverLineTable.ParentColumnNames = CreateStringArray("PURC_ORDER_ID", "PURC_ORDER_LINE_NO", "RECEIVER_ID", "RECEIVER_LINE_NO");
      receiverLineTable.KeyColumnNames = CreateStringArray("PURC_ORDER_ID", "PURC_ORDER_LINE_NO", "RECEIVER_ID", "LINE_NO");
      receiverLineTable.DataColumnNames = CreateStringArray("USER_RECEIVED_QTY", "INVOICE_ID", "INSPECT_QTY", "TRANSACTION_ID", "SERV_TRANS_ID");
      receiverLineTable.NotFoundErrorMessageName = "ReceiverLineNotFound";

      // A line has five lookups into ACCOUNT, each with its own first argument, parent column and
      // message names; all of them reject summary accounts in the same way.
      RelatedTableDefinition payableLineGLAcctIDTable = payableLineTable.AddRelatedTable("GL", "VMFG", "ACCOUNT");
      payableLineGLAcctIDTable.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
      payableLineGLAcctIDTable.NotFoundErrorMessageName = "GLAcctIDNotFound";
      payableLineGLAcctIDTable.NotAvailableErrorMessageName = "GLAcctIDInvalid";
      payableLineGLAcctIDTable.ParentColumnNames = CreateStringArray("GL_ACCOUNT_ID");
      payableLineGLAcctIDTable.KeyColumnNames = CreateStringArray("ID");
      payableLineGLAcctIDTable.DataColumnNames = CreateStringArray("TYPE", "SUMMARY_ACCOUNT");

      RelatedTableDefinition poGLAcctIDTable = payableLineTable.AddRelatedTable("PO_GL", "VMFG", "ACCOUNT");
      poGLAcctIDTable.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
      poGLAcctIDTable.NotFoundErrorMessageName = "POGLAcctIDNotFound";
      poGLAcctIDTable.NotAvailableErrorMessageName = "POGLAcctIDInvalid";
      poGLAcctIDTable.ParentColumnNames = CreateStringArray("PO_GL_ACCOUNT_ID");
      poGLAcctIDTable.KeyColumnNames = CreateStringArray("ID");
      poGLAcctIDTable.DataColumnNames = CreateStringArray("TYPE", "SUMMARY_ACCOUNT");

      RelatedTableDefinition vatRcvGLAcctIDTable = payableLineTable.AddRelatedTable("VAT_RCV", "VMFG", "ACCOUNT");
      vatRcvGLAcctIDTable.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
      vatRcvGLAcctIDTable.NotFoundErrorMessageName = "VatRcvGLAcctIDNotFound";
      vatRcvGLAcctIDTable.NotAvailableErrorMessageName = "VatRcvGLAcctIDInvalid";
      vatRcvGLAcctIDTable.ParentColumnNames = CreateStringArray("VAT_RCV_GL_ACCT_ID");
      vatRcvGLAcctIDTable.KeyColumnNames = CreateStringArray("ID");
      vatRcvGLAcctIDTable.DataColumnNames = CreateStringArray("TYPE", "SUMMARY_ACCOUNT");

      RelatedTableDefinition vatGLAcctIDTable = payableLineTable.AddRelatedTable("VAT", "VMFG", "ACCOUNT");
      vatGLAcctIDTable.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
      vatGLAcctIDTable.NotFoundErrorMessageName = "VatGLAcctIDNotFound";
      vatGLAcctIDTable.NotAvailableErrorMessageName = "VatGLAcctIDInvalid";
      vatGLAcctIDTable.ParentColumnNames = CreateStringArray("VAT_GL_ACCT_ID");
      vatGLAcctIDTable.KeyColumnNames = CreateStringArray("ID");
      vatGLAcctIDTable.DataColumnNames = CreateStringArray("TYPE", "SUMMARY_ACCOUNT");

      RelatedTableDefinition dutyGLAcctIDTable = payableLineTable.AddRelatedTable("DUTY", "VMFG", "ACCOUNT");
      dutyGLAcctIDTable.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
      dutyGLAcctIDTable.NotFoundErrorMessageName = "DutyGLAcctIDNotFound";
      dutyGLAcctIDTable.NotAvailableErrorMessageName = "DutyGLAcctIDInvalid";
      dutyGLAcctIDTable.ParentColumnNames = CreateStringArray("DUTY_GL_ACCT_ID");
      dutyGLAcctIDTable.KeyColumnNames = CreateStringArray("ID");
      dutyGLAcctIDTable.DataColumnNames = CreateStringArray("TYPE", "SUMMARY_ACCOUNT");

      RelatedTableDefinition harmonizedTariffTable = payableLineTable.AddRelatedTable(null, "VMFG", "HARMONIZED_TARIFF");
      harmonizedTariffTable.NotFoundErrorMessageName = "HtsCodeNotFound";
      harmonizedTariffTable.ParentColumnNames = CreateStringArray("HTS_CODE");
      harmonizedTariffTable.KeyColumnNames = CreateStringArray("HTS_CODE");

      // A work order is matched on type, base, lot and split IDs against the four matching work
      // order key columns.
      RelatedTableDefinition workOrderTable = payableLineTable.AddRelatedTable(null, "VMFG", "WORK_ORDER");
      workOrderTable.ParentColumnNames = CreateStringArray("WORKORDER_TYPE", "WORKORDER_BASE_ID", "WORKORDER_LOT_ID", "WORKORDER_SPLIT_ID");
      workOrderTable.KeyColumnNames = CreateStringArray("TYPE", "BASE_ID", "LOT_ID", "SPLIT_ID");
      // Restricts the work order lookup to rows with SUB_ID '0' whose status is not 'X'. A match
      // that fails this filter raises WorkOrderInvalid.
      workOrderTable.AdditionalWhereClause = ("SUB_ID = \'0\' AND STATUS <> \'X\' ");
      workOrderTable.DataColumnNames = CreateStringArray("SUB_ID", "STATUS");
      workOrderTable.NotFoundErrorMessageName = "WorkOrderNotFound";
      workOrderTable.NotAvailableErrorMessageName = "WorkOrderInvalid";

      // The distribution key includes CURRENCY_ID, so one DIST_NO and ENTRY_NO pair can appear
      // once per currency.
      payableTable.AddChildTable("PAYABLE_DIST", "VOUCHER_ID", "DIST_NO", "ENTRY_NO", "CURRENCY_ID");

      // One row per voucher and currency. Its currency lookup supplies EURO_PARTICIPANT and
      // XCHG_RATE, which SavePayableCurr uses to set rates.
      TableDefinition payableCurrTable = payableTable.AddChildTable("PAYABLE_CURR", "VOUCHER_ID", "CURRENCY_ID");

      RelatedTableDefinition currencyRateTable = payableCurrTable.AddRelatedTable(null, "VMFG", "CURRENCY");
      currencyRateTable.ParentColumnNames = CreateStringArray("CURRENCY_ID");
      currencyRateTable.KeyColumnNames = CreateStringArray("ID");
      currencyRateTable.DataColumnNames = CreateStringArray("EURO_PARTICIPANT", "XCHG_RATE");
      currencyRateTable.NotFoundErrorMessageName = "CurrencyNotFound";
      // A missing currency and a currency that fails the lookup both report CurrencyNotFound.
      currencyRateTable.NotAvailableErrorMessageName = "CurrencyNotFound";

      // Per-line currency amounts; SavePayableLineCurr finds or creates these rows from the
      // PAYABLE_CURR rates.
      payableLineTable.AddChildTable("PAYB_LINE_CURR", "VOUCHER_ID", "LINE_NO", "CURRENCY_ID");
    }


    /// <summary>
    /// Runs after rows are read. It sets default values and allowed code lists on loaded columns,
    /// then in the SITE_ID layout copies each loaded header's site entity into its ENTITY_ID
    /// column.
    /// </summary>
    protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
    {
      base.OnAfterLoad(dataSet, keyValues);

      DataColumn typeDataColumn = (DataColumn)dataSet.Tables["PAYABLE"].Columns["TYPE"];
      typeDataColumn.DefaultValue = "I";
      typeDataColumn.RangeList = "I,M,U";

      // PAY_STATUS defaults to 'P'; 'X' is the value FinalizePayable treats as void when deciding
      // whether a change voids or unvoids a voucher.
      DataColumn payStatusDataColumn = (DataColumn)dataSet.Tables["PAYABLE"].Columns["PAY_STATUS"];
      payStatusDataColumn.DefaultValue = "P";
      payStatusDataColumn.RangeList = "H,P,X";

      ((DataColumn)dataSet.Tables["PAYABLE"].Columns["TERMS_DISC_TYPE"]).RangeList = "A,M,D,N,E";
      ((DataColumn)dataSet.Tables["PAYABLE"].Columns["TERMS_NET_TYPE"]).RangeList = "A,M,D,N,E";

      // These Y/N flags default to 'N'. REPORT_1099_MISC is one of the fields whose change marks a
      // stored voucher as changed for posting in FinalizePayable.
      DataColumn report1099MiscDataColumn = (DataColumn)dataSet.Tables["PAYABLE"].Columns["REPORT_1099_MISC"];
      report1099MiscDataColumn.DefaultValue = "N";
      report1099MiscDataColumn.RangeList = "N,Y";

      DataColumn markedForPurgeDataColumn = (DataColumn)dataSet.Tables["PAYABLE"].Columns["MARKED_FOR_PURGE"];
      markedForPurgeDataColumn.DefaultValue = "N";
      markedForPurgeDataColumn.RangeList = "N,Y";

      ((DataColumn)dataSet.Tables["PAYABLE"].Columns["BUY_RATE"]).DefaultValue = 1;
      ((DataColumn)dataSet.Tables["PAYABLE"].Columns["SELL_RATE"]).DefaultValue = 1;

      ((DataColumn)dataSet.Tables["PAYABLE_LINE"].Columns["WITHHOLD_TYPE"]).RangeList = "T,C,D,E";

      DataColumn discAllowedDataColumn = (DataColumn)dataSet.Tables["PAYABLE_LINE"].Columns["DISC_ALLOWED"];
      discAllowedDataColumn.DefaultValue = "Y";
      discAllowedDataColumn.RangeList = "N,Y";

      DataColumn costCategoryDataColumn = (DataColumn)dataSet.Tables["PAYABLE_LINE"].Columns["COST_CATEGORY"];
      costCategoryDataColumn.DefaultValue = "M";
      costCategoryDataColumn.RangeList = "M,S";

      //Fix for task VMFGTRAC 9954
      if (this.CompareDataspaceVersions(((BusinessObject)applGlobal).DataspaceVersion, "7.1.0") >= 0)
      {
        //If the databaseversion is >= 7.1.0 then replace "ENTITY_ID" with "VMFG:SITE:ENTITY_ID" as "ENTITY_ID" 
        //column is not there in "PAYABLE" table
        foreach (DataRow dataRow in dataSet.Tables["PAYABLE"].Rows)
        {
          // The copy happens only at load time. A header added afterwards gets no copied ENTITY_ID
          // here, and FinalizePayable then fills an empty ENTITY_ID with the manufacturing entity
          // instead.
          dataRow["ENTITY_ID"] = dataRow["VMFG:SITE:ENTITY_ID"]; ;
        }
      }
    }


    /// <summary>
    /// Numbers a new PAYABLE row. It keeps drawing the next voucher number from the sequence until
    /// one is not already in PAYABLE. Each draw advances the sequence, so a number that already
    /// exists is skipped and used up; two existing numbers in a row mean three draws.
    /// </summary>
    protected override void OnBeforeAutoNumberRow(string tableName, DataRow dataRow)
    {
      base.OnBeforeAutoNumberRow(tableName, dataRow);

      if (tableName == "PAYABLE")
      {
        string voucherID = "";
        string keyType, keyFilter;
        int lastNumberInSequence;
        bool enforceMaximum;
        short timesReset;
        bool genVoucherNumber = true;
        Query query = NewQuery();

        // A header table with a SITE_ID column uses the site-specific sequence for the row's
        // SITE_ID; otherwise the single general sequence is used.
        if (dataRow.Table.Columns.Contains("SITE_ID"))
        {
          string siteID = dataRow.ToString("SITE_ID");
          query.Prepare("select VOUCHER_ID from VMFG.PAYABLE where VOUCHER_ID = ?");
          try
          {
            while (genVoucherNumber)
            {
              voucherID = Dbms.GetNextNumberAndAdvance(this.databaseInstanceName, "VMFG", "PAYABLE", "VOUCHER_ID", "GENERAL", siteID, out keyType, out keyFilter, out lastNumberInSequence, out enforceMaximum, out timesReset);
              query.Parameters[0] = voucherID;
              query.Execute();
              // A row found means the number is taken, so the loop draws again.
              genVoucherNumber = query.Read();
            }
          }
          finally
          {
            // The query is disposed even when the sequence call throws.
            query.Dispose();
          }
        }
        else
        {
          query.Prepare("select VOUCHER_ID from VMFG.PAYABLE where VOUCHER_ID = ?");
          try
          {
            while (genVoucherNumber)
            {
              voucherID = Dbms.GetNextNumberAndAdvance(this.databaseInstanceName, "VMFG", "PAYABLE", "VOUCHER_ID", "GENERAL", out keyType, out keyFilter, out lastNumberInSequence, out enforceMaximum, out timesReset);
              query.Parameters[0] = voucherID;
              query.Execute();
              genVoucherNumber = query.Read();
            }
          }
          finally
          {
            query.Dispose();
          }
        }
        // Only PAYABLE rows are renumbered; other tables pass through with whatever the base
        // method did.
        dataRow["VOUCHER_ID"] = voucherID;
      }
    }


    /// <summary>
    /// Prepares the shared state for the save. It sets the global entity from the first header,
    /// fills blank site IDs on distribution rows, loads instance info, and prepares glInterface,
    /// payableDist and three PAYABLE_DIST updaters. For a synchronizing save it also computes
    /// currency rows before any row is written.
    /// </summary>
    protected override void OnBeforeSave(DataSet dataSet)
    {
      base.OnBeforeSave(dataSet);

      // Only Rows[0] is read, so the document needs at least one PAYABLE row, and with several
      // vouchers the first one's entity is used.
      applGlobal.EntityID = dataSet.Tables["PAYABLE"].Rows[0]["ENTITY_ID"].ToString();

      if (siteEntityColName == "SITE_ID")
      {
        // Distribution rows with a null SITE_ID get the first header's SITE_ID, or
        // applGlobal.EntityID when that is blank. For example, a header with site S1 fills every
        // null distribution site with S1.
        string siteID = dataSet.Tables["PAYABLE"].Rows[0]["SITE_ID"].ToString();
        if (siteID.Length == 0)
        {
          siteID = applGlobal.EntityID;
        }

        foreach (DataRow dataRow in dataSet.Tables["PAYABLE_DIST"].Rows)
        {
          if (dataRow["SITE_ID"] == System.DBNull.Value)
          {
            dataRow["SITE_ID"] = siteID;
          }
        }
      }

      instance = Dbms.GetInstanceInfo(this.databaseInstanceName);

      glInterface = new GLInterfaceAccounts(this.DatabaseInstanceName);
      disposables.Add(glInterface);

      // Only the column list is prepared; SavePayableDist binds values 0 to 11 in this order, with
      // index 9 going to the site or entity column.
      updaterPayableDist2 = base.NewUpdater("PAYABLE_DIST");
      disposables.Add(updaterPayableDist2);
      updaterPayableDist2.Prepare(
            "insert into PAYABLE_DIST "
          + " (VOUCHER_ID, DIST_NO, ENTRY_NO, AMOUNT, AMOUNT_TYPE, GL_ACCOUNT_ID, NATIVE_AMOUNT, "
          + "  POSTING_DATE, POSTING_STATUS, " + siteEntityColName + "  ,CURRENCY_ID, NATIVE) "
      );

      // A fresh _PayableDist is prepared for each save; FindOrAdd fills it and SavePayableDist
      // reads it back.
      payableDist = new _PayableDist(this.DatabaseInstanceName);
      this.payableDist.Prepare();
      disposables.Add(payableDist);

      updaterPayableDist = base.NewUpdater("PAYABLE_DIST");
      disposables.Add(updaterPayableDist);
      updaterPayableDist.Prepare(
            "delete from " +
            " PAYABLE_DIST " +
            " where VOUCHER_ID = ? and POSTING_STATUS = 'U' "

      );
      updaterPayableDist3 = base.NewUpdater("PAYABLE_DIST");
      disposables.Add(updaterPayableDist3);
      // The parameter order is BATCH_ID first, then the four key columns, matching how
      // UpdPayableDist binds them.
      updaterPayableDist3.Prepare("update PAYABLE_DIST set BATCH_ID = ? where VOUCHER_ID = ? and DIST_NO = ? and ENTRY_NO = ? and CURRENCY_ID = ?");
      // A missing property counts as not synchronizing. SavePayableCurr must run before
      // SavePayableLineCurr, because the line amounts use the BUY_RATE and SELL_RATE it sets.
      object synchronizingObject = dataSet.ExtendedProperties["SYNCHRONIZING"];
      if (synchronizingObject != null && (bool)synchronizingObject)
      {
        synchronizing = true;
        SavePayableCurr(dataSet);
        SavePayableLineCurr(dataSet);
      }

    }

    /// <summary>
    /// Called per row during the save. Rows that are neither new nor modified are ignored. A header
    /// is finalized, glInterface is loaded for its site or entity, and its distributions are
    /// rebuilt unless synchronizing; a line is finalized. Rows of other tables get only the base
    /// behaviour.
    /// </summary>
    protected override void OnSaveRow(string tableName, DataRow dataRow)
    {
      base.OnSaveRow(tableName, dataRow);

      if (!dataRow.IsNewOrModified)
      {
        return;
      }

      if (tableName == "PAYABLE")
      {
        // FinalizePayable runs first because it fills ENTITY_ID, the dates and the payable
        // account, which glInterface.Load and FinalizePayableDist then read.
        this.FinalizePayable(dataRow);


        // glInterface must be loaded for this header before FinalizePayableDist, which takes its
        // default accounts from it.
        glInterface.Load(dataRow.ToString(siteEntityColName));
        if (synchronizing == true)
        {
          return;
        }

        FinalizePayableDist(dataRow);
      }
      else if (tableName == "PAYABLE_LINE")
      {
        this.FinalizePayableLine(dataRow);
      }
    }


    /// <summary>
    /// After all rows are saved, it inserts the distribution entries collected in payableDist. For
    /// a synchronizing save it then posts the data set's new distribution rows to the journal.
    /// </summary>
    protected override void OnAfterSave(DataSet dataSet)
    {
      base.OnAfterSave(dataSet);

      SavePayableDist(dataSet);

      if (synchronizing)
      {
        UpdPayableDist(dataSet);
      }
    }

    /// <summary>
    /// For each header in VOUCHER_ID order, it inserts that voucher's payableDist entries sorted by
    /// DIST_NO and then ENTRY_NO. Each row gets POSTING_STATUS 'P', with the same AMOUNT written to
    /// AMOUNT and NATIVE_AMOUNT and the header's posting date and site or entity.
    /// </summary>
    private void SavePayableDist(DataSet dataSet)
    {

      foreach (DataRow headerRow in dataSet.Tables[0].Select(null, "VOUCHER_ID ASC"))
      {
        // payableDist holds rows from every voucher in the save, so this inner loop takes only the
        // rows whose VOUCHER_ID matches the current header.
        foreach (DataRow distRow in payableDist.Tables[0].Select(null, "DIST_NO, ENTRY_NO ASC"))
        {
          if (!distRow.ToString("VOUCHER_ID").Equals(headerRow.ToString("VOUCHER_ID")))
            continue;
          updaterPayableDist2.Parameters[0] = headerRow["VOUCHER_ID"];
          updaterPayableDist2.Parameters[1] = distRow["DIST_NO"];
          updaterPayableDist2.Parameters[2] = distRow["ENTRY_NO"];
          updaterPayableDist2.Parameters[3] = distRow["AMOUNT"];
          // The entry's TYPE ("DR" or "CR") becomes AMOUNT_TYPE and its GL_ACCT_ID becomes
          // GL_ACCOUNT_ID.
          updaterPayableDist2.Parameters[4] = distRow["TYPE"];
          updaterPayableDist2.Parameters[5] = distRow["GL_ACCT_ID"];
          updaterPayableDist2.Parameters[6] = distRow["AMOUNT"];
          updaterPayableDist2.Parameters[7] = headerRow["POSTING_DATE"];
          updaterPayableDist2.Parameters[8] = "P";
          updaterPayableDist2.Parameters[9] = headerRow[siteEntityColName];
          updaterPayableDist2.Parameters[10] = distRow["CURRENCY_ID"];
          String nativeVal = "N";
          // NATIVE is 'Y' only when the entry's currency equals the header's; a USD entry on a USD
          // voucher gets 'Y', and a EUR entry on that voucher gets 'N'.
          if (headerRow.ToString("CURRENCY_ID") == distRow.ToString("CURRENCY_ID"))
            nativeVal = "Y";

          updaterPayableDist2.Parameters[11] = nativeVal;
          updaterPayableDist2.Execute();
        }
      }
    }

    /// <summary>
    /// Posts the data set's new PAYABLE_DIST rows that have no BATCH_ID to the journal. One batch
    /// is created at the first such row and reused for every later voucher in the call. The debit
    /// and credit sums run across vouchers and are written after each voucher, so two vouchers of
    /// 100 and 50 leave the batch at 150 each side.
    /// </summary>
    private void UpdPayableDist(DataSet dataSet)
    {
      {
        string batchID = string.Empty;
        decimal batchCredit = 0.0M;
        decimal batchDebit = 0.0M;

        Query query;
        query = NewQuery();

        foreach (DataRow dataRow in dataSet.Tables[0].Select(null, "VOUCHER_ID ASC"))
        {
          decimal credit = 0.0M;
          decimal debit = 0.0M;

          string userID = dataRow.ToString("USER_ID");
          string entityID = string.Empty;
          string siteID = string.Empty;
          string currID = string.Empty;
          string native = string.Empty;

          // The filter text uses {0} placeholders filled from the object array, giving the
          // distribution rows of this voucher only.
          Bridevel.Data.DataRow[] filter = ((Bridevel.Data.DataTable)dataSet.Tables["PAYABLE_DIST"]).Select("VOUCHER_ID = '{0}'", null, new object[]{dataRow["VOUCHER_ID"]});
          foreach (DataRow distRow in filter)
          {
            if (distRow.IsNew && distRow.IsNull("BATCH_ID"))
            {
              if (batchID == string.Empty)
              {
                batchID = AddJournalBatch(dataRow);
              }
              credit = 0;
              debit = 0;
              // "DR" rows add to the debit and "CR" rows to the credit; a row with any other
              // AMOUNT_TYPE is still journaled, with both amounts zero.
              if (distRow.ToString("AMOUNT_TYPE") == "DR")
              {
                debit = distRow.ToDecimal("AMOUNT");
                batchDebit += distRow.ToDecimal("AMOUNT");
              }
              if (distRow.ToString("AMOUNT_TYPE") == "CR")
              {
                credit = distRow.ToDecimal("AMOUNT");
                batchCredit += distRow.ToDecimal("AMOUNT");
              }
              entityID = distRow[siteEntityColName].ToString();
              currID = distRow.ToString("CURRENCY_ID");
              // NATIVE uses the same rule as in SavePayableDist: 'Y' when the row's currency
              // equals the header's.
              native = "N";
              if (currID == dataRow.ToString("CURRENCY_ID"))
              {
                native = "Y";
              }
              // The journal row takes its account, posting date, currency and site or entity from
              // the distribution row and its user from the header.
              AddJournal(distRow, userID, batchID, native, credit, debit);

              // Records the batch on the stored distribution row matched by voucher, DIST_NO,
              // ENTRY_NO and currency.
              updaterPayableDist3.Parameters[0] = batchID;
              updaterPayableDist3.Parameters[1] = distRow["VOUCHER_ID"];
              updaterPayableDist3.Parameters[2] = distRow["DIST_NO"];
              updaterPayableDist3.Parameters[3] = distRow["ENTRY_NO"];
              updaterPayableDist3.Parameters[4] = distRow["CURRENCY_ID"];
              updaterPayableDist3.Execute();
            }               
          }
          // Overwrites the batch totals with the running sums up to and including this voucher.
          UpdateJournalBatchTotals(batchID, batchCredit, batchDebit);
        }
      }
    }
    /// <summary>
    /// Creates a journal batch for the header row and returns its ID. It draws IDs until one is not
    /// already present, then inserts the batch with type "API", a fixed description, the posting
    /// date as batch date, the header's user, LOCKED 'N', and in the SITE_ID layout the header's
    /// site.
    /// </summary>
    public string AddJournalBatch(DataRow dataRow)
    {
      string batchID = string.Empty;
      {
        Updater updater;
        updater = NewUpdater("JOURNAL_BATCH");
        string sSql = "insert into JOURNAL_BATCH (ID, TYPE, DESCRIPTION, BATCH_DATE, USER_ID, LOCKED";
        // The extra SITE_ID column follows siteEntityColName, while the numbering branch below
        // follows whether the header table has a SITE_ID column.
        if (siteEntityColName == "SITE_ID")
          sSql = sSql + ", SITE_ID";
        sSql = sSql + ")";
        updater.Prepare(sSql);

        string keyType, keyFilter;
        int lastNumberInSequence;
        bool enforceMaximum;
        short timesReset;
        bool genBatchNumber = true;
        Query query = NewQuery();

        if (dataRow.Table.Columns.Contains("SITE_ID"))
        {
          string siteID = dataRow.ToString("SITE_ID");
          // With a site, an ID counts as taken only within the same site, so the same ID may
          // already exist under another site.
          query.Prepare("select ID from VMFG.JOURNAL_BATCH where ID = ? and SITE_ID = ?");
          try
          {
            while (genBatchNumber)
            {
              batchID = Dbms.GetNextNumberAndAdvance(this.databaseInstanceName, "VMFG", "JOURNAL_BATCH", "ID", "GENERAL", siteID, out keyType, out keyFilter, out lastNumberInSequence, out enforceMaximum, out timesReset);
              query.Parameters[0] = batchID;
              query.Parameters[1] = siteID;
              query.Execute();
              genBatchNumber = query.Read();
            }
          }
          finally
          {
            query.Dispose();
          }
        }
        else
        {
          query.Prepare("select ID from VMFG.JOURNAL_BATCH where ID = ?");
          try
          {
            while (genBatchNumber)
            {
              batchID = Dbms.GetNextNumberAndAdvance(this.databaseInstanceName, "VMFG", "JOURNAL_BATCH", "ID", "GENERAL", out keyType, out keyFilter, out lastNumberInSequence, out enforceMaximum, out timesReset);
              query.Parameters[0] = batchID;
              query.Execute();
              genBatchNumber = query.Read();
            }
          }
          finally
          {
            query.Dispose();
          }
        }        

        // Parameter positions follow the column list built above; index 6 is bound only when
        // SITE_ID was appended.
        updater.Parameters[0] = batchID;
        updater.Parameters[1] = "API";
        updater.Parameters[2] = "Payables subsidiary ledger";
        updater.Parameters[3] = dataRow["POSTING_DATE"];
        updater.Parameters[4] = dataRow["USER_ID"];
        updater.Parameters[5] = "N";
        if (siteEntityColName == "SITE_ID")
          updater.Parameters[6] = dataRow["SITE_ID"];
        updater.Execute();
      }
      return batchID;
    }

    /// <summary>
    /// Writes one JOURNAL row for a distribution row. It finds the accounting period containing the
    /// posting date and rejects a missing or closed period. The transaction ID is the highest
    /// existing one plus one, and the row is inserted with the given debit and credit. The local
    /// transactionID hides the field of the same name, which is left unchanged.
    /// </summary>
    private void AddJournal(DataRow dataRow, string userID, string batchID, string native, decimal thisCredit, decimal thisDebit)
    {
      int acctYear = 0;
      int acctPeriod = 0;
      String acctStatus = String.Empty;
      int transactionID = 0;

      DateTime acctBeginDate = DateTime.MinValue;

      Query query = NewQuery();
      query.Prepare(
        "select ACCT_YEAR, ACCT_PERIOD, STATUS from VMFG.ACCOUNT_PERIOD " +
        "where ? between BEGIN_DATE and END_DATE"
      );
      query.Parameters[0] = dataRow["POSTING_DATE"];
      query.Execute();
      if (query.Read())
      {
        acctYear = query.ToInt32("ACCT_YEAR");
        acctPeriod = query.ToInt32("ACCT_PERIOD");
        acctStatus = query.ToString("STATUS");
      }
      query.Close();

      // No period covers the date, or the matching period has ACCT_YEAR 0, so PayablesBadDate is
      // thrown with the date.
      if (acctYear == 0)
      {
        throw new UserException(this, "PayablesBadDate", new object[] { dataRow.ToDateTime("POSTING_DATE").ToShortDateString() });
      }

      // A period with STATUS 'C' cannot take postings.
      if ((acctYear != 0) && (acctStatus == "C"))
      {
        throw new UserException(this, "PayablesAcctPdClosed", new object[] { dataRow.ToDateTime("POSTING_DATE").ToShortDateString() });
      }

      Updater updater = NewUpdater("JOURNAL");
      updater.Prepare(
      "insert into JOURNAL (TRANSACTION_ID, USER_ID, BATCH_ID, ACCOUNT_ID, ACCT_YEAR, ACCT_PERIOD, DEBIT_AMOUNT, CREDIT_AMOUNT, REFERENCE, "
        + siteEntityColName + ", CREATE_DATE, CURRENCY_ID, NATIVE)");

      // The descending sort puts the largest ID first: a highest existing TRANSACTION_ID of 4507
      // gives 4508, and an empty JOURNAL table gives 1.
      query.Prepare("select TRANSACTION_ID from VMFG.JOURNAL order by TRANSACTION_ID desc");
      query.Execute();
      if (query.Read())
      {
        transactionID = query.ToInt32("TRANSACTION_ID") + 1;
      }
      else
      {
        transactionID = 1;
      }
      query.Close();

      updater.Parameters[0] = transactionID;
      updater.Parameters[1] = userID;
      updater.Parameters[2] = batchID;
      updater.Parameters[3] = dataRow["GL_ACCOUNT_ID"];
      updater.Parameters[4] = acctYear;
      updater.Parameters[5] = acctPeriod;
      updater.Parameters[6] = thisDebit;
      updater.Parameters[7] = thisCredit;
      // REFERENCE is written as an empty string, and CREATE_DATE takes the posting date.
      updater.Parameters[8] = string.Empty;
      updater.Parameters[9] = dataRow[siteEntityColName];
      updater.Parameters[10] = dataRow["POSTING_DATE"];
      updater.Parameters[11] = dataRow["CURRENCY_ID"];
      updater.Parameters[12] = native;

      updater.Execute();

    }


    /// <summary>
    /// Sets, and does not add to, the batch's DEBIT_AMOUNT and CREDIT_AMOUNT, so callers pass
    /// totals that already include earlier amounts.
    /// </summary>
    private void UpdateJournalBatchTotals(String batchID, decimal creditTotal, decimal debitTotal)
    {
      Updater updater = NewUpdater("JOURNAL_BATCH");
      updater.Prepare(
      "update JOURNAL_BATCH set DEBIT_AMOUNT = ?, CREDIT_AMOUNT = ? where ID = ?");
      updater.Parameters[0] = debitTotal;
      updater.Parameters[1] = creditTotal;
      updater.Parameters[2] = batchID;
      updater.Execute();

    }

    /// <summary>
    /// Takes the next transaction number for JOURNAL_BATCH and left-pads it with zeros to five
    /// characters. For example, 42 becomes "00042", while 123456 stays six digits because PadLeft
    /// never truncates.
    /// </summary>
    public string GetNextBatchNum()
    {
      Utility MfgUtility = new Utility(this.databaseInstanceName);
      int BatchID = MfgUtility.NextTransID("JOURNAL_BATCH");
      return BatchID.ToString().PadLeft(5, '0');
    }

    /// <summary>
    /// Sets exchange rates on PAYABLE_CURR rows relative to the system currency row. That row gets
    /// rates of 1, and its AMOUNT becomes the base amount. Another currency with a zero amount also
    /// gets rates of 1; a euro participant gets SELL_RATE -1 and its XCHG_RATE as BUY_RATE. Any
    /// other currency gets base/amount and amount/base: base 100 against 80 gives SELL_RATE 1.25
    /// and BUY_RATE 0.8.
    /// </summary>
    private void SavePayableCurr(DataSet dataSet)
    {
      string batchCurr = applGlobal.SystemCurrencyID;
      decimal batchAmount = 0.0M;
      decimal amount = 0.0M;
      string batchId = string.Empty;

      foreach (DataRow dataRow in ((Bridevel.Data.DataTable)dataSet.Tables["PAYABLE_CURR"]).Select("CURRENCY_ID = '{0}'", null, new object[]{batchCurr}))
      {
        // With several system-currency rows the last one read sets the base amount; with none it
        // stays 0.
        batchAmount = dataRow.ToDecimal("AMOUNT");
        dataRow["SELL_RATE"] = 1;
        dataRow["BUY_RATE"] = 1;
      }


      foreach (DataRow dataRow in ((Bridevel.Data.DataTable)dataSet.Tables["PAYABLE_CURR"]).Select("CURRENCY_ID <> '{0}'", null, new object[]{batchCurr}))
      {
        amount = dataRow.ToDecimal("AMOUNT");
        if (amount == 0)
        {
          dataRow["SELL_RATE"] = 1;
          dataRow["BUY_RATE"] = 1;
        }
        else if (dataRow.ToString("VMFG:CURRENCY:EURO_PARTICIPANT") == "Y")
        {
          dataRow["SELL_RATE"] = -1;
          dataRow["BUY_RATE"] = dataRow.ToDecimal("VMFG:CURRENCY:XCHG_RATE");
        }
        else
        {
          dataRow["SELL_RATE"] = batchAmount / amount;
          dataRow["BUY_RATE"] = 1 / (batchAmount / amount);
        }
      }
    }

    private void SavePayableLineCurrX(DataSet dataSet)
    {
      DataSet roundingDataSet = new DataSet();
      Query query = NewQuery();
      try
      {
        query.Prepare(
          " select ID, I_CURR_DIGITS " +
          " from VMFG.CURRENCY where TRACKING_CURRENCY = 'Y'"
        );
        query.FillDataSet(roundingDataSet, "ROUNDING_INFO");

        foreach (DataRow payableLineDataRow in dataSet.Tables["PAYABLE_LINE"].Select())
        {
          decimal lineAmount = payableLineDataRow.ToDecimal("AMOUNT") + payableLineDataRow.ToDecimal("FIXED_CHARGE");
          if (lineAmount == 0)
          {
            return;
          }

          foreach (DataRow dataRow in dataSet.Tables["PAYABLE_CURR"].Select())
          {
            DataRow roundingDataRow = ((Bridevel.Data.DataTable)roundingDataSet.Tables["ROUNDING_INFO"]).SelectRow("ID = '{0}'", null, new object[]{dataRow.ToString("CURRENCY_ID")});
            DataRow payableLineCurr = ((Bridevel.Data.DataTable)dataSet.Tables["PAYB_LINE_CURR"]).SelectRow(
              "VOUCHER_ID = '{0}' and LINE_NO = {1} and CURRENCY_ID = '{2}'", null,
              new object[] {dataRow.ToString("VOUCHER_ID"),
              payableLineDataRow.ToInt32("LINE_NO"),
              dataRow.ToString("CURRENCY_ID")}
            );
            if (payableLineCurr == null)
            {
              payableLineCurr = (DataRow)dataSet.Tables["PAYB_LINE_CURR"].NewRow();
              payableLineCurr["VOUCHER_ID"] = dataRow["VOUCHER_ID"];
              payableLineCurr["LINE_NO"] = payableLineDataRow["LINE_NO"];
              payableLineCurr["CURRENCY_ID"] = dataRow["CURRENCY_ID"];
              dataSet.Tables["PAYB_LINE_CURR"].Rows.Add(payableLineCurr);
            }
            int roundTo = roundingDataRow.ToInt32("I_CURR_DIGITS");
            decimal buyRate = dataRow.ToDecimal("BUY_RATE");

            payableLineCurr["AMOUNT"] = MathExtensions.DecimalRound(lineAmount * buyRate, roundTo);
            payableLineCurr["SELL_RATE"] = dataRow["SELL_RATE"];
            payableLineCurr["BUY_RATE"] = dataRow["BUY_RATE"];
          }
        }
      }
      finally
      {
        if (roundingDataSet != null)
        {
          roundingDataSet.Dispose();
        }
        if (query != null)
        {
          query.Dispose();
        }
      }
    }

    /// <summary>
    /// Fills PAYB_LINE_CURR for every line with a nonzero AMOUNT plus FIXED_CHARGE, crossed with
    /// every PAYABLE_CURR row. It creates any missing row, keyed by the currency row's voucher, the
    /// line's number and the currency. It sets AMOUNT to the line total times BUY_RATE, rounded to
    /// the currency's digits, and copies both rates.
    /// </summary>
    private void SavePayableLineCurr(DataSet dataSet)
    {
      // The rounding digits come from the ROUNDING_INFO table of applGlobal's currency data set,
      // looked up by currency ID.
      DataSet roundingDataSet = this.applGlobal.CurrencyDataSet;
      try
      {
        foreach (DataRow payableLineDataRow in dataSet.Tables["PAYABLE_LINE"].Select())
        {
          decimal lineAmount = payableLineDataRow.ToDecimal("AMOUNT") + payableLineDataRow.ToDecimal("FIXED_CHARGE");
          if (lineAmount == 0)
          {
            // A line whose AMOUNT + FIXED_CHARGE is zero is skipped; later lines are still
            // processed.
            continue;
          }

          foreach (DataRow dataRow in dataSet.Tables["PAYABLE_CURR"].Select())
          {
            // SelectRow returns null when no row matches, as the null test below also relies on.
            DataRow roundingDataRow = ((Bridevel.Data.DataTable)roundingDataSet.Tables["ROUNDING_INFO"]).SelectRow("ID = '{0}'", null, new object[]{dataRow.ToString("CURRENCY_ID")});
            DataRow payableLineCurr = ((Bridevel.Data.DataTable)dataSet.Tables["PAYB_LINE_CURR"]).SelectRow(
              "VOUCHER_ID = '{0}' and LINE_NO = {1} and CURRENCY_ID = '{2}'", null,
              new object[] {dataRow.ToString("VOUCHER_ID"),
              payableLineDataRow.ToInt32("LINE_NO"),
              dataRow.ToString("CURRENCY_ID")}
            );
            if (payableLineCurr == null)
            {
              payableLineCurr = (DataRow)dataSet.Tables["PAYB_LINE_CURR"].NewRow();
              payableLineCurr["VOUCHER_ID"] = dataRow["VOUCHER_ID"];
              payableLineCurr["LINE_NO"] = payableLineDataRow["LINE_NO"];
              payableLineCurr["CURRENCY_ID"] = dataRow["CURRENCY_ID"];
              dataSet.Tables["PAYB_LINE_CURR"].Rows.Add(payableLineCurr);
            }
            // Defaults to two digits. The empty catch keeps that default when reading
            // I_CURR_DIGITS throws, which includes a currency with no ROUNDING_INFO row.
            int roundTo = 2;
            try
            {
              roundTo = roundingDataRow.ToInt32("I_CURR_DIGITS");
            }
            catch
            {
            }
            decimal buyRate = dataRow.ToDecimal("BUY_RATE");

            // Example: AMOUNT 100 plus FIXED_CHARGE 5 is 105; with BUY_RATE 0.8 and 2 digits the
            // line currency amount is 84.00.
            payableLineCurr["AMOUNT"] = MathExtensions.DecimalRound(lineAmount * buyRate, roundTo);
            payableLineCurr["SELL_RATE"] = dataRow["SELL_RATE"];
            payableLineCurr["BUY_RATE"] = dataRow["BUY_RATE"];
          }
        }
      }
      finally
      {
        if (roundingDataSet != null)
        {
          roundingDataSet.Dispose();
        }
      }
    }

    /// <summary>
    /// Validates and defaults one changed header. It checks the total against the lines, then fills
    /// the user, dates, entity, currency and payable account. It detects a void and requires an
    /// invoice ID and an active posting period for new vouchers. For stored vouchers it also checks
    /// whether they were posted and whether posting fields changed.
    /// </summary>
    private void FinalizePayable(DataRow dataRow)
    {
      // Runs before any defaulting, so a total that differs from the lines throws before the row
      // is touched.
      ValidatePayableAmounts(dataRow);

      Query query = NewQuery();
      DataSet dataSet = new DataSet();

      try
      {
        if (dataRow.IsNull("USER_ID"))
        {
          dataRow["USER_ID"] = instance.UserID;
        }

        if (dataRow.IsNull("INVOICE_DATE"))
        {
          dataRow["INVOICE_DATE"] = System.DateTime.Today;
        }

        // Dates are filled in order, so a new voucher with no dates gets today's date as invoice,
        // posting and payment date.
        if (dataRow.IsNull("POSTING_DATE"))
        {
          dataRow["POSTING_DATE"] = dataRow["INVOICE_DATE"];
        }

        if (dataRow.IsNull("PAYMENT_DATE"))
        {
          dataRow["PAYMENT_DATE"] = dataRow["INVOICE_DATE"];
        }

        if (dataRow.IsNull("ENTITY_ID"))
        {
          dataRow["ENTITY_ID"] = applGlobal.MfgEntityID;
        }

        if (dataRow.IsNull("CURRENCY_ID"))
        {
          dataRow["CURRENCY_ID"] = applGlobal.SystemCurrencyID;
        }

        if (dataRow.IsNull("PAYB_GL_ACCT_ID"))
        {
          // The vendor's default payable account is tried first; the PAYABLES interface account
          // for the row's site or entity is used only if that still leaves it null.
          dataRow["PAYB_GL_ACCT_ID"] = dataRow["VMFG:VENDOR:DEF_PAYB_ACCT_ID"];
        }

        if (dataRow.IsNull("PAYB_GL_ACCT_ID"))
        {
          query.Prepare(
            " select GL_ACCOUNT_ID " +
            " from VMFG.GL_INTERFACE_ACCT " +
            "   where INTERFACE_ID = 'PAYABLES' " +
            " and " + siteEntityColName + " = ? "
          );
          query.Parameters[0] = dataRow[siteEntityColName];
          query.FillDataSet(dataSet, "GL_INTERFACE_ACCT");
          // When several interface accounts match, the first row returned is used.
          if (dataSet.Tables["GL_INTERFACE_ACCT"].Rows.Count != 0)
          {
            DataRow glInterfaceRow = (DataRow)dataSet.Tables["GL_INTERFACE_ACCT"].Rows[0];
            dataRow["PAYB_GL_ACCT_ID"] = glInterfaceRow["GL_ACCOUNT_ID"];
          }
        }

        decimal total_open_amount = dataRow.ToDecimal("TOTAL_AMOUNT");

        bool isVoid = false;
        if (dataRow.IsChangedValue("PAY_STATUS"))
        {
          string origPayStatus = dataRow.ToOrigString("PAY_STATUS");
          string payStatus = dataRow.ToString("PAY_STATUS");
          // A change from any other status to 'X' voids the voucher. A change away from 'X' throws
          // PayablesCannotUnvoid unless the save is synchronizing.
          if ((origPayStatus != "X") && (payStatus == "X"))
          {
            isVoid = true;
          }
          else if (origPayStatus == "X" && payStatus != "X" && !this.synchronizing)
          {
            throw new UserException(this, "PayablesCannotUnvoid");
          }
        }

        // An empty invoice ID is rejected before any period checks.
        if (dataRow.ToString("INVOICE_ID").Length == 0)
        {
          throw new UserException(this, "PayablesInvoiceIDReqd");
        }

        bool validAcct = true;
        // Looks for an active ('A') period containing the posting date; the result is reused for
        // the synchronizing check further down.
        query.Prepare("select STATUS from VMFG.ACCOUNT_PERIOD " +
            " where BEGIN_DATE <= ? and END_DATE >= ? and STATUS = 'A' ");
        query.Parameters[0] = dataRow["POSTING_DATE"];
        query.Parameters[1] = dataRow["POSTING_DATE"];
        query.FillDataSet(dataSet, "ACCOUNT_PERIOD");
        // Only new vouchers require an active period here; stored vouchers go on to the
        // posted-status checks.
        if (dataRow.IsNew && dataSet.Tables["ACCOUNT_PERIOD"].Rows.Count == 0)
        {
          throw new UserException(this, "PayablesInvalidPostingDate", new object[] { dataRow.ToDateTime("POSTING_DATE").ToShortDateString() });
        }

        // Nothing below applies to a new voucher, since it has no stored distributions to compare.
        if (dataRow.IsNew)
        {
          return;
        }

        bool oldPosted = false;
        bool payablePosted = false;
        string voucherID = dataRow.ToString("VOUCHER_ID");

        // Only the first stored distribution row decides whether the voucher was already posted
        // (POSTING_STATUS 'P').
        query.Prepare("select BATCH_ID, POSTING_STATUS from VMFG.PAYABLE_DIST " +
            " where VOUCHER_ID = ? ");
        query.Parameters[0] = voucherID;
        query.FillDataSet(dataSet, "PAYABLE_DIST");
        if (dataSet.Tables["PAYABLE_DIST"].Rows.Count != 0)
        {
          DataRow dataRowDist = (DataRow)dataSet.Tables["PAYABLE_DIST"].Rows[0];
          oldPosted = (dataRowDist.ToString("POSTING_STATUS") == "P");
          String batchID = dataRowDist.ToString("BATCH_ID");
        }

        bool enteredModifiedVal = false;
        // An original ENTITY_ID that was empty means a change to it is only a fill-in. For
        // example, "" to "E1" does not count as a posting change, while "E1" to "E2" does.
        if (dataRow.ToOrigString("ENTITY_ID").Length == 0)
        {
          enteredModifiedVal = true;
        }
        if (dataRow.IsChangedValue("PAYB_GL_ACCT_ID") ||
            dataRow.IsChangedValue("INVOICE_DATE") || dataRow.IsChangedValue("TYPE") ||
            dataRow.IsChangedValue("CURRENCY_ID") || dataRow.IsChangedValue("REPORT_1099_MISC") ||
           (dataRow.IsChangedValue("ENTITY_ID") && !enteredModifiedVal) // Do nothing if just filling in an empty ENTITY_ID
           || dataRow.IsChangedValue("TOTAL_AMOUNT"))
        {
          payablePosted = true;
        }

        // A synchronizing save of an already posted voucher whose posting fields changed needs an
        // active period for its posting date, or PayablesInvalidPostingDate is thrown.
        if (synchronizing && oldPosted && payablePosted && dataSet.Tables["ACCOUNT_PERIOD"].Rows.Count == 0)
        {
          throw new UserException(this, "PayablesInvalidPostingDate", new object[] { dataRow.ToDateTime("POSTING_DATE").ToShortDateString() });
        }
        else if (oldPosted && !payablePosted && isVoid && !validAcct)
        {
          dataRow["POSTING_DATE"] = dataRow["INVOICE_DATE"];
        }

        // A voided voucher records its posting date as VOID_DATE.
        if (isVoid)
        {
          dataRow["VOID_DATE"] = dataRow["POSTING_DATE"];
        }

      }
      finally
      {
        dataSet.Dispose();
        query.Dispose();
      }
    }

    /// <summary>
    /// Sums AMOUNT, VAT_AMOUNT and FIXED_CHARGE over the non-deleted lines and requires an exact
    /// match with TOTAL_AMOUNT. A total of 118 against lines of 100 + 18 + 0 passes, but 117.99
    /// throws PayablesHeaderLinesMismatch with both values. A voucher with no lines must total 0.
    /// </summary>
    private void ValidatePayableAmounts(DataRow dataRow)
    {
      decimal totalAmount = dataRow.ToDecimal("TOTAL_AMOUNT");
      decimal lineTotal = 0.0M;

      foreach (DataRow childDataRow in dataRow.GetChildRows("PAYABLE_LINE"))
      {
        if (!childDataRow.IsDeleted)
        {
          lineTotal += childDataRow.ToDecimal("AMOUNT") + childDataRow.ToDecimal("VAT_AMOUNT") + childDataRow.ToDecimal("FIXED_CHARGE");
        }
      }

      if (totalAmount != lineTotal)
      {
        throw new UserException(this, "PayablesHeaderLinesMismatch", new object[] { totalAmount, lineTotal });
      }
    }

    /// <summary>
    ///    We need ENTITY_ID for PURCHASE_ORDER. Version below 7.1 we can refer to ENTITY_ID
    /// </summary>
    private void FinalizePayableLine(DataRow dataRow)
    {
      // Clears fields whose features are turned off, then checks a purchase order line against its
      // order's currency and entity. It fills GL accounts and any empty header terms, checks the
      // receiver and sets PO costs. A line without an order only takes vendor terms. It ends by
      // defaulting FIXED_CHARGE to zero.
      Query query = NewQuery();
      DataSet dataSet = new DataSet();
      string siteID = "";
      try
      {
        // The header row is reached through the PAYABLE_LINE relation, and empty terms found on it
        // are written into it.
        DataRow parentPayableDataRow = (DataRow)dataRow.GetParentRow("PAYABLE_LINE");
        // A landed cost invoice ('Y') may use a currency other than the purchase order's.
        bool landedCostInvoice = (parentPayableDataRow.ToString("LANDED_COST_INV") == "Y");

        // With VAT off, the line's VAT, duty and recoverable VAT values are zeroed and their code
        // and account set to null.
        if (!applGlobal.VatEnabled)
        {
          dataRow["VAT_CODE"] = DBNull.Value;
          dataRow["VAT_AMOUNT"] = 0;
          dataRow["DUTY_AMOUNT"] = 0; 
          dataRow["VAT_RCV_PERCENT"] = 0;
          dataRow["VAT_RCV_AMOUNT"] = 0;
          dataRow["VAT_RCV_GL_ACCT_ID"] = DBNull.Value;
        }

        if (!applGlobal.NewVatEnabled)
        {
          dataRow["VAT_PERCENT"] = 0;
          dataRow["VAT_GL_ACCT_ID"] = DBNull.Value;
          // CompareDataspaceVersions must return exactly 1, so VAT_CATEGORY is cleared only for
          // dataspaces after 6.1.3; at 6.1.3 itself it is kept.
          if (this.CompareDataspaceVersions(((BusinessObject)applGlobal).DataspaceVersion, "6.1.3") == 1)
          {
            dataRow["VAT_CATEGORY"] = DBNull.Value;
          }
        }

        if (!applGlobal.WithholdingEnabled)
        {
          dataRow["WITHHOLD_TYPE"] = DBNull.Value;
        }

        // PO_GL_ACCOUNT_ID is cleared first, so on a purchase order line only the PO_VARIANCE
        // fallback below can set it again.
        if (dataRow.IsNull("PURC_ORDER_ID") || !applGlobal.StandardCosting)
        {
          dataRow["PO_GL_ACCOUNT_ID"] = DBNull.Value;
        }


        if (!dataRow.IsNull("PURC_ORDER_ID"))
        {
          if (!landedCostInvoice && (!parentPayableDataRow.ToString("CURRENCY_ID").Equals(dataRow.ToString("VMFG:PURCHASE_ORDER:CURRENCY_ID"))))
          {
            throw new UserException(this, "PayablesPOCurrencyMismatch");
          }
          else
          {

            if (this.dbVersionLT71)
            {
              if (!parentPayableDataRow.ToString("ENTITY_ID").Equals(dataRow.ToString("VMFG:PURCHASE_ORDER:ENTITY_ID")))
              {
                throw new UserException(this, "PayablesPOEntityMismatch");
              }
            }
            else
            {
              // In the site layout the order carries a site, and the site's ENTITY_ID is compared
              // with the header's. If several rows come back the last one wins, and an unknown
              // site leaves the entity empty, which fails against a non-empty header entity.
              siteID = dataRow.ToString("VMFG:PURCHASE_ORDER:SITE_ID");
              query.Prepare("select ENTITY_ID " +
                "from VMFG.SITE " +
                " where ID = ?"
              );
              query.Parameters[0] = siteID;
              string entityID = "";
              query.Execute();
              while (query.Read())
              {
                entityID = query.ToString("ENTITY_ID");
              }
              query.Close();

              if (!parentPayableDataRow.ToString("ENTITY_ID").Equals(entityID))
              {
                throw new UserException(this, "PayablesPOEntityMismatch");
              }
            }

           
            string colName = "";
            string siteEntity = "";
            // The interface account lookups are keyed by the header's ENTITY_ID in the older
            // layout. In the site layout they use the header's SITE_ID, or the order's site when
            // the header has none.
            if (this.dbVersionLT71)
            {
              colName = "ENTITY_ID";
              siteEntity = parentPayableDataRow.ToString(colName);
            }
            else
            {
              colName = "SITE_ID";
              if (parentPayableDataRow.IsNull("SITE_ID"))
              {
                siteEntity = siteID;
              }
              else
              {
                siteEntity = parentPayableDataRow.ToString("SITE_ID");
              }
            }

            // When GL_ACCOUNT_ID is empty, the PO_ACCRUAL account goes into it; a line still
            // without one gets PO_VARIANCE in PO_GL_ACCOUNT_ID.
            if (dataRow.IsNull("GL_ACCOUNT_ID"))
            {
              // colName can only be ENTITY_ID or SITE_ID, and it is joined into the SQL text while
              // the key value is passed as a parameter.
              query.Prepare("select AI.GL_ACCOUNT_ID, A.DESCRIPTION " +
                " from VMFG.GL_INTERFACE AS I, VMFG.GL_INTERFACE_ACCT AS AI, VMFG.ACCOUNT AS A " +
                " where I.ID = 'PO_ACCRUAL' " +
                " and I.ID = AI.INTERFACE_ID " +
                " and AI.GL_ACCOUNT_ID = A.ID " +
                " and AI." + colName + " = ?"
              );
              query.Parameters[0] = siteEntity;
              query.FillDataSet(dataSet, "GL_INTERFACE_ACCT");
              if (dataSet.Tables["GL_INTERFACE_ACCT"].Rows.Count != 0)
              {
                DataRow glInterfaceRow = (DataRow)dataSet.Tables["GL_INTERFACE_ACCT"].Rows[0];
                // Column 0 is AI.GL_ACCOUNT_ID, the first column selected.
                dataRow["GL_ACCOUNT_ID"] = glInterfaceRow[0];
              }
            }

            if (dataRow.IsNull("GL_ACCOUNT_ID"))
            {
              query.Prepare("select AI.GL_ACCOUNT_ID, A.DESCRIPTION " +
                " from VMFG.GL_INTERFACE AS I, VMFG.GL_INTERFACE_ACCT AS AI, VMFG.ACCOUNT AS A " +
                " where I.ID = 'PO_VARIANCE' " +
                " and I.ID = AI.INTERFACE_ID " +
                " and AI.GL_ACCOUNT_ID = A.ID " +
                " and AI." + colName + " = ?"
              );
              query.Parameters[0] = siteEntity;
              query.FillDataSet(dataSet, "GL_INTERFACE_ACCT");
              if (dataSet.Tables["GL_INTERFACE_ACCT"].Rows.Count != 0)
              {
                DataRow glInterfaceRow = (DataRow)dataSet.Tables["GL_INTERFACE_ACCT"].Rows[0];
                dataRow["PO_GL_ACCOUNT_ID"] = glInterfaceRow[0];
              }
            }

            // Each empty header term is filled from the purchase order and then from the vendor,
            // field by field. For example, a null TERMS_NET_DAYS becomes the order's 30, or the
            // vendor's 45 when the order has none.
            if (parentPayableDataRow.IsNull("TERMS_NET_TYPE"))
            {

              parentPayableDataRow["TERMS_NET_TYPE"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_NET_TYPE"];
              if (parentPayableDataRow.IsNull("TERMS_NET_TYPE"))
              {
                parentPayableDataRow["TERMS_NET_TYPE"] = parentPayableDataRow["VMFG:VENDOR:TERMS_NET_TYPE"];
              }
            }

            if (parentPayableDataRow.IsNull("TERMS_NET_DAYS"))
            {

              parentPayableDataRow["TERMS_NET_DAYS"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_NET_DAYS"];
              if (parentPayableDataRow.IsNull("TERMS_NET_DAYS"))
              {
                parentPayableDataRow["TERMS_NET_DAYS"] = parentPayableDataRow["VMFG:VENDOR:TERMS_NET_DAYS"];
              }

            }

            if (parentPayableDataRow.IsNull("TERMS_NET_DATE"))
            {

              parentPayableDataRow["TERMS_NET_DATE"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_NET_DATE"];
              if (parentPayableDataRow.IsNull("TERMS_NET_DATE"))
              {
                parentPayableDataRow["TERMS_NET_DATE"] = parentPayableDataRow["VMFG:VENDOR:TERMS_NET_DATE"];
              }

            }

            if (parentPayableDataRow.IsNull("TERMS_DISC_TYPE"))
            {

              parentPayableDataRow["TERMS_DISC_TYPE"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_DISC_TYPE"];
              if (parentPayableDataRow.IsNull("TERMS_DISC_TYPE"))
              {
                parentPayableDataRow["TERMS_DISC_TYPE"] = parentPayableDataRow["VMFG:VENDOR:TERMS_DISC_TYPE"];
              }

            }

            if (parentPayableDataRow.IsNull("TERMS_DISC_DAYS"))
            {

              parentPayableDataRow["TERMS_DISC_DAYS"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_DISC_DAYS"];
              if (parentPayableDataRow.IsNull("TERMS_DISC_DAYS"))
              {
                parentPayableDataRow["TERMS_DISC_DAYS"] = parentPayableDataRow["VMFG:VENDOR:TERMS_DISC_DAYS"];
              }

            }

            if (parentPayableDataRow.IsNull("TERMS_DISC_DATE"))
            {

              parentPayableDataRow["TERMS_DISC_DATE"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_DISC_DATE"];
              if (parentPayableDataRow.IsNull("TERMS_DISC_DATE"))
              {
                parentPayableDataRow["TERMS_DISC_DATE"] = parentPayableDataRow["VMFG:VENDOR:TERMS_DISC_DATE"];
              }

            }

            if (parentPayableDataRow.IsNull("TERMS_DISC_PERCENT"))
            {

              parentPayableDataRow["TERMS_DISC_PERCENT"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_DISC_PERCENT"];
              if (parentPayableDataRow.IsNull("TERMS_DISC_PERCENT"))
              {
                parentPayableDataRow["TERMS_DISC_PERCENT"] = parentPayableDataRow["VMFG:VENDOR:TERMS_DISC_PERCENT"];
              }

            }
            if (parentPayableDataRow.IsNull("TERMS_DESCRIPTION"))
            {

              parentPayableDataRow["TERMS_DESCRIPTION"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_DESCRIPTION"];
              if (parentPayableDataRow.IsNull("TERMS_DESCRIPTION"))
              {
                parentPayableDataRow["TERMS_DESCRIPTION"] = parentPayableDataRow["VMFG:VENDOR:TERMS_DESCRIPTION"];
              }

            }

            // Only purchase order lines get the receiver check and PO cost fields, and only after
            // the currency and entity checks pass.
            ValidateReceiver(dataRow);
            SetPayableLineCosts(dataRow);
          }
        }
        else
        {
          // A line with no purchase order fills empty header terms straight from the vendor.
          if (parentPayableDataRow.IsNull("TERMS_NET_TYPE"))
          {
            parentPayableDataRow["TERMS_NET_TYPE"] = parentPayableDataRow["VMFG:VENDOR:TERMS_NET_TYPE"];
          }
          if (parentPayableDataRow.IsNull("TERMS_NET_DAYS"))
          {
            parentPayableDataRow["TERMS_NET_DAYS"] = parentPayableDataRow["VMFG:VENDOR:TERMS_NET_DAYS"];
          }
          if (parentPayableDataRow.IsNull("TERMS_NET_DATE"))
          {
            parentPayableDataRow["TERMS_NET_DATE"] = parentPayableDataRow["VMFG:VENDOR:TERMS_NET_DATE"];
          }
          if (parentPayableDataRow.IsNull("TERMS_DISC_TYPE"))
          {
            parentPayableDataRow["TERMS_DISC_TYPE"] = parentPayableDataRow["VMFG:VENDOR:TERMS_DISC_TYPE"];
          }
          if (parentPayableDataRow.IsNull("TERMS_DISC_DAYS"))
          {
            parentPayableDataRow["TERMS_DISC_DAYS"] = parentPayableDataRow["VMFG:VENDOR:TERMS_DISC_DAYS"];
          }
          if (parentPayableDataRow.IsNull("TERMS_DISC_DATE"))
          {
            parentPayableDataRow["TERMS_DISC_DATE"] = parentPayableDataRow["VMFG:VENDOR:TERMS_DISC_DATE"];
          }
          if (parentPayableDataRow.IsNull("TERMS_DISC_PERCENT"))
          {
            parentPayableDataRow["TERMS_DISC_PERCENT"] = parentPayableDataRow["VMFG:VENDOR:TERMS_DISC_PERCENT"];
          }
          if (parentPayableDataRow.IsNull("TERMS_DESCRIPTION"))
          {
            parentPayableDataRow["TERMS_DESCRIPTION"] = parentPayableDataRow["VMFG:VENDOR:TERMS_DESCRIPTION"];
          }
        }

        // Null FIXED_CHARGE becomes 0, so later reads of the line see a number.
        if (dataRow.IsNull("FIXED_CHARGE"))
        {
          dataRow["FIXED_CHARGE"] = (decimal)0.0M;
        }
      }
      finally
      {
        dataSet.Dispose();
        query.Dispose();
      }
    }

    /// <summary>
    /// Rebuilds one voucher's distribution entries in payableDist. It deletes the stored unposted
    /// rows and picks the DIST_NO. For each line it adds debits for the accrual or line account,
    /// cost variances, expense transfers, VAT and duty, and then one credit of TOTAL_AMOUNT to the
    /// payable account. Finally it adds the negated stored posted rows, so net changes remain.
    /// </summary>
    private void FinalizePayableDist(DataRow dataRow)
    {
      Query query = NewQuery();
      DataSet dataSet = new DataSet();
      try
      {
        String nativeCurrId = dataRow.ToString("CURRENCY_ID");
        String entitySiteID = dataRow.ToString(siteEntityColName);
        String voucherID = dataRow.ToString("VOUCHER_ID");
        decimal totalAmount = dataRow.ToDecimal("TOTAL_AMOUNT");
        // Remove all previously posted distributions if this is an edit
        updaterPayableDist.Parameters[0] = dataRow["VOUCHER_ID"];
        // The delete runs against the database at once, before any new entry is added.
        updaterPayableDist.Execute();

        int distNo = 1;
        // An edited voucher takes the next number after its highest stored DIST_NO; a maximum of 3
        // gives 4. A new voucher uses 1.
        if (dataRow.IsModified)
        {
          query.Prepare("select MAX(DIST_NO) AS DIST_NO " +
           " from VMFG.PAYABLE_DIST" +
           " where VOUCHER_ID = ?");
          query.Parameters[0] = dataRow["VOUCHER_ID"];
          query.FillDataSet(dataSet, "PAYABLE_DIST");
          if (dataSet.Tables["PAYABLE_DIST"].Rows.Count != 0)
          {
            distNo = ((DataRow)dataSet.Tables["PAYABLE_DIST"].Rows[0]).ToInt32("DIST_NO");
            distNo++;
          }
          else
          {
            distNo = 1;
          }
        }
        foreach (DataRow payableLine in dataRow.GetChildRows("PAYABLE_LINE"))
        {
          payableLine.ToInt32("LINE_NO");

          string accountID = payableLine.ToString("GL_ACCOUNT_ID");
          // A line with no GL account gets the PO accrual account written into the line row
          // itself, not only into the entry.
          if (accountID.Length == 0)
          {
            payableLine["GL_ACCOUNT_ID"] = this.glInterface.POAccrualAcctID;
            accountID = this.glInterface.POAccrualAcctID;
          }

          decimal fixedCharge = payableLine.ToDecimal("FIXED_CHARGE");
          // The line's working amount includes its fixed charge, and all splits below share out
          // this sum.
          decimal amount = payableLine.ToDecimal("AMOUNT") + fixedCharge;
          decimal dutyAmount = payableLine.ToDecimal("DUTY_AMOUNT");

          decimal receivedQty = (decimal)0.0M;
          decimal poUnitPrice = (decimal)0.0M;
          decimal poDiscPct = (decimal)0.0M;
          String poID = payableLine.ToString("PURC_ORDER_ID");
          String receiverID = payableLine.ToString("RECEIVER_ID");
          int poLine = payableLine.ToInt32("PURC_ORDER_LINE_NO");
          decimal vatAmount = payableLine.ToDecimal("VAT_AMOUNT");
          String vatAcctID = payableLine.ToString("VAT_GL_ACCT_ID");
          String dutyAcctID = payableLine.ToString("DUTY_GL_ACCT_ID");
          String vatRcvAcctID = payableLine.ToString("VAT_RCV_GL_ACCT_ID");
          decimal vatRcvAmount = payableLine.ToDecimal("VAT_RCV_AMOUNT");
          bool poLineFound = false;
          bool costAdjusted = false;
          decimal poFixedCharge = 0.00M;
          string glExpenseAcctID = "";
          string serviceID = "";
          decimal totalCost = 0.0M;
          decimal runCostPerUnit = 0;
          decimal serviceLabor = 0;
          if (poID.Length != 0)
          {
             query.Prepare("select GL_EXPENSE_ACCT_ID, FIXED_CHARGE, SERVICE_ID, TOTAL_RECEIVED_QTY, " +
                 " UNIT_PRICE, TRADE_DISC_PERCENT " +
                 " from VMFG.PURC_ORDER_LINE " +
                 " where PURC_ORDER_ID = ? and LINE_NO = ? ");
             query.Parameters[0] = poID;
             query.Parameters[1] = poLine;
             query.FillDataSet(dataSet, "PURC_ORDER_LINE");
             // poLineFound is true only when the PO line row exists; every cost branch below
             // requires it.
             if (dataSet.Tables["PURC_ORDER_LINE"].Rows.Count != 0)
             {
               DataRow poLineRow = (DataRow)dataSet.Tables["PURC_ORDER_LINE"].Rows[0];

               glExpenseAcctID = poLineRow.ToString("GL_EXPENSE_ACCT_ID");
               serviceID = poLineRow.ToString("SERVICE_ID");
               poFixedCharge = poLineRow.ToDecimal("FIXED_CHARGE");
               receivedQty = poLineRow.ToDecimal("TOTAL_RECEIVED_QTY");
               poUnitPrice = poLineRow.ToDecimal("UNIT_PRICE");
               poDiscPct = poLineRow.ToDecimal("TRADE_DISC_PERCENT");
               poLineFound = true;

               if (this.applGlobal.StandardCosting || (this.applGlobal.ActualCosting && this.applGlobal.POCostingSource))
               {
                 costAdjusted = false;
               }
             }
           }

          if (!costAdjusted)
            {
              if (poLineFound && (this.applGlobal.ActualCosting && this.applGlobal.POCostingSource))
              {
                // Actual costing with the PO as costing source: received quantity times discounted
                // unit price plus the PO fixed charge. For example, 10 × 5.00 × (1 − 10/100) + 2 =
                // 47.
                totalCost = receivedQty * poUnitPrice * ((decimal)1.0M - poDiscPct / (decimal)100) + poFixedCharge;
              }
              else
              {
                if (poLineFound && this.applGlobal.StandardCosting)
                {
                  if (serviceID.Length > 0)
                  {
                    // Standard costing for a service line takes the linked work order operation's
                    // costs; the PO ID and line are matched as the supply base and sequence.
                    query.Prepare("select RUN_COST_PER_UNIT, SERVICE_BASE_CHG " +
                      " from VMFG.OPERATION AS O, VMFG.DEMAND_SUPPLY_LINK AS L " +
                      " where L.SUPPLY_BASE_ID = ? " +
                      " and L.SUPPLY_SEQ_NO = ? " +
                      " and 'W' = O.WORKORDER_TYPE " +
                      " and L.DEMAND_BASE_ID = O.WORKORDER_BASE_ID " +
                      " and L.DEMAND_LOT_ID = O.WORKORDER_LOT_ID " +
                      " and L.DEMAND_SPLIT_ID = O.WORKORDER_SPLIT_ID " +
                      " and L.DEMAND_SUB_ID = O.WORKORDER_SUB_ID " +
                      " and L.DEMAND_SEQ_NO = O.SEQUENCE_NO "
                    );                   
                    query.Parameters[0] = poID;
                    query.Parameters[1] = poLine;
                    query.FillDataSet(dataSet, "SERVICE");
                    if (dataSet.Tables["SERVICE"].Rows.Count != 0)
                    {
                      DataRow serviceRow = (DataRow)dataSet.Tables["SERVICE"].Rows[0];
                      runCostPerUnit = serviceRow.ToDecimal("RUN_COST_PER_UNIT");
                      serviceLabor = serviceRow.ToDecimal("SERVICE_BASE_CHG");
                      // Example: 10 received at a run cost of 3 with a base charge of 5 gives 35.
                      totalCost = receivedQty * runCostPerUnit + serviceLabor;
                    }
                  }
                  else
                  {
                    // Standard costing for material takes the summed material, labor, burden and
                    // service cost of the receiver line's inventory transaction.
                    query.Prepare("select TRANSACTION_ID " +
                      " from VMFG.RECEIVER_LINE " +
                      " where RECEIVER_ID = ? and PURC_ORDER_LINE_NO = ? "
                    );
                    query.Parameters[0] = receiverID;
                    query.Parameters[1] = poLine;
                    query.FillDataSet(dataSet, "MATERIAL");
                    if (dataSet.Tables["MATERIAL"].Rows.Count != 0)
                    {
                      int refTransactionId = ((DataRow)dataSet.Tables["MATERIAL"].Rows[0]).ToInt32("TRANSACTION_ID");                              
                      query.Prepare("select (ACT_MATERIAL_COST +ACT_LABOR_COST + ACT_BURDEN_COST + ACT_SERVICE_COST) AS COST " +
                        " from VMFG.INVENTORY_TRANS where TRANSACTION_ID = ?"
                      );
                      query.Parameters[0] = refTransactionId;
                      query.FillDataSet(dataSet, "INVENTORY");
                      if (dataSet.Tables["INVENTORY"].Rows.Count != 0)
                      {
                        totalCost = ((DataRow)dataSet.Tables["INVENTORY"].Rows[0]).ToDecimal("COST");
                      }
                      // A negative received quantity negates the transaction cost, so returns
                      // carry a negative cost.
                      if (receivedQty < (decimal)0.0M)
                      {
                        totalCost *= (decimal)(-1.0M);
                      }
                    }
                  }
                }
              }

              if (!costAdjusted && poLineFound && totalCost != 0)
              {
                // The difference between the invoiced amount and the cost goes to the PO variance
                // account as a debit, and the rest stays at cost, so the two still sum to the line
                // amount. An amount of 50 against a cost of 47 gives variance 3; 45 against 47
                // gives a debit of −2.
                decimal costAdj = amount - totalCost;
                if (costAdj != 0)
                {
                  this.FindOrAdd(this.payableDist, this.glInterface.POVarianceAcctID, voucherID, nativeCurrId, entitySiteID, "DR", costAdj,
                    distNo);
                  amount = totalCost;
                }
              }
       
              // With AP as costing source, a returned quantity recalculates the cost and debits
              // the difference to the PO line's expense account, or the return expense account
              // when that is empty. It runs after the variance split and compares against the
              // amount left by that split.
              if (this.applGlobal.APCostingSource && poLineFound && receivedQty < (decimal)0.0M)
              {
                if (serviceID.Length > 0)
                {
                  query.Prepare("select RUN_COST_PER_UNIT, SERVICE_BASE_CHG " +
                    " from VMFG.OPERATION AS O, VMFG.DEMAND_SUPPLY_LINK AS L " +
                    " where L.SUPPLY_BASE_ID = ? " +
                    " and L.SUPPLY_SEQ_NO = ? " +
                    " and 'W' = O.WORKORDER_TYPE " +
                    " and L.DEMAND_BASE_ID = O.WORKORDER_BASE_ID " +
                    " and L.DEMAND_LOT_ID = O.WORKORDER_LOT_ID " +
                    " and L.DEMAND_SPLIT_ID = O.WORKORDER_SPLIT_ID " +
                    " and L.DEMAND_SUB_ID = O.WORKORDER_SUB_ID " +
                    " and L.DEMAND_SEQ_NO = O.SEQUENCE_NO "
                  );
                  query.Parameters[0] = poID;
                  query.Parameters[1] = poLine;
                  query.FillDataSet(dataSet, "SERVICE");
                  if (dataSet.Tables["SERVICE"].Rows.Count != 0)
                  {
                    DataRow serviceRow = (DataRow)dataSet.Tables["SERVICE"].Rows[0];
                    runCostPerUnit = serviceRow.ToDecimal("RUN_COST_PER_UNIT");
                    serviceLabor = serviceRow.ToDecimal("SERVICE_BASE_CHG");
                    totalCost = receivedQty * runCostPerUnit + serviceLabor;
                  }
                }
                else
                {
                  query.Prepare("select TRANSACTION_ID " +
                    " from VMFG.RECEIVER_LINE " +
                    " where RECEIVER_ID = ? and PURC_ORDER_LINE_NO = ? "
                  );
                  query.Parameters[0] = receiverID;
                  query.Parameters[1] = poLine;
                  query.FillDataSet(dataSet, "MATERIAL");
                  if (dataSet.Tables["MATERIAL"].Rows.Count != 0)
                  {
                    int refTransactionId = ((DataRow)dataSet.Tables["MATERIAL"].Rows[0]).ToInt32("TRANSACTION_ID");                  
                    query.Prepare("select (ACT_MATERIAL_COST +ACT_LABOR_COST + ACT_BURDEN_COST + ACT_SERVICE_COST) AS COST " +
                      " from VMFG.INVENTORY_TRANS where TRANSACTION_ID = ?"
                    );
                    query.Parameters[0] = refTransactionId;
                    query.FillDataSet(dataSet, "INVENTORY_TRANS");
                    if (dataSet.Tables["INVENTORY_TRANS"].Rows.Count != 0)
                    {
                      totalCost = ((DataRow)dataSet.Tables["INVENTORY_TRANS"].Rows[0]).ToDecimal("COST");
                      // In this branch the inventory cost is always negated, whatever its sign.
                      totalCost *= (decimal)(-1.0M);
                    }
                  }
                }
                accountID = glExpenseAcctID;
                if (accountID.Length == 0)
                {
                  accountID = this.glInterface.POReturnExpAcctID;
                }
                decimal costAdj = amount - totalCost;
                if (costAdj != 0)
                {
                  this.FindOrAdd(payableDist, accountID, voucherID, nativeCurrId, entitySiteID, "DR", costAdj,
                    distNo);
                  amount = totalCost;
                }
              }

              // The main debit goes to the PO accrual account for purchase order lines and to the
              // line's own GL account otherwise.
              accountID = "";
              if (poLineFound)
              {
                accountID = this.glInterface.POAccrualAcctID;
              }
              else
              {
                accountID = payableLine.ToString("GL_ACCOUNT_ID");
              }

              this.FindOrAdd(payableDist, accountID, voucherID, nativeCurrId, entitySiteID, "DR", amount, distNo);

              // When a PO line's GL account is not the accrual account and the PO line has an
              // expense account, equal debit and credit entries move the amount from the expense
              // account to the line's account.
              if (poLineFound && !payableLine.ToString("GL_ACCOUNT_ID").Equals(this.glInterface.POAccrualAcctID))
              {
                if (glExpenseAcctID.Length == 0)
                {
                  glExpenseAcctID = this.glInterface.InvMaterialAcctID;
                }
                else
                {
                  this.FindOrAdd(payableDist, payableLine.ToString("GL_ACCOUNT_ID"), voucherID, nativeCurrId, entitySiteID, "DR", amount, distNo);
                  this.FindOrAdd(payableDist, glExpenseAcctID, voucherID, nativeCurrId, entitySiteID, "CR", amount, distNo);
                }
              }

              if (vatAmount != 0)
              {
                accountID = vatAcctID;
                if (accountID.Length == 0)
                {
                  accountID = this.glInterface.PayableVatAcctID;
                }
                // VAT is split so the debits still total VAT_AMOUNT. For example, VAT 20 with 5
                // recoverable debits 15 to the VAT account and 5 to the recoverable account, each
                // defaulting to the interface account when the line has none.
                decimal vatTotal = vatAmount - vatRcvAmount;
                this.FindOrAdd(payableDist, accountID, voucherID, nativeCurrId, entitySiteID, "DR", vatTotal, distNo);
                if (vatRcvAmount != 0)
                {
                  accountID = vatRcvAcctID;
                  if (accountID.Length == 0)
                  {
                    accountID = this.glInterface.PayableVatRcvAcctID;
                  }
                  this.FindOrAdd(payableDist, accountID, voucherID, nativeCurrId, entitySiteID, "DR", vatRcvAmount, distNo);
                }
              }

              // Duty is debited to the line's duty account, or the interface duty account when
              // that is empty.
              if (dutyAmount != 0)
              {
                accountID = dutyAcctID;
                if (accountID.Length == 0)
                {
                  accountID = this.glInterface.PayableDutyAcctID;
                }
                this.FindOrAdd(payableDist, accountID, voucherID, nativeCurrId, entitySiteID, "DR", dutyAmount, distNo);
              }
            }
          }

          // This single credit runs once per voucher, after all lines, for the header total.
          // ValidatePayableAmounts has already made that total equal the lines' AMOUNT, VAT_AMOUNT
          // and FIXED_CHARGE.
          this.FindOrAdd(payableDist, dataRow.ToString("PAYB_GL_ACCT_ID"), voucherID, nativeCurrId, entitySiteID, "CR", totalAmount,
            distNo);

        // The reader must be closed before the query is prepared again.
        query.CloseReader();
        // Previously posted rows survive the delete of unposted rows. Adding them here with their
        // sign flipped and their original type makes FindOrAdd merge them into the new entries.
        // For example, a posted DR 100 to an account plus a new DR 120 to it leaves a DR entry of
        // 20.
        query.Prepare("select AMOUNT, AMOUNT_TYPE, GL_ACCOUNT_ID, " + siteEntityColName + ", NATIVE_AMOUNT, CURRENCY_ID " +
          " from VMFG.PAYABLE_DIST " +
          " where VOUCHER_ID = ? and POSTING_STATUS = 'P' " +
          " order by VOUCHER_ID, DIST_NO, ENTRY_NO "
        );
        query.Parameters[0] = dataRow["VOUCHER_ID"];
        query.FillDataSet(dataSet, "PAYABLE_DIST2");
        foreach (DataRow postedDist in dataSet.Tables["PAYABLE_DIST2"].Rows)
        {
          decimal amount = postedDist.ToDecimal("AMOUNT");

          // Reverse the debit-credit
          amount *= (decimal)(-1.0M);

          string amountType = postedDist.ToString("AMOUNT_TYPE");
          string accountId = postedDist.ToString("GL_ACCOUNT_ID");
          string siteEntityId = postedDist.ToString(this.siteEntityColName);
          String currId = postedDist.ToString("CURRENCY_ID");
          // A reversal keeps the posted row's own currency and site or entity, so it only merges
          // with new entries that match them.
          this.FindOrAdd(payableDist, accountId, voucherID, currId, siteEntityId, amountType, amount, distNo);
        }
      }
      finally
      {
        dataSet.Dispose();
        query.Dispose();
      }
    }
    
    /// <summary>
    /// Adds an amount to the entry that matches voucher, account, type, currency and site or entity
    /// exactly, or creates a new entry with the given DIST_NO. There is thus one entry per
    /// combination: DR 100 and DR 20 to one account become DR 120. DR and CR to the same account
    /// stay separate, and the amounts keep their sign.
    /// </summary>
    private void FindOrAdd(_PayableDist payableDist, string accountID, string voucherID, string currencyID, string entitySiteID, string type,
      decimal amount, int distNo)
    {
      bool found = false;
      foreach (DataRow dataRow in payableDist.Tables[0].Select(null, "ENTRY_NO ASC"))
      {
        string dataRowAcctId = dataRow.ToString("GL_ACCT_ID");
        string dataRowType = dataRow.ToString("TYPE");
        string dataRowCurrId = dataRow.ToString("CURRENCY_ID");
        string dataRowSiteId = dataRow.ToString(siteEntityColName);
        if (dataRow.ToString("VOUCHER_ID").Equals(voucherID) &&
            dataRowAcctId.Equals(accountID) &&
            dataRowType.Equals(type) &&
            dataRowCurrId.Equals(currencyID) &&
            dataRowSiteId.Equals(entitySiteID))
        {
          decimal newAmount = dataRow.ToDecimal("AMOUNT");
          newAmount = newAmount + amount;
          dataRow["AMOUNT"] = newAmount;
          found = true;
          break;
        }
      }
      if (!found)
      {
        // A new entry is created through NewInputRow with the voucher and DIST_NO; its remaining
        // columns are set right after.
        DataRow dataRow = payableDist.NewInputRow(voucherID, distNo);
        dataRow["GL_ACCT_ID"] = accountID;
        dataRow[siteEntityColName] = entitySiteID;
        dataRow["CURRENCY_ID"] = currencyID;
        dataRow["TYPE"] = type;
        dataRow["AMOUNT"] = amount;
      }
    }

    /// <summary>
    /// Copies the linked receiver line's transaction IDs and received quantity into fields. When
    /// the line has neither a receiver ID nor a receiver line number, it looks up the order line's
    /// receiver lines. Exactly one match fills them in, and none or several throw
    /// PayablesReceiverIDReqd. A line with only one of the two set does no lookup.
    /// </summary>
    private void ValidateReceiver(DataRow dataRow)
    {
      Query query = NewQuery();
      DataSet dataSet = new DataSet();

      try
      {
        transactionID = dataRow.ToInt32("VMFG:RECEIVER_LINE:TRANSACTION_ID");
        serviceTransID = dataRow.ToInt32("VMFG:RECEIVER_LINE:SERV_TRANS_ID");
        userReceivedQty = dataRow.ToDecimal("VMFG:RECEIVER_LINE:USER_RECEIVED_QTY");

        if (dataRow.IsNull("RECEIVER_ID") && dataRow.IsNull("RECEIVER_LINE_NO"))
        {
          query.Prepare("select RECEIVER_ID, USER_RECEIVED_QTY, INVOICE_ID, INSPECT_QTY, TRANSACTION_ID, SERV_TRANS_ID, LINE_NO " +
                " from VMFG.RECEIVER_LINE where PURC_ORDER_ID = ? and PURC_ORDER_LINE_NO = ? ");

          query.Parameters[0] = dataRow["PURC_ORDER_ID"];
          query.Parameters[1] = dataRow["PURC_ORDER_LINE_NO"];
          query.FillDataSet(dataSet, "RECEIVER_LINE");
          if (dataSet.Tables["RECEIVER_LINE"].Rows.Count == 1)
          {
            DataRow rcvDataRow = (DataRow)dataSet.Tables["RECEIVER_LINE"].Rows[0];
            dataRow["RECEIVER_ID"] = rcvDataRow["RECEIVER_ID"];
            dataRow["RECEIVER_LINE_NO"] = rcvDataRow["LINE_NO"];
            transactionID = rcvDataRow.ToInt32("TRANSACTION_ID");
            serviceTransID = rcvDataRow.ToInt32("SERV_TRANS_ID");
            userReceivedQty = rcvDataRow.ToDecimal("USER_RECEIVED_QTY");
          }
          else throw new UserException(this, "PayablesReceiverIDReqd");
        }
      }
      finally
      {
        dataSet.Dispose();
        query.Dispose();
      }
    }

    /// <summary>
    /// Resets the received quantity and unit price to zero and copies the trade discount from the
    /// purchase order line lookup.
    /// </summary>
    private void SetPayableLineCosts(DataRow dataRow)
    {
      dataRow["PO_RECV_QTY"] = 0.0M;
      dataRow["PO_UNIT_PRICE"] = 0.0M;
      dataRow["PO_DISC_PERCENT"] = dataRow["VMFG:PURC_ORDER_LINE:TRADE_DISC_PERCENT"];
    }

  }
}
