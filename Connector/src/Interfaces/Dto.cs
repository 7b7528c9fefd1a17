/*
 * Plain data objects passed in and out of the connector: a description of where a database lives
 * and which credentials to use, parameter objects for creating contractors, vendor invoices and
 * sale-of-services acts, and matching result objects. Every result type inherits the same error
 * fields from OneSResultBase and adds its own payload, so a caller checks Error and ErrorMessage
 * before reading that payload. Beyond storing properties, the types hold only three pieces of
 * logic: two factory methods for the connection description, act-number extraction from an invoice
 * number, and an emptiness test for sale line items.
 */
using System;
using System.Collections.Generic;

namespace Connector.Interfaces
{
    /// <summary>
    /// Describes either a file-based or a server-based connection, and DataFileType says which; the
    /// factory methods below fill only the properties for that kind, and the rest stay null.
    /// </summary>
    public class OneSDataFile
    {
        public OneSDataFileType DataFileType { get; set; }
        public string DatabaseFile { get; set; }
        public string DatabaseServer { get; set; }
        public string DatabaseName { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Leaves DatabaseServer and DatabaseName null.
        /// </summary>
        public static OneSDataFile CreateForFile(string databaseFile, string user, string password)
        {
            return new OneSDataFile
            {
                DataFileType = OneSDataFileType.File,
                DatabaseFile = databaseFile,
                User = user,
                Password = password
            };
        }

        /// <summary>
        /// Leaves DatabaseFile null.
        /// </summary>
        public static OneSDataFile CreateForServer(string server, string database, string user, string password)
        {
            return new OneSDataFile
            {
                DataFileType = OneSDataFileType.Server,
                DatabaseServer = server,
                DatabaseName = database,
                User = user,
                Password = password
            };
        }
    }

    /// <summary>
    /// Error fields shared by every result type in this file; nothing here sets or reads
    /// DoNotRetry, it is only carried back to whoever inspects the result.
    /// </summary>
    public abstract class OneSResultBase
    {
        public OneSError Error { get; set; }
        public string ErrorMessage { get; set; }
        public string Exception { get; set; }
        public bool DoNotRetry { get; set; }
    }

    /// <summary>
    /// Carries no payload, so the outcome of the check is read entirely from the inherited error
    /// fields.
    /// </summary>
    public class CheckDataFileResult : OneSResultBase
    {

    }

    public class ContractorsResult : OneSResultBase
    {
        public Contractor[] Contractors { get; set; }
    }

    public class Contractor
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string INN { get; set; }
    }

    public class CreateContractorParams
    {
        public ContractorType ContractorType { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string ParentContractorName { get; set; }
        public string INN { get; set; }
        public string KPP { get; set; }
        public GovernmentType GovernmentType { get; set; }
        public string GovernmentCode { get; set; }
        public string OGRN { get; set; }
        public string AccountNo { get; set; }
        public string BankBIK { get; set; }
        public string Address { get; set; }
        public string AddressJson { get; set; }
        public string Group { get; set; }

        public string Currency { get; set; }
    }

    public class CreateContractorResult : OneSResultBase
    {
        public string ContractorCode { get; set; }
    }

    public class CreateVendorInvoiceParams
    {
        public DateTime? PostingDate { get; set; }
        public decimal? Total { get; set; }
        public string TaxCode { get; set; }
        public decimal? Tax { get; set; }
        public string Description { get; set; }
        public string ContractorId { get; set; }
        public string ContractorName { get; set; }

        /// Вид операции
        public string OperationType { get; set; }
    }

    public class CreateVendorInvoiceResult : OneSResultBase
    {
        public string InvoiceNumber { get; set; }
    }

    public class CreateSaleOfServicesParams
    {
        /// <summary>
        /// Upper bound used by GetActNumber; a longer suffix is discarded rather than truncated.
        /// </summary>
        private const int MaxActNumberLength = 11;

        public string ContractorINN { get; set; }

        /// <summary>
        /// 1С GUID
        /// </summary>
        public string Contractor { get; set; }
        public string ContractorName { get; set; }
        public string ContractorKPP { get; set; }
        public string ContractorOGRN { get; set; }
        public string ContractorFullName { get; set; }
        public string ContractorAccountNo { get; set; }
        public string ContractorBankBIK { get; set; }
        public string ContractorAddress { get; set; }
        public string ContractorGroup { get; set; }
        public string ContractorAccount { get; set; }

