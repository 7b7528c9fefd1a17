/*
 * Data contract carrying a reference number and memo for a sales order change, and a result type
 * returning a transaction id and reference number.
 */
using System.Runtime.Serialization;

namespace Connector.Interfaces
{
    [DataContract]
    public class QBSalesOrderMod
    {
        [DataMember]
        public string RefNumber { get; set; }
        [DataMember]
        public string Memo { get; set; }
    }

    public class SalesOrderModResult : QBResultBase
    {
        public string TxnID { get; set; }
        public string RefNumber { get; set; }
    }
}
