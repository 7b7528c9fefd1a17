/*
 * Builds a three-level breakdown of one journal batch for one currency. It first reads the batch
 * type, then fills sub-ledger rows, posting rows under each of them and, for most types, source
 * transaction rows under each posting, all as child tables of the service's data set. The
 * constructor declares that table hierarchy. OnExecuteRow hands each request row to
 * ExecuteSummary, which picks SQL fragments by batch type and then runs nested ledger, posting and
 * transaction loops. Child rows find their parents through KEY_NO and KEY_NO_2 counters that run
 * for the whole call.
 */
using System;
using System.Data;

namespace Bridevel.Vmfg.Shared
{
	/// <summary>
	/// Extends DataLogic.DataService. All real work happens in the OnExecuteRow override; the
	/// before and after overrides only defer to the base class.
	/// </summary>
	public class GetManufacturingJournalInfoDataService : Bridevel.DataLogic.DataService
	{
		/// <summary>
		/// Output child tables, taken from the request row's data set at the start of
		/// ExecuteSummary. The row-building loops share them, and they hold nothing useful before
		/// that assignment.
		/// </summary>
		private Bridevel.Data.DataTable outputSubDataTable;
		private Bridevel.Data.DataTable outputDocDataTable;
		private Bridevel.Data.DataTable outputTransDataTable;

		public GetManufacturingJournalInfoDataService()
		{
			// Declares the request table keyed by BATCH_ID. Callers supply BATCH_ID and
			// CURRENCY_ID in each row, and ExecuteSummary reads both.
			Bridevel.DataLogic.TableDefinition mainTable = this.DeclareService("VMFG", "GET_MFG_JOURNAL_INFO", new string[] { "BATCH_ID" });
			mainTable.AddColumn("BATCH_ID", typeof(string));
			mainTable.AddColumn("CURRENCY_ID", typeof(string));

			// Each child key repeats its parent's key plus one counter column. KEY_NO ties posting
			// rows to a sub-ledger row, and KEY_NO_2 ties transaction rows to a posting row.
			// SUB_BATCH_NO only keeps transaction rows unique.
			Bridevel.DataLogic.TableDefinition subTable = mainTable.AddChildTable("SUB_LEDGER_DETAIL", new string[] { "BATCH_ID", "KEY_NO" });
			Bridevel.DataLogic.TableDefinition docTable = subTable.AddChildTable("POSTING_DETAIL", new string[] { "BATCH_ID", "KEY_NO", "KEY_NO_2" });
			Bridevel.DataLogic.TableDefinition transTable = docTable.AddChildTable("TRANSACTION_DETAIL", new string[] { "BATCH_ID", "KEY_NO", "KEY_NO_2", "SUB_BATCH_NO" });

			// Sub-ledger columns cover every batch type. A given row only gets the columns its
			// type branch in ExecuteSummary sets.
			subTable.AddColumn("BATCH_ID", typeof(string));
			subTable.AddColumn("KEY_NO", typeof(int));
			subTable.AddColumn("CURRENCY_ID", typeof(string));
			subTable.AddColumn("DIST_NO", typeof(int));
			subTable.AddColumn("ENTRY_NO", typeof(int));
			subTable.AddColumn("PURCHASE_ORDER_ID", typeof(string));
			subTable.AddColumn("WORK_ORDER_ID", typeof(string));
			subTable.AddColumn("PROJECT_ID", typeof(string));
			subTable.AddColumn("CUSTOMER_ORDER_ID", typeof(string));
			subTable.AddColumn("INV_TRANSACTION_ID", typeof(int));
			subTable.AddColumn("WBS", typeof(string));
			subTable.AddColumn("PROJ_COST_CAT_ID", typeof(string));
			subTable.AddColumn("SOURCE_TYPE", typeof(string));
			subTable.AddColumn("SOURCE_ID", typeof(string));
			subTable.AddColumn("DEPARTMENT_ID", typeof(string));
			subTable.AddColumn("COST_CATEGORY_ID", typeof(string));
			subTable.AddColumn("SOURCE_TRANS_ID", typeof(string));
			subTable.AddColumn("BURDEN_ID", typeof(string));
			subTable.AddColumn("INVOICE_ID", typeof(string));
			subTable.AddColumn("REV_TRANS_TYPE", typeof(string));
			subTable.AddColumn("VENDOR_ID", typeof(string));
			subTable.AddColumn("PART_ID", typeof(string));
			subTable.AddColumn("CUSTOMER_ID", typeof(string));
			subTable.AddColumn("EMPLOYEE_ID", typeof(string));
			subTable.AddColumn("DESCRIPTION", typeof(string));
			subTable.AddColumn("TRANSACTION_DATE", typeof(DateTime));
			subTable.AddColumn("DEBIT_AMOUNT", typeof(decimal));
			subTable.AddColumn("CREDIT_AMOUNT", typeof(decimal));
			subTable.AddColumn("DEBIT_ACCOUNT", typeof(string));
			subTable.AddColumn("CREDIT_ACCOUNT", typeof(string));
			subTable.AddColumn("USER_ID", typeof(string));
			subTable.AddColumn("BATCH_TYPE", typeof(string));

			docTable.AddColumn("BATCH_ID", typeof(string));
			docTable.AddColumn("KEY_NO", typeof(int));
			docTable.AddColumn("KEY_NO_2", typeof(int));
			docTable.AddColumn("CURRENCY_ID", typeof(string));
			docTable.AddColumn("DIST_NO", typeof(int));
			docTable.AddColumn("ENTRY_NO", typeof(int));
			docTable.AddColumn("TRANSACTION_DATE", typeof(DateTime));
			docTable.AddColumn("DEBIT_AMOUNT", typeof(decimal));
			docTable.AddColumn("CREDIT_AMOUNT", typeof(decimal));
			docTable.AddColumn("DEBIT_ACCOUNT", typeof(string));
			docTable.AddColumn("CREDIT_ACCOUNT", typeof(string));
			// Running totals across the postings of one sub-ledger row, computed in ExecuteSummary
			// rather than read from the database.
			docTable.AddColumn("DEBIT_BALANCE", typeof(decimal));
			docTable.AddColumn("CREDIT_BALANCE", typeof(decimal));
			docTable.AddColumn("USER_ID", typeof(string));
			docTable.AddColumn("SOURCE_TYPE", typeof(string));
			docTable.AddColumn("REV_TRANS_TYPE", typeof(string));
			docTable.AddColumn("SUB_BATCH_ID", typeof(string));

			transTable.AddColumn("BATCH_ID", typeof(string));
			transTable.AddColumn("KEY_NO", typeof(int));
			transTable.AddColumn("KEY_NO_2", typeof(int));
			transTable.AddColumn("SUB_BATCH_NO", typeof(int));
			transTable.AddColumn("CURRENCY_ID", typeof(string));
			transTable.AddColumn("DETAIL_TYPE", typeof(string));
			transTable.AddColumn("TRANSACTION_NO", typeof(int));
			transTable.AddColumn("TRANSACTION_DATE", typeof(DateTime));
			transTable.AddColumn("REFERENCE", typeof(string));
			transTable.AddColumn("DOCUMENT_ID", typeof(string));
			// Sum of the four cost columns below, computed in ExecuteSummary.
			transTable.AddColumn("TOTAL_AMOUNT", typeof(decimal));
			transTable.AddColumn("MATERIAL_AMOUNT", typeof(decimal));
			transTable.AddColumn("LABOR_AMOUNT", typeof(decimal));
			transTable.AddColumn("BURDEN_AMOUNT", typeof(decimal));
			transTable.AddColumn("SERVICE_AMOUNT", typeof(decimal));
		}

		protected override void OnBeforeExecute(Bridevel.Data.DataSet dataSet)
		{
			base.OnBeforeExecute(dataSet);
		}

		/// <summary>
		/// The base call runs first. Only rows of the main request table trigger the report, so
		/// rows of the three child tables go to the base class alone.
		/// </summary>
		protected override void OnExecuteRow(string tableName, Bridevel.Data.DataRow dataRow)
		{
			base.OnExecuteRow(tableName, dataRow);

			if (tableName == "GET_MFG_JOURNAL_INFO")
			{
				this.ExecuteSummary(dataRow);
			}
		}

		protected override void OnAfterExecute(Bridevel.Data.DataSet dataSet)
		{
			base.OnAfterExecute(dataSet);
		}

		/// <summary>
		/// Doubles each single quote so a localized label can sit inside a quoted SQL literal. For
		/// example, it's becomes it''s, which the database returns as it's. A null label gives an
		/// empty literal.
		/// </summary>
		private static string QuoteLiteral(string value)
		{
			return value == null ? string.Empty : value.Replace("'", "''");
		}

