/*
 * Form field names as string constants. They are grouped as header fields, contractor table
 * fields, line item table fields, one developer code and a standard Note field. The values are
 * exact text and often differ from the member names, so code that matches fields must use the
 * value: Company is "Company code", TaxJurisdiction is "TaxJur" and Ten99Amount is "1099 Amount".
 * Because these are const, each value is copied into every assembly that uses it, so changing one
 * means rebuilding those assemblies.
 */
namespace TalraVan
{
    public static class FormFieldCode
    {
        public const string Company = "Company code";
        public const string Vendor = "Vendor";
        public const string InvoiceNumber = "Invoice Number";
        public const string InvoiceDate = "Invoice Date";
        public const string CreateDate = "Create Date";
        public const string DueDate = "Due Date";
        /// <summary>
        /// This value has no space, unlike "Invoice Date" and "Due Date".
        /// </summary>
        public const string PostingDate = "PostingDate";
        public const string PONumber = "PO Number";
        public const string InvoiceTotal = "Invoice Total";
        public const string TaxCode = "Tax Code";
        public const string TaxJurisdiction = "TaxJur";
        public const string Tax = "Tax";
        public const string Freight = "Freight";
        public const string InvoiceDetails = "Invoice Details";
        public const string InvoiceDescription = "Invoice Description";
        public const string OperationType = "OperationType";
        public const string AccountPayableText = "Account Payable Text";
        public const string SystemMessage = "System Message";
        /// <summary>
        /// GRErrorCheckMark and ServiceCheckMark keep their member names as values, with no spaces.
        /// </summary>
        public const string GRErrorCheckMark = "GRErrorCheckMark";
        /// <summary>
        /// The member name and value differ here: SAPErrorCheckMark holds "SAPExportError".
        /// </summary>
        public const string SAPErrorCheckMark = "SAPExportError";
        public const string ServiceCheckMark = "ServiceCheckMark";
        public const string QBCompanyFile = "QB Company File";
        public const string DocumentNumber = "Document Number";
        public const string Currency = "Currency";
        /// <summary>
        /// VendorBankType holds "VendorBankCode", which differs from CatalogCode.BankType,
        /// "BankType".
        /// </summary>
        public const string VendorBankType = "VendorBankCode";
        public const string VendorTerms = "VendorTerms";
        public const string PaymentTerms = "PaymentTerms";
        public const string ARInvoiceNumber = "AR Invoice Number";
        public const string ARInvoiceDate = "AR Invoice Date";
        public const string ARInvoiceDueDate = "AR Invoice Due Date";
        public const string ARInvoiceTerm = "AR Invoice Term";
        public const string RunSAPDeduplication = "RunSAPDeduplication";
        public const string Ten99Amount = "1099 Amount";
        public const string IsInvoiceExported = "IsInvoiceExported";
        public const string InvoiceExportDate = "InvoiceExportDate";
        /// <summary>
        /// The underscore in GnC_Memo becomes a space in the value, "GnC Memo".
        /// </summary>
        public const string GnC_Memo = "GnC Memo";

        // constants for table fields
        public const string Customer = "Customer";
        public const string Contractor = "Contractor";
        public const string ContractorType = "Contractor Type";
        /// <summary>
        /// Name has the same value as CatalogCode.ContractorName, "Name".
        /// </summary>
        public const string Name = "Name";
        public const string FullName = "Full Name";
        public const string INN = "INN";
        public const string KPP = "KPP";
        public const string GovernmentType = "Government Type";
        public const string GovernmentCode = "Government Code";

        // codes for developer
        public const string Contractor_OneS_ID = "Contractor 1C ID";

        // constants for table fields
        public const string ItemItemNo = "Item No";
        /// <summary>
        /// Line item values start with "Item" followed by a space, except ItemGRQty and
        /// ItemGRAmount.
        /// </summary>
        public const string ItemDescription = "Item Description";
        public const string ItemGLCode = "Item GL Code";
        public const string ItemTotal = "Item Total";
        public const string ItemPrice = "Item Price";
        /// <summary>
        /// ItemQuantity is shortened to "Item Qty".
        /// </summary>
        public const string ItemQuantity = "Item Qty";
        public const string ItemCostCenter = "Item Cost Center";
        public const string ItemWBSElement = "Item WBS Element";
        public const string ItemProfitCenter = "Item Profit Center";
        public const string ItemGRNo = "Item GR No";
        public const string ItemOrderId = "Item Order Id";
        public const string ItemWorkOrderId = "Item WorkOrder Id";
        public const string ItemCustomer = "Item Customer";
        public const string ItemBillable = "Item Billable";
        public const string ItemClass = "Item Class";
        public const string ItemGRQuantity = "ItemGRQty";
        public const string ItemGRAmount = "ItemGRAmount";

        // standard form fields
        public const string Note = "Note";
    }
}
