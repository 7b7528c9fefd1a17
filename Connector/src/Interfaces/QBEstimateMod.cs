/*
 * Data contract carrying a reference number and memo for an estimate change, and a result type
 * that returns a transaction id and reference number.
 */
using System.Runtime.Serialization;

namespace Connector.Interfaces
{
    [DataContract]
    public class QBEstimateMod
    {
        [DataMember]
        public string RefNumber { get; set; }
        [DataMember]
        public string Memo { get; set; }
    }

    public class EstimateModResult : QBResultBase
    {
        public string TxnID { get; set; }
        public string RefNumber { get; set; }
    }
}
