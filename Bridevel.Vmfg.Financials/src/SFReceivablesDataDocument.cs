/*
 * Keeps invoice (receivable) records and their general-ledger distribution in step when they are
 * saved. OnBeforeAll declares the RECEIVABLE table with its lookups and child tables, and
 * OnAfterLoad sets column defaults and allowed values. Each save runs in a fixed order.
 * OnBeforeSave creates the helper objects and prepared statements. OnSaveRow fills defaults and
 * validates the header and its lines, then rebuilds the distribution in the in-memory
 * receivableDist and finDistDetail buffers. OnAfterSave writes those buffers and the per-currency
 * totals. The fields currencyDataSet, sourceID and the two buffers carry state from OnSaveRow to
 * OnAfterSave, so each save must pass through OnSaveRow before OnAfterSave.
 */
using System;
using System.Collections;
using Bridevel.DataLogic;
using Bridevel.Data;
using Bridevel.BusinessLogic;
using Bridevel.Math;
using Utility = Bridevel.Vmfg.Shared.Utility;

namespace Bridevel.Vmfg.Financials
{
	/// <summary>
	/// The receivables data document.
	/// </summary>
	public class SFReceivablesDataDocument : DataDocument
	{
		/// <summary>
		/// Used only to finalize RECEIVABLE_BINARY rows in OnSaveRow.
		/// </summary>
		private Utility utility = new Utility();

		/// <summary>
		/// Created and loaded in OnBeforeAll, then loaded again in OnBeforeSave once its EntityID
		/// is set from the first receivable's site. Supplies DataspaceVersion, SystemCurrencyID and
		/// NewVatEnabled.
		/// </summary>
		private Bridevel.Vmfg.Shared.ApplGlobal applGlobal;
		/// <summary>
		/// LoadCurrencies fills its ENTITY_CURRENCY table, one row per currency with rates and
		/// digits. FinalizeReceivableDist and OnAfterSave then read it as Tables[0], because it is
		/// the only table ever filled into this set.
		/// </summary>
		private Bridevel.Data.DataSet currencyDataSet = new Bridevel.Data.DataSet();
		/// <summary>
		/// Created in OnBeforeSave but loaded for a site only in OnSaveRow. It must be loaded
		/// before its default receivable, revenue, commission and deferred-revenue accounts are
		/// read.
		/// </summary>
		private GLInterfaceAccounts glInterface;
		/// <summary>
		/// Set to the invoice id by FinalizeReceivableDist. It becomes SOURCE_ID on every
		/// finDistDetail row and is the filter in SaveFinDistDetail, so it holds the id of the last
		/// receivable finalized.
		/// </summary>
		private string sourceID = "";
		/// <summary>
		/// In-memory RECEIVABLE_DIST entries built by the receivableDist overload of FindOrAdd and
		/// written by SaveReceivableDist after the dataset save.
		/// </summary>
		private _ReceivableDist receivableDist;
		/// <summary>
		/// In-memory FIN_DIST_DETAIL entries built by the finDistDetail overload of FindOrAdd and
		/// written by SaveFinDistDetail.
		/// </summary>
		private _FinDistDetail finDistDetail;
		/// <summary>
		/// Deletes an invoice's unposted ('U') distribution rows before FinalizeReceivableDist
		/// rebuilds them.
		/// </summary>
		private Updater updaterReceivableDist;
		/// <summary>
		/// Inserts one RECEIVABLE_DIST row per buffered entry in SaveReceivableDist.
		/// </summary>
		private Updater updaterReceivableDist2;
		/// <summary>
		/// Deletes FIN_DIST_DETAIL rows for one process type, source and distribution number.
		/// </summary>
		private Updater updaterFinDistDetail;
		/// <summary>
		/// Inserts one FIN_DIST_DETAIL row per buffered entry in SaveFinDistDetail.
		/// </summary>
		private Updater updaterFinDistDetail2;
		/// <summary>
		/// When an invoice is voided, clears the invoice link and trigger fields on the customer
		/// line billing rows that point to it.
		/// </summary>
		private Updater updaterCustLineBilling;
		/// <summary>
		/// When an invoice is voided, clears PREPAY_INVOICE_ID on any other receivable that named
		/// it as its prepayment invoice.
		/// </summary>
		private Updater updaterReceivable;

		internal enum Action
		{
			Nothing = 0,
			Insert = 1,
			Update = 2,
			Delete = 3,
		}

		#region Construction

		/// <summary>
		/// Create a document object.
		/// </summary>
		public SFReceivablesDataDocument() : base() {}

		#endregion

		#region Events

		/// <summary>
		/// Called before all events.
		/// </summary>
		protected override void OnBeforeAll()
		{
			// The base setup runs before the tables are declared here.
			base.OnBeforeAll();

			// create applglobal object
			this.applGlobal = new Bridevel.Vmfg.Shared.ApplGlobal(this.DatabaseInstanceName);
			// Registered so the document disposes it with its other helper objects.
			this.disposables.Add(this.applGlobal);
			this.applGlobal.Load();

			#region Table definitions

			// RECEIVABLE is the master table, keyed by INVOICE_ID; every related and child table
			// below hangs off it or off RECEIVABLE_LINE.
			TableDefinition table = this.DeclareTable("VMFG", "RECEIVABLE", "INVOICE_ID");
			// Customer lookup through CUSTOMER_ID. The listed columns appear on the receivable row
			// as VMFG:CUSTOMER:<column> and feed SetTerms and the receivable account default.
			RelatedTableDefinition tableCustomer = table.AddRelatedTable(null, "VMFG", "CUSTOMER", "CUSTOMER_ID", "ID");
			tableCustomer.DataColumnNames = DataObject.CreateStringArray("SALESREP_ID", "TERMS_NET_TYPE", "TERMS_NET_DAYS", "TERMS_NET_DATE", "TERMS_DISC_TYPE", "TERMS_DISC_DAYS", "TERMS_DISC_DATE", "TERMS_DISC_PERCENT", "TERMS_DESCRIPTION", "FREIGHT_TERMS", "DEF_TRANS_CURRENCY", "CURRENCY_ID", "DEF_RECV_ACCT_ID", "VAT_BOOK_CODE_I", "VAT_BOOK_CODE_M", "VAT_EXEMPT", "VAT_DISCOUNTED", "VAT_ALWAYS_DISC", "VAT_CODE", "VAT_OVERRIDE_SEQ");
			// Checks the receivable's SALESREP_ID against SALES_REP.ID; a missing rep raises the
			// SalesrepNotFound message.
			RelatedTableDefinition tableSalesRep = table.AddRelatedTable(null, "VMFG", "SALES_REP");
			tableSalesRep.NotFoundErrorMessageName = "SalesrepNotFound";
			tableSalesRep.ParentColumnNames = DataObject.CreateStringArray("SALESREP_ID");
			tableSalesRep.KeyColumnNames = DataObject.CreateStringArray("ID");
			tableCustomer.NotFoundErrorMessageName = "CustomerNotFound";
			// The site lookup brings in ENTITY_ID, read elsewhere as VMFG:SITE:ENTITY_ID to choose
			// the entity for currencies, exchange rates and the rounding account.
			RelatedTableDefinition tableSite = table.AddRelatedTable(null, "VMFG", "SITE", "SITE_ID", "ID", new string[] {"ENTITY_ID", "SITE_NAME"});
			tableSite.NotFoundErrorMessageName = "SiteNotFound";
			// The parent column is the site's joined ENTITY_ID rather than a RECEIVABLE column, so
			// the accounting entity check depends on the site lookup above.
			RelatedTableDefinition tableAccountingEntityID = table.AddRelatedTable(null, "VMFG", "ACCOUNTING_ENTITY", "VMFG:SITE:ENTITY_ID", "ID", "ENTITY_NAME");
			tableAccountingEntityID.NotFoundErrorMessageName = "AccountingEntityNotFound";
			// Validates the receivable's CURRENCY_ID against the CURRENCY table.
			RelatedTableDefinition tableCurrency = table.AddRelatedTable(null, "VMFG", "CURRENCY", "CURRENCY_ID", "ID");
			tableCurrency.NotFoundErrorMessageName = "CurrencyNotFound";
			// A prepayment order must exist and have a STATUS other than 'X'. A missing order and
			// an order excluded by the where clause raise different messages.
			RelatedTableDefinition tablePrepayOrder = table.AddRelatedTable(null, "VMFG", "CUSTOMER_ORDER");
			tablePrepayOrder.NotFoundErrorMessageName = "PrepayOrderNotFound";
			tablePrepayOrder.AdditionalWhereClause = "STATUS <> 'X'";
			tablePrepayOrder.NotAvailableErrorMessageName = "PrepayOrderInvalid";
			tablePrepayOrder.ParentColumnNames = DataObject.CreateStringArray("PREPAY_ORDER_ID");
			tablePrepayOrder.KeyColumnNames = DataObject.CreateStringArray("ID");
			tablePrepayOrder.DataColumnNames = DataObject.CreateStringArray("STATUS", "CUSTOMER_ID");
			// RECEIVABLE refers to itself here: PREPAY_INVOICE_ID must name another receivable
			// whose STATUS is not 'X'.
			RelatedTableDefinition tablePrepayInvoice = table.AddRelatedTable(null, "VMFG", "RECEIVABLE");
			tablePrepayInvoice.NotFoundErrorMessageName = "PrepayInvoiceNotFound";
			tablePrepayInvoice.AdditionalWhereClause = "STATUS <> 'X'";
			tablePrepayInvoice.NotAvailableErrorMessageName = "PrepayInvoiceInvalid";
			tablePrepayInvoice.ParentColumnNames = DataObject.CreateStringArray("PREPAY_INVOICE_ID");
			tablePrepayInvoice.KeyColumnNames = DataObject.CreateStringArray("INVOICE_ID");
			tablePrepayInvoice.DataColumnNames = DataObject.CreateStringArray("STATUS", "CUSTOMER_ID");
			// The receivable account must be a non-summary ACCOUNT row; a summary account raises
			// ReceivableGLAcctIDInvalid.
			RelatedTableDefinition tableReceivableAccount = table.AddRelatedTable(null, "VMFG", "ACCOUNT");
			tableReceivableAccount.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
			tableReceivableAccount.NotFoundErrorMessageName = "ReceivableGLAcctIDNotFound";
			tableReceivableAccount.NotAvailableErrorMessageName = "ReceivableGLAcctIDInvalid";
			tableReceivableAccount.ParentColumnNames = DataObject.CreateStringArray("RECV_GL_ACCT_ID");
			tableReceivableAccount.KeyColumnNames = DataObject.CreateStringArray("ID");
			tableReceivableAccount.DataColumnNames = DataObject.CreateStringArray("TYPE", "SUMMARY_ACCOUNT");
			// Validates TERMS_ID against the TERMS table.
			RelatedTableDefinition tableTerms = table.AddRelatedTable(null, "VMFG", "TERMS", "TERMS_ID", "ID");
			tableTerms.NotFoundErrorMessageName = "TermsNotFound";
			// Each child table shares INVOICE_ID with the header. The second key column (TYPE,
			// CURRENCY_ID, PROMISE_DATE, LINE_NO) tells the child rows of one invoice apart.
			TableDefinition tableBinary = table.AddChildTable("RECEIVABLE_BINARY", "INVOICE_ID", "TYPE");
			TableDefinition tableCurr = table.AddChildTable("RECEIVABLE_CURR", "INVOICE_ID", "CURRENCY_ID");
			TableDefinition tableSched = table.AddChildTable("RECEIVABLE_SCHED", "INVOICE_ID", "PROMISE_DATE");
			TableDefinition tableLine = table.AddChildTable("RECEIVABLE_LINE", "INVOICE_ID", "LINE_NO");
			// The line's customer order lookup brings contact, sales rep, territory and ship-to
			// values onto each RECEIVABLE_LINE row.
			RelatedTableDefinition tableCustOrder = tableLine.AddRelatedTable(null, "VMFG", "CUSTOMER_ORDER");
			tableCustOrder.ParentColumnNames = DataObject.CreateStringArray("CUST_ORDER_ID");
			tableCustOrder.KeyColumnNames = DataObject.CreateStringArray("ID");
			tableCustOrder.DataColumnNames = DataObject.CreateStringArray("CONTACT_HONORIFIC", "CONTACT_LAST_NAME", "CONTACT_FIRST_NAME", "CONTACT_INITIAL", "CONTACT_PHONE", "CONTACT_FAX", "SALESREP_ID", "TERRITORY", "CUSTOMER_PO_REF", "SHIP_TO_ADDR_NO", "SHIPTO_ID", "SALES_TAX_GROUP_ID");
			tableCustOrder.NotFoundErrorMessageName = "CustOrderNotFound";
			// Matches a line to its order line by order id and line number; the key column LINE_NO
			// pairs with the line's CUST_ORDER_LINE_NO.
			RelatedTableDefinition tableCustOrderLine = tableLine.AddRelatedTable(null, "VMFG", "CUST_ORDER_LINE");
			tableCustOrderLine.ParentColumnNames = DataObject.CreateStringArray("CUST_ORDER_ID", "CUST_ORDER_LINE_NO");
			tableCustOrderLine.KeyColumnNames = DataObject.CreateStringArray("CUST_ORDER_ID", "LINE_NO");
			tableCustOrderLine.DataColumnNames = DataObject.CreateStringArray("SHIPTO_ID");
			tableCustOrderLine.NotFoundErrorMessageName = "CustOrderLineNotFound";
			// Matches a line to a shipper line by order, order line, packlist and packlist line,
			// and brings back USER_SHIPPED_QTY.
			RelatedTableDefinition tableShipperLine = tableLine.AddRelatedTable(null, "VMFG", "SHIPPER_LINE");
			tableShipperLine.ParentColumnNames = DataObject.CreateStringArray("CUST_ORDER_ID", "CUST_ORDER_LINE_NO", "PACKLIST_ID", "PACKLIST_LINE_NO");
			tableShipperLine.KeyColumnNames = DataObject.CreateStringArray("CUST_ORDER_ID", "CUST_ORDER_LINE_NO", "PACKLIST_ID", "LINE_NO");
			tableShipperLine.DataColumnNames = DataObject.CreateStringArray("USER_SHIPPED_QTY");
			tableShipperLine.NotFoundErrorMessageName = "ShipperLineNotFound";
			// The "GL" and "VAT" prefixes keep the two ACCOUNT lookups on the line apart. Each
			// checks a different column and rejects summary accounts with its own message.
			RelatedTableDefinition tableGLAccount = tableLine.AddRelatedTable("GL", "VMFG", "ACCOUNT");
			tableGLAccount.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
			tableGLAccount.NotFoundErrorMessageName = "GLAcctIDNotFound";
			tableGLAccount.NotAvailableErrorMessageName = "GLAcctIDInvalid";
			tableGLAccount.ParentColumnNames = DataObject.CreateStringArray("GL_ACCOUNT_ID");
			tableGLAccount.KeyColumnNames = DataObject.CreateStringArray("ID");
			tableGLAccount.DataColumnNames = DataObject.CreateStringArray("TYPE", "SUMMARY_ACCOUNT");
			// Validates the line's VAT_GL_ACCT_ID the same way as the revenue account, with
			// VAT-specific messages.
			RelatedTableDefinition tableVATAccount = tableLine.AddRelatedTable("VAT", "VMFG", "ACCOUNT");
			tableVATAccount.AdditionalWhereClause = "SUMMARY_ACCOUNT <> 'Y'";
			tableVATAccount.NotFoundErrorMessageName = "VatGLAcctIDNotFound";
			tableVATAccount.NotAvailableErrorMessageName = "VatGLAcctIDInvalid";
			tableVATAccount.ParentColumnNames = DataObject.CreateStringArray("VAT_GL_ACCT_ID");
			tableVATAccount.KeyColumnNames = DataObject.CreateStringArray("ID");
			tableVATAccount.DataColumnNames = DataObject.CreateStringArray("TYPE", "SUMMARY_ACCOUNT");
			// Validates the line's VAT_CATEGORY against VAT_CATEGORY.ID.
			RelatedTableDefinition tableVATCategory = tableLine.AddRelatedTable(null, "VMFG", "VAT_CATEGORY", "VAT_CATEGORY", "ID");
			tableVATCategory.NotFoundErrorMessageName = "VatCategoryNotFound";
			// Distribution rows are keyed by invoice, distribution number, entry number and
			// currency, so one entry number can hold a row per currency.
			TableDefinition tableDist = table.AddChildTable("RECEIVABLE_DIST", "INVOICE_ID", "DIST_NO", "ENTRY_NO", "CURRENCY_ID");
			// Sales rep share rows are keyed by invoice and the sharing rep's id.
			TableDefinition tableShare = table.AddChildTable("RECEIVABLE_SHARE", "INVOICE_ID", "SHARE_SALESREP_ID");


			#endregion
		}

