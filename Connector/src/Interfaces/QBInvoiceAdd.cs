/*
 * Data contracts for adding an invoice: customer, account, date, terms and tax header fields plus
 * a list of line items and optional tax and total amounts. QBInvoiceAddItem has a copy factory and
 * two checks: one for a line with no data and one for a line with no usable quantity.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Connector.Interfaces
{
    [DataContract]
    public class QBInvoiceAdd
    {
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public string CustomerName { get; set; }
        [DataMember]
        public string APAccountId { get; set; }
        [DataMember]
        public string APAccountName { get; set; }
        [DataMember]
        public System.DateTime? TxnDate { get; set; }
        [DataMember]
        public System.DateTime? DueDate { get; set; }
        [DataMember]
        public string RefNumber { get; set; }
        [DataMember]
        public string PONumber { get; set; }
        [DataMember]
        public string Terms { get; set; }
        [DataMember]
        public string SalesRep { get; set; }
        [DataMember]
        public string SalesTaxID { get; set; }
        [DataMember]
        public string SalesTaxName { get; set; }
        [DataMember]
        public string Memo { get; set; }
        [DataMember]
        public string CustomerMsg { get; set; }
        [DataMember]
        public string Other { get; set; }
        [DataMember]
        public string FOB { get; set; }
        [DataMember]
        public List<QBInvoiceAddItem> Items { get; set; }
        [DataMember]
        public decimal? AVATaxAmount { get; set; }
        [DataMember]
        public decimal? TotalAmount { get; set; }

  

        /// <summary>
        /// Items starts as an empty list for callers building an invoice. Deserialization does not
        /// run this constructor, so Items can still be null when it is missing from the input.
        /// </summary>
        public QBInvoiceAdd()
        {
            this.Items = new List<QBInvoiceAddItem>();
        }
    }

    [DataContract]
    public class QBInvoiceAddItem
    {
        [DataMember]
        public string ItemId { get; set; }
        [DataMember]
        public string ItemName { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public decimal? Quantity { get; set; }
        [DataMember]
        public decimal? Rate { get; set; }
        [DataMember]
        public decimal? Amount { get; set; }
        [DataMember]
        public System.DateTime? ServiceDate { get; set; }
        [DataMember]
        public string SalesTaxCode { get; set; }
        [DataMember]
        public string UnitOfMeasure { get; set; }
        [DataMember]
        public string ClassName { get; set; }
        [DataMember]
        public string Other1 { get; set; }
        [DataMember]
        public string Other2 { get; set; }

        /// <summary>
        /// Copies every property into a new instance, so changing the copy's fields does not affect
        /// the source. A null item throws NullReferenceException at the first property read.
        /// </summary>
        public static QBInvoiceAddItem CreateFrom(QBInvoiceAddItem item)
        {
            return new QBInvoiceAddItem()
            {
                ItemId = item.ItemId,
                ItemName = item.ItemName,
                Description = item.Description,
                Quantity = item.Quantity,
                Rate = item.Rate,
                Amount = item.Amount,
                ServiceDate = item.ServiceDate,
                SalesTaxCode = item.SalesTaxCode,
                UnitOfMeasure = item.UnitOfMeasure,
                ClassName = item.ClassName,
                Other1 = item.Other1,
                Other2 = item.Other2
            };
        }

        /// <summary>
        /// Unlike the estimate and sales order lines, this check uses only == null, so an empty
        /// string counts as data. A line with Description = "" is not empty.
        /// </summary>
        public bool IsEmpty()
        {
            return this.ItemId == null
                && this.ItemName == null
                && this.Description == null
                && this.Quantity == null
                && this.Rate == null
                && this.Amount == null
                && this.ServiceDate == null
                && this.SalesTaxCode == null
                && this.UnitOfMeasure == null
                && this.ClassName == null
                && this.Other1 == null
                && this.Other2 == null;
        }

        /// <summary>
        /// Returns true when Quantity is missing or equal to zero. For example, null gives true,
        /// 0.00m gives true because decimal equality ignores scale, and 2 gives false.
        /// </summary>
        public bool IsQTYZeroOrEmpty()
        {
            if (this.Quantity.HasValue)
            {
                return this.Quantity == 0;
            }

            return true;
        }
    }
}
