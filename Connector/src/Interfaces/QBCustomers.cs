/*
 * Defines the result of an estimate import: a QBResultBase with a not-found flag and a list of
 * estimates. Each estimate carries a reference number, an optional date, and lines that each have
 * an item id, an optional quantity and a unit of measure.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Connector.Interfaces
{

    public class ImportEstimateResult : QBResultBase
    {        
        [DataMember]
        public bool EstimateNotFound { get; set; }       
        [DataMember]
        public List<QBEstimate> Estimates { get; set; }
    }

    [DataContract]
    public class QBEstimate
    {
        [DataMember]
        public string RefNumber { get; set; }
        [DataMember]
        public DateTime? TxnDate { get; set; }
        [DataMember]
        public List<QBEstimateLine> Lines { get; set; }
    }
    
    [DataContract]
    public class QBEstimateLine
    {
        [DataMember]
        public string ItemId { get; set; }
        /// <summary>
        /// Null means no quantity was given, which is different from zero.
        /// </summary>
        [DataMember]
        public decimal? Quantity { get; set; }
        [DataMember]
        public string UnitOfMeasure { get; set; }
    }

}