		/// <summary>
		/// Called after the document is loaded.
		/// </summary>
		/// <param name="dataSet"></param>
		/// <param name="keyValues"></param>
		/// <remarks>This <c>DataSet</c> contains only the tables defined in the schema file.</remarks>
		protected override void OnAfterLoad(DataSet dataSet, object[] keyValues)
		{
			// The base load runs first so the dataset tables exist before their columns are
			// adjusted.
			base.OnAfterLoad(dataSet, keyValues);			
			// True when the dataspace version is 7.0.0 or later. Only then are defaults set for
			// the prepayment-applied line columns.
			bool compareToNew = (this.CompareDataspaceVersions(this.applGlobal.DataspaceVersion, "7.0.0") >= 0);
			// Money columns start at zero, so new invoices give ValidateReceivableAmounts and the
			// distribution numeric values instead of nulls.
			dataSet.Tables["RECEIVABLE"].Columns["TOTAL_AMOUNT"].DefaultValue = 0;
			dataSet.Tables["RECEIVABLE"].Columns["PAID_AMOUNT"].DefaultValue = 0;
			dataSet.Tables["RECEIVABLE"].Columns["DISCOUNT_GIVEN"].DefaultValue = 0;
			dataSet.Tables["RECEIVABLE"].Columns["COMM_PAID_AMOUNT"].DefaultValue = 0;
			Bridevel.Data.DataColumn typeColumn = (Bridevel.Data.DataColumn)dataSet.Tables["RECEIVABLE"].Columns["TYPE"];
			// New receivables default to type "I"; the range list limits TYPE to I, M or U.
			typeColumn.DefaultValue = "I";
			typeColumn.RangeList = "I,M,U";
			Bridevel.Data.DataColumn statusColumn = (Bridevel.Data.DataColumn)dataSet.Tables["RECEIVABLE"].Columns["STATUS"];
			// STATUS defaults to "A". "X" is the value the save logic treats as voided.
			statusColumn.DefaultValue = "A";
			statusColumn.RangeList = "A,X";
			Bridevel.Data.DataColumn freightTermsColumn = (Bridevel.Data.DataColumn)dataSet.Tables["RECEIVABLE"].Columns["FREIGHT_TERMS"];
			// FREIGHT_TERMS defaults to "B" and is limited to B, P or C; SetTerms fills it from
			// the customer only while it is null.
			freightTermsColumn.DefaultValue = "B";
			freightTermsColumn.RangeList = "B,P,C";
			((Bridevel.Data.DataColumn)dataSet.Tables["RECEIVABLE"].Columns["TERMS_DISC_TYPE"]).RangeList = "A,M,D,N,E";
			((Bridevel.Data.DataColumn)dataSet.Tables["RECEIVABLE"].Columns["TERMS_NET_TYPE"]).RangeList = "A,M,D,N,E,I";
			// Purge flag defaults to "N" and takes only N or Y.
			Bridevel.Data.DataColumn markedForPurgeColumn = (Bridevel.Data.DataColumn)dataSet.Tables["RECEIVABLE"].Columns["MARKED_FOR_PURGE"];
			markedForPurgeColumn.DefaultValue = "N";
			markedForPurgeColumn.RangeList = "N,Y";
			// Both rates default to 1, so a new receivable carries a neutral exchange rate until
			// one is set.
			dataSet.Tables["RECEIVABLE"].Columns["BUY_RATE"].DefaultValue = 1;
			dataSet.Tables["RECEIVABLE"].Columns["SELL_RATE"].DefaultValue = 1;
			// Flag column limited to N or Y, defaulting to N.
			Bridevel.Data.DataColumn userExchRateColumn = (Bridevel.Data.DataColumn)dataSet.Tables["RECEIVABLE"].Columns["USER_EXCH_RATE"];
			userExchRateColumn.DefaultValue = "N";
			userExchRateColumn.RangeList = "N,Y";
			// Commission percent defaults to 0 and must stay within 0 to 100.
			// FinalizeReceivableDist turns it into a commission of amount * pct / 100.
			Bridevel.Data.DataColumn commissionPctColumn = (Bridevel.Data.DataColumn)dataSet.Tables["RECEIVABLE_LINE"].Columns["COMMISSION_PCT"];
			commissionPctColumn.DefaultValue = 0;
			commissionPctColumn.RangeHigh = "100";
			commissionPctColumn.RangeLow = "0";
			// Line amount defaults to 0 so the sum in ValidateReceivableAmounts has a value for
			// every line.
			dataSet.Tables["RECEIVABLE_LINE"].Columns["AMOUNT"].DefaultValue = 0;
			// The prepayment-applied defaults are set only on 7.0.0 or later dataspaces, matching
			// compareToNew above.
			if(compareToNew)
			{
				dataSet.Tables["RECEIVABLE_LINE"].Columns["PREPAY_APPLIED_AMT"].DefaultValue = 0.0;
				dataSet.Tables["RECEIVABLE_LINE"].Columns["PREPAY_APPLIED_VAT"].DefaultValue = 0.0;
			}

		}		

		/// <summary>
		/// Called before the DataSet is saved.
		/// </summary>
		/// <param name="dataSet"></param>
		protected override void OnBeforeSave(DataSet dataSet)
		{
			// Base processing runs before the entity and helpers are set up.
			base.OnBeforeSave(dataSet);

			// get the entity_id from the site_id in the receivable table
			this.applGlobal.EntityID = dataSet.Tables["RECEIVABLE"].Rows[0]["VMFG:SITE:ENTITY_ID"].ToString();
			// Reload so SystemCurrencyID and the other settings reflect the entity just assigned.
			this.applGlobal.Load();

			// Distribution rows with no SITE_ID take the header's site. Only nulls are filled; an
			// existing site is kept.
			string siteId = dataSet.Tables["RECEIVABLE"].Rows[0]["SITE_ID"].ToString();
			foreach(DataRow drDist in dataSet.Tables["RECEIVABLE_DIST"].Rows)
			{
				if(drDist["SITE_ID"] == System.DBNull.Value)
				{
					// Fills in the header's site for a distribution row that has none.
					drDist["SITE_ID"] = siteId;
				}
			}		
			


			// create this document's GL interface accounts object for default GL accounts
			this.glInterface = new GLInterfaceAccounts(this.DatabaseInstanceName);
			// Disposed with the document. Its accounts are filled later, per row, by
			// glInterface.Load in OnSaveRow.
			this.disposables.Add(this.glInterface);

			// Create an updater for REC_DIST a second version
			this.updaterReceivableDist2 = this.NewUpdater("RECEIVABLE_DIST");
			// The column order here is the parameter order SaveReceivableDist fills, indexes 0 to
			// 11, ending with CURRENCY_ID and NATIVE.
			this.updaterReceivableDist2.Prepare("insert into RECEIVABLE_DIST" +
				"  (INVOICE_ID, DIST_NO, ENTRY_NO, AMOUNT, AMOUNT_TYPE, GL_ACCOUNT_ID, NATIVE_AMOUNT," +
				"   POSTING_DATE, POSTING_STATUS, SITE_ID," +
				"   CURRENCY_ID, NATIVE) ");

			// create the receivables distribution
			this.receivableDist = new _ReceivableDist(this.DatabaseInstanceName);
			// A fresh detail buffer is made on every save alongside the distribution buffer.
			this.finDistDetail = new _FinDistDetail(this.DatabaseInstanceName);
			this.disposables.Add(this.finDistDetail);
			this.disposables.Add(this.receivableDist);
			// receivableDist is prepared here before FindOrAdd adds rows to it during OnSaveRow.
			receivableDist.Prepare();

			// FinalizeReceivableDist runs this before rebuilding; only unposted rows are removed,
			// and posted ones stay as history.
			this.updaterReceivableDist = this.NewUpdater("RECEIVABLE_DIST");
			this.updaterReceivableDist.Prepare("delete from " +
				" RECEIVABLE_DIST " +
				" where INVOICE_ID = ?" +
				" and POSTING_STATUS = 'U' ");

			// Run from FinalizeReceivable only when an existing receivable is saved with STATUS
			// "X".
			this.updaterCustLineBilling = this.NewUpdater("CUST_LINE_BILLING");
			this.updaterCustLineBilling.Prepare("update CUST_LINE_BILLING set INVOICE_ID = NULL, TRIGGERED_FLAG = 'N', TRIGGERED_DATE\t= null where INVOICE_ID = ?");

			// Run with the voided invoice's id, so no other receivable keeps it as its prepayment
			// invoice.
			this.updaterReceivable = this.NewUpdater("RECEIVABLE");
			this.updaterReceivable.Prepare("update RECEIVABLE set PREPAY_INVOICE_ID = NULL where PREPAY_INVOICE_ID = ?");			

			// create updater for fin_dist_detail_2
			this.updaterFinDistDetail2 = this.NewUpdater("FIN_DIST_DETAIL");
			// The ten columns match parameters 0 to 9 as SaveFinDistDetail fills them, beginning
			// with PROCESS_TYPE ("ARI").
			this.updaterFinDistDetail2.Prepare("insert into FIN_DIST_DETAIL" +
				"  (PROCESS_TYPE, SOURCE_ID, SOURCE_LINE_NO, SOURCE_DIST_NO, SOURCE_ENTRY_NO, AMOUNT_TYPE, GL_ACCOUNT_ID," +
				"    CURRENCY_ID, SITE_ID, AMOUNT) ");

			// create an updater for FIN_DIST_DETAIL
			this.updaterFinDistDetail = this.NewUpdater("FIN_DIST_DETAIL");
			// FinalizeReceivableDist runs this once per unposted distribution number it finds,
			// with process type "ARI" and the current invoice id.
			this.updaterFinDistDetail.Prepare("delete from " +
				" FIN_DIST_DETAIL " +
				" where PROCESS_TYPE = ? and SOURCE_ID = ? and SOURCE_DIST_NO = ? ");

			// Set the user id on the new receivable
			Bridevel.Data.Instance instanceInfo = Bridevel.Data.Dbms.GetInstanceInfo(this.databaseInstanceName);			
			// OnSaveRow runs after this, so FinalizeReceivable's fallback to instanceInfo.UserID
			// applies only if LocalUserID leaves the column null.
			foreach(DataRow receivable in dataSet.Tables["RECEIVABLE"].Rows)
			{
				if(receivable["USER_ID"] == System.DBNull.Value)
				{
					// Only rows without a USER_ID get one; rows that already have a user keep it.
					receivable["USER_ID"] = instanceInfo.LocalUserID;
				}
			}
		}
		

		

