/*
 * Declares the asynchronous QuickBooks provider contract. It inherits every member of IQBProvider
 * and adds Task-returning calls, each taking a CancellationToken as its last parameter. Most calls
 * also take a company file name so each can name the file it works against; opening, closing and
 * app shutdown do not. Adds, duplicate checks and validation for one document kind share a single
 * input type, such as QBBillAdd for bills and vendor credits, so a caller can pass the same object
 * to a check and then to the add.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Connector.Interfaces
{
    #region Open Company File
    public interface IQBProviderAsync : IQBProvider
    {
        Task<OpenCompanyFileResult> OpenCompanyFileAsync(string fileName, CancellationToken cancellationToken);

        Task<CloseCompanyFileResult> CloseCompanyFileAsync(CancellationToken cancellationToken);

        /// <summary>
        /// The catalog is chosen by QBCatalogType, whose alias members such as Item share values
        /// with Items, so either spelling requests the same catalog.
        /// </summary>
        Task<LoadCatalogResult> LoadCatalogAsync(QBCatalogType catalogType, string partitionName, string fileName, CancellationToken cancellationToken);

        Task<ImportPurchaseOrderResult> ImportPurchaseOrderAsync(string poNumber, string fileName, CancellationToken cancellationToken);

        Task<ImportEstimateResult> ImportEstimateAsync(string customerId, DateTime? txnDate, string fileName, CancellationToken cancellationToken);

        Task<PurchaseOrderAddResult> AddPurchaseOrderAsync(QBPurchaseOrder purchaseOrder, string fileName, CancellationToken cancellationToken);

        Task<BillAddResult> AddBillAsync(QBBillAdd bill, string fileName, CancellationToken cancellationToken);

        /// <summary>
        /// Vendor credits reuse the bill input and result types, so one QBBillAdd shape serves both
        /// documents.
        /// </summary>
        Task<BillAddResult> AddVendorCreditAsync(QBBillAdd bill, string fileName, CancellationToken cancellationToken);

        /// <summary>
        /// sinceModifiedDate is nullable, so callers may omit the date bound; the credit memo and
        /// invoice checks below take the same parameter.
        /// </summary>
        Task<CheckDuplicateResult> CheckBillDuplicateExistsAsync(QBBillAdd bill, DateTime? sinceModifiedDate, string fileName, CancellationToken cancellationToken);

        Task<CheckDuplicateResult> CheckVendorCreditDuplicateExistsAsync(QBBillAdd bill, DateTime? sinceModifiedDate, string fileName, CancellationToken cancellationToken);

        Task<ValidateBillResult> ValidateBill2WayMatchingAsync(QBBillAdd bill, string fileName, ValidateBillOptions options, CancellationToken cancellationToken);

        Task<InvoiceAddResult> AddCreditMemoAsync(QBInvoiceAdd invoice, string fileName, CancellationToken cancellationToken);

        Task<InvoiceAddResult> AddInvoiceAsync(QBInvoiceAdd invoice, string fileName, CancellationToken cancellationToken);

        Task<CheckDuplicateResult> CheckCreditMemoDuplicateExistsAsync(QBInvoiceAdd invoice, DateTime? sinceModifiedDate, string fileName, CancellationToken cancellationToken);

        Task<CheckDuplicateResult> CheckInvoiceDuplicateExistsAsync(QBInvoiceAdd invoice, DateTime? sinceModifiedDate, string fileName, CancellationToken cancellationToken);
        
        Task<CloseQuickBooksAppResult> CloseQuickBooksAppAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Takes an array, so several bills are checked in one call and come back in one result.
        /// </summary>
        Task<CheckBillPaidStatusResult> CheckBillPaidStatusAsync(QBBillPaidStatusRequest[] billPaidStatusRequests, string fileName, CancellationToken cancellationToken);

        Task<TimesheetAddResult> AddTimesheetsAsync(QBTimesheetAdd[] timesheets, string fileName, CancellationToken cancellationToken);

        /// <summary>
        /// The timesheet add and the existence check both take the whole array, so one call covers
        /// a batch.
        /// </summary>
        Task<CheckDuplicateResult> CheckTimesheetExistsAsync(QBTimesheetAdd[] timesheets, string fileName, CancellationToken cancellationToken);

        Task<SalesOrderAddResult> AddSalesOrderAsync(QBSalesOrderAdd salesOrder, string fileName, CancellationToken cancellationToken);
        
        Task<EstimateAddResult> AddEstimateAsync(QBEstimateAdd estimate, string fileName, CancellationToken cancellationToken);

        Task<EstimateModResult> ModifyEstimateAsync(QBEstimateMod estimateMod, string fileName, CancellationToken cancellationToken);

        Task<SalesOrderModResult> ModifySalesOrderAsync(QBSalesOrderMod salesOrderMod, string fileName, CancellationToken cancellationToken);

        Task<PurchaseOrderModResult> ModifyPurchaseOrderAsync(QBPurchaseOrderMod purchaseOrderMod, string fileName, CancellationToken cancellationToken);
    }

    #endregion
}
