/*
 * Synchronous contract for QB operations. QBProviderProxy implements it on the client side and
 * forwards each member under its name as a string, so renaming a member also means changing that
 * string. Most members take the company file name last; CloseCompanyFile and CloseQuickBooksApp
 * take no arguments, and ValidateBill2WayMatching ends with options instead. Bills and vendor
 * credits share QBBillAdd and BillAddResult, while invoices and credit memos share QBInvoiceAdd
 * and InvoiceAddResult. Every duplicate check returns CheckDuplicateResult. Purchase orders, sales
 * orders and estimates each have Add and Modify members with separate types.
 */
using System;

namespace Connector.Interfaces {
	public interface IQBProvider {
		OpenCompanyFileResult OpenCompanyFile(string fileName);
		CloseCompanyFileResult CloseCompanyFile();
		LoadCatalogResult LoadCatalog(QBCatalogType catalogType, string partitionName, string fileName);
		ImportPurchaseOrderResult ImportPurchaseOrder(string poNumber, string fileName);
		ImportEstimateResult ImportEstimate(string customerId, DateTime? txnDate, string fileName);
		PurchaseOrderAddResult AddPurchaseOrder(QBPurchaseOrder purchaseOrder, string fileName);
		BillAddResult AddBill(QBBillAdd bill, string fileName);
		BillAddResult AddVendorCredit(QBBillAdd bill, string fileName);
		CheckDuplicateResult CheckBillDuplicateExists(QBBillAdd bill, DateTime? sinceModifiedDate, string fileName);
		CheckDuplicateResult CheckVendorCreditDuplicateExists(QBBillAdd bill, DateTime? sinceModifiedDate, string fileName);
		ValidateBillResult ValidateBill2WayMatching(QBBillAdd bill, string fileName, ValidateBillOptions options);
		InvoiceAddResult AddCreditMemo(QBInvoiceAdd invoice, string fileName);
		InvoiceAddResult AddInvoice(QBInvoiceAdd invoice, string fileName);
		CheckDuplicateResult CheckCreditMemoDuplicateExists(QBInvoiceAdd invoice, DateTime? sinceModifiedDate, string fileName);
		CheckDuplicateResult CheckInvoiceDuplicateExists(QBInvoiceAdd invoice, DateTime? sinceModifiedDate, string fileName);
		CheckBillPaidStatusResult CheckBillPaidStatus(QBBillPaidStatusRequest[] billPaidStatusRequests, string fileName);
		CloseQuickBooksAppResult CloseQuickBooksApp();
		TimesheetAddResult AddTimesheets(QBTimesheetAdd[] timesheets, string fileName);
		CheckDuplicateResult CheckTimesheetExists(QBTimesheetAdd[] timesheets, string fileName);
		SalesOrderAddResult AddSalesOrder(QBSalesOrderAdd salesOrder, string fileName);
		EstimateAddResult AddEstimate(QBEstimateAdd estimate, string fileName);
		EstimateModResult ModifyEstimate(QBEstimateMod estimateMod, string fileName);
		SalesOrderModResult ModifySalesOrder(QBSalesOrderMod salesOrderMod, string fileName);
		PurchaseOrderModResult ModifyPurchaseOrder(QBPurchaseOrderMod purchaseOrderMod, string fileName);
	}
}