		/// <summary>
		/// This method allows for finalizing each row from each table in the logic method.
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="dataRow"></param>
		protected override void OnSaveRow(string tableName, Bridevel.Data.DataRow dataRow)
		{
			// Base row handling runs before any finalizing.
			base.OnSaveRow(tableName, dataRow);

			// if its a delete action then don't do any finalizing.
			if(dataRow.IsDeleted == true)
			{
				// Deleted rows are left unchanged; their distribution is not rebuilt.
				return;
			}

			// A header row drives the whole invoice: defaults, validation, lines and distribution
			// are handled in one pass.
			if (tableName ==	"RECEIVABLE")
			{
				if(dataRow.IsNull("INVOICE_DATE") == true)
				{
					// Must happen before LoadCurrencies, which uses INVOICE_DATE as the as-of date
					// for exchange rates.
					dataRow["INVOICE_DATE"] = DateTime.Today;
				}
				// Currency rates must be loaded before FinalizeReceivableDist converts amounts
				// into the other currencies.
				LoadCurrencies(dataRow);
				// Loads the site's default accounts. FinalizeReceivable and FinalizeReceivableLine
				// read them to fill empty account columns.
				glInterface.Load( dataRow.ToString("SITE_ID"));
				// Throws if totals don't match, the posting date has no active period, or a posted
				// or printed invoice is changed. In those cases no distribution is built.
				FinalizeReceivable(dataRow);
				// Lines are finalized before the distribution is built, so every line has its GL
				// and VAT accounts when FinalizeReceivableDist reads them.
				foreach(Bridevel.Data.DataRow lineRow in dataRow.GetChildRows("RECEIVABLE_LINE"))
				{
					if(lineRow.IsDeleted == false)
					{
						// Deleted lines are skipped because they contribute nothing to the
						// distribution.
						FinalizeReceivableLine(lineRow);
					}
				}
				// Runs last, after header and lines carry their final accounts and currency.
				FinalizeReceivableDist(dataRow);
			}
			else if (tableName ==	"RECEIVABLE_LINE") 
			{
				// A line saved on its own is finalized again. The defaults come out the same,
				// since FinalizeReceivableLine only fills empty columns apart from clearing
				// VAT_CODE when the new VAT is off.
				FinalizeReceivableLine(dataRow);
			}
			else if (tableName == "RECEIVABLE_BINARY")
			{
				// Binary attachment rows are finalized by the shared utility.
				utility.FinalizeBinary(dataRow);
			}
		}

		/// <summary>
		/// Called after the DataSet is saved.
		/// </summary>
		/// <param name="dataSet"></param>
		protected override void OnAfterSave(Bridevel.Data.DataSet dataSet)
		{
			// The receivable rows are written by the base save; the buffered distribution is
			// written after that.
			base.OnAfterSave (dataSet);
			
			// Writes the in-memory distribution first, then the detail rows, then the currency
			// totals.
			this.SaveReceivableDist(dataSet);	//Save the receivable dist table			

			// Detail rows come from finDistDetail, filtered by the sourceID set during
			// FinalizeReceivableDist.
			this.SaveFinDistDetail(dataSet);

			// Loop all the receivables.
			foreach(Bridevel.Data.DataRow receivable in dataSet.Tables["RECEIVABLE"].Select(null,"INVOICE_ID ASC"))
			{
				// Loop all the currencey rows.
				foreach(Bridevel.Data.DataRow currency in this.currencyDataSet.Tables[0].Rows)
				{
					// Every currency row from the last LoadCurrencies call is written for every
					// receivable in the set.
					SaveCurrency(currency, receivable);
				}
			}
		}

		
		/// <summary>
		/// Save the FIN_DIST_DETAIL info
		/// </summary>
		/// <param name="dataSet"></param>
		private void SaveFinDistDetail(Bridevel.Data.DataSet dataSet)
		{
			// Receivables are taken in INVOICE_ID order. The filter below depends only on
			// this.sourceID and not on the loop row.
			foreach(System.Data.DataRow receivable in dataSet.Tables[0].Select(null,"INVOICE_ID ASC"))			
			{
				// Keeps rows for the current source with a positive amount. FindOrAdd stores
				// negative CR or DR amounts as positive with the opposite type, so this in effect
				// drops zero-amount entries.
				string lineFilter = Bridevel.Data.DataTable.FormatExpression(
					"SOURCE_ID = '{0}' AND AMOUNT > 0  ",
					this.sourceID);
				// Entries are inserted in distribution and entry number order.
				foreach(Bridevel.Data.DataRow finDistDetailHeader in this.finDistDetail.Tables[0].Select(lineFilter, "SOURCE_DIST_NO, SOURCE_ENTRY_NO ASC"))
				{
					// afterdataset update, but before save
					updaterFinDistDetail2.Parameters[0] = "ARI";
					// Parameter order follows the column list prepared in OnBeforeSave; the
					// process type is fixed to "ARI".
					updaterFinDistDetail2.Parameters[1] = this.sourceID;
					updaterFinDistDetail2.Parameters[2] = finDistDetailHeader["SOURCE_LINE_NO"];
					updaterFinDistDetail2.Parameters[3] = finDistDetailHeader["SOURCE_DIST_NO"];
					updaterFinDistDetail2.Parameters[4] = finDistDetailHeader["SOURCE_ENTRY_NO"];
					updaterFinDistDetail2.Parameters[5] = finDistDetailHeader["AMOUNT_TYPE"];
					updaterFinDistDetail2.Parameters[6] = finDistDetailHeader["GL_ACCOUNT_ID"];
					updaterFinDistDetail2.Parameters[7] = finDistDetailHeader["CURRENCY_ID"];
					updaterFinDistDetail2.Parameters[8] = finDistDetailHeader["SITE_ID"];
					updaterFinDistDetail2.Parameters[9] = finDistDetailHeader["AMOUNT"];
					// One insert per detail row that passed the filter.
					updaterFinDistDetail2.Execute();
				}
			}
		}

		/// <summary>
		/// Save a currency if its exchange rate is different then that of its base currenct.
		/// </summary>
		/// <param name="currencyRow"></param>
		/// <param name="invoiceRow"></param>
		private void SaveCurrency(DataRow currencyRow, DataRow invoiceRow)
		{
			// Set to false when a row for this currency and invoice already exists, switching from
			// insert to update.
			bool insertFlag = true;

			using(Query query = this.NewQuery())
			{
				// Checks for an existing RECEIVABLE_CURR row for this invoice and currency.
				query.Prepare("select CURRENCY_ID from VMFG.RECEIVABLE_CURR where CURRENCY_ID = ? AND INVOICE_ID = ?");
				query.Parameters[0] = currencyRow["CURRENCY_ID"];
				query.Parameters[1] = invoiceRow["INVOICE_ID"];
				query.Execute();
				// Any row returned means the currency is already stored for this invoice.
				if(query.Read() == true)
				{
					insertFlag = false;
				}
			}

			if(insertFlag == true)
			{
				using(Updater updater = this.NewUpdater("RECEIVABLE_CURR"))
				{
					// The rounding digits come from the currency's I_CURR_DIGITS, or 2 when the
					// currency was not found in LoadCurrencies.
					int digits = currencyRow.ToInt32("CURR_DIGITS");
					decimal sellRate = currencyRow.ToDecimal("SELL_RATE");
					// A zero sell rate is treated as 1, which keeps the division below from
					// failing.
					if(sellRate == 0.0M)
					{
						sellRate = 1.0M;
					}

					// The buy rate written here is the reciprocal of the sell rate, not the
					// BUY_RATE loaded in LoadCurrencies. Example: SELL_RATE 1.25 gives 0.8.
					decimal buyRate = 1.0M / sellRate;
					decimal conversionFactor = currencyRow.ToDecimal("CONVERSION_FACTOR");

					// Example: TOTAL_AMOUNT 100, buy rate 0.8, conversion factor 1 and 2 digits
					// give 80.00.
					decimal amount = MathExtensions.DecimalRound(invoiceRow.ToDecimal("TOTAL_AMOUNT") * buyRate * conversionFactor, digits);

					// Parameters 0 to 4 follow this column order.
					string stmt = "insert into RECEIVABLE_CURR (INVOICE_ID, CURRENCY_ID, AMOUNT, SELL_RATE, BUY_RATE)";
					updater.Prepare(stmt);
					updater.Parameters[0] = invoiceRow["INVOICE_ID"];
					updater.Parameters[1] = currencyRow["CURRENCY_ID"];
					updater.Parameters[2] = amount;
					updater.Parameters[3] = sellRate;
					updater.Parameters[4] = buyRate;
					// Inserts the converted total for a currency not yet stored on this invoice.
					updater.Execute();
				}
			}
			else
			{
				// The existing row is refreshed with the same computation as the insert branch.
				using(Updater updater = this.NewUpdater("RECEIVABLE_CURR"))
				{
					// Same digits as the insert branch.
					int digits = currencyRow.ToInt32("CURR_DIGITS");
					// Same zero-rate guard as the insert branch.
					decimal sellRate = currencyRow.ToDecimal("SELL_RATE");
					if(sellRate == 0.0M)
					{
						// Falls back to a rate of 1 when the stored sell rate is zero, as in the
						// insert branch.
						sellRate = 1.0M;
					}
					// Same reciprocal as the insert branch: 1 divided by the sell rate.
					decimal buyRate = 1.0M / sellRate;
					decimal conversionFactor = currencyRow.ToDecimal("CONVERSION_FACTOR");

					// Same converted amount as the insert branch, rounded to the currency's
					// digits.
					decimal amount = MathExtensions.DecimalRound(invoiceRow.ToDecimal("TOTAL_AMOUNT") * buyRate * conversionFactor, digits);

					// Here the values come first and the keys last, so the parameter order differs
					// from the insert.
					string stmt = "update RECEIVABLE_CURR " + 
						" set AMOUNT = ?, SELL_RATE = ?, BUY_RATE = ? " +
						" where CURRENCY_ID = ? AND INVOICE_ID = ?";
					updater.Prepare(stmt);
					updater.Parameters[0] = amount;
					updater.Parameters[1] = sellRate;
					updater.Parameters[2] = buyRate;
					updater.Parameters[3] = currencyRow["CURRENCY_ID"];
					updater.Parameters[4] = invoiceRow["INVOICE_ID"];
					// Overwrites amount and rates, so each save recomputes the total from the
					// current TOTAL_AMOUNT.
					updater.Execute();
				}
			}
		}


