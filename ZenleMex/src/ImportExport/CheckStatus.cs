namespace ZenleMex.ImportExport
{
	/// <summary>
	/// Lookup result for a vendor or ledger code; NotFound is the default value.
	/// </summary>
	public enum CheckStatus
	{
		NotFound,
		Active,
		Inactive,
		// Other names callers use for the same values.
		Found = Active,
		NotActive = Inactive
	}
}
