/*
 * Reads typed values out of a task's form values, held in dictionaries keyed by field code or
 * field id, plus one lookup over a task's form list. Each public getter looks up the entry and
 * hands it to a private converter. The converter checks the field's declared type and reads only
 * the property that type uses. An absent key or a field of the wrong type yields null, or zero for
 * the non-nullable decimal getters. The code-keyed and id-keyed variants share their converters,
 * so both always interpret a field the same way.
 */
using TalraVan.Models.LorlerexApi;
using TalraVan.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenleMex.ImportExport
{
    public static class FormValueDictionaryExtension
    {
        /// <summary>
        /// Returns null only when the code is missing. A present field of a non-numeric type, or a
        /// numeric field with no value, yields 0 through ConvertDecimalValue rather than null.
        /// </summary>
        public static decimal? DecimalFormValueByCode(this Dictionary<string, FormValue> formValues, string code)
        {
            FormValue formValue;
            return formValues.TryGetValue(code, out formValue)
                ? ConvertDecimalValue(formValue)
                : (decimal?)null;
        }

        /// <summary>
        /// The nullable overload returns null only for a missing code, so defaultValue is used only
        /// in that case; a present but empty field still gives 0.
        /// </summary>
        public static decimal DecimalFormValueByCode(this Dictionary<string, FormValue> formValues, string code, decimal defaultValue)
        {
            return formValues.DecimalFormValueByCode(code) ?? defaultValue;
        }

        public static decimal DecimalFormValueByCodeOrDefault(this Dictionary<string, FormValue> formValues, string code)
        {
            // Passing zero as the default makes a missing field and an empty field
            // indistinguishable.
            return formValues.DecimalFormValueByCode(code, decimal.Zero);
        }

        public static decimal DecimalFormValue(this TaskWithNotes task, int? fieldId)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            // The first form value whose field id equals fieldId is used; a task with no form, or
            // without that field, gives 0.
            var val = task.Form?.FirstOrDefault(m => m.Field.Id == fieldId);
            return val != null ? ConvertDecimalValue(val) : decimal.Zero;
        }

        public static decimal? DecimalFormValueById(this Dictionary<int, FormValue> formValues, int fieldId)
        {
            FormValue formValue;
            return formValues.TryGetValue(fieldId, out formValue)
                ? ConvertDecimalValue(formValue)
                : (decimal?)null;
        }

        private static decimal ConvertDecimalValue(FormValue value)
        {
            // Number fields prefer the Decimal property and fall back to Number, so Decimal null
            // with Number 5 gives 5. Money fields read only Decimal, and every other type gives 0.
            if (value.Field.Type == FormFieldType.Number)
                return value.Decimal ?? value.Number ?? decimal.Zero;
            if (value.Field.Type == FormFieldType.Money)
                return value.Decimal ?? decimal.Zero;
            return decimal.Zero;
        }

        /// <summary>
        /// Unlike ConvertDecimalValue, this gives null instead of 0 for empty numeric fields and
        /// for fields of other types, so a blank value can be told apart from a zero.
        /// </summary>
        public static decimal? NullableDecimalFormValueByCode(this Dictionary<string, FormValue> formValues, string code)
        {
            FormValue value = null;
            if (formValues.TryGetValue(code, out value))
            {
                if (value.Field.Type == FormFieldType.Number)
                    return value.Decimal ?? (value.Number == null ? (decimal?)null : value.Number.Value);
                if (value.Field.Type == FormFieldType.Money)
                    return value.Decimal == null ? (decimal?)null : value.Decimal.Value;
            }
            return null;
        }

        /// <summary>
        /// The catalog column is chosen by header name and defaults to the CompanyFile column.
        /// </summary>
        public static string CatalogFormValueByCode(this Dictionary<string, FormValue> formValues, string code, string catalogItem = "CompanyFile")
        {
            FormValue value;
            return formValues.TryGetValue(code, out value) ? ConvertCatalogValue(value, catalogItem) : null;
        }

        public static string CatalogFormValueById(this Dictionary<int, FormValue> formValues, int fieldId, string catalogItem)
        {
            FormValue value;
            return formValues.TryGetValue(fieldId, out value) ? ConvertCatalogValue(value, catalogItem) : null;
        }

        private static string ConvertCatalogValue(FormValue value, string column)
        {
            // Headers are compared ignoring case and the first matching header wins. A non-catalog
            // field, missing headers or no match gives null.
            if (value.Field.Type == FormFieldType.Catalog && value.CatalogHeaders != null)
            {
                for (int i = 0; i < value.CatalogHeaders.Length; i++)
                {
                    if (string.Compare(value.CatalogHeaders[i], column, true) == 0)
                        return value.TryGetCatalogValue(i);
                }
            }
            return null;
        }

        public static string CatalogFormValueByCode(this Dictionary<string, FormValue> formValues, string code, int columnIndex)
        {
            FormValue value = null;
            if (formValues.TryGetValue(code, out value))
            {
                if (value.Field.Type == FormFieldType.Catalog && value.CatalogHeaders != null)
                {
                    // The index is checked against the header count, so a negative or out-of-range
                    // index gives null instead of throwing.
                    if (columnIndex >= 0 && columnIndex < value.CatalogHeaders.Length)
                    {
                        return value.TryGetCatalogValue(columnIndex);
                    }
                }
            }
            return null;
        }

        public static string DateFormValueByCode(this Dictionary<string, FormValue> formValues, string code, string dateFormat)
        {
            FormValue value;
            return formValues.TryGetValue(code, out value) ? ConvertDateValue(value, dateFormat) : null;
        }

        public static string DateFormValueById(this Dictionary<int, FormValue> formValues, int fieldId, string dateFormat)
        {
            FormValue value;
            return formValues.TryGetValue(fieldId, out value) ? ConvertDateValue(value, dateFormat) : null;
        }

        /// <summary>
        /// The field type picks which date property to format. An unset date or any other type
        /// gives null, and an invalid dateFormat makes ToString throw.
        /// </summary>
        private static string ConvertDateValue(FormValue value, string dateFormat)
        {
            if (value.Field.Type == FormFieldType.DateTime)
                return value.Date.HasValue ? value.Date.Value.ToString(dateFormat) : null;
            if (value.Field.Type == FormFieldType.DueDate)
                return value.DueDate.HasValue ? value.DueDate.Value.ToString(dateFormat) : null;
            if (value.Field.Type == FormFieldType.CreationDate)
                return value.CreationDate.HasValue ? value.CreationDate.Value.ToString(dateFormat) : null;
            return null;
        }

        /// <summary>
        /// Unlike the string variants, this does not handle creation-date fields; they give null.
        /// </summary>
        public static DateTime? DateFormValueByCodeAsDate(this Dictionary<string, FormValue> formValues, string code)
        {
            FormValue value = null;
            if (formValues.TryGetValue(code, out value))
            {
                if (value.Field.Type == FormFieldType.DateTime)
                    return value.Date;
                if (value.Field.Type == FormFieldType.DueDate)
                    return value.DueDate;
            }
            return null;
        }

        public static string StringFormValueByCode(this Dictionary<string, FormValue> formValues, string code)
        {
            FormValue value;
            return formValues.TryGetValue(code, out value) ? ConvertStringValue(value) : null;
        }

        public static string StringFormValueById(this Dictionary<int, FormValue> formValues, int fieldId)
        {
            FormValue value;
            return formValues.TryGetValue(fieldId, out value) ? ConvertStringValue(value) : null;
        }

        /// <summary>
        /// Text and Like fields both carry their value in Text; other types give null.
        /// </summary>
        private static string ConvertStringValue(FormValue value)
        {
            if (value.Field.Type == FormFieldType.Text)
                return value.Text;
            if (value.Field.Type == FormFieldType.Like)
                return value.Text;
            return null;
        }

        public static bool? CheckmarkFormValueByCode(this Dictionary<string, FormValue> formValues, string code)
        {
            FormValue value;
            // Non-checkmark fields and missing codes give null; converting a checkmark field to
            // bool is left to FormHelper.CheckmarkToBool.
            if (formValues.TryGetValue(code, out value) && value.Field.Type == FormFieldType.Checkmark)
                return FormHelper.CheckmarkToBool(value);
            return null;
        }
    }
}
