using System.Runtime.Serialization;

namespace TalraVan.Models
{
    /// <summary>
    /// Kinds of QuickBooks exports. The Duplicate and Mod members are separate values, so handlers
    /// must list them on their own.
    /// </summary>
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
        /// <summary>
        /// New types go after this member to keep the existing numbers.
        /// </summary>
        [EnumMember]
        PurchaseOrderMod
    }
}
