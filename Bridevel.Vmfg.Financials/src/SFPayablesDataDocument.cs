/*
 * Saves accounts payable vouchers and builds their general ledger distributions. OnBeforeAll
 * declares the PAYABLE header with its lines, distributions and currency children, plus the lookup
 * tables they check against. OnAfterLoad sets column defaults and allowed codes. During a save,
 * OnBeforeSave prepares shared statements and in-memory distribution collections. OnSaveRow then
 * validates and defaults each header and line, and for each header loads the tracked currencies
 * and rebuilds its debit and credit entries in every currency; OnAfterSave writes those entries
 * and the per-currency amounts to the database. The fields carry state between these steps, so the
 * steps only work when the framework calls them in that order within one save.
 */
using System;
using Bridevel.DataLogic;
using Bridevel.Data;
using Bridevel.Vmfg.Shared;
using Bridevel.BusinessLogic;
using Bridevel.Math;
using System.EnterpriseServices;
using System.Collections;

namespace Bridevel.Vmfg.Financials
{
    /// <summary>DataDocument for Payable</summary>
    /// <seealso cref="SFPayables"/>
    public class SFPayablesDataDocument : DataDocument
    {
        private Instance instance; 
        /// <summary>
        /// Application settings, loaded once in OnBeforeAll. LoadCurrencies assigns its EntityID
        /// for each header before reading SystemCurrencyID. Its VAT, withholding and costing flags
        /// decide which columns FinalizePayableLine clears and which cost path FinalizePayableDist
        /// takes for each line.
        /// </summary>
        private ApplGlobal applGlobal;
        /// <summary>
        /// Interface GL accounts. They are created in OnBeforeSave and loaded with the header's
        /// site in OnSaveRow, just before FinalizePayableDist reads the PO accrual, variance,
        /// return, material, VAT and duty accounts, so each header's distributions use the accounts
        /// of its own site.
        /// </summary>
        private GLInterfaceAccounts glInterface;
        /// <summary>
        /// Receiver values for the line last passed to ValidateReceiver. They come from the line's
        /// RECEIVER_LINE lookup columns, or from the one receiver line found for the purchase order
        /// line when the payable line names no receiver. Each call overwrites them.
        /// </summary>
        private int transactionID;				
        private int serviceTransID;				
        private decimal userReceivedQty;	

        /// <summary>
        /// Name of the site column on PAYABLE, PAYABLE_DIST and the interface account table.
        /// OnBeforeAll sets it, and it is spliced into the SQL that OnBeforeSave and
        /// FinalizePayableDist prepare and into the row lookups of both FindOrAdd overloads, so it
        /// has to be set before a save begins.
        /// </summary>
        private string siteEntityColName = "";

        /// <summary>
        /// In-memory detail collection. OnBeforeSave creates and prepares it, the FindOrAdd
        /// overloads add or merge rows while headers are saved, and SaveFinDistDetail writes the
        /// rows with a positive amount for each voucher. Rows from every header in one save share
        /// this collection and are told apart by SOURCE_ID.
        /// </summary>
        private _FinDistDetail finDistDetail = null;
        /// <summary>
        /// In-memory voucher distribution collection, used like finDistDetail but matched by
        /// voucher. FindOrAdd hands back the ENTRY_NO of the row it touched, so the detail rows
        /// added next can point at that entry.
        /// </summary>
        private _PayableDist payableDist = null;
        /// <summary>
        /// Holds the ENTITY_CURRENCY table that LoadCurrencies fills with the tracked currencies
        /// and their digits, rates and conversion factor. FinalizePayableDist and OnAfterSave read
        /// it as Tables[0], so it is expected to hold only that table, and OnAfterSave sees the
        /// rows left by the last header loaded.
        /// </summary>
        private DataSet currencyDataSet = new DataSet();
        /// <summary>
        /// updaterPayableDist deletes one voucher's unposted distributions, and
        /// updaterFinDistDetail deletes the detail rows of one distribution number; both run in
        /// FinalizePayableDist. The two updaters ending in 2 insert rows in OnAfterSave, with
        /// positional parameters in the column order of their prepared text.
        /// </summary>
        private Updater updaterPayableDist;
        private Updater updaterPayableDist2;
        private Updater updaterFinDistDetail;
        private Updater updaterFinDistDetail2;

        /// <summary>
        /// SOURCE_ID used for the detail rows. FinalizePayableDist sets it before it deletes, reads
        /// or adds any detail row.
        /// </summary>
        private string sourceID = "";

        /// <summary>Constructs a new instance of this DataDocument</summary>
        public SFPayablesDataDocument()
			: base()
        {
        }

        /// <summary></summary>
        protected override void OnBeforeAll()
        {
            // Base setup runs before the declarations below are added.
            base.OnBeforeAll();

            // Registered in disposables so the settings object is released with the document. Load
            // runs once here, before any table is declared or any row is saved.
            applGlobal = new ApplGlobal(DatabaseInstanceName);
            disposables.Add(applGlobal);
            applGlobal.Load();

            // PAYABLE is the root table, keyed by VOUCHER_ID. Columns of the related tables added
            // to it are read later under names of the form VMFG:TABLE:COLUMN, such as
            // VMFG:VENDOR:DEF_PAYB_ACCT_ID in FinalizePayable or VMFG:SITE:ENTITY_ID in
            // LoadCurrencies.
            TableDefinition payableTable = DeclareTable("VMFG", "PAYABLE", "VOUCHER_ID");

            // The vendor's net and discount terms and its default payable account are pulled in
            // here. FinalizePayableLine copies the terms onto the header when neither the header
            // nor a linked purchase order supplies them.
            RelatedTableDefinition vendorTable = payableTable.AddRelatedTable(null, "VMFG", "VENDOR", "VENDOR_ID", "ID");
            vendorTable.DataColumnNames = CreateStringArray("TERMS_NET_TYPE", "TERMS_NET_DAYS", "TERMS_NET_DATE", "DEF_PAYB_ACCT_ID", "TERMS_DISC_TYPE",
                "TERMS_DISC_DAYS", "TERMS_DISC_DATE", "TERMS_DISC_PERCENT", "TERMS_DESCRIPTION");
            vendorTable.NotFoundErrorMessageName = "VendorNotFound";

            // Set before any declaration or statement that uses the site column.
            siteEntityColName = "SITE_ID";
            // The site lookup brings the site's ENTITY_ID and name onto the header. ENTITY_ID is
            // then added as a plain PAYABLE column, which OnAfterLoad fills from the site and
            // FinalizePayable defaults and compares against its original value.
            RelatedTableDefinition site = payableTable.AddRelatedTable(null, "VMFG", "SITE", "SITE_ID", "ID", "ENTITY_ID", "SITE_NAME");
            site.NotFoundErrorMessageName = "SiteNotFound";
            payableTable.AddColumn("ENTITY_ID", DataType.String);

            // The accounting entity is looked up through the site's ENTITY_ID column, not through
            // a column on PAYABLE itself.
            RelatedTableDefinition entity = payableTable.AddRelatedTable(null, "VMFG", "ACCOUNTING_ENTITY", "VMFG:SITE:ENTITY_ID", "ID", "ENTITY_NAME");
            entity.NotFoundErrorMessageName = "AccountingEntityNotFound";

            // Withholding and currency codes are checked against their own tables, each with its
            // own not-found message.
            RelatedTableDefinition withholding = payableTable.AddRelatedTable(null, "VMFG", "WITHHOLDING", "WITHHOLDING_CODE", "CODE");
            withholding.NotFoundErrorMessageName = "WithholdingCodeNotFound";

            // The remit address has a two-part key: the header's VENDOR_ID and REMIT_ADDR_NO match
            // the address table's VENDOR_ID and ADDR_NO, in that order.
            RelatedTableDefinition remitAddr = payableTable.AddRelatedTable(null, "VMFG", "VENDOR_REMIT_ADDR");
            remitAddr.ParentColumnNames = CreateStringArray("VENDOR_ID", "REMIT_ADDR_NO");
            remitAddr.KeyColumnNames = CreateStringArray("VENDOR_ID", "ADDR_NO");
            remitAddr.NotFoundErrorMessageName = "RemitToAddrNoNotFound";

            RelatedTableDefinition currency = payableTable.AddRelatedTable(null, "VMFG", "CURRENCY", "CURRENCY_ID", "ID");
            currency.NotFoundErrorMessageName = "CurrencyNotFound";

            // The payable GL account lookup, like every ACCOUNT lookup here, adds SUMMARY_ACCOUNT
            // <> 'Y' to its where clause, so summary accounts are not matched.
            RelatedTableDefinition glAccountTable = payableTable.AddRelatedTable(null, "VMFG", "ACCOUNT");
            glAccountTable.ParentColumnNames = CreateStringArray("PAYB_GL_ACCT_ID");
            glAccountTable.KeyColumnNames = CreateStringArray("ID");
            glAccountTable.DataColumnNames = CreateStringArray("TYPE", "SUMMARY_ACCOUNT");
            glAccountTable.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
            glAccountTable.NotFoundErrorMessageName = "PayableGLAcctIDNotFound";
            glAccountTable.NotAvailableErrorMessageName = "PayableGLAcctIDInvalid";

            // Payable lines are children of the header, keyed by VOUCHER_ID and LINE_NO.
            // FinalizePayableLine and FinalizePayableDist reach them from the header through
            // GetChildRows and get back to the header through GetParentRow.
            TableDefinition payableLine = payableTable.AddChildTable("PAYABLE_LINE", "VOUCHER_ID", "LINE_NO");

            // The purchase order columns give FinalizePayableLine the currency it checks against
            // the header and the terms it copies onto the header.
            RelatedTableDefinition poTable = payableLine.AddRelatedTable(null, "VMFG", "PURCHASE_ORDER");
            poTable.ParentColumnNames = CreateStringArray("PURC_ORDER_ID");
            poTable.KeyColumnNames = CreateStringArray("ID");
            poTable.DataColumnNames = CreateStringArray("VENDOR_ID", "SITE_ID", "CURRENCY_ID", "SELL_RATE", "EXCH_RATE_FIXED",
                "TERMS_NET_TYPE", "TERMS_NET_DAYS", "TERMS_NET_DATE", "TERMS_DISC_TYPE", "TERMS_DISC_DAYS", "TERMS_DISC_DATE", "TERMS_DISC_PERCENT",  "TERMS_DESCRIPTION");
            poTable.NotFoundErrorMessageName = "PurcOrderNotFound";

            // The PO line lookup matches PURC_ORDER_ID and PURC_ORDER_LINE_NO to the PO line's ID
            // pair.
            RelatedTableDefinition poLineTable = payableLine.AddRelatedTable(null, "VMFG", "PURC_ORDER_LINE");
            poLineTable.ParentColumnNames = CreateStringArray("PURC_ORDER_ID", "PURC_ORDER_LINE_NO");
            poLineTable.KeyColumnNames = CreateStringArray("PURC_ORDER_ID", "LINE_NO");
            poLineTable.DataColumnNames = CreateStringArray("SERVICE_ID", "MINIMUM_CHARGE", "UNIT_PRICE", "TRADE_DISC_PERCENT", "FIXED_CHARGE");
            poLineTable.NotFoundErrorMessageName = "PurcOrderLineNotFound";

            // Receiver line lookup on a four-part key. ValidateReceiver reads its TRANSACTION_ID,
            // SERV_TRANS_ID and USER_RECEIVED_QTY columns.
            RelatedTableDefinition receiverLineTable = payableLine.AddRelatedTable(null, "VMFG", "RECEIVER_LINE");
            receiverLineTable.ParentColumnNames = CreateStringArray("PURC_ORDER_ID", "PURC_ORDER_LINE_NO", "RECEIVER_ID", "RECEIVER_LINE_NO");
            receiverLineTable.KeyColumnNames = CreateStringArray("PURC_ORDER_ID", "PURC_ORDER_LINE_NO", "RECEIVER_ID", "LINE_NO");
            receiverLineTable.DataColumnNames = CreateStringArray("USER_RECEIVED_QTY", "INVOICE_ID", "INSPECT_QTY", "TRANSACTION_ID", "SERV_TRANS_ID");
            receiverLineTable.NotFoundErrorMessageName = "ReceiverLineNotFound";

            // Five lookups on one line share the ACCOUNT table, so each gets its own first
            // argument (GL, PO_GL, VAT_RCV, VAT, DUTY) to keep their names apart. Each has its own
            // not-found and not-available messages.
            RelatedTableDefinition glAccount = payableLine.AddRelatedTable("GL", "VMFG", "ACCOUNT");
            glAccount.ParentColumnNames = CreateStringArray("GL_ACCOUNT_ID");
            glAccount.KeyColumnNames = CreateStringArray("ID");
            glAccount.DataColumnNames = CreateStringArray("TYPE", "SUMMARY_ACCOUNT");
            glAccount.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
            glAccount.NotFoundErrorMessageName = "GLAcctIDNotFound";
            glAccount.NotAvailableErrorMessageName = "GLAcctIDInvalid";

            RelatedTableDefinition poAccount = payableLine.AddRelatedTable("PO_GL", "VMFG", "ACCOUNT");
            poAccount.ParentColumnNames = CreateStringArray("PO_GL_ACCOUNT_ID");
            poAccount.KeyColumnNames = CreateStringArray("ID");
            poAccount.DataColumnNames = CreateStringArray("TYPE", "SUMMARY_ACCOUNT");
            poAccount.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
            poAccount.NotFoundErrorMessageName = "POGLAcctIDNotFound";
            poAccount.NotAvailableErrorMessageName = "POGLAcctIDInvalid";

            RelatedTableDefinition vatRcvGLAccount = payableLine.AddRelatedTable("VAT_RCV", "VMFG", "ACCOUNT");
            vatRcvGLAccount.ParentColumnNames = CreateStringArray("VAT_RCV_GL_ACCT_ID");
            vatRcvGLAccount.KeyColumnNames = CreateStringArray("ID");
            vatRcvGLAccount.DataColumnNames = CreateStringArray("TYPE", "SUMMARY_ACCOUNT");
            vatRcvGLAccount.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
            vatRcvGLAccount.NotFoundErrorMessageName = "VatRcvGLAcctIDNotFound";
            vatRcvGLAccount.NotAvailableErrorMessageName = "VatRcvGLAcctIDInvalid";

            RelatedTableDefinition vatGLAccount = payableLine.AddRelatedTable("VAT", "VMFG", "ACCOUNT");
            vatGLAccount.ParentColumnNames = CreateStringArray("VAT_GL_ACCT_ID");
            vatGLAccount.KeyColumnNames = CreateStringArray("ID");
            vatGLAccount.DataColumnNames = CreateStringArray("TYPE", "SUMMARY_ACCOUNT");
            vatGLAccount.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
            vatGLAccount.NotFoundErrorMessageName = "VatGLAcctIDNotFound";
            vatGLAccount.NotAvailableErrorMessageName = "VatGLAcctIDInvalid";

            RelatedTableDefinition dutyGLAccount = payableLine.AddRelatedTable("DUTY", "VMFG", "ACCOUNT");
            dutyGLAccount.ParentColumnNames = CreateStringArray("DUTY_GL_ACCT_ID");
            dutyGLAccount.KeyColumnNames = CreateStringArray("ID");
            dutyGLAccount.DataColumnNames = CreateStringArray("TYPE", "SUMMARY_ACCOUNT");
            dutyGLAccount.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
            dutyGLAccount.NotFoundErrorMessageName = "DutyGLAcctIDNotFound";
            dutyGLAccount.NotAvailableErrorMessageName = "DutyGLAcctIDInvalid";
            
            // Harmonized tariff codes are matched on a column of the same name in both tables.
            RelatedTableDefinition htsTable = payableLine.AddRelatedTable(null, "VMFG", "HARMONIZED_TARIFF");
            htsTable.ParentColumnNames = CreateStringArray("HTS_CODE");
            htsTable.KeyColumnNames = CreateStringArray("HTS_CODE");
            htsTable.NotFoundErrorMessageName = "HtsCodeNotFound";

            // Work order lookup on the four-part TYPE, BASE_ID, LOT_ID, SPLIT_ID key.
            RelatedTableDefinition workOrderTable = payableLine.AddRelatedTable(null, "VMFG", "WORK_ORDER");
            workOrderTable.ParentColumnNames = CreateStringArray("WORKORDER_TYPE", "WORKORDER_BASE_ID", "WORKORDER_LOT_ID", "WORKORDER_SPLIT_ID");
            workOrderTable.KeyColumnNames = CreateStringArray("TYPE", "BASE_ID", "LOT_ID", "SPLIT_ID");
            workOrderTable.DataColumnNames = CreateStringArray("SUB_ID", "STATUS");
            // Only work orders with sub ID '0' that are not in status 'X' can be linked.
            workOrderTable.AdditionalWhereClause = "SUB_ID = '0' AND STATUS <> 'X' ";
            workOrderTable.NotFoundErrorMessageName = "WorkOrderNotFound";
            workOrderTable.NotAvailableErrorMessageName = "WorkOrderInvalid";

            // PAYABLE_DIST rows are keyed down to CURRENCY_ID, and FindOrAdd likewise keeps
            // separate entries per currency. PAYABLE_CURR and the line-level PAYB_LINE_CURR hold
            // one amount per voucher, or per line, and currency.
            payableTable.AddChildTable("PAYABLE_DIST", "VOUCHER_ID", "DIST_NO", "ENTRY_NO", "CURRENCY_ID");
            TableDefinition payableCurr = payableTable.AddChildTable("PAYABLE_CURR", "VOUCHER_ID", "CURRENCY_ID");
            // The currency lookup on PAYABLE_CURR uses the same message for a missing currency and
            // an unavailable one.
            RelatedTableDefinition currencyTable = payableCurr.AddRelatedTable(null, "VMFG", "CURRENCY");
            currencyTable.ParentColumnNames = CreateStringArray("CURRENCY_ID");
            currencyTable.KeyColumnNames = CreateStringArray("ID");
            currencyTable.DataColumnNames = CreateStringArray("EURO_PARTICIPANT", "XCHG_RATE");
            currencyTable.NotFoundErrorMessageName = "CurrencyNotFound";
            currencyTable.NotAvailableErrorMessageName = "CurrencyNotFound";
            payableLine.AddChildTable("PAYB_LINE_CURR", "VOUCHER_ID", "LINE_NO", "CURRENCY_ID");
        }

