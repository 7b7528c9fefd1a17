/*
 * Writes a contractor's legal address into the contact information of a 1C object reached over a
 * COM connection, and decides whether an already stored address must be written again. Write
 * prefers the address from the registry; otherwise it lets 1C parse the plain text and falls back
 * to a free-form JSON address when the parse does not yield a structured address. NeedRewrite and
 * IsBroken inspect the latest legal-address row returned by FindCurrentRow. JSON is never parsed
 * fully: small regular expressions test the "value", "addressType" and "ZIPcode" fields.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Connector.Interfaces;
using Connector.Server;
namespace OneSConnector
{
    internal static class ContractorLegalAddress
    {
        /// <summary>
        /// Matches a "value" field whose string holds at least one non-space character, so an empty
        /// or blank value does not count as text.
        /// </summary>
        private static readonly Regex ValueRegex = new Regex("\\\"value\\\"\\s*:\\s*\\\"\\s*[^\\\"\\s]");
        /// <summary>
        /// Captures the whole "value" string, stepping over backslash escapes so an escaped quote
        /// does not end the match.
        /// </summary>
        private static readonly Regex ValueTextRegex = new Regex("\\\"value\\\"\\s*:\\s*\\\"((?:[^\\\"\\\\]|\\\\.)*)\\\"");
        private static readonly Regex UnicodeEscapeRegex = new Regex(@"\\u([0-9a-fA-F]{4})");
        private static readonly Regex FreeFormRegex = new Regex("\\\"addressType\\\"\\s*:\\s*\\\"ВСвободнойФорме\\\"");
        private static readonly Regex StructuredTypeRegex = new Regex("\\\"addressType\\\"\\s*:\\s*\\\"(Административно-территориальный|Муниципальный)\\\"");
        /// <summary>
        /// Case-insensitive, and only a non-blank ZIPcode counts; IsBroken uses it to flag
        /// free-form addresses that also carry a postal code.
        /// </summary>
        private static readonly Regex ZipCodeRegex = new Regex("\\\"ZIPcode\\\"\\s*:\\s*\\\"\\s*[^\\\"\\s]", RegexOptions.IgnoreCase);

        /// <summary>
        /// A registry address is added as is and nothing else is tried. Otherwise the text is added
        /// first, and it is kept only if 1C stored it as an administrative or municipal address
        /// with text. If that check fails or throws, the free-form JSON is added afterwards.
        /// </summary>
        public static void Write(IOneSConnection conn, dynamic contractorObject, CreateContractorParams param)
        {
            if (IsUsableRegistryAddress(param.AddressJson)) {
                Add(conn, contractorObject, param.AddressJson);
                return;
            }
            string addressText = LimitText(param.Address);
            try {
                Add(conn, contractorObject, addressText);
                // Reads back the row that was just added, because only the stored value shows
                // whether 1C recognised the structure.
                LegalAddressRow row = FindCurrentRow(conn, contractorObject);
                if (row != null && IsStructuredWithText(row.Value))
                    return;
            } catch (Exception e) {
                EventLogger.WriteWarning(string.Format("Failed to recognize contractor address, it is written in free form.\r\n{0}", e));
            }
            Add(conn, contractorObject, SerializeFreeFormAddress(conn, addressText));
        }

        /// <summary>
        /// Returns true when no legal-address row exists, when the row is broken, or when its text
        /// differs from the incoming address. With a registry address, a stored free-form row is
        /// also rewritten whenever the registry value is not free-form.
        /// </summary>
        public static bool NeedRewrite(IOneSConnection conn, dynamic contractorObject, CreateContractorParams param)
        {
            LegalAddressRow row = FindCurrentRow(conn, contractorObject);
            if (row == null)
                return true;
            if (IsBroken(row))
                return true;
            if (!IsUsableRegistryAddress(param.AddressJson))
                return !IsSame(row, LimitText(param.Address));
            // Compares with the JSON "value" text when there is one; a plain-text registry value
            // yields null here, so the plain address is used instead.
            string expected = GetJsonText(param.AddressJson) ?? param.Address;
            return (IsFreeForm(row.Value) && !IsFreeForm(param.AddressJson)) || !IsSame(row, expected);
        }

        public static LegalAddressRow FindCurrentRow(IOneSConnection conn, dynamic contractorObject)
        {
            // Kinds are compared through their XML string form rather than as COM references.
            string xmlType = (string)conn.Connection.XMLСтрока(conn.Connection.Справочники.ВидыКонтактнойИнформации.ЮрАдресКонтрагента);
            LegalAddressRow current = null;
            foreach (var rawRow in contractorObject.КонтактнаяИнформация) {
                dynamic row = rawRow;
                if (((string)conn.Connection.XMLСтрока(row.Вид)) == xmlType) {
                    LegalAddressRow candidate = new LegalAddressRow {
                        Presentation = (string)row.Представление ?? "",
                        Value = (string)row.Значение ?? "",
                        FieldValues = (string)row.ЗначенияПолей ?? "",
                        ValidFrom = GetValidFrom(row)
                    };
                    // The row with the latest ValidFrom wins; with >= a later row wins a tie, so
                    // rows without a date still resolve to the last one.
                    if (current == null || candidate.ValidFrom >= current.ValidFrom)
                        current = candidate;
                }
            }
            return current;
        }

        public static bool IsBroken(LegalAddressRow row)
        {
            if (string.IsNullOrWhiteSpace(row.Presentation))
                return true;
            // An empty value is acceptable only when field values are present.
            if (string.IsNullOrWhiteSpace(row.Value))
                return string.IsNullOrWhiteSpace(row.FieldValues);
            if (!IsJson(row.Value))
                return false;
            // Non-JSON values are never broken here; JSON is broken without value text, or when it
            // is free-form yet has a ZIPcode.
            return !HasJsonText(row.Value) || (IsFreeForm(row.Value) && ZipCodeRegex.IsMatch(row.Value));
        }

        private static void Add(IOneSConnection conn, dynamic contractorObject, string valueOrPresentation)
        {
            ComObjectAccessor manager = ComObjectAccessor.With(conn.Connection);
            object kind = manager.Get("Справочники").Get("ВидыКонтактнойИнформации").Get("ЮрАдресКонтрагента").Value;
            manager.Get("УправлениеКонтактнойИнформацией").Do("ДобавитьКонтактнуюИнформацию", contractorObject, valueOrPresentation, kind);
        }

        // Адрес свободной формой — структурированный JSON.
        private static string SerializeFreeFormAddress(IOneSConnection conn, string addressText)
        {
            var data = conn.Connection.NewObject("Соответствие");
            data.Вставить("type", "Адрес");
            data.Вставить("country", "Россия");
            data.Вставить("addressType", "ВСвободнойФорме");
            data.Вставить("value", addressText);
            var writer = conn.Connection.NewObject("ЗаписьJSON");
            writer.УстановитьСтроку();
            conn.Connection.ЗаписатьJSON(writer, data);
            return (string)writer.Закрыть();
        }

        /// <summary>
        /// Rows without a readable ДействуетС get MinValue, so any dated row beats them.
        /// </summary>
        private static DateTime GetValidFrom(dynamic row)
        {
            try {
                return (DateTime)row.ДействуетС;
            } catch (Exception) {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Matches when either the presentation or the decoded JSON text equals the address after
        /// normalisation.
        /// </summary>
        private static bool IsSame(LegalAddressRow existing, string addressText)
        {
            return SameText(existing.Presentation, addressText) || SameText(GetJsonText(existing.Value), addressText);
        }

        private static bool SameText(string a, string b)
        {
            // Keeps only letters and digits in lower case, so "Lenina St., 1" and "lenina st 1"
            // compare equal.
            Func<string,string> normalize = s => new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
            return normalize(a) == normalize(b);
        }

        private static string LimitText(string addressText)
        {
            string text = (addressText ?? "").Trim();
            // Trims first, then cuts to at most 500 characters; null becomes an empty string.
            return text.Substring(0, Math.Min(text.Length, 500));
        }

        /// <summary>
        /// Plain text counts when it is not blank; JSON counts only with a non-blank "value".
        /// </summary>
        private static bool IsUsableRegistryAddress(string registryValue)
        {
            return !string.IsNullOrWhiteSpace(registryValue) && (!IsJson(registryValue) || HasJsonText(registryValue));
        }

        private static bool IsStructuredWithText(string value)
        {
            return HasJsonText(value) && IsJson(value) && StructuredTypeRegex.IsMatch(value);
        }

        private static bool IsFreeForm(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && IsJson(value) && FreeFormRegex.IsMatch(value);
        }

        private static bool HasJsonText(string json)
        {
            return !string.IsNullOrWhiteSpace(json) && ValueRegex.IsMatch(json);
        }

        private static string GetJsonText(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || !IsJson(value))
                return null;
            Match match = ValueTextRegex.Match(value);
            if (!match.Success || string.IsNullOrWhiteSpace(match.Groups[1].Value))
                return null;
            return UnicodeEscapeRegex.Replace(match.Groups[1].Value, m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
        }

        /// <summary>
        /// Only the first non-space character is checked, so text beginning with "{" is treated as
        /// JSON even if it is malformed.
        /// </summary>
        private static bool IsJson(string value)
        {
            return value.TrimStart().StartsWith("{");
        }
    }
}
