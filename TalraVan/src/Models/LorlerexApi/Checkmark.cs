using System.Runtime.Serialization;

using Newtonsoft.Json;

using TalraVan.Utils;

namespace TalraVan.Models.LorlerexApi
{
	/// <summary>
	/// There is no member for 0. An uninitialised Checkmark holds 0, which matches no named value.
	/// </summary>
	[DataContract]
	[JsonConverter(typeof(SafeEnumConverter))]
	public enum Checkmark
	{
		[EnumMember(Value = "Checked")]
		Checked = 1,

		[EnumMember(Value = "Unchecked")]
		Unchecked = 2,
		// Other names callers use for the same values.
		check = Checked,
		Selected = Checked,
		NotSelected = Unchecked,
	}
}
