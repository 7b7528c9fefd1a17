namespace TalraVan.Models.Import
{
	/// <summary>
	/// Picks which SAP Business One field supplies the PO number. MasterPO is 0, so it is the
	/// default.
	/// </summary>
	public enum SAPB1PONumberSource
	{
		MasterPO,
		DocNum
	}
}
