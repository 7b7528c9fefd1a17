/*
 * Maintains cash receipts: a header row keyed by customer and check, its applied lines,
 * per-currency totals and the general-ledger distributions each receipt produces. Table shapes are
 * declared once, and defaults and allowed values are set after each load. A save runs in phases:
 * OnBeforeSave creates helper objects and prepared statements, OnSaveRow validates each header and
 * rebuilds its balanced credit and debit entries in memory, and OnAfterSave inserts what was
 * accumulated and writes the currency totals. The phases share state through currencyDataSet,
 * sourceID and the two in-memory distribution objects. OnBeforeSave must therefore run before rows
 * are saved, and LoadCurrencies must fill currencyDataSet before FinalizeCashReceiptDist reads it.
 */
using System;
using System.Collections;

using Bridevel.Data;
using Bridevel.DataLogic;
using Bridevel.Math;
using Bridevel.Vmfg.Shared;

namespace Bridevel.Vmfg.Financials
{
    /// <summary>
    /// Extends DataDocument through its override hooks. Most fields below are created in
    /// OnBeforeSave and then read by the later save steps.
    /// </summary>
    public class CashReceiptsDataDocument: DataDocument
    {
        internal enum Action
        {
            Nothing,
            Insert,
            Update,
            Delete
        }
        /// <summary>
        /// Loaded in OnBeforeAll and loaded again with the first receipt's entity in OnBeforeSave.
        /// LoadCurrencies and FinalizeCashReceipt read its SystemCurrencyID to fill a blank
        /// transaction currency.
        /// </summary>
        ApplGlobal applGlobal;
        /// <summary>
        /// Created once per save and reloaded for each receipt's site in OnSaveRow, so
        /// ReceivablesDiscountAcctID in FinalizeCashReceiptDist matches the site of the receipt
        /// being finalised.
        /// </summary>
        GLInterfaceAccounts glInterface;
        /// <summary>
        /// In-memory distribution rows that FindOrAdd accumulates for every receipt in the save.
        /// SaveCashReceiptDist later filters them per receipt by customer and check and inserts
        /// those with a positive amount.
        /// </summary>
        _CashReceiptDist cashReceiptDist;
        /// <summary>
        /// In-memory detail rows keyed by SOURCE_ID, accumulated the same way through the second
        /// FindOrAdd overload and written by SaveFinDistDetail.
        /// </summary>
        _FinDistDetail finDistDetail;
        /// <summary>
        /// Deletes a receipt's distributions with POSTING_STATUS 'U' before new ones are built. The
        /// updater on the next line deletes detail rows for one process type, source ID and dist
        /// number per execution.
        /// </summary>
        Updater updaterCashReceiptDist;
        Updater updaterFinDistDetail;
        /// <summary>
        /// Insert statement driven by SaveCashReceiptDist; its parameter indexes follow the column
        /// list in the prepared text. The FIN_DIST_DETAIL updater on the next line plays the same
        /// role for SaveFinDistDetail.
        /// </summary>
        Updater updaterCashReceiptDist2;
        Updater updaterFinDistDetail2;
        /// <summary>
        /// Customer ID padded to 15 characters followed by the check ID. FinalizeCashReceiptDist
        /// sets it for the receipt being saved and uses it for every detail lookup, delete and new
        /// row of that receipt.
        /// </summary>
        string sourceID = "";
        /// <summary>
        /// Holds the currencies relevant to one receipt in a single table, refilled by each
        /// LoadCurrencies call. FinalizeCashReceiptDist and OnAfterSave read it through Tables[0].
        /// </summary>
        DataSet currencyDataSet = new DataSet();

        public CashReceiptsDataDocument()
        {
        }

        /// <summary>
        /// Declares the table shapes: the CASH_RECEIPT header keyed by customer and check, its
        /// lookups, and the currency total, line and distribution child tables with their key
        /// columns.
        /// </summary>
        protected override void OnBeforeAll()
        {
            base.OnBeforeAll ();

            // The helper is added to disposables, like the other helper objects created during a
            // save. It is loaded here before any entity is set; OnBeforeSave sets the entity and
            // loads it again.
            this.applGlobal = new ApplGlobal(this.DatabaseInstanceName);
            this.disposables.Add(this.applGlobal);
            this.applGlobal.Load();

            // Detail table:
            TableDefinition table = DeclareTable("VMFG", "CASH_RECEIPT", new string[] { "CUSTOMER_ID", "CHECK_ID" });
            // Parent: Customer:
            RelatedTableDefinition relatedTable = table.AddRelatedTable(null, "VMFG", "CUSTOMER", "CUSTOMER_ID", "ID");
            // The customer lookup copies terms, currency, receivable account and VAT fields onto
            // the header row. The same column list is repeated further down for the line-level
            // receivable customer under alias CUST.
            relatedTable.DataColumnNames = DataObject.CreateStringArray(new string[] { "SALESREP_ID", "TERMS_NET_TYPE", "TERMS_NET_DAYS", "TERMS_NET_DATE", "TERMS_DISC_TYPE", "TERMS_DISC_DAYS", "TERMS_DISC_DATE", "TERMS_DISC_PERCENT", "TERMS_DESCRIPTION", "FREIGHT_TERMS", "DEF_TRANS_CURRENCY", "CURRENCY_ID", "DEF_RECV_ACCT_ID", "VAT_BOOK_CODE_I", "VAT_BOOK_CODE_M", "VAT_EXEMPT", "VAT_DISCOUNTED", "VAT_ALWAYS_DISC", "VAT_CODE", "VAT_OVERRIDE_SEQ" });
            relatedTable.NotFoundErrorMessageName = "CustomerNotFound";
            // Bank Account:
            RelatedTableDefinition bankAccount = table.AddRelatedTable(null, "VMFG", "BANK_ACCOUNT");
            bankAccount.NotFoundErrorMessageName = "BankAccountNotFound";
            bankAccount.ParentColumnNames = DataObject.CreateStringArray(new string[] { "BANK_ACCOUNT_ID" });
            bankAccount.KeyColumnNames = DataObject.CreateStringArray(new string[] { "ID" });
            bankAccount.DataColumnNames = DataObject.CreateStringArray(new string[] { "GL_ACCOUNT_ID" });
            // Site:
            RelatedTableDefinition site = null;
            // The site lookup supplies ENTITY_ID, which later code reads as the column
            // "VMFG:SITE:ENTITY_ID". The accounting entity lookup below uses that same column as
            // its parent key.
            site = table.AddRelatedTable(null, "VMFG", "SITE", "SITE_ID", "ID", new string[] { "ENTITY_ID", "SITE_NAME" });
            site.NotFoundErrorMessageName = "SiteNotFound";
            // Accounting Entity:
            RelatedTableDefinition entity = null;
            entity = table.AddRelatedTable(null, "VMFG", "ACCOUNTING_ENTITY", "VMFG:SITE:ENTITY_ID", "ID", new string[] { "ENTITY_NAME" });
            entity.NotFoundErrorMessageName = "AccountingEntityNotFound";
            // Currency:
            RelatedTableDefinition currency = table.AddRelatedTable(null, "VMFG", "CURRENCY", "CURRENCY_ID", "ID");
            currency.NotFoundErrorMessageName = "CurrencyNotFound";
            // Currency Totals
            table.AddChildTable("CASH_RECEIPT_CURR", new string[] { "CUSTOMER_ID", "CHECK_ID", "CURRENCY_ID" });
            // Child: Cash Receipt Line:
            TableDefinition tableLine = table.AddChildTable("CASH_RECEIPT_LINE", new string[] { "CUSTOMER_ID", "CHECK_ID", "LINE_NO" });
            // Parent: receivable customer
            RelatedTableDefinition receivableCustomer = tableLine.AddRelatedTable("CUST", "VMFG", "CUSTOMER");
            receivableCustomer.NotFoundErrorMessageName = "CustomerNotFound";
            receivableCustomer.ParentColumnNames = DataObject.CreateStringArray(new string[] { "RECV_CUSTOMER_ID" });
            receivableCustomer.KeyColumnNames = DataObject.CreateStringArray(new string[] { "ID" });
            receivableCustomer.DataColumnNames = DataObject.CreateStringArray(new string[] { "SALESREP_ID", "TERMS_NET_TYPE", "TERMS_NET_DAYS", "TERMS_NET_DATE", "TERMS_DISC_TYPE", "TERMS_DISC_DAYS", "TERMS_DISC_DATE", "TERMS_DISC_PERCENT", "TERMS_DESCRIPTION", "FREIGHT_TERMS", "DEF_TRANS_CURRENCY", "CURRENCY_ID", "DEF_RECV_ACCT_ID", "VAT_BOOK_CODE_I", "VAT_BOOK_CODE_M", "VAT_EXEMPT", "VAT_DISCOUNTED", "VAT_ALWAYS_DISC", "VAT_CODE", "VAT_OVERRIDE_SEQ" });
            // Parent: Site
            RelatedTableDefinition lineSite = tableLine.AddRelatedTable("SITE", "VMFG", "SITE", "SITE_ID", "ID", new string[] { "ENTITY_ID", "SITE_NAME" });
            lineSite.NotFoundErrorMessageName = "SiteNotFound";
            // Parent: GL Account
            RelatedTableDefinition gl = tableLine.AddRelatedTable("GL", "VMFG", "ACCOUNT");
            // Limits the line GL account lookup to accounts whose SUMMARY_ACCOUNT is not 'Y'.
            gl.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
            gl.NotFoundErrorMessageName = "GLAcctIDNotFound";
            gl.NotAvailableErrorMessageName = "GLAcctIDInvalid";
            gl.ParentColumnNames = DataObject.CreateStringArray(new string[] { "GL_ACCOUNT_ID" });
            gl.KeyColumnNames = DataObject.CreateStringArray(new string[] { "ID" });
            gl.DataColumnNames = DataObject.CreateStringArray(new string[] { "TYPE", "SUMMARY_ACCOUNT" });
            // Parent: Invoice
            RelatedTableDefinition receivable = tableLine.AddRelatedTable("RECV", "VMFG", "RECEIVABLE");
            receivable.NotFoundErrorMessageName = "InvoiceNotFound";
            receivable.ParentColumnNames = DataObject.CreateStringArray(new string[] { "INVOICE_ID" });
            receivable.KeyColumnNames = DataObject.CreateStringArray(new string[] { "INVOICE_ID" });
            receivable.DataColumnNames = DataObject.CreateStringArray(new string[] { "STATUS", "TOTAL_AMOUNT", "RECV_GL_ACCT_ID" });

            // Cash receipt distribution
            table.AddChildTable("CASH_RECEIPT_DIST", new string[] { "CUSTOMER_ID", "CHECK_ID", "DIST_NO", "ENTRY_NO", "CURRENCY_ID" });
        }