        public string ExpenseAccount { get; set; }

        public string CurrencyCode { get; set; }

        public bool? NDSIncluded { get; set; }

        public DateTime? PostingDate { get; set; }

        public bool IsFL { get; set; }

        public string InvoiceNo { get; set; }
        /// <summary>
        /// Returns the part of InvoiceNo after the last '/'. It returns null when InvoiceNo is null
        /// or blank, when that part is empty, or when it exceeds MaxActNumberLength.
        /// </summary>
        public string GetActNumber()
        {
            if (string.IsNullOrWhiteSpace(InvoiceNo))
            {
                return null;
            }
            // With no '/' LastIndexOf gives -1, so the whole string is kept; for "A/B/00123" the
            // result is "00123", and for "A/B/" it is empty.
            string result = InvoiceNo.Substring(InvoiceNo.LastIndexOf('/') + 1);
            // A length of 0 (trailing slash) or over 11 gives null; the suffix is not trimmed, so
            // spaces count toward the limit.
            return result.Length <= 0 || result.Length > MaxActNumberLength ? null : result;
        }

        public string OrganizationID { get; set; }

        public CreateSaleOfServicesAgreementParams DefaultAgreement { get; set; }

        public bool DownloadXML { get; set; }

        public bool DownloadUpdPdf { get; set; }

        public string AgreementPrefix { get; set; }

        public bool NeedCreateOrUpdateContactor { get; set; }

        /// <summary>
        /// Get-only and created empty, so it is never null; callers add lines rather than assign a
        /// new list.
        /// </summary>
        public List<CreateSaleOfServicesItemParams> Items { get; } = new List<CreateSaleOfServicesItemParams>();
    }

    public class CreateSaleOfServicesAgreementParams
    {
        public string DefNumber { get; set; }
        public string DefComment { get; set; }
        public DateTime? DefDate { get; set; }
        public string DefDocType { get; set; }
        public string DocFillType { get; set; }
        public string DefContrSex { get; set; }
        public string DefContrFullName { get; set; }
        public string DefContrPosition { get; set; }
        public string DefContrDocument { get; set; }
        public string DefOrgFullName { get; set; }
        public string DefOrgPostion { get; set; }
        public string DefOrgDocument { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class CreateSaleOfServicesItemParams
    {
        public string NomenclatureCode { get; set; }
        public string NomenclatureName { get; set; }
        public string NomenclatureGroup { get; set; }
        public string Description { get; set; }
        public decimal? Quantity { get; set; }
        public decimal? Price { get; set; }
        public decimal? Total { get; set; }
        public string NDSRate { get; set; }
        public decimal? NDSTotal { get; set; }

        /// Счет дохода
        public string IncomeAccount { get; set; }

        /// Счет затрат
        public string ExpenseAccount { get; set; }

        /// Счет НДС
        public string NDSAccount { get; set; }

        /// <summary>
        /// True only when all six checked fields are unset. NomenclatureGroup, the NDS fields and
        /// the account fields are ignored, so a line holding only those still counts as empty,
        /// while an empty string (not null) makes it non-empty.
        /// </summary>
        public bool IsEmpty()
        {
            return NomenclatureCode == null
                   && NomenclatureName == null
                   && Description == null
                   && !Quantity.HasValue
                   && !Price.HasValue
                   && !Total.HasValue;
        }
    }

    public class CreateSaleOfServicesResult : OneSResultBase
    {
        public string ActCode { get; set; }

        /// Акт с таким номером и датой был найден в системе
        public bool ActAlreadyExists { get; set; }

        public DateTime? ActDate { get; set; }

        public SaleOfServicesXMLDocument XMLDocument { get; set; }
    }

    /// <summary>
    /// Holds document content and per-format diagnostics as strings; its Error is separate from the
    /// inherited error fields on CreateSaleOfServicesResult, so one can be set while the other is
    /// not.
    /// </summary>
    public class SaleOfServicesXMLDocument
    {
        public string Error { get; set; }
        public string DataAsZip { get; set; }
        public string DataAsXml { get; set; }
        public string DataAsPdf { get; set; }
        public string PdfError { get; set; }
        public string UpdError { get; set; }
        public string UpdWarning { get; set; }
    }
}
