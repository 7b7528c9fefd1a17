/*
 * Converts LorlerexApiClient form fields, tasks and persons into the TalraVan app models.
 * ToTalroRioTask maps each of a task's flat fields through ToFormValue, which gets the app field
 * type from ToApiClientFormFieldType and fills the one value property that matches the type. The
 * task author goes through ToTalroRioPerson. The methods share no state; missing ids or types, and
 * field types with no mapping, surface as exceptions rather than partial results.
 */
using ZenleMex.Api.Extensions;
using System;
using System.Linq;
using LorlerexApiClient;
using AppCheckmark = TalraVan.Models.LorlerexApi.Checkmark;
using AppFormField = TalraVan.Models.LorlerexApi.FormField;
using AppFormFieldType = TalraVan.Models.LorlerexApi.FormFieldType;
using AppFormValue = TalraVan.Models.LorlerexApi.FormValue;
using AppPerson = TalraVan.Models.LorlerexApi.Person;
using AppTaskWithNotes = TalraVan.Models.LorlerexApi.TaskWithNotes;
using AppTime = TalraVan.Models.LorlerexApi.Time;
using ClientFile = LorlerexApiClient.File;

namespace ZenleMex.Api
{
	public static class ApiClientHelper
	{
		/// <summary>
		/// Maps a client field type onto the app type, and some pairs collapse: DueDate and
		/// DueDateTime both become DueDate, Table and Title both become Table, Text becomes
		/// MultilineText, Step becomes Approval and Person becomes Contact.
		/// </summary>
		public static AppFormFieldType ToApiClientFormFieldType(this FormFieldType fieldType)
		{
			switch (fieldType)
			{
				case FormFieldType.Text:
					return AppFormFieldType.MultilineText;
				case FormFieldType.Money:
					return AppFormFieldType.Money;
				case FormFieldType.Number:
					return AppFormFieldType.Number;
				case FormFieldType.Date:
					return AppFormFieldType.Date;
				case FormFieldType.Time:
					return AppFormFieldType.Time;
				case FormFieldType.Checkmark:
					return AppFormFieldType.Checkmark;
				case FormFieldType.MultipleChoice:
					return AppFormFieldType.MultipleChoice;
				case FormFieldType.DueDate:
				case FormFieldType.DueDateTime:
					return AppFormFieldType.DueDate;
				case FormFieldType.Email:
					return AppFormFieldType.Email;
				case FormFieldType.Phone:
					return AppFormFieldType.Phone;
				case FormFieldType.Flag:
					return AppFormFieldType.Flag;
				case FormFieldType.Step:
					return AppFormFieldType.Approval;
				case FormFieldType.Status:
					return AppFormFieldType.Status;
				case FormFieldType.CreationDate:
					return AppFormFieldType.CreationDate;
				case FormFieldType.Note:
					return AppFormFieldType.Note;
				case FormFieldType.Catalog:
					return AppFormFieldType.Catalog;
				case FormFieldType.File:
					return AppFormFieldType.File;
				case FormFieldType.Person:
					return AppFormFieldType.Contact;
				case FormFieldType.Author:
					return AppFormFieldType.Author;
				case FormFieldType.Table:
				case FormFieldType.Title:
					return AppFormFieldType.Table;
				case FormFieldType.Project:
					return AppFormFieldType.Project;
				case FormFieldType.FormLink:
					return AppFormFieldType.FormsLink;
				default:
					// Any client type not listed above throws, and so does every ToFormValue or
					// ToTalroRioTask call that reaches it.
					throw new InvalidOperationException($"LorlerexApiClient type '{fieldType}' is not supported.");
			}
		}

