/*
 * Compares a value read from an import source row with the matching value in a task form, choosing
 * the comparison from the column map's type. It also supplies the helpers those comparisons need.
 * IsEqualFieldValue first locates the form value for the map and returns false when there is none.
 * It then dispatches to a text, tolerance-based numeric, date, file, catalog, person, checkmark,
 * phone or task-id check. The file check hashes the local file with MD5 and renders the hash as
 * uppercase hex to compare it with the attachment's stored hash. GetCheckmarkValue and
 * GetPhoneValue convert raw source values into the form's own value types.
 */
using TalraVan.Extensions;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using System;
using System.IO;
using System.Linq;
using TalraVan.Models;

namespace ZenleMex.ImportExport
{
    static class FieldValueExt
    {
        /// <summary>
        /// fieldValue must already have the CLR type that its case expects, otherwise the cast
        /// throws: a boxed decimal for Number and Money, a nullable DateTime for the date-like
        /// types, a string for File, LongText and TaskIdentifier, and a nullable int for Employee.
        /// Any ColumnType without a case throws InvalidOperationException.
        /// </summary>
        public static bool IsEqualFieldValue(this ColumnMap map, object fieldValue, FormValue[] form, int? rowId = null, decimal eps = 0.01m)
        {
            var formValue = map.FindFieldForThisMap(form, rowId);
            if (formValue == null)
                return false;

            switch (map.Type)
            {
                case ColumnType.String:
                    return formValue.Text?.Trim() == (fieldValue as string)?.Trim();

                case ColumnType.Number:
                    // Numbers match when they differ by less than eps. With the default 0.01,
                    // 10.004 against 10.00 differs by 0.004 and matches, while 10.01 against 10.00
                    // differs by exactly 0.01 and does not. A form value with no number never
                    // matches.
                    return formValue.Number.HasValue && Math.Abs(formValue.Number.Value - (decimal)fieldValue) < eps;

                case ColumnType.Date:
                case ColumnType.Time:
                case ColumnType.Scheduling:
                case ColumnType.Calculated:
                case ColumnType.Created:
                case ColumnType.Duration:
                case ColumnType.DueForDate:
                    {
                        var formDate = formValue.GetDateValue();
                        var sourceDate = (DateTime?)fieldValue;
                        // Equal when both sides are empty or both hold the same DateTime; one
                        // empty side and one set side is a mismatch.
                        return formDate.HasValue == sourceDate.HasValue && (formDate.HasValue ? formDate.GetValueOrDefault() == sourceDate.GetValueOrDefault() : true);
                    }

                case ColumnType.Money:
                    return formValue.Decimal.HasValue && Math.Abs(formValue.Decimal.Value - (decimal)fieldValue) < eps;

                case ColumnType.File:
                    return CompareFile(formValue.Files, (string)fieldValue);

                case ColumnType.LongText:
                    // With a catalog column index, the row value is compared with that column of
                    // the selected catalog item; otherwise it is compared with the item's first
                    // column.
                    if (map.CatalogColumnIndex != null)
                        return formValue.GetCatalogColumnValue(map.CatalogColumnIndex.Value) == (string)fieldValue;
                    return formValue.TryGetCatalogValue(0) == (string)fieldValue;

                case ColumnType.Sum:
                    // Sum fields are compared by their text with the row value.
                    return formValue.Text == fieldValue?.ToString();

                case ColumnType.Employee:
                    return formValue.Person?.Id == (int?)fieldValue;

                case ColumnType.Like:
                    return formValue.Text?.Trim() == (fieldValue as string)?.Trim();

                    case ColumnType.Checkmark:
                    return formValue.Checkmark == GetCheckmarkValue(map, fieldValue);

                case ColumnType.Phone:
                    return formValue.Text == GetPhoneValue(map, fieldValue)?.ToString();

                case ColumnType.TaskIdentifier:
                    var taskIdValue = fieldValue as string;
                    // No linked task matches only a blank source value. More than one linked task,
                    // or source text that is not an integer, throws instead of returning false.
                    if (formValue.TaskIds == null || formValue.TaskIds.Length == 0)
                        return string.IsNullOrWhiteSpace(taskIdValue);
                    if (formValue.TaskIds.Length > 1)
                        throw new InvalidOperationException("Multiple tasks in a FormLink field aren't supported.");
                    if (string.IsNullOrWhiteSpace(taskIdValue))
                        return false;
                    if (!int.TryParse(taskIdValue, out var taskId))
                        throw new InvalidOperationException(string.Format(SyncText.CannotParseNumericValue, taskIdValue));
                    return formValue.TaskIds.First() == taskId;

                default:
                    throw new InvalidOperationException($"Could not compare values. Unsupported field type '{map.Type}'.");
            }
        }

