/*
 * Holds one distribution record for the distribution list in GP_POPEnterMatchInvoiceType. It has
 * only settable properties, with no defaults or checks, so strings start null and numbers start at
 * zero.
 */
namespace Connector.Interfaces
{
    public class GP_PopDistribution_ItemsTaPopDistribution
    {
        public string USRDEFND3 { get; set; }
        public string USRDEFND2 { get; set; }
        public string USRDEFND1 { get; set; }
        public short RequesterTrx { get; set; }
        public string VENDORID { get; set; }
        public short DISTTYPE { get; set; }
        public string USRDEFND4 { get; set; }
        public string DistRef { get; set; }
        /// <summary>
        /// Credit and debit are two separate decimals, both zero until set. Neither is derived from
        /// the other.
        /// </summary>
        public decimal CRDTAMNT { get; set; }
        public string ACTNUMST { get; set; }
        /// <summary>
        /// ACTINDX and ACTNUMST are independent properties; nothing here fills one from the other.
        /// </summary>
        public int ACTINDX { get; set; }
        public int SEQNUMBR { get; set; }
        public string POPRCTNM { get; set; }
        public short POPTYPE { get; set; }
        public decimal DEBITAMT { get; set; }
        public string USRDEFND5 { get; set; }
    }
}