		/// <summary>
		/// Load the currencies into the currency dataset.
		/// </summary>
		/// <param name="dataRow"></param>
		private void LoadCurrencies(DataRow dataRow)
		{
			// The entity normally comes from the site lookup. When it is empty but SITE_ID is set,
			// the site is loaded directly.
			string entityId = dataRow.ToString("VMFG:SITE:ENTITY_ID");
			// if for some reason the entityid is not set
			if(entityId.Length == 0 && dataRow.IsNotNull("SITE_ID"))
			{
				// lookup the site in the site object to get the entity_id
				using(Bridevel.Vmfg.Shared.Site site = new Bridevel.Vmfg.Shared.Site(this.DatabaseInstanceName))
				{
					// If the site is not found, site.Row stays null and entityId remains empty.
					site.Load(dataRow.ToString("SITE_ID"));
					if(site.Row != null)
						entityId = site.Row.ToString("ENTITY_ID");
				}
			}
			// The invoice's own currency is always included by the query below, even when the
			// entity does not track it.
			string receivableCurrencyID = dataRow.ToString("CURRENCY_ID");
			// EntityID is assigned before SystemCurrencyID is read, so the system currency is
			// taken with this entity set.
			this.applGlobal.EntityID = entityId;
			string systemCurrencyId = this.applGlobal.SystemCurrencyID;
			// Rates are looked up as of the invoice date, which OnSaveRow has already defaulted to
			// today.
			DateTime asOfDate = dataRow.ToDateTime("INVOICE_DATE");
			using(Query query = this.NewQuery())
			{
				// Selects the entity's tracked currencies plus the invoice currency, one row per
				// CURRENCY_ENTITY match.
				query.Prepare(" select CURRENCY_ID " + 
					" from VMFG.CURRENCY_ENTITY " + 
					" where ( TRACKING_CURRENCY = 'Y' or CURRENCY_ID = ? ) " + 
					" and " + 
					" ENTITY_ID = ? ");
				query.Parameters[0] = receivableCurrencyID;
				query.Parameters[1] = entityId;
				// Fills the ENTITY_CURRENCY table, which the rest of the document reads as
				// Tables[0].
				query.FillDataSet(this.currencyDataSet, "ENTITY_CURRENCY");
				// Working columns are added only when missing, so repeated calls do not add them
				// twice.
				DataTable table = (DataTable)currencyDataSet.Tables["ENTITY_CURRENCY"];
				// CURR_DIGITS is later set from the currency record, or to 2 when it is not found.
				if(table.Columns.Contains("CURR_DIGITS") == false)
				{
					table.Columns.Add(new Bridevel.Data.DataColumn("CURR_DIGITS", DataType.Decimal));
				}
				// Adds the flag column copied from the currency record.
				if(table.Columns.Contains("EURO_PARTICIPANT") == false)
				{
					table.Columns.Add(new Bridevel.Data.DataColumn("EURO_PARTICIPANT", DataType.Boolean));
				}
				// Holds the currency's latest sell rate on or before the invoice date.
				if(table.Columns.Contains("SELL_RATE") == false)
				{
					table.Columns.Add(new Bridevel.Data.DataColumn("SELL_RATE", DataType.Double));
				}
				// Holds the buy rate that FinalizeReceivableDist multiplies by when converting.
				if(table.Columns.Contains("BUY_RATE") == false)
				{
					table.Columns.Add(new Bridevel.Data.DataColumn("BUY_RATE", DataType.Double));
				}
				// Holds the invoice currency's sell rate when the invoice is not in the system
				// currency; otherwise 1.
				if(table.Columns.Contains("CONVERSION_FACTOR") == false)
				{
					table.Columns.Add(new Bridevel.Data.DataColumn("CONVERSION_FACTOR", DataType.Double));
				}
				// Holds "Y" only for the invoice's own currency.
				if(table.Columns.Contains("NATIVE") == false)
				{
					table.Columns.Add(new Bridevel.Data.DataColumn("NATIVE", DataType.Boolean));
				}
			}
			// Each currency row gets digits, flags and rates below.
			foreach(Bridevel.Data.DataRow currencyRow in this.currencyDataSet.Tables[0].Rows)
			{
				using(Bridevel.Vmfg.Shared.Currency currency = new Bridevel.Vmfg.Shared.Currency(this.databaseInstanceName))
				{
					// The currency record supplies digits and euro flag when it exists.
					currency.Load(currencyRow.ToString("CURRENCY_ID"));
					// Defaults used when the currency record is missing: 2 digits and both flags
					// "N".
					currencyRow["CURR_DIGITS"] = 2;
					currencyRow["EURO_PARTICIPANT"] = "N";
					currencyRow["NATIVE"] = "N";
					if(currency.DataSet.Tables[0].Rows.Count > 0)
					{
						// Digits come from I_CURR_DIGITS on the currency record.
						currencyRow["CURR_DIGITS"] = currency.DataSet.Tables[0].Rows[0]["I_CURR_DIGITS"];
						currencyRow["EURO_PARTICIPANT"] = currency.DataSet.Tables[0].Rows[0]["EURO_PARTICIPANT"];
						// A row is NATIVE only when it is the invoice currency and its currency
						// record was found.
						if(currencyRow.ToString("CURRENCY_ID") == receivableCurrencyID)
						{
							currencyRow["NATIVE"] = "Y";
						}
					}
				}
				// All rates start at 1, so a currency with no exchange row converts one to one.
				currencyRow["SELL_RATE"] = 1;
				currencyRow["BUY_RATE"] = 1;
				currencyRow["CONVERSION_FACTOR"] = 1;
				// CONVERSION_FACTOR is set only when the invoice currency differs from the system
				// currency. It is the same factor for every row: the invoice currency's latest
				// sell rate for this entity on or before the invoice date.
				if(receivableCurrencyID != systemCurrencyId)
				{
					using(Query query = this.NewQuery())
					{
						query.Prepare("select CURRENCY_ID, BUY_RATE, SELL_RATE, EFFECTIVE_DATE " + 
							"from VMFG.CURRENCY_EXCHANGE where CURRENCY_ID = ? and EFFECTIVE_DATE <= ? " + 
							"and ENTITY_ID = ? order by EFFECTIVE_DATE DESC");
						query.Parameters[0] = receivableCurrencyID;
						query.Parameters[1] = asOfDate;
						query.Parameters[2] = entityId;
						query.Execute();
						if(query.Read() == true)
						{
							// Descending order by date makes the first row read the latest rate on
							// or before asOfDate.
							currencyRow["CONVERSION_FACTOR"] = query["SELL_RATE"];
						}
					}
				}
				// Each currency's own latest rates for this entity on or before the invoice date;
				// with no match the rates stay 1.
				using(Query query = this.NewQuery())
				{
					query.Prepare("select CURRENCY_ID, BUY_RATE, SELL_RATE, EFFECTIVE_DATE " + 
						"from VMFG.CURRENCY_EXCHANGE where CURRENCY_ID = ? and EFFECTIVE_DATE <= ? " + 
						"and ENTITY_ID = ? order by EFFECTIVE_DATE DESC");
					query.Parameters[0] = currencyRow["CURRENCY_ID"];
					query.Parameters[1] = asOfDate;
					query.Parameters[2] = entityId;
					query.Execute();
					if(query.Read() == true)
					{
						// Example: invoice currency factor 1.1 and a tracked currency with
						// BUY_RATE 0.9 convert a 100.00 line to 100 * 0.9 * 1.1 = 99.00 in
						// FinalizeReceivableDist.
						currencyRow["SELL_RATE"] = query["SELL_RATE"];
						currencyRow["BUY_RATE"] = query["BUY_RATE"];
					}
				}
			}
		}


		/// <summary>
		/// Save the receivables table
		/// </summary>
		/// <param name="dataSet"></param>
		private void SaveReceivableDist	(Bridevel.Data.DataSet dataSet) 
		{
			// Receivables are processed in INVOICE_ID order.
			foreach(Bridevel.Data.DataRow receivableRow in dataSet.Tables[0].Select(null,"INVOICE_ID ASC"))
			{				
				// Each pass scans the whole buffer and keeps only entries for the current invoice.
				foreach(Bridevel.Data.DataRow distRow in this.receivableDist.Tables[0].Select(null,"DIST_NO, ENTRY_NO ASC"))
				{					
					// Entries for other invoices are skipped.
					if(!distRow.ToString("INVOICE_ID").Equals(receivableRow.ToString("INVOICE_ID")))
						continue;
					updaterReceivableDist2.Parameters[0] = receivableRow["INVOICE_ID"];
					updaterReceivableDist2.Parameters[1] = distRow["DIST_NO"];
					updaterReceivableDist2.Parameters[2] = distRow["ENTRY_NO"];

					updaterReceivableDist2.Parameters[3] = distRow["AMOUNT"];
					// The buffer's TYPE and GL_ACCT_ID columns map to the table's AMOUNT_TYPE and
					// GL_ACCOUNT_ID.
					updaterReceivableDist2.Parameters[4] = distRow["TYPE"];
					updaterReceivableDist2.Parameters[5] = distRow["GL_ACCT_ID"];
					updaterReceivableDist2.Parameters[6] = distRow["NATIVE_AMOUNT"];

					// Posting date and site come from the header, not from the buffered entry.
					updaterReceivableDist2.Parameters[7] = receivableRow["POSTING_DATE"];
					// Written as unposted ("U"), so the next save's delete in
					// FinalizeReceivableDist removes and rebuilds these rows.
					updaterReceivableDist2.Parameters[8] = "U";
					updaterReceivableDist2.Parameters[9] = receivableRow["SITE_ID"];

					updaterReceivableDist2.Parameters[10] = distRow["CURRENCY_ID"];
					string isNative = "N";
					// NATIVE is "Y" when the entry's currency is the invoice's currency.
					if(receivableRow.ToString("CURRENCY_ID") == distRow.ToString("CURRENCY_ID"))
					{
						isNative = "Y";
					}
					updaterReceivableDist2.Parameters[11] = isNative;
					
					// One insert per distribution entry of this invoice.
					updaterReceivableDist2.Execute();
				}
			}
		}
		

		/// <summary>
		/// Finalize the values of the receivable columns in the RECEIVABLE table.
		/// </summary>
		/// <param name="dataRow"></param>
		private void SetTerms(DataRow dataRow) 
		{
			//Pull the customer info
			
			if(dataRow.IsNull("TERMS_NET_TYPE") == true)
				dataRow["TERMS_NET_TYPE"] = dataRow["VMFG:CUSTOMER:TERMS_NET_TYPE"];
			// Each terms column is filled from the customer only while it is null; values already
			// on the receivable are kept.
			if(dataRow.IsNull("TERMS_NET_DAYS") == true)
				dataRow["TERMS_NET_DAYS"] = dataRow["VMFG:CUSTOMER:TERMS_NET_DAYS"];
			// A null net date takes the customer's.
			if(dataRow.IsNull("TERMS_NET_DATE") == true)
				dataRow["TERMS_NET_DATE"] = dataRow["VMFG:CUSTOMER:TERMS_NET_DATE"];

			// Discount type, days, date and percent each fall back to the customer's when null.
			if(dataRow.IsNull("TERMS_DISC_TYPE") == true)
				dataRow["TERMS_DISC_TYPE"] = dataRow["VMFG:CUSTOMER:TERMS_DISC_TYPE"];
			// A null discount days value takes the customer's.
			if(dataRow.IsNull("TERMS_DISC_DAYS") == true)
				dataRow["TERMS_DISC_DAYS"] = dataRow["VMFG:CUSTOMER:TERMS_DISC_DAYS"];
			// A null discount date takes the customer's.
			if(dataRow.IsNull("TERMS_DISC_DATE") == true)
				dataRow["TERMS_DISC_DATE"] = dataRow["VMFG:CUSTOMER:TERMS_DISC_DATE"];
			// A null discount percent takes the customer's.
			if(dataRow.IsNull("TERMS_DISC_PERCENT") == true)
				dataRow["TERMS_DISC_PERCENT"] = dataRow["VMFG:CUSTOMER:TERMS_DISC_PERCENT"];

			// Missing terms description is copied from the customer.
			if(dataRow.IsNull("TERMS_DESCRIPTION") == true)
				dataRow["TERMS_DESCRIPTION"] = dataRow["VMFG:CUSTOMER:TERMS_DESCRIPTION"];

			// Freight terms fall back to the customer's only when still null after the load
			// default of "B".
			if(dataRow.IsNull("FREIGHT_TERMS") == true)
				dataRow["FREIGHT_TERMS"] = dataRow["VMFG:CUSTOMER:FREIGHT_TERMS"];

			// Currency comes first from the customer's default transaction currency, then from the
			// customer's currency. FinalizeReceivable falls back to the system currency after
			// that.
			if(dataRow.IsNull("CURRENCY_ID") == true)
				dataRow["CURRENCY_ID"] = dataRow["VMFG:CUSTOMER:DEF_TRANS_CURRENCY"];
			
			// Second fallback when the customer has no default transaction currency.
			if(dataRow.IsNull("CURRENCY_ID") == true)
				dataRow["CURRENCY_ID"] = dataRow["VMFG:CUSTOMER:CURRENCY_ID"];					
		}


