/*
 * Plain data holders for an invoice and its transaction lines. XMLInvoice carries the header
 * fields plus a Transactions list that is created empty and never replaced. XMLInvoiceTransaction
 * is one line with a copy constructor and a test for lines that carry no content.
 */
using System;
using System.Collections.Generic;

namespace ZenleMex.ImportExport {
    public class XMLInvoice
    {
        public string ID { get; set; }
        public string ID_Template { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string Fund { get; set; }
        public string Department { get; set; }
        public string Vendor { get; set; }
        public string VendorAccount { get; set; }
        public string VendorInvoice { get; set; }
        public decimal? Dollars { get; set; }
        public string TotalDebitGLAccount { get; set; }
        public string TotalCreditGLAccount { get; set; }
        internal string XmlID { get; set; }
        /// <summary>
        /// Only a getter, so callers add lines to this list instead of assigning a new one.
        /// </summary>
        public List<XMLInvoiceTransaction> Transactions { get; } = new List<XMLInvoiceTransaction>();
    }

    public class XMLInvoiceTransaction
    {
        public string ID { get; set; }
        public string DocumentType { get; set; }
        public string DocumentNumber { get; set; }
        public string DocumentNumber_Template { get; set; }
        public string Vendor { get; set; }
        public string Fund { get; set; }
        public string Department { get; set; }
        public string LineItemAccount { get; set; }
        public string GLAccount { get; set; }
        public decimal? Dollars { get; set; }
        public string Description { get; set; }
        public string DescriptionID { get; set; }
        public string InvoiceID { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public decimal? InvoiceTotal { get; set; }
        public bool? IsCredit { get; set; }

        public XMLInvoiceTransaction()
        {
        }
        /// <summary>
        /// Копия проводки
        /// </summary>
        public XMLInvoiceTransaction(XMLInvoiceTransaction transaction)
        {
            // A null source throws at once instead of failing on the first property read.
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));
            // Copies all 17 properties, including the internal XmlInvoiceID. They are strings or
            // nullable values, so the copy shares no mutable state, and any new property must be
            // added here too.
            ID = transaction.ID;
            DocumentType = transaction.DocumentType;
            DocumentNumber = transaction.DocumentNumber;
            DocumentNumber_Template = transaction.DocumentNumber_Template;
            Vendor = transaction.Vendor;
            Fund = transaction.Fund;
            Department = transaction.Department;
            LineItemAccount = transaction.LineItemAccount;
            GLAccount = transaction.GLAccount;
            Dollars = transaction.Dollars;
            Description = transaction.Description;
            DescriptionID = transaction.DescriptionID;
            InvoiceID = transaction.InvoiceID;
            InvoiceDate = transaction.InvoiceDate;
            InvoiceTotal = transaction.InvoiceTotal;
            IsCredit = transaction.IsCredit;
            XmlInvoiceID = transaction.XmlInvoiceID;
        }

        internal bool IsEmpty()
        {
            // True only when these nine content fields are null or empty. ID, the template,
            // DescriptionID, InvoiceID, InvoiceDate, InvoiceTotal, IsCredit and XmlInvoiceID are
            // ignored, so a line holding only an InvoiceDate counts as empty. Dollars of 0 is not
            // empty.
            return string.IsNullOrEmpty(DocumentType)
                && string.IsNullOrEmpty(DocumentNumber)
                && string.IsNullOrEmpty(Vendor)
                && string.IsNullOrEmpty(Fund)
                && string.IsNullOrEmpty(Department)
                && string.IsNullOrEmpty(LineItemAccount)
                && string.IsNullOrEmpty(GLAccount)
                && !Dollars.HasValue
                && string.IsNullOrEmpty(Description);
        }
        /// <summary>
        /// Carried over by the copy constructor but ignored by IsEmpty.
        /// </summary>
        internal string XmlInvoiceID { get; set; }
    }
}