		/// <summary>
		/// Fills the three child tables for one requested batch and currency. It must read the
		/// batch type first, because every later query, parameter layout and row mapping is chosen
		/// from it. Rows are appended to the output tables with Rows.Add.
		/// </summary>
		private void ExecuteSummary(Bridevel.Data.DataRow dataRow)
		{
			// Both inputs come from the request row. The currency filters every ledger, posting
			// and transaction query below.
			string pbatchID = dataRow.ToString("BATCH_ID");
			string pcurrencyID = dataRow.ToString("CURRENCY_ID");

			Bridevel.Data.Query query = this.NewQuery();
			Bridevel.Data.Query query_ledger = this.NewQuery();
			Bridevel.Data.Query query_transaction = this.NewQuery();
			Bridevel.Data.Query query_direct_mat = this.NewQuery();
			string batchType = string.Empty;
			// Looks up the batch type. If no batch matches, batchType stays empty and fails the
			// check below.
			query.Prepare("select TYPE from VMFG.JOURNAL_BATCH where ID = ?");
			query.Parameters[0] = pbatchID;
			query.Execute();
			if (query.Read())
			{
				batchType = query.ToString("TYPE");
			}

			// Ten types are supported. Any other value, including the empty string left by a
			// missing batch, raises a user error that carries the type found.
			if (batchType != "PUR" && batchType != "WIP" && batchType != "LAB" && batchType != "FG" && batchType != "SLS" &&
				batchType != "ADJ" && batchType != "IND" && batchType != "PRJ" && batchType != "BUR" && batchType != "REV")
			{
				throw new Bridevel.DataLogic.UserException(this, "GetManufacturingJournalInfo_NotMfgBatch", new object[] { batchType });
			}

			// State for each ledger row: it is overwritten inside the ledger loop and read by the
			// posting and transaction steps of the same pass. key_id holds whichever single key
			// the batch type uses to filter postings.
			string key_id = string.Empty;
			string workorder_type = string.Empty;
			string workorder_base_id = string.Empty;
			string workorder_lot_id = string.Empty;
			string workorder_split_id = string.Empty;
			string workorder_sub_id = string.Empty;
			int distNo = 0;
			string detail_type = string.Empty;
			string WorkOrderID = string.Empty;
			string project_source_type = string.Empty;
			string rev_trans_type = string.Empty;

			// SQL fragments chosen per batch type below and spliced into the shared ledger and
			// posting queries. When internal_doc_select is left empty, the posting select gets no
			// extra column.
			string internal_select = string.Empty;
			string internal_table = string.Empty;
			string internal_where = string.Empty;
			string internal_sort = string.Empty;
			string internal_doc_select = string.Empty;
			string internal_doc_table = string.Empty;
			string internal_doc_where = string.Empty;

			// Localized labels used as the DETAIL_TYPE literal of transaction queries. The WIP
			// branch later compares the text read back against these same strings, so a row counts
			// as an issue or a voucher only by matching this text.
			string transactionPurcMatl = this.GetMessage("JournalBatch_Material");
			string transactionWipIssue = this.GetMessage("JournalBatch_MaterialIssue");
			string transactionPurcServ = this.GetMessage("JournalBatch_Service");
			string transactionServRec = this.GetMessage("JournalBatch_ServiceRec");
			string transactionWipLabor = this.GetMessage("JournalBatch_LaborTicket");
			string transactionVoucher = this.GetMessage("JournalBatch_Voucher");
			string transactionWipRec = this.GetMessage("JournalBatch_Receipt");
			string transactionShipment = this.GetMessage("JournalBatch_Shipment");
			string transactionInvAdj = this.GetMessage("JournalBatch_InvAdj");
			string transactionWbsXfer = this.GetMessage("JournalBatch_WBSTransfer");
			string transactionGj = this.GetMessage("JournalBatch_GeneralJournal");
			string transactionPaybLine = this.GetMessage("JournalBatch_APInvoice");

			// Setting internal query
			if (batchType == "PUR")
			{
				// The shared ledger query appends these columns after its eight fixed ones, so
				// internal_sort numbers start at 9. Here column 9 is PURC_ORDER_ID.
				internal_select = "A.PURC_ORDER_ID AS PURC_ORDER_ID, B.VENDOR_ID AS VENDOR_ID, C.NAME AS DESCRIPTION";
				internal_table = "VMFG.PURCHASE_DIST A, VMFG.PURCHASE_ORDER B, VMFG.VENDOR C";
				internal_where = " and A.PURC_ORDER_ID = B.ID and B.VENDOR_ID = C.ID";
				internal_sort = "9";
				internal_doc_table = "VMFG.PURCHASE_DIST A";
				// The posting query filters by purchase order and batch. These two placeholders
				// follow the currency placeholder and are bound from key_id and the batch ID.
				internal_doc_where = " and A.PURC_ORDER_ID = ? and A.BATCH_ID = ?";

				// Union of material and service receipt details for one purchase order and
				// distribution. Each half takes order, DIST_NO and currency, giving six parameters
				// that are bound later in that order. The service half puts an empty string in
				// VENDOR_PART_ID so both halves have the same column count.
				query_transaction.Prepare("select '" + QuoteLiteral(transactionPurcMatl) + "' AS DETAIL_TYPE, A.TRANSACTION_ID AS TRANSACTION_NO, A.PURC_ORDER_ID AS PURC_ORDER_ID, A.PURC_ORDER_LINE_NO AS PURC_ORDER_LINE_NO, A.ACT_MATERIAL_COST AS MATERIAL_AMOUNT, A.ACT_LABOR_COST AS LABOR_AMOUNT, A.ACT_BURDEN_COST AS BURDEN_AMOUNT, A.ACT_SERVICE_COST AS SERVICE_AMOUNT, C.TRANSACTION_DATE AS TRANSACTION_DATE, B.PART_ID AS DOCUMENT_ID, B.VENDOR_PART_ID AS VENDOR_PART_ID from VMFG.PURC_MATL_DETAIL A, VMFG.PURC_ORDER_LINE B, VMFG.INVENTORY_TRANS C where A.PURC_ORDER_ID = ? and A.DIST_NO = ? and A.CURRENCY_ID = ? and A.PURC_ORDER_ID = B.PURC_ORDER_ID and A.PURC_ORDER_LINE_NO = B.LINE_NO and A.TRANSACTION_ID = C.TRANSACTION_ID union select '" + QuoteLiteral(transactionPurcServ) + "', A.TRANSACTION_ID, A.PURC_ORDER_ID, A.PURC_ORDER_LINE_NO, A.ACT_MATERIAL_COST, A.ACT_LABOR_COST, A.ACT_BURDEN_COST, A.ACT_SERVICE_COST, C.TRANSACTION_DATE, B.SERVICE_ID, '' from VMFG.PURC_SERV_DETAIL A, VMFG.PURC_ORDER_LINE B, VMFG.SERVICE_RECEIPT C where A.PURC_ORDER_ID = ? and A.DIST_NO = ? and A.CURRENCY_ID = ? and A.PURC_ORDER_ID = B.PURC_ORDER_ID and A.PURC_ORDER_LINE_NO = B.LINE_NO and A.TRANSACTION_ID = C.TRANSACTION_ID order by 1,2");
			}
			else if (batchType == "WIP" || batchType == "LAB")
			{
				// WIP and LAB share one setup: one ledger row per work order distribution, joined
				// to the work order's part to get DESCRIPTION.
				internal_select = "B.TYPE AS TYPE, B.BASE_ID AS BASE_ID, B.LOT_ID AS LOT_ID, B.SPLIT_ID AS SPLIT_ID, B.SUB_ID AS SUB_ID, B.PART_ID AS PART_ID, C.DESCRIPTION AS DESCRIPTION";
				internal_table = "VMFG.WIP_ISSUE_DIST A, VMFG.WORK_ORDER B, VMFG.PART C";
				internal_where = " and A.WORKORDER_TYPE = B.TYPE and A.WORKORDER_BASE_ID = B.BASE_ID and A.WORKORDER_LOT_ID = B.LOT_ID and A.WORKORDER_SPLIT_ID = B.SPLIT_ID and A.WORKORDER_SUB_ID = B.SUB_ID and B.PART_ID = C.ID";
				// Sorts on columns 9 to 13, the five work order key parts TYPE, BASE_ID, LOT_ID,
				// SPLIT_ID and SUB_ID.
				internal_sort = "9,10,11,12,13";
				internal_doc_table = "VMFG.WIP_ISSUE_DIST A";
				// Six placeholders after currency: the five work order key parts, then the batch
				// ID.
				internal_doc_where = " and A.WORKORDER_TYPE = ? and A.WORKORDER_BASE_ID = ? and A.WORKORDER_LOT_ID = ? and A.WORKORDER_SPLIT_ID = ? and A.WORKORDER_SUB_ID = ? and A.BATCH_ID = ?";

				// Four-way union of issues, labor tickets, service receipts and vouchers. Each
				// half has seven placeholders (five work order parts, currency, DIST_NO), for 28
				// in all. Halves without a purchase order line or part fill constants to keep
				// column counts equal. The voucher half reports 0 as TRANSACTION_NO and uses the
				// payable's create date as its date.
				query_transaction.Prepare("select '" + QuoteLiteral(transactionWipIssue) + "' AS DETAIL_TYPE, A.TRANSACTION_ID AS TRANSACTION_NO, A.WORKORDER_TYPE AS WORKORDER_TYPE, A.WORKORDER_BASE_ID AS WORKORDER_BASE_ID, A.WORKORDER_LOT_ID AS WORKORDER_LOT_ID, A.WORKORDER_SPLIT_ID AS WORKORDER_SPLIT_ID, A.WORKORDER_SUB_ID AS WORKORDER_SUB_ID, A.ACT_MATERIAL_COST AS MATERIAL_AMOUNT, A.ACT_LABOR_COST AS LABOR_AMOUNT, A.ACT_BURDEN_COST AS BURDEN_AMOUNT, A.ACT_SERVICE_COST AS SERVICE_AMOUNT, B.TRANSACTION_DATE AS TRANSACTION_DATE, B.PURC_ORDER_ID AS DOCUMENT_ID, B.PURC_ORDER_LINE_NO AS PURC_ORDER_LINE_NO, B.PART_ID AS PART_ID, 0 AS PART_NO from VMFG.WIP_ISSUE_DETAIL A, VMFG.INVENTORY_TRANS B where A.WORKORDER_TYPE = ? and A.WORKORDER_BASE_ID = ? and A.WORKORDER_LOT_ID = ? and A.WORKORDER_SPLIT_ID = ? and A.WORKORDER_SUB_ID = ? and A.CURRENCY_ID = ? and A.DIST_NO = ? and A.TRANSACTION_ID = B.TRANSACTION_ID union select '" + QuoteLiteral(transactionWipLabor) + "', A.TRANSACTION_ID, A.WORKORDER_TYPE, A.WORKORDER_BASE_ID, A.WORKORDER_LOT_ID, A.WORKORDER_SPLIT_ID, A.WORKORDER_SUB_ID, A.ACT_MATERIAL_COST, A.ACT_LABOR_COST, A.ACT_BURDEN_COST, A.ACT_SERVICE_COST, B.TRANSACTION_DATE, B.EMPLOYEE_ID, 0, '', 0 from VMFG.WIP_LABOR_DETAIL A, VMFG.LABOR_TICKET B where A.WORKORDER_TYPE = ? and A.WORKORDER_BASE_ID = ? and A.WORKORDER_LOT_ID = ? and A.WORKORDER_SPLIT_ID = ? and A.WORKORDER_SUB_ID = ? and A.CURRENCY_ID = ? and A.DIST_NO = ? and A.TRANSACTION_ID = B.TRANSACTION_ID union select '" + QuoteLiteral(transactionServRec) + "', A.TRANSACTION_ID, A.WORKORDER_TYPE, A.WORKORDER_BASE_ID, A.WORKORDER_LOT_ID, A.WORKORDER_SPLIT_ID, A.WORKORDER_SUB_ID, A.ACT_MATERIAL_COST, A.ACT_LABOR_COST, A.ACT_BURDEN_COST, A.ACT_SERVICE_COST, B.TRANSACTION_DATE, B.SERVICE_ID, 0, '', 0 from VMFG.WIP_SERVICE_DETAIL A, VMFG.SERVICE_RECEIPT B where A.WORKORDER_TYPE = ? and A.WORKORDER_BASE_ID = ? and A.WORKORDER_LOT_ID = ? and A.WORKORDER_SPLIT_ID = ? and A.WORKORDER_SUB_ID = ? and A.CURRENCY_ID = ? and A.DIST_NO = ? and A.TRANSACTION_ID = B.TRANSACTION_ID union select '" + QuoteLiteral(transactionVoucher) + "', 0, A.WORKORDER_TYPE, A.WORKORDER_BASE_ID, A.WORKORDER_LOT_ID, A.WORKORDER_SPLIT_ID, A.WORKORDER_SUB_ID, A.ACT_MATERIAL_COST, A.ACT_LABOR_COST, A.ACT_BURDEN_COST, A.ACT_SERVICE_COST, C.CREATE_DATE, C.INVOICE_ID, 0, A.VOUCHER_ID, A.VOUCHER_LINE_NO from VMFG.WIP_PAYB_DETAIL A, VMFG.PAYABLE_LINE B, VMFG.PAYABLE C where A.WORKORDER_TYPE = ? and A.WORKORDER_BASE_ID = ? and A.WORKORDER_LOT_ID = ? and A.WORKORDER_SPLIT_ID = ? and A.WORKORDER_SUB_ID = ? and A.CURRENCY_ID = ? and A.DIST_NO = ? and A.VOUCHER_ID = B.VOUCHER_ID and A.VOUCHER_LINE_NO = B.LINE_NO and B.VOUCHER_ID = C.VOUCHER_ID order by 1,2");
			}
			else if (batchType == "FG")
			{
				// Same ledger shape as WIP, but read from receipt distributions.
				internal_select = "B.TYPE AS TYPE, B.BASE_ID AS BASE_ID, B.LOT_ID AS LOT_ID, B.SPLIT_ID AS SPLIT_ID, B.SUB_ID AS SUB_ID, B.PART_ID AS PART_ID, C.DESCRIPTION AS DESCRIPTION";
				internal_table = "VMFG.WIP_RECEIPT_DIST A, VMFG.WORK_ORDER B, VMFG.PART C";
				internal_where = " and A.WORKORDER_TYPE = B.TYPE and A.WORKORDER_BASE_ID = B.BASE_ID and A.WORKORDER_LOT_ID = B.LOT_ID and A.WORKORDER_SPLIT_ID = B.SPLIT_ID and A.WORKORDER_SUB_ID = B.SUB_ID and B.PART_ID = C.ID";
				internal_sort = "9,10,11,12,13";
				internal_doc_table = "VMFG.WIP_RECEIPT_DIST A";
				internal_doc_where = " and A.WORKORDER_TYPE = ? and A.WORKORDER_BASE_ID = ? and A.WORKORDER_LOT_ID = ? and A.WORKORDER_SPLIT_ID = ? and A.WORKORDER_SUB_ID = ? and A.BATCH_ID = ?";

				// Single select of receipt details with seven placeholders. CUST_ORDER_LINE_NO and
				// PART_ID feed the REFERENCE built for FG rows.
				query_transaction.Prepare("select '" + QuoteLiteral(transactionWipRec) + "' AS DETAIL_TYPE, A.TRANSACTION_ID AS TRANSACTION_NO, A.WORKORDER_TYPE AS WORKORDER_TYPE, A.WORKORDER_BASE_ID AS WORKORDER_BASE_ID, A.WORKORDER_LOT_ID AS WORKORDER_LOT_ID, A.WORKORDER_SPLIT_ID AS WORKORDER_SPLIT_ID, A.WORKORDER_SUB_ID AS WORKORDER_SUB_ID,  A.ACT_MATERIAL_COST AS MATERIAL_AMOUNT, A.ACT_LABOR_COST AS LABOR_AMOUNT, A.ACT_BURDEN_COST AS BURDEN_AMOUNT, A.ACT_SERVICE_COST AS SERVICE_AMOUNT, B.TRANSACTION_DATE AS TRANSACTION_DATE, B.CUST_ORDER_ID AS DOCUMENT_ID, B.CUST_ORDER_LINE_NO AS CUST_ORDER_LINE_NO, B.PART_ID AS PART_ID from VMFG.WIP_RECEIPT_DETAIL A, VMFG.INVENTORY_TRANS B where A.WORKORDER_TYPE = ? and A.WORKORDER_BASE_ID = ? and A.WORKORDER_LOT_ID = ? and A.WORKORDER_SPLIT_ID = ? and A.WORKORDER_SUB_ID = ? and A.CURRENCY_ID = ? and A.DIST_NO = ? and A.TRANSACTION_ID = B.TRANSACTION_ID order by 1,2");
			}
			else if (batchType == "SLS")
			{
				// Column 9 is CUST_ORDER_ID, and DESCRIPTION is the customer name.
				internal_select = "A.CUST_ORDER_ID AS CUST_ORDER_ID, B.CUSTOMER_ID AS CUSTOMER_ID, C.NAME AS DESCRIPTION";
				internal_table = "VMFG.SHIPMENT_DIST A, VMFG.CUSTOMER_ORDER B, VMFG.CUSTOMER C";
				internal_where = " and A.CUST_ORDER_ID = B.ID and B.CUSTOMER_ID = C.ID";
				internal_sort = "9";
				internal_doc_table = "VMFG.SHIPMENT_DIST A";
				internal_doc_where = " and A.CUST_ORDER_ID = ? and A.BATCH_ID = ?";

				// Three placeholders: customer order, DIST_NO and currency.
				query_transaction.Prepare("select '" + QuoteLiteral(transactionShipment) + "' AS DETAIL_TYPE, A.TRANSACTION_ID AS TRANSACTION_NO, A.CUST_ORDER_LINE_NO AS CUST_ORDER_LINE_NO, A.ACT_MATERIAL_COST AS MATERIAL_AMOUNT, A.ACT_LABOR_COST AS LABOR_AMOUNT, A.ACT_BURDEN_COST AS BURDEN_AMOUNT, A.ACT_SERVICE_COST AS SERVICE_AMOUNT, C.TRANSACTION_DATE AS TRANSACTION_DATE, A.CUST_ORDER_ID AS DOCUMENT_ID, B.PART_ID AS PART_ID, B.MISC_REFERENCE AS MISC_REFERENCE from VMFG.SHIPMENT_DETAIL A, VMFG.CUST_ORDER_LINE B, VMFG.INVENTORY_TRANS C where A.CUST_ORDER_ID = ? and A.DIST_NO = ? and A.CURRENCY_ID = ? and A.CUST_ORDER_ID = B.CUST_ORDER_ID and A.CUST_ORDER_LINE_NO = B.LINE_NO and A.TRANSACTION_ID = C.TRANSACTION_ID order by 1,2");
			}
			else if (batchType == "ADJ")
			{
				// Ledger columns 9 and 10 are PART_ID and TRANSACTION_ID, so sorting on 10 orders
				// by transaction. ADJ prepares no transaction query, so its postings never get
				// transaction rows.
				internal_select = "B.PART_ID AS PART_ID, B.TRANSACTION_ID AS TRANSACTION_ID, C.DESCRIPTION AS DESCRIPTION";
				internal_table = "VMFG.ADJUSTMENT_DIST A, VMFG.INVENTORY_TRANS B, VMFG.PART C";
				internal_where = " and A.TRANSACTION_ID = B.TRANSACTION_ID and B.PART_ID = C.ID";
				internal_sort = "10";
				internal_doc_table = "VMFG.ADJUSTMENT_DIST A, VMFG.INVENTORY_TRANS B";
				// The posting query joins inventory transactions so it can filter by part. The
				// placeholders after currency are part, then batch.
				internal_doc_where = " and B.PART_ID = ? and A.BATCH_ID = ? and A.TRANSACTION_ID = B.TRANSACTION_ID";
			}
			else if (batchType == "IND")
			{
				// Column 9 is TRANSACTION_ID, and the employee ID doubles as DESCRIPTION. Like
				// ADJ, IND skips transaction rows.
				internal_select = "B.TRANSACTION_ID AS TRANSACTION_ID, B.EMPLOYEE_ID AS EMPLOYEE_ID, B.EMPLOYEE_ID AS DESCRIPTION";
				internal_table = "VMFG.INDIRECT_DIST A, VMFG.LABOR_TICKET B";
				internal_where = " and A.TRANSACTION_ID = B.TRANSACTION_ID";
				internal_sort = "9";
				internal_doc_table = "VMFG.INDIRECT_DIST A, VMFG.LABOR_TICKET B";
				internal_doc_where = " and B.EMPLOYEE_ID = ? and A.BATCH_ID = ? and A.TRANSACTION_ID = B.TRANSACTION_ID";
			}
			else if (batchType == "PRJ")
			{
				// Ledger columns 9 to 14 are SOURCE_TYPE, SOURCE_ID, PROJECT_ID, WBS_CODE,
				// DEPARTMENT_ID and COST_CATEGORY_ID. The sort on 11 to 14 therefore orders by
				// project, then WBS, department and cost category. The PRJ transaction query is
				// built later, per posting row, from the source type.
				internal_select = "A.SOURCE_TYPE AS SOURCE_TYPE, A.SOURCE_ID AS SOURCE_ID, B.PROJECT_ID AS PROJECT_ID, B.WBS_CODE AS WBS_CODE, B.DEPARTMENT_ID AS DEPARTMENT_ID, B.COST_CATEGORY_ID AS COST_CATEGORY_ID, '' AS DESCRIPTION";
				internal_table = "VMFG.PROJECT_DIST A, VMFG.PROJECT_SUMMARY B";
				internal_where = " and A.PROJECT_SUMMARY_ID = B.ID";
				internal_sort = "11,12,13,14";
				// Starts with a comma because it is appended right after POSTING_DATE in the
				// posting select.
				internal_doc_select = ", A.SOURCE_TYPE AS SOURCE_TYPE";
				internal_doc_table = "VMFG.PROJECT_DIST A";
				internal_doc_where = " and A.PROJECT_ID = ? and A.BATCH_ID = ?";
			}
			else if (batchType == "BUR")
			{
				// BUR has its own ledger query. It is a union of burden distributions joined to
				// project summaries and the same distributions without that join, with PROJECT_ID
				// and WBS_CODE blank in the second half. It takes four placeholders, batch and
				// currency for each half. Ordering on 11 to 15 means department, cost category,
				// source transaction, burden and source ID.
				query_ledger.Prepare("select DISTINCT A.DIST_NO AS DIST_NO, A.ENTRY_NO AS ENTRY_NO, A.AMOUNT AS AMOUNT, A.AMOUNT_TYPE AS AMOUNT_TYPE, A.GL_ACCOUNT_ID AS GL_ACCOUNT_ID, A.CURRENCY_ID AS CURRENCY_ID, A.USER_ID AS USER_ID, A.POSTING_DATE AS POSTING_DATE, C.PROJECT_ID AS PROJECT_ID, C.WBS_CODE AS WBS_CODE, C.DEPARTMENT_ID AS DEPARTMENT_ID, C.COST_CATEGORY_ID AS COST_CATEGORY_ID, 0 AS SOURCE_TRANS_ID, B.BURDEN_ID AS BURDEN_ID, B.SOURCE_ID AS SOURCE_ID, B.SOURCE_TYPE AS SOURCE_TYPE, '' AS DESCRIPTION from VMFG.BURDEN_DIST A, VMFG.BURDEN_TRANS B, VMFG.PROJECT_SUMMARY C where A.BATCH_ID = ? and A.CURRENCY_ID = ? and A.BURDEN_ID = B.BURDEN_ID and B.PROJECT_SUMMARY_ID = C.ID union select DISTINCT A.DIST_NO, A.ENTRY_NO, A.AMOUNT, A.AMOUNT_TYPE, A.GL_ACCOUNT_ID, A.CURRENCY_ID, A.USER_ID, A.POSTING_DATE, '', '', B.DEPARTMENT_ID, B.COST_CATEGORY_ID, B.SOURCE_TRANS_ID, B.BURDEN_ID, B.SOURCE_ID, B.SOURCE_TYPE, '' from VMFG.BURDEN_DIST A, VMFG.BURDEN_TRANS B where A.BATCH_ID = ? and A.CURRENCY_ID = ? and A.BURDEN_ID = B.BURDEN_ID order by 11,12,13,14,15");
				internal_doc_select = ", A.SOURCE_TYPE AS SOURCE_TYPE";
				internal_doc_table = "VMFG.BURDEN_DIST A, VMFG.BURDEN_TRANS B";
				// Three placeholders after currency: source ID, source type and batch. They are
				// bound in the final else branch of the posting parameter binding.
				internal_doc_where = " and B.SOURCE_ID = ? and B.SOURCE_TYPE = ? and A.BATCH_ID = ? and A.BURDEN_ID = B.BURDEN_ID";
			}
			else if (batchType == "REV")
			{
				// REV uses the distribution ID as DIST_NO and sorts on column 9, PROJECT_ID.
				query_ledger.Prepare("select A.ID AS DIST_NO, A.ENTRY_NO AS ENTRY_NO, A.AMOUNT AS AMOUNT, A.AMOUNT_TYPE AS AMOUNT_TYPE, A.GL_ACCOUNT_ID AS GL_ACCOUNT_ID, A.CURRENCY_ID AS CURRENCY_ID, A.USER_ID AS USER_ID, A.POSTING_DATE AS POSTING_DATE, A.PROJECT_ID AS PROJECT_ID, B.INVOICE_ID AS INVOICE_ID, B.CUST_ORDER_ID AS CUST_ORDER_ID, B.REV_TRANS_TYPE AS REV_TRANS_TYPE, C.DESCRIPTION AS DESCRIPTION from VMFG.REVENUE_DIST A, VMFG.REVENUE_DETAIL B, VMFG.PROJECT_INFO C where A.BATCH_ID = ? and A.CURRENCY_ID = ? and A.ID = B.REV_DIST_ID and B.PROJECT_ID = C.ID order by 9");

				// Prepared once here, unlike the other types, whose posting query is prepared
				// inside the ledger loop. The placeholders are currency, project and batch.
				query_direct_mat.Prepare("select A.ID AS DIST_NO, A.ENTRY_NO AS ENTRY_NO, A.AMOUNT AS AMOUNT, A.AMOUNT_TYPE AS AMOUNT_TYPE, A.GL_ACCOUNT_ID AS GL_ACCOUNT_ID, A.BATCH_ID AS BATCH_ID, A.USER_ID AS USER_ID, A.POSTING_DATE AS POSTING_DATE, B.REV_TRANS_TYPE AS REV_TRANS_TYPE from VMFG.REVENUE_DIST A, VMFG.REVENUE_DETAIL B where A.CURRENCY_ID = ? and A.PROJECT_ID = ? and A.BATCH_ID = ? and A.PROJECT_ID = B.PROJECT_ID and A.ID = B.REV_DIST_ID order by 1,2");
			}

			Bridevel.Data.DataSet dataSetTemp = new Bridevel.Data.DataSet();
			// Every type except BUR and REV uses this ledger query built from the fragments. It
			// always has exactly two placeholders, batch and currency.
			if (batchType != "BUR" && batchType != "REV")
			{
				query_ledger.Prepare("select A.DIST_NO AS DIST_NO, A.ENTRY_NO AS ENTRY_NO, A.AMOUNT AS AMOUNT, A.AMOUNT_TYPE AS AMOUNT_TYPE, A.GL_ACCOUNT_ID AS GL_ACCOUNT_ID, A.CURRENCY_ID AS CURRENCY_ID, A.USER_ID AS USER_ID, A.POSTING_DATE AS POSTING_DATE, " + internal_select +
									 " from " + internal_table + " where A.BATCH_ID = ? and A.CURRENCY_ID = ?" + internal_where + " order by " + internal_sort);
			}
			// Bound for every type. BUR's union needs the same pair again at positions 2 and 3.
			query_ledger.Parameters[0] = pbatchID;
			query_ledger.Parameters[1] = pcurrencyID;
			if (batchType == "BUR")
			{
				query_ledger.Parameters[2] = pbatchID;
				query_ledger.Parameters[3] = pcurrencyID;
			}
			// The staging tables SUB, DOC and TRANS in dataSetTemp hold query results. Only the
			// output tables of the caller's data set keep rows after the call.
			query_ledger.FillDataSet(dataSetTemp, "SUB");
			
			// These counters become KEY_NO, KEY_NO_2 and SUB_BATCH_NO. None is reset inside the
			// loops, so each one runs across the whole batch. For example, two postings under
			// ledger row 0 get KEY_NO_2 0 and 1, and the first posting under ledger row 1 gets 2.
			int subLedgerKeyNo = 0;
			int docKeyNo = 0;
			int transKeyNo = 0;

			Bridevel.Data.DataRow rowLedger;
			Bridevel.Data.DataRow rowDoc;
			Bridevel.Data.DataRow rowTrans;

			Bridevel.Data.DataTable dataTableTemp = (Bridevel.Data.DataTable)dataSetTemp.Tables["SUB"];
			// The output tables come from the data set that holds the request row, so rows added
			// here appear in the service's result.
			outputSubDataTable = (Bridevel.Data.DataTable)dataRow.Table.DataSet.Tables["SUB_LEDGER_DETAIL"];
			outputDocDataTable = (Bridevel.Data.DataTable)dataRow.Table.DataSet.Tables["POSTING_DETAIL"];
			outputTransDataTable = (Bridevel.Data.DataTable)dataRow.Table.DataSet.Tables["TRANSACTION_DETAIL"];

			// Select() with no filter copies the rows into an array before the loop starts; the
			// loop then fills other staging tables of the same data set.
			System.Data.DataRow[] sourceLedgerRows = dataTableTemp.Select();

			foreach (Bridevel.Data.DataRow sourceRow in sourceLedgerRows)
			{
				rowLedger = (Bridevel.Data.DataRow)outputSubDataTable.NewRow();
				rowLedger["BATCH_ID"] = pbatchID;
				// KEY_NO comes from the counter, not from the database. Posting rows use it to
				// find this row.
				rowLedger["KEY_NO"] = subLedgerKeyNo;
				rowLedger["DIST_NO"] = sourceRow["DIST_NO"];
				rowLedger["ENTRY_NO"] = sourceRow["ENTRY_NO"];
				rowLedger["CURRENCY_ID"] = sourceRow["CURRENCY_ID"];
				rowLedger["DESCRIPTION"] = sourceRow["DESCRIPTION"];

				rowLedger["USER_ID"] = sourceRow["USER_ID"];
				// The posting date becomes the row's TRANSACTION_DATE.
				rowLedger["TRANSACTION_DATE"] = sourceRow["POSTING_DATE"];
				rowLedger["BATCH_TYPE"] =  batchType;

				// Only the exact text DR counts as a debit; any other AMOUNT_TYPE is treated as a
				// credit. Each row gets just one of the two amount and account pairs.
				if (sourceRow.ToString("AMOUNT_TYPE") == "DR")
				{
					rowLedger["DEBIT_AMOUNT"] = sourceRow["AMOUNT"];
					rowLedger["DEBIT_ACCOUNT"] = sourceRow["GL_ACCOUNT_ID"];
				}
				else
				{
					rowLedger["CREDIT_AMOUNT"] = sourceRow["AMOUNT"];
					rowLedger["CREDIT_ACCOUNT"] = sourceRow["GL_ACCOUNT_ID"];
				}

				if (batchType == "PUR")
				{
					rowLedger["PURCHASE_ORDER_ID"] = sourceRow["PURC_ORDER_ID"];
					rowLedger["VENDOR_ID"] = sourceRow["VENDOR_ID"];
					// key_id is the value the posting query filters on for this ledger row.
					key_id = sourceRow.ToString("PURC_ORDER_ID");
				}
				else if (batchType == "WIP" || batchType == "LAB" || batchType == "FG")
				{
					rowLedger["PART_ID"] = sourceRow["PART_ID"];
					workorder_type = sourceRow.ToString("TYPE");
					workorder_base_id = sourceRow.ToString("BASE_ID");
					workorder_sub_id = sourceRow.ToString("SUB_ID");
					workorder_lot_id = sourceRow.ToString("LOT_ID");
					workorder_split_id = sourceRow.ToString("SPLIT_ID");
					// Joins the five key parts with slashes, so W, 1001, 0, 0, 0 becomes
					// W/1001/0/0/0. The same string is the DOCUMENT_ID of every WIP, LAB and FG
					// transaction row.
					WorkOrderID = workorder_type + "/" + workorder_base_id + "/" + workorder_lot_id + "/" + workorder_split_id + "/" + workorder_sub_id;
					rowLedger["WORK_ORDER_ID"] = WorkOrderID;

				}
				else if (batchType == "SLS")
				{
					rowLedger["CUSTOMER_ORDER_ID"] = sourceRow["CUST_ORDER_ID"];
					rowLedger["CUSTOMER_ID"] = sourceRow["CUSTOMER_ID"];
					key_id = sourceRow.ToString("CUST_ORDER_ID");
				}
				else if (batchType == "ADJ")
				{
					rowLedger["PART_ID"] = sourceRow["PART_ID"]; 
					rowLedger["INV_TRANSACTION_ID"] = sourceRow["TRANSACTION_ID"];
					// For ADJ the posting query filters by part, not by the transaction ID stored
					// on the row.
					key_id = sourceRow.ToString("PART_ID");
				}
				else if (batchType == "IND")
				{
					rowLedger["INV_TRANSACTION_ID"] = sourceRow["TRANSACTION_ID"];
					rowLedger["EMPLOYEE_ID"] = sourceRow["EMPLOYEE_ID"];
					key_id = sourceRow.ToString("EMPLOYEE_ID");
				}
				else if (batchType == "PRJ")
				{
					rowLedger["SOURCE_TYPE"] = sourceRow["SOURCE_TYPE"];
					rowLedger["SOURCE_ID"] = sourceRow["SOURCE_ID"];
					rowLedger["PROJECT_ID"] = sourceRow["PROJECT_ID"];
					rowLedger["WBS"] = sourceRow["WBS_CODE"];
					rowLedger["DEPARTMENT_ID"] = sourceRow["DEPARTMENT_ID"];
					rowLedger["COST_CATEGORY_ID"] = sourceRow["COST_CATEGORY_ID"];
					// PRJ keeps the project as key_id, together with the source type, which later
					// picks the transaction query for each posting.
					key_id = sourceRow.ToString("PROJECT_ID");
					project_source_type = sourceRow.ToString("SOURCE_TYPE");
				}
				else if (batchType == "BUR")
				{
					rowLedger["SOURCE_TYPE"] = sourceRow["SOURCE_TYPE"];
					rowLedger["SOURCE_ID"] = sourceRow["SOURCE_ID"];
					rowLedger["PROJECT_ID"] = sourceRow["PROJECT_ID"];
					rowLedger["WBS"] = sourceRow["WBS_CODE"];
					rowLedger["DEPARTMENT_ID"] = sourceRow["DEPARTMENT_ID"];
					rowLedger["COST_CATEGORY_ID"] = sourceRow["COST_CATEGORY_ID"];
					rowLedger["SOURCE_TRANS_ID"] = sourceRow["SOURCE_TRANS_ID"];
					rowLedger["BURDEN_ID"] = sourceRow["BURDEN_ID"];
					// BUR filters postings by source ID and source type, bound with the batch as
					// three parameters below.
					key_id = sourceRow.ToString("SOURCE_ID");
					project_source_type = sourceRow.ToString("SOURCE_TYPE");
					sourceRow.ToInt32("SOURCE_TRANS_ID");
				}
				else if (batchType == "REV")
				{
					rowLedger["PROJECT_ID"] = sourceRow["PROJECT_ID"];
					rowLedger["INVOICE_ID"] = sourceRow["INVOICE_ID"];
					rowLedger["CUSTOMER_ORDER_ID"] = sourceRow["CUST_ORDER_ID"];
					rowLedger["REV_TRANS_TYPE"] = sourceRow["REV_TRANS_TYPE"];
					// REV keeps the revenue transaction type, which picks one of four transaction
					// queries per posting.
					rev_trans_type = sourceRow.ToString("REV_TRANS_TYPE");
					key_id = sourceRow.ToString("PROJECT_ID");
				}

				// Added before the posting loop. Its KEY_NO matches the KEY_NO given to the
				// postings below.
				outputSubDataTable.Rows.Add(rowLedger);

				// The posting query text is rebuilt for each ledger row from the same fragments.
				// REV keeps the query prepared before the loop.
				if (batchType != "REV")
				{
					query_direct_mat.Prepare("select A.DIST_NO AS DIST_NO, A.ENTRY_NO AS ENTRY_NO, A.AMOUNT AS AMOUNT, A.AMOUNT_TYPE AS AMOUNT_TYPE, A.GL_ACCOUNT_ID AS GL_ACCOUNT_ID, A.BATCH_ID AS BATCH_ID, A.USER_ID AS USER_ID, A.POSTING_DATE AS POSTING_DATE" + internal_doc_select + 
										 " from " + internal_doc_table + " where A.CURRENCY_ID = ?" + internal_doc_where);
				}
				// Currency is always placeholder 0 of the posting query. The rest depend on the
				// type's fragment.
				query_direct_mat.Parameters[0] = pcurrencyID;

				// These types filter postings by one key plus the batch.
				if (batchType == "PUR" || batchType == "SLS" || batchType == "ADJ" || batchType == "IND" || batchType == "PRJ" || batchType == "REV")
				{
					query_direct_mat.Parameters[1] = key_id;
					query_direct_mat.Parameters[2] = pbatchID;
				}
				else if (batchType == "WIP" || batchType == "LAB" || batchType == "FG")
				{
					// Work order types filter on all five key parts, then the batch.
					query_direct_mat.Parameters[1] = workorder_type;
					query_direct_mat.Parameters[2] = workorder_base_id;
					query_direct_mat.Parameters[3] = workorder_lot_id;
					query_direct_mat.Parameters[4] = workorder_split_id;
					query_direct_mat.Parameters[5] = workorder_sub_id;
					query_direct_mat.Parameters[6] = pbatchID;
				}
				else
				{
					// Only BUR reaches this branch: source ID, source type, batch.
					query_direct_mat.Parameters[1] = key_id;
					query_direct_mat.Parameters[2] = project_source_type;					
					query_direct_mat.Parameters[3] = pbatchID;                    
				}
				// Postings for this ledger row go into the DOC staging table, which is emptied at
				// the end of the pass.
				query_direct_mat.FillDataSet(dataSetTemp, "DOC");

				System.Data.DataRow[] sourceDocRows = dataSetTemp.Tables["DOC"].Select();

				// Running totals start at zero for each ledger row and grow across its postings.
				// DR 100, CR 40, DR 25 gives debit balances 100, 100, 125 and credit balances 0,
				// 40, 40.
				decimal debitBalance = 0.0M;
				decimal creditBalance = 0.0M;

				foreach (Bridevel.Data.DataRow sourceDoc in sourceDocRows)
				{
					rowDoc = (Bridevel.Data.DataRow)outputDocDataTable.NewRow();
					rowDoc["BATCH_ID"] = pbatchID;
					rowDoc["KEY_NO"] = subLedgerKeyNo;
					// KEY_NO_2 takes the batch-wide posting counter. The transaction rows of this
					// posting use the same value.
					rowDoc["KEY_NO_2"] = docKeyNo;
					rowDoc["CURRENCY_ID"] = pcurrencyID;
					rowDoc["DIST_NO"] = sourceDoc["DIST_NO"];
					// DIST_NO is kept because the transaction query filters by distribution.
					distNo = sourceDoc.ToInt32("DIST_NO");
					rowDoc["ENTRY_NO"] = sourceDoc["ENTRY_NO"];
					rowDoc["USER_ID"] = sourceDoc["USER_ID"];
					rowDoc["TRANSACTION_DATE"] = sourceDoc["POSTING_DATE"];
					// SUB_BATCH_ID carries the batch ID read from the posting's own distribution
					// row.
					rowDoc["SUB_BATCH_ID"] = sourceDoc["BATCH_ID"];

					if (sourceDoc.ToString("AMOUNT_TYPE") == "DR")
					{
						rowDoc["DEBIT_AMOUNT"] = sourceDoc["AMOUNT"];
						rowDoc["DEBIT_ACCOUNT"] = sourceDoc["GL_ACCOUNT_ID"];
						debitBalance += sourceDoc.ToDecimal("AMOUNT");
					}
					else
					{
						rowDoc["CREDIT_AMOUNT"] = sourceDoc["AMOUNT"];
						rowDoc["CREDIT_ACCOUNT"] = sourceDoc["GL_ACCOUNT_ID"];
						creditBalance += sourceDoc.ToDecimal("AMOUNT");
					}

					// Each posting row shows totals up to and including itself, not the final
					// totals of its ledger row.
					rowDoc["DEBIT_BALANCE"] = debitBalance;
					rowDoc["CREDIT_BALANCE"] = creditBalance;

					outputDocDataTable.Rows.Add(rowDoc);
					// Set true only in the PRJ branch, when the source type has no transaction
					// query. The posting then skips the transaction step, like ADJ, IND and BUR.
					bool noTransQuery = false;

					if (batchType == "PUR")
					{
						// The same three values twice, one set for each half of the union, in the
						// order the placeholders appear.
						query_transaction.Parameters[0] = key_id;
						query_transaction.Parameters[1] = distNo;
						query_transaction.Parameters[2] = pcurrencyID;
						query_transaction.Parameters[3] = key_id;
						query_transaction.Parameters[4] = distNo;
						query_transaction.Parameters[5] = pcurrencyID;
					}
					else if (batchType == "SLS")
					{
						// SLS's single select takes customer order, DIST_NO and currency.
						query_transaction.Parameters[0] = key_id;
						query_transaction.Parameters[1] = distNo;
						query_transaction.Parameters[2] = pcurrencyID;
					}
					else if (batchType == "WIP" || batchType == "LAB")
					{
						// Seven values per union half, repeated four times to fill placeholders 0
						// to 27.
						query_transaction.Parameters[0] = workorder_type;
						query_transaction.Parameters[1] = workorder_base_id;
						query_transaction.Parameters[2] = workorder_lot_id;
						query_transaction.Parameters[3] = workorder_split_id;
						query_transaction.Parameters[4] = workorder_sub_id;
						query_transaction.Parameters[5] = pcurrencyID;
						query_transaction.Parameters[6] = distNo;

						query_transaction.Parameters[7] = workorder_type;
						query_transaction.Parameters[8] = workorder_base_id;
						query_transaction.Parameters[9] = workorder_lot_id;
						query_transaction.Parameters[10] = workorder_split_id;
						query_transaction.Parameters[11] = workorder_sub_id;
						query_transaction.Parameters[12] = pcurrencyID;
						query_transaction.Parameters[13] = distNo;

						query_transaction.Parameters[14] = workorder_type;
						query_transaction.Parameters[15] = workorder_base_id;
						query_transaction.Parameters[16] = workorder_lot_id;
						query_transaction.Parameters[17] = workorder_split_id;
						query_transaction.Parameters[18] = workorder_sub_id;
						query_transaction.Parameters[19] = pcurrencyID;
						query_transaction.Parameters[20] = distNo;

						query_transaction.Parameters[21] = workorder_type;
						query_transaction.Parameters[22] = workorder_base_id;
						query_transaction.Parameters[23] = workorder_lot_id;
						query_transaction.Parameters[24] = workorder_split_id;
						query_transaction.Parameters[25] = workorder_sub_id;
						query_transaction.Parameters[26] = pcurrencyID;
						query_transaction.Parameters[27] = distNo;
					}
					else if (batchType == "FG")
					{
						// FG's single select needs only the first seven values.
						query_transaction.Parameters[0] = workorder_type;
						query_transaction.Parameters[1] = workorder_base_id;
						query_transaction.Parameters[2] = workorder_lot_id;
						query_transaction.Parameters[3] = workorder_split_id;
						query_transaction.Parameters[4] = workorder_sub_id;
						query_transaction.Parameters[5] = pcurrencyID;
						query_transaction.Parameters[6] = distNo;

						query_transaction.Execute();
					}
					else if (batchType == "PRJ")
					{
						query.Prepare("select WBS_CODE, DEPARTMENT_ID, COST_CATEGORY_ID from VMFG.PROJECT_SUMMARY where ID = ?");
						query.Parameters[0] = key_id;
						query.Execute();

						while (query.Read())
						{
							query.ToString("WBS_CODE");
							query.ToString("DEPARTMENT_ID");
							query.ToString("COST_CATEGORY_ID");
						}

						// PRJ builds its transaction query for each posting from the project
						// source type. The text depends on the ledger row, so it can't be prepared
						// once.
						string internal_additional = string.Empty;
						string internal_table_trans = string.Empty;
						// These six source types join project distribution details to a
						// transaction table through SOURCE_TRANS_ID.
						if (project_source_type == "PURC MATL" || project_source_type == "PURC SERV" || project_source_type == "WIP LABOR" || 
							project_source_type == "INV ADJ" || project_source_type == "WIP ISSUE" || project_source_type == "WBS XFER")
						{
							if (project_source_type == "PURC MATL")
							{
								internal_additional = "B.PURC_ORDER_ID AS DOCUMENT_ID, B.PURC_ORDER_LINE_NO AS PURC_ORDER_LINE_NO, B.PART_ID AS REFERENCE";
								internal_table_trans = "VMFG.INVENTORY_TRANS B";
								detail_type = transactionPurcMatl;
							}
							else if (project_source_type == "PURC SERV")
							{
								internal_additional = "B.PURC_ORDER_ID AS DOCUMENT_ID, B.PURC_ORDER_LINE_NO AS PURC_ORDER_LINE_NO, B.SERVICE_ID AS REFERENCE";
								internal_table_trans = "VMFG.SERVICE_RECEIPT B";
								detail_type = transactionPurcServ;
							}
							else if (project_source_type == "WIP LABOR")
							{
								internal_additional = "B.WORKORDER_BASE_ID AS DOCUMENT_ID, B.EMPLOYEE_ID AS REFERENCE";
								internal_table_trans = "VMFG.LABOR_TICKET B";
								detail_type = transactionWipLabor;
							}
							else if (project_source_type == "INV ADJ")
							{
								detail_type = transactionInvAdj;
							}
							else if (project_source_type == "WIP ISSUE")
							{
								detail_type = transactionWipIssue;
							}
							else if (project_source_type == "WBS XFER")
							{
								detail_type = transactionWbsXfer;
							}

							if (internal_additional.Length == 0) // For further enhancement, such as WIP Move, WIP To Ground, Move Units and so forth
							{
								// INV ADJ, WIP ISSUE and WBS XFER set only the label, so they take
								// part ID and description from inventory transactions.
								internal_additional = "B.PART_ID AS DOCUMENT_ID, B.DESCRIPTION AS REFERENCE";
							}
							if (internal_table_trans.Length == 0) // For further enhancement, such as WIP Move, WIP To Ground, Move Units and so forth
							{
								internal_table_trans = "VMFG.INVENTORY_TRANS B"; // All types of transaction are belong to Inventory_Trans, except Labor, Service, Purchase
							}

							// Four placeholders: project, DIST_NO, source type and currency.
							query_transaction.Prepare("select '" + QuoteLiteral(detail_type) + "' AS DETAIL_TYPE, A.SOURCE_TRANS_ID AS TRANSACTION_NO, A.ACT_MATERIAL_COST AS MATERIAL_AMOUNT, A.ACT_LABOR_COST AS LABOR_AMOUNT, A.ACT_BURDEN_COST AS BURDEN_AMOUNT, A.ACT_SERVICE_COST AS SERVICE_AMOUNT, B.TRANSACTION_DATE AS TRANSACTION_DATE, " +
								internal_additional + ", B.WORKORDER_LOT_ID AS WORKORDER_LOT_ID, B.WORKORDER_SPLIT_ID AS WORKORDER_SPLIT_ID, B.WORKORDER_SUB_ID AS WORKORDER_SUB_ID, A.PROJECT_SUMMARY_ID AS PROJECT_SUMMARY_ID from VMFG.PROJ_DIST_DETAIL A, " +
								internal_table_trans + " where A.PROJECT_ID = ? and A.DIST_NO = ? and A.SOURCE_TYPE = ? and A.CURRENCY_ID = ? and A.SOURCE_TRANS_ID = B.TRANSACTION_ID order by 1,2");
							query_transaction.Parameters[0] = key_id;
							query_transaction.Parameters[1] = distNo;
							query_transaction.Parameters[2] = project_source_type;
							query_transaction.Parameters[3] = pcurrencyID;
							query_transaction.Execute();
						}
						else if (project_source_type == "PAYBL LINE" || project_source_type == "GJ LINE")
						{
							// Payable and general journal lines join on SOURCE_ID instead of a
							// transaction ID and report 0 as TRANSACTION_NO. Their date comes from
							// the invoice date or the journal date.
							string internal_wbscode = string.Empty;
							string internal_table_gjdate = string.Empty;
							string internal_table_srcid = string.Empty;

							if (project_source_type == "PAYBL LINE")
							{
								internal_wbscode = "B.INVOICE_DATE AS TRANSACTION_DATE";
								internal_table_gjdate = "VMFG.PAYABLE B";
								internal_table_srcid = " A.SOURCE_ID = B.VOUCHER_ID";
								detail_type = transactionPaybLine;
							}
							else
							{
								internal_wbscode = "B.GJ_DATE AS TRANSACTION_DATE";
								internal_table_gjdate = "VMFG.GJ B";
								internal_table_srcid = " A.SOURCE_ID = B.ID";
								detail_type = transactionGj;
							}

							query_transaction.Prepare("select '" + QuoteLiteral(detail_type) + "' AS DETAIL_TYPE, 0 AS TRANSACTION_NO, A.ACT_MATERIAL_COST AS MATERIAL_AMOUNT, A.ACT_LABOR_COST AS LABOR_AMOUNT, A.ACT_BURDEN_COST AS BURDEN_AMOUNT, A.ACT_SERVICE_COST AS SERVICE_AMOUNT," +
								internal_wbscode + ", A.SOURCE_ID AS DOCUMENT_ID, '' AS REFERENCE, A.SOURCE_LINE_NO AS SOURCE_LINE_NO, A.PROJECT_SUMMARY_ID AS PROJECT_SUMMARY_ID from VMFG.PROJ_DIST_DETAIL A, " +
								internal_table_gjdate + " where A.PROJECT_ID = ? and A.DIST_NO = ? and A.SOURCE_TYPE = ? and A.CURRENCY_ID = ? and " + internal_table_srcid + " order by 1,2");
							query_transaction.Parameters[0] = key_id;
							query_transaction.Parameters[1] = distNo;
							query_transaction.Parameters[2] = project_source_type;
							query_transaction.Parameters[3] = pcurrencyID;
						}
						else
						{
							// Any other source type keeps the posting row but gives it no
							// transaction rows.
							noTransQuery = true;
						}
					}
					else if (batchType == "BUR")
					{
						// nothing to do 
					}
					else if (batchType == "REV")
					{
						// P, S and M choose different DOCUMENT_ID and REFERENCE columns. P uses
						// the two percent columns, S the pack list and customer order, and M the
						// customer order with an empty reference.
						if (rev_trans_type == "P")
						{
							query_transaction.Prepare("select DISTINCT A.REV_DIST_ID AS DIST_NO, A.REV_TRANS_TYPE AS REV_TRANS_TYPE, A.EAC_ID AS EAC_ID, A.DESCRIPTION AS DESCRIPTION, A.TRANS_COGS_MAT AS MATERIAL_AMOUNT, A.TRANS_COGS_LAB AS LABOR_AMOUNT, A.TRANS_COGS_BUR AS BURDEN_AMOUNT, A.TRANS_COGS_SERV AS SERVICE_AMOUNT, A.TRANSACTION_DATE AS TRANSACTION_DATE, A.POC_PERCENT AS DOCUMENT_ID, A.POC_USER_PERCENT AS REFERENCE, B.USER_ID AS USER_ID, 0 AS TRANSACTION_NO from VMFG.REVENUE_DETAIL A, VMFG.REVENUE_DIST B where A.PROJECT_ID = ? and A.REV_DIST_ID = ? and A.REV_TRANS_TYPE = ? and A.CURRENCY_ID = ? and A.REV_DIST_ID = B.ID order by 1,2");

							query_transaction.Parameters[0] = key_id;
							query_transaction.Parameters[1] = distNo;
							query_transaction.Parameters[2] = rev_trans_type;
							query_transaction.Parameters[3] = pcurrencyID;
						}
						else if (rev_trans_type == "S")
						{
							query_transaction.Prepare("select DISTINCT A.REV_DIST_ID AS DIST_NO, A.REV_TRANS_TYPE AS REV_TRANS_TYPE, A.EAC_ID AS EAC_ID, A.DESCRIPTION AS DESCRIPTION, A.TRANS_COGS_MAT AS MATERIAL_AMOUNT, A.TRANS_COGS_LAB AS LABOR_AMOUNT, A.TRANS_COGS_BUR AS BURDEN_AMOUNT, A.TRANS_COGS_SERV AS SERVICE_AMOUNT, A.TRANSACTION_DATE AS TRANSACTION_DATE, A.PACKLIST_ID AS DOCUMENT_ID, A.PACKLIST_LINE_NO, A.CUST_ORDER_ID AS REFERENCE, A.CUST_ORDER_LINE_NO AS CUST_ORDER_LINE_NO, B.USER_ID AS USER_ID, 0 AS TRANSACTION_NO from VMFG.REVENUE_DETAIL A, VMFG.REVENUE_DIST B where A.PROJECT_ID = ? and A.REV_DIST_ID = ? and A.REV_TRANS_TYPE = ? and A.CURRENCY_ID = ? and A.REV_DIST_ID = B.ID order by 1,2");
							query_transaction.Parameters[0] = key_id;
							query_transaction.Parameters[1] = distNo;
							query_transaction.Parameters[2] = rev_trans_type;
							query_transaction.Parameters[3] = pcurrencyID;
						}
						else if (rev_trans_type == "M")
						{
							query_transaction.Prepare("select DISTINCT A.REV_DIST_ID AS DIST_NO, A.REV_TRANS_TYPE AS REV_TRANS_TYPE, A.EAC_ID AS EAC_ID, A.DESCRIPTION AS DESCRIPTION, A.TRANS_COGS_MAT AS MATERIAL_AMOUNT, A.TRANS_COGS_LAB AS LABOR_AMOUNT, A.TRANS_COGS_BUR AS BURDEN_AMOUNT, A.TRANS_COGS_SERV AS SERVICE_AMOUNT, A.TRANSACTION_DATE AS TRANSACTION_DATE, A.EVENT_SEQ_NO AS EVENT_SEQ_NO, A.CUST_ORDER_ID AS DOCUMENT_ID, '' AS REFERENCE, A.CUST_ORDER_LINE_NO AS CUST_ORDER_LINE_NO, B.USER_ID AS USER_ID, 0 AS TRANSACTION_NO from VMFG.REVENUE_DETAIL A, VMFG.REVENUE_DIST B where A.PROJECT_ID = ? and A.REV_DIST_ID = ? and A.REV_TRANS_TYPE = ? and A.CURRENCY_ID = ? and A.REV_DIST_ID = B.ID order by 1,2");
							query_transaction.Parameters[0] = key_id;
							query_transaction.Parameters[1] = distNo;
							query_transaction.Parameters[2] = rev_trans_type;
							query_transaction.Parameters[3] = pcurrencyID;
						}
						else
						{
							// Any other revenue type drops the REV_TRANS_TYPE filter, so this
							// query has three placeholders instead of four.
							query_transaction.Prepare("select DISTINCT A.REV_DIST_ID AS DIST_NO, A.REV_TRANS_TYPE AS REV_TRANS_TYPE, A.DESCRIPTION AS DESCRIPTION, A.TRANS_COGS_MAT AS MATERIAL_AMOUNT, A.TRANS_COGS_LAB AS LABOR_AMOUNT, A.TRANS_COGS_BUR AS BURDEN_AMOUNT, A.TRANS_COGS_SERV AS SERVICE_AMOUNT, A.TRANSACTION_DATE AS TRANSACTION_DATE, '' AS DOCUMENT_ID, '' AS REFERENCE, B.USER_ID AS USER_ID, 0 AS TRANSACTION_NO from VMFG.REVENUE_DETAIL A, VMFG.REVENUE_DIST B where A.PROJECT_ID = ? and A.REV_DIST_ID = ? and A.CURRENCY_ID = ? and A.REV_DIST_ID = B.ID order by 1,2");

							query_transaction.Parameters[0] = key_id;
							query_transaction.Parameters[1] = distNo;
							query_transaction.Parameters[2] = pcurrencyID;
						}
					}

					// Types without a transaction query still advance the posting counter, so
					// KEY_NO_2 stays unique.
					if (batchType == "ADJ" || batchType == "IND" || batchType == "BUR" || noTransQuery)
					{
						docKeyNo++;
					}
					else
					{
						// Runs the query prepared and bound above for this posting.
						query_transaction.FillDataSet(dataSetTemp, "TRANS");

						System.Data.DataRow[] sourceTransRows = dataSetTemp.Tables["TRANS"].Select();

						foreach (Bridevel.Data.DataRow sourceTrans in sourceTransRows)
						{
							rowTrans = (Bridevel.Data.DataRow)outputTransDataTable.NewRow();
							rowTrans["BATCH_ID"] = pbatchID;
							rowTrans["KEY_NO"] = subLedgerKeyNo;
							rowTrans["KEY_NO_2"] = docKeyNo;
							// SUB_BATCH_NO takes the batch-wide transaction counter.
							rowTrans["SUB_BATCH_NO"] = transKeyNo;
							rowTrans["CURRENCY_ID"] = pcurrencyID;
							// REV queries have no DETAIL_TYPE column, so their revenue type code
							// fills it. detail_type keeps the value for the label checks below.
							rowTrans["DETAIL_TYPE"] = sourceTrans[batchType == "REV" ? "REV_TRANS_TYPE" : "DETAIL_TYPE"];
							detail_type = sourceTrans.ToString(batchType == "REV" ? "REV_TRANS_TYPE" : "DETAIL_TYPE");
							rowTrans["TRANSACTION_DATE"] = sourceTrans["TRANSACTION_DATE"];
							rowTrans["TRANSACTION_NO"] = sourceTrans["TRANSACTION_NO"];
							rowTrans["MATERIAL_AMOUNT"] = sourceTrans["MATERIAL_AMOUNT"];
							rowTrans["LABOR_AMOUNT"] = sourceTrans["LABOR_AMOUNT"];
							rowTrans["BURDEN_AMOUNT"] = sourceTrans["BURDEN_AMOUNT"];
							rowTrans["SERVICE_AMOUNT"] = sourceTrans["SERVICE_AMOUNT"];
							// Computed here: material 10, labor 5, burden 2.5 and service 0 give
							// 17.5.
							rowTrans["TOTAL_AMOUNT"] = sourceTrans.ToDecimal("MATERIAL_AMOUNT") + sourceTrans.ToDecimal("LABOR_AMOUNT") + sourceTrans.ToDecimal("BURDEN_AMOUNT") + sourceTrans.ToDecimal("SERVICE_AMOUNT");

							if (batchType == "PUR")
							{
								// PUR's DOCUMENT_ID column holds the part, so part P100 with
								// vendor part V9 gives P100-V9. Service rows have an empty vendor
								// part and end with a dash.
								rowTrans["DOCUMENT_ID"] = sourceTrans.ToString("DOCUMENT_ID") + "-" + sourceTrans.ToString("VENDOR_PART_ID");
								rowTrans["REFERENCE"] = sourceTrans.ToString("DOCUMENT_ID");
							}
							else if (batchType == "WIP" || batchType == "LAB")
							{
								rowTrans["DOCUMENT_ID"] = WorkOrderID;
								if (detail_type == transactionWipIssue)
								{
									rowTrans["REFERENCE"] = sourceTrans.ToString("DOCUMENT_ID") + "/" + Convert.ToString(sourceTrans.ToInt32("PURC_ORDER_LINE_NO")) + "-" + sourceTrans.ToString("PART_ID");
								}
								else
								{
									rowTrans["REFERENCE"] = sourceTrans.ToString("DOCUMENT_ID");
								}
								if (detail_type == transactionVoucher) 
								{
									rowTrans["TRANSACTION_DATE"] = sourceTrans["TRANSACTION_DATE"];
								}
							}
							else if (batchType == "FG")
							{
								rowTrans["DOCUMENT_ID"] = WorkOrderID;
								rowTrans["REFERENCE"] = sourceTrans.ToString("DOCUMENT_ID") + "/" + Convert.ToString(sourceTrans.ToInt32("CUST_ORDER_LINE_NO")) + "-" + sourceTrans.ToString("PART_ID");
							}
							else if (batchType == "SLS")
							{
								rowTrans["DOCUMENT_ID"] = sourceTrans.ToString("DOCUMENT_ID");
								rowTrans["REFERENCE"] = sourceTrans.ToString("PART_ID");
							}
							else if (batchType == "PRJ" || batchType == "BUR" || batchType == "REV")
							{
								// These types select DOCUMENT_ID and REFERENCE directly in their
								// queries. BUR never gets here, because it skips the transaction
								// step.
								rowTrans["DOCUMENT_ID"] = sourceTrans["DOCUMENT_ID"];

								rowTrans["REFERENCE"] = sourceTrans["REFERENCE"];
							}
							outputTransDataTable.Rows.Add(rowTrans);

							// Counted only for rows actually added, across all postings of the
							// batch.
							transKeyNo++;
						}

						// Empties the staging table so the next posting's fill and Select see only
						// that posting's rows.
						dataSetTemp.Tables["TRANS"].Clear();
						// Advanced after this posting's transactions, so the next posting and its
						// transactions share a new KEY_NO_2.
						docKeyNo++;
					}
				}
				// Empties the posting staging table before the next ledger row fills it.
				dataSetTemp.Tables["DOC"].Clear();
				// Advanced after all postings of this ledger row, keeping KEY_NO aligned with the
				// rows added above.
				subLedgerKeyNo++;
			}
			// Empties the ledger staging table once every ledger row has been processed.
			dataSetTemp.Tables["SUB"].Clear();

			// Releases the three working queries and the staging data set after all rows are
			// built.
			query_ledger.Dispose();
			query_transaction.Dispose();
			query_direct_mat.Dispose();
			dataSetTemp.Dispose();
		}
	}
}