		/// <summary>
		/// Finalize the values of the receivable columns in the RECEIVABLE table.
		/// </summary>
		/// <param name="dataRow"></param>
		private void FinalizeReceivable(DataRow dataRow) 
		{

			// Runs before any defaults, so a total mismatch stops the save before anything is
			// changed.
			ValidateReceivableAmounts(dataRow);
			// Terms and currency come from the customer before the remaining defaults below.
			SetTerms(dataRow);

			//New awful query and dataset that we're just going to throw away
			//We can't use the BusinessObject versions because we're in the middle
			//of a save.
			Query query = this.NewQuery();
			// Holds the scratch tables ACCOUNT_PERIOD and RECEIVABLE_DIST.
			Bridevel.Data.DataSet currentDataSet = new DataSet ();

			try 
			{
				// Fallback user id when USER_ID is still null.
				if(dataRow.IsNull("USER_ID") == true)
				{
					Bridevel.Data.Instance instanceInfo = Bridevel.Data.Dbms.GetInstanceInfo(this.databaseInstanceName);
					// Uses UserID here, unlike OnBeforeSave, which uses LocalUserID.
					dataRow["USER_ID"] = instanceInfo.UserID;
				}
				//If the invoice date is definately not set, then set it to today.
				if(dataRow.IsNull("INVOICE_DATE") == true)
					dataRow["INVOICE_DATE"] = DateTime.Today;

				//Try to find the posting date if it's not set
				if(dataRow.IsNull("POSTING_DATE") == true)
					dataRow["POSTING_DATE"] = dataRow["INVOICE_DATE"];

				//If they voided the receivable with a void date, post it on the void date.
				if(dataRow.ToString("STATUS") == "X" && dataRow.IsNotNull("VOID_DATE"))
					dataRow["POSTING_DATE"] = dataRow["VOID_DATE"];

				// If the currency_id is not set at this point, default it.
				if (dataRow.IsNull("CURRENCY_ID") == true) 
				{
					// Third currency fallback after the two customer currencies in SetTerms.
					dataRow["CURRENCY_ID"] = this.applGlobal.SystemCurrencyID;
				}

				// if the receivable account has not been set, get it from the customer
				if(dataRow.IsNull("RECV_GL_ACCT_ID") == true)
				{
					// The receivable account comes from the customer's default, then from the
					// site's GL interface default.
					dataRow["RECV_GL_ACCT_ID"] = dataRow["VMFG:CUSTOMER:DEF_RECV_ACCT_ID"];
				}

				// if the customer's receivables account is not set use the default
				if (dataRow.IsNull("RECV_GL_ACCT_ID") == true) 
				{
					// Site default from glInterface, which OnSaveRow loaded for this receivable's
					// site.
					dataRow["RECV_GL_ACCT_ID"] = this.glInterface.ReceivablesAcctID;
				}

				// The posting date must fall inside an active (STATUS 'A') accounting period for
				// the receivable's site.
				string stmt = string.Empty;
				stmt = "select STATUS from VMFG.ACCOUNT_PERIOD " +
					" where BEGIN_DATE <= ?" +
					" and END_DATE >= ?" +
					" and STATUS = 'A'" +
					" and SITE_ID = ? ";

				// Example: a posting date of the 15th passes if an active period for the site runs
				// from the 1st to the 31st.
				query.Prepare(stmt);
				query.Parameters[0] = dataRow["POSTING_DATE"];
				query.Parameters[1] = dataRow["POSTING_DATE"];
				query.Parameters[2] = dataRow["SITE_ID"];
				// Zero rows mean no active period covers the date.
				query.FillDataSet(currentDataSet, "ACCOUNT_PERIOD");

				// The posting date is not in an active accounting period
				if (currentDataSet.Tables["ACCOUNT_PERIOD"].Rows.Count == 0) 
				{
					// Throws with the posting date shown as a short date.
					throw new Bridevel.DataLogic.UserException (this,
						"SFReceivablesInvalidPostingDate", 
						dataRow.ToDateTime("POSTING_DATE").ToShortDateString()); 
				}



				//At this point, the slam dunk stuff is done.  What we can't do right
				//in the editor, we try now.
				//Try to find out if the receivable has already been posted or printed.

				//If its a new receivable, there is nothing to worry about.
				if(dataRow.IsNew)
					return;

				// Only existing receivables reach here, because new ones return after the period
				// check.
				bool posted = false, changedData = false, printed;
				string batch_id = "";

				// Stays false unless PRINTED_DATE is set and the document is not being
				// synchronized.
				printed = false;	//Default condition

				//Find out if anything was already saved in the distribution file
				query.Prepare("select BATCH_ID, POSTING_STATUS " + 
					"from VMFG.RECEIVABLE_DIST " + 
					" where INVOICE_ID = ? ");
				// Only the first returned distribution row is inspected for posting status and
				// batch.
				query.Parameters[0] = dataRow.ToString("INVOICE_ID");
				query.FillDataSet(currentDataSet, "RECEIVABLE_DIST");

				// With no distribution rows, posted stays false and batch_id stays empty.
				if(currentDataSet.Tables["RECEIVABLE_DIST"].Rows.Count != 0)
				{
					DataRow distRow = (DataRow)currentDataSet.Tables["RECEIVABLE_DIST"].Rows[0];
					// Posted means the first row's POSTING_STATUS is "P".
					posted = (distRow.ToString("POSTING_STATUS") == "P");

					// The batch id is shown in the already-posted message.
					batch_id = distRow.ToString("BATCH_ID");
				}

				//Check to see if the fields that actually control the
				//receivable dist have changed.
				if(dataRow.IsChangedValue("RECV_GL_ACCT_ID") || 
					dataRow.IsChangedValue("INVOICE_DATE") ||
					dataRow.IsChangedValue("TYPE") || 
					dataRow.IsChangedValue("CURRENCY_ID") || 
					dataRow.IsChangedValue("PREPAY_ORDER_ID")  || 
					dataRow.IsChangedValue("PREPAY_INVOICE_ID")  || 
					dataRow.IsChangedValue("TOTAL_AMOUNT")) 
				{
					// Set when any of the listed amount, account, date, type, currency or
					// prepayment fields changed.
					changedData = true;
				}

				// When the dataset's SYNCHRONIZING property is true, the printed date is ignored
				// and printing does not block changes.
				object synchronizing = dataRow.Table.DataSet.ExtendedProperties["SYNCHRONIZING"];
				// Test if receivable is being synchronized
				if(synchronizing != null && (bool)synchronizing )
				{
					// Synchronizing saves are never treated as printed.
					printed = false;
				}
				else
				{
					// Any printed date marks the receivable as printed.
					if(dataRow.IsNull("PRINTED_DATE") == false) 
					{
						// Printed receivables cannot change the distribution-driving fields or the
						// posting date.
						printed = true;
					}
				}

				// Void the receivable and remove link to other tables.
				if(dataRow.ToString("STATUS") == "X")
				{
					// A voided receivable's billing links are cleared, then other receivables stop
					// naming it as their prepayment invoice.
					this.updaterCustLineBilling.Parameters[0] = dataRow["INVOICE_ID"];
					// Clears the invoice link on billing lines.
					updaterCustLineBilling.Execute();

					this.updaterReceivable.Parameters[0] = dataRow["INVOICE_ID"];
					// Clears references from other receivables.
					updaterReceivable.Execute();

				}

				// If receivables have already been posted, notify user to not change.
				if ((posted == true) && (changedData == true)) 
				{
					// Changes to distribution-driving fields on a posted receivable are rejected,
					// showing the batch id.
					throw new Bridevel.DataLogic.UserException(this, "ReceivableAlreadyPosted", batch_id);
				}

				//If there is anything already in the distribution file, don't let them change anything
				//about the receivable that would modify the distribution.
				if ((printed == true) && (changedData == true)) 
				{
					// The same changes are rejected once the receivable is printed.
					throw new Bridevel.DataLogic.UserException(this, "ReceivableAlreadyPrinted");
				}
				
				// IF you have correctly voided the receivable
				if(dataRow.ToString("STATUS") == "X" && dataRow.IsNotNull("VOID_DATE")) 
				{
					// A void with a void date returns here, before the posting-date checks. STATUS
					// is not among the changedData fields, so a posted or printed receivable can
					// still be voided and its posting date moved to the void date.
					return;
				}

				// If no changes to the posting date are being attempted after posting
				if((posted == true) && (dataRow.IsChangedValue("POSTING_DATE") == true))
				{
					// Otherwise, a posted receivable may not change its posting date.
					throw new Bridevel.DataLogic.UserException(this, "ReceivableAlreadyPosted", batch_id);
				}

				// If no changes to the posting date are being attempted after printing
				if((printed == true) && (dataRow.IsChangedValue("POSTING_DATE") == true))
				{
					// The same rule applies to printed receivables.
					throw new Bridevel.DataLogic.UserException(this, "ReceivableAlreadyPrinted");
				}
			} 
			finally 
			{
				// Both are disposed whether the method returns or throws.
				currentDataSet.Dispose();
				query.Dispose();
			}
		}


		/// <summary>
		/// Check if the currency amount and total amount fields add up correctly
		/// </summary>
		/// <param name="dataRow"></param>
		private void ValidateReceivableAmounts(DataRow dataRow)
		{			
			// Compared exactly, with no rounding, against the sum of the lines.
			decimal totalAmount = dataRow.ToDecimal("TOTAL_AMOUNT");
			// Starts at zero; deleted lines are never added.
			decimal lineTotalAmount = ((decimal)0.0);

			foreach (DataRow lineRow in dataRow.GetChildRows("RECEIVABLE_LINE")) 
			{
				if(lineRow.IsDeleted == false) 
				{
					// Each line adds its amount plus its VAT. Example: lines of 100 + 20 VAT and
					// 50 + 0 VAT need TOTAL_AMOUNT 170.
					lineTotalAmount = lineTotalAmount + lineRow.ToDecimal("AMOUNT") + 
						lineRow.ToDecimal("VAT_AMOUNT");
				}
			}

			// Fail if total amount does not equal total of amounts in line table.
			if(totalAmount != lineTotalAmount)
			{
				// The message shows both the header total and the line total.
				throw new Bridevel.DataLogic.UserException(this, "SFReceivablesTotalMismatch", totalAmount, lineTotalAmount);
			}
		}

		/// <summary>
		/// Finalize the values of the receivable columns in the RECEIVABLE_LINE table.
		/// </summary>
		/// <param name="dataRow"></param>
		private void FinalizeReceivableLine(DataRow dataRow) 
		{

			// Disposed in the finally block, including when the VAT code is not found.
			Query query = this.NewQuery();
			// Holds the VAT_CODE lookup result.
			Bridevel.Data.DataSet currentDataSet = new DataSet ();

			try 
			{
				// Parent row lookup through the RECEIVABLE_LINE relation.
				DataRow parentRow = (DataRow)dataRow.GetParentRow("RECEIVABLE_LINE");

				//If the new VAT didn't get enabled....
				if(this.applGlobal.NewVatEnabled == false)	//They're trying to file vat rate info
					dataRow["VAT_CODE"] = System.Convert.DBNull; 

				//They inputed a VAT Code in the RATE column.
				if(dataRow.IsNull("VAT_CODE") == false) 
				{
					// When the new VAT is off, VAT_CODE was cleared just above, so the lookup runs
					// only with it on. The code must exist in the VAT table.
					query.Prepare("select TAX_PERCENT, TAX_GL_ACCT_ID " +
						" from VMFG.VAT " + 
						" where CODE = ? ");
					query.Parameters[0] = dataRow["VAT_CODE"];
					query.FillDataSet(currentDataSet, "VAT_CODE");
					if(currentDataSet.Tables["VAT_CODE"].Rows.Count == 0)
					{
						// An unknown VAT code stops the save with the code in the message.
						throw new Bridevel.DataLogic.UserException(this, "VatCodeNotFound", dataRow.ToString("VAT_CODE"));
					}

					// The first matching VAT row supplies the defaults.
					DataRow vatCodeRow = (DataRow) currentDataSet.Tables["VAT_CODE"].Rows[0];
					if(dataRow.IsNull("VAT_PERCENT") == true)
					{
						// The code's tax percent is used only when the line has no VAT_PERCENT of
						// its own.
						dataRow["VAT_PERCENT"] = vatCodeRow["TAX_PERCENT"];
					}
					if(dataRow.IsNull("VAT_GL_ACCT_ID") == true)
					{
						// The code's tax account is used only when the line has no VAT account.
						dataRow["VAT_GL_ACCT_ID"] = vatCodeRow["TAX_GL_ACCT_ID"];
					}
				}


				// A line with no GL account gets the site's receivables revenue account from
				// glInterface.
				if(dataRow.IsNull("GL_ACCOUNT_ID") == true) 
				{
					dataRow["GL_ACCOUNT_ID"] = this.glInterface.RecvRevenueAcctID;
				}
			} 
			finally 
			{
				// Disposed on every path.
				currentDataSet.Dispose();
				query.Dispose();
			}
		}

		
		/// <summary>
		/// Makes a new table holding only the string and decimal values of the input; entries of
		/// any other type are dropped. The rounding loop enumerates these copies while it changes
		/// the originals, which a Hashtable does not allow during enumeration.
		/// </summary>
		private Hashtable CloneHash(Hashtable input)
		{
			//Hash the currency dist amounts.
			Hashtable output = new Hashtable();
			// Copies each entry under the same key.
			foreach(DictionaryEntry dictEntry in input)
			{
				if(dictEntry.Value is string)
				{
					// Strings are copied into a new string instance.
					output.Add(dictEntry.Key, new string(dictEntry.Value.ToString().ToCharArray()));
				}
				else if(dictEntry.Value is decimal)
				{
					// Decimals are value types, so the unboxed copy is independent of the input.
					decimal temp = (decimal)dictEntry.Value;
					output.Add(dictEntry.Key, temp);				
				}
			}

			// Keys are the same objects as in the input.
			return output;
		}


