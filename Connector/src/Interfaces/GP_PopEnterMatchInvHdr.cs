/*
 * Holds the header of the invoice document in GP_POPEnterMatchInvoiceType as settable properties
 * with no logic. Amounts are decimals and codes are shorts. Every date, receiptdate included, is
 * kept as a string that nothing here parses or validates.
 */
namespace Connector.Interfaces
{
    public class GP_PopEnterMatchInvHdr
    {
        public short USINGHEADERLEVELTAXES { get; set; }
        public string CURNCYID { get; set; }
        public decimal XCHGRATE { get; set; }
        public string RATETPID { get; set; }
        /// <summary>
        /// EXPNDATE, EXCHDATE, DUEDATE and DISCDATE are plain strings, so this type enforces no
        /// date format and accepts empty or null values.
        /// </summary>
        public string EXPNDATE { get; set; }
        public string EXCHDATE { get; set; }
        public string EXGTBDSC { get; set; }
        public string EXTBLSRC { get; set; }
        public short RATEEXPR { get; set; }
        public short DYSTINCR { get; set; }
        public decimal RATEVARC { get; set; }
        public short TRXDTDEF { get; set; }
        public short RTCLCMTD { get; set; }
        public short PRVDSLMT { get; set; }
        public short DATELMTS { get; set; }
        public string DUEDATE { get; set; }
        public string DISCDATE { get; set; }
        public string NOTETEXT { get; set; }
        public short RequesterTrx { get; set; }
        public short CREATEDIST { get; set; }
        public decimal BackoutTradeDiscTax { get; set; }
        public string VADCDTRO { get; set; }
        public string USRDEFND1 { get; set; }
        public string USRDEFND2 { get; set; }
        public string USRDEFND3 { get; set; }
        public decimal MSCTXAMT { get; set; }
        public string USRDEFND4 { get; set; }
        public decimal FRTTXAMT { get; set; }
        public string FRTSCHID { get; set; }
        /// <summary>
        /// POPRCTNM and VENDORID recur on the line, distribution and tax records. No code here
        /// keeps those copies equal to the header's values.
        /// </summary>
        public string POPRCTNM { get; set; }
        public string VNDDOCNM { get; set; }
        public string receiptdate { get; set; }
        public string BACHNUMB { get; set; }
        public string VENDORID { get; set; }
        public string VENDNAME { get; set; }
        /// <summary>
        /// SUBTOTAL, TRDISAMT, FRTAMNT, MISCAMNT, TAXAMNT and TEN99AMNT are set independently. No
        /// total is computed here or compared with the line amounts, so a header with SUBTOTAL 0
        /// and lines worth 100 is accepted as it stands.
        /// </summary>
        public decimal SUBTOTAL { get; set; }
        public decimal TRDISAMT { get; set; }
        public decimal FRTAMNT { get; set; }
        public decimal MISCAMNT { get; set; }
        public decimal TAXAMNT { get; set; }
        public decimal TEN99AMNT { get; set; }
        public string PYMTRMID { get; set; }
        /// <summary>
        /// DSCPCTAM, DSCDLRAM and DISAVAMT each have a paired Specified bool. Setting an amount
        /// does not change its flag, which stays false unless it is set on its own.
        /// </summary>
        public decimal DSCPCTAM { get; set; }
        public bool DSCPCTAMSpecified { get; set; }
        public decimal DSCDLRAM { get; set; }
        public bool DSCDLRAMSpecified { get; set; }
        public decimal DISAVAMT { get; set; }
        public bool DISAVAMTSpecified { get; set; }
        public string USER2ENT { get; set; }
        public string TIME1 { get; set; }
        /// <summary>
        /// AUTOCOST is an int here, as it is on the line type.
        /// </summary>
        public int AUTOCOST { get; set; }
        public string TAXSCHID { get; set; }
        public short Purchase_Freight_Taxable { get; set; }
        public short Purchase_Misc_Taxable { get; set; }
        public string MSCSCHID { get; set; }
        public string USRDEFND5 { get; set; }
    }
}
