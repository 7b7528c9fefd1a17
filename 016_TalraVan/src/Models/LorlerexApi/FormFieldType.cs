using Newtonsoft.Json;

using TalraVan.Utils;

namespace TalraVan.Models.LorlerexApi
{
	/// <summary>
	/// Unknown = 0 is the default, and the other members take consecutive values by position. The
	/// integers differ from the ColumnType numbers, even for members with the same name such as
	/// Time or Phone.
	/// </summary>
	[JsonConverter(typeof(SafeEnumConverter))]
	public enum FormFieldType
	{
		Unknown = 0,
		Text,
		Flag,
		Number,
		Decimal,
		Project,
		Person,
		Date,
		Title,
		CreationDate,
		DueDate,
		ActivityStatus,
		ApprovalDate,
		ApprovalPerson,
		Author,
		Assignee,
		Time,
		Note,
		Checkmark,
		Phone,
		ApprovalStep,
		Files,
		FileUrls,
		Catalog,
		Email,
		ExternalFormAuthor,
		Divider,
		RadioButton,
		FormLink,
	}
}
