/*
 * Typed readers for FormField values. Each As* method compares the field's Type with the expected
 * FormFieldType and throws FieldTypeMismatchException on a mismatch. Otherwise it reads the value
 * through GetFieldValueInternal with a getter lambda typed to the concrete field class. AsDate,
 * AsDecimal and AsText switch on Type to accept several kinds. The remaining helpers find child
 * fields by code, map a choice option name to its id, read a catalog id and locate a field's
 * parent table within a FormResponse.
 */
using LorlerexApiClient;
using TalraVan.Models.LorlerexApi;
using Checkmark = LorlerexApiClient.Checkmark;
using FormField = LorlerexApiClient.FormField;
using FormFieldType = LorlerexApiClient.FormFieldType;
using Person = LorlerexApiClient.Person;
using TableRow = LorlerexApiClient.TableRow;
using ZenleMex.Api.Exceptions;

using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenleMex.Api.Extensions
{
	public static partial class FormFieldExtensions
	{
		public static Catalog AsCatalog(this FormField fieldValue)
		{
			return fieldValue.GetFieldValueInternal(FormFieldType.Catalog, (FormFieldCatalog x) => x.Value);
		}

		/// <summary>
		/// The check compares the Type property only; T names the concrete class the getter
		/// expects, and the read itself is left to the overload that takes just the getter.
		/// </summary>
		static TOut GetFieldValueInternal<T, TOut>(this FormField fieldValue, FormFieldType fieldType, Func<T, TOut> getValue)
		{
			if (fieldValue == null) throw new ArgumentNullException(nameof(fieldValue));

			if (fieldType != fieldValue.Type) FieldTypeMismatchException.ThrowForField(fieldValue, fieldType.ToString());

			return fieldValue.GetFieldValueInternal(getValue);
		}

		public static bool AsCheckMark(this FormField fieldValue)
		{
			// Gives true only for Checkmark.Checked; any other Checkmark value gives false.
			return fieldValue.GetFieldValueInternal(FormFieldType.Checkmark, (FormFieldCheckmark x) => x.Value == Checkmark.Checked);
		}

		public static MultipleChoice AsChoice(this FormField fieldValue)
		{
			return fieldValue.GetFieldValueInternal(FormFieldType.MultipleChoice, (FormFieldMultipleChoice x) => x.Value);
		}

		public static Person AsContact(this FormField fieldValue)
		{
			return fieldValue.GetFieldValueInternal(FormFieldType.Person, (FormFieldPerson x) => x.Value);
		}

		public static Person AsAuthor(this FormField fieldValue)
		{
			return fieldValue.GetFieldValueInternal(FormFieldType.Author, (FormFieldAuthor x) => x.Value);
		}

		public static DateTime? AsDate(this FormField fieldValue)
		{
			// DueDateTime values are returned unchanged, while DueDate, Date and CreateDate values
			// get their Kind forced to Utc; any other type throws a mismatch naming FormFieldDate.
			if (fieldValue == null) throw new ArgumentNullException(nameof(fieldValue));

			switch (fieldValue.Type)
			{
				case FormFieldType.DueDate:
					return fieldValue.GetFieldValueInternal((FormFieldDueDate x) => x.Value).NormalizeToUtc();
				case FormFieldType.DueDateTime:
					return fieldValue.GetFieldValueInternal((FormFieldDueDateTime x) => x.Value);
				case FormFieldType.Date:
					return fieldValue.GetFieldValueInternal((FormFieldDate x) => x.Value).NormalizeToUtc();
				case FormFieldType.CreateDate:
					return fieldValue.GetFieldValueInternal((FormFieldCreateDate x) => x.Value).NormalizeToUtc();
			}

			throw FieldTypeMismatchException.BuildForField(fieldValue, nameof(FormFieldDate));
		}

		public static File AsFile(this FormField fieldValue)
		{
			// Gives the first file, or null when the file list is null or empty.
			return fieldValue.GetFieldValueInternal(FormFieldType.File, (FormFieldFile x) => x.Value?.FirstOrDefault());
		}

		public static IEnumerable<File> AsFiles(this FormField fieldValue)
		{
			// The list is returned as stored, so it may be null.
			return fieldValue.GetFieldValueInternal(FormFieldType.File, (FormFieldFile x) => x.Value);
		}

		public static FormLink AsFormLink(this FormField fieldValue)
		{
			return fieldValue.GetFieldValueInternal(FormFieldType.FormLink, (FormFieldFormLink x) => x.Value);
		}

		public static decimal? AsMoney(this FormField fieldValue)
		{
			return fieldValue.GetFieldValueInternal(FormFieldType.Money, (FormFieldMoney x) => x.Value);
		}

		public static decimal? AsNumber(this FormField fieldValue)
		{
			return fieldValue.GetFieldValueInternal(FormFieldType.Number, (FormFieldNumber x) => x.Value);
		}

		public static decimal? AsDecimal(this FormField fieldValue)
		{
			// Accepts either a Number or a Money field, so callers need not know which of the two
			// a decimal value comes from.
			if (fieldValue == null) throw new ArgumentNullException(nameof(fieldValue));

			switch (fieldValue.Type)
			{
				case FormFieldType.Number:
					return fieldValue.GetFieldValueInternal((FormFieldNumber x) => x.Value);
				case FormFieldType.Money:
					return fieldValue.GetFieldValueInternal((FormFieldMoney x) => x.Value);
				default:
					throw FieldTypeMismatchException.BuildForField(fieldValue, "Number or Money");
			}
		}

		public static IEnumerable<TableRow> AsTable(this FormField fieldValue)
		{
			// A null table value becomes an empty sequence, so callers can enumerate without a
			// null check.
			return fieldValue.GetFieldValueInternal(FormFieldType.Table, (FormFieldTable x) => x.Value ?? Enumerable.Empty<TableRow>());
		}

		public static string AsText(this FormField fieldValue)
		{
			if (fieldValue == null) throw new ArgumentNullException(nameof(fieldValue));

			switch (fieldValue.Type)
			{
				// Checkmark and DueDate leave the switch and reach the same mismatch exception as
				// unlisted types.
				case FormFieldType.Checkmark:
				case FormFieldType.DueDate:
					break;
				case FormFieldType.MultipleChoice:
				{
					// The as-cast guards against a field whose Type says MultipleChoice but whose
					// class differs.
					var choice = fieldValue as FormFieldMultipleChoice;
					if (choice == null) throw FieldTypeMismatchException.BuildForField(fieldValue, nameof(FormFieldMultipleChoice));

					var selectedChoices = choice.Value?.ChoiceNames;
					// With names ["Red", "Blue"] this throws; with ["Red"] it returns "Red"; with
					// none or a null value it returns null.
					if (selectedChoices?.Length > 1) throw new InvalidOperationException("Cannot convert value of the choice field " + fieldValue.PrintIdentity() + " into text because it has multiple options selected: " + string.Join(", ", selectedChoices));

					return selectedChoices?.FirstOrDefault();
				}
				case FormFieldType.Phone:
					return fieldValue.GetFieldValueInternal((FormFieldPhone x) => x.Value);
				case FormFieldType.Email:
					return fieldValue.GetFieldValueInternal((FormFieldEmail x) => x.Value);
				case FormFieldType.Time:
					return fieldValue.GetFieldValueInternal((FormFieldTime x) => x.Value);
				case FormFieldType.Text:
					return fieldValue.GetFieldValueInternal((FormFieldText x) => x.Value);
				case FormFieldType.Note:
					return fieldValue.GetFieldValueInternal((FormFieldNote x) => x.Value);
			}

			throw FieldTypeMismatchException.BuildForField(fieldValue, "Convertible to string");
		}

		public static int? AsStep(this FormField fieldValue)
		{
			return fieldValue.GetFieldValueInternal(FormFieldType.Step, (FormFieldStep x) => x.Value);
		}

		public static StatusType? AsStatus(this FormField fieldValue)
		{
			return fieldValue.GetFieldValueInternal(FormFieldType.Status, (FormFieldStatus x) => ConvertStatus(x.Value));
		}

		/// <summary>
		/// A null status stays null, Done and Work map to their StatusType counterparts, and any
		/// other Status throws.
		/// </summary>
		private static StatusType? ConvertStatus(Status? status)
		{
			if (!status.HasValue)
				return null;

			switch (status)
			{
				case Status.Done:
					return StatusType.Done;
				case Status.Work:
					return StatusType.Work;
				default:
					throw new InvalidOperationException(string.Format("Incorrect task status {0}.", status));
			}
		}

		/// <summary>
		/// A non-empty Info.Columns takes precedence over Info.Fields; a null Info throws
		/// ArgumentException, and an unknown code throws FieldNotFoundException.
		/// </summary>
		public static FormField GetChildFieldByCode(this FormField fieldValue, string code)
		{
			if (fieldValue == null) throw new ArgumentNullException(nameof(fieldValue));
			if (fieldValue.Info == null) throw new ArgumentException("Expected non-null Info property.", nameof(fieldValue));

			if (fieldValue.Info.Columns?.Any() ?? false)
				return FormFieldsHelper.GetFieldByCode(fieldValue.Info.Columns, code);

			return FormFieldsHelper.GetFieldByCode(fieldValue.Info.Fields, code);
		}

		/// <summary>
		/// Matches ChoiceValue ignoring case, so "yes" finds an option named "Yes"; the first match
		/// wins and no match throws.
		/// </summary>
		public static int GetChoiceFieldOptionId(this FormField choiceField, string optionName)
		{
			if (choiceField == null) throw new ArgumentNullException(nameof(choiceField));
			if (choiceField.Info?.Options == null) throw new InvalidOperationException("Cannot get choice field options list.");

			int? id = choiceField.Info.Options.FirstOrDefault(o => string.Equals(o?.ChoiceValue, optionName, StringComparison.OrdinalIgnoreCase))?.ChoiceId;
			if (!id.HasValue) throw new InvalidOperationException(string.Format("Cannot find value '{0}' in choice field with ID '{1}'.", optionName, choiceField.Id));

			return id.Value;
		}

		public static int GetFieldCatalogId(this FormField catalogField)
		{
			if (catalogField == null) throw new ArgumentNullException(nameof(catalogField));

			if (catalogField.Info?.CatalogId != null)
				return catalogField.Info.CatalogId.Value;

			throw new InvalidOperationException(string.Format("Cannot get catalog ID for field with ID '{0}'.", catalogField.Id));
		}

		/// <summary>
		/// Gives true only when the field has a ParentId and that parent is a Table field. A
		/// ParentId missing from the form throws FieldNotFoundException through GetFieldById
		/// instead of giving false.
		/// </summary>
		public static bool TryGetParentTable(this FormField field, FormResponse form, out FormField table)
		{
			if (field == null) throw new ArgumentNullException(nameof(field));
			if (form == null) throw new ArgumentNullException(nameof(form));

			if (field.ParentId.HasValue)
			{
				var parent = form.GetFieldById(field.ParentId.Value);
				if (parent.Type == FormFieldType.Table)
				{
					table = parent;

					return true;
				}
			}

			table = null;

			return false;
		}

		/// <summary>
		/// Same layout as the mismatch message, for example "Amount" ('amt', 12). A null code
		/// argument is rendered as empty text by string.Format.
		/// </summary>
		static string PrintIdentity(this FormField field)
		{
			string code = field.Info?.Code;

			return string.Format("\"{0}\" ({1}{2})", field.Name, !string.IsNullOrEmpty(code) ? "'" + code + "', " : null, field.Id);
		}

		/// <summary>
		/// SpecifyKind relabels without converting, so 10:00 with Local kind becomes 10:00 Utc;
		/// null and values already Utc pass through.
		/// </summary>
		internal static DateTime? NormalizeToUtc(this DateTime? dateTime)
		{
			if (!dateTime.HasValue || dateTime.Value.Kind == DateTimeKind.Utc) return dateTime;

			return DateTime.SpecifyKind(dateTime.Value, DateTimeKind.Utc);
		}
    }
}
