// Stand-in for the eConnect serialization types (Microsoft.Dynamics.GP.eConnect.Serialization), for builds and
// tests here: the document classes the GP helper fills, field for field as Connector's GP_* mirrors; *Specified flags
// decide, as XmlSerializer does for such pairs, whether the optional element is written.
using System.Xml.Serialization;

namespace Microsoft.Dynamics.GP.eConnect.Serialization
{
    /// <summary>
    /// eConnectType here has arrays for only three document types, whereas the eConnect library's
    /// class has one for each of its document types; XmlSerializer skips elements it has no member
    /// for, so any other document in the XML is dropped silently instead of being posted.
    /// </summary>
    [XmlRoot("eConnect")]
    public class eConnectType
    {
        [XmlElement("PMTransactionType")] public PMTransactionType[] PMTransactionType { get; set; }
        [XmlElement("POPEnterMatchInvoiceType")] public POPEnterMatchInvoiceType[] POPEnterMatchInvoiceType { get; set; }
        [XmlElement("RQeConnectOutType")] public RQeConnectOutType[] RQeConnectOutType { get; set; }
    }

    public class RQeConnectOutType
    {
        public eConnectOut eConnectOut { get; set; }
    }

    public class eConnectOut
    {
        public int ACTION { get; set; }
        public string DOCTYPE { get; set; }
        public int OUTPUTTYPE { get; set; }
        public int FORLIST { get; set; }
        public int ROWCOUNT { get; set; }
    }

    public class PMTransactionType
    {
        public taPMTransactionInsert taPMTransactionInsert { get; set; }
        [XmlArrayItem("taPMDistribution")] public taPMDistribution_ItemsTaPMDistribution[] taPMDistribution_Items { get; set; }
    }

    public class POPEnterMatchInvoiceType
    {
        public taPopEnterMatchInvHdr taPopEnterMatchInvHdr { get; set; }
        [XmlArrayItem("taPopEnterMatchInvLine")] public taPopEnterMatchInvLine_ItemsTaPopEnterMatchInvLine[] taPopEnterMatchInvLine_Items { get; set; }
        [XmlArrayItem("taPopDistribution")] public taPopDistribution_ItemsTaPopDistribution[] taPopDistribution_Items { get; set; }
        [XmlArrayItem("taPopRcptLineTaxInsert")] public taPopRcptLineTaxInsert_ItemsTaPopRcptLineTaxInsert[] taPopRcptLineTaxInsert_Items { get; set; }
    }

    public class taPMTransactionInsert
    {
        public string CURNCYID { get; set; }
        public string Tax_Date { get; set; }
        [XmlIgnore] public bool PRCTDISCSpecified { get; set; }
        public decimal PRCTDISC { get; set; }
        public string MSCSCHID { get; set; }
        public string FRTSCHID { get; set; }
        public string PCHSCHID { get; set; }
        public decimal XCHGRATE { get; set; }
        public string PTDUSRID { get; set; }
        public string MDFUSRID { get; set; }
        public decimal APDSTKAM { get; set; }
        public decimal DISTKNAM { get; set; }
        [XmlIgnore] public bool DISAMTAVSpecified { get; set; }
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
        [XmlIgnore] public bool DSCDLRAMSpecified { get; set; }
        public decimal DSCDLRAM { get; set; }
        public string DUEDATE { get; set; }
        public string TAXSCHID { get; set; }
        public string PYMTRMID { get; set; }
        public string VADDCDPR { get; set; }
        public decimal PRCHAMNT { get; set; }
        public string VADCDTRO { get; set; }
        public string DOCDATE { get; set; }
        public decimal DOCAMNT { get; set; }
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

    public class taPMDistribution_ItemsTaPMDistribution
    {
        public string USRDEFND3 { get; set; }
        public string USRDEFND2 { get; set; }
        public string USRDEFND1 { get; set; }
        public short RequesterTrx { get; set; }
        public decimal CRDTAMNT { get; set; }
        public decimal DEBITAMT { get; set; }
        public string USRDEFND4 { get; set; }
        public string ACTNUMST { get; set; }
        public string DistRef { get; set; }
        public short DISTTYPE { get; set; }
        public int DSTSQNUM { get; set; }
        public string VENDORID { get; set; }
        public string VCHRNMBR { get; set; }
        public short DOCTYPE { get; set; }
        public int ACTINDX { get; set; }
        public string USRDEFND5 { get; set; }
    }

