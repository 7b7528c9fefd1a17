/*
 * Defines serializable data contracts for two kinds of bill line, expense lines and item lines,
 * plus a request that pairs an identifier with a QBBillAdd. The DataContract and DataMember
 * attributes let these types go through the .NET data contract serializers. Each line type has an
 * IsEmpty check that reports whether no field carries a value. A caller can use it to skip blank
 * lines.
 */
using System.Runtime.Serialization;

namespace Connector.Interfaces
{
    /// <summary>
    /// One expense line of a bill. Every field is a nullable reference or nullable value, so null
    /// means not supplied.
    /// </summary>
    [DataContract]
    public class QBBillExpenseLine
    {
        [DataMember]
        public string AccountId { get; set; }
        [DataMember]
        public string AccountName { get; set; }
        [DataMember]
        public decimal? Amount { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public string CustomerFullName { get; set; }
        [DataMember]
        public string ClassId { get; set; }
        [DataMember]
        public string ClassFullName { get; set; }
        [DataMember]
        public string SalesTaxCode { get; set; }
        [DataMember]
        public bool? Billable { get; set; }
        [DataMember]
        public string SalesRep { get; set; }

        /// <summary>
        /// True only when all eleven properties are null. A Billable of false counts as a value
        /// here, so a line whose only setting is Billable = false is not empty.
        /// </summary>
        public bool IsEmpty()
        {
            if (AccountId == null
            &&  AccountName == null
            &&  Amount == null
            &&  Description == null
            &&  CustomerId == null
            &&  CustomerFullName == null
            &&  ClassId == null
            &&  ClassFullName == null
            &&  SalesTaxCode == null
            &&  Billable == null
            &&  SalesRep == null
            )
            {
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// One item line of a bill, with quantity, amount and cost kept as separate nullable decimals.
    /// </summary>
    [DataContract]
    public class QBBillItemLine
    {
        [DataMember]
        public string ItemId { get; set; }
        [DataMember]
        public string LinkToTxn { get; set; }
        [DataMember]
        public string ItemFullName { get; set; }
        [DataMember]
        public string InventorySiteFullName { get; set; }
        [DataMember]
        public string InventorySiteLocationFullName { get; set; }
        [DataMember]
        public string SerialNumber { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public decimal? Quantity { get; set; }
        [DataMember]
        public decimal? Amount { get; set; }
        [DataMember]
        public decimal? Cost { get; set; }
        [DataMember]
        public string UnitOfMeasure { get; set; }
        [DataMember]
        public string CustomerId { get; set; }
        [DataMember]
        public string CustomerFullName { get; set; }
        [DataMember]
        public string ClassId { get; set; }
        [DataMember]
        public string ClassFullName { get; set; }
        [DataMember]
        public bool? Billable { get; set; }
        [DataMember]
        public string SalesTaxCode { get; set; }
        [DataMember]
        public string SalesRep { get; set; }

        /// <summary>
        /// Differs from the expense line check in two ways. LinkToTxn is not tested, so a line
        /// holding only LinkToTxn is empty. Billable false is treated like null, so a line with
        /// just Billable = false also returns true.
        /// </summary>
        public bool IsEmpty()
        {
            if (ItemId == null
            &&  ItemFullName == null
            &&  InventorySiteFullName == null
            &&  InventorySiteLocationFullName == null
            &&  SerialNumber == null
            &&  Description == null
            &&  Quantity == null
            &&  Amount == null
            &&  Cost == null
            &&  UnitOfMeasure == null
            &&  CustomerId == null
            &&  CustomerFullName == null
            &&  ClassId == null
            &&  ClassFullName == null
            &&  (Billable == null || Billable == false)
            &&  SalesTaxCode == null
            &&  SalesRep == null
            )
            {
                return true;
            }
            return false;
        }

    }

    /// <summary>
    /// Carries a RequestId alongside the QBBillAdd in Bill, so a reply can be matched back to its
    /// request.
    /// </summary>
    [DataContract]
    public class QBBillPaidStatusRequest
    {
        [DataMember]
        public string RequestId { get; set; }
        [DataMember]
        public QBBillAdd Bill { get; set; }
    }
}
