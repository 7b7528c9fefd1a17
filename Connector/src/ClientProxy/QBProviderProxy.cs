/*
 * Client-side proxy for the IQBProvider operations. Each method checks its arguments, then
 * forwards them to a base-class method, led by the operation name as a string: CallService for
 * blocking calls, CallServiceWithCancellationAsync for task-returning ones. Operations come in
 * pairs: a synchronous method and an Async twin that takes a CancellationToken, and both members
 * of a pair apply the same argument check. The class keeps no fields; the ConnectorClient from the
 * constructor goes to the base class, and every call runs through it. Operations with a fileName
 * forward it last, except ValidateBill2WayMatching, where options follows it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Interfaces;

namespace Connector.ClientProxy {
	/// <summary>
	/// Each operation string in this class matches an IQBProvider member name exactly. The compiler
	/// does not check these strings, so a renamed interface member needs its string changed here by
	/// hand.
	/// </summary>
	public class QBProviderProxy : ConnectorClientBaseProxy<IQBProvider>, IQBProviderAsync {
		/// <summary>
		/// The client goes unchanged to the base constructor; nothing is validated or stored here.
		/// </summary>
		public QBProviderProxy(ConnectorClient client)
			: base(client) {
		}

		/// <summary>
		/// No check on fileName: a null or empty name is forwarded as it is, and the result comes
		/// back as OpenCompanyFileResult.
		/// </summary>
		public OpenCompanyFileResult OpenCompanyFile(string fileName) {
			return CallService<OpenCompanyFileResult>("OpenCompanyFile", fileName);
		}

		/// <summary>
		/// The token goes to CallServiceWithCancellationAsync ahead of the operation name, followed
		/// by the same arguments as the synchronous call in the same order; every Async method
		/// below follows this layout.
		/// </summary>
		public Task<OpenCompanyFileResult> OpenCompanyFileAsync(string fileName, CancellationToken cancellationToken) {
			return CallServiceWithCancellationAsync<OpenCompanyFileResult>(cancellationToken, "OpenCompanyFile", fileName);
		}

		/// <summary>
		/// Sends the operation name with no arguments, so the caller names no file here.
		/// </summary>
		public CloseCompanyFileResult CloseCompanyFile() {
			return CallService<CloseCompanyFileResult>("CloseCompanyFile");
		}

		public Task<CloseCompanyFileResult> CloseCompanyFileAsync(CancellationToken cancellationToken) {
			return CallServiceWithCancellationAsync<CloseCompanyFileResult>(cancellationToken, "CloseCompanyFile");
		}

		/// <summary>
		/// All three arguments are forwarded unchecked in declaration order, so a null
		/// partitionName or fileName reaches the service unchanged.
		/// </summary>
		public LoadCatalogResult LoadCatalog(QBCatalogType catalogType, string partitionName, string fileName) {
			return CallService<LoadCatalogResult>("LoadCatalog", catalogType, partitionName, fileName);
		}

		public Task<LoadCatalogResult> LoadCatalogAsync(QBCatalogType catalogType, string partitionName, string fileName, CancellationToken cancellationToken) {
			return CallServiceWithCancellationAsync<LoadCatalogResult>(cancellationToken, "LoadCatalog", catalogType, partitionName, fileName);
		}

		/// <summary>
		/// Only a null poNumber is rejected; an empty or whitespace-only number passes, which is
		/// looser than the customerId check in ImportEstimate. The throw happens before any service
		/// call.
		/// </summary>
		public ImportPurchaseOrderResult ImportPurchaseOrder(string poNumber, string fileName) {
			if (poNumber == null) {
				throw new ArgumentNullException("poNumber");
			}

			return CallService<ImportPurchaseOrderResult>("ImportPurchaseOrder", poNumber, fileName);
		}

		/// <summary>
		/// The method is not marked async, so the ArgumentNullException is thrown from the call
		/// itself rather than stored in the returned Task; a caller sees it even without awaiting.
		/// The other checked Async methods in this class behave the same way.
		/// </summary>
		public Task<ImportPurchaseOrderResult> ImportPurchaseOrderAsync(string poNumber, string fileName, CancellationToken cancellationToken) {
			if (poNumber == null) {
				throw new ArgumentNullException("poNumber");
			}

			return CallServiceWithCancellationAsync<ImportPurchaseOrderResult>(cancellationToken, "ImportPurchaseOrder", poNumber, fileName);
		}

		/// <summary>
		/// string.IsNullOrWhiteSpace rejects null, empty and whitespace-only ids, and all three are
		/// reported as ArgumentNullException. txnDate is nullable and is forwarded as given, null
		/// included.
		/// </summary>
		public ImportEstimateResult ImportEstimate(string customerId, DateTime? txnDate, string fileName) {
			if (string.IsNullOrWhiteSpace(customerId)) {
				throw new ArgumentNullException("customerId");
			}

			return CallService<ImportEstimateResult>("ImportEstimate", customerId, txnDate, fileName);
		}

		/// <summary>
		/// Same customerId rule as the synchronous call, applied before the Task is created.
		/// </summary>
		public Task<ImportEstimateResult> ImportEstimateAsync(string customerId, DateTime? txnDate, string fileName, CancellationToken cancellationToken) {
			if (string.IsNullOrWhiteSpace(customerId)) {
				throw new ArgumentNullException("customerId");
			}

			return CallServiceWithCancellationAsync<ImportEstimateResult>(cancellationToken, "ImportEstimate", customerId, txnDate, fileName);
		}

		/// <summary>
		/// A null bill throws before anything is sent; fileName is not checked.
		/// </summary>
		public BillAddResult AddBill(QBBillAdd bill, string fileName) {
			if (bill == null) {
				throw new ArgumentNullException("bill");
			}

			return CallService<BillAddResult>("AddBill", bill, fileName);
		}

		public Task<BillAddResult> AddBillAsync(QBBillAdd bill, string fileName, CancellationToken cancellationToken) {
			if (bill == null) {
				throw new ArgumentNullException("bill");
			}

			return CallServiceWithCancellationAsync<BillAddResult>(cancellationToken, "AddBill", bill, fileName);
		}

		/// <summary>
		/// Shares QBBillAdd input and BillAddResult output with AddBill; only the operation string
		/// tells the two apart on the service side.
		/// </summary>
		public BillAddResult AddVendorCredit(QBBillAdd bill, string fileName) {
			if (bill == null) {
				throw new ArgumentNullException("bill");
			}

			return CallService<BillAddResult>("AddVendorCredit", bill, fileName);
		}

		public Task<BillAddResult> AddVendorCreditAsync(QBBillAdd bill, string fileName, CancellationToken cancellationToken) {
			if (bill == null) {
				throw new ArgumentNullException("bill");
			}

			return CallServiceWithCancellationAsync<BillAddResult>(cancellationToken, "AddVendorCredit", bill, fileName);
		}

		/// <summary>
		/// Only bill is checked; a null sinceModifiedDate is forwarded as null rather than replaced
		/// with a default.
		/// </summary>
		public CheckDuplicateResult CheckBillDuplicateExists(QBBillAdd bill, DateTime? sinceModifiedDate, string fileName) {
			if (bill == null) {
				throw new ArgumentNullException("bill");
			}

			return CallService<CheckDuplicateResult>("CheckBillDuplicateExists", bill, sinceModifiedDate, fileName);
		}

		public Task<CheckDuplicateResult> CheckBillDuplicateExistsAsync(QBBillAdd bill, DateTime? sinceModifiedDate, string fileName, CancellationToken cancellationToken) {
			if (bill == null) {
				throw new ArgumentNullException("bill");
			}

			return CallServiceWithCancellationAsync<CheckDuplicateResult>(cancellationToken, "CheckBillDuplicateExists", bill, sinceModifiedDate, fileName);
		}

		/// <summary>
		/// Mirrors CheckBillDuplicateExists with a different operation string and the same argument
		/// order: bill, sinceModifiedDate, fileName.
		/// </summary>
		public CheckDuplicateResult CheckVendorCreditDuplicateExists(QBBillAdd bill, DateTime? sinceModifiedDate, string fileName) {
			if (bill == null) {
				throw new ArgumentNullException("bill");
			}

			return CallService<CheckDuplicateResult>("CheckVendorCreditDuplicateExists", bill, sinceModifiedDate, fileName);
		}

		public Task<CheckDuplicateResult> CheckVendorCreditDuplicateExistsAsync(QBBillAdd bill, DateTime? sinceModifiedDate, string fileName, CancellationToken cancellationToken) {
			if (bill == null) {
				throw new ArgumentNullException("bill");
			}

			return CallServiceWithCancellationAsync<CheckDuplicateResult>(cancellationToken, "CheckVendorCreditDuplicateExists", bill, sinceModifiedDate, fileName);
		}

		/// <summary>
		/// Argument order differs from the other calls: fileName comes before options, and options
		/// is forwarded without a null check.
		/// </summary>
		public ValidateBillResult ValidateBill2WayMatching(QBBillAdd bill, string fileName, ValidateBillOptions options) {
			if (bill == null) {
				throw new ArgumentNullException("bill");
			}
			
			return CallService<ValidateBillResult>("ValidateBill2WayMatching", bill, fileName, options);
		}

		public Task<ValidateBillResult> ValidateBill2WayMatchingAsync(QBBillAdd bill, string fileName, ValidateBillOptions options, CancellationToken cancellationToken) {
			if (bill == null) {
				throw new ArgumentNullException("bill");
			}
			
			return CallServiceWithCancellationAsync<ValidateBillResult>(cancellationToken, "ValidateBill2WayMatching", bill, fileName, options);
		}

		/// <summary>
		/// Credit memos reuse the invoice types, QBInvoiceAdd in and InvoiceAddResult out, the same
		/// pair AddInvoice uses below.
		/// </summary>
		public InvoiceAddResult AddCreditMemo(QBInvoiceAdd invoice, string fileName) {
			if (invoice == null) {
				throw new ArgumentNullException("invoice");
			}

			return CallService<InvoiceAddResult>("AddCreditMemo", invoice, fileName);
		}

		public Task<InvoiceAddResult> AddCreditMemoAsync(QBInvoiceAdd invoice, string fileName, CancellationToken cancellationToken) {
			if (invoice == null) {
				throw new ArgumentNullException("invoice");
			}

			return CallServiceWithCancellationAsync<InvoiceAddResult>(cancellationToken, "AddCreditMemo", invoice, fileName);
		}

		public InvoiceAddResult AddInvoice(QBInvoiceAdd invoice, string fileName) {
			if (invoice == null) {
				throw new ArgumentNullException("invoice");
			}

			return CallService<InvoiceAddResult>("AddInvoice", invoice, fileName);
		}

		public Task<InvoiceAddResult> AddInvoiceAsync(QBInvoiceAdd invoice, string fileName, CancellationToken cancellationToken) {
			if (invoice == null) {
				throw new ArgumentNullException("invoice");
			}

			return CallServiceWithCancellationAsync<InvoiceAddResult>(cancellationToken, "AddInvoice", invoice, fileName);
		}

		/// <summary>
		/// Like CloseCompanyFile, forwards only the operation name; there is nothing to validate.
		/// </summary>
		public CloseQuickBooksAppResult CloseQuickBooksApp() {
			return CallService<CloseQuickBooksAppResult>("CloseQuickBooksApp");
		}

		public Task<CloseQuickBooksAppResult> CloseQuickBooksAppAsync(CancellationToken cancellationToken) {
			return CallServiceWithCancellationAsync<CloseQuickBooksAppResult>(cancellationToken, "CloseQuickBooksApp");
		}

		/// <summary>
		/// The Async twin is declared before its synchronous AddPurchaseOrder, but both apply the
		/// same null check on purchaseOrder.
		/// </summary>
		public Task<PurchaseOrderAddResult> AddPurchaseOrderAsync(QBPurchaseOrder purchaseOrder, string fileName, CancellationToken cancellationToken) {
			if (purchaseOrder == null) {
				throw new ArgumentNullException("purchaseOrder");
			}

			return CallServiceWithCancellationAsync<PurchaseOrderAddResult>(cancellationToken, "AddPurchaseOrder", purchaseOrder, fileName);
		}

		public PurchaseOrderAddResult AddPurchaseOrder(QBPurchaseOrder purchaseOrder, string fileName) {
			if (purchaseOrder == null) {
				throw new ArgumentNullException("purchaseOrder");
			}

			return CallService<PurchaseOrderAddResult>("AddPurchaseOrder", purchaseOrder, fileName);
		}

		/// <summary>
		/// Invoice and credit-memo duplicate checks take the same arguments as the bill checks,
		/// with QBInvoiceAdd in place of QBBillAdd.
		/// </summary>
		public CheckDuplicateResult CheckInvoiceDuplicateExists(QBInvoiceAdd invoice, DateTime? sinceModifiedDate, string fileName) {
			if (invoice == null) {
				throw new ArgumentNullException("invoice");
			}

			return CallService<CheckDuplicateResult>("CheckInvoiceDuplicateExists", invoice, sinceModifiedDate, fileName);
		}

		public Task<CheckDuplicateResult> CheckInvoiceDuplicateExistsAsync(QBInvoiceAdd invoice, DateTime? sinceModifiedDate, string fileName, CancellationToken cancellationToken) {
			if (invoice == null) {
				throw new ArgumentNullException("invoice");
			}

			return CallServiceWithCancellationAsync<CheckDuplicateResult>(cancellationToken, "CheckInvoiceDuplicateExists", invoice, sinceModifiedDate, fileName);
		}

		public CheckDuplicateResult CheckCreditMemoDuplicateExists(QBInvoiceAdd invoice, DateTime? sinceModifiedDate, string fileName) {
			if (invoice == null) {
				throw new ArgumentNullException("invoice");
			}

			return CallService<CheckDuplicateResult>("CheckCreditMemoDuplicateExists", invoice, sinceModifiedDate, fileName);
		}

		public Task<CheckDuplicateResult> CheckCreditMemoDuplicateExistsAsync(QBInvoiceAdd invoice, DateTime? sinceModifiedDate, string fileName, CancellationToken cancellationToken) {
			if (invoice == null) {
				throw new ArgumentNullException("invoice");
			}

			return CallServiceWithCancellationAsync<CheckDuplicateResult>(cancellationToken, "CheckCreditMemoDuplicateExists", invoice, sinceModifiedDate, fileName);
		}

		/// <summary>
		/// Only a null array is rejected. An empty array, or one holding null entries, is sent as
		/// it is, and the whole array travels in one service call rather than one call per request.
		/// </summary>
		public CheckBillPaidStatusResult CheckBillPaidStatus(QBBillPaidStatusRequest[] billPaidStatusRequests, string fileName) {
			if (billPaidStatusRequests == null) { 
				throw new ArgumentNullException("billPaidStatusRequests");
			}

			return CallService<CheckBillPaidStatusResult>("CheckBillPaidStatus", billPaidStatusRequests, fileName);
		}

		public Task<CheckBillPaidStatusResult> CheckBillPaidStatusAsync(QBBillPaidStatusRequest[] billPaidStatusRequests, string fileName, CancellationToken cancellationToken) {
			if (billPaidStatusRequests == null) { 
				throw new ArgumentNullException("billPaidStatusRequests");
			}

			return CallServiceWithCancellationAsync<CheckBillPaidStatusResult>(cancellationToken, "CheckBillPaidStatus", billPaidStatusRequests, fileName);
		}

		/// <summary>
		/// Timesheets also go as one array in a single call; its length and entries are not checked
		/// here.
		/// </summary>
		public TimesheetAddResult AddTimesheets(QBTimesheetAdd[] timesheets, string fileName) {
			if (timesheets == null) { 
				throw new ArgumentNullException("timesheets");
			}

			return CallService<TimesheetAddResult>("AddTimesheets", timesheets, fileName);
		}

		public Task<TimesheetAddResult> AddTimesheetsAsync(QBTimesheetAdd[] timesheets, string fileName, CancellationToken cancellationToken) {
			if (timesheets == null) { 
				throw new ArgumentNullException("timesheets");
			}

			return CallServiceWithCancellationAsync<TimesheetAddResult>(cancellationToken, "AddTimesheets", timesheets, fileName);
		}

		/// <summary>
		/// Returns CheckDuplicateResult like the other duplicate checks, but takes the whole
		/// timesheet array and no sinceModifiedDate.
		/// </summary>
		public CheckDuplicateResult CheckTimesheetExists(QBTimesheetAdd[] timesheets, string fileName) {
			if (timesheets == null) { 
				throw new ArgumentNullException("timesheets");
			}

			return CallService<CheckDuplicateResult>("CheckTimesheetExists", timesheets, fileName);
		}

		public Task<CheckDuplicateResult> CheckTimesheetExistsAsync(QBTimesheetAdd[] timesheets, string fileName, CancellationToken cancellationToken) {
			if (timesheets == null) { 
				throw new ArgumentNullException("timesheets");
			}

			return CallServiceWithCancellationAsync<CheckDuplicateResult>(cancellationToken, "CheckTimesheetExists", timesheets, fileName);
		}

		/// <summary>
		/// A null salesOrder throws; fileName is forwarded unchecked.
		/// </summary>
		public SalesOrderAddResult AddSalesOrder(QBSalesOrderAdd salesOrder, string fileName) {
			if (salesOrder == null) { 
				throw new ArgumentNullException("salesOrder");
			}

			return CallService<SalesOrderAddResult>("AddSalesOrder", salesOrder, fileName);
		}

		public Task<SalesOrderAddResult> AddSalesOrderAsync(QBSalesOrderAdd salesOrder, string fileName, CancellationToken cancellationToken) {
			if (salesOrder == null) { 
				throw new ArgumentNullException("salesOrder");
			}

			return CallServiceWithCancellationAsync<SalesOrderAddResult>(cancellationToken, "AddSalesOrder", salesOrder, fileName);
		}

		/// <summary>
		/// Takes a full QBEstimateAdd, unlike ImportEstimate, which forwards only a customer id, an
		/// optional date and fileName.
		/// </summary>
		public EstimateAddResult AddEstimate(QBEstimateAdd estimate, string fileName) {
			if (estimate == null) { 
				throw new ArgumentNullException("estimate");
			}

			return CallService<EstimateAddResult>("AddEstimate", estimate, fileName);
		}

		public Task<EstimateAddResult> AddEstimateAsync(QBEstimateAdd estimate, string fileName, CancellationToken cancellationToken) {
			if (estimate == null) { 
				throw new ArgumentNullException("estimate");
			}

			return CallServiceWithCancellationAsync<EstimateAddResult>(cancellationToken, "AddEstimate", estimate, fileName);
		}

		/// <summary>
		/// Modify calls use their own Mod input and result types, separate from the Add types; each
		/// rejects only a null argument.
		/// </summary>
		public EstimateModResult ModifyEstimate(QBEstimateMod estimateMod, string fileName) {
			if (estimateMod == null) { 
				throw new ArgumentNullException("estimateMod");
			}

			return CallService<EstimateModResult>("ModifyEstimate", estimateMod, fileName);
		}

		public Task<EstimateModResult> ModifyEstimateAsync(QBEstimateMod estimateMod, string fileName, CancellationToken cancellationToken) {
			if (estimateMod == null) { 
				throw new ArgumentNullException("estimateMod");
			}

			return CallServiceWithCancellationAsync<EstimateModResult>(cancellationToken, "ModifyEstimate", estimateMod, fileName);
		}

		public SalesOrderModResult ModifySalesOrder(QBSalesOrderMod salesOrderMod, string fileName) {
			if (salesOrderMod == null) {
				throw new ArgumentNullException("salesOrderMod");
			}

			return CallService<SalesOrderModResult>("ModifySalesOrder", salesOrderMod, fileName);
		}

		public Task<SalesOrderModResult> ModifySalesOrderAsync(QBSalesOrderMod salesOrderMod, string fileName, CancellationToken cancellationToken) {
			if (salesOrderMod == null) {
				throw new ArgumentNullException("salesOrderMod");
			}

			return CallServiceWithCancellationAsync<SalesOrderModResult>(cancellationToken, "ModifySalesOrder", salesOrderMod, fileName);
		}

		/// <summary>
		/// Same pattern as the other Modify calls: a null check, then the Mod object and fileName
		/// forwarded.
		/// </summary>
		public PurchaseOrderModResult ModifyPurchaseOrder(QBPurchaseOrderMod purchaseOrderMod, string fileName) {
			if (purchaseOrderMod == null) {
				throw new ArgumentNullException("purchaseOrderMod");
			}

			return CallService<PurchaseOrderModResult>("ModifyPurchaseOrder", purchaseOrderMod, fileName);
		}

		/// <summary>
		/// Like every Async method in this class, returns the base call's Task directly without
		/// awaiting it, so the class adds no await of its own around the service call.
		/// </summary>
		public Task<PurchaseOrderModResult> ModifyPurchaseOrderAsync(QBPurchaseOrderMod purchaseOrderMod, string fileName, CancellationToken cancellationToken) {
			if (purchaseOrderMod == null) {
				throw new ArgumentNullException("purchaseOrderMod");
			}

			return CallServiceWithCancellationAsync<PurchaseOrderModResult>(cancellationToken, "ModifyPurchaseOrder", purchaseOrderMod, fileName);
		}
	}
}