    public class taPopEnterMatchInvHdr
    {
        public short USINGHEADERLEVELTAXES { get; set; }
        public string CURNCYID { get; set; }
        public decimal XCHGRATE { get; set; }
        public string RATETPID { get; set; }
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
        public string POPRCTNM { get; set; }
        public string VNDDOCNM { get; set; }
        public string receiptdate { get; set; }
        public string BACHNUMB { get; set; }
        public string VENDORID { get; set; }
        public string VENDNAME { get; set; }
        public decimal SUBTOTAL { get; set; }
        public decimal TRDISAMT { get; set; }
        public decimal FRTAMNT { get; set; }
        public decimal MISCAMNT { get; set; }
        public decimal TAXAMNT { get; set; }
        public decimal TEN99AMNT { get; set; }
        public string PYMTRMID { get; set; }
        public decimal DSCPCTAM { get; set; }
        [XmlIgnore] public bool DSCPCTAMSpecified { get; set; }
        public decimal DSCDLRAM { get; set; }
        [XmlIgnore] public bool DSCDLRAMSpecified { get; set; }
        public decimal DISAVAMT { get; set; }
        [XmlIgnore] public bool DISAVAMTSpecified { get; set; }
        public string USER2ENT { get; set; }
        public string TIME1 { get; set; }
        public int AUTOCOST { get; set; }
        public string TAXSCHID { get; set; }
        public short Purchase_Freight_Taxable { get; set; }
        public short Purchase_Misc_Taxable { get; set; }
        public string MSCSCHID { get; set; }
        public string USRDEFND5 { get; set; }
    }

    public class taPopEnterMatchInvLine_ItemsTaPopEnterMatchInvLine
    {
        public string Purchase_Item_Tax_Schedu { get; set; }
        public string Purchase_Site_Tax_Schedu { get; set; }
        public decimal TAXAMNT { get; set; }
        public short RequesterTrx { get; set; }
        public int POLNENUM { get; set; }
        public short AutoInvoice { get; set; }
        public short Purchase_IV_Item_Taxable { get; set; }
        public string CURNCYID { get; set; }
        public string ProjNum { get; set; }
        public string CostCatID { get; set; }
        public short TrackedDropShipped { get; set; }
        public string USRDEFND1 { get; set; }
        public string USRDEFND2 { get; set; }
        public string USRDEFND3 { get; set; }
        public short LandedCost { get; set; }
        public int AUTOCOST { get; set; }
        public short NONINVEN { get; set; }
        public decimal EXTDCOST { get; set; }
        public string POPRCTNM { get; set; }
        public string POPMtchShpRcpt { get; set; }
        public int ShipRCPTLNNM { get; set; }
        public string PONUMBER { get; set; }
        public decimal QTYINVCD { get; set; }
        public short Revalue_Inventory { get; set; }
        [XmlIgnore] public bool Revalue_InventorySpecified { get; set; }
        public string ITEMNMBR { get; set; }
        public string VENDORID { get; set; }
        public int RCPTLNNM { get; set; }
        public string VNDITNUM { get; set; }
        public string VNDITDSC { get; set; }
        public string VarianceAccount { get; set; }
        public string UOFM { get; set; }
        public decimal UNITCOST { get; set; }
        public string USRDEFND4 { get; set; }
        public string USRDEFND5 { get; set; }
    }

    public class taPopDistribution_ItemsTaPopDistribution
    {
        public string USRDEFND3 { get; set; }
        public string USRDEFND2 { get; set; }
        public string USRDEFND1 { get; set; }
        public short RequesterTrx { get; set; }
        public string VENDORID { get; set; }
        public short DISTTYPE { get; set; }
        public string USRDEFND4 { get; set; }
        public string DistRef { get; set; }
        public decimal CRDTAMNT { get; set; }
        public string ACTNUMST { get; set; }
        public int ACTINDX { get; set; }
        public int SEQNUMBR { get; set; }
        public string POPRCTNM { get; set; }
        public short POPTYPE { get; set; }
        public decimal DEBITAMT { get; set; }
        public string USRDEFND5 { get; set; }
    }

    public class taPopRcptLineTaxInsert_ItemsTaPopRcptLineTaxInsert
    {
        public string USRDEFND3 { get; set; }
        public string USRDEFND2 { get; set; }
        public string USRDEFND1 { get; set; }
        public short RequesterTrx { get; set; }
        public decimal MSCTXAMT { get; set; }
        public decimal FRTTXAMT { get; set; }
        public int RCPTLNNM { get; set; }
        public string USRDEFND4 { get; set; }
        public decimal TOTPURCH { get; set; }
        public decimal TAXAMNT { get; set; }
        public string ACTNUMST { get; set; }
        public int ACTINDX { get; set; }
        public short TAXTYPE { get; set; }
        public string TAXDTLID { get; set; }
        public string POPRCTNM { get; set; }
        public string VENDORID { get; set; }
        public decimal TAXPURCH { get; set; }
        public string USRDEFND5 { get; set; }
    }

}
