namespace TalraVan.Models.Import
{
	/// <summary>
	/// None is 0, which is the default before any sync has reported a result.
	/// </summary>
	public enum SyncResultStatus
	{
		None,
		Success,
		Failed,
		Crashed,
		// Other names callers use for the same values. A run with some failed lines counts as failed.
		Ok = Success,
		Error = Failed,
		Warning = Failed,
	}
}
