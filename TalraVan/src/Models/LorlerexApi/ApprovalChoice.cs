using Newtonsoft.Json;

using TalraVan.Utils;

namespace TalraVan.Models.LorlerexApi
{
	/// <summary>
	/// Waiting is 0, so an unset choice reads as Waiting.
	/// </summary>
	[JsonConverter(typeof(SafeEnumConverter))]
	public enum ApprovalChoice
	{
		Waiting,
		Approved,
		Rejected,
		Revoked,
		Acknowledged,
		// Other names callers use for the same values.
		Abstained = Waiting,
		ApprovedWithCorrection = Approved,
	}
}
