/*
 * Holds one invoice line for the document's line list as plain settable properties. It repeats
 * POPRCTNM and VENDORID from the header and carries the PONUMBER, RCPTLNNM and ShipRCPTLNNM
 * references without checking them.
 */
namespace Connector.Interfaces
{
    public class GP_PopEnterMatchInvLine_ItemsTaPopEnterMatchInvLine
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
        /// <summary>
        /// EXTDCOST is stored, not derived: nothing here computes it from QTYINVCD and UNITCOST. A
        /// caller that sets quantity 3 and unit cost 2.50 still gets EXTDCOST 0 unless it also sets
        /// 7.50.
        /// </summary>
        public decimal EXTDCOST { get; set; }
        public string POPRCTNM { get; set; }
        public string POPMtchShpRcpt { get; set; }
        public int ShipRCPTLNNM { get; set; }
        public string PONUMBER { get; set; }
        public decimal QTYINVCD { get; set; }
        /// <summary>
        /// Revalue_Inventory has its own Specified flag, which stays false unless it is set
        /// explicitly.
        /// </summary>
        public short Revalue_Inventory { get; set; }
        public bool Revalue_InventorySpecified { get; set; }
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
}
