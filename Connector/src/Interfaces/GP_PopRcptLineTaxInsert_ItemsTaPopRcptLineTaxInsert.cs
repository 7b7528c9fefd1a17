/*
 * Holds one tax record for the document's tax-insert list as plain settable properties. It shares
 * RCPTLNNM, POPRCTNM and VENDORID with the line type, but nothing here checks that those values
 * agree.
 */
namespace Connector.Interfaces
{
    public class GP_PopRcptLineTaxInsert_ItemsTaPopRcptLineTaxInsert
    {
        public string USRDEFND3 { get; set; }
        public string USRDEFND2 { get; set; }
        public string USRDEFND1 { get; set; }
        public short RequesterTrx { get; set; }
        public decimal MSCTXAMT { get; set; }
        public decimal FRTTXAMT { get; set; }
        public int RCPTLNNM { get; set; }
        public string USRDEFND4 { get; set; }
        /// <summary>
        /// TOTPURCH, TAXPURCH and TAXAMNT are stored separately, and none is calculated from the
        /// others.
        /// </summary>
        public decimal TOTPURCH { get; set; }
        public decimal TAXAMNT { get; set; }
        public string ACTNUMST { get; set; }
        /// <summary>
        /// ACTINDX and ACTNUMST are independent; neither is filled from the other here.
        /// </summary>
        public int ACTINDX { get; set; }
        public short TAXTYPE { get; set; }
        public string TAXDTLID { get; set; }
        public string POPRCTNM { get; set; }
        public string VENDORID { get; set; }
        public decimal TAXPURCH { get; set; }
        public string USRDEFND5 { get; set; }
    }
}
