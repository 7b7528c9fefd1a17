/*
 * Plain property bag for one item's tax jurisdiction, condition and account keys, and its decimal
 * tax amount, base and rate, with no validation.
 */
namespace SAPConnector
{
    class SAPTaxResult
    {
        public string ItemNo { get; set; }
        public string TaxJurisdiction { get; set; }
        public string TaxJurisdictionDeep { get; set; }
        public string COND_KEY { get; set; }
        public string ACCT_KEY { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TaxBase { get; set; }
        public decimal TaxRate { get; set; }
    }
}
