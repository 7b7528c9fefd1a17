/*
 * Models a voucher header with its lines; line totals and freight are recomputed from Transactions
 * on each read rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraVan.Models
{
    public class DynSLVoucher
    {
        public DynSLVoucher()
        {
            // Starting with an empty list lets LinesTotal and FreightAmount return 0 on a new
            // voucher instead of dereferencing null.
            Transactions = new List<DynSLVoucherTransaction>();
        }

        public DateTime? PostingDate { get; set; }
        public string VendorId { get; set; }
        public string TermsId { get; set; }
        public string PostPeriod { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public DateTime? DiscountDate { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? PayDate { get; set; }
        public DateTime? CheckDate { get; set; }
        /// <summary>
        /// Stored independently of LinesTotal; nothing here keeps the two equal.
        /// </summary>
        public decimal? Total { get; set; }
        public decimal LinesTotal => Transactions.Sum(v => v.Total).GetValueOrDefault();
        public decimal? Discount { get; set; }
        /// <summary>
        /// Only lines whose type is the freight code count; charge totals come from their stored
        /// value.
        /// </summary>
        public decimal FreightAmount => Transactions.Where(t => t.IsFreight).Sum(t => t.Total).GetValueOrDefault();
        public string InvoiceNumber { get; set; }
        public string PONumber { get; set; }
        public string SubContract { get; set; }
        public string DocDescription { get; set; }
        public string DocRefNumber { get; set; }

        public string BatchDescription { get; set; }
        public string DocBatchNumber { get; set; }

        public string User1 { get; set; }
        public string User2 { get; set; }
        public decimal? User3 { get; set; }
        public decimal? User4 { get; set; }
        public string User5 { get; set; }
        public string User6 { get; set; }
        public DateTime? User7 { get; set; }
        public DateTime? User8 { get; set; }

        public List<DynSLVoucherTransaction> Transactions { get; set; }

        public void ExpandLinesForMultipleReceipts()
        {
            // The list is built at once, so ExpandByReceipts runs fully here: its over-quantity
            // exception surfaces in this call and the original lines' Qty values are reduced now.
            Transactions = new List<DynSLVoucherTransaction>(Transactions.SelectMany(t => t.ExpandByReceipts()));
        }
    }
}
