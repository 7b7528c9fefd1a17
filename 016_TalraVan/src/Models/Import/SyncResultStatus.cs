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
		Crashed
	}
}
