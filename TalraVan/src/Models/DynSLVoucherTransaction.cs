/*
 * Models one voucher line tied to a primary receipt and optional additional receipts. Line types F
 * and C mark charge lines: these read Price and Qty as 0 and return their stored Total, while
 * other lines compute Total from Qty and Price. PPV and CuryPPV compare that total with the
 * receipt cost, and ExpandByReceipts splits a goods line across its additional receipts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalraVan.Models
{
    public class DynSLVoucherTransaction
    {
        private const string FreightLineType = "F";
        private const string MiscLineType = "C";

        private decimal? _price;
        private decimal? _qty;
        private decimal? _total;

        /// <summary>
        /// Must stay non-null: QtyVar, PPV, CuryPPV and ExpandByReceipts dereference it.
        /// </summary>
        public Receipt Receipt { get; set; } = new Receipt();
        /// <summary>
        /// MemberwiseClone copies this reference, so split copies share one list.
        /// </summary>
        public List<Receipt> AdditionalReceipts { get; } = new List<Receipt>();
        private bool IsCharge => LineType == FreightLineType || LineType == MiscLineType;
        public bool IsFreight => LineType == FreightLineType;

        public string AccountId { get; set; }
        public string SubAccountId { get; set; }
        public string ProjectId { get; set; }
        public string TaskId { get; set; }
        public string Description { get; set; }
        public string EmployeeId { get; set; }
        public string Ten99Box { get; set; }
        /// <summary>
        /// A charge line reads 0 while keeping the stored value, which returns if LineType changes.
        /// </summary>
        public decimal? Price { get => IsCharge ? 0 : _price; set => _price = value; }
        public decimal? Qty { get => IsCharge ? 0 : _qty; set => _qty = value; }
        /// <summary>
        /// Goods lines ignore the setter; Qty 3 times Price 1.255 gives 3.765, rounded to 3.77.
        /// </summary>
        public decimal? Total { get => IsCharge ? _total : Round(Qty * Price); set => _total = value; }
        public decimal? QtyVar => Qty - Receipt.RcptQty;
        public string User1 { get; set; }
        public string User2 { get; set; }
        public decimal? User3 { get; set; }
        public decimal? User4 { get; set; }
        public string User5 { get; set; }
        public string User6 { get; set; }
        public DateTime? User7 { get; set; }
        public DateTime? User8 { get; set; }
        public string LineType { get; set; }
        public string TaxCat { get; set; }
        public int S4Future09 => IsCharge ? 1 : 0;

        public decimal? PPV
        {
            get
            {
                // Qty 2, Price 5.00 and receipt unit price 4.50 give 10.00 minus 9.00, which is
                // 1.00.
                var extCost = IsCharge ? Receipt.ExtCost : Round(Receipt.POUnitPrice * Qty);
                return Total - extCost;
            }
        }
        public decimal? CuryPPV
        {
            get
            {
                var curyExtCost = IsCharge ? Receipt.CuryExtCost : Round(Receipt.CuryPOUnitPrice * Qty);
                return Total - curyExtCost;
            }
        }

        public bool IsEmpty()
        {
            // Reads through the getters, so a charge line's Price and Qty are 0 with a value and
            // it never counts as empty.
            return string.IsNullOrEmpty(Description) &&
                   string.IsNullOrEmpty(AccountId) &&
                   string.IsNullOrEmpty(SubAccountId) &&
                   !Price.HasValue &&
                   !Qty.HasValue &&
                   !Total.HasValue;
        }

        public IEnumerable<DynSLVoucherTransaction> ExpandByReceipts()
        {
            var serialNumber = 1;
            // Only goods lines with a receipt number are split; the others yield just themselves.
            if (!string.IsNullOrEmpty(Receipt.RcptNbr) && !IsCharge)
            {
                var quantityToDisribute = Qty;
                // A null primary quantity makes the sum null, so the comparison is false and
                // nothing is thrown.
                var receiptQty = Receipt.RcptQty + AdditionalReceipts.Sum(r => r.RcptQty);
                if (quantityToDisribute > receiptQty)
                {
                    var message = $"Invoice line quantity cannot be greater than receipt quantity ({quantityToDisribute} vs {receiptQty}).";
                    // The hint is added when the line quantity is 1 and the receipts total 0.
                    if (quantityToDisribute == serialNumber && receiptQty == 0)
                        message += " Consider changing line type.";
                    throw new Exception(message);
                }
                // Additional receipts fill first, in order: Qty 10, primary 4, additional 3 and 5
                // yield copies of 3 and 5, then this line keeps 2.
                foreach (var receipt in AdditionalReceipts)
                {
                    // A zero share produces no copy for that receipt.
                    var qty = Math.Min(quantityToDisribute ?? 0, receipt.RcptQty ?? 0);
                    if (qty == 0)
                        continue;
                    // Shallow copy: backing fields and the AdditionalReceipts list are shared, and
                    // only Receipt and Qty are replaced.
                    var copy = (DynSLVoucherTransaction) MemberwiseClone();
                    copy.Receipt = receipt;
                    copy.Qty = qty;
                    yield return copy;
                    quantityToDisribute -= qty;
                }
                
                // When additional receipts absorb everything, the original line is dropped.
                if (quantityToDisribute == 0)
                    yield break;
                // Mutates this line, so enumerating again splits a smaller quantity.
                Qty = quantityToDisribute;
            }
            yield return this;
        }

        private decimal? Round(decimal? value)
        {
            if (!value.HasValue)
                return value;
            // Away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35; null passes through.
            return Math.Round(value.Value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