        /// <summary>
        /// Runs after each load to set default values and allowed ranges on the loaded tables.
        /// RangeLow and RangeList are given as strings, even for numeric columns.
        /// </summary>
        protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
        {
            base.OnAfterLoad (dataSet, keyValues);

            //
            // Default values and range information
            //

            // CASH_RECEIPT
            DataColumn column = null;
            // A header AMOUNT starts at 0 and may not go below it. ValidatePaymentAmounts later
            // requires it to equal the sum of the line amounts.
            column = (DataColumn)dataSet.Tables["CASH_RECEIPT"].Columns["AMOUNT"];
            ((System.Data.DataColumn)(column)).DefaultValue = 0;
            column.RangeLow = "0";

            column = (DataColumn)dataSet.Tables["CASH_RECEIPT"].Columns["PAYMENT_METHOD"];
            ((System.Data.DataColumn)(column)).DefaultValue = "C";
            column.RangeList = "C,F,B";

            // STATUS is limited to A or X. Later code treats X as a voided receipt: it moves the
            // posting date to the void date and skips the line distributions.
            column = (DataColumn)dataSet.Tables["CASH_RECEIPT"].Columns["STATUS"];
            ((System.Data.DataColumn)(column)).DefaultValue = "A";
            column.RangeList = "A,X";

            column = (DataColumn)dataSet.Tables["CASH_RECEIPT"].Columns["MARKED_FOR_PURGE"];
            ((System.Data.DataColumn)(column)).DefaultValue = "N";
            column.RangeList = "N,Y";


            ((System.Data.DataColumn)((DataColumn)dataSet.Tables["CASH_RECEIPT"].Columns["BUY_RATE"])).DefaultValue = 1;
            ((System.Data.DataColumn)((DataColumn)dataSet.Tables["CASH_RECEIPT"].Columns["SELL_RATE"])).DefaultValue = 1;

            // USER_EXCH_RATE is a Y/N flag that defaults to N. Together with the BUY_RATE and
            // SELL_RATE defaults of 1 just above, an untouched receipt converts one to one.
            column = (DataColumn)dataSet.Tables["CASH_RECEIPT"].Columns["USER_EXCH_RATE"];
            ((System.Data.DataColumn)(column)).DefaultValue = "N";
            column.RangeList = "N,Y";


            // CASH_RECEIPT_LINE
            column = (DataColumn)dataSet.Tables["CASH_RECEIPT_LINE"].Columns["AMOUNT"];
            ((System.Data.DataColumn)(column)).DefaultValue = 0;
            // Line AMOUNT and DISCOUNT_APPLIED both start at 0 and may not be negative.
            // FinalizeCashReceiptDist credits their sum to the line's account.
            column.RangeLow = "0";

            column = (DataColumn)dataSet.Tables["CASH_RECEIPT_LINE"].Columns["DISCOUNT_APPLIED"];
            ((System.Data.DataColumn)(column)).DefaultValue = 0;
            column.RangeLow = "0";

            ((System.Data.DataColumn)((DataColumn)dataSet.Tables["CASH_RECEIPT_LINE"].Columns["SELL_RATE"])).DefaultValue = 1;
        }

        /// <summary>
        /// Prepares what the row-level save steps need. It treats the first CASH_RECEIPT row as
        /// carrying the site and entity for the whole save: applGlobal is loaded with that row's
        /// entity, and any distribution row without a site gets that row's SITE_ID.
        /// </summary>
        protected override void OnBeforeSave (Bridevel.Data.DataSet dataSet)
        {
            base.OnBeforeSave (dataSet);
            string siteID = "";

            // Read Site Entity ID.
            applGlobal.EntityID = dataSet.Tables["CASH_RECEIPT"].Rows [0]["VMFG:SITE:ENTITY_ID"].ToString ();
            applGlobal.Load ();

            // Set Site ID to all CASH_RECEIPT_DIST table.
            siteID = dataSet.Tables["CASH_RECEIPT"].Rows [0]["SITE_ID"].ToString ();
            // Only empty SITE_ID values are filled; distribution rows that already name a site
            // keep it.
            foreach (Bridevel.Data.DataRow drCashReceiptDist in dataSet.Tables ["CASH_RECEIPT_DIST"].Rows) {
                if (drCashReceiptDist ["SITE_ID"] == DBNull.Value) {
                    drCashReceiptDist ["SITE_ID"] = siteID;
                }
            }

            // Created here, but loaded per receipt in OnSaveRow before FinalizeCashReceiptDist
            // reads its discount account.
            glInterface = new GLInterfaceAccounts(this.DatabaseInstanceName);
            this.disposables.Add(this.glInterface);

            // Both insert updaters are prepared once here and reused for every row that
            // SaveCashReceiptDist and SaveFinDistDetail write after the rows are saved.
            updaterCashReceiptDist2 = NewUpdater("CASH_RECEIPT_DIST");
            updaterCashReceiptDist2.Prepare(
                "insert into CASH_RECEIPT_DIST " +
                        " (CUSTOMER_ID, CHECK_ID, DIST_NO, ENTRY_NO, AMOUNT, AMOUNT_TYPE, GL_ACCOUNT_ID, " +
                        "   POSTING_DATE, POSTING_STATUS, SITE_ID,   CURRENCY_ID, NATIVE) "
                )
                ;

            updaterFinDistDetail2 = NewUpdater("FIN_DIST_DETAIL");
            updaterFinDistDetail2.Prepare(
                "insert into FIN_DIST_DETAIL " +
                        " (PROCESS_TYPE, SOURCE_ID, SOURCE_LINE_NO, SOURCE_DIST_NO, SOURCE_ENTRY_NO, AMOUNT_TYPE, GL_ACCOUNT_ID, " +
                        "   CURRENCY_ID, SITE_ID, AMOUNT) "
                )
                ;

            // These two objects collect rows from every receipt through FindOrAdd during the save,
            // which lets OnAfterSave insert everything in one pass.
            cashReceiptDist = new _CashReceiptDist(this.DatabaseInstanceName);
            this.disposables.Add(this.cashReceiptDist);
            cashReceiptDist.Prepare();

            finDistDetail = new _FinDistDetail(this.DatabaseInstanceName);
            this.disposables.Add(this.finDistDetail);
            finDistDetail.Prepare();

            // The delete updaters get their parameters per receipt in FinalizeCashReceiptDist. The
            // first clears unposted distributions by customer and check; the second clears detail
            // rows one source dist number at a time.
            updaterCashReceiptDist = NewUpdater("CASH_RECEIPT_DIST");
            updaterCashReceiptDist.Prepare(
                "delete from " +
                    " CASH_RECEIPT_DIST " +
                " where CUSTOMER_ID = ? and CHECK_ID = ? and POSTING_STATUS = 'U' "
            );

            updaterFinDistDetail = NewUpdater("FIN_DIST_DETAIL");
            updaterFinDistDetail.Prepare(
                "delete from " +
                    " FIN_DIST_DETAIL " +
                " where PROCESS_TYPE = ? and SOURCE_ID = ? and SOURCE_DIST_NO = ? "
            );

            // Receipts without a user get the instance's LocalUserID. FinalizeCashReceipt has its
            // own fallback to UserID if the value is still null when the row is finalised.
            Bridevel.Data.Instance instance = Dbms.GetInstanceInfo(databaseInstanceName);
            foreach (Bridevel.Data.DataRow row in dataSet.Tables["CASH_RECEIPT"].Rows)
            {
                if (row["USER_ID"] == DBNull.Value)
                    row["USER_ID"] = instance.LocalUserID;
            }
        }

        /// <summary>
        /// Per-row hook. Header rows are validated and their distributions rebuilt, and line rows
        /// get their defaults. Rows of other tables get only the base behaviour.
        /// </summary>
        protected override void OnSaveRow (string tableName, Bridevel.Data.DataRow dataRow)
        {
            base.OnSaveRow (tableName, dataRow);

            // Deleted rows return before the header and line steps, so a deleted receipt's
            // distributions are not rebuilt here.
            if (dataRow.IsDeleted)
                return;

            if (tableName == "CASH_RECEIPT")
            {
                // CREATE_DATE is filled only when empty, so later edits keep the first date.
                if (dataRow.IsNull("CREATE_DATE"))
                    dataRow["CREATE_DATE"] = DateTime.Today;
                // Must run before FinalizeCashReceiptDist, which reads this receipt's currency
                // list, rates and digits from currencyDataSet.
                this.LoadCurrencies(dataRow);

                // Loading the interface accounts for this receipt's site makes
                // ReceivablesDiscountAcctID match that site before the discount entries are built.
                this.glInterface.Load(dataRow.ToString("SITE_ID"));

                // Throws UserException when a receipt breaks a rule, which stops the save before
                // any distribution is built for it. For a new row it returns normally after the
                // bank deposit step, so the distribution step below still runs.
                this.FinalizeCashReceipt(dataRow);
                
                this.FinalizeCashReceiptDist(dataRow);
            }
            else if (tableName == "CASH_RECEIPT_LINE")
            {
                // Line defaults are filled as each line row is saved. FinalizeCashReceiptDist
                // reads the lines directly from the header's child rows.
                FinalizeCashReceiptLine(dataRow);
            }
        }

