using System.Runtime.Serialization;

using Newtonsoft.Json;

using TalraVan.Utils;

namespace TalraVan.Models.LorlerexApi
{
	/// <summary>
	/// The EnumMember strings give the text form; 0 and 1 are the numeric values.
	/// </summary>
	[DataContract]
	[JsonConverter(typeof(SafeEnumConverter))]
	public enum StatusType
	{
		[EnumMember(Value = "Open")]
		Open = 0,
		[EnumMember(Value = "Closed")]
		Closed = 1,
		// Other names callers use for the same values.
		Work = Open,
		Done = Closed,
	}
}
