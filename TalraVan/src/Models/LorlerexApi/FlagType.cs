using System.Runtime.Serialization;

using Newtonsoft.Json;

using TalraVan.Utils;

namespace TalraVan.Models.LorlerexApi
{
	/// <summary>
	/// Has the same Checked and Unchecked values as Checkmark, plus None = 0 for the unset state.
	/// </summary>
	[DataContract]
	[JsonConverter(typeof(SafeEnumConverter))]
	public enum FlagType
	{
		[EnumMember(Value = "None")]
		None = 0,

		[EnumMember(Value = "Checked")]
		Checked = 1,

		[EnumMember(Value = "Unchecked")]
		Unchecked = 2,
		// Other names callers use for the same values.
		Star = Checked,
	}
}
