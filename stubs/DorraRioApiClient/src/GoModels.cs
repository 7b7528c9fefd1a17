// Stand-in for the DorraRio cloud API client (its GO_* data objects), for builds and tests here.
// Written from the service's callers (CatalogManager, DorraRio export providers, SyncWcfService).
using System;

namespace ZenleMex.Api
{
    public class GO_Code
    {
        public string code { get; set; }
        public string shortName { get; set; }
        public string description { get; set; }
    }

    public class GO_AuthorizedCompany
    {
        public string code { get; set; }
        public string name { get; set; }
        public string shortName { get; set; }
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string province { get; set; }
        public string area { get; set; }
        public string zip { get; set; }
        public string country { get; set; }
        public string phone1 { get; set; }
        public string phone2 { get; set; }
        public string fax1 { get; set; }
        public string fax2 { get; set; }
        public string fax3 { get; set; }
    }

    public class GO_Vendor
    {
        public string companyCode { get; set; }
        public string code { get; set; }
        public string name { get; set; }
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string zip { get; set; }
        public string country { get; set; }
        public GO_Code category { get; set; }
        public GO_Code type { get; set; }
        public GO_Code terms { get; set; }
    }

    public class GO_Account
    {
        public string companyCode { get; set; }
        public string accountNumber { get; set; }
        public string shortName { get; set; }
        public string description { get; set; }
        public string status { get; set; }
        public GO_Code accountType { get; set; }
        public string userLastMaintained { get; set; }
        /// <summary>yyyyMMdd</summary>
        public string dateLastMaintained { get; set; }
    }

    public class GO_AccountingLevel
    {
        public string companyCode { get; set; }
        public int level { get; set; }
        public string code { get; set; }
        public string shortName { get; set; }
        public string description { get; set; }
        public string status { get; set; }
        public string type { get; set; }
    }

    public class GO_Location
    {
        public string companyCode { get; set; }
        public string code { get; set; }
        public string description { get; set; }
        public string shortName { get; set; }
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string zip { get; set; }
        public string country { get; set; }
        public string province { get; set; }
        public string phone { get; set; }
        public string fax { get; set; }
        public string contact { get; set; }
        public string creditGLAccount { get; set; }
        public string creditLevel3 { get; set; }
        public string creditLevel2 { get; set; }
        public string creditLevel1 { get; set; }
        public string expenseGLAccount { get; set; }
        public string expenseLevel3 { get; set; }
        public string expenseLevel2 { get; set; }
        public string expenseLevel1 { get; set; }
    }

    /// <summary>A check paid against a voucher (externalNumber = the task id sent with the invoice).</summary>
    public class GO_Check
    {
        public string companyCode { get; set; }
        public int externalNumber { get; set; }
        public string checkNumber { get; set; }
        public DateTime? checkDate { get; set; }
        public decimal? checkAmount { get; set; }
        /// <summary>Check image, base64.</summary>
        public string fileBase64 { get; set; }
    }

    public class GO_CheckDocument
    {
        public bool isFound { get; set; }
        public string[] errors { get; set; }
        public string checkNumber { get; set; }
        public DateTime? checkDate { get; set; }
        public decimal? checkAmount { get; set; }
        public byte[] fileData { get; set; }
    }

    public class GO_InvoiceBatch
    {
        public string companyCode { get; set; }
        public decimal batchAmount { get; set; }
        public int numberOfInvoices { get; set; }
        public string description { get; set; }
        public string locationCode { get; set; }
        public int postingMonth { get; set; }
        public int postingYear { get; set; }
        public GO_InvoiceBatchVoucher[] vouchers { get; set; }
    }

    public class GO_InvoiceBatchVoucher
    {
        public string vendorCode { get; set; }
        public int externalNumber { get; set; }
        public string glDate { get; set; }
        public string level3Code { get; set; }
        public string level2Code { get; set; }
        public string level1Code { get; set; }
        public string glAccountCode { get; set; }
        public GO_InvoiceBatchInvoice invoice { get; set; }
    }

    public class GO_InvoiceBatchInvoice
    {
        public string invoiceNumber { get; set; }
        public string invoiceDate { get; set; }
        public decimal invoiceAmount { get; set; }
        public decimal? discountAmount { get; set; }
        public decimal? discountPercent { get; set; }
        public string discountDate { get; set; }
        public string dueDate { get; set; }
        public string termsCode { get; set; }
        public string termsDescription { get; set; }
        public string invoiceDescription { get; set; }
        public string invoiceDescription2 { get; set; }
        public string comments { get; set; }
        public string is1099Invoice { get; set; }
        public string code1099 { get; set; }
        public string purchaseOrderNumber { get; set; }
        public GO_InvoiceBatchDistribution[] distributions { get; set; }
    }

    public class GO_InvoiceBatchDistribution
    {
        public int sequenceNumber { get; set; }
        public string distributionType { get; set; }
        public string distributionCode { get; set; }
        public string glAccountCode { get; set; }
        public string level1Code { get; set; }
        public string level2Code { get; set; }
        public string level3Code { get; set; }
        public decimal distributionAmount { get; set; }
        public string lotCode { get; set; }
    }

    public class GO_InvoiceBatchResult
    {
        public int batchNumber { get; set; }
        public string companyCode { get; set; }
        public int numberOfInvoices { get; set; }
    }

    /// <summary>The whole data set of one DorraRio account, as kept in memory (and in its JSON file).</summary>
    public class GO_Data
    {
        public string apiKey { get; set; }
        public string clientId { get; set; }
        public GO_AuthorizedCompany[] companies { get; set; }
        public GO_Vendor[] vendors { get; set; }
        public GO_Account[] accounts { get; set; }
        public GO_AccountingLevel[] accountingLevels { get; set; }
        public GO_Location[] locations { get; set; }
        public GO_Check[] checks { get; set; }
        public System.Collections.Generic.List<GO_InvoiceBatch> invoiceBatches { get; set; }
    }
}