        /// <summary></summary>
        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            // Base loading runs first so that the tables and columns below exist.
            base.OnAfterLoad(dataSet, keyValues);
                                                                                
            // Validate RangeList and set default value for certain columns
            DataColumn col;
                                                        
            // PAYABLE
            col = (DataColumn) dataSet.Tables["PAYABLE"].Columns["TYPE"];
            col.DefaultValue = "I";
            col.RangeList = "I,M,U";

            col = (DataColumn) dataSet.Tables["PAYABLE"].Columns["PAY_STATUS"];
            col.DefaultValue = "P";
            col.RangeList = "H,P,X";

            // Both terms type columns accept the same five codes and get no default.
            // FinalizePayableLine fills them from the purchase order or the vendor when they are
            // empty.
            col = (DataColumn) dataSet.Tables["PAYABLE"].Columns["TERMS_DISC_TYPE"];
            col.RangeList = "A,M,D,N,E";

            col = (DataColumn) dataSet.Tables["PAYABLE"].Columns["TERMS_NET_TYPE"];
            col.RangeList = "A,M,D,N,E";

            // The 1099 flag and the purge mark are Y/N columns that default to N.
            col = (DataColumn) dataSet.Tables["PAYABLE"].Columns["REPORT_1099_MISC"];
            col.DefaultValue = "N";
            col.RangeList = "N,Y";

            // 2.1.1 Purge Option
            col = (DataColumn) dataSet.Tables["PAYABLE"].Columns["MARKED_FOR_PURGE"];
            col.DefaultValue = "N";
            col.RangeList = "N,Y";

            // Both header rates default to 1.
            col = (DataColumn) dataSet.Tables["PAYABLE"].Columns["BUY_RATE"];
            col.DefaultValue = 1;

            col = (DataColumn) dataSet.Tables["PAYABLE"].Columns["SELL_RATE"];
            col.DefaultValue = 1;

            // Each loaded header gets its site's entity in ENTITY_ID.
            foreach(DataRow dataRow in dataSet.Tables["PAYABLE"].Rows)
            {
                dataRow["ENTITY_ID"] = dataRow["VMFG:SITE:ENTITY_ID"];
            }

            //----------------------------------------------------------------------

            // PAYABLE_LINE
            col = (DataColumn) dataSet.Tables["PAYABLE_LINE"].Columns["WITHHOLD_TYPE"];
            // Line withholding type accepts four codes. FinalizePayableLine clears it when
            // withholding is disabled.
            col.RangeList = "T,C,D,E";

            // Discount Allowed
            col = (DataColumn) dataSet.Tables["PAYABLE_LINE"].Columns["DISC_ALLOWED"];
            // Lines default to allowing discount and to cost category M.
            col.DefaultValue = "Y";
            col.RangeList = "N,Y";

            col = (DataColumn) dataSet.Tables["PAYABLE_LINE"].Columns["COST_CATEGORY"];
            col.DefaultValue = "M";
            col.RangeList = "M,S";

        }

        /// <summary></summary>
        protected override void OnBeforeSave(DataSet dataSet)
        {
            // we need the header information in OnSaveRow
            base.OnBeforeSave (dataSet);

            // Created for each save and registered for disposal. It is loaded per header in
            // OnSaveRow.
            glInterface = new GLInterfaceAccounts(DatabaseInstanceName);
            disposables.Add(glInterface);

            updaterPayableDist2 = NewUpdater("PAYABLE_DIST");
            disposables.Add(updaterPayableDist2);

            // The column order here sets parameter order 0 to 11 in SavePayableDist: VOUCHER_ID
            // through POSTING_STATUS, then the site column, CURRENCY_ID and NATIVE. Changing this
            // list means changing those indexes.
            updaterPayableDist2.Prepare(@"insert into PAYABLE_DIST " +
                @" (VOUCHER_ID, DIST_NO, ENTRY_NO, AMOUNT, AMOUNT_TYPE, GL_ACCOUNT_ID, NATIVE_AMOUNT,  " +
                @" POSTING_DATE, POSTING_STATUS, " + siteEntityColName + " " +
                @"  ,CURRENCY_ID, NATIVE) ");

            updaterFinDistDetail2 = NewUpdater("FIN_DIST_DETAIL");
            // The column order fixes parameters 0 to 9 in SaveFinDistDetail, ending with SITE_ID
            // and AMOUNT.
            updaterFinDistDetail2.Prepare(@"insert into FIN_DIST_DETAIL " +
                @" (PROCESS_TYPE, SOURCE_ID, SOURCE_LINE_NO, SOURCE_DIST_NO, SOURCE_ENTRY_NO, AMOUNT_TYPE, GL_ACCOUNT_ID, " +
                @"   CURRENCY_ID, SITE_ID, AMOUNT) ");

            updaterFinDistDetail = NewUpdater("FIN_DIST_DETAIL");
            // Removes the detail rows for one process type, source and distribution number.
            // FinalizePayableDist runs it once for each unposted distribution row it finds.
            updaterFinDistDetail.Prepare("delete from " +
                @" FIN_DIST_DETAIL " +
                @" where PROCESS_TYPE = ? and " +
                @"  SOURCE_ID = ? and SOURCE_DIST_NO = ? ");

            // The collections are prepared here, before OnSaveRow calls FindOrAdd, which reads
            // their Tables[0] and calls NewInputRow.
            payableDist = new _PayableDist(DatabaseInstanceName);
            payableDist.Prepare();
            disposables.Add(payableDist);

            finDistDetail = new _FinDistDetail(DatabaseInstanceName);
            disposables.Add(finDistDetail);
            finDistDetail.Prepare();

            updaterPayableDist = NewUpdater("PAYABLE_DIST");
            disposables.Add(updaterPayableDist);

            // Only rows with POSTING_STATUS U are deleted. Posted rows stay, and
            // FinalizePayableDist offsets them instead.
            updaterPayableDist.Prepare(@"delete from " +
                @" PAYABLE_DIST " +
                @" where VOUCHER_ID = ? and POSTING_STATUS = 'U' ");

            // Headers that still have no USER_ID take the local user of the database instance
            // before any row is saved.
            Instance instanceInfo = Dbms.GetInstanceInfo(databaseInstanceName);
            foreach (DataRow dataRow in dataSet.Tables["PAYABLE"].Rows)
            {
                if (dataRow["USER_ID"] == System.DBNull.Value)
                    dataRow["USER_ID"] = instanceInfo.LocalUserID;
            }
        }
        /// <summary>
        /// Computes Payables
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <param name="dataRow">The data row.</param>
        protected override void OnSaveRow(string tableName, DataRow dataRow)
        {
            // Deleted rows are skipped because the finalize steps read their current values.
            base.OnSaveRow(tableName, dataRow);
            if (dataRow.IsDeleted)
            {
                return;
            }
			
            // Order matters for a header. INVOICE_DATE is set first because LoadCurrencies picks
            // rates effective on that date. FinalizePayable then validates and defaults the
            // header. glInterface is loaded for the header's site before FinalizePayableDist reads
            // its accounts and the currency rows from LoadCurrencies.
            if (tableName == "PAYABLE")
            {
                if (dataRow.IsNull("INVOICE_DATE"))
                {
                    dataRow["INVOICE_DATE"] = System.DateTime.Today;
                }

                LoadCurrencies(dataRow);
                FinalizePayable(dataRow);
                glInterface.Load(dataRow.ToString(siteEntityColName));
                FinalizePayableDist(dataRow);
            }
            else if (tableName == "PAYABLE_LINE")
            {
                // Line rows are defaulted and validated one by one. FinalizePayableLine can also
                // write terms onto the parent header.
                FinalizePayableLine(dataRow);
            }
        }

        /// <summary></summary>
        protected override void OnAfterSave(DataSet dataSet)
        {
            // The distribution and detail rows collected during OnSaveRow are inserted first; the
            // currency rows follow.
            base.OnAfterSave (dataSet);
            SavePayableDist(dataSet);
            SaveFinDistDetail(dataSet);

            // Each header, in VOUCHER_ID order, is paired with each row of the currency table.
            // Those rows come from the last LoadCurrencies call of this save.
            foreach (DataRow dataRow in dataSet.Tables["PAYABLE"].Select(null, "VOUCHER_ID ASC"))
            {
                foreach (DataRow currencyRow in currencyDataSet.Tables[0].Rows)
                {
                    SaveCurrency(currencyRow, dataRow);
                }
            }

            // Lines are handled the same way, keyed by voucher and line number.
            foreach (DataRow dataRow in dataSet.Tables["PAYABLE_LINE"].Select(null, "VOUCHER_ID ASC"))
            {
                foreach (DataRow currencyRow in currencyDataSet.Tables[0].Rows)
                {
                    SaveLineCurrency(currencyRow, dataRow);
                }
            }
        }

        /// <summary>
        /// Writes one PAYABLE_CURR row per voucher and currency. A select checks for an existing
        /// row, then the same amount and rates are either inserted or updated. Example:
        /// TOTAL_AMOUNT 100, BUY_RATE 0.8, CONVERSION_FACTOR 1 and CURR_DIGITS 2 give AMOUNT 80.00,
        /// BUY_RATE 0.8 and SELL_RATE 1.25.
        /// </summary>
        private void SaveCurrency(DataRow currencyRow, DataRow voucherRow)
        {
            bool insert = true;
            using (Query checkQuery = NewQuery())
            {
                checkQuery.Prepare("select CURRENCY_ID from VMFG.PAYABLE_CURR where CURRENCY_ID = ? AND VOUCHER_ID = ?");
                checkQuery.Parameters[0] = currencyRow["CURRENCY_ID"];
                checkQuery.Parameters[1] = voucherRow["VOUCHER_ID"];
                checkQuery.Execute();
                if (checkQuery.Read())
                {
                    insert = false;
                }
            }

            if (insert)
            {
                using (Updater updater = NewUpdater("PAYABLE_CURR"))
                {
                    int currencyScale = currencyRow.ToInt32("CURR_DIGITS");
                    decimal rateBuy = currencyRow.ToDecimal("BUY_RATE");
                    // A zero BUY_RATE is treated as 1, which also keeps 1 / rateBuy from dividing
                    // by zero; the stored sell rate is then 1.
                    if (rateBuy == 0)
                    {
                        rateBuy = 1;
                    }

                    decimal rateSell = 1 / rateBuy;
                    decimal rateConv = currencyRow.ToDecimal("CONVERSION_FACTOR");
                    // Total times buy rate times conversion factor, rounded to the currency's
                    // digits. With 2 digits, 33.3333 becomes 33.33.
                    decimal amount = MathExtensions.DecimalRound(voucherRow.ToDecimal("TOTAL_AMOUNT") * rateBuy * rateConv, currencyScale);

                    // The parameters follow the column list: voucher, currency, amount, sell rate,
                    // buy rate.
                    string statement = "insert into PAYABLE_CURR (VOUCHER_ID, CURRENCY_ID, AMOUNT, SELL_RATE, BUY_RATE)";
                    updater.Prepare(statement);
                    updater.Parameters[0] = voucherRow["VOUCHER_ID"];
                    updater.Parameters[1] = currencyRow["CURRENCY_ID"];
                    updater.Parameters[2] = amount;
                    updater.Parameters[3] = rateSell;
                    updater.Parameters[4] = rateBuy;
                    updater.Execute();
                }
            }
            else
            {
                using (Updater updater = NewUpdater("PAYABLE_CURR"))
                {
                    int currencyScale = currencyRow.ToInt32("CURR_DIGITS");
                    // When updating, the rates come from BUY_RATE, and the sell rate is its
                    // reciprocal, as in the insert branch.
                    decimal rateBuy = currencyRow.ToDecimal("BUY_RATE");
                    if (rateBuy == 0)
                    {
                        rateBuy = 1;
                    }

                    decimal rateSell = 1 / rateBuy;
                    decimal rateConv = currencyRow.ToDecimal("CONVERSION_FACTOR");
                    decimal amount = MathExtensions.DecimalRound(voucherRow.ToDecimal("TOTAL_AMOUNT") * rateBuy * rateConv, currencyScale);

                    // Here the set values come first and the key values last, so the parameter
                    // order differs from the insert.
                    string statement = @"update PAYABLE_CURR " +
                        @" set AMOUNT = ?, SELL_RATE = ?, BUY_RATE = ? " +
                        @" where CURRENCY_ID = ? AND VOUCHER_ID = ?";
                    updater.Prepare(statement);
                    updater.Parameters[0] = amount;
                    updater.Parameters[1] = rateSell;
                    updater.Parameters[2] = rateBuy;
                    updater.Parameters[3] = currencyRow["CURRENCY_ID"];
                    updater.Parameters[4] = voucherRow["VOUCHER_ID"];
                    updater.Execute();
                }
            }
        }

