using System.Runtime.Serialization;

using Newtonsoft.Json;

namespace TalraVan.Models.Import
{
	/// <summary>
	/// Тип сравнения параметров Условия выгрузки задания
	/// </summary>
	[DataContract]
	public enum ExportRuleRelator
	{
		/// <summary>
		/// Пустое значение
		/// </summary>
		[EnumMember]
		Null = 0,
		/// <summary>
		/// Сравнение с учетом регистра
		/// </summary>
		[EnumMember]
		Equals,
		/// <summary>
		/// Сравнение без учета регистра
		/// </summary>
		[EnumMember]
		EqualsLower,
		/// <summary>
		/// Не пустое значение
		/// </summary>
		[EnumMember]
		NotNull,
		// Other names callers use for the same values; Any is used for a null condition value, which only an empty value matches.
		Any = Null,
		Equal = Equals,
	}
}