		/// <summary>
		/// Create the receivables distribution.
		/// </summary>
		/// <param name="dataRow"></param>
		private void FinalizeReceivableDist(DataRow dataRow)
		{
			// All three scratch objects are disposed in the finally block.
			Query query = this.NewQuery();
			// Holds the unposted list, the MAX(DIST_NO) result and the prepaid applications.
			DataSet currentDataSet = new DataSet();
			// Holds only the RECEIVABLE2 sums read in the prepayment section.
			DataSet dataSet = new DataSet();
			// Per non-invoice currency, the converted credit side: revenue, VAT, commission
			// payable, prepayment adjustments and reversed credits.
			Hashtable expectedAmounts = new Hashtable();
			// Per non-invoice currency, the converted debit side: commission expense, the
			// receivable debit and reversed debits. The two tables must match per currency by the
			// end.
			Hashtable actualAmounts = new Hashtable();

			try
			{				
				//moved here so values can be assigned at the fin_dist_detail_2 loop
				string currencyId = dataRow.ToString("CURRENCY_ID");
				string siteId = dataRow.ToString("SITE_ID");
				string entityId = dataRow.ToString("VMFG:SITE:ENTITY_ID");
				string invoiceId = dataRow.ToString("INVOICE_ID");
				string receivableAccountId = dataRow.ToString("RECV_GL_ACCT_ID");
				string status = dataRow.ToString("STATUS");
				decimal invoiceTotalAmount = dataRow.ToDecimal("TOTAL_AMOUNT");
				// Every detail entry for this invoice uses this id as SOURCE_ID.
				this.sourceID = invoiceId;

				// get a list of any unposted distributions from db
				query.Prepare("select INVOICE_ID, DIST_NO " + 
					" from VMFG.RECEIVABLE_DIST " + 
					"where INVOICE_ID = ? " + 
					" and POSTING_STATUS = 'U' ");
				// The unposted list is read before the delete below removes those rows, so their
				// distribution numbers can still be used for the detail delete.
				query.Parameters[0] = dataRow["INVOICE_ID"];				
				// Fills RECEIVABLE_DIST_UNPOSTED with one row per unposted distribution row.
				query.FillDataSet(currentDataSet, "RECEIVABLE_DIST_UNPOSTED");
				
				// remove from fin_dist_detail_2 the unposted distributions saved previously in the database for this receivable.
				foreach(Bridevel.Data.DataRow distUnpostedRow in currentDataSet.Tables["RECEIVABLE_DIST_UNPOSTED"].Rows)
				{
					// Removes "ARI" detail rows for each unposted distribution number of this
					// invoice.
					updaterFinDistDetail.Parameters[0] = "ARI";
					updaterFinDistDetail.Parameters[1] = this.sourceID;
					updaterFinDistDetail.Parameters[2] = distUnpostedRow["DIST_NO"];					
					// One delete per unposted distribution row read above.
					updaterFinDistDetail.Execute();
				}
			

				// Deletes the invoice's unposted distribution rows; posted ones remain and are
				// reversed further down.
				updaterReceivableDist.Parameters[0] = dataRow["INVOICE_ID"];
				// After this only posted rows remain, so MAX(DIST_NO) below counts posted
				// distributions only.
				updaterReceivableDist.Execute();

				// Find out what the distribution number should be
				int distNumber = 1;
				// New receivables use distribution 1. A modified one takes the next number after
				// the highest remaining. Example: posted distributions 1 and 2 remain, so the
				// rebuild uses 3.
				if (dataRow.IsModified ) 
				{
					query.Prepare("select MAX(DIST_NO) AS DIST_NO " + 
						" from VMFG.RECEIVABLE_DIST where INVOICE_ID = ?");
					query.Parameters[0] = dataRow["INVOICE_ID"];
					// Reads the highest remaining distribution number.
					query.FillDataSet(currentDataSet, "RECEIVABLE_DIST");
					if (currentDataSet.Tables["RECEIVABLE_DIST"].Rows.Count != 0) 
					{
						// The highest remaining number, incremented on the next line.
						distNumber = ((Bridevel.Data.DataRow)currentDataSet.Tables["RECEIVABLE_DIST"].Rows[0]).ToInt32("DIST_NO");
						distNumber++;
					} 
					else 
					{
						// Distribution 1 is used when no distribution row comes back.
						distNumber = 1;
					}
				}

				// These track the line and entry that the next detail entry links to.
				int loopingSourceDistNo = 0;
				int loopingSourceLineNo = 0;
				int loopingSourceEntryNo = 0;

				// Loop thru the individual line items and create entries for each one in the distribution table
				foreach(Bridevel.Data.DataRow lineRow in dataRow.GetChildRows("RECEIVABLE_LINE")) 
				{
					// A voided receivable gets no line entries, only the receivable debit and the
					// reversals below.
					if(status != "X")
					{
						// The line number is stored as SOURCE_LINE_NO on this line's detail
						// entries.
						loopingSourceLineNo = lineRow.ToInt32("LINE_NO");
						decimal amount = lineRow.ToDecimal("AMOUNT");
						decimal vatAmount = lineRow.ToDecimal("VAT_AMOUNT");
						decimal commissionPct = lineRow.ToDecimal("COMMISSION_PCT");
						string glAccountId = lineRow.ToString("GL_ACCOUNT_ID");
						string vatGlAccountId = lineRow.ToString("VAT_GL_ACCT_ID");

						// debit the Sales account
						FindOrAdd(receivableDist, glAccountId, invoiceId, currencyId, 
							siteId, "CR", amount, distNumber, amount, out loopingSourceEntryNo);					

						// The entry number returned by the receivableDist call above links this
						// detail entry to its distribution entry. Revenue is credited in the
						// invoice currency with the native amount equal to the line amount.
						FindOrAdd(finDistDetail, "ARI", glAccountId, this.sourceID, currencyId, 
							siteId, "CR", amount, distNumber, loopingSourceLineNo, loopingSourceEntryNo);
																	

						// debit the Sales account ( other Currency )
						foreach(DataRow currencyRow in ((DataTable)this.currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyId))
						{
							// For every currency other than the invoice's: converted =
							// round(amount * BUY_RATE * CONVERSION_FACTOR, digits).
							int digits	= currencyRow.ToInt32("CURR_DIGITS");
							string loopingCurrencyID	= currencyRow.ToString("CURRENCY_ID");
							decimal buyRate = currencyRow.ToDecimal("BUY_RATE");
							decimal conversionFactor = currencyRow.ToDecimal("CONVERSION_FACTOR");
																
							// Example: 100.00 with buy rate 0.9, factor 1.1 and 2 digits gives
							// 99.00.
							decimal convertedAmount = MathExtensions.DecimalRound(amount * buyRate * conversionFactor, digits);
							
							//Handle hashing the currency amounts.
							if(expectedAmounts.ContainsKey(loopingCurrencyID) == true)
							{
								// Revenue credits add to the expected (credit-side) total for that
								// currency.
								decimal temp = (decimal)expectedAmounts[loopingCurrencyID];
								temp += convertedAmount;
								expectedAmounts[loopingCurrencyID] = temp;
							}
							else
							{
								expectedAmounts.Add(loopingCurrencyID, convertedAmount);
							}
							

							// The distribution entry keeps the invoice-currency amount as
							// NATIVE_AMOUNT next to the converted AMOUNT.
							FindOrAdd(receivableDist, glAccountId, invoiceId, loopingCurrencyID, 
								siteId, "CR", convertedAmount, distNumber, amount, out loopingSourceEntryNo);
							
							// Detail entries for converted amounts share the line number and entry
							// number just returned.
							FindOrAdd(finDistDetail, "ARI", glAccountId, this.sourceID, loopingCurrencyID, 
								siteId, "CR", convertedAmount, distNumber, loopingSourceLineNo, loopingSourceEntryNo);
								
						}

						//VAT!
						if(vatAmount != 0.0M)
						{
							// debit the VAT tax group account
							FindOrAdd(receivableDist, vatGlAccountId, invoiceId, currencyId, 
								siteId, "CR", vatAmount, distNumber, vatAmount, out loopingSourceEntryNo);
							
							// VAT is credited to the line's VAT account only when VAT_AMOUNT is
							// non-zero.
							FindOrAdd(finDistDetail, "ARI", vatGlAccountId, this.sourceID, currencyId, 
								siteId, "CR", vatAmount, distNumber, loopingSourceLineNo, loopingSourceEntryNo);

							// debit the Sales account ( other Currency )
							foreach(DataRow currencyRow in ((DataTable)this.currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyId))
							{
								// VAT conversions follow the same formula and also count as
								// credits.
								int digits	= currencyRow.ToInt32("CURR_DIGITS");
								string loopingCurrencyID	= currencyRow.ToString("CURRENCY_ID");
								decimal buyRate = currencyRow.ToDecimal("BUY_RATE");
								decimal conversionFactor = currencyRow.ToDecimal("CONVERSION_FACTOR");

								// Rounded to the currency's digits, like the revenue conversion.
								decimal convertedAmount = MathExtensions.DecimalRound(vatAmount * buyRate * conversionFactor, digits);
							
								//Handle hashing the currency amounts.
								if(expectedAmounts.ContainsKey(loopingCurrencyID) == true)
								{
									// VAT credits add to the expected total for that currency.
									decimal temp = (decimal)expectedAmounts[loopingCurrencyID];
									temp += convertedAmount;
									expectedAmounts[loopingCurrencyID] = temp;
								}
								else
								{
									expectedAmounts.Add(loopingCurrencyID, convertedAmount);
								}


								// Converted VAT entry, with the VAT amount as native amount.
								FindOrAdd(receivableDist, vatGlAccountId, invoiceId, loopingCurrencyID, 
									siteId, "CR", convertedAmount, distNumber, vatAmount, out loopingSourceEntryNo);
						
								// Detail entry for the converted VAT.
								FindOrAdd(finDistDetail, "ARI", vatGlAccountId, this.sourceID, loopingCurrencyID, 
									siteId, "CR", convertedAmount, distNumber, loopingSourceLineNo, loopingSourceEntryNo);
								
							}
						}
						// calc if there is a sales commission
						decimal commissionAmount = amount * ( commissionPct / 100 );

						// check if there is a sales commission
						if (commissionAmount != 0.0m) 
						{

							// calc the commission expense and payable.
							decimal commissionAmount2 = MathExtensions.DecimalRound(commissionAmount, 2);

							// post the commission payable
							FindOrAdd(receivableDist, this.glInterface.SalesCommPayableAcctID, invoiceId, 
								currencyId, siteId, "CR", commissionAmount2, distNumber, commissionAmount2, out loopingSourceEntryNo);
							
							// Commission is amount * pct / 100 rounded to 2 places whatever the
							// currency's digits, e.g. 250.00 at 3.5% gives 8.75. The payable
							// credit and expense debit below cancel within the invoice currency.
							FindOrAdd(finDistDetail, "ARI", this.glInterface.SalesCommPayableAcctID, this.sourceID, 
								currencyId, siteId, "CR", commissionAmount2, distNumber, loopingSourceLineNo, loopingSourceEntryNo);
					

							// post the commission payable ( other Currency )
							foreach(DataRow currencyRow in ((DataTable)this.currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyId))
							{
								// Converted payable credits go to expected.
								int digits	= currencyRow.ToInt32("CURR_DIGITS");
								string loopingCurrencyID	= currencyRow.ToString("CURRENCY_ID");
								decimal buyRate = currencyRow.ToDecimal("BUY_RATE");
								decimal conversionFactor = currencyRow.ToDecimal("CONVERSION_FACTOR");
								 
								// Converts the already-rounded commission.
								decimal convertedAmount = MathExtensions.DecimalRound(commissionAmount2 * buyRate * conversionFactor, digits);
							
								//Handle hashing the currency amounts.
								if(expectedAmounts.ContainsKey(loopingCurrencyID) == true)
								{
									// Commission payable credits add to the expected total.
									decimal temp = (decimal)expectedAmounts[loopingCurrencyID];
									temp += convertedAmount;
									expectedAmounts[loopingCurrencyID] = temp;
								}
								else
								{
									expectedAmounts.Add(loopingCurrencyID, convertedAmount);
								}


								// Converted payable entry, with the rounded commission as native
								// amount.
								FindOrAdd(receivableDist, this.glInterface.SalesCommPayableAcctID, invoiceId, loopingCurrencyID, 
									siteId, "CR", convertedAmount, distNumber, commissionAmount2, out loopingSourceEntryNo);
								
								// Detail entry for the converted payable.
								FindOrAdd(finDistDetail, "ARI", this.glInterface.SalesCommPayableAcctID, this.sourceID, loopingCurrencyID, 
									siteId, "CR", convertedAmount, distNumber, loopingSourceLineNo, loopingSourceEntryNo);
								
							}
						

							// post the commission expense
							FindOrAdd(receivableDist, this.glInterface.SalesCommExpenseAcctID, invoiceId, currencyId, 
								siteId, "DR", commissionAmount2, distNumber, commissionAmount2, out loopingSourceEntryNo);	

							// Expense is debited in the invoice currency with the same rounded
							// commission.
							FindOrAdd(finDistDetail, "ARI", this.glInterface.SalesCommExpenseAcctID, this.sourceID, 
								currencyId, siteId, "DR", commissionAmount2, distNumber, loopingSourceLineNo, loopingSourceEntryNo);
								
					

							// post the commission expense ( other currency )
							foreach(DataRow currencyRow in ((DataTable)this.currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyId))
							{
								// Converted expense debits go to actual, matching the payable
								// credits in expected.
								int digits	= currencyRow.ToInt32("CURR_DIGITS");
								string loopingCurrencyID	= currencyRow.ToString("CURRENCY_ID");
								decimal buyRate = currencyRow.ToDecimal("BUY_RATE");
								decimal conversionFactor = currencyRow.ToDecimal("CONVERSION_FACTOR");
								 
								// Same conversion as the payable, so both sides round alike.
								decimal convertedAmount = MathExtensions.DecimalRound(commissionAmount2 * buyRate * conversionFactor, digits);
							
								//Handle hashing the currency amounts.
								if(actualAmounts.ContainsKey(loopingCurrencyID) == true)
								{
									// Expense debits add to the actual (debit-side) total.
									decimal temp = (decimal)actualAmounts[loopingCurrencyID];
									temp += convertedAmount;
									actualAmounts[loopingCurrencyID] = temp;
								}
								else
								{
									actualAmounts.Add(loopingCurrencyID, convertedAmount);
								}

								// Converted expense entry.
								FindOrAdd(receivableDist, this.glInterface.SalesCommExpenseAcctID, invoiceId, 
									loopingCurrencyID, siteId, "DR", convertedAmount, distNumber, commissionAmount2, out loopingSourceEntryNo);
								
								// Detail entry for the converted expense.
								FindOrAdd(finDistDetail, "ARI", this.glInterface.SalesCommExpenseAcctID, this.sourceID, 
									loopingCurrencyID, siteId, "DR", convertedAmount, distNumber, loopingSourceLineNo, loopingSourceEntryNo);
								
							}
						}	
					}
				}
	
				// check undo to see if the receivables liability account needs to be calculated per currency
				FindOrAdd(receivableDist, dataRow.ToString("RECV_GL_ACCT_ID"), invoiceId, currencyId, 
					siteId, "DR", invoiceTotalAmount, distNumber, invoiceTotalAmount, out loopingSourceEntryNo);

				// Fin_Dist_Detail_2
				FindOrAdd(finDistDetail, "ARI", dataRow.ToString("RECV_GL_ACCT_ID"), this.sourceID, currencyId, 
					siteId, "DR", invoiceTotalAmount, distNumber, -1, loopingSourceEntryNo);
					
				// check undo to see if the receivables liability account needs to be calculated per currency ( other currency )
				foreach(DataRow currencyRow in ((DataTable)this.currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyId))
				{
					// The receivable account is debited with TOTAL_AMOUNT in the invoice currency
					// just above. Its detail entries use source line -1 because no single line
					// owns them. Other-currency conversions go to actual.
					int digits	= currencyRow.ToInt32("CURR_DIGITS");
					string loopingCurrencyID	= currencyRow.ToString("CURRENCY_ID");
					decimal buyRate = currencyRow.ToDecimal("BUY_RATE");
					decimal conversionFactor = currencyRow.ToDecimal("CONVERSION_FACTOR");
                                 
					// The total is converted once. The credits were converted per line, so the two
					// sides can differ by a cent after rounding; the rounding account absorbs
					// that.
					decimal convertedAmount = MathExtensions.DecimalRound(invoiceTotalAmount * buyRate * conversionFactor, digits);
							
					//Handle hashing the currency amounts.
					if(actualAmounts.ContainsKey(loopingCurrencyID) == true)
					{
						// Receivable debits add to the actual total.
						decimal temp = (decimal)actualAmounts[loopingCurrencyID];
						temp += convertedAmount;
						actualAmounts[loopingCurrencyID] = temp;
					}
					else
					{
						actualAmounts.Add(loopingCurrencyID, convertedAmount);
					}

					// Converted receivable debit, with TOTAL_AMOUNT as native amount.
					FindOrAdd(receivableDist, dataRow.ToString("RECV_GL_ACCT_ID"), invoiceId, 
						loopingCurrencyID, siteId, "DR", convertedAmount, distNumber, invoiceTotalAmount, out loopingSourceEntryNo);
					
					// Detail entry for the converted debit, also on source line -1.
					FindOrAdd(finDistDetail, "ARI", dataRow.ToString("RECV_GL_ACCT_ID"), this.sourceID, loopingCurrencyID, 
						siteId, "DR", convertedAmount, distNumber, -1, loopingSourceEntryNo);
					
				}

				// If you're reposting, then you must adjust the receivables liability account for the
				// previously posted amount, which was took but is no longer in the REC_DIST
				query.Prepare("select AMOUNT, AMOUNT_TYPE, GL_ACCOUNT_ID, SITE_ID, NATIVE_AMOUNT, CURRENCY_ID " +
					"from VMFG.RECEIVABLE_DIST where INVOICE_ID = ? and POSTING_STATUS = 'P' " +
					" order by INVOICE_ID, DIST_NO, ENTRY_NO ");
				// Posted rows of this invoice are re-entered with negated amounts. FindOrAdd flips
				// the type, so a posted DR 120 becomes a CR 120 in the new distribution.
				query.Parameters[0] = invoiceId;
				query.Execute();

				// Loop thru the values
				while(query.Read() == true) 
				{
					// The sign is reversed so FindOrAdd flips the amount type.
					decimal amount = Bridevel.Data.DataRow.ConvertToDecimal(query["AMOUNT"]);
					amount *= -1.0M;
					string amountType	= Bridevel.Data.DataRow.ConvertToString(query["AMOUNT_TYPE"]);
					string glAccountId	= Bridevel.Data.DataRow.ConvertToString(query["GL_ACCOUNT_ID"]);
					string loopingSiteId	= Bridevel.Data.DataRow.ConvertToString(query["SITE_ID"]);
					string loopingCurrencyId	= Bridevel.Data.DataRow.ConvertToString(query["CURRENCY_ID"]);
					// Only invoice-currency rows are reversed directly; other currencies are
					// rebuilt by converting those rows.
					if(loopingCurrencyId != currencyId)
					{
						continue;
					}

					// Only update the reversing side
					FindOrAdd(receivableDist, glAccountId, invoiceId, loopingCurrencyId, 
						loopingSiteId, amountType, amount, distNumber, amount, out loopingSourceEntryNo);
					
					// the reversing side need to added to the reversing sides of the balance account ( other currency )
					foreach(DataRow currencyRow in ((DataTable)this.currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyId))
					{
						// Conversion uses the negated amount, before FindOrAdd flips it.
						int digits	= currencyRow.ToInt32("CURR_DIGITS");
						string loopingCurrencyID	= currencyRow.ToString("CURRENCY_ID");
						decimal buyRate = currencyRow.ToDecimal("BUY_RATE");
						decimal conversionFactor = currencyRow.ToDecimal("CONVERSION_FACTOR");
                                 
						// Example: a posted DR 120 converts to a negative amount that lowers the
						// actual total.
						decimal convertedAmount = MathExtensions.DecimalRound(amount * buyRate * conversionFactor, digits);
							
						// the balancing side should go to actual amounts
						if(amountType == "DR")	//Test to see if the dist number is the same as well
						{
							//Handle hashing the currency amounts.
							if(actualAmounts.ContainsKey(loopingCurrencyID) == true)
							{
								// Reversed debits reduce the actual total through the negative
								// converted amount.
								decimal temp = (decimal)actualAmounts[loopingCurrencyID];
								temp += convertedAmount;
								actualAmounts[loopingCurrencyID] = temp;
							}
							else
							{
								actualAmounts.Add(loopingCurrencyID, convertedAmount);
							}
						}
						else	//This is a CR, which balances to expected
						{
							//Handle hashing the currency amounts.
							if(expectedAmounts.ContainsKey(loopingCurrencyID) == true)
							{
								// Reversed credits reduce the expected total in the same way.
								decimal temp = (decimal)expectedAmounts[loopingCurrencyID];
								temp += convertedAmount;
								expectedAmounts[loopingCurrencyID] = temp;
							}
							else
							{
								expectedAmounts.Add(loopingCurrencyID, convertedAmount);
							}
						}

						// The converted reversal uses the header's site, while the
						// invoice-currency reversal uses the posted row's site.
						FindOrAdd(receivableDist, glAccountId, 
							invoiceId, loopingCurrencyID, siteId, amountType, convertedAmount, distNumber, amount, out loopingSourceEntryNo);
					}
				}
					
				// get all the rows from fin_dist_detail_2 for this receivable				
				query.Prepare("select PROCESS_TYPE, SOURCE_ID, SOURCE_LINE_NO, SOURCE_DIST_NO, SOURCE_ENTRY_NO, AMOUNT_TYPE, GL_ACCOUNT_ID, CURRENCY_ID, SITE_ID, AMOUNT " +
					"from VMFG.FIN_DIST_DETAIL where PROCESS_TYPE = 'ARI' and SOURCE_ID = ? and CURRENCY_ID = ? " +
					"  order by SOURCE_LINE_NO ");

				// Reads the invoice-currency detail rows that are still stored after the unposted
				// ones were deleted. Each is re-entered negated under its original distribution,
				// line and entry numbers.
				query.Parameters[0] = this.sourceID;
				query.Parameters[1] = currencyId;
				query.Execute();
				
				// Loop thru the values
				while(query.Read() == true) 
				{
					// Negated so FindOrAdd flips the type.
					decimal amount = Bridevel.Data.DataRow.ConvertToDecimal(query["AMOUNT"]);
					amount *= -1.0M;
					string amountType	= Bridevel.Data.DataRow.ConvertToString(query["AMOUNT_TYPE"]);
					string glAccountId	= Bridevel.Data.DataRow.ConvertToString(query["GL_ACCOUNT_ID"]);
					string loopingSiteId	= Bridevel.Data.DataRow.ConvertToString(query["SITE_ID"]);
					string loopingCurrencyId	= Bridevel.Data.DataRow.ConvertToString(query["CURRENCY_ID"]);
					// The reversed distribution number is kept apart from distNumber, so entries
					// created after this loop keep the new distribution number.
					loopingSourceDistNo = Bridevel.Data.DataRow.ConvertToInt32(query["SOURCE_DIST_NO"]); // retrieve the distribution id this reversal refers (goes) to 
					// The line and entry numbers are kept from the stored row.
					loopingSourceLineNo = Bridevel.Data.DataRow.ConvertToInt32(query["SOURCE_LINE_NO"]); // retrieve the line # this reversal refers (goes) to 
					loopingSourceEntryNo	= Bridevel.Data.DataRow.ConvertToInt32(query["SOURCE_ENTRY_NO"]);

					// Reversal entry in the invoice currency.
					FindOrAdd(finDistDetail, "ARI", glAccountId, this.sourceID, loopingCurrencyId, 
						loopingSiteId, amountType, amount, loopingSourceDistNo, loopingSourceLineNo, loopingSourceEntryNo);
										
					// the reversing side need to added to the reversing sides of the balance account ( other currency )
					foreach(DataRow currencyRow in ((DataTable)this.currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyId))
					{
						// These converted reversals go only to finDistDetail and are not added to
						// expected or actual.
						int digits	= currencyRow.ToInt32("CURR_DIGITS");
						string loopingCurrencyID	= currencyRow.ToString("CURRENCY_ID");
						decimal buyRate = currencyRow.ToDecimal("BUY_RATE");
						decimal conversionFactor = currencyRow.ToDecimal("CONVERSION_FACTOR");
                                 
						// Same conversion formula as above, applied to the negated amount.
						decimal convertedAmount = MathExtensions.DecimalRound(amount * buyRate * conversionFactor, digits);

						// Converted reversal detail entry.
						FindOrAdd(finDistDetail, "ARI", glAccountId, this.sourceID, loopingCurrencyID, 
							loopingSiteId, amountType, convertedAmount, loopingSourceDistNo, loopingSourceLineNo, loopingSourceEntryNo);
							
					}	
				}


				// For Prepaid invoices, we have to offset/reverse the
				// amount applied from prepaid invoice to this invoice
				// We do that by increasing the deferred revenue
				// account by the applied amount.
				if(dataRow.IsNull("INVOICE_ID") == false) 
				{
					
					// Finds invoices whose PREPAY_INVOICE_ID is this invoice and sums their line
					// amounts per invoice, currency and GL account.
					query.Prepare("select R.INVOICE_ID AS INVOICE_ID, CURRENCY_ID, GL_ACCOUNT_ID,SUM(RL.AMOUNT)AS AMOUNT " + 
						" from VMFG.RECEIVABLE AS R, VMFG.RECEIVABLE_LINE AS RL " + 
						"  where R.PREPAY_INVOICE_ID = ? " + 
						" and R.INVOICE_ID = RL.INVOICE_ID " + 
						" group by R.INVOICE_ID, CURRENCY_ID, GL_ACCOUNT_ID ");
					query.Parameters[0] = invoiceId;
					// Fills the RECEIVABLE scratch table with one row per group.
					query.FillDataSet(currentDataSet, "RECEIVABLE");

					foreach(DataRow receivableRow in currentDataSet.Tables["RECEIVABLE"].Rows) 
					{
						// One pass per applying invoice and account.
						string loopingInvoiceId	= receivableRow.ToString("INVOICE_ID");
						string loopingCurrencyId	= receivableRow.ToString("CURRENCY_ID");
						string loopingGLAccountId	= receivableRow.ToString("GL_ACCOUNT_ID");
						decimal invoiceAmount	= receivableRow.ToDecimal("AMOUNT");

						// Sums the CR distribution amounts already recorded for that invoice and
						// account.
						query.Prepare("select SUM(AMOUNT) AS AMOUNT " + 
							"from RECEIVABLE_DIST " + 
							" where INVOICE_ID = ? and GL_ACCOUNT_ID = ? and AMOUNT_TYPE = 'CR' ");
						query.Parameters[0] = loopingInvoiceId;
						query.Parameters[1] = loopingGLAccountId;
						// The sums go into a separate dataset so the loop above is not disturbed.
						query.FillDataSet(dataSet, "RECEIVABLE2");

						foreach(DataRow distRow in dataSet.Tables["RECEIVABLE2"].Rows) 
						{
							// Compared with the line sum; equal amounts add nothing.
							decimal sourceAmount = distRow.ToDecimal("AMOUNT");
							if(invoiceAmount != sourceAmount) 
							{
								// Example: applying lines of 500 with 300 already credited leaves
								// 200. That credits the account 200 here, and the negated 200
								// below becomes a debit to deferred revenue.
								invoiceAmount = invoiceAmount - sourceAmount;

								// Credit for the remaining amount, in the applying invoice's
								// currency.
								FindOrAdd(receivableDist, loopingGLAccountId, invoiceId, loopingCurrencyId, 
									siteId, "CR", invoiceAmount, distNumber, invoiceAmount, out loopingSourceEntryNo);
								
								// Detail entry on source line -1.
								FindOrAdd(finDistDetail, "ARI", loopingGLAccountId, this.sourceID, loopingCurrencyId, 
									siteId, "CR", invoiceAmount, distNumber, -1, loopingSourceEntryNo);
								

								// post all the currency
								foreach(DataRow currencyRow in ((DataTable)this.currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyId))
								{
									// The conversion uses this invoice's currency list and skips
									// this invoice's currency.
									int digits	= currencyRow.ToInt32("CURR_DIGITS");
									string loopingCurrencyID	= currencyRow.ToString("CURRENCY_ID");
									decimal buyRate = currencyRow.ToDecimal("BUY_RATE");
									decimal conversionFactor = currencyRow.ToDecimal("CONVERSION_FACTOR");
                                 
									// Converts the remaining amount.
									decimal convertedAmount = MathExtensions.DecimalRound(invoiceAmount * buyRate * conversionFactor, digits);
										
									if(expectedAmounts.ContainsKey(loopingCurrencyID) == true)	//Balances to Expected
									{
										// Both the account credit and the deferred-revenue
										// reversal add to expected, so their converted amounts
										// cancel.
										decimal temp = (decimal)expectedAmounts[loopingCurrencyID];
										temp += convertedAmount;
										expectedAmounts[loopingCurrencyID] = temp;
									}
									else
									{
										expectedAmounts.Add(loopingCurrencyID, convertedAmount);
									}

									FindOrAdd(receivableDist, loopingGLAccountId, invoiceId, 
										loopingCurrencyID, siteId, "CR", convertedAmount, distNumber, invoiceAmount, out loopingSourceEntryNo);
									
									FindOrAdd(finDistDetail, "ARI", loopingGLAccountId, this.sourceID, loopingCurrencyID, 
										siteId, "CR", convertedAmount, distNumber, -1, loopingSourceEntryNo);
									
								}

								// reverse amount to deferred revenue

								invoiceAmount = invoiceAmount * -1.0M;

								// The negative amount is flipped to a debit on the deferred
								// revenue account.
								FindOrAdd(receivableDist, this.glInterface.DeferredRevenueAcctID, invoiceId, loopingCurrencyId, 
									siteId, "CR", invoiceAmount, distNumber, invoiceAmount, out loopingSourceEntryNo);
								
								// Detail entry for the deferred revenue reversal.
								FindOrAdd(finDistDetail, "ARI", this.glInterface.DeferredRevenueAcctID, this.sourceID, loopingCurrencyId, 
									siteId, "CR", invoiceAmount, distNumber, -1, loopingSourceEntryNo);
								
								// post all the currency
								foreach(DataRow currencyRow in ((DataTable)this.currencyDataSet.Tables[0]).Select("CURRENCY_ID <> '{0}'", null, currencyId))
								{
									// Conversion for the deferred revenue reversal.
									int digits	= currencyRow.ToInt32("CURR_DIGITS");
									string loopingCurrencyID	= currencyRow.ToString("CURRENCY_ID");
									decimal buyRate = currencyRow.ToDecimal("BUY_RATE");
									decimal conversionFactor = currencyRow.ToDecimal("CONVERSION_FACTOR");
                                 
									// Converts the negated amount, so the result cancels the
									// converted credit above.
									decimal convertedAmount = MathExtensions.DecimalRound(invoiceAmount * buyRate * conversionFactor, digits);
										
									if(expectedAmounts.ContainsKey(loopingCurrencyID) == true)	//Balances to Expected
									{
										// Adds the negative converted amount, cancelling the
										// credit added above.
										decimal temp = (decimal)expectedAmounts[loopingCurrencyID];
										temp += convertedAmount;
										expectedAmounts[loopingCurrencyID] = temp;
									}
									else
									{
										expectedAmounts.Add(loopingCurrencyID, convertedAmount);
									}

									// Converted deferred revenue entry.
									FindOrAdd(receivableDist, this.glInterface.DeferredRevenueAcctID, invoiceId, 
										loopingCurrencyID, siteId, "CR", convertedAmount, distNumber, invoiceAmount, out loopingSourceEntryNo);
									
									// Detail entry for the converted deferred revenue.
									FindOrAdd(finDistDetail, "ARI", this.glInterface.DeferredRevenueAcctID, this.sourceID, loopingCurrencyID, 
										siteId, "CR", convertedAmount, distNumber, -1, loopingSourceEntryNo);
									
								}
							}
						}
					}
				}
				// Snapshots let the loop below change expectedAmounts and actualAmounts while it
				// enumerates.
				Hashtable cloneHash	= CloneHash(expectedAmounts);
						
				Hashtable cloneHash2 = CloneHash(actualAmounts);

				// post any cents mismatch to the currency rounding account
				foreach(DictionaryEntry expectedEntry in cloneHash)
				{
					// Only currencies with an expected total are checked.
					string loopingCurrencyID	= expectedEntry.Key.ToString();

					decimal expectedAmount = (decimal)expectedEntry.Value;	//Balancing side
					// Looks up the actual total under the same currency key.
					decimal actualAmount = (decimal)actualAmounts[expectedEntry.Key];	//Balanced side

					// Example: two 10.00 lines at a combined rate of 0.3336 convert to 3.34 each,
					// so expected is 6.68. The 20.00 total converts to 6.67, so actual is 6.67.
					// The 0.01 gap goes to the rounding account.
					if(expectedAmount != actualAmount)
					{
						using(Bridevel.Vmfg.Shared.Currency currency = new Bridevel.Vmfg.Shared.Currency(this.databaseInstanceName))
						{
							// The rounding account comes from the currency's CURRENCY_ENTITY row
							// for this invoice's entity.
							currency.Load(loopingCurrencyID);
							foreach(DataRow currencyEntityRow in currency.Tables["CURRENCY_ENTITY"].Rows)
							{
								// Only the row for this entity is used.
								if(currencyEntityRow.ToString("ENTITY_ID") == entityId)
								{									
									string currencyRoundingAccountId	= currencyEntityRow.ToString("RND_ACCT_ID");
									// An empty rounding account for the entity stops the save.
									if(currencyRoundingAccountId.Length > 0)
									{
										if(expectedAmount > actualAmount)
										{
											// The entry has native amount 0 because the gap exists
											// only in the converted currency.
											FindOrAdd(receivableDist, currencyRoundingAccountId, invoiceId, 
												loopingCurrencyID, siteId, "DR", expectedAmount - actualAmount, distNumber, 0.0M, out loopingSourceEntryNo);
											
											// Detail entry for the debit, on source line -1.
											FindOrAdd(finDistDetail, "ARI", currencyRoundingAccountId, this.sourceID, loopingCurrencyID, 
												siteId, "DR", expectedAmount - actualAmount, distNumber, -1, loopingSourceEntryNo);
											
											//Hash both of them in order to make sure the positive imbalance caused by the VAT doesn't get
											//it the currency rounding is temporarily in range but still off.
											decimal newActual = (decimal)actualAmounts[loopingCurrencyID];
											// The actual total gets the gap added, so the final
											// check sees both sides equal.
											newActual += (expectedAmount - actualAmount);
											actualAmounts[loopingCurrencyID] = newActual;
										}
										else	//Shouldn't ever have to hit this code, but what the heck....
										{
											// A larger actual side is balanced with a credit of
											// the difference to the rounding account.
											FindOrAdd(receivableDist, currencyRoundingAccountId, invoiceId, 
												loopingCurrencyID, siteId, "CR", actualAmount - expectedAmount, distNumber, 0.0M, out loopingSourceEntryNo);
											
											// Detail entry for the credit.
											FindOrAdd(finDistDetail, "ARI", currencyRoundingAccountId, this.sourceID, loopingCurrencyID, 
												siteId, "CR", actualAmount - expectedAmount, distNumber, -1, loopingSourceEntryNo);
											
											// Raises expected by the difference.
											decimal newExpected = (decimal)expectedAmounts[loopingCurrencyID];
											newExpected += (actualAmount - expectedAmount);
											expectedAmounts[loopingCurrencyID] = newExpected;											
									   }
									}
									else
									{
										// Names the entity and currency in the message.
										throw new Bridevel.DataLogic.UserException(this, "ReceivablesCurrencyRoundingAccountNotFound", entityId, loopingCurrencyID);
									}
								}
							}
						}
					}					
				}

				//Finally! Check the balance!!!
				foreach(DictionaryEntry expectedEntry in expectedAmounts)
				{
					// Runs after the rounding entries, so a gap remains only when no
					// CURRENCY_ENTITY row matched the entity.
					string loopingCurrencyID	= expectedEntry.Key.ToString();

					decimal expectedAmount = (decimal)expectedEntry.Value;	//Balancing side
					// Looks up the actual total for the same currency.
					decimal actualAmount = (decimal)actualAmounts[expectedEntry.Key];	//Balanced side

					if(expectedAmount != actualAmount)
					{
						// Any remaining difference stops the save with the currency in the
						// message.
						throw new Bridevel.DataLogic.UserException(this, "ReceivablesDistributionOutOfBalance", loopingCurrencyID);
					}
				}
			}
			finally
			{
				// Disposed whether the method completes or throws.
				currentDataSet.Dispose();
				dataSet.Dispose();
				query.Dispose();
			}
		}

