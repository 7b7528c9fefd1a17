using System.Runtime.Serialization;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace TalraVan.Models.Import
{
	/// <summary>
	/// Numbered implicitly from 0 in the same order as ExportRuleRelator, except that 0 here is
	/// True rather than Null.
	/// </summary>
	[DataContract]
	public enum ImportRuleRelator
	{
		[EnumMember]
		True = 0,
		[EnumMember]
		Equals,
		[EnumMember]
		EqualsLower,
		[EnumMember]
		NotNull,
		// Other names callers use for the same values.
		Any = True,
		Equal = Equals,
	}
}