        /// <summary>
        /// Any exception while reading names or hashing, such as a missing file, becomes false, so
        /// an unreadable file simply counts as different.
        /// </summary>
        static bool CompareFile(Attachment[] files, string filePath)
        {
            try
            {
                if (files == null || files.Length == 0)
                {
                    // With no attachments, only an empty path matches; a null path does not.
                    return filePath == "";
                }

                // Only the first attachment is checked. Its name must equal the path's file name
                // ignoring case, and its stored MD5 hash must equal the hex of the local file's
                // hash, so a renamed or edited file is a mismatch.
                return files[0].Name.Equals(Path.GetFileName(filePath), StringComparison.InvariantCultureIgnoreCase) &&
                    files[0].MD5Hash == CalcMd5(filePath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the file read-only and disposes the stream after hashing; it throws if the file
        /// cannot be opened.
        /// </summary>
        public static string CalcMd5(this string path)
        {
            using (var stream = File.OpenRead(path))
                return ToHexString(MD5Hash.ComputeMD5(stream));
        }

        private static string ToHexString(byte[] hash)
        {
            if (hash == null)
                throw new ArgumentNullException(nameof(hash));
            var length = hash.Length * 2;
            var chars = new char[length];
            // Each byte becomes two characters, high nibble first, so the output is twice the byte
            // count: 171 gives 171 / 16 = 10 and 171 % 16 = 11, written as "AB".
            for (int i = 0, j = 0; i < length; i += 2, j++)
            {
                var b = hash[j];
                chars[i] = GetHexValue(b / 16);
                chars[i + 1] = GetHexValue(b % 16);
            }
            return new string(chars);
        }

        /// <summary>
        /// Maps 0 to 9 onto '0' to '9' and 10 to 15 onto 'A' to 'F', so hashes come out in
        /// uppercase hex.
        /// </summary>
        private static char GetHexValue(int i) => (char)(i < 10 ? i + '0' : i - 10 + 'A');

        private static readonly string[] CheckmarkCheckedValues = { "Yes", "True", "1" };

        public static Checkmark? GetCheckmarkValue(this ColumnMap map, object value)
        {
            if (map == null)
                throw new ArgumentNullException(nameof(map));
            // A map-specific list of true values takes precedence over every built-in rule. A
            // value whose string form is in the list is Checked, and anything else is Unchecked.
            if (map.CheckmarkTrueValues != null)
                return ToCheckmark(map.CheckmarkTrueValues.Contains(value?.ToString()));
            if (value is bool boolValue)
                return ToCheckmark(boolValue);
            // Numeric values count as checked only when positive, so 0 and -1 are both Unchecked.
            if (value is decimal decimalValue)
                return ToCheckmark(decimalValue > 0);
            if (value is int intValue)
                return ToCheckmark(intValue > 0);
            if (value is string stringValue)
            {
                // Strings are trimmed and matched case-insensitively against Yes, True and 1, so "
                // yes " is Checked. Any other non-blank text, such as "No" or "0", is Unchecked.
                if (CheckmarkCheckedValues.Any(m => string.Equals(m, stringValue.Trim(), StringComparison.InvariantCultureIgnoreCase)))
                    return Checkmark.Checked;
                if (!string.IsNullOrWhiteSpace(stringValue))
                    return Checkmark.Unchecked;
            }
            // Null, blank strings and values of any other type give null, meaning no checkmark
            // value.
            return null;
        }

        public static Checkmark ToCheckmark(this bool value) => value ? Checkmark.Checked : Checkmark.Unchecked;

        public static Phone GetPhoneValue(this ColumnMap map, object value)
        {
            if (map == null)
                throw new ArgumentNullException(nameof(map));
            // A null or blank source gives null; any other value is stored as the phone number in
            // its ToString form.
            var source = value?.ToString();
            if (string.IsNullOrWhiteSpace(source))
                return null;
            return new Phone
            {
                Number = source
            };
        }

        /// <summary>
        /// Returns a one-element array for integer text, so "42" gives [42]; null or non-integer
        /// text gives null.
        /// </summary>
        public static int[] ParseToIntArray(string value)
        {
            if (!int.TryParse(value, out var result))
                return null;
            return new[] { result };

        }
    }
}
