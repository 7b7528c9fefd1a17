namespace TalraVan.Models.Import
{
	/// <summary>
	/// Picks which SAP Business One field supplies the PO number. MasterPO is 0, so it is the
	/// default.
	/// </summary>
	public enum SAPB1PONumberSource
	{
		MasterPO,
		DocNum,
		// Other names callers use for the same values.
		J_SAP_Field = MasterPO,
		J_DocEntry = DocNum,
	}
}