        /// <summary>
        /// Line version of SaveCurrency, keyed by VOUCHER_ID, LINE_NO and CURRENCY_ID. It converts
        /// the line's AMOUNT alone, without VAT or fixed charge. Example: AMOUNT 50, BUY_RATE 2,
        /// CONVERSION_FACTOR 1 and CURR_DIGITS 0 give 100, with SELL_RATE 0.5.
        /// </summary>
        private void SaveLineCurrency(DataRow currencyRow, DataRow voucherRow)
        {
            bool insert = true;
            using (Query checkQuery = NewQuery())
            {
                checkQuery.Prepare("select CURRENCY_ID from VMFG.PAYB_LINE_CURR where CURRENCY_ID = ? AND VOUCHER_ID = ? AND LINE_NO = ?");
                checkQuery.Parameters[0] = currencyRow["CURRENCY_ID"];
                checkQuery.Parameters[1] = voucherRow["VOUCHER_ID"];
                checkQuery.Parameters[2] = voucherRow["LINE_NO"];
                checkQuery.Execute();
                if (checkQuery.Read())
                {
                    insert = false;
                }
            }

            if (insert)
            {
                using (Updater updater = NewUpdater("PAYB_LINE_CURR"))
                {
                    int currencyScale = currencyRow.ToInt32("CURR_DIGITS");
                    // A zero rate becomes 1 here as well, for the same reason.
                    decimal rateBuy = currencyRow.ToDecimal("BUY_RATE");
                    if (rateBuy == 0)
                    {
                        rateBuy = 1;
                    }

                    decimal rateSell = 1 / rateBuy;
                    decimal rateConv = currencyRow.ToDecimal("CONVERSION_FACTOR");
                    decimal amount = MathExtensions.DecimalRound(voucherRow.ToDecimal("AMOUNT") * rateBuy * rateConv, currencyScale);

                    // Six parameters, in order: voucher, line, currency, amount, sell rate, buy
                    // rate.
                    string statement = "insert into PAYB_LINE_CURR (VOUCHER_ID, LINE_NO, CURRENCY_ID, AMOUNT, SELL_RATE, BUY_RATE)";
                    updater.Prepare(statement);
                    updater.Parameters[0] = voucherRow["VOUCHER_ID"];
                    updater.Parameters[1] = voucherRow["LINE_NO"];
                    updater.Parameters[2] = currencyRow["CURRENCY_ID"];
                    updater.Parameters[3] = amount;
                    updater.Parameters[4] = rateSell;
                    updater.Parameters[5] = rateBuy;
                    updater.Execute();
                }
            }
            else
            {
                using (Updater updater = NewUpdater("PAYB_LINE_CURR"))
                {
                    int currencyScale = currencyRow.ToInt32("CURR_DIGITS");
                    decimal rateBuy = currencyRow.ToDecimal("BUY_RATE");
                    if (rateBuy == 0)
                    {
                        rateBuy = 1;
                    }

                    decimal rateSell = 1 / rateBuy;
                    decimal rateConv = currencyRow.ToDecimal("CONVERSION_FACTOR");
                    decimal amount = MathExtensions.DecimalRound(voucherRow.ToDecimal("AMOUNT") * rateBuy * rateConv, currencyScale);

                    // The set values come first, then currency, voucher and line as the key.
                    string statement = @"update PAYB_LINE_CURR " +
                        @" set AMOUNT = ?, SELL_RATE = ?, BUY_RATE = ? " +
                        @" where CURRENCY_ID = ? AND VOUCHER_ID = ? and LINE_NO = ?";
                    updater.Prepare(statement);
                    updater.Parameters[0] = amount;
                    updater.Parameters[1] = rateSell;
                    updater.Parameters[2] = rateBuy;
                    updater.Parameters[3] = currencyRow["CURRENCY_ID"];
                    updater.Parameters[4] = voucherRow["VOUCHER_ID"];
                    updater.Parameters[5] = voucherRow["LINE_NO"];
                    updater.Execute();
                }
            }
        }
        
        /// <summary>
        /// Fills currencyDataSet with the currencies to record for this header and their rates as
        /// of the invoice date. For each currency row, BUY_RATE is the newest rate for that
        /// currency and SELL_RATE is 1. CONVERSION_FACTOR is the newest SELL_RATE of the voucher's
        /// currency when that currency is not the system currency, and 1 when it is.
        /// </summary>
        private void LoadCurrencies(DataRow dataRow)
        {
            /*
             * Get an application wide currency. If the current currency is the application wide 
             * currency just run the query and add the application wide currency to the record. If the application
             * wide currency doesn't exist add it.
             */
            string entityID = dataRow.ToString("VMFG:SITE:ENTITY_ID");
            // When the site lookup gave no entity but a site is set, the entity is read straight
            // from the site. An unknown site leaves the entity empty.
            if (entityID.Length == 0 && dataRow.IsNotNull("SITE_ID"))
            {
                using (Site site = new Site(DatabaseInstanceName))
                {
                    site.Load(dataRow.ToString("SITE_ID"));
                    if (site.Row != null)
                    {
                        entityID = site.Row.ToString("ENTITY_ID");
                    }
                }
            }

            string transactionCurrencyID = dataRow.ToString("CURRENCY_ID");
            // The entity is assigned before the system currency is read.
            applGlobal.EntityID = entityID;
            string applicationWideCurrency = applGlobal.SystemCurrencyID;
            DateTime invoiceDate = dataRow.ToDateTime("INVOICE_DATE");

            // Get all EntityCurrency(s) that's tracking or matches the POCurrencyID for the specified entity.
            using (Query query = NewQuery())
            {
                // Returns the entity's tracking currencies, plus the voucher's own currency when
                // the entity lists it.
                query.Prepare(" select CURRENCY_ID " +
                    @" from VMFG.CURRENCY_ENTITY " +
                    @" where ( TRACKING_CURRENCY = 'Y' or CURRENCY_ID = ? ) " +
                    @" and " +
                    @" ENTITY_ID = ? ");
                query.Parameters[0] = transactionCurrencyID;
                query.Parameters[1] = entityID;
                query.FillDataSet(currencyDataSet, "ENTITY_CURRENCY");

                DataTable dataTable = (DataTable) currencyDataSet.Tables["ENTITY_CURRENCY"];
                // The table lives in a field across headers, so each extra column is added only
                // when it is missing.
                if (!dataTable.Columns.Contains("CURR_DIGITS"))
                {
                    dataTable.Columns.Add(new Bridevel.Data.DataColumn("CURR_DIGITS", Bridevel.Data.DataType.Int32));        
                }

                if (!dataTable.Columns.Contains("EURO_PARTICIPANT"))
                {
                    dataTable.Columns.Add(new Bridevel.Data.DataColumn("EURO_PARTICIPANT", Bridevel.Data.DataType.String));
                }

                if (!dataTable.Columns.Contains("SELL_RATE"))
                {
                    dataTable.Columns.Add(new Bridevel.Data.DataColumn("SELL_RATE", Bridevel.Data.DataType.Decimal));
                }

                if (!dataTable.Columns.Contains("BUY_RATE"))
                {
                    dataTable.Columns.Add(new Bridevel.Data.DataColumn("BUY_RATE", Bridevel.Data.DataType.Decimal));
                }

                if (!dataTable.Columns.Contains("CONVERSION_FACTOR"))
                {
                    dataTable.Columns.Add(new Bridevel.Data.DataColumn("CONVERSION_FACTOR", Bridevel.Data.DataType.Decimal));
                }

                if (!dataTable.Columns.Contains("NATIVE"))
                {
                    dataTable.Columns.Add(new Bridevel.Data.DataColumn("NATIVE", Bridevel.Data.DataType.String));
                }
            }

            // Put in the currency scale
            foreach (DataRow currencyRow in currencyDataSet.Tables[0].Rows)
            {
                // Every row starts with 2 digits and N flags. When Load finds the currency, its
                // digits and euro flag overwrite these, and only the voucher's own currency is
                // marked NATIVE.
                using (Currency currency = new Currency(databaseInstanceName))
                {
                    currency.Load(currencyRow.ToString("CURRENCY_ID"));
                    currencyRow["CURR_DIGITS"] = 2;
                    currencyRow["EURO_PARTICIPANT"] = "N";
                    currencyRow["NATIVE"] = "N";
                    if (currency.DataSet.Tables[0].Rows.Count > 0)
                    {
                        currencyRow["CURR_DIGITS"] = currency.DataSet.Tables[0].Rows[0]["I_CURR_DIGITS"];
                        currencyRow["EURO_PARTICIPANT"] = currency.DataSet.Tables[0].Rows[0]["EURO_PARTICIPANT"];

                        if (currencyRow.ToString("CURRENCY_ID") == transactionCurrencyID)
                        {
                            currencyRow["NATIVE"] = "Y";
                        }
                    }
                }

                // The rates are reset to 1 for each row, so a currency with no exchange row
                // converts at par.
                currencyRow["SELL_RATE"] = 1;
                currencyRow["BUY_RATE"] = 1;

                currencyRow["CONVERSION_FACTOR"] = 1;
                // For a foreign voucher currency, the conversion factor is the newest SELL_RATE
                // for that currency in this entity with EFFECTIVE_DATE on or before the invoice
                // date; the first row of the descending order is taken. Example: with rates
                // effective ten days and three days before the invoice and one five days after,
                // the rate from three days before is used. Every currency row of this header gets
                // the same factor.
                if (transactionCurrencyID != applicationWideCurrency)
                {
                    using (Query query = NewQuery())
                    {
                        query.Prepare("select CURRENCY_ID, BUY_RATE, SELL_RATE, EFFECTIVE_DATE " +
                                "from VMFG.CURRENCY_EXCHANGE " +
                                "where CURRENCY_ID = ? and EFFECTIVE_DATE <= ? and ENTITY_ID = ? " +
                                "order by EFFECTIVE_DATE DESC");
                        query.Parameters[0] = transactionCurrencyID;
                        query.Parameters[1] = invoiceDate;
                        query.Parameters[2] = entityID;
                        query.Execute();
                        if (query.Read())
                        {
                            currencyRow["CONVERSION_FACTOR"] = query["SELL_RATE"];
                        }
                    }
                }

                // Each currency's BUY_RATE uses the same newest-effective rule. When there is no
                // row, it stays 1.
                using (Query query = NewQuery())
                {
                    query.Prepare("select CURRENCY_ID, BUY_RATE, SELL_RATE, EFFECTIVE_DATE " +
                        "from VMFG.CURRENCY_EXCHANGE " +
                        "where CURRENCY_ID = ? and EFFECTIVE_DATE <= ? and ENTITY_ID = ? " +
                        "order by EFFECTIVE_DATE DESC");

                    query.Parameters[0] = currencyRow["CURRENCY_ID"];
                    query.Parameters[1] = invoiceDate;
                    query.Parameters[2] = entityID;
                    query.Execute();
                    if (query.Read())
                    {
                        currencyRow["SELL_RATE"] = 1;
                        currencyRow["BUY_RATE"] = query["BUY_RATE"];
                    }
                }
            }
        }

        /// <summary>
        /// Inserts the collected detail rows with PROCESS_TYPE API. They are grouped by header in
        /// VOUCHER_ID order, and within a voucher ordered by distribution and entry number.
        /// </summary>
        private void SaveFinDistDetail(DataSet dataSet)
        {
            foreach (System.Data.DataRow dataRow in dataSet.Tables[0].Select(null, "VOUCHER_ID ASC"))
            {
                // Only detail rows for this voucher and with a positive amount are
                // inserted. FindOrAdd never stores a negative amount, so zero amounts are the ones
                // skipped.
                string voucherID = dataRow["VOUCHER_ID"].ToString();
                string prepareFilter = "SOURCE_ID = '{0}' AND AMOUNT > 0  ";
                // FormatExpression places the voucher ID into the quoted filter value.
                prepareFilter = DataTable.FormatExpression(prepareFilter, voucherID);
                foreach (DataRow finDistRow in finDistDetail.Tables[0].Select(prepareFilter, "SOURCE_DIST_NO, SOURCE_ENTRY_NO ASC"))
                {
                    updaterFinDistDetail2.Parameters[0] = "API";
                    updaterFinDistDetail2.Parameters[1] = voucherID;
                    updaterFinDistDetail2.Parameters[2] = finDistRow["SOURCE_LINE_NO"];
                    updaterFinDistDetail2.Parameters[3] = finDistRow["SOURCE_DIST_NO"];
                    updaterFinDistDetail2.Parameters[4] = finDistRow["SOURCE_ENTRY_NO"];
                    updaterFinDistDetail2.Parameters[5] = finDistRow["AMOUNT_TYPE"];
                    updaterFinDistDetail2.Parameters[6] = finDistRow["GL_ACCOUNT_ID"];
                    updaterFinDistDetail2.Parameters[7] = finDistRow["CURRENCY_ID"];
                    updaterFinDistDetail2.Parameters[8] = finDistRow["SITE_ID"];
                    updaterFinDistDetail2.Parameters[9] = finDistRow["AMOUNT"];
                    updaterFinDistDetail2.Execute();
                }
            }
        }

        private void SavePayableDist(DataSet dataSet)
        {
            // Each voucher's collected distribution rows are written under its ID, with
            // POSTING_STATUS 'U'. NATIVE is 'Y' when the row's currency matches that voucher's
            // currency.
            foreach (DataRow dataRow in dataSet.Tables[0].Select(null, "VOUCHER_ID ASC"))
            {
                // Only the collected rows of this voucher are written, ordered by DIST_NO and then
                // ENTRY_NO.
                string voucherFilter = DataTable.FormatExpression("VOUCHER_ID = '{0}'", dataRow.ToString("VOUCHER_ID"));
                foreach (DataRow payableDistRow in payableDist.Tables[0].Select(voucherFilter, "DIST_NO, ENTRY_NO ASC"))
                {
                    updaterPayableDist2.Parameters[0] = dataRow["VOUCHER_ID"];
                    updaterPayableDist2.Parameters[1] = payableDistRow["DIST_NO"];
                    updaterPayableDist2.Parameters[2] = payableDistRow["ENTRY_NO"];
                    updaterPayableDist2.Parameters[3] = payableDistRow["AMOUNT"];
                    updaterPayableDist2.Parameters[4] = payableDistRow["TYPE"];
                    updaterPayableDist2.Parameters[5] = payableDistRow["GL_ACCT_ID"];
                    updaterPayableDist2.Parameters[6] = payableDistRow["NATIVE_AMOUNT"];
                    // The posting date and site come from the header, not from the collected row.
                    updaterPayableDist2.Parameters[7] = dataRow["POSTING_DATE"];
                    updaterPayableDist2.Parameters[8] = "U";
                    updaterPayableDist2.Parameters[9] = dataRow[this.siteEntityColName];
                    updaterPayableDist2.Parameters[10] = payableDistRow["CURRENCY_ID"];

                    string prepareNative = "N";
                    if (dataRow.ToString("CURRENCY_ID") == payableDistRow.ToString("CURRENCY_ID"))
                    {
                        prepareNative = "Y";
                    }

                    updaterPayableDist2.Parameters[11] = prepareNative;
                    updaterPayableDist2.Execute();
                }
            }
        }

