/*
 * QuickBooks export operations. There are sixteen distinct values, numbered 0 to 15 in declaration
 * order, from Bill (0) to PurchaseOrderMod (15). The many aliases add names but not values, so
 * converting a value to text may give either the attributed name or an alias.
 */
using System.Runtime.Serialization;

namespace TalraVan.Models
{
    [DataContract]
    public enum QBExportType
    {
        [EnumMember]
        Bill,
        [EnumMember]
        VendorCredit,
        [EnumMember]
        Invoice,
        [EnumMember]
        CreditMemo,
        [EnumMember]
        PurchaseOrder,
        [EnumMember]
        InvoiceDuplicate,
        [EnumMember]
        CreditMemoDuplicate,
        [EnumMember]
        VendorCreditDuplicate,
        [EnumMember]
        BillDuplicate,
        [EnumMember]
        BillPaidStatus,
        [EnumMember]
        Timesheet,
        [EnumMember]
        SalesOrder,
        [EnumMember]
        Estimate,
        [EnumMember]
        EstimateMod,
        [EnumMember]
        SalesOrderMod,
        [EnumMember]
        PurchaseOrderMod,
        // Other names callers use for the same values.
        AddBill = Bill,
        /// <summary>
        /// BillToBePaid equals VendorCredit, 1, not Bill or BillPaidStatus.
        /// </summary>
        BillToBePaid = VendorCredit,
        AddVendorCredit = VendorCredit,
        ARInvoice = Invoice,
        AddInvoice = Invoice,
        AddCreditMemo = CreditMemo,
        AddPurchaseOrder = PurchaseOrder,
        /// <summary>
        /// PurchaseOrderCsv equals PurchaseOrder, 4, so no value here separates a CSV export.
        /// </summary>
        PurchaseOrderCsv = PurchaseOrder,
        AddInvoiceAndCheckDuplicate = InvoiceDuplicate,
        /// <summary>
        /// The Add...AndCheckDuplicate and Check...Duplicate names share one value; for example,
        /// both invoice names are 5.
        /// </summary>
        CheckInvoiceDuplicate = InvoiceDuplicate,
        AddCreditMemoAndCheckDuplicate = CreditMemoDuplicate,
        CheckCreditMemoDuplicate = CreditMemoDuplicate,
        CheckVendorCreditDuplicate = VendorCreditDuplicate,
        CheckBillDuplicate = BillDuplicate,
        BillSetPaidStatus = BillPaidStatus,
        CheckBillPaidStatus = BillPaidStatus,
        AddTimesheet = Timesheet,
        QBExportTimesheet = Timesheet,
        AddSalesOrder = SalesOrder,
        AddEstimate = Estimate,
        /// <summary>
        /// The Changing, Modify and Mod names all map to the Mod members, 13 to 15.
        /// </summary>
        EstimateChanging = EstimateMod,
        ModifyEstimate = EstimateMod,
        SalesOrderChanging = SalesOrderMod,
        ModSalesOrder = SalesOrderMod,
        ModifySalesOrder = SalesOrderMod,
        PurchaseOrderChanging = PurchaseOrderMod,
        ModifyPurchaseOrder = PurchaseOrderMod,
    }
}