			/// <summary>
			/// Find or if not found, add a finDistDetail row
			/// </summary>
			/// <param name="finDistDetail"></param>
			/// <param name="processType"></param>
			/// <param name="accountID"></param>
			/// <param name="sourceID"></param>
			/// <param name="currencyID"></param>
			/// <param name="siteID"></param>
			/// <param name="type"></param>
			/// <param name="amount"></param>
			/// <param name="distNo"></param>
			/// <param name="sourceLineNo"></param>
			/// <param name="entryNumber"></param>
			private void FindOrAdd(_FinDistDetail finDistDetail, string processType, string accountID, string sourceID, string currencyID, string siteID, string type, decimal amount, int distNo, int sourceLineNo, int entryNumber )
			{
					
				// Set when an existing entry absorbs the amount.
				bool update = false;

				// A negative amount is stored as positive with the opposite type. Example: CR -200
				// becomes DR 200.
				if(type == "CR" && amount < 0.0M) 
				{
					type = "DR";
					amount = amount * -1.00M;
				} 
				else if(type == "DR" && amount < 0.0M) 
				{
					// Negative debits become positive credits.
					type = "CR";
					amount = amount * -1.00M;
				}

				// Linear scan in entry order for an entry to merge into.
				foreach(Bridevel.Data.DataRow row in finDistDetail.Tables[0].Select(null, "SOURCE_ENTRY_NO ASC")) 
				{
					string rowProcessType = row.ToString("PROCESS_TYPE");
					string rowSourceID	= row.ToString("SOURCE_ID");
					int rowSourceLineNo = row.ToInt32("SOURCE_LINE_NO");

					string rowCurrencyID	= row.ToString("CURRENCY_ID");
					string rowSiteID	= row.ToString("SITE_ID");
					string rowType	= row.ToString("AMOUNT_TYPE");
					string rowAccountID	= row.ToString("GL_ACCOUNT_ID");

					// The match key is process type, source, account, type, currency, site and
					// source line. Distribution and entry numbers are not part of it.
					if(rowProcessType.Equals(processType) && rowSourceID.Equals(sourceID) && 
						rowAccountID.Equals(accountID) && rowType.Equals(type) && 
						rowCurrencyID.Equals(currencyID) && rowSiteID.Equals(siteID) && rowSourceLineNo.Equals(sourceLineNo)) 
					{				
						// The matched entry accumulates the amount.
						decimal rowAmount = row.ToDecimal("AMOUNT");
						rowAmount += amount;
						row["AMOUNT"] = rowAmount;						
						update = true;
						// Only the first match is updated.
						break;
					}
				}

				// add a new row if no matching row was found
				if(update == false) 
				{
					// The distribution and entry numbers are used only for a new row; a merged
					// entry keeps those it was created with.
					Bridevel.Data.DataRow row = finDistDetail.NewInputRow(processType, sourceID, sourceLineNo, distNo, entryNumber);
					// The remaining columns are set on the new row.
					row["PROCESS_TYPE"] = processType;
					row["GL_ACCOUNT_ID"] = accountID;
					row["SITE_ID"] = siteID;
					row["CURRENCY_ID"] = currencyID;
					row["AMOUNT_TYPE"] = type;
					row["AMOUNT"] = amount;
				}
			}

