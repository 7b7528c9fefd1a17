using System.Runtime.Serialization;

namespace TalraVan.Models.Import
{
	/// <summary>
	/// Тип колонки (портала)
	/// </summary>
	[DataContract]
	public enum ColumnType
	{
		/// <summary>
		/// Текст
		/// </summary>
		[EnumMember]
		String = 0,
		/// <summary>
		/// Число
		/// </summary>
		[EnumMember]
		Number = 1,
		/// <summary>
		/// Число из даты
		/// </summary>
		[EnumMember]
		DateNumber = 2,
		/// <summary>
		/// Файл
		/// </summary>
		[EnumMember]
		File = 3,
		/// <summary>
		/// Деньги
		/// </summary>
		[EnumMember]
		Money = 4,
		/// <summary>
		/// Дата
		/// </summary>
		[EnumMember]
		Date = 5,
		/// <summary>
		/// Дата YYYY-MM-DD
		/// </summary>
		[EnumMember]
		DateYMD = 6,
		/// <summary>
		/// Константа
		/// </summary>
		[EnumMember]
		Const = 7,
		/// <summary>
		/// Справочник
		/// </summary>
		[EnumMember]
		Catalog = 9,
		/// <summary>
		/// Проект
		/// </summary>
		[EnumMember]
		Project = 10,
		/// <summary>
		/// Дата плановая
		/// </summary>
		[EnumMember]
		DueDate = 11,
		/// <summary>
		/// Авто
		/// </summary>
		[EnumMember]
		Auto = 12,
		/// <summary>
		/// Дата MM/DD/YY
		/// </summary>
		[EnumMember]
		DateMMDDYY = 14,
		/// <summary>
		/// Дата согласования
		/// </summary>
		[EnumMember]
		ApprDate = 15,
		/// <summary>
		/// Дата согласования MM/DD/YY
		/// </summary>
		[EnumMember]
		ApprDateMDY = 17,
		/// <summary>
		/// Не поддерживается
		/// </summary>
		[EnumMember]
		UnSupported = 18,
		/// <summary>
		/// Лицо согласования
		/// </summary>
		[EnumMember]
		ApprPerson = 19,
		/// <summary>
		/// ID задачи
		/// </summary>
		[EnumMember]
		TaskId = 20,
		/// <summary>
		/// Флажок хранит "Да" или пустую строку
		/// </summary>
		[EnumMember]
		YesNo = 21,
		/// <summary>
		/// Stored as 22. Every member has a fixed number and 8, 13, 16 and 24 are unused, so
		/// renumbering or reusing a gap would change how saved column settings read back.
		/// </summary>
		[EnumMember]
		Flag = 22,
		/// <summary>
		/// Дата в формате пользователя (MM/DD/YYYY)
		/// </summary>
		[EnumMember]
		DateMMDDYYYY = 23,
		/// <summary>
		/// Имя задачи
		/// </summary>
		[EnumMember]
		HeaderName = 25,
		/// <summary>
		/// РадиоБаттон
		/// </summary>
		[EnumMember]
		RadioButton = 26,
		/// <summary>
		/// Пользователь
		/// </summary>
		[EnumMember]
		UserId = 27,
		/// <summary>
		/// Ссылка на другую форму/процесс
		/// </summary>
		[EnumMember]
		FormLink = 28,
		/// <summary>
		/// Дата время
		/// </summary>
		[EnumMember]
		DateTimeNow = 29,
		/// <summary>
		/// Форматированная дата в формате *
		/// </summary>
		[EnumMember]
		DatePart = 30,
		/// <summary>
		/// Дата сегодня
		/// </summary>
		[EnumMember]
		DateTimeToday = 31,
		/// <summary>
		/// Fixed at 32. New members should take a fresh number above 35 rather than fill a gap.
		/// </summary>
		[EnumMember]
		OrdinalNumber = 32,
		/// <summary>
		/// Справочик, 0 заменяется на пустое значение
		/// </summary>
		[EnumMember]
		ReplaceZeroWithBlankForCatalog = 33,
		/// <summary>
		/// Время
		/// </summary>
		[EnumMember]
		Time = 34,
		/// <summary>
		/// Телефон
		/// </summary>
		[EnumMember]
		Phone = 35,
		// Other names callers use for the same values (they are not data contract members, so stored numbers and names read back unchanged).
		Text = String,
		STRING = String,
		NUMBER = Number,
		yyyyMMdd = DateNumber,
		Created = DateNumber,
		AttachedFile = File,
		Attachment = File,
		CURRENCY = Money,
		DDMMYYYY = Date,
		DateTime = Date,
		YYMMDD = DateYMD,
		DateTimeYMD = DateYMD,
		Calculated = DateYMD,
		ReadOnly = Const,
		Sum = Const,
		LongText = Catalog,
		yyyymmdd = DueDate,
		Scheduling = DueDate,
		Spreadsheet = Auto,
		MMddyy = DateMMDDYY,
		DateTimeMDY = DateMMDDYY,
		DueDateMonthFirst = DateMMDDYY,
		Duration = DateMMDDYY,
		ddmmyyyyHHmm = ApprDate,
		ApprDateDateFirst = ApprDate,
		mmddyyhhmm = ApprDateMDY,
		ApprDateMonthFirst = ApprDateMDY,
		Unsupported = UnSupported,
		UnsupportedType = UnSupported,
		Binary = UnSupported,
		None = UnSupported,
		OwnerName = ApprPerson,
		CommunicationEvent = TaskId,
		Checkbox = YesNo,
		ApprovalMark = YesNo,
		Checkmark = YesNo,
		Seal = Flag,
		MMddyyyy = DateMMDDYYYY,
		DueDateTime = DateMMDDYYYY,
		DueForDate = DateMMDDYYYY,
		FormName = HeaderName,
		Radiogroup = RadioButton,
		Role = RadioButton,
		Like = RadioButton,
		Author = UserId,
		Employee = UserId,
		LorlerexTaskReference = FormLink,
		TaskIdentifier = FormLink,
		TodayDate = DateTimeNow,
		yyyymmdd1 = DatePart,
		TodayDateNoTime = DateTimeToday,
		LineNumber = OrdinalNumber,
		CatalogHash = ReplaceZeroWithBlankForCatalog,
		TimeOnly = Time,
		Location = Phone,
	}
}
