namespace ZenleMex.ImportExport
{
	/// <summary>
	/// Lookup result for a vendor or ledger code; NotFound is the default value.
	/// </summary>
	public enum CheckStatus
	{
		NotFound,
		Active,
		Inactive
	}
}
