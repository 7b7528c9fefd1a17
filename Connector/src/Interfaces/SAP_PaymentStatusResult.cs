namespace Connector.Interfaces
{
    using System;

    /// <summary>
    /// Representation of payment status
    /// </summary>
    public class SAP_PaymentStatusResult : SAP_BaseResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the invoice is in SAP and the payment status check was accomplished
        /// </summary>
        public bool IsDocumentFound { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the bill is paid
        /// </summary>
        public bool IsPaid { get; set; }

        /// <summary>
        /// Gets or sets clearing date
        /// </summary>
        public DateTime? ClearingDate { get; set; }

        /// <summary>
        /// Gets or sets clearing entry date
        /// </summary>
        public DateTime? ClearingEntryDate { get; set; }

        /// <summary>
        /// Gets or sets clearing document
        /// </summary>
        public string ClearingDocument { get; set; }

        /// <summary>
        /// Gets or sets paid amount
        /// </summary>
        public decimal? PaidAmount { get; set; }

        /// <summary>
        /// Only posted documents have lines in SAP, so a found document is a posted one.
        /// </summary>
        public bool DocumentPosted => IsDocumentFound;

        /// <summary>
        /// Gets or sets a value indicating whether the document was reversed (not read by the connector: false).
        /// </summary>
        public bool DocumentReversed { get; set; }

        /// <summary>
        /// "Paid" or "Unpaid", from IsPaid.
        /// </summary>
        public string PaymentStatus => IsPaid ? "Paid" : "Unpaid";
    }
}