		/// <summary>
		/// Requires a non-null field with both Id and Type set, otherwise throws
		/// ArgumentNullException. Field, with an empty Code, and RowId are always filled. The
		/// switch then sets only the value property for the field's type. Types with no case here
		/// (Flag, Project, Title) come back with no value set.
		/// </summary>
		public static AppFormValue ToFormValue( this FormField field )
		{

			if ( field == null )
				throw new ArgumentNullException( nameof( field ) );

			if ( !field.Id.HasValue )
				throw new ArgumentNullException( nameof( field.Id ) );

			if ( !field.Type.HasValue )
				throw new ArgumentNullException( nameof( field.Type ) );

			var formFieldValue = new AppFormValue
			{
				Field = new AppFormField
				{
					Id = field.Id.Value,
					Type = field.Type.Value.ToApiClientFormFieldType(),
					Name = field.Name,
					Code = string.Empty
				},
				RowId = field.RowId
			};
			switch ( field.Type.Value )
			{
				case FormFieldType.Text:
				case FormFieldType.Email:
					formFieldValue.Text = field.AsText();
					break;
				case FormFieldType.Number:
					// The same number goes into both Number and DecimalNumber.
					var number = field.AsNumber();
					formFieldValue.Number = number;
					formFieldValue.DecimalNumber = number;
					break;
				case FormFieldType.Money:
					formFieldValue.Decimal = field.AsMoney();
					break;
				case FormFieldType.Date:
					formFieldValue.Date = field.AsDate();
					break;
				case FormFieldType.Time:
					// Blank text leaves Time unset. Otherwise the text must split on ':' into
					// exactly two integers: "09:30" gives UtcHour 9 and UtcMinute 30, while
					// "9:30:00" has three parts and throws.
					var timeValue = field.AsText();
					if ( string.IsNullOrWhiteSpace( timeValue ) ) break;
					var timeParts = timeValue.Split( ':' );
					if ( timeParts.Length == 2 && int.TryParse( timeParts[ 0 ], out var utcHour ) && int.TryParse( timeParts[ 1 ], out var utcMinute ) )
					{
						formFieldValue.Time = new AppTime { UtcHour = utcHour, UtcMinute = utcMinute };
					}
					else
						throw new InvalidOperationException( $"Incorrect time '{timeValue}'. Should be in format 'HH:mm'." );
					break;
				case FormFieldType.CreationDate:
					formFieldValue.CreationDate = field.AsDate();
					break;
				case FormFieldType.DueDate:
					// DueDate and DueDateTime share one app type, so this flag is what keeps the
					// with-time distinction.
					formFieldValue.Field.DueWithTime = false;
					formFieldValue.DueDate = field.AsDate();
					break;
				case FormFieldType.DueDateTime:
					formFieldValue.Field.DueWithTime = true;
					formFieldValue.DueDate = field.AsDate();
					break;
				case FormFieldType.Checkmark:
					// A true checkmark maps to Selected and false maps to NotSelected.
					formFieldValue.Checkmark = field.AsCheckMark() ? AppCheckmark.Selected : AppCheckmark.NotSelected;
					break;
				case FormFieldType.Catalog:
					// A null catalog leaves all catalog properties unset. Otherwise
					// CatalogItemValues takes only the first row, and AllCatalogItemsValues keeps
					// every row.
					var catalog = field.AsCatalog();
					if ( catalog != null )
					{
						formFieldValue.CatalogHeaders = catalog.Headers.ToArray();
						formFieldValue.CatalogItemValues = catalog.Rows.FirstOrDefault();
						formFieldValue.AllCatalogItemsValues = catalog.Rows;
					}
					break;
				case FormFieldType.Person:
					// The person is attached only when both the contact and its Id are present;
					// the Author case below follows the same rule.
					var contact = field.AsContact();
					if ( contact?.Id != null )
					{
						formFieldValue.Person = new AppPerson
						{
							Id = contact.Id.Value,
							FirstName = contact.FirstName,
							LastName = contact.LastName,
							Email = contact.Email
						};
					}
					break;
				case FormFieldType.Author:
					var author = field.AsAuthor();
					if ( author?.Id != null )
					{
						formFieldValue.Person = new AppPerson
						{
							Id = author.Id.Value,
							FirstName = author.FirstName,
							LastName = author.LastName,
							Email = author.Email
						};
					}
					break;
				case FormFieldType.Phone:
					// The whole text goes into Number and the prefix is left empty.
					formFieldValue.Phone = new TalraVan.Models.LorlerexApi.Phone
					{
						Prefix = string.Empty,
						Number = field.AsText()
					};
					break;
				case FormFieldType.MultipleChoice:
					formFieldValue.ChoiceNames = field.AsChoice().ChoiceNames;
					break;
				case FormFieldType.Table:
					// Each table row becomes an app TableRow carrying only its RowId; no cell
					// values are copied here.
					formFieldValue.Rows = field.AsTable()
						.Select( x => new TalraVan.Models.LorlerexApi.TableRow { Id = x.RowId } )
						.ToArray();
					break;
				case FormFieldType.File:
					var files = field.AsFiles();
					// A null file list leaves Files null. The client Id fills both Id and
					// ExistingId, and Size is cast to int.
					formFieldValue.Files = files?.Select( ( ClientFile x ) =>
									new TalraVan.Models.LorlerexApi.Attachment
									{
										Id = x.Id,
										Name = x.Name,
										Size = (int) x.Size,
										DownloadUrl = x.Url,
										ExistingId = x.Id,
										MD5Hash = x.MD5
									} )
								.ToArray();
					break;
				case FormFieldType.Step:
					formFieldValue.ApprovalStep = field.AsStep();
					break;
				case FormFieldType.Note:
					formFieldValue.Text = field.AsText();
					break;
				case FormFieldType.Status:
					formFieldValue.Status = field.AsStatus();
					break;
				case FormFieldType.FormLink:
					// A null link result leaves TaskIds null.
					formFieldValue.TaskIds = field.AsFormLink()?.TaskIds;
					break;
			}
			return formFieldValue;

		}

		/// <summary>
		/// FormTemplateId comes from the caller's formId, not from the task. Notes is always empty,
		/// and Author is null when the task has none. Because every flat field goes through
		/// ToFormValue, one field lacking an Id or Type, or with an unmapped type, makes the whole
		/// conversion throw.
		/// </summary>
		public static AppTaskWithNotes ToTalroRioTask( this LorlerexApiClient.Task task, int formId )
		{
			var appTask = new AppTaskWithNotes
			{
				Id = task.Id,
				CreateDate = task.CreateDate,
				CloseDate = task.CloseDate,
				ModifiedDate = task.LastModifiedDate,
				FormTemplateId = formId,
				Form = task.FlatFields.Select( f => f.ToFormValue()).ToArray(),
				Author = task.Author?.ToTalroRioPerson(),
				Notes = Array.Empty<TalraVan.Models.LorlerexApi.TaskNote>(),
				CurrentStep = task.CurrentStep
			};
			return appTask;
		}

		/// <summary>
		/// Throws ArgumentNullException when the person has no Id; the other fields are copied as
		/// they are.
		/// </summary>
		public static AppPerson ToTalroRioPerson(this LorlerexApiClient.Person person)
		{
			if (!person.Id.HasValue)
				throw new ArgumentNullException(nameof(person.Id));
			return new AppPerson
			{
				Id = person.Id.Value,
				FirstName = person.FirstName,
				LastName = person.LastName,
				Email = person.Email
			};
		}
	}
}