        /// <summary>
        /// Writes what the row-level steps built: first the distribution and detail rows, then the
        /// per-currency totals of each receipt.
        /// </summary>
        protected override void OnAfterSave(DataSet dataSet)
        {
            base.OnAfterSave (dataSet);
            // These inserts must follow OnSaveRow, because the rows they write were built in
            // memory by FinalizeCashReceiptDist for each receipt in the save.
            SaveCashReceiptDist(dataSet);
            SaveFinDistDetail(dataSet);

            // Currencies are reloaded for each receipt before its totals are written. Receipts
            // are processed in check order.
            foreach (Bridevel.Data.DataRow drCashReceipt in dataSet.Tables ["CASH_RECEIPT"].Select ("", "CHECK_ID ASC")) {
                // LoadCurrencies clears and refills the shared currencyDataSet, so the inner loop
                // sees only the currencies of the receipt it was called for.
                this.LoadCurrencies(drCashReceipt);
                foreach (Bridevel.Data.DataRow drCurrency in currencyDataSet.Tables[0].Rows) {
                    SaveCurrency (drCurrency, drCashReceipt);
                }
            }
        }

        /// <summary>
        /// Writes one CASH_RECEIPT_CURR row for a receipt and a currency. It inserts when no row
        /// exists for that currency, customer and check, and otherwise updates the existing row's
        /// amount and rates. Both branches compute the same values.
        /// </summary>
        void SaveCurrency (Bridevel.Data.DataRow currencyRow, Bridevel.Data.DataRow paymentRow)
        {
            bool isNewRecord = true;
            // this means an insert is needed if there's no record with the customer,check id and currency id
            // otherwise this is an update.
            using (Bridevel.Data.Query query = NewQuery()) {
                query.Prepare ("select CURRENCY_ID from VMFG.CASH_RECEIPT_CURR where CURRENCY_ID = ? AND CUSTOMER_ID = ? and CHECK_ID = ?");
                query.Parameters[0] = currencyRow["CURRENCY_ID"];
                query.Parameters[1] = paymentRow["CUSTOMER_ID"];
                query.Parameters[2] = paymentRow["CHECK_ID"];
                query.Execute ();

                if (query.Read ()) {
                    isNewRecord = false;
                }
            }

            if (isNewRecord) {
                using (Bridevel.Data.Updater updater = NewUpdater ("CASH_RECEIPT_CURR")) {
                    int decimals = currencyRow.ToInt32 ("CURR_DIGITS");
                    decimal sellRate = currencyRow.ToDecimal ("SELL_RATE");
                    // A zero sell rate would make the division below fail, so it is treated as 1.
                    if (sellRate == decimal.Zero) {
                        sellRate = 1M;
                    }
                    decimal buyRate = (1 / sellRate);
                    decimal conversionFactor = currencyRow.ToDecimal ("CONVERSION_FACTOR");
                    // The receipt amount is converted with the inverse of the sell rate and the
                    // conversion factor, then rounded to the currency's digits. Example: AMOUNT
                    // 100 and SELL_RATE 0.8 give BUY_RATE 1.25. With a factor of 1 and 2 digits
                    // the stored amount is 125; a factor of 2 would make it 250.
                    decimal amount = (paymentRow.ToDecimal ("AMOUNT") * buyRate * conversionFactor);
                    amount = MathExtensions.DecimalRound (amount, decimals);

                    string sqlInsert = 
                        "insert into CASH_RECEIPT_CURR (CUSTOMER_ID, CHECK_ID, CURRENCY_ID, AMOUNT, SELL_RATE, BUY_RATE)";
                    updater.Prepare (sqlInsert);
                    updater.Parameters [0] = paymentRow ["CUSTOMER_ID"];
                    updater.Parameters [1] = paymentRow ["CHECK_ID"];
                    updater.Parameters [2] = currencyRow ["CURRENCY_ID"];
                    updater.Parameters [3] = amount;
                    updater.Parameters [4] = sellRate;
                    updater.Parameters [5] = buyRate;
                    updater.Execute ();
                }
            } else {
                // Same conversion as the insert branch, so a receipt saved again gets its totals
                // recomputed from its current amount and rates.
                using (Bridevel.Data.Updater updater = NewUpdater ("CASH_RECEIPT_CURR")) {
                    int decimals = currencyRow.ToInt32 ("CURR_DIGITS");
                    decimal sellRate = currencyRow.ToDecimal ("SELL_RATE");
                    if (sellRate == decimal.Zero) {
                        sellRate = 1M;
                    }
                    decimal buyRate = (1 / sellRate);
                    decimal conversionFactor = currencyRow.ToDecimal ("CONVERSION_FACTOR");
                    decimal amount = (paymentRow.ToDecimal ("AMOUNT") * buyRate * conversionFactor);
                    amount = MathExtensions.DecimalRound (amount, decimals);

                    string sqlUpdate = 
                        "update CASH_RECEIPT_CURR " +
                        " set AMOUNT = ?, SELL_RATE = ?, BUY_RATE = ? " +
                        " where CURRENCY_ID = ? AND CUSTOMER_ID = ? AND CHECK_ID = ?";
                    updater.Prepare (sqlUpdate);
                    updater.Parameters [0] = amount;
                    updater.Parameters [1] = sellRate;
                    updater.Parameters [2] = buyRate;
                    updater.Parameters [3] = currencyRow ["CURRENCY_ID"];
                    updater.Parameters [4] = paymentRow ["CUSTOMER_ID"];
                    updater.Parameters [5] = paymentRow ["CHECK_ID"];
                    updater.Execute ();
                }
            }
        }