			/// <summary>
			/// Find or if not found, add a receivableDist row
			/// </summary>
			/// <param name="receivableDist"></param>
			/// <param name="accountID"></param>
			/// <param name="invoiceID"></param>
			/// <param name="currencyID"></param>
			/// <param name="entityID"></param>
			/// <param name="type"></param>
			/// <param name="amount"></param>
			/// <param name="distNo"></param>
			/// <param name="nativeAmount"></param>
			/// <param name="entryNumber"></param>
			private void FindOrAdd(_ReceivableDist receivableDist, string accountID, string invoiceID, string currencyID, 
				string entityID, string type, decimal amount, int distNo, decimal nativeAmount, out int entryNumber) 
			{
				
				// Returns 0 only if no row was matched or added.
				entryNumber = 0;
				// Set when an existing entry absorbs the amount.
				bool update = false;

				if(type == "CR" && amount < 0.0M) 
				{
					type = "DR";
					amount = amount * -1.00M;
					// The native amount is negated with the amount so both stay on the same side.
					nativeAmount = nativeAmount * -1.00M;
				} 
				else if(type == "DR" && amount < 0.0M) 
				{
					type = "CR";
					amount = amount * -1.00M;
					// Same negation for the DR case.
					nativeAmount = nativeAmount * -1.00M;
				}

				// Linear scan in entry order.
				foreach(Bridevel.Data.DataRow row in receivableDist.Tables[0].Select(null, "ENTRY_NO ASC")) 
				{
					// Callers pass a site id as entityID, so entries are grouped by site.
					string rowAccountId	= row.ToString("GL_ACCT_ID");
					string rowType	= row.ToString("TYPE");
					string rowCurrencyID	= row.ToString("CURRENCY_ID");
					string rowEntityID	= row.ToString("ENTITY_ID");
					// The match key is invoice, account, type, currency and that site value; the
					// distribution number is not part of it.
					if(row.ToString("INVOICE_ID").Equals(invoiceID) && rowAccountId.Equals(accountID) && 
						rowType.Equals(type) && rowCurrencyID.Equals(currencyID) && rowEntityID.Equals(entityID)) 
					{				
						decimal rowAmount = row.ToDecimal("AMOUNT");
						// Adds to the matched entry.
						rowAmount = rowAmount + amount;
						row["AMOUNT"] = rowAmount;
				
						decimal nativeRowAmount = row.ToDecimal("NATIVE_AMOUNT");
						nativeRowAmount = nativeRowAmount + nativeAmount;
						// Native amount accumulates in parallel.
						row["NATIVE_AMOUNT"] = nativeRowAmount;
						update = true;
						// The matched entry's number is returned so the caller's detail entry
						// links to it.
						entryNumber = row.ToInt32("ENTRY_NO");
						break;
					}
				}
				if(update == false) 
				{
					// NewInputRow creates the entry for this invoice and distribution number.
					Bridevel.Data.DataRow row = receivableDist.NewInputRow(invoiceID, distNo);
					row["GL_ACCT_ID"] = accountID;
					row["ENTITY_ID"] = entityID;
					row["CURRENCY_ID"] = currencyID;
					row["TYPE"] = type;
					row["AMOUNT"] = amount;
					row["NATIVE_AMOUNT"] = nativeAmount;
					// ENTRY_NO is read back from the new row rather than computed here.
					entryNumber = row.ToInt32("ENTRY_NO");
				}
			}

		#endregion	
	}
}
