/*
 * Lists the field kinds of a form in the Lorlerex API and reads them from JSON through
 * SafeEnumConverter. Unknown is 0, which is also the default, and each later member counts up by
 * one.
 */
using Newtonsoft.Json;

using TalraVan.Utils;

namespace TalraVan.Models.LorlerexApi
{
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
		// Other names callers use for the same values.
		MultilineText = Text,
		/// <summary>
		/// text differs from Text only by case, so a case-insensitive Enum.Parse may return either
		/// name, but both hold the same value.
		/// </summary>
		text = Text,
		Money = Decimal,
		Price = Decimal,
		Contact = Person,
		Table = Title,
		CreateDate = CreationDate,
		DueDateTime = DueDate,
		DateTime = Date,
		Status = ActivityStatus,
		Like = Note,
		CheckMark = Checkmark,
		Approval = ApprovalStep,
		Step = ApprovalStep,
		File = Files,
		MultipleChoice = RadioButton,
		FormsLink = FormLink,
	}
}
