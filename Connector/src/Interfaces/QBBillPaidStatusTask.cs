/*
 * Data contract that pairs an integer task id with the bill it refers to.
 */
using System.Runtime.Serialization;

namespace Connector.Interfaces
{
    [DataContract]
    public class QBBillPaidStatusTask
    {
        [DataMember]
        public int TaskId { get; set; }
        [DataMember]
        public QBBillAdd Bill { get; set; }
    }
}
