using Newtonsoft.Json;

using TalraVan.Utils;

namespace TalraVan.Models.LorlerexApi
{
	/// <summary>
	/// Read through SafeEnumConverter. Values follow member order starting at None = 0.
	/// </summary>
	[JsonConverter(typeof(SafeEnumConverter))]
	public enum ActivityAction
	{
		None,
		Complete,
		MarkAsDuplicate,
		MarkAsIrrelevant,
		Reopen,
		// Other names callers use for the same values.
		CloseTask = Complete,
	}
}