        /// <summary>
        /// Checks and defaults one header before its distributions are built. Amounts and site are
        /// checked first. Dates, entity, currency, user and payable account are then defaulted; a
        /// voided header cannot be reopened; and an INVOICE_ID is required. A new header must post
        /// into an active period and stops there. For an existing header, changes to amount-driving
        /// fields are refused once the first distribution row found is posted.
        /// </summary>
        private void FinalizePayable(DataRow dataRow)
        {
            // Throws PayablesHeaderLinesMismatch when TOTAL_AMOUNT does not equal the line totals,
            // before any default is written.
            ValidatePayableAmounts(dataRow);

            // A site is required because the interface accounts and the distributions are keyed by
            // it.
            if (dataRow.IsNull("SITE_ID"))
            {
                throw new UserException(this, "PayablesSiteIDRequired");
            }

            // One query and one scratch data set serve every lookup below. They are disposed in
            // the finally block, including on the early return and when an error is thrown.
            Query query = NewQuery();
            DataSet dataSet = new DataSet();

            try
            {
                // Set defaults as needed.
                if (dataRow.IsNull("USER_ID"))
                {
                    dataRow["USER_ID"] = instance.UserID;
                }

                if (dataRow.IsNull("INVOICE_DATE"))
                {
                    dataRow["INVOICE_DATE"] = System.DateTime.Today;
                }

                // Posting and payment dates default to the invoice date, which has already been
                // defaulted to today.
                if (dataRow.IsNull("POSTING_DATE"))
                {
                    dataRow["POSTING_DATE"] = dataRow["INVOICE_DATE"];
                }

                if (dataRow.IsNull("PAYMENT_DATE"))
                {
                    dataRow["PAYMENT_DATE"] = dataRow["INVOICE_DATE"];
                }

                // An empty entity takes the manufacturing entity, and an empty currency takes the
                // system currency.
                if (dataRow.IsNull("ENTITY_ID"))
                {
                    dataRow["ENTITY_ID"] = applGlobal.MfgEntityID;
                }

                if (dataRow.IsNull("CURRENCY_ID"))
                {
                    dataRow["CURRENCY_ID"] = applGlobal.SystemCurrencyID;
                }

                // The payable account falls back first to the vendor's default, then to the
                // PAYABLES interface account of the header's site, taking the first row. If
                // neither exists, it stays empty.
                if (dataRow.IsNull("PAYB_GL_ACCT_ID"))
                {
                    dataRow["PAYB_GL_ACCT_ID"] = dataRow["VMFG:VENDOR:DEF_PAYB_ACCT_ID"];
                }

                if (dataRow.IsNull("PAYB_GL_ACCT_ID"))
                {
                    query.Prepare(@" select GL_ACCOUNT_ID " +
                        @" from VMFG.GL_INTERFACE_ACCT " +
                        @"   where INTERFACE_ID = 'PAYABLES' " +
                        @" and " + this.siteEntityColName + " = ? ");
                    query.Parameters[0] = dataRow[this.siteEntityColName];
                    query.FillDataSet(dataSet, "GL_INTERFACE_ACCT");
                    if (dataSet.Tables["GL_INTERFACE_ACCT"].Rows.Count != 0)
                    {
                        Bridevel.Data.DataRow glInterfaceAcctRow = (Bridevel.Data.DataRow) dataSet.Tables["GL_INTERFACE_ACCT"].Rows[0];
                        dataRow["PAYB_GL_ACCT_ID"] = glInterfaceAcctRow["GL_ACCOUNT_ID"];
                    }
                }

                //---------------------------------------------------------------------
                // Indicate if the pay_status has been voided.  If it has, void date
                // will be set to the posting date at the end of this function.
                bool voidFlag = false;
                // Only a change of PAY_STATUS matters. Moving into X marks a first void, which
                // later stamps VOID_DATE; moving out of X throws PayablesCannotUnvoid.
                if (dataRow.IsChangedValue("PAY_STATUS"))
                {
                    string origPayStatus = dataRow.ToOrigString("PAY_STATUS");
                    string payStatus = dataRow.ToString("PAY_STATUS");
                    if ((origPayStatus != "X")
                        && (payStatus == "X"))
                    {
                        // the payable is being voided for the first time
                        voidFlag = true;
                    }
                    else if ((origPayStatus == "X")
                            && (payStatus != "X"))
                    {
                        // void flag has been unset
                        throw new UserException(this, "PayablesCannotUnvoid");
                    }
                }

                //---------------------------------------------------------------------

                if (dataRow.ToString("INVOICE_ID").Length == 0)
                {
                    // INVOICE_ID must be non-empty; a missing value reads as an empty string.
                    throw new UserException(this, "PayablesInvoiceIDReqd");
                }

                //---------------------------------------------------------------------
                bool isValidPostingDate = true;

                // ERROR if posting date not in the selected open period
                query.Prepare(@"select STATUS from VMFG.ACCOUNT_PERIOD " +
                    @" where BEGIN_DATE <= ? and END_DATE >= ? and STATUS = 'A' ");
                // The posting date must lie between BEGIN_DATE and END_DATE of a period with
                // STATUS A. Only a new header is rejected when no period matches; existing headers
                // skip this test.
                query.Parameters[0] = dataRow["POSTING_DATE"];
                query.Parameters[1] = dataRow["POSTING_DATE"];
                query.FillDataSet(dataSet, "ACCOUNT_PERIOD");
                if ((dataRow.IsNew) && (dataSet.Tables["ACCOUNT_PERIOD"].Rows.Count == 0))
                {
                    throw new UserException(this, "PayablesInvalidPostingDate",
                        dataRow.ToDateTime("POSTING_DATE").ToShortDateString());
                }
                
                // A new header has nothing posted to protect, so the checks below run only for
                // existing headers.
                if (dataRow.IsNew)
                {
                    return;
                }
                // The following checks validate the edits to the
                // posted payables.  Any modification to a field other than check date
                // or the voiding of an invoice after posting
                // results in the following validation checks.

                bool posted = false;
                bool recalc = false;
                string batchID = "";

                // This section will get the status of payable distribution
                // if all distributions have been posted, the current batch
                // id and set the posted flag
                string voucherID = dataRow.ToString("VOUCHER_ID");
                // posted and batchID come from the first distribution row returned for the
                // voucher. With no rows, the voucher counts as unposted.
                query.Prepare(@"select BATCH_ID, POSTING_STATUS from VMFG.PAYABLE_DIST " +
                    @" where VOUCHER_ID = ? ");
                query.Parameters[0] = voucherID;
                query.FillDataSet(dataSet, "PAYABLE_DIST");
                if (dataSet.Tables["PAYABLE_DIST"].Rows.Count != 0)
                {
                    Bridevel.Data.DataRow payableDistRow = (Bridevel.Data.DataRow) dataSet.Tables["PAYABLE_DIST"].Rows[0];
                    posted = (payableDistRow.ToString("POSTING_STATUS") == "P");
                    batchID = payableDistRow.ToString("BATCH_ID");
                }

                //---------------------------------------------------------------------
                // Summary account flag will be set if the entity id has changed, which
                // means the original entity id is null
                bool summaryAccountFlag = false;
                // An empty original entity means a change of ENTITY_ID does not count in the test
                // below.
                if (dataRow.ToOrigString("ENTITY_ID").Length == 0)
                {
                    summaryAccountFlag = true;
                }

                // Changing any of these fields would change the distributions. On a posted voucher
                // this throws PayablesAlreadyPosted with the batch ID, while other edits, such as
                // a void, are let through.
                if ((dataRow.IsChangedValue("PAYB_GL_ACCT_ID"))
                    || (dataRow.IsChangedValue("INVOICE_DATE"))
                    || (dataRow.IsChangedValue("TYPE"))
                    || (dataRow.IsChangedValue("CURRENCY_ID"))
                    || (dataRow.IsChangedValue("REPORT_1099_MISC"))
                    || (dataRow.IsChangedValue("ENTITY_ID") && !summaryAccountFlag)
                    || (dataRow.IsChangedValue("TOTAL_AMOUNT")))
                {
                    recalc = true;
                }

                if (posted && recalc)
                {
                    throw new UserException(this, "PayablesAlreadyPosted", batchID);
                }

                // updates a previously posted line
                if ((posted && !recalc) && voidFlag && !isValidPostingDate)
                {
                    // allow bogus posting year when voiding
                    dataRow["POSTING_DATE"] = dataRow["INVOICE_DATE"];
                }

                // A first void stamps VOID_DATE with the posting date as it stands after the
                // adjustments above.
                if (voidFlag)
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
        /// Requires TOTAL_AMOUNT to equal the sum of AMOUNT, VAT_AMOUNT and FIXED_CHARGE over the
        /// header's lines that are not marked deleted. Example: lines of 100 + 10 + 0 and 40 + 0 +
        /// 5 sum to 155, so a total of 155 passes and 154.99 throws, reporting both figures. A
        /// header with no lines passes only with a zero total.
        /// </summary>
        private void ValidatePayableAmounts(DataRow dataRow)
        {
            decimal headerAmount = dataRow.ToDecimal("TOTAL_AMOUNT");
            decimal linesAmount = 0.0M;

            foreach (DataRow payableLine in dataRow.GetChildRows("PAYABLE_LINE"))
            {
                if (!payableLine.IsDeleted)
                {
                    linesAmount = linesAmount + payableLine.ToDecimal("AMOUNT") + 
                        payableLine.ToDecimal("VAT_AMOUNT") + payableLine.ToDecimal("FIXED_CHARGE");
                }
            }

            if (headerAmount != linesAmount)
            {
                throw new UserException(this, "PayablesHeaderLinesMismatch", 
                    headerAmount, linesAmount);
            }
        }

        /// <summary>
        /// Defaults and checks one payable line and fills the header's terms. Feature switches
        /// clear the VAT, withholding and PO accrual columns. A line tied to a purchase order must
        /// share the header's currency unless the header is a landed cost invoice; it takes accrual
        /// or variance accounts from the site's interface accounts and must resolve to a receiver
        /// line. Header terms are filled from the purchase order, then from the vendor.
        /// </summary>
        private void FinalizePayableLine(DataRow dataRow)
        {
            Query query = NewQuery();
            DataSet dataSet = new DataSet();
                
            string entityID = "";

            try
            {
                // The header row is reached through the PAYABLE_LINE relation, and terms written
                // to it below stay on the header.
                DataRow payableRow = (DataRow) dataRow.GetParentRow("PAYABLE_LINE");

                // Landed cost invoices (LANDED_COST_INV Y) may carry a currency different from the
                // purchase order.
                bool isLandedCost = payableRow.ToString("LANDED_COST_INV") == "Y";

                // With VAT off, the VAT code and recoverable account are cleared and the VAT, duty
                // and recoverable amounts are set to zero, so FinalizePayableDist posts no VAT or
                // duty for the line.
                if (!applGlobal.VatEnabled)
                {
                    dataRow["VAT_CODE"] = System.Convert.DBNull;
                    dataRow["VAT_AMOUNT"] = 0;
                    dataRow["DUTY_AMOUNT"] = 0;
                    dataRow["VAT_RCV_PERCENT"] = 0;
                    dataRow["VAT_RCV_AMOUNT"] = 0;
                    dataRow["VAT_RCV_GL_ACCT_ID"] = System.Convert.DBNull;
                }

                // With the newer VAT off, the percent and account are cleared. VAT_CATEGORY is
                // cleared only when CompareDataspaceVersions returns 1 for the dataspace version
                // against 6.1.3.
                if (!applGlobal.NewVatEnabled)
                {
                    dataRow["VAT_PERCENT"] = 0;
                    dataRow["VAT_GL_ACCT_ID"] = System.Convert.DBNull;
                    if (CompareDataspaceVersions(applGlobal.DataspaceVersion, "6.1.3") == 1)
                    {
                        dataRow["VAT_CATEGORY"] = System.Convert.DBNull;
                    }
                }

                if (!applGlobal.WithholdingEnabled)
                {
                    dataRow["WITHHOLD_TYPE"] = System.Convert.DBNull;
                }

                // Zero out the PO_GL_ACCOUNT_ID if the PO_ID is empty
                if (dataRow.IsNull("PURC_ORDER_ID") || !applGlobal.StandardCosting)
                {
                    dataRow["PO_GL_ACCOUNT_ID"] = System.Convert.DBNull;
                }

                // Purchase order lines get the currency check, accounts, terms and receiver
                // resolution. Other lines only get vendor terms.
                if (!dataRow.IsNull("PURC_ORDER_ID"))
                {
  
                    // Make sure the payable and purchase order currencies match 
                    if (!isLandedCost && 
                        !payableRow.ToString("CURRENCY_ID").Equals(dataRow.ToString("VMFG:PURCHASE_ORDER:CURRENCY_ID")))
                    {
                        throw new UserException(this, "PayablesPOCurrencyMismatch");
                    }

                    string columnName = "";
                    string siteID = "";
                    columnName = "SITE_ID";

                    // The interface account lookups below match this value against the SITE_ID
                    // column of GL_INTERFACE_ACCT.
                    if (payableRow.IsNull("SITE_ID"))
                    {
                        siteID = entityID;
                    }
                    else
                    {
                        siteID = payableRow.ToString("SITE_ID");
                    }
                    
                    // A line with no GL account gets the PO_ACCRUAL interface account; a GL
                    // account given on the line is kept.
                    if (dataRow.IsNull("GL_ACCOUNT_ID"))
                    {
                        query.Prepare(@" select AI.GL_ACCOUNT_ID, A.DESCRIPTION " +
                            @" from VMFG.GL_INTERFACE AS I, VMFG.GL_INTERFACE_ACCT AS AI, VMFG.ACCOUNT AS A " +
                            @" where I.ID = 'PO_ACCRUAL' " +
                            @" and I.ID = AI.INTERFACE_ID " +
                            @" and AI.GL_ACCOUNT_ID = A.ID " +
                            @" and AI." + columnName + " = ?");
                        query.Parameters[0] = siteID;
                        query.FillDataSet(dataSet, "GL_INTERFACE_ACCT");
                        if (dataSet.Tables["GL_INTERFACE_ACCT"].Rows.Count != 0)
                        {
                            Bridevel.Data.DataRow glInterfaceAcctRow = (Bridevel.Data.DataRow) dataSet.Tables["GL_INTERFACE_ACCT"].Rows[0];
                            // The first column of the first row, AI.GL_ACCOUNT_ID, becomes the
                            // line's GL account.
                            dataRow["GL_ACCOUNT_ID"] = glInterfaceAcctRow[0];
                        }
                    }

                    // Only when no PO_ACCRUAL account was found is the PO_VARIANCE account looked
                    // up. It fills PO_GL_ACCOUNT_ID and leaves GL_ACCOUNT_ID empty, for
                    // FinalizePayableDist to default to the accrual account.
                    if (dataRow.IsNull("GL_ACCOUNT_ID"))
                    {
                        query.Prepare(@" select AI.GL_ACCOUNT_ID, A.DESCRIPTION " +
                            @" from VMFG.GL_INTERFACE AS I, VMFG.GL_INTERFACE_ACCT AS AI, VMFG.ACCOUNT AS A " +
                            @" where I.ID = 'PO_VARIANCE' " +
                            @" and I.ID = AI.INTERFACE_ID " +
                            @" and AI.GL_ACCOUNT_ID = A.ID " +
                            @" and AI." + columnName + " = ?");
                        query.Parameters[0] = siteID;
                        query.FillDataSet(dataSet, "GL_INTERFACE_ACCT");
                        if (dataSet.Tables["GL_INTERFACE_ACCT"].Rows.Count != 0)
                        {
                            Bridevel.Data.DataRow glInterfaceAcctRow = (Bridevel.Data.DataRow) dataSet.Tables["GL_INTERFACE_ACCT"].Rows[0];
                            dataRow["PO_GL_ACCOUNT_ID"] = glInterfaceAcctRow[0];
                        }
                    }

                    // Set the payable header Terms from the purchase order if not already set
                    if (payableRow.IsNull("TERMS_NET_TYPE"))
                    {
                        // Each terms column follows the same chain: keep the header value, else
                        // take the purchase order's, else the vendor's. Because the header is
                        // filled by the first line that supplies a value, later lines on other
                        // purchase orders do not change it.
                        payableRow["TERMS_NET_TYPE"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_NET_TYPE"];
                        if (payableRow.IsNull("TERMS_NET_TYPE"))
                        {
                            payableRow["TERMS_NET_TYPE"] = payableRow["VMFG:VENDOR:TERMS_NET_TYPE"];
                        }
                    }

                    if (payableRow.IsNull("TERMS_NET_DAYS"))
                    {
                        payableRow["TERMS_NET_DAYS"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_NET_DAYS"];
                        if (payableRow.IsNull("TERMS_NET_DAYS"))
                        {
                            payableRow["TERMS_NET_DAYS"] = payableRow["VMFG:VENDOR:TERMS_NET_DAYS"];
                        }
                    }

                    if (payableRow.IsNull("TERMS_NET_DATE"))
                    {
                        payableRow["TERMS_NET_DATE"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_NET_DATE"];
                        if (payableRow.IsNull("TERMS_NET_DATE"))
                        {
                            payableRow["TERMS_NET_DATE"] = payableRow["VMFG:VENDOR:TERMS_NET_DATE"];
                        }
                    }

                    if (payableRow.IsNull("TERMS_DISC_TYPE"))
                    {
                        payableRow["TERMS_DISC_TYPE"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_DISC_TYPE"];
                        if (payableRow.IsNull("TERMS_DISC_TYPE"))
                        {
                            payableRow["TERMS_DISC_TYPE"] = payableRow["VMFG:VENDOR:TERMS_DISC_TYPE"];
                        }
                    }

                    if (payableRow.IsNull("TERMS_DISC_DAYS"))
                    {
                        payableRow["TERMS_DISC_DAYS"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_DISC_DAYS"];
                        if (payableRow.IsNull("TERMS_DISC_DAYS"))
                        {
                            payableRow["TERMS_DISC_DAYS"] = payableRow["VMFG:VENDOR:TERMS_DISC_DAYS"];
                        }
                    }

                    if (payableRow.IsNull("TERMS_DISC_DATE"))
                    {
                        payableRow["TERMS_DISC_DATE"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_DISC_DATE"];
                        if (payableRow.IsNull("TERMS_DISC_DATE"))
                        {
                            payableRow["TERMS_DISC_DATE"] = payableRow["VMFG:VENDOR:TERMS_DISC_DATE"];
                        }
                    }

                    if (payableRow.IsNull("TERMS_DISC_PERCENT"))
                    {
                        payableRow["TERMS_DISC_PERCENT"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_DISC_PERCENT"];
                        if (payableRow.IsNull("TERMS_DISC_PERCENT"))
                        {
                            payableRow["TERMS_DISC_PERCENT"] = payableRow["VMFG:VENDOR:TERMS_DISC_PERCENT"];
                        }
                    }

                    if (payableRow.IsNull("TERMS_DESCRIPTION"))
                    {
                        payableRow["TERMS_DESCRIPTION"] = dataRow["VMFG:PURCHASE_ORDER:TERMS_DESCRIPTION"];
                        if (payableRow.IsNull("TERMS_DESCRIPTION"))
                        {
                            payableRow["TERMS_DESCRIPTION"] = payableRow["VMFG:VENDOR:TERMS_DESCRIPTION"];
                        }
                    }

                    // Only lines with a purchase order go through receiver resolution.
                    ValidateReceiver(dataRow);
                }
                else
                {
                    // Set the payable header Terms from the vendor if not already set
                    if (payableRow.IsNull("TERMS_NET_TYPE"))
                    {
                        payableRow["TERMS_NET_TYPE"] = payableRow["VMFG:VENDOR:TERMS_NET_TYPE"];
                    }

                    if (payableRow.IsNull("TERMS_NET_DAYS"))
                    {
                        payableRow["TERMS_NET_DAYS"] = payableRow["VMFG:VENDOR:TERMS_NET_DAYS"];
                    }

                    if (payableRow.IsNull("TERMS_NET_DATE"))
                    {
                        payableRow["TERMS_NET_DATE"] = payableRow["VMFG:VENDOR:TERMS_NET_DATE"];
                    }

                    if (payableRow.IsNull("TERMS_DISC_TYPE"))
                    {
                        payableRow["TERMS_DISC_TYPE"] = payableRow["VMFG:VENDOR:TERMS_DISC_TYPE"];
                    }

                    if (payableRow.IsNull("TERMS_DISC_DAYS"))
                    {
                        payableRow["TERMS_DISC_DAYS"] = payableRow["VMFG:VENDOR:TERMS_DISC_DAYS"];
                    }

                    if (payableRow.IsNull("TERMS_DISC_DATE"))
                    {
                        payableRow["TERMS_DISC_DATE"] = payableRow["VMFG:VENDOR:TERMS_DISC_DATE"];
                    }

                    if (payableRow.IsNull("TERMS_DISC_PERCENT"))
                    {
                        payableRow["TERMS_DISC_PERCENT"] = payableRow["VMFG:VENDOR:TERMS_DISC_PERCENT"];
                    }

                    if (payableRow.IsNull("TERMS_DESCRIPTION"))
                    {
                        payableRow["TERMS_DESCRIPTION"] = payableRow["VMFG:VENDOR:TERMS_DESCRIPTION"];
                    }
                }

                // Zero out the fixed charge(null => 0.00)
                if (dataRow.IsNull("FIXED_CHARGE"))
                {
                    // A null fixed charge becomes zero.
                    dataRow["FIXED_CHARGE"] = (decimal)0.00;
                }
            }

            finally
            {
                dataSet.Dispose();
                query.Dispose();
            }
        }

        /// <summary>
        /// Copies a Hashtable, keeping string and decimal values and skipping entries of any other
        /// type. FinalizePayableDist enumerates the copy because it changes the credit totals
        /// inside the loop, and changing a Hashtable while enumerating it throws.
        /// </summary>
        private Hashtable CloneHash(Hashtable input)
        {
            Hashtable output = new Hashtable();
            foreach (DictionaryEntry entry in input)
            {
                if (entry.Value is string)
                {
                    output.Add(entry.Key, new string(entry.Value.ToString().ToCharArray()));
                }
                else if (entry.Value is decimal)
                {
                    decimal decimalValue = (decimal) entry.Value;
                    output.Add(entry.Key, decimalValue);
                }
            }

            return output;
        }

        /// <summary>
        /// Returns the entry number of the in-memory voucher distribution row that an amount of the
        /// given type merges into, after the same sign flip FindOrAdd applies; 0 if none exists.
        /// </summary>
        private int FindEntryNumber(string voucherID, string accountID, string currencyID,
            string entitySiteID, string type, decimal amount)
        {
            // FindOrAdd stores a negative amount as a positive one of the opposite type, so the
            // same flip is applied before matching. Example: a CR of -40 is looked up as a DR.
            if (amount < 0)
            {
                type = (type == "CR") ? "DR" : "CR";
            }

            // The lowest matching entry number wins. With no match, the result 0 becomes the
            // detail row's entry number.
            foreach (DataRow existingRow in payableDist.Tables[0].Select(null, "ENTRY_NO ASC"))
            {
                if (existingRow.ToString("VOUCHER_ID").Equals(voucherID) &&
                    existingRow.ToString("GL_ACCT_ID").Equals(accountID) &&
                    existingRow.ToString("TYPE").Equals(type) &&
                    existingRow.ToString("CURRENCY_ID").Equals(currencyID) &&
                    existingRow.ToString(this.siteEntityColName).Equals(entitySiteID))
                {
                    return existingRow.ToInt32("ENTRY_NO");
                }
            }

            return 0;
        }

        /// <summary>
        /// 1 - Rollup by distribution/currency
        /// 2 - Browse through lines and get distributions
        /// 3 - Calculate each currency 
        /// </summary>
        /// <param name="dataRow"></param>
        private void FinalizePayableDist(DataRow dataRow)
        {
            Query query = NewQuery();
            // The site's entity chooses the rounding account in the balancing step at the end.
            string entityID = dataRow.ToString("VMFG:SITE:ENTITY_ID");
            // Running totals per currency other than the voucher's, keyed by currency ID. Every
            // converted debit and credit added below is summed here, so the final step can balance
            // or reject each currency.
            Hashtable accumulatedCredits = new Hashtable();
            Hashtable accumulatedDebits = new Hashtable();
            DataSet dataSet = new DataSet();
            try
            {
                string statement;

                // This function updates ap_payable_dist using payable info and
                // ap_payable_line subtotal info (by acct)
                string currencyID = dataRow.ToString("CURRENCY_ID");
                string siteID = dataRow.ToString(this.siteEntityColName);
                string voucherID = dataRow.ToString("VOUCHER_ID");
                decimal totalAmount = dataRow.ToDecimal("TOTAL_AMOUNT");

                // sourceID is a field holding the voucher being finalized. Only the last voucher
                // saved is kept here.
                sourceID = voucherID;

                // ----------------------------------------------------------------
                // Delete all distributions that are not posted
                // ----------------------------------------------------------------
                query.Prepare(@"select VOUCHER_ID, DIST_NO " +
                    @" from VMFG.PAYABLE_DIST " +
                    @" where VOUCHER_ID = ? " +
                    @" and POSTING_STATUS = 'U' ");
                // The detail rows tied to each unposted distribution number are deleted before the
                // distribution rows themselves.
                query.Parameters[0] = dataRow["VOUCHER_ID"];
                query.FillDataSet(dataSet, "PAYABLE_DIST_UNPOSTED");
                foreach (DataRow payableDistRow in dataSet.Tables["PAYABLE_DIST_UNPOSTED"].Rows)
                {
                    updaterFinDistDetail.Parameters[0] = "API";
                    updaterFinDistDetail.Parameters[1] = sourceID;
                    updaterFinDistDetail.Parameters[2] = payableDistRow["DIST_NO"];

                    updaterFinDistDetail.Execute();
                }

                updaterPayableDist.Parameters[0] = dataRow["VOUCHER_ID"];

                updaterPayableDist.Execute();

                // ----------------------------------------------------------------
                // Get a new distribution number
                // ----------------------------------------------------------------
                int distNumber = 1;
                // A new header starts at distribution 1. A modified header takes the highest
                // DIST_NO still stored for the voucher plus one, so the rebuilt entries sit beside
                // the posted ones: with posted distributions 1 and 2, the new entries get 3.
                if (dataRow.IsModified)
                {
                    query.Prepare("select MAX(DIST_NO) AS DIST_NO " +
                        @" from VMFG.PAYABLE_DIST " +
                        @" where VOUCHER_ID = ?");
                    query.Parameters[0] = dataRow["VOUCHER_ID"];
                    query.FillDataSet(dataSet, "PAYABLE_DIST");

                    if (dataSet.Tables["PAYABLE_DIST"].Rows.Count > 0)
                    {
                        Bridevel.Data.DataRow payableDistRow = (Bridevel.Data.DataRow) dataSet.Tables["PAYABLE_DIST"].Rows[0];
                        distNumber = payableDistRow.ToInt32("DIST_NO");
                        distNumber += 1;
                    }
                    else
                    {
                        distNumber = 1;
                    }
                }

                // entryNumber receives the row touched by each payableDist FindOrAdd and is passed
                // to the detail FindOrAdd that follows. lineNo tags the detail rows with their
                // payable line.
                int entryNumber = 0;
                int lineNo = 0;

                // ----------------------------------------------------------------
                // Start distribution debits
                // ----------------------------------------------------------------
                foreach (DataRow payableLineRow in dataRow.GetChildRows("PAYABLE_LINE"))
                {
                    // The header's PAY_STATUS is tested for each line. A voided voucher gets no
                    // line debits, only the header credit and the offsets of posted rows.
                    if (dataRow.ToString("PAY_STATUS") != "X")
                    {
                        lineNo = payableLineRow.ToInt32("LINE_NO");

                        string glAccountID = payableLineRow.ToString("GL_ACCOUNT_ID");
                        // A line with no GL account takes the PO accrual account, which is also
                        // written back to the line row.
                        if (glAccountID.Length == 0)
                        {
                            payableLineRow["GL_ACCOUNT_ID"] = glInterface.POAccrualAcctID;
                            glAccountID = glInterface.POAccrualAcctID;
                        }

                        // The line's debit base is its amount plus fixed charge. VAT and duty are
                        // posted separately below.
                        decimal lineAmount = payableLineRow.ToDecimal("AMOUNT") + payableLineRow.ToDecimal("FIXED_CHARGE");
                        decimal dutyAmount = payableLineRow.ToDecimal("DUTY_AMOUNT");

                        decimal totalReceivedQty = 0;
                        decimal serviceBaseCharge = 0;
                        decimal serviceMatPerUnit = 0;

                        string purcOrderID = payableLineRow.ToString("PURC_ORDER_ID");
                        string receiverID = payableLineRow.ToString("RECEIVER_ID");
                        int purcOrderLineNo = payableLineRow.ToInt32("PURC_ORDER_LINE_NO");
                        decimal vatAmount = payableLineRow.ToDecimal("VAT_AMOUNT");
                        string vatAcctID = payableLineRow.ToString("VAT_GL_ACCT_ID");
                        string dutyAcctID = payableLineRow.ToString("DUTY_GL_ACCT_ID");
                        string vatRcvAcctID = payableLineRow.ToString("VAT_RCV_GL_ACCT_ID");
                        decimal vatRcvAmount = payableLineRow.ToDecimal("VAT_RCV_AMOUNT");

                        bool linkedToPurchaseServiceOrder = false;
                        bool receiverLandedCost = false;
                        decimal serviceCost = 0;
                        string purcServiceGLExpAcct = "";
                        string purcServiceID = "";
                        decimal linePurcServiceFixedCharge = 0;
                        decimal unitPrice = 0;
                        decimal tradeDiscPercent = 0;
                        // When the line names a purchase order, its PO line supplies the expense
                        // account, service ID, fixed charge, received quantity, unit price and
                        // discount. Finding the PO line marks the line as linked.
                        if (purcOrderID.Length > 0)
                        {
                            // VMFGService purchase order
                            query.Prepare(@"select GL_EXPENSE_ACCT_ID, FIXED_CHARGE, SERVICE_ID, TOTAL_RECEIVED_QTY," +
                                @"UNIT_PRICE, TRADE_DISC_PERCENT " +
                                @" from VMFG.PURC_ORDER_LINE " +
                                @" where PURC_ORDER_ID = ? and LINE_NO = ? ");
                            query.Parameters[0] = purcOrderID;
                            query.Parameters[1] = purcOrderLineNo;
                            query.FillDataSet(dataSet, "PURC_ORDER_LINE");

                            if (dataSet.Tables["PURC_ORDER_LINE"].Rows.Count != 0)
                            {
                                Bridevel.Data.DataRow purcOrderLineRow = (Bridevel.Data.DataRow) dataSet.Tables["PURC_ORDER_LINE"].Rows[0];

                                purcServiceGLExpAcct = purcOrderLineRow.ToString("GL_EXPENSE_ACCT_ID");
                                purcServiceID = purcOrderLineRow.ToString("SERVICE_ID");
                                linePurcServiceFixedCharge = purcOrderLineRow.ToDecimal("FIXED_CHARGE");

                                totalReceivedQty = purcOrderLineRow.ToDecimal("TOTAL_RECEIVED_QTY");
                                unitPrice = purcOrderLineRow.ToDecimal("UNIT_PRICE");
                                tradeDiscPercent = purcOrderLineRow.ToDecimal("TRADE_DISC_PERCENT");

                                linkedToPurchaseServiceOrder = true;
                                if ((applGlobal.StandardCosting) || (applGlobal.ActualCosting && applGlobal.POCostingSource))
                                {
                                    receiverLandedCost = false;
                                }
                            }
                        }

                        if (!receiverLandedCost)
                        {
                            // With actual costing from the PO, the expected cost is received
                            // quantity times unit price after trade discount, plus the fixed
                            // charge. Example: 10 received at 5.00 with a 20 percent discount and
                            // a fixed charge of 2 gives 10 * 5 * 0.8 + 2 = 42.
                            if (linkedToPurchaseServiceOrder && applGlobal.ActualCosting 
                                && applGlobal.POCostingSource)
                            {
                                serviceCost = totalReceivedQty * unitPrice * 
                                    (1.0M - (tradeDiscPercent / 100)) + linePurcServiceFixedCharge;
                            }
                            else if (linkedToPurchaseServiceOrder && applGlobal.StandardCosting)
                            {
                                // Under standard costing, a service line takes the run cost per
                                // unit and the base charge of the work order operation linked to
                                // this PO line. A line without a service takes the actual cost of
                                // the receiver's inventory transaction.
                                if (purcServiceID.Length > 0)
                                {
                                    statement = "select RUN_COST_PER_UNIT, SERVICE_BASE_CHG " +
                                        @" from VMFG.OPERATION AS O, VMFG.DEMAND_SUPPLY_LINK AS L " +
                                        @" where L.SUPPLY_BASE_ID = ? " +
                                        @" and L.SUPPLY_SEQ_NO = ? " +
                                        @" and 'W' = O.WORKORDER_TYPE " +
                                        @" and L.DEMAND_BASE_ID = O.WORKORDER_BASE_ID " +
                                        @" and L.DEMAND_LOT_ID = O.WORKORDER_LOT_ID " +
                                        @" and L.DEMAND_SPLIT_ID = O.WORKORDER_SPLIT_ID " +
                                        @" and L.DEMAND_SUB_ID = O.WORKORDER_SUB_ID " +
                                        @" and L.DEMAND_SEQ_NO = O.SEQUENCE_NO ";

                                    query.Prepare(statement);
                                    query.Parameters[0] = purcOrderID;
                                    query.Parameters[1] = purcOrderLineNo;
                                    query.FillDataSet(dataSet, "SERVICE");
                                    if (dataSet.Tables["SERVICE"].Rows.Count != 0)
                                    {
                                        Bridevel.Data.DataRow serviceRow = (Bridevel.Data.DataRow) dataSet.Tables["SERVICE"].Rows[0];
                                        serviceMatPerUnit = serviceRow.ToDecimal("RUN_COST_PER_UNIT");
                                        serviceBaseCharge = serviceRow.ToDecimal("SERVICE_BASE_CHG");

                                        // Example: 10 received at 3.00 per unit with a base charge
                                        // of 5 gives 35.
                                        serviceCost = totalReceivedQty * serviceMatPerUnit + serviceBaseCharge;
                                    }
                                }
                                else
                                {
                                    statement = "select TRANSACTION_ID " +
                                        @" from VMFG.RECEIVER_LINE " +
                                        @" where RECEIVER_ID = ? and PURC_ORDER_LINE_NO = ? ";
                                    query.Prepare(statement);
                                    query.Parameters[0] = receiverID;
                                    query.Parameters[1] = purcOrderLineNo;

                                    query.FillDataSet(dataSet, "MATERIAL");
                                    if (dataSet.Tables["MATERIAL"].Rows.Count != 0)
                                    {
                                        Bridevel.Data.DataRow materialRow = (Bridevel.Data.DataRow) dataSet.Tables["MATERIAL"].Rows[0];
                                        int transactionID = materialRow.ToInt32("TRANSACTION_ID");

                                        statement = "select (ACT_MATERIAL_COST + ACT_LABOR_COST + ACT_BURDEN_COST + ACT_SERVICE_COST) AS COST " +
                                            @" from VMFG.INVENTORY_TRANS where TRANSACTION_ID = ?";

                                        query.Prepare(statement);
                                        query.Parameters[0] = transactionID;
                                        query.FillDataSet(dataSet, "INVENTORY");

                                        if (dataSet.Tables["INVENTORY"].Rows.Count != 0)
                                        {
                                            Bridevel.Data.DataRow inventoryRow = (Bridevel.Data.DataRow) dataSet.Tables["INVENTORY"].Rows[0];
                                            serviceCost = inventoryRow.ToDecimal("COST");
                                        }
                                        // A negative received quantity makes the transaction cost
                                        // negative as well.
                                        if (totalReceivedQty < 0)
                                        {
                                            serviceCost *= -1;
                                        }
                                    }
                                }
                            }
                        }

                        // When the linked cost differs from the invoiced amount, the difference is
                        // debited to the PO variance account and the line continues at the cost.
                        // Example: an amount of 45 against a cost of 42 debits 3 to variance and
                        // leaves 42. An amount of 40 gives -2, which FindOrAdd stores as a credit
                        // of 2.
                        if (!receiverLandedCost && linkedToPurchaseServiceOrder && serviceCost != 0)
                        {
                            decimal amountDiff = lineAmount - serviceCost;
                            if (amountDiff != 0.0M)
                            {
                                FindOrAdd(payableDist, glInterface.POVarianceAcctID,
                                    voucherID, currencyID, siteID, "DR", amountDiff, distNumber, amountDiff, out entryNumber);

                                FindOrAdd(finDistDetail, "API", glInterface.POVarianceAcctID, 
                                    sourceID, currencyID, siteID, "DR", amountDiff, distNumber, lineNo, entryNumber);

                                // Each currency other than the voucher's gets the converted
                                // amount: amount times BUY_RATE times CONVERSION_FACTOR, rounded
                                // to its digits. That amount is added to the currency's running
                                // debit total and to its own distribution and detail rows.
                                // Example: 3 at rate 0.9 and factor 1, with 2 digits, gives 2.70.
                                foreach (DataRow rateRow in ((DataTable) currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyID))
                                {
                                    int currencyScale = rateRow.ToInt32("CURR_DIGITS");
                                    string calcCurrencyID = rateRow.ToString("CURRENCY_ID");
                                    decimal buyRate = rateRow.ToDecimal("BUY_RATE");
                                    decimal rateConv = rateRow.ToDecimal("CONVERSION_FACTOR");

                                    decimal calcAmount = MathExtensions.DecimalRound(amountDiff * buyRate * rateConv, currencyScale);

                                    // Accumulate the debits for balance out later
                                    if (accumulatedDebits.ContainsKey(calcCurrencyID))
                                    {
                                        decimal creditTmp = (decimal) accumulatedDebits[calcCurrencyID];
                                        creditTmp = creditTmp + calcAmount;
                                        accumulatedDebits[calcCurrencyID] = creditTmp;
                                    }
                                    else
                                    {
                                        accumulatedDebits.Add(calcCurrencyID, calcAmount);
                                    }

                                    FindOrAdd(payableDist, glInterface.POVarianceAcctID,
                                        voucherID, calcCurrencyID, siteID, "DR", calcAmount, distNumber, amountDiff, out entryNumber);

                                    FindOrAdd(finDistDetail, "API", glInterface.POVarianceAcctID,
                                        sourceID, calcCurrencyID, siteID, "DR", calcAmount, distNumber, lineNo, entryNumber);
                                }

                                // The rest of this line is posted at the cost, not at the invoiced
                                // amount.
                                lineAmount = serviceCost;
                            }
                        }

                        // With AP costing and a negative received quantity, the cost is recomputed
                        // as for a return. The gap to the line amount goes to the PO line's
                        // expense account, or to the PO return expense account when that is empty.
                        if (applGlobal.APCostingSource && linkedToPurchaseServiceOrder && totalReceivedQty < 0)
                        {
                            string returnAccountID;
                            decimal amountDiff;
                            if (purcServiceID.Length > 0)
                            {
                                statement = "select RUN_COST_PER_UNIT, SERVICE_BASE_CHG " +
                                   @" from VMFG.OPERATION AS O, VMFG.DEMAND_SUPPLY_LINK AS L " +
                                   @" where L.SUPPLY_BASE_ID = ? " +
                                   @" and L.SUPPLY_SEQ_NO = ? " +
                                   @" and 'W' = O.WORKORDER_TYPE " +
                                   @" and L.DEMAND_BASE_ID = O.WORKORDER_BASE_ID " +
                                   @" and L.DEMAND_LOT_ID = O.WORKORDER_LOT_ID " +
                                   @" and L.DEMAND_SPLIT_ID = O.WORKORDER_SPLIT_ID " +
                                   @" and L.DEMAND_SUB_ID = O.WORKORDER_SUB_ID " +
                                   @" and L.DEMAND_SEQ_NO = O.SEQUENCE_NO ";
                                query.Prepare(statement);
                                query.Parameters[0] = purcOrderID;
                                query.Parameters[1] = purcOrderLineNo;
                                query.FillDataSet(dataSet, "SERVICE");
                                if (dataSet.Tables["SERVICE"].Rows.Count != 0)
                                {
                                    Bridevel.Data.DataRow serviceRow = (Bridevel.Data.DataRow) dataSet.Tables["SERVICE"].Rows[0];
                                    serviceMatPerUnit = serviceRow.ToDecimal("RUN_COST_PER_UNIT");
                                    serviceBaseCharge = serviceRow.ToDecimal("SERVICE_BASE_CHG");

                                    serviceCost = totalReceivedQty * serviceMatPerUnit + serviceBaseCharge;
                                }
                            }
                            else
                            {
                                statement = "select TRANSACTION_ID " +
                                    @" from VMFG.RECEIVER_LINE " +
                                    @" where RECEIVER_ID = ? and PURC_ORDER_LINE_NO = ? ";

                                query.Prepare(statement);
                                query.Parameters[0] = receiverID;
                                query.Parameters[1] = purcOrderLineNo;
                                query.FillDataSet(dataSet, "MATERIAL");
                                if ((dataSet.Tables["MATERIAL"].Rows.Count != 0))
                                {
                                    Bridevel.Data.DataRow materialRow = (Bridevel.Data.DataRow) dataSet.Tables["MATERIAL"].Rows[0];
                                    int transactionID = materialRow.ToInt32("TRANSACTION_ID");

                                    statement = "select (ACT_MATERIAL_COST +ACT_LABOR_COST + ACT_BURDEN_COST + ACT_SERVICE_COST) AS COST " +
                                        @" from VMFG.INVENTORY_TRANS where TRANSACTION_ID = ?";

                                    query.Prepare(statement);
                                    query.Parameters[0] = transactionID;
                                    query.FillDataSet(dataSet, "INVENTORY_TRANS");

                                    if (dataSet.Tables["INVENTORY_TRANS"].Rows.Count != 0)
                                    {
                                        Bridevel.Data.DataRow inventoryTransRow = (Bridevel.Data.DataRow) dataSet.Tables["INVENTORY_TRANS"].Rows[0];
                                        serviceCost = inventoryTransRow.ToDecimal("COST");
                                        // Here the transaction cost is negated without a further
                                        // test, since this branch runs only for negative
                                        // quantities.
                                        serviceCost *= -1;
                                    }
                                }
                            }

                            returnAccountID = purcServiceGLExpAcct;
                            if (returnAccountID.Length == 0)
                            {
                                returnAccountID = glInterface.POReturnExpAcctID;
                            }

                            // The converted amounts for this difference follow the same rule as
                            // the variance above, and the line then continues at the recomputed
                            // cost.
                            amountDiff = lineAmount - serviceCost;
                            if (amountDiff != 0)
                            {
                                FindOrAdd(payableDist, returnAccountID, voucherID,
                                    currencyID, siteID, "DR", amountDiff, 
                                    distNumber, amountDiff, out entryNumber);

                                FindOrAdd(finDistDetail, "API", returnAccountID,
                                    sourceID, currencyID, siteID, "DR", amountDiff,
                                    distNumber, lineNo, entryNumber);

                                foreach (DataRow rateRow in ((DataTable) currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyID))
                                {
                                    int currencyScale = rateRow.ToInt32("CURR_DIGITS");
                                    string calcCurrencyID = rateRow.ToString("CURRENCY_ID");
                                    decimal buyRate = rateRow.ToDecimal("BUY_RATE");
                                    decimal rateConv = rateRow.ToDecimal("CONVERSION_FACTOR");

                                    decimal calcAmount = MathExtensions.DecimalRound(amountDiff * buyRate * rateConv, currencyScale);
                                    
                                    if (accumulatedDebits.ContainsKey(calcCurrencyID))
                                    {
                                        decimal creditTmp = (decimal) accumulatedDebits[calcCurrencyID];
                                        creditTmp += calcAmount;
                                        accumulatedDebits[calcCurrencyID] = creditTmp;
                                    }
                                    else
                                    {
                                        accumulatedDebits.Add(calcCurrencyID, calcAmount);
                                    }

                                    FindOrAdd(payableDist, returnAccountID,
                                        voucherID, calcCurrencyID, siteID, "DR", calcAmount,
                                        distNumber, amountDiff, out entryNumber);

                                    FindOrAdd(finDistDetail, "API", returnAccountID,
                                        sourceID, calcCurrencyID, siteID, "DR", calcAmount,
                                        distNumber, lineNo, entryNumber);
                                }

                                lineAmount = serviceCost;
                            }
                        }

                        /*
                         * Debit the appropriate GL accounts:
                        If receiver is linked 
                            debit PO Accrual account (Line GL_ACCOUNT_ID)
                            credit invoice amount 
                            difference between the accrual amount and the invoice amount is 
                                posted as corp PO Variance or the PO Return Variance.
                                This amount is just the receiving cost and 
                                        does not include the service cost
                        If Landed Cost
                            debit the entered account
                            credit invoice amount 
                        If Return 
                            debit receiver inventory account
                            credit the invoice amount 
                            Debit PO Accrual Acct
                            credit receiving cost
                            difference between the receiving cost and the invoice cost is 
                                posted as either a PO Variance or a PO Return Variance
                        */

                        string postAccountID = "";
                        // A linked line debits the PO accrual account; any other line debits its
                        // own GL account.
                        if (linkedToPurchaseServiceOrder)
                        {
                            postAccountID = glInterface.POAccrualAcctID;
                        }
                        else
                        {
                            postAccountID = glAccountID;
                        }
                        
                        // The voucher-currency debit is posted first, then one converted debit for
                        // each other currency.
                        FindOrAdd(payableDist, postAccountID, voucherID, currencyID, siteID, 
                            "DR", lineAmount, distNumber, lineAmount, out entryNumber);
                        
                        FindOrAdd(finDistDetail, "API", postAccountID, sourceID, 
                            currencyID, siteID, "DR", lineAmount, distNumber, lineNo, entryNumber);
                        
                        foreach (DataRow rateRow in ((DataTable) currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyID))
                        {
                            int currencyScale = rateRow.ToInt32("CURR_DIGITS");
                            string calcCurrencyID = rateRow.ToString("CURRENCY_ID");
                            decimal buyRate = rateRow.ToDecimal("BUY_RATE");
                            decimal rateConv = rateRow.ToDecimal("CONVERSION_FACTOR");

                            decimal calcAmount = MathExtensions.DecimalRound(lineAmount * buyRate * rateConv, currencyScale);

                            if (accumulatedDebits.ContainsKey(calcCurrencyID))
                            {
                                decimal creditTmp = (decimal) accumulatedDebits[calcCurrencyID];
                                creditTmp = creditTmp + calcAmount;
                                accumulatedDebits[calcCurrencyID] = creditTmp;
                            }
                            else
                            {
                                accumulatedDebits.Add(calcCurrencyID, calcAmount);
                            }
                            
                            FindOrAdd(payableDist, postAccountID, voucherID,
                                calcCurrencyID, siteID, "DR", calcAmount, 
                                distNumber, lineAmount, out entryNumber);

                            FindOrAdd(finDistDetail, "API", postAccountID, sourceID,
                                calcCurrencyID, siteID, "DR", calcAmount,
                                distNumber, lineNo, entryNumber);
                        }


                        // This applies to a linked line whose GL account is not the accrual
                        // account. With no expense account on the PO line, the variable is set to
                        // the inventory material account and no entries are added here. With an
                        // expense account, the line's GL account is debited and the expense
                        // account credited for the same amount, in every currency.
                        if (linkedToPurchaseServiceOrder && (!glAccountID.Equals(glInterface.POAccrualAcctID)))
                        {
                            // when receiver linked debit account credit PO Accrual account
                            if (purcServiceGLExpAcct.Length == 0)
                            {
                                purcServiceGLExpAcct = glInterface.InvMaterialAcctID;
                            }
                            else
                            {
                                // debit PO accrual credit the service gl account
                                FindOrAdd(payableDist, glAccountID, voucherID,
                                    currencyID, siteID, "DR", lineAmount, distNumber,
                                    lineAmount, out entryNumber);

                                FindOrAdd(finDistDetail, "API", glAccountID, sourceID,
                                    currencyID, siteID, "DR", lineAmount, 
                                    distNumber, lineNo, entryNumber);

                                foreach (DataRow rateRow in ((DataTable) currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyID))
                                {
                                    int currencyScale = rateRow.ToInt32("CURR_DIGITS");
                                    string calcCurrencyID = rateRow.ToString("CURRENCY_ID");
                                    decimal buyRate = rateRow.ToDecimal("BUY_RATE");
                                    decimal rateConv = rateRow.ToDecimal("CONVERSION_FACTOR");

                                    decimal calcAmount = MathExtensions.DecimalRound(lineAmount * buyRate * rateConv, currencyScale);

                                    if (accumulatedDebits.ContainsKey(calcCurrencyID))
                                    {
                                        decimal creditTmp = (decimal) accumulatedDebits[calcCurrencyID];
                                        creditTmp = creditTmp + calcAmount;
                                        accumulatedDebits[calcCurrencyID] = creditTmp;
                                    }
                                    else
                                    {
                                        accumulatedDebits.Add(calcCurrencyID, calcAmount);
                                    }
                                    
                                    FindOrAdd(payableDist, glAccountID, voucherID,
                                        calcCurrencyID, siteID, "DR", calcAmount,
                                        distNumber, lineAmount, out entryNumber);

                                    FindOrAdd(finDistDetail, "API", glAccountID,
                                        sourceID, calcCurrencyID,
                                        siteID, "DR", calcAmount,
                                        distNumber, lineNo, entryNumber);
                                }

                                // credit service purch exp account to transfer receiving
                                // cost ingl account to summary account
                                FindOrAdd(payableDist, purcServiceGLExpAcct, voucherID,
                                    currencyID, siteID, "CR", lineAmount,
                                    distNumber, lineAmount, out entryNumber);

                                FindOrAdd(finDistDetail, "API", purcServiceGLExpAcct,
                                    sourceID, currencyID, siteID, "CR", lineAmount,
                                    distNumber, lineNo, entryNumber);

                                foreach (DataRow rateRow in ((DataTable) currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyID))
                                {
                                    int currencyScale = rateRow.ToInt32("CURR_DIGITS");
                                    string calcCurrencyID = rateRow.ToString("CURRENCY_ID");
                                    decimal buyRate = rateRow.ToDecimal("BUY_RATE");
                                    decimal rateConv = rateRow.ToDecimal("CONVERSION_FACTOR");

                                    decimal calcAmount = MathExtensions.DecimalRound(lineAmount * buyRate * rateConv, currencyScale);

                                    // These converted credits go to the credit totals, matching
                                    // the converted debits added just above.
                                    if (accumulatedCredits.ContainsKey(calcCurrencyID))
                                    {
                                        decimal creditTmp = (decimal) accumulatedCredits[calcCurrencyID];
                                        creditTmp += calcAmount;
                                        accumulatedCredits[calcCurrencyID] = creditTmp;
                                    }
                                    else
                                    {
                                        accumulatedCredits.Add(calcCurrencyID, calcAmount);
                                    }
                                    
                                    FindOrAdd(payableDist, purcServiceGLExpAcct,
                                        voucherID, calcCurrencyID, siteID,
                                        "CR", calcAmount, distNumber, lineAmount, out entryNumber);

                                    FindOrAdd(finDistDetail, "API", purcServiceGLExpAcct,
                                        sourceID, calcCurrencyID, siteID, "CR", calcAmount,
                                        distNumber, lineNo, entryNumber);
                                }
                            }
                        }

                        // VAT is split. The VAT account is debited with the VAT less the
                        // recoverable part, and the recoverable account with that part. Example:
                        // VAT of 20 with 15 recoverable debits 5 and 15. An empty account on the
                        // line falls back to the site's interface account.
                        if (vatAmount != 0)
                        {
                            postAccountID = vatAcctID;
                            if (postAccountID.Length == 0)
                            {
                                postAccountID = glInterface.PayableVatAcctID;
                            }

                            decimal vatDebitAmt = vatAmount - vatRcvAmount;

                            FindOrAdd(payableDist, postAccountID,
                                voucherID, currencyID, siteID, "DR", 
                                vatDebitAmt, distNumber, vatDebitAmt, out entryNumber);

                            FindOrAdd(finDistDetail, "API", postAccountID,
                                sourceID, currencyID, siteID, "DR", vatDebitAmt,
                                distNumber, lineNo, entryNumber);

                            foreach (DataRow rateRow in ((DataTable) currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyID))
                            {
                                int currencyScale = rateRow.ToInt32("CURR_DIGITS");
                                string calcCurrencyID = rateRow.ToString("CURRENCY_ID");
                                decimal buyRate = rateRow.ToDecimal("BUY_RATE");
                                decimal rateConv = rateRow.ToDecimal("CONVERSION_FACTOR");

                                decimal calcAmount = MathExtensions.DecimalRound(vatDebitAmt * buyRate * rateConv, currencyScale);

                                if (accumulatedDebits.ContainsKey(calcCurrencyID))
                                {
                                    decimal creditTmp = (decimal) accumulatedDebits[calcCurrencyID];
                                    creditTmp += calcAmount;
                                    accumulatedDebits[calcCurrencyID] = creditTmp;
                                }
                                else
                                {
                                    accumulatedDebits.Add(calcCurrencyID, calcAmount);
                                }

                                FindOrAdd(payableDist, postAccountID,
                                    voucherID, calcCurrencyID, siteID, "DR", calcAmount,
                                    distNumber, vatDebitAmt, out entryNumber);

                                FindOrAdd(finDistDetail, "API", postAccountID,
                                    sourceID, calcCurrencyID, siteID, "DR", calcAmount,
                                    distNumber, lineNo, entryNumber);
                            }

                            // The recoverable debit is posted only when it is nonzero, and only
                            // inside the nonzero VAT branch.
                            if (vatRcvAmount != 0)
                            {
                                postAccountID = vatRcvAcctID;
                                if (postAccountID.Length == 0)
                                {
                                    postAccountID = glInterface.PayableVatRcvAcctID;
                                }

                                FindOrAdd(payableDist, postAccountID,
                                    voucherID, currencyID, siteID, "DR", vatRcvAmount,
                                    distNumber, vatRcvAmount, out entryNumber);

                                FindOrAdd(finDistDetail, "API", postAccountID,
                                    sourceID, currencyID, siteID, "DR", vatRcvAmount,
                                    distNumber, lineNo, entryNumber);

                                foreach (DataRow rateRow in ((DataTable) currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyID))
                                {
                                    int currencyScale = rateRow.ToInt32("CURR_DIGITS");
                                    string calcCurrencyID = rateRow.ToString("CURRENCY_ID");
                                    decimal buyRate = rateRow.ToDecimal("BUY_RATE");
                                    decimal rateConv = rateRow.ToDecimal("CONVERSION_FACTOR");

                                    decimal calcAmount = MathExtensions.DecimalRound(vatRcvAmount * buyRate * rateConv, currencyScale);

                                    if (accumulatedDebits.ContainsKey(calcCurrencyID))
                                    {
                                        decimal creditTmp = (decimal) accumulatedDebits[calcCurrencyID];
                                        creditTmp += calcAmount;
                                        accumulatedDebits[calcCurrencyID] = creditTmp;
                                    }
                                    else
                                    {
                                        accumulatedDebits.Add(calcCurrencyID, calcAmount);
                                    }
                                    
                                    FindOrAdd(payableDist, postAccountID,
                                        voucherID, calcCurrencyID, siteID, "DR", calcAmount,
                                        distNumber, vatRcvAmount, out entryNumber);

                                    FindOrAdd(finDistDetail, "API", postAccountID,
                                        sourceID, calcCurrencyID, siteID, 
                                        "DR", calcAmount,
                                        distNumber, lineNo, entryNumber);
                                }
                            }
                        }

                        // Duty is debited to the line's duty account, or to the interface duty
                        // account, and converted like the other debits.
                        if (dutyAmount != 0)
                        {
                            postAccountID = dutyAcctID;
                            if (postAccountID.Length == 0)
                            {
                                postAccountID = glInterface.PayableDutyAcctID;
                            }

                            FindOrAdd(payableDist, postAccountID,
                                voucherID, currencyID, siteID, "DR", dutyAmount,
                                distNumber, dutyAmount, out entryNumber);

                            FindOrAdd(finDistDetail, "API", postAccountID,
                                sourceID, currencyID, siteID, "DR", dutyAmount,
                                distNumber, lineNo, entryNumber);

                            foreach (DataRow rateRow in ((DataTable) currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyID))
                            {
                                string calcCurrencyID = rateRow.ToString("CURRENCY_ID");
                                decimal buyRate = rateRow.ToDecimal("BUY_RATE");
                                int currencyScale = rateRow.ToInt32("CURR_DIGITS");
                                decimal rateConv = rateRow.ToDecimal("CONVERSION_FACTOR");

                                decimal calcAmount = MathExtensions.DecimalRound(dutyAmount * buyRate * rateConv, currencyScale);

                                // Accumulate the debits for balance out later
                                if (accumulatedDebits.ContainsKey(calcCurrencyID))
                                {
                                    decimal creditTmp = (decimal) accumulatedDebits[calcCurrencyID];
                                    creditTmp += calcAmount;
                                    accumulatedDebits[calcCurrencyID] = creditTmp;
                                }
                                else
                                {
                                    accumulatedDebits.Add(calcCurrencyID, calcAmount);
                                }

                                FindOrAdd(payableDist, postAccountID,
                                    voucherID, calcCurrencyID, siteID, "DR", calcAmount,
                                    distNumber, dutyAmount, out entryNumber);

                                FindOrAdd(finDistDetail, "API", postAccountID,
                                    sourceID, calcCurrencyID, siteID, "DR", calcAmount,
                                    distNumber, lineNo, entryNumber);
                            }
                        }
                    }
                }

                // ----------------------------------------------------------------
                // Process the header credit
                // ----------------------------------------------------------------
                FindOrAdd(payableDist, dataRow.ToString("PAYB_GL_ACCT_ID"), voucherID,
                    currencyID, siteID, "CR", totalAmount, distNumber, 
                    totalAmount, out entryNumber);

                // The header credit goes to the payable GL account for TOTAL_AMOUNT. Its detail
                // rows use source line -1, since they belong to no line.
                FindOrAdd(finDistDetail, "API", dataRow.ToString("PAYB_GL_ACCT_ID"), 
                    sourceID, currencyID, siteID, "CR",
                    totalAmount, distNumber, -1, entryNumber);

                // Converted header credits feed the credit totals that the balancing step compares
                // with the debits.
                foreach (DataRow rateRow in ((DataTable) currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyID))
                {
                    int currencyScale = rateRow.ToInt32("CURR_DIGITS");
                    string calcCurrencyID = rateRow.ToString("CURRENCY_ID");
                    decimal buyRate = rateRow.ToDecimal("BUY_RATE");
                    decimal rateConv = rateRow.ToDecimal("CONVERSION_FACTOR");

                    decimal calcAmount = MathExtensions.DecimalRound(totalAmount * buyRate * rateConv, currencyScale);

                    if (accumulatedCredits.ContainsKey(calcCurrencyID))
                    {
                        decimal creditTmp = (decimal) accumulatedCredits[calcCurrencyID];
                        creditTmp += calcAmount;
                        accumulatedCredits[calcCurrencyID] = creditTmp;
                    }
                    else
                    {
                        accumulatedCredits.Add(calcCurrencyID, calcAmount);
                    }

                    FindOrAdd(payableDist, dataRow.ToString("PAYB_GL_ACCT_ID"),
                        voucherID, calcCurrencyID, siteID, "CR", calcAmount, 
                        distNumber, totalAmount, out entryNumber);

                    FindOrAdd(finDistDetail, "API", dataRow.ToString("PAYB_GL_ACCT_ID"),
                        sourceID, calcCurrencyID, siteID, "CR", calcAmount,
                        distNumber, -1, entryNumber);
                }

                // ----------------------------------------------------------------
                // Offset the distributions already posted
                // ----------------------------------------------------------------
                statement = @"select AMOUNT, AMOUNT_TYPE, GL_ACCOUNT_ID, " + this.siteEntityColName +
                    @", NATIVE_AMOUNT, CURRENCY_ID from VMFG.PAYABLE_DIST " +
                    @" where VOUCHER_ID = ? and POSTING_STATUS = 'P' " +
                    " order by VOUCHER_ID, DIST_NO, ENTRY_NO ";
                // Posted distributions of this voucher are reversed into the new distribution.
                // Each amount is negated and added under its original account, site, currency and
                // type, and FindOrAdd turns the negative into the opposite type. Example: a posted
                // DR of 90 becomes a CR of 90.
                query.CloseReader();
                query.Prepare(statement);
                query.Parameters[0] = dataRow["VOUCHER_ID"];
                query.FillDataSet(dataSet, "PAYABLE_DIST2");

                foreach (DataRow payableRow in dataSet.Tables["PAYABLE_DIST2"].Rows)
                {
                    decimal amount = payableRow.ToDecimal("AMOUNT");
                    amount *= -1;
                    string amountType = payableRow.ToString("AMOUNT_TYPE");
                    string glAccountID = payableRow.ToString("GL_ACCOUNT_ID");
                    string siteIDLocal = payableRow.ToString(this.siteEntityColName);
                    string currencyIDLocal = payableRow.ToString("CURRENCY_ID");

                    FindOrAdd(payableDist, glAccountID, voucherID,
                        currencyIDLocal, siteIDLocal, amountType, amount,
                        distNumber, amount, out entryNumber);

                    // Converted reversals change the running total of the posted row's own type. A
                    // negated posted debit of 90 at rate 1 lowers the debit total by 90.
                    foreach (DataRow rateRow in ((DataTable) currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyID))
                    {
                        int currencyScale = rateRow.ToInt32("CURR_DIGITS");
                        string calcCurrencyID = rateRow.ToString("CURRENCY_ID");
                        decimal buyRate = rateRow.ToDecimal("BUY_RATE");
                        decimal rateConv = rateRow.ToDecimal("CONVERSION_FACTOR");

                        decimal calcAmount = MathExtensions.DecimalRound(amount * buyRate * rateConv, currencyScale);

                        if (amountType == "DR")
                        {
                            if (accumulatedDebits.ContainsKey(calcCurrencyID))
                            {
                                decimal debitTmp = (decimal) accumulatedDebits[calcCurrencyID];
                                debitTmp += calcAmount;
                                accumulatedDebits[calcCurrencyID] = debitTmp;
                            }
                            else
                            {
                                accumulatedDebits.Add(calcCurrencyID, calcAmount);
                            }
                        }

                        if (amountType == "CR")
                        {
                            if (accumulatedCredits.ContainsKey(calcCurrencyID))
                            {
                                decimal creditTmp = (decimal) accumulatedCredits[calcCurrencyID];
                                creditTmp += calcAmount;
                                accumulatedCredits[calcCurrencyID] = creditTmp;
                            }
                            else
                            {
                                accumulatedCredits.Add(calcCurrencyID, calcAmount);
                            }
                        }

                        FindOrAdd(payableDist, glAccountID,
                            voucherID, calcCurrencyID, siteIDLocal, amountType, calcAmount,
                            distNumber, amount, out entryNumber);
                    }
                }

                // Stored detail rows of this source in the voucher currency are reversed the same
                // way. The other currencies are recomputed from the negated amount instead of
                // being read.
                query.Prepare(@"select PROCESS_TYPE, SOURCE_ID, SOURCE_LINE_NO, SOURCE_DIST_NO, SOURCE_ENTRY_NO, " +
                    @" AMOUNT_TYPE, GL_ACCOUNT_ID, CURRENCY_ID, SITE_ID, AMOUNT from VMFG.FIN_DIST_DETAIL " +
                    @" where PROCESS_TYPE = 'API' and SOURCE_ID = ? and CURRENCY_ID = ? " +
                    @"  order by SOURCE_LINE_NO ");
                query.Parameters[0] = sourceID;
                query.Parameters[1] = currencyID;
                query.Execute();
                while (query.Read())
                {
                    // Negating the stored amount mirrors the distribution reversal above;
                    // FindOrAdd will flip the negative into the opposite type.
                    decimal amount = DataRow.ConvertToDecimal(query["AMOUNT"]);
                    amount *= -1;

                    string amountType = DataRow.ConvertToString(query["AMOUNT_TYPE"]);
                    string glAccountID = DataRow.ConvertToString(query["GL_ACCOUNT_ID"]);
                    string siteIDLocal = DataRow.ConvertToString(query["SITE_ID"]);
                    string currencyIDLocal = DataRow.ConvertToString(query["CURRENCY_ID"]);
                    // Each reversed row goes into the new distribution, under the entry number of
                    // the matching reversed voucher distribution entry.
                    int sourceLineNo = DataRow.ConvertToInt32(query["SOURCE_LINE_NO"]);
                    entryNumber = FindEntryNumber(voucherID, glAccountID, currencyIDLocal, siteIDLocal, amountType, amount);

                    FindOrAdd(finDistDetail, "API", glAccountID, sourceID,
                        currencyIDLocal, siteIDLocal, amountType, amount, distNumber, 
                        sourceLineNo, entryNumber);

                    foreach (DataRow rateRow in ((DataTable) currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyID))
                    {
                        int currencyScale = rateRow.ToInt32("CURR_DIGITS");
                        string calcCurrencyID = rateRow.ToString("CURRENCY_ID");
                        decimal buyRate = rateRow.ToDecimal("BUY_RATE");
                        decimal rateConv = rateRow.ToDecimal("CONVERSION_FACTOR");

                        decimal calcAmount = MathExtensions.DecimalRound(amount * buyRate * rateConv, currencyScale);

                        FindOrAdd(finDistDetail, "API", glAccountID, sourceID,
                            calcCurrencyID, siteIDLocal, amountType, calcAmount,
                            distNumber, sourceLineNo, entryNumber);
                    }
                }//while

                //-------------------------------------------------------------
                //At this point, we will make corrections to correct any balance
                //issue resulting from the multi-currency conversions
                Hashtable creditClone = CloneHash(accumulatedCredits);

                // Make adjustments where necessary
                foreach (DictionaryEntry entry in creditClone)
                {
                    // Each currency that has credits is compared with its debits as summed so far.
                    string calcCurrencyID = entry.Key.ToString();
                    decimal creditTmp = (decimal) entry.Value;
                    // This key is present when the payable has at least one line, because
                    // every line adds its debit for each tracked currency. If no debit was
                    // added for a currency, its debit total starts at zero.
                    if (!accumulatedDebits.ContainsKey(calcCurrencyID))
                    {
                        accumulatedDebits.Add(calcCurrencyID, 0.0M);
                    }

                    decimal debitTmp = (decimal) accumulatedDebits[calcCurrencyID];

                    // A mismatch from rounding is settled on the entity's rounding account for
                    // that currency. Example: credits of 100.01 and debits of 100.00 add a debit
                    // of 0.01; credits of 99.99 add a credit of 0.01. An empty RND_ACCT_ID throws
                    // PayablesCurrencyRoundingAccountNotFound.
                    if (creditTmp != debitTmp)
                    {
                        using (Currency currency = new Currency(databaseInstanceName))
                        {
                            currency.Load(calcCurrencyID);
                            // Only the CURRENCY_ENTITY row for the header's entity is used. With
                            // no such row, no adjustment is made and the final check below rejects
                            // the currency.
                            foreach (Bridevel.Data.DataRow currencyEntity in currency.Tables["CURRENCY_ENTITY"].Rows)
                            {
                                if (currencyEntity.ToString("ENTITY_ID") == entityID)
                                {
                                    string roundAccountID = currencyEntity.ToString("RND_ACCT_ID");
                                    if (roundAccountID.Length > 0)
                                    {
                                        if (creditTmp > debitTmp)
                                        {
                                            // Add a debit to balance it out
                                            FindOrAdd(payableDist, roundAccountID, voucherID,
                                                calcCurrencyID, siteID, "DR", creditTmp - debitTmp,
                                                distNumber, 0, out entryNumber);

                                            FindOrAdd(finDistDetail, "API", roundAccountID, sourceID,
                                                calcCurrencyID, siteID, "DR", creditTmp - debitTmp,
                                                distNumber, -1, entryNumber);

                                            // The running totals are updated so the final check
                                            // sees the balanced figures.
                                            decimal debitTmp1 = (decimal) accumulatedDebits[calcCurrencyID];
                                            debitTmp1 += creditTmp - debitTmp;
                                            accumulatedDebits[calcCurrencyID] = debitTmp1;
                                        }
                                        else
                                        {
                                            // Add a credit to balance it out
                                            FindOrAdd(payableDist, roundAccountID, voucherID,
                                                calcCurrencyID, siteID, "CR", debitTmp - creditTmp,
                                                distNumber, 0, out entryNumber);

                                            FindOrAdd(finDistDetail, "API", roundAccountID, sourceID,
                                                calcCurrencyID, siteID, "CR", debitTmp - creditTmp,
                                                distNumber, -1, entryNumber);

                                            decimal creditTmp1 = (decimal) accumulatedCredits[calcCurrencyID];
                                            creditTmp1 += debitTmp - creditTmp;
                                            accumulatedCredits[calcCurrencyID] = creditTmp1;
                                        }
                                    }
                                    else
                                    {
                                        throw new UserException(this, "PayablesCurrencyRoundingAccountNotFound", 
                                            entityID, calcCurrencyID);
                                    }
                                }
                            }
                        }
                    }
                }

                // Every credit key now also has a debit key, added above if it was missing, so the
                // cast never meets a missing entry. Any remaining difference throws
                // PayablesDistributionOutOfBalance, naming the currency.
                foreach (DictionaryEntry entry in accumulatedCredits)
                {
                    string calcCurrencyID = entry.Key.ToString();
                    decimal creditTmp = (decimal) entry.Value;
                    decimal debitTmp = (decimal) accumulatedDebits[calcCurrencyID];
                    if (creditTmp != debitTmp)
                    {
                        throw new UserException(this, "PayablesDistributionOutOfBalance", calcCurrencyID);
                    }
                }
            }
            finally
            {
                dataSet.Dispose();
                query.Dispose();
            }
        }
        
        /// <summary>
        /// Adds an amount to the voucher distribution row with the same voucher, account, type,
        /// currency and site, or creates a row under distNo when none matches, and returns that
        /// row's ENTRY_NO. Negative amounts switch type first: a CR of -25 with native -25 is
        /// stored as a DR of 25 with native 25.
        /// </summary>
        private void FindOrAdd(_PayableDist payableDist, string accountID, string voucherID, string currencyID, 
            string entitySiteID, string type, decimal amount, int distNo, decimal nativeAmount, out int entryNumber)
        {
            bool bFound = false;
            entryNumber = 0;

            if (type == "CR" && amount < 0)
            {
                type = "DR";
                amount = amount * -1.0M;
                nativeAmount = nativeAmount * -1.0M;
            }
            else if (type == "DR" && amount < 0)
            {
                type = "CR";
                amount = amount * -1.0M;
                nativeAmount = nativeAmount * -1.0M;
            }

            // Rows are scanned in entry order and the first match gets the amount. Matching
            // ignores the distribution number.
            foreach(DataRow existingRow in payableDist.Tables[0].Select(null, "ENTRY_NO ASC"))
            {
                string glAcctID = existingRow.ToString("GL_ACCT_ID");
                string rowType = existingRow.ToString("TYPE");
                string rowCurrencyID = existingRow.ToString("CURRENCY_ID");
                string rowSiteID = existingRow.ToString(this.siteEntityColName);

                if (existingRow.ToString("VOUCHER_ID").Equals(voucherID) && 
                    glAcctID.Equals(accountID) && rowType.Equals(type) && 
                    rowCurrencyID.Equals(currencyID) && rowSiteID.Equals(entitySiteID))
                {
                    decimal rowAmount = existingRow.ToDecimal("AMOUNT");
                    rowAmount += amount;
                    existingRow["AMOUNT"] = rowAmount;
                    // Only credit rows accumulate NATIVE_AMOUNT; merging a debit changes AMOUNT
                    // alone.
                    if (type == "CR")
                    {
                        decimal nativeRowAmount = existingRow.ToDecimal("NATIVE_AMOUNT");
                        nativeRowAmount += nativeAmount;
                        existingRow["NATIVE_AMOUNT"] = nativeRowAmount;
                    }

                    bFound = true;
                    entryNumber = existingRow.ToInt32("ENTRY_NO");
                    break;
                }
            }

            if (!bFound)
            {
                // The ENTRY_NO read back below is whatever NewInputRow gave the new row. New debit
                // rows start with a NATIVE_AMOUNT of zero.
                DataRow dataRow = payableDist.NewInputRow(voucherID, distNo);
                dataRow["GL_ACCT_ID"] = accountID;
                dataRow[this.siteEntityColName] = entitySiteID;
                dataRow["CURRENCY_ID"] = currencyID;
                dataRow["TYPE"] = type;
                dataRow["AMOUNT"] = amount;

                if (type == "CR")
                {
                    dataRow["NATIVE_AMOUNT"] = nativeAmount;
                }
                else
                {
                    dataRow["NATIVE_AMOUNT"] = 0.0M;
                }

                entryNumber = dataRow.ToInt32("ENTRY_NO");
            }
        }

        private void FindOrAdd(_FinDistDetail finDistDetail, string processType, string accountID, 
            string sourceID, string currencyID, string siteID, string type, 
            decimal amount, int distNo, int sourceLineNo, int entryNumber)
        {
            bool bFound = false;
            if (type == "CR" && amount < 0)
            {
                type = "DR";
                amount = amount * -1.0M;

            }
            else if (type == "DR" && amount < 0)
            {
                type = "CR";
                amount = amount * -1.0M;
            }


            // Matching ignores the distribution and entry numbers, so an existing row keeps the
            // entry number it was created with.
            foreach (DataRow lineDistRow in finDistDetail.Tables[0].Select(null, "SOURCE_ENTRY_NO ASC"))
            {
                string rowProccessType = lineDistRow.ToString("PROCESS_TYPE");
                string rowSourceID = lineDistRow.ToString("SOURCE_ID");
                int rowSourceLineNo = lineDistRow.ToInt32("SOURCE_LINE_NO");
                string rowCurrencyID = lineDistRow.ToString("CURRENCY_ID");
                string rowSiteID = lineDistRow.ToString("SITE_ID");
                string rowType = lineDistRow.ToString("AMOUNT_TYPE");
                string rowAccountID = lineDistRow.ToString("GL_ACCOUNT_ID");

                if (rowProccessType.Equals(processType) && rowSourceID.Equals(sourceID) 
                    && rowAccountID.Equals(accountID) && rowType.Equals(type) 
                    && rowCurrencyID.Equals(currencyID) && rowSiteID.Equals(siteID) && rowSourceLineNo.Equals(sourceLineNo))
                {
                    decimal rowAmount = lineDistRow.ToDecimal("AMOUNT");
                    rowAmount += amount;
                    lineDistRow["AMOUNT"] = rowAmount;
                    bFound = true;
                    break;
                }
            }

            if (!bFound)
            {
                // NewInputRow gets process type, source, source line, distribution and entry
                // number; the remaining columns are filled here.
                DataRow dataRow = finDistDetail.NewInputRow(processType, sourceID, 
                    sourceLineNo, distNo, entryNumber);
                dataRow["PROCESS_TYPE"] = processType;
                dataRow["GL_ACCOUNT_ID"] = accountID;
                dataRow["SITE_ID"] = siteID;
                dataRow["CURRENCY_ID"] = currencyID;
                dataRow["AMOUNT_TYPE"] = type;
                dataRow["AMOUNT"] = amount;
            }
        }

        /// <summary>
        /// Resolves the receiver for a purchase order line. Receiver values are first taken from
        /// the lookup columns. When the line names neither a receiver nor a receiver line, the
        /// receiver lines of the PO line are read: exactly one match fills RECEIVER_ID and
        /// RECEIVER_LINE_NO on the line, while none or several throw PayablesReceiverIDReqd. A line
        /// that gives only one of the two keeps its value without a search.
        /// </summary>
        private void ValidateReceiver(DataRow dataRow)
        {
            Query query = NewQuery();
            DataSet dataSet = new DataSet();

            try
            {
                // These values come from the RECEIVER_LINE lookup and are replaced when a single
                // receiver line is found below.
                transactionID = dataRow.ToInt32("VMFG:RECEIVER_LINE:TRANSACTION_ID");
                serviceTransID = dataRow.ToInt32("VMFG:RECEIVER_LINE:SERV_TRANS_ID");
                userReceivedQty = dataRow.ToDecimal("VMFG:RECEIVER_LINE:USER_RECEIVED_QTY");

                if (dataRow.IsNull("RECEIVER_ID") && dataRow.IsNull("RECEIVER_LINE_NO"))
                {
                    query.Prepare(@"select RECEIVER_ID, USER_RECEIVED_QTY, INVOICE_ID, INSPECT_QTY, TRANSACTION_ID, SERV_TRANS_ID, LINE_NO " +
                         @" from VMFG.RECEIVER_LINE where PURC_ORDER_ID = ? and PURC_ORDER_LINE_NO = ? ");
                    query.Parameters[0] = dataRow["PURC_ORDER_ID"];
                    query.Parameters[1] = dataRow["PURC_ORDER_LINE_NO"];
                    query.FillDataSet(dataSet, "RECEIVER_LINE");
                    // Example: a PO line received twice returns two rows, and the save stops,
                    // asking for a receiver.
                    if (dataSet.Tables["RECEIVER_LINE"].Rows.Count == 1)
                    {
                        Bridevel.Data.DataRow receiverRow = (Bridevel.Data.DataRow) dataSet.Tables["RECEIVER_LINE"].Rows[0];
                        dataRow["RECEIVER_ID"] = receiverRow["RECEIVER_ID"];
                        dataRow["RECEIVER_LINE_NO"] = receiverRow["LINE_NO"];
                        
                        transactionID = receiverRow.ToInt32("TRANSACTION_ID");
                        serviceTransID = receiverRow.ToInt32("SERV_TRANS_ID");
                        userReceivedQty = receiverRow.ToDecimal("USER_RECEIVED_QTY");
                    }
                    else
                    {
                        throw new UserException(this, "PayablesReceiverIDReqd");
                    }
                }
            }
            finally
            {
                dataSet.Dispose();
                query.Dispose();
            }
        }
    }// End public class SFPayablesDataDocument
}
