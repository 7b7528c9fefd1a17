/*
 * Data contracts for adding a sales order: customer, class, date, reference, PO number, rep, ship
 * method and terms fields, a ship-to address, and a list of lines, with a result type returning a
 * transaction id and reference number. Each line can name its own class and has nullable numbers,
 * so a value that is not set can be told apart from zero.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Connector.Interfaces
{
    [DataContract]
    public class QBSalesOrderAdd
    {
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public string ClassId { get; set; }
        [DataMember]
        public DateTime? TxnDate { get; set; }
        [DataMember]
        public string RefNumber { get; set; }
        [DataMember]
        public string PONumber { get; set; }
        [DataMember]
        public string Memo { get; set; }
        [DataMember]
        public string Other { get; set; }
        [DataMember]
        public string SalesRepName { get; set; }
        [DataMember]
        public string ShipMethodName { get; set; }
        [DataMember]
        public string TermsName { get; set; }

        [DataMember]
        public string ShipToAddress { get; set; }
        [DataMember]
        public string ShipToAddress2 { get; set; }
        [DataMember]
        public string ShipToAddress3 { get; set; }
        [DataMember]
        public string ShipToCity { get; set; }
        [DataMember]
        public string ShipToState { get; set; }
        [DataMember]
        public string ShipToPostalCode { get; set; }
        [DataMember]
        public string ShipToCountry { get; set; }
        [DataMember]
        public string ShipToNote { get; set; }

        [DataMember]
        public List<QBSalesOrderLineAdd> Lines { get; set; }
				    
	    /// <summary>
	    /// Lines starts as an empty list for callers to fill. DataContractSerializer does not run
	    /// constructors, so Lines can still be null after deserialization if it is absent.
	    /// </summary>
	    public QBSalesOrderAdd()
	    {
		    this.Lines = new List<QBSalesOrderLineAdd>();
        }
}
    
    [DataContract]
    public class QBSalesOrderLineAdd
    {
       
        [DataMember]
        public string ItemId { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public decimal? Quantity { get; set; }
        [DataMember]
        public string UnitOfMeasure { get; set; }
        [DataMember]
        public string ClassId { get; set; }
        [DataMember]
        public decimal? Rate { get; set; }
        [DataMember]
        public decimal? Amount { get; set; }

        
        /// <summary>
        /// Strings count as empty when null or "", and Rate, Amount and Quantity count as empty
        /// only when null. A line that has only ClassId set is therefore not empty, and a line with
        /// Quantity = 0 is not empty either.
        /// </summary>
        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(this.ItemId)
                && string.IsNullOrEmpty(this.Description)
                && this.Quantity == null
                && string.IsNullOrEmpty(this.UnitOfMeasure)
                && string.IsNullOrEmpty(this.ClassId)                
                && this.Rate == null
                && this.Amount == null;
        }
    }

    public class SalesOrderAddResult : QBResultBase
    {
        public string TxnID { get; set; }
        public string RefNumber { get; set; }
    }

}
