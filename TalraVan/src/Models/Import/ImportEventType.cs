using System.Runtime.Serialization;

namespace TalraVan.Models.Import
{
	/// <summary>
	/// Тип события импорта, метки для фильтрации
	/// </summary>
	[DataContract]
	public enum ImportEventType
	{
		/// <summary>
		/// Обычное событие
		/// </summary>
		[EnumMember]
		Message = 0,
		/// <summary>
		/// Информация
		/// </summary>
		[EnumMember]
		Info = 1,
		/// <summary>
		/// Проблема, возможно является ошибкой
		/// </summary>
		[EnumMember]
		Warning = 2,
		/// <summary>
		/// Ошибка
		/// </summary>
		[EnumMember]
		Error = 3
	}
}
