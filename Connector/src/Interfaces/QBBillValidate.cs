/*
 * Plain classes without data contract attributes that hold a transaction id and, for each line id,
 * a required quantity.
 */
namespace Connector.Interfaces
{
    public class QBBillValidateInfo
    {
        public string TxnID { get; set; }
        public QBBillItemValidateInfo[] Items { get; set; }
    }

    public class QBBillItemValidateInfo
    {
        public string TxnLineID { get; set; }
        public decimal RequiredQuantity { get; set; }
    }
}
