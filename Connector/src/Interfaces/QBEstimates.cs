/*
 * Data contracts for adding an estimate: header fields, a ship-to address, named custom fields,
 * and a list of lines, with a result type that returns a transaction id and reference number. The
 * lines have nullable numbers so that a value that is not set can be told apart from zero. IsEmpty
 * lets a caller find lines that carry no data at all.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Connector.Interfaces
{
    [DataContract]
    public class QBCustomField
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Value { get; set; }

        
    }
    [DataContract]
    public class QBEstimateAdd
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
        public string Memo { get; set; }
        [DataMember]
        public string Other { get; set; }
        [DataMember]
        public string SalesRepName { get; set; }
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
        public List<QBCustomField> CustomFields { get; set; }

        [DataMember]
        public List<QBEstimateLineAdd> Lines { get; set; }
	    
	    /// <summary>
	    /// Both lists start empty, so callers can Add without checking for null.
	    /// DataContractSerializer does not run constructors, so after deserialization either list
	    /// can still be null if it was absent.
	    /// </summary>
	    public QBEstimateAdd()
	    {
            this.CustomFields = new List<QBCustomField>(); 
            this.Lines = new List<QBEstimateLineAdd>();

        }
	}
    
    [DataContract]
    public class QBEstimateLineAdd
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
        public decimal? Cost { get; set; }
        [DataMember]
        public decimal? Amount { get; set; }
        [DataMember]
        public decimal? Markup { get; set; }
        [DataMember]
        public decimal? MarkupPercent { get; set; }

        /// <summary>
        /// Strings count as empty when null or "", while numbers count as empty only when null. A
        /// line whose only value is Quantity = 0 is therefore not empty, but a line whose only
        /// value is Description = "" is empty.
        /// </summary>
        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(this.ItemId)
                && string.IsNullOrEmpty(this.Description)
                && this.Quantity == null
                && string.IsNullOrEmpty(this.UnitOfMeasure)
                && this.Cost == null
                && this.Amount == null
                && this.Markup == null
                && this.MarkupPercent == null;
        }
    }

    public class EstimateAddResult : QBResultBase
    {
        public string TxnID { get; set; }
        public string RefNumber { get; set; }
    }

}