        /// <summary>
        /// Fills currencyDataSet for one receipt with the currencies its entity tracks plus the
        /// receipt's own currency. It then adds digits, a euro flag, a native flag, rates and a
        /// conversion factor to each row. The currency, check date and site are all read from the
        /// row passed in.
        /// </summary>
        void LoadCurrencies (Bridevel.Data.DataRow dataRow)
        {
            string entityID = dataRow.ToString("VMFG:SITE:ENTITY_ID");
            // When the joined entity column is empty, the entity is read from the site record
            // instead.
            if (entityID.Length == 0 && dataRow.IsNotNull("SITE_ID")) {
                using (Site site = new Site(this.DatabaseInstanceName)) {
                    site.Load(dataRow.ToString("SITE_ID"));
                    if (site.Row != null) {
                        entityID = site.Row.ToString("ENTITY_ID");
                    }
                }
            }

            string transactionCurrencyID = dataRow.ToString("CURRENCY_ID");

            applGlobal.EntityID = entityID;
            string systemCurrencyID = applGlobal.SystemCurrencyID;
            // A receipt with no currency is treated as being in the system currency, which also
            // keeps the conversion factor below at 1.
            if (transactionCurrencyID.Length == 0) {
                transactionCurrencyID = systemCurrencyID;
            }
            // Exchange rates are chosen as of the check date, not the posting date.
            DateTime checkDate = dataRow.ToDateTime("CHECK_DATE");

            // Get currency ids to display currency detail
            // Multicurrency support
            using (Query query = this.NewQuery()) {
                // Selects each currency flagged for tracking on the entity, plus the transaction
                // currency even when it is not tracked.
                query.Prepare(
                    " select CURRENCY_ID "
                    +	" from VMFG.CURRENCY_ENTITY "
                    +	" where ( TRACKING_CURRENCY = 'Y' or CURRENCY_ID = ? ) "
                    +	" and "
                    +	" ENTITY_ID = ? "
                );
                query.Parameters[0] = transactionCurrencyID;
                query.Parameters[1] = entityID;
                // FillDataSet goes into a DataSet that is a class field, so its rows are cleared
                // first and it holds only this receipt's currencies. The later loops use Tables[0],
                // which assumes this is the only table in it.
                currencyDataSet.Clear();
                query.FillDataSet(currencyDataSet, "ENTITY_CURRENCY");
                DataTable dataTable = (DataTable) currencyDataSet.Tables["ENTITY_CURRENCY"];

                // These checks let a later call, which refills the same table, reuse the columns
                // an earlier call added instead of adding them twice.
                if (! dataTable.Columns.Contains("CURR_DIGITS")) {
                    dataTable.Columns.Add(new DataColumn("CURR_DIGITS", Bridevel.Data.DataType.Int));
                }
                if (! dataTable.Columns.Contains("EURO_PARTICIPANT")) {
                    dataTable.Columns.Add(new DataColumn("EURO_PARTICIPANT", Bridevel.Data.DataType.Bool));
                }
                if (! dataTable.Columns.Contains("SELL_RATE")) {
                    dataTable.Columns.Add(new DataColumn("SELL_RATE", Bridevel.Data.DataType.Decimal));
                }
                if (! dataTable.Columns.Contains("BUY_RATE")) {
                    dataTable.Columns.Add(new DataColumn("BUY_RATE", Bridevel.Data.DataType.Decimal));
                }
                if (! dataTable.Columns.Contains("CONVERSION_FACTOR")) {
                    dataTable.Columns.Add(new DataColumn("CONVERSION_FACTOR", Bridevel.Data.DataType.Decimal));
                }
                if (! dataTable.Columns.Contains("NATIVE")) {
                    dataTable.Columns.Add(new DataColumn("NATIVE", Bridevel.Data.DataType.Bool));
                }
            }

            foreach (Bridevel.Data.DataRow dr in currencyDataSet.Tables[0].Rows) {
                // Load the currency values
                using (Currency currency = new Currency (this.databaseInstanceName)) {
                    currency.Load (dr.ToString ("CURRENCY_ID"));
                    // Defaults apply when the currency record is missing: two digits, not a euro
                    // participant, not native. A currency is marked native only when its record is
                    // found and it equals the transaction currency.
                    dr ["CURR_DIGITS"] = 2;
                    dr ["EURO_PARTICIPANT"] = "N";
                    dr ["NATIVE"] = "N";
                    if (currency.DataSet.Tables [0].Rows.Count > 0) {
                        dr ["CURR_DIGITS"] = currency.DataSet.Tables [0].Rows [0] ["I_CURR_DIGITS"];
                        dr ["EURO_PARTICIPANT"] = currency.DataSet.Tables [0].Rows [0] ["EURO_PARTICIPANT"];
                        if (dr.ToString("CURRENCY_ID") == transactionCurrencyID) {
                            dr ["NATIVE"] = "Y";
                        }
                    }
                }

                // All rates start at 1. CONVERSION_FACTOR is the same for every row: the latest
                // SELL_RATE of the transaction currency effective on or before the check date for
                // this entity. It stays 1 when the transaction currency is the system currency or
                // no rate is found.
                dr ["SELL_RATE"] = 1;
                dr ["BUY_RATE"] = 1;
                dr ["CONVERSION_FACTOR"] = 1;
                if (transactionCurrencyID != systemCurrencyID) {
                    using (Query query = this.NewQuery()) {
                        query.Prepare(@"select CURRENCY_ID, BUY_RATE, SELL_RATE, EFFECTIVE_DATE
                            from VMFG.CURRENCY_EXCHANGE where CURRENCY_ID = ? and EFFECTIVE_DATE <= ? 
                                and ENTITY_ID = ? order by EFFECTIVE_DATE DESC");
                        query.Parameters[0] = transactionCurrencyID;
                        query.Parameters[1] = checkDate;
                        query.Parameters[2] = entityID;
                        query.Execute();
                        if (query.Read()) {
                            dr["CONVERSION_FACTOR"] = query["SELL_RATE"];
                        }
                    }
                }
                
                // Multicurrency support
                using (Query query = this.NewQuery()) {
                    // Each currency's own SELL_RATE and BUY_RATE come from its latest rate on or
                    // before the check date. Only the first row in descending date order is used,
                    // and a currency with no rate keeps 1 and 1.
                    query.Prepare(
                                "select CURRENCY_ID, BUY_RATE, SELL_RATE, EFFECTIVE_DATE "
                                + "from VMFG.CURRENCY_EXCHANGE where CURRENCY_ID = ? and EFFECTIVE_DATE <= ? "
                                + "and ENTITY_ID = ? "
                                + "order by EFFECTIVE_DATE DESC"
                    );
                    query.Parameters[0] = dr["CURRENCY_ID"];
                    query.Parameters[1] = checkDate;
                    query.Parameters[2] = entityID;
                    query.Execute();
                    if (query.Read()) {
                        dr["SELL_RATE"] = query["SELL_RATE"];
                        dr["BUY_RATE"] = query["BUY_RATE"];
                    } 
                }
            }
        }

        /// <summary>
        /// Inserts the accumulated distribution rows receipt by receipt in check order, with
        /// posting status U and the receipt's posting date and site. The AMOUNT &gt; 0 filter
        /// leaves out zero rows, such as the discount entries of lines that have no discount.
        /// </summary>
        void SaveCashReceiptDist (DataSet dataSet)
        {
            // Tables[0] is taken to be the CASH_RECEIPT header table declared first in
            // OnBeforeAll.
            foreach (Bridevel.Data.DataRow drCashReceipt in dataSet.Tables[0].Select ("", "CHECK_ID ASC")) {
                string sqlFilter = DataTable.FormatExpression (
                "CUSTOMER_ID = '{0}' AND CHECK_ID = '{1}' AND AMOUNT > 0 ",
                drCashReceipt.ToString ("CUSTOMER_ID"),
                drCashReceipt.ToString ("CHECK_ID")
                );

                // The in-memory GL_ACCT_ID and TYPE columns map to GL_ACCOUNT_ID and AMOUNT_TYPE
                // in the insert. The site comes from the receipt, not from the ENTITY_ID stored on
                // the in-memory row.
                foreach (Bridevel.Data.DataRow drCashReceiptDist in cashReceiptDist.Tables[0].Select (sqlFilter, "DIST_NO, ENTRY_NO ASC"))
                {
                    updaterCashReceiptDist2.Parameters [0] = drCashReceipt ["CUSTOMER_ID"];
                    updaterCashReceiptDist2.Parameters [1] = drCashReceipt ["CHECK_ID"];
                    updaterCashReceiptDist2.Parameters [2] = drCashReceiptDist ["DIST_NO"];
                    updaterCashReceiptDist2.Parameters [3] = drCashReceiptDist ["ENTRY_NO"];
                    updaterCashReceiptDist2.Parameters [4] = drCashReceiptDist ["AMOUNT"];
                    updaterCashReceiptDist2.Parameters [5] = drCashReceiptDist ["TYPE"];
                    updaterCashReceiptDist2.Parameters [6] = drCashReceiptDist ["GL_ACCT_ID"];
                    updaterCashReceiptDist2.Parameters [7] = drCashReceipt ["POSTING_DATE"];
                    updaterCashReceiptDist2.Parameters [8] = "U";
                    updaterCashReceiptDist2.Parameters [9] = drCashReceipt ["SITE_ID"];
                    updaterCashReceiptDist2.Parameters [10] = drCashReceiptDist ["CURRENCY_ID"];

                    // NATIVE is Y only for rows in the receipt's own currency; translated copies
                    // in the other currencies get N.
                    string sNative = "N";
                    if (drCashReceipt.ToString("CURRENCY_ID") == drCashReceiptDist.ToString ("CURRENCY_ID")) {
                        sNative = "Y";
                    }

                    updaterCashReceiptDist2.Parameters [11] = sNative;
                    updaterCashReceiptDist2.Execute ();
                    
                }
            }
        }

        /// <summary>
        /// Inserts the accumulated detail rows for each receipt with PROCESS_TYPE ARC, skipping
        /// zero amounts the same way SaveCashReceiptDist does.
        /// </summary>
        void SaveFinDistDetail (DataSet dataSet)
        {
            // The filter uses the source ID built from the current receipt, so each pass of the
            // outer loop picks that receipt's rows.
            foreach (DataRow drCashReceipt in dataSet.Tables[0].Select("", "CHECK_ID ASC")) {
                Bridevel.Data.DataRow drInvoice = (Bridevel.Data.DataRow)drCashReceipt;
                // Must produce exactly the string FinalizeCashReceiptDist stored in sourceID, or
                // the filter finds no rows for the receipt.
                string receiptSourceID = drInvoice.ToString("CUSTOMER_ID").PadRight(15) + drInvoice.ToString("CHECK_ID");

                string sqlFilter = DataTable.FormatExpression(
                    "SOURCE_ID = '{0}' AND AMOUNT > 0  ",
                    receiptSourceID
                );
                
                foreach (Bridevel.Data.DataRow drFinDist in this.finDistDetail.Tables[0].Select(sqlFilter, "SOURCE_DIST_NO, SOURCE_ENTRY_NO ASC"))
                {
                    // Rows keep the line, dist and entry numbers they were given when built; bank
                    // and rounding entries carry SOURCE_LINE_NO -1.
                    updaterFinDistDetail2.Parameters [0] = "ARC";
                    updaterFinDistDetail2.Parameters [1] = receiptSourceID;
                    updaterFinDistDetail2.Parameters [2] = drFinDist ["SOURCE_LINE_NO"];
                    updaterFinDistDetail2.Parameters [3] = drFinDist ["SOURCE_DIST_NO"];
                    updaterFinDistDetail2.Parameters [4] = drFinDist ["SOURCE_ENTRY_NO"];
                    updaterFinDistDetail2.Parameters [5] = drFinDist ["AMOUNT_TYPE"];
                    updaterFinDistDetail2.Parameters [6] = drFinDist ["GL_ACCOUNT_ID"];
                    updaterFinDistDetail2.Parameters [7] = drFinDist ["CURRENCY_ID"];
                    updaterFinDistDetail2.Parameters [8] = drFinDist ["SITE_ID"];
                    updaterFinDistDetail2.Parameters [9] = drFinDist ["AMOUNT"];
                    updaterFinDistDetail2.Execute ();
                }
            }
        }

        /// <summary>
        /// Validates and defaults a header row before its distributions are rebuilt, throwing
        /// UserException on any rule it breaks. New rows stop after the bank deposit step. Existing
        /// rows go on to check whether amounts or dates of an already posted receipt are being
        /// changed.
        /// </summary>
        void FinalizeCashReceipt(Bridevel.Data.DataRow dataRow)
        {
            // Checked first, so a mismatch between the header amount and its lines is reported
            // before any missing required field.
            this.ValidatePaymentAmounts(dataRow);

            Bridevel.Data.Query query = this.NewQuery();
            Bridevel.Data.DataSet ds = new Bridevel.Data.DataSet();

            try {
                if (dataRow.IsNull("USER_ID")) {
                    Bridevel.Data.Instance instance = Bridevel.Data.Dbms.GetInstanceInfo(this.databaseInstanceName);
                    dataRow["USER_ID"] = instance.UserID;
                }

                // The check date is required because it selects the exchange rates. The bank
                // account is required because it drives both the deposit lookup and the debit GL
                // account.
                if (dataRow.IsNull("CHECK_DATE")) {
                    throw new UserException(this, "CashReceiptCheckDateRequired");
                }

                if (dataRow.IsNull("BANK_ACCOUNT_ID")) {
                    throw new UserException(this, "CashReceiptBankAccountRequired");
                }

                if (dataRow.IsNull("POSTING_DATE")) {
                    dataRow["POSTING_DATE"] = DateTime.Today;
                }

                // A voided receipt that has a void date posts on that date, replacing both a
                // user-entered and a defaulted posting date.
                if (dataRow.ToString("STATUS") == "X" && dataRow.IsNotNull("VOID_DATE")) {
                    dataRow["POSTING_DATE"] = dataRow["VOID_DATE"];
                }

                if (dataRow.IsNull("CURRENCY_ID")) {
                    dataRow["CURRENCY_ID"] = this.applGlobal.SystemCurrencyID;
                }

                // validate that the accounting period is open
                string sqlString = string.Empty;
                // The posting date must fall within a period whose STATUS is 'A' for the receipt's
                // site; otherwise the error shows the date. The same ds holds each query's result
                // under its own table name.
                sqlString =
                    "select STATUS from VMFG.ACCOUNT_PERIOD " +
                    " where BEGIN_DATE <= ? and END_DATE >= ? and STATUS = 'A' and SITE_ID = ? ";
                
                query.Prepare(sqlString);
                query.Parameters[0] = dataRow["POSTING_DATE"];
                query.Parameters[1] = dataRow["POSTING_DATE"];
                query.Parameters[2] = dataRow["SITE_ID"];
                query.FillDataSet(ds, "ACCOUNT_PERIOD");
                if (ds.Tables["ACCOUNT_PERIOD"].Rows.Count == 0) {
                    throw new UserException(this, "CashReceiptInvalidPostingDate", dataRow.ToDateTime("POSTING_DATE").ToShortDateString());
                }

                // Autonumber the bank deposit id if the user did not fill in a value
                string depositID = dataRow.ToString("DEPOSIT_ID");
                // A blank deposit ID is replaced by the number from AutoNumberDepositID. If it is
                // still blank after that, the save fails.
                if (depositID.Length == 0) {
                    this.AutoNumberDepositID(dataRow);
                    if (dataRow.ToString("DEPOSIT_ID").Length == 0) {
                        throw new UserException(this, "CashReceiptFailedToObtainDepositID");
                    }
                } else if (depositID.Length > 0 && dataRow.ToString("STATUS") != "X") {
                    // Make sure that the user did not fill in a deposit id that has
                    // already been cleared
                    sqlString =
                        "select DEPOSIT_ID from VMFG.BANK_DEPOSIT " +
                        " where BANK_ACCOUNT_ID = ? and DEPOSIT_ID = ? and CLEARED = 'Y' ";
                    // Voided receipts skip this check, so they may keep a deposit ID that has
                    // already been cleared.
                    query.Prepare(sqlString);
                    query.Parameters[0] = dataRow["BANK_ACCOUNT_ID"];
                    query.Parameters[1] = dataRow["DEPOSIT_ID"];
                    query.FillDataSet(ds, "BANK_DEPOSIT");
                    if (ds.Tables["BANK_DEPOSIT"].Rows.Count > 0) {
                        throw new UserException(this, "CashReceiptDepositIDAlreadyCleared", depositID);
                    }
                }

                // Now, make sure that the bank deposit record exists
                // if it doesn't create it.
                if (dataRow.IsNew) {
                    // Only new receipts create a missing deposit. It gets the posting date as its
                    // deposit date, a zero amount and CLEARED N.
                    using (Bridevel.Vmfg.Financials.BankDeposit bankDepositObj = new Bridevel.Vmfg.Financials.BankDeposit(this.DatabaseInstanceName))
                    {
                        bankDepositObj.Load(dataRow.ToString("BANK_ACCOUNT_ID"), dataRow.ToString("DEPOSIT_ID"));
                        if (bankDepositObj.Row == null) {
                            Bridevel.Data.DataRow bankDepositRow = bankDepositObj.NewBankDepositRow(dataRow.ToString("BANK_ACCOUNT_ID"), dataRow.ToString("DEPOSIT_ID"));
                            bankDepositRow["DEPOSIT_DATE"] = dataRow["POSTING_DATE"];
                            bankDepositRow["AMOUNT"] = 0;
                            bankDepositRow["CLEARED"] = "N";
                            bankDepositObj.Save();
                        }
                    }
                }

                // New receipts have no earlier distributions, so the posted-receipt checks below
                // do not apply to them.
                if (dataRow.IsNew) {
                    return;
                }

                bool alreadyPosted = false;
                bool amountChanged = false;
                // Filling VOID_DATE here means every voided receipt reaches the early return
                // below. The posting-date check after that return therefore applies only to active
                // receipts.
                if (dataRow.ToString("STATUS") == "X" && dataRow.IsNull("VOID_DATE")) {
                    dataRow["VOID_DATE"] = dataRow["POSTING_DATE"];
                }

                // Check whether the payment has already been posted
                string batchID = "";
                string customerID = dataRow.ToString("CUSTOMER_ID");
                string checkID = dataRow.ToString("CHECK_ID");

                query.Prepare(
                        "select BATCH_ID, POSTING_STATUS from VMFG.CASH_RECEIPT_DIST " +
                        " where CUSTOMER_ID = ?  and CHECK_ID = ? "
                );

                query.Parameters[0] = customerID;
                query.Parameters[1] = checkID;
                query.FillDataSet(ds, "CASH_RECEIPT_DIST");

                // Only the first distribution row returned is inspected, for POSTING_STATUS P and
                // for the batch ID quoted in the error.
                if (ds.Tables["CASH_RECEIPT_DIST"].Rows.Count != 0)
                {
                    Bridevel.Data.DataRow dataRowX = (Bridevel.Data.DataRow) ds.Tables["CASH_RECEIPT_DIST"].Rows[0];
                    alreadyPosted = (dataRowX.ToString("POSTING_STATUS") == "P");
                    batchID = dataRowX.ToString("BATCH_ID");
                }

                // now check to see if there are any amounts that have changed
                if (dataRow.IsChangedValue("CURRENCY_ID") || dataRow.IsChangedValue("AMOUNT")) {
                    amountChanged = true;
                }

                // A posted receipt may still change other fields, but changing its currency or
                // amount throws with the posting batch ID.
                if (alreadyPosted && amountChanged) {
                    throw new UserException(this, "CashReceiptAlreadyPosted", batchID);
                }

                if (dataRow.ToString("STATUS") == "X" && dataRow.IsNotNull("VOID_DATE")) {
                    // nothing more to do
                    return;
                }

                // check to make sure that the posting date hasn't changed
                // for a payment that has already been posted
                if (alreadyPosted && dataRow.IsChangedValue("POSTING_DATE")) {
                    throw new UserException(this, "CashReceiptAlreadyPosted", batchID);
                }
            }
            finally {
                ds.Dispose();
                query.Dispose();
            }
        }

        /// <summary>
        /// Gives a CASH_RECEIPT row a deposit number by drawing numbers from the GENERAL sequence
        /// for its site until one is not already a deposit of the receipt's bank account. Rows of
        /// other tables are left untouched.
        /// </summary>
        void AutoNumberDepositID(Bridevel.Data.DataRow dataRow)
        {
            if (dataRow.Table.TableName == "CASH_RECEIPT")
            {
                string depositNumber = "";
                string prefix;
                string number;
                int    numberLength;
                bool   useNumbersOnly;
                short  incrementValue;
                bool   foundAGap = true;
                Bridevel.Data.Query queryO = this.NewQuery();

                if (dataRow.Table.Columns.Contains("SITE_ID"))
                {
                    string batchSiteID = dataRow.ToString("SITE_ID");
                    string batchBankAccountID = dataRow.ToString("BANK_ACCOUNT_ID");

                    queryO.Prepare("select DEPOSIT_ID from VMFG.BANK_DEPOSIT where BANK_ACCOUNT_ID = ? and DEPOSIT_ID = ?");

                    try
                    {
                        // foundAGap is true when the drawn number already exists for the bank
                        // account, so the loop keeps drawing. Example: if the sequence yields 101,
                        // 102 and 103 and only 103 is free, three numbers are drawn and 103 is
                        // kept.
                        while (foundAGap == true)
                        {
                            // Each call advances the sequence, so numbers passed over because they
                            // already exist are consumed as well.
                            depositNumber = Dbms.GetNextNumberAndAdvance(this.databaseInstanceName, "VMFG", "BANK_DEPOSIT", "DEPOSIT_ID", "GENERAL",
                                                                         batchSiteID, out prefix, out number, out numberLength, out useNumbersOnly, out incrementValue);
                            queryO.Parameters[0] = batchBankAccountID;
                            queryO.Parameters[1] = depositNumber;
                            queryO.Execute();
                            foundAGap = queryO.Read();
                        }
                    }
                    finally
                    {
                        queryO.Dispose();
                    }
                }
                else
                    depositNumber = "";

                // Without a SITE_ID column the deposit ID is set blank, which FinalizeCashReceipt
                // then reports as a failure to obtain one.
                dataRow["DEPOSIT_ID"] = depositNumber;
            }
        }


        /// <summary>
        /// Requires the header AMOUNT to equal the sum of AMOUNT over the non-deleted lines;
        /// discounts are not part of the sum. Example: a receipt of 150 with lines of 100 and 50
        /// passes, while lines of 100 and 40 throw with 150 and 140.
        /// </summary>
        void ValidatePaymentAmounts(Bridevel.Data.DataRow dataRow)
        {
            decimal paymentAmount = dataRow.ToDecimal("AMOUNT");
            decimal invoiceAmount = (decimal)0.0;

            foreach (Bridevel.Data.DataRow dr in dataRow.GetChildRows("CASH_RECEIPT_LINE")) {
                if (!dr.IsDeleted) {
                    invoiceAmount += dr.ToDecimal("AMOUNT");
                }
            }

            if (paymentAmount != invoiceAmount) {
                throw new UserException(this, "CashReceiptTotalMismatch", paymentAmount, invoiceAmount);
            }
        }

        /// <summary>
        /// Fills a line's empty PCURR amounts from its own amount and discount, and an empty
        /// receivable customer from the customer of its parent receipt.
        /// </summary>
        void FinalizeCashReceiptLine(Bridevel.Data.DataRow dataRow)
        {
            if (dataRow.IsNull("PCURR_AMOUNT")) {
                dataRow["PCURR_AMOUNT"] = dataRow["AMOUNT"];
            }

            if (dataRow.IsNull("PCURR_DISC_APPLIED")) {
                dataRow["PCURR_DISC_APPLIED"] = dataRow["DISCOUNT_APPLIED"];
            }

            // The parent row is reached through the CASH_RECEIPT_LINE relation and supplies its
            // CUSTOMER_ID.
            if (dataRow.IsNull("RECV_CUSTOMER_ID")) {
                Bridevel.Data.DataRow customerRow = (Bridevel.Data.DataRow)dataRow.GetParentRow("CASH_RECEIPT_LINE");
                dataRow["RECV_CUSTOMER_ID"] = customerRow["CUSTOMER_ID"];
            }
        }

        /// <summary>
        /// Copies the string and decimal entries of a table of currency totals into a new
        /// Hashtable; entries of other types are not copied. FinalizeCashReceiptDist iterates the
        /// copy because it writes to the original during that loop, and a Hashtable cannot be
        /// changed while it is being enumerated.
        /// </summary>
        Hashtable CloneHash (Hashtable input)
        {
            Hashtable hashTable = new Hashtable ();
            foreach (DictionaryEntry entry in input) {
                if (entry.Value is string) {
                    // Create a copy of the string.
                    hashTable.Add (entry.Key, new string((entry.Value.ToString()).ToCharArray()));
                } else if (entry.Value is decimal) {
                    decimal amountCopy = (decimal)entry.Value;
                    hashTable.Add (entry.Key, amountCopy);
                }
            }

            return hashTable;
        }

        /// <summary>
        /// Rebuilds one receipt's distributions. It deletes the unposted ones, then adds line
        /// credits and discount debits, the bank debit and reversals of posted entries, each in the
        /// transaction currency and translated into every other currency in currencyDataSet.
        /// Translated credits are totalled per currency in ht and debits in ht2. Differences go to
        /// the entity's rounding account, and any that remain throw.
        /// </summary>
        void FinalizeCashReceiptDist(Bridevel.Data.DataRow dataRow)
        {
            Bridevel.Data.Query query = this.NewQuery ();
            Bridevel.Data.DataSet cashReceiptDistUnposted = new Bridevel.Data.DataSet ();
            Bridevel.Data.DataSet dataSet = new Bridevel.Data.DataSet ();
            Hashtable ht = new Hashtable ();
            Hashtable ht2 = new Hashtable ();
            try {
                // first, delete the unpostede distributions
                string customerID;
                string siteID;
                string transCurrency = dataRow.ToString ("CURRENCY_ID");
                string entityID = dataRow.ToString ("VMFG:SITE:ENTITY_ID");

                siteID = dataRow.ToString ("SITE_ID");
                customerID = dataRow.ToString ("CUSTOMER_ID");

                string checkID = dataRow.ToString ("CHECK_ID");
                string bankAccountArGlAcctID = dataRow.ToString ("VMFG:BANK_ACCOUNT:GL_ACCOUNT_ID");
                string status = dataRow.ToString ("STATUS");

                // The header AMOUNT becomes the bank debit. ValidatePaymentAmounts has already
                // made it equal to the line amounts, so together with the discount debits it
                // balances the line credits of amount plus discount.
                decimal amount = dataRow.ToDecimal ("AMOUNT");

                // SOURCE_ID is the customer ID padded to 15 characters followed by the check ID.
                // For example, customer "C1" and check "77" give "C1" plus 13 spaces plus "77".
                // Deletes and lookups in FIN_DIST_DETAIL match on this exact string. SaveFinDistDetail
                // builds the same string for each receipt.
                string stack = customerID.PadRight (15);

                sourceID = stack + checkID;

                // Unposted dist numbers are read before the delete so their detail rows can be
                // removed first; once the distribution rows are gone these numbers can no longer
                // be found.
                query.Prepare (
                    "select CUSTOMER_ID, CHECK_ID, DIST_NO " +
                    " from VMFG.CASH_RECEIPT_DIST" +
                    " where CUSTOMER_ID = ? and CHECK_ID = ? and POSTING_STATUS = 'U' "
                );

                query.Parameters[0] = dataRow["CUSTOMER_ID"];
                query.Parameters[1] = dataRow["CHECK_ID"];
                query.FillDataSet (cashReceiptDistUnposted, "CASH_RECEIPT_DIST_UNPOSTED");

                foreach (Bridevel.Data.DataRow dr in cashReceiptDistUnposted.Tables["CASH_RECEIPT_DIST_UNPOSTED"].Rows) {
                    this.updaterFinDistDetail.Parameters[0] = "ARC";
                    this.updaterFinDistDetail.Parameters[1] = sourceID;
                    this.updaterFinDistDetail.Parameters[2] = dr["DIST_NO"];
                    this.updaterFinDistDetail.Execute();
                }

                // After this delete only posted distributions remain in the database for the
                // receipt. The max dist number and the reversal query below rely on that.
                this.updaterCashReceiptDist.Parameters[0] = dataRow["CUSTOMER_ID"];
                this.updaterCashReceiptDist.Parameters[1] = dataRow["CHECK_ID"];
                this.updaterCashReceiptDist.Execute ();

                int maxDistNo = 1;
                // this part of code is only for cash receipts modified from release 12.4.1
                // Get max distribution no. to allow dist nos. in sequence.
                if (dataRow.IsModified) {
                    // MAX is taken after the delete, so the new entries get the number after the
                    // highest posted one: with posted dist numbers 1 and 2, the rebuilt entries
                    // use 3. Rows that are not modified use 1.
                    query.Prepare("select MAX(DIST_NO) AS DIST_NO " +
                        " from VMFG.CASH_RECEIPT_DIST" +
                        " where CUSTOMER_ID = ? and CHECK_ID = ?");
                    query.Parameters [0] = dataRow ["CUSTOMER_ID"];
                    query.Parameters [1] = dataRow ["CHECK_ID"];
                    query.FillDataSet (dataSet, "CASH_RECEIPT_DIST");
                    if (dataSet.Tables ["CASH_RECEIPT_DIST"].Rows.Count != 0) {
                        maxDistNo = ((Bridevel.Data.DataRow)dataSet.Tables ["CASH_RECEIPT_DIST"].Rows [0]).ToInt32 ("DIST_NO");
                        maxDistNo++;
                    } else {
                        maxDistNo = 1;
                    }
                } else {
                    maxDistNo = 1;
                }

                int entryNumber = 0;
                int sourceLineNo = 0;

                // The new entries built in this method share maxDistNo; FindOrAdd separates them
                // by account, type, currency and site rather than by number.
                foreach (Bridevel.Data.DataRow drCashLine in dataRow.GetChildRows ("CASH_RECEIPT_LINE")) {
                    // Voided receipts skip the line entries entirely, leaving only the bank debit
                    // and the reversals below.
                    if (status != "X") {
                        sourceLineNo = drCashLine.ToInt32 ("LINE_NO");

                        string invoiceID = drCashLine.ToString ("RECV:INVOICE_ID");
                        decimal amountApplied = drCashLine.ToDecimal ("AMOUNT");
                        decimal discountApplied = drCashLine.ToDecimal ("DISCOUNT_APPLIED");
                        // The line's account is credited with amount plus discount, and the
                        // discount is debited separately. Example: a line of 90 with a discount of
                        // 10 credits 100 to its account and debits 10 to the discount account,
                        // while the bank debit carries the 90.
                        decimal allAmounts = amountApplied + discountApplied;

                        // A line without its own GL account credits the invoice's receivable
                        // account.
                        string accountID = drCashLine.ToString ("GL_ACCOUNT_ID");
                        if (accountID.Length == 0)
                            accountID = drCashLine.ToString ("RECV:RECV_GL_ACCT_ID");

                        FindOrAdd (this.cashReceiptDist, accountID, customerID, checkID, transCurrency, siteID,
                            "CR", allAmounts, maxDistNo, allAmounts, out entryNumber);
                        // The entry number FindOrAdd returned for the distribution is passed on,
                        // so the detail row points at that entry even when several lines merged
                        // into it.
                        FindOrAdd (this.finDistDetail, "ARC", accountID, sourceID, transCurrency, siteID,
                            "CR", allAmounts, maxDistNo, sourceLineNo, entryNumber);

                        // The transaction currency is excluded here because it already has its own
                        // entry above.
                        foreach (Bridevel.Data.DataRow drCurr in ((DataTable)currencyDataSet.Tables[0]).Select ("CURRENCY_ID <> '{0}'", "", transCurrency)) {
                            int decimals = drCurr.ToInt32 ("CURR_DIGITS");
                            string curr = drCurr.ToString ("CURRENCY_ID");
                            decimal buyRate = drCurr.ToDecimal ("BUY_RATE");
                            decimal conv = drCurr.ToDecimal ("CONVERSION_FACTOR");
                            // Each translated amount is rounded separately before it is added to
                            // ht, so totals can drift apart. Example: with BUY_RATE 1.5 and a
                            // factor of 1, a credit of 100 becomes 150 in ht, the discount of 10
                            // becomes 15 in ht2 and the bank debit of 90 becomes 135 in ht2,
                            // giving 150 against 150.
                            decimal conversion = MathExtensions.DecimalRound (allAmounts * buyRate * conv, decimals);
                            if (ht.ContainsKey (curr)) {
                                decimal amountHt = (decimal)ht [curr];
                                amountHt += conversion;
                                ht [curr] = amountHt;
                            } else {
                                ht.Add (curr, conversion);
                            }

                            FindOrAdd (this.cashReceiptDist, accountID, customerID, checkID, curr, siteID,
                                "CR", conversion, maxDistNo, allAmounts, out entryNumber);
                            FindOrAdd (this.finDistDetail, "ARC", accountID, sourceID, curr, siteID,
                                "CR", conversion, maxDistNo, sourceLineNo, entryNumber);
                        }

                        // A zero discount still calls FindOrAdd, so zero-amount rows can appear;
                        // the AMOUNT > 0 filters in the save methods skip them.
                        FindOrAdd (this.cashReceiptDist, this.glInterface.ReceivablesDiscountAcctID, customerID, checkID, transCurrency, siteID,
                            "DR", discountApplied, maxDistNo, discountApplied, out entryNumber);
                        FindOrAdd (this.finDistDetail, "ARC", this.glInterface.ReceivablesDiscountAcctID, sourceID, transCurrency, siteID,
                            "DR", discountApplied, maxDistNo, sourceLineNo, entryNumber);

                        foreach (Bridevel.Data.DataRow drCurr in ((DataTable)currencyDataSet.Tables[0]).Select ("CURRENCY_ID <> '{0}'", "", transCurrency)) {
                            int decimals = drCurr.ToInt32 ("CURR_DIGITS");
                            string curr = drCurr.ToString ("CURRENCY_ID");
                            decimal buyRate = drCurr.ToDecimal ("BUY_RATE");
                            decimal conv = drCurr.ToDecimal ("CONVERSION_FACTOR");
                            decimal conversion = MathExtensions.DecimalRound (discountApplied * buyRate * conv, decimals);
                            if (ht2.ContainsKey (curr)) {
                                decimal amountHt = (decimal)ht2 [curr];
                                amountHt += conversion;
                                ht2 [curr] = amountHt;
                            } else {
                                ht2.Add (curr, conversion);
                            }

                            FindOrAdd (this.cashReceiptDist, this.glInterface.ReceivablesDiscountAcctID, customerID, checkID, curr, siteID,
                                "DR", conversion, maxDistNo, discountApplied, out entryNumber);
                            FindOrAdd (this.finDistDetail, "ARC", this.glInterface.ReceivablesDiscountAcctID, sourceID, curr, siteID,
                                "DR", conversion, maxDistNo, sourceLineNo, entryNumber);
                        }
                    }
                }

                // Add in the bank account GL account
                FindOrAdd (this.cashReceiptDist, bankAccountArGlAcctID, customerID, checkID, transCurrency, siteID,
                    "DR", amount, maxDistNo, amount, out entryNumber);
                // SOURCE_LINE_NO -1 is used for the bank entry, which belongs to the receipt as a
                // whole rather than to one line.
                FindOrAdd (this.finDistDetail, "ARC", bankAccountArGlAcctID, sourceID, transCurrency, siteID,
                    "DR", amount, maxDistNo, -1, entryNumber);

                // Multicurrency support
                foreach (Bridevel.Data.DataRow drCurr in ((DataTable)currencyDataSet.Tables[0]).Select ("CURRENCY_ID <> '{0}'", "", transCurrency)) {
                    // These loops give ht2 an entry for every currency other than the transaction
                    // currency, the same set the line loops put into ht. The ht2 lookups in the
                    // balance checks depend on that.
                    int decimals = drCurr.ToInt32 ("CURR_DIGITS");
                    string curr = drCurr.ToString ("CURRENCY_ID");
                    decimal buyRate = drCurr.ToDecimal ("BUY_RATE");
                    decimal conv = drCurr.ToDecimal ("CONVERSION_FACTOR");
                    // Bank debits in each other currency are added to ht2 alongside the translated
                    // discounts.
                    decimal conversion = MathExtensions.DecimalRound (amount * buyRate * conv, decimals);
                    if (ht2.ContainsKey (curr)) {
                        decimal amountHt = (decimal)ht2 [curr];
                        amountHt += conversion;
                        ht2 [curr] = amountHt;
                    } else {
                        ht2.Add (curr, conversion);
                    }

                    FindOrAdd (this.cashReceiptDist, bankAccountArGlAcctID, customerID, checkID, curr, siteID,
                        "DR", conversion, maxDistNo, amount, out entryNumber);
                    FindOrAdd (this.finDistDetail, "ARC", bankAccountArGlAcctID, sourceID, curr, siteID,
                        "DR", conversion, maxDistNo, -1, entryNumber);
                }

                // reverse the distributions that have already been posted
                string sqlString =
                    "select AMOUNT, AMOUNT_TYPE, GL_ACCOUNT_ID, SITE_ID, " +
                        " CURRENCY_ID from VMFG.CASH_RECEIPT_DIST " +
                        " where CUSTOMER_ID = ? and CHECK_ID = ? and CURRENCY_ID = ? and POSTING_STATUS = 'P' " +
                        " order by CUSTOMER_ID, CHECK_ID, DIST_NO, ENTRY_NO ";

                // Posted distributions are read only in the transaction currency; their translated
                // copies are built again below from the rates now in currencyDataSet.
                query.Prepare(sqlString);
                query.Parameters[0] = customerID;
                query.Parameters[1] = checkID;
                query.Parameters[2] = transCurrency;
                query.Execute();

                while (query.Read()) {
                    decimal arDistAmount = Bridevel.Data.DataRow.ConvertToDecimal(query["AMOUNT"]);
                    // The negated amount makes FindOrAdd flip the entry type, so a posted CR of
                    // 100 becomes a DR of 100 that cancels it in the new distribution.
                    arDistAmount *= -1;
                    string arDistAmountType = Bridevel.Data.DataRow.ConvertToString(query["AMOUNT_TYPE"]);
                    string arDistGlAcctID = Bridevel.Data.DataRow.ConvertToString(query["GL_ACCOUNT_ID"]);
                    string arDistSiteID = Bridevel.Data.DataRow.ConvertToString(query["SITE_ID"]);
                    string arDistCurrID = Bridevel.Data.DataRow.ConvertToString(query["CURRENCY_ID"]);
                    // Insert records into the cash receipt distribution
                    FindOrAdd (this.cashReceiptDist, arDistGlAcctID, customerID, checkID,
                                      arDistCurrID, arDistSiteID,
                                      arDistAmountType, arDistAmount, maxDistNo, arDistAmount, out entryNumber);

                    // Multicurrency support
                    foreach (Bridevel.Data.DataRow drCurr in ((DataTable)currencyDataSet.Tables[0]).Select ("CURRENCY_ID <> '{0}'", "", transCurrency)) {
                        int decimals = drCurr.ToInt32 ("CURR_DIGITS");
                        string curr = drCurr.ToString ("CURRENCY_ID");
                        decimal buyRate = drCurr.ToDecimal ("BUY_RATE");
                        decimal conv = drCurr.ToDecimal ("CONVERSION_FACTOR");
                        decimal conversion = MathExtensions.DecimalRound (arDistAmount * buyRate * conv, decimals);
                        // The negative translated amount goes to the total of the original type
                        // and lowers it: a posted DR of 90 at rate 1.5 subtracts 135 from ht2,
                        // matching the CR of 135 that FindOrAdd books.
                        if (arDistAmountType == "DR") {
                            if (ht2.ContainsKey (curr)) {
                                decimal amountHt = (decimal)ht2 [curr];
                                amountHt += conversion;
                                ht2 [curr] = amountHt;
                            } else {
                                ht2.Add (curr, conversion);
                            }
                        } else {
                            if (ht.ContainsKey (curr)) {
                                decimal amountHt = (decimal)ht [curr];
                                amountHt += conversion;
                                ht [curr] = amountHt;
                            } else {
                                ht.Add (curr, conversion);
                            }
                        }

                        // Translated reversals use the receipt's site, while the
                        // transaction-currency reversal above keeps the site of the posted row.
                        FindOrAdd (this.cashReceiptDist, arDistGlAcctID, customerID, checkID,
                                        curr, siteID,
                                        arDistAmountType, conversion, maxDistNo, arDistAmount, out entryNumber);
                    }
                }

                // The detail rows still present for this source are those the earlier delete left.
                // They are reversed in the transaction currency with their own dist, line and
                // entry numbers.
                sqlString =
                        "select PROCESS_TYPE, SOURCE_ID, SOURCE_LINE_NO, SOURCE_DIST_NO, SOURCE_ENTRY_NO, " +
                        "AMOUNT_TYPE, GL_ACCOUNT_ID, CURRENCY_ID, SITE_ID, AMOUNT " +
                        " from VMFG.FIN_DIST_DETAIL" +
                        " where PROCESS_TYPE = 'ARC' and SOURCE_ID = ? and CURRENCY_ID = ? " +
                        " order by SOURCE_LINE_NO ";

                query.Prepare(sqlString);
                query.Parameters[0] = sourceID;
                query.Parameters[1] = transCurrency;
                query.Execute();

                // reverse the posted distribution details
                while (query.Read()) {
                    decimal apDistAmount = Bridevel.Data.DataRow.ConvertToDecimal(query["AMOUNT"]);
                    apDistAmount *= -1;
                    string apDistAmountType = Bridevel.Data.DataRow.ConvertToString(query["AMOUNT_TYPE"]);
                    string apDistGlAcctID = Bridevel.Data.DataRow.ConvertToString(query["GL_ACCOUNT_ID"]);
                    string apDistSiteID = Bridevel.Data.DataRow.ConvertToString(query["SITE_ID"]);
                    string apDistCurrID = Bridevel.Data.DataRow.ConvertToString(query["CURRENCY_ID"]);

                    // Insert records into the fin distribution detail table
                    int postedDistNo = Bridevel.Data.DataRow.ConvertToInt32(query["SOURCE_DIST_NO"]);
                    sourceLineNo = Bridevel.Data.DataRow.ConvertToInt32(query["SOURCE_LINE_NO"]);
                    entryNumber = Bridevel.Data.DataRow.ConvertToInt32(query["SOURCE_ENTRY_NO"]);

                    // Unlike the distribution reversals, these use postedDistNo, so the reversing
                    // detail rows sit under the posted dist number.
                    FindOrAdd (finDistDetail, "ARC", apDistGlAcctID,
                                           sourceID,
                                           apDistCurrID,
                                           apDistSiteID,
                                           apDistAmountType,
                                           apDistAmount, postedDistNo, sourceLineNo, entryNumber);

                    // Multicurrency support
                    foreach (Bridevel.Data.DataRow drCurr in ((DataTable)currencyDataSet.Tables[0]).Select ("CURRENCY_ID <> '{0}'", "", transCurrency)) {
                        int decimals = drCurr.ToInt32 ("CURR_DIGITS");
                        string curr = drCurr.ToString ("CURRENCY_ID");
                        decimal buyRate = drCurr.ToDecimal ("BUY_RATE");
                        decimal conv = drCurr.ToDecimal ("CONVERSION_FACTOR");
                        decimal conversion = MathExtensions.DecimalRound (apDistAmount * buyRate * conv, decimals);

                        // Translated detail reversals are not added to ht or ht2; the balance
                        // checks use the distribution totals only.
                        FindOrAdd (finDistDetail, "ARC", apDistGlAcctID,
                                               sourceID,
                                               curr,
                                               siteID,
                                               apDistAmountType,
                                               conversion, postedDistNo, sourceLineNo, entryNumber);
                    }
                }
                
                // Iterating the copy lets the rounding branch below change ht for the same key it
                // is examining.
                Hashtable h = CloneHash (ht);

                foreach (DictionaryEntry entry in h) {
					string key = entry.Key.ToString ();
                    decimal crAmount = (decimal)entry.Value;
                    decimal drAmount = (decimal)ht2 [key];

                    // Example: if ht holds 150.01 for a currency and ht2 holds 150.00, a DR of
                    // 0.01 goes to the rounding account and ht2 becomes 150.01. A difference the
                    // other way books a CR and raises ht.
                    if (crAmount != drAmount) {
                        // Get the currency rouding account for the differences
                        // in amounts

                        // first check to see if there's a currency rounding account; it's
                        // set up on the entity page in the accounting entity
                        using (Currency currencyObj = new Currency(this.databaseInstanceName)) {
                            currencyObj.Load(key);
                            // Only the CURRENCY_ENTITY row for this receipt's entity is used. If
                            // the currency has none, no rounding entry is made and the balance
                            // check below throws.
                            foreach (Bridevel.Data.DataRow dr in currencyObj.Tables["CURRENCY_ENTITY"].Rows) {
                                if (dr.ToString("ENTITY_ID") == entityID) {
                                    string roundingAccountID = dr.ToString("RND_ACCT_ID");

                                    // An entity row that has no rounding account throws at once
                                    // with the entity and currency.
                                    if (roundingAccountID.Length > 0) {
                                        if (crAmount > drAmount) {
                                            FindOrAdd (this.cashReceiptDist, roundingAccountID, customerID, checkID, key, siteID,
                                                "DR", crAmount - drAmount, maxDistNo, (decimal) 0.0, out entryNumber);
                                            FindOrAdd (this.finDistDetail, "ARC", roundingAccountID, sourceID, key, siteID,
                                                "DR", crAmount - drAmount, maxDistNo, -1, entryNumber);
                                            // Now, update ht2 with the rounding amount.
                                            decimal ht2Amount = (decimal)ht2 [key];
                                            ht2Amount += (crAmount - drAmount);
                                            ht2 [key] = ht2Amount;
                                        } else {
                                            FindOrAdd (this.cashReceiptDist, roundingAccountID, customerID, checkID, key, siteID,
                                                "CR", drAmount - crAmount, maxDistNo, (decimal) 0.0, out entryNumber);
                                            FindOrAdd (this.finDistDetail, "ARC", roundingAccountID, sourceID, key, siteID,
                                                "CR", drAmount - crAmount, maxDistNo, -1, entryNumber);

                                            // Now, update ht with the rounding amount.
                                            decimal htAmount = (decimal)ht [key];
                                            htAmount += (drAmount - crAmount);
                                            ht [key] = htAmount;
                                        }
                                    } else {
                                        // did not find a currency rounding account!
                                        throw new UserException(this, "CashReceiptCurrencyRoundingAccountNotFound", entityID, key);
                                    }
                                }
                            }
                        }
                    }
                }

                // After rounding, every currency must balance; any remaining difference throws
                // with the currency ID.
                foreach (DictionaryEntry entry in ht) {
					string key = entry.Key.ToString ();
                    decimal crAmount = ((decimal)entry.Value);
                    decimal drAmount = (decimal)ht2 [key];

                    if (crAmount != drAmount) {
                        throw new UserException(this, "CashReceiptDistributionOutOfBalance", key);
                    }
                }
            }
            finally {
                dataSet.Dispose();
                cashReceiptDistUnposted.Dispose();
                query.Dispose();
            }
        }

        /// <summary>
        /// Adds an amount to the in-memory distribution row with the same customer, check, account,
        /// type, currency and entity value, or creates a new row under distNo. entryNumber returns
        /// the ENTRY_NO of the row used. Callers pass the site ID as entityID, and it is stored in
        /// ENTITY_ID.
        /// </summary>
        void FindOrAdd(_CashReceiptDist receivableDist,
                        string accountID,
                        string customerID,
                        string checkID,
                        string currencyID,
                        string entityID,
                        string type,
                        decimal amount,
                        int distNo,
                        decimal nativeAmount,
                        out int entryNumber
                        )
        {
            // Initiliaze reference parameter.
            entryNumber = 0;
            bool found = false;
            // A negative amount is stored as a positive amount of the opposite type: CR -30
            // becomes DR 30.
            if (type == "CR" && amount < (decimal) 0.0) {
                type = "DR";
                amount = amount * -1.0M;
                nativeAmount = nativeAmount * -1.0M;
            } else if (type == "DR" && amount < (decimal) 0.0) {
                type = "CR";
                amount = amount * -1.0M;
                nativeAmount = nativeAmount * -1.0M;
            }

            // Rows are scanned in entry order and the first match wins, so repeated calls with the
            // same key keep adding to one row. Two lines crediting 100 and 50 to the same account
            // give one CR row of 150.
            foreach (Bridevel.Data.DataRow dataRow in receivableDist.Tables[0].Select ("", "ENTRY_NO ASC")) {
                string dataRowAccountID = dataRow.ToString ("GL_ACCT_ID");
                string dataRowType = dataRow.ToString ("TYPE");
                string dataRowCurrID = dataRow.ToString ("CURRENCY_ID");
                string dataRowEntityID = dataRow.ToString ("ENTITY_ID");
                string dataRowCustID = dataRow.ToString("CUSTOMER_ID");
                string dataRowCheckID = dataRow.ToString("CHECK_ID");
                if (dataRowCustID.Equals(customerID) && dataRowCheckID.Equals(checkID)) {
                    if (dataRowAccountID.Equals (accountID) && dataRowType.Equals (type) && dataRowCurrID.Equals (currencyID)
                        && dataRowEntityID.Equals (entityID)) {
                        decimal dataRowAmount = dataRow.ToDecimal ("AMOUNT");
                        dataRowAmount = dataRowAmount + amount;
                        dataRow ["AMOUNT"] = dataRowAmount;
                        found = true;
                        entryNumber = dataRow.ToInt32 ("ENTRY_NO");
                        break;
                    }
                }
            }

            if (!found) {
                Bridevel.Data.DataRow dataRow;
                // A new row takes its ENTRY_NO from NewInputRow. distNo is used only when a row is
                // created, so a merge keeps the dist number of the row that already existed.
                dataRow = receivableDist.NewInputRow (customerID, checkID, distNo);
                dataRow ["GL_ACCT_ID"] = accountID;
                dataRow ["ENTITY_ID"] = entityID;
                dataRow ["CURRENCY_ID"] = currencyID;
                dataRow ["TYPE"] = type;
                dataRow ["AMOUNT"] = amount;
                entryNumber = dataRow.ToInt32 ("ENTRY_NO");
            }
        }

        /// <summary>
        /// Detail counterpart of the method above. It merges by process type, source ID, account,
        /// amount type, currency, site and line number, or adds a row with the given dist and entry
        /// numbers, and returns nothing.
        /// </summary>
        void FindOrAdd(_FinDistDetail finDistDetail,
            string processType,
            string accountID,
            string sourceID,
            string currencyID,
            string siteID,
            string type,
            decimal amount,
            int distNo,
            int sourceLineNo,
            int entryNumber
        )
        {
            bool found = false;

            // Same sign flip as the distribution overload: a negative amount is stored as a
            // positive amount of the opposite type.
            if (type == "CR" && amount < (decimal) 0.0) {
                type = "DR";
                amount = amount * -1.0M;
            } else if (type == "DR" && amount < (decimal) 0.0) {
                type = "CR";
                amount = amount * -1.0M;
            }

            // Dist and entry numbers are not part of the match, so a later call for the same line
            // and account adds into a row that may carry a different entry number.
            foreach (Bridevel.Data.DataRow dataRow in finDistDetail.Tables[0].Select ("", "SOURCE_ENTRY_NO ASC")) {
                string dataRowPType = dataRow.ToString ("PROCESS_TYPE");
                string dataRowSrcID = dataRow.ToString ("SOURCE_ID");
                int dataRowSrcLineNo = dataRow.ToInt32 ("SOURCE_LINE_NO");
                string dataRowCurrID = dataRow.ToString ("CURRENCY_ID");
                string dataRowSiteID = dataRow.ToString ("SITE_ID");
                string dataRowAmountType = dataRow.ToString ("AMOUNT_TYPE");
                string dataRowAccountID = dataRow.ToString ("GL_ACCOUNT_ID");

                if (dataRowPType.Equals (processType) && dataRowSrcID.Equals (sourceID) && dataRowAccountID.Equals (accountID)
                    && dataRowAmountType.Equals (type) && dataRowCurrID.Equals (currencyID) && dataRowSiteID.Equals (siteID)
                    && dataRowSrcLineNo.Equals (sourceLineNo))
                {
                    decimal dataRowAmount = dataRow.ToDecimal ("AMOUNT");
                    dataRowAmount = dataRowAmount + amount;
                    dataRow ["AMOUNT"] = dataRowAmount;
                    found = true;
                    break;
                }
            }

            if (!found) {
                Bridevel.Data.DataRow dataRow;
                // distNo and entryNumber are used only here, when a new row is created.
                dataRow = finDistDetail.NewInputRow (processType, sourceID, sourceLineNo, distNo, entryNumber);
                dataRow ["PROCESS_TYPE"] = processType;
                dataRow ["GL_ACCOUNT_ID"] = accountID;
                dataRow ["SITE_ID"] = siteID;
                dataRow ["CURRENCY_ID"] = currencyID;
                dataRow ["AMOUNT_TYPE"] = type;
                dataRow ["AMOUNT"] = amount;
            }
        }
    }
}
