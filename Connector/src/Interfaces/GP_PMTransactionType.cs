/*
 * Holds one payables transaction as plain data: a GP_PMTransactionType pairs a single
 * GP_PMTransactionInsert header with a list of distribution items. Both classes are partial and
 * hold no logic apart from the constructor. The constructor starts the distribution list empty and
 * leaves the header null.
 */
namespace Connector.Interfaces
{
    using System.Collections.Generic;

    public partial class GP_PMTransactionType
    {

        #region Class Members

        public GP_PMTransactionType()
        {
            // Starting the list empty lets callers add items right away without a null check.
            // Because the setter is public, the list can still be swapped out or set to null
            // later.
            this.PMDistribution_Items = new List<GP_PMDistribution_ItemsTaPMDistribution>();
        }

        #endregion

        #region Class Properties

        /// <summary>
        /// Not set by the constructor, so this stays null until a caller assigns a header.
        /// </summary>
        public GP_PMTransactionInsert PMTransactionInsert { get; set; }

        public List<GP_PMDistribution_ItemsTaPMDistribution> PMDistribution_Items { get; set; }

        #endregion
    }

    /// <summary>
    /// Invoice Object:: When adding a new voucher this object needs to be populated
    /// </summary>
    public partial class GP_PMTransactionInsert
    {
        /// <summary>
        /// Every field is an auto-property with its type's default until assigned: strings null,
        /// decimals 0, shorts 0 and bools false. A header built with only a few fields set carries
        /// these defaults in all the others.
        /// </summary>
        public string CURNCYID  { get; set; }

        /// <summary>
        /// Dates in this class are kept as strings, and nothing here checks their format.
        /// </summary>
        public string Tax_Date { get; set; }

        /// <summary>
        /// This flag is set independently of PRCTDISC, and no code in this class ties the two
        /// together.
        /// </summary>
        public bool PRCTDISCSpecified { get; set; }

        public decimal PRCTDISC { get; set; }

        public string MSCSCHID { get; set; }

        public string FRTSCHID { get; set; }

        public string PCHSCHID { get; set; }

        public decimal XCHGRATE { get; set; }

        public string PTDUSRID { get; set; }

        public string MDFUSRID { get; set; }

        public decimal APDSTKAM { get; set; }

        public decimal DISTKNAM { get; set; }

        /// <summary>
        /// This flag is paired by name with DISAMTAV but is stored separately from it.
        /// </summary>
        public bool DISAMTAVSpecified { get; set; }

        public decimal DISAMTAV { get; set; }

        public string SHIPMTHD { get; set; }

        public string PORDNMBR { get; set; }

        public string POSTEDDT { get; set; }

        public decimal MSCCHAMT { get; set; }

        public string RATETPID { get; set; }

        public string EXCHDATE { get; set; }

        public string USRDEFND3 { get; set; }

        public string USRDEFND2 { get; set; }

        public string USRDEFND1 { get; set; }

        public short RequesterTrx { get; set; }

        public short CREATEDIST { get; set; }

        public string BatchCHEKBKID { get; set; }

        public string TIME1 { get; set; }

        public string EXPNDATE { get; set; }

        public short DATELMTS { get; set; }

        public short RTCLCMTD { get; set; }

        public short TRXDTDEF { get; set; }

        public decimal RATEVARC { get; set; }

        public short DYSTINCR { get; set; }

        public short RATEEXPR { get; set; }

        public string EXTBLSRC { get; set; }

        public string EXGTBDSC { get; set; }

        public short PRVDSLMT { get; set; }

        public string USRDEFND4 { get; set; }

        public decimal TEN99AMNT { get; set; }

        public decimal TAXAMNT { get; set; }

        public string DISCDATE { get; set; }

        /// <summary>
        /// This flag is paired by name with DSCDLRAM, and its default is false.
        /// </summary>
        public bool DSCDLRAMSpecified { get; set; }

        public decimal DSCDLRAM { get; set; }

        public string DUEDATE { get; set; }

        public string TAXSCHID { get; set; }

        public string PYMTRMID { get; set; }

        public string VADDCDPR { get; set; }

        public decimal PRCHAMNT { get; set; }

        public string VADCDTRO { get; set; }

        public string DOCDATE { get; set; }

        public decimal DOCAMNT { get; set; }

        /// <summary>
        /// A short with no range check here, so any value from -32768 to 32767 is accepted.
        /// </summary>
        public short DOCTYPE { get; set; }

        public string DOCNUMBR { get; set; }

        public string VENDORID { get; set; }

        public string VCHNUMWK { get; set; }

        public string BACHNUMB { get; set; }

        public string PSTGDATE { get; set; }

        public decimal FRTAMNT { get; set; }

        public decimal CHRGAMNT { get; set; }

        public string CAMCBKID { get; set; }

        public decimal TRDISAMT { get; set; }

        public string TRXDSCRN { get; set; }

        public string CHEKBKID { get; set; }

        public string CRCARDDT { get; set; }

        public string CCRCTNUM { get; set; }

        public string CARDNAME { get; set; }

        public string CHEKNMBR { get; set; }

        public decimal CASHAMNT { get; set; }

        public string CCAMPYNM { get; set; }

        public string CAMPYNBR { get; set; }

        public string CHEKDATE { get; set; }

        public string CHAMCBID { get; set; }

        public decimal CHEKAMNT { get; set; }

        public string CAMPMTNM { get; set; }

        public string CAMTDATE { get; set; }

        public string CDOCNMBR { get; set; }

        public decimal CRCRDAMT { get; set; }

        public string USRDEFND5 { get; set; }
    }
}
