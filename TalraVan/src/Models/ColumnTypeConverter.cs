/*
 * Extension methods that read a named field from an IImportDataReader and turn its text into a
 * string, a decimal or a UTC date. Each method maps blank text to null, so empty cells become
 * missing values rather than errors. Numbers and dates are tried against a fixed sequence of forms
 * in which the first match wins, and text matching none raises LineAbortException carrying the
 * offending value.
 */
using System;
using System.Globalization;
using TalraVan.Exceptions;
using TalraVan.Models.Import.Interfaces;
using TalraVan.Resources;

namespace TalraVan.Models
{
    public static class ColumnTypeConverter
    {
        /// <summary>
        /// Decimal point fixed to ".", so the first number attempt does not depend on the machine's
        /// culture.
        /// </summary>
        private static readonly NumberFormatInfo NumberInfoDot = new NumberFormatInfo {NumberDecimalSeparator = "."};

        private static readonly string DateMMDDYY = "MM/dd/yy";
        private static readonly string DateMDYY = "M/d/yy";
        private static readonly string DateMMDDYYYY = "MM/dd/yyyy";
        private static readonly string DateMDYYYY = "M/d/yyyy";
        private static readonly string DateDDMMYY = "dd.MM.yy";
        private static readonly string DateDDMMYYYY = "dd.MM.yyyy";
        private static readonly string DateDDMMYYS = "dd/MM/yy";
        private static readonly string DateDDMMYYYYS = "dd/MM/yyyy";
        private static readonly string DateYMD = "yyyy.MM.dd";
        private static readonly string DateYMD2 = "yyyy/MM/dd";
        private static readonly string DateYMD3 = "yyyy/MM/dd HH:mm:ss";
        private static readonly string Time12Format = "hh:mm:ss tt";

        /// <summary>
        /// Month-first date-only forms tried together by GetDateMMDDYY; the array below pairs each
        /// with a 12-hour clock and AM/PM marker.
        /// </summary>
        private static readonly String[] DateMMDDYY_Formats = {DateMMDDYY, DateMMDDYYYY, DateMDYY, DateMDYYYY};
        private static readonly String[] DateMMDDYY_WithTimeFormats =
        {
            DateMMDDYY + " " + Time12Format,
            DateMMDDYYYY + " " + Time12Format,
            DateMDYY + " " + Time12Format,
            DateMDYYYY + " " + Time12Format
        };

        public static String GetString(this IImportDataReader reader, String name)
        {
            String input = reader.GetField(name);
            // Whitespace-only text counts as absent, so callers get null instead of spaces.
            if (String.IsNullOrWhiteSpace(input))
                return null;
            return input;
        }

        public static Decimal? GetNumber(this IImportDataReader reader, String name) { return GetNumber(reader, name, NumberStyles.Number); }
        public static Decimal? GetMoney(this IImportDataReader reader, String name) { return GetNumber(reader, name, NumberStyles.Currency); }
        /// <summary>
        /// Shared by GetNumber and GetMoney; the style passed in decides whether currency symbols
        /// are accepted.
        /// </summary>
        private static Decimal? GetNumber(IImportDataReader reader, String name, NumberStyles numberStyle)
        {
            String input = reader.GetField(name);
            if (String.IsNullOrWhiteSpace(input))
                return null;

            try
            {
                // First attempt turns every comma into a dot and reads dot-decimal text, so "1,5"
                // and "1.5" both give 1.5; text with both marks, such as "1,234.50", becomes
                // "1.234.50" and fails here.
                return Decimal.Parse(input.Replace(",", "."), numberStyle, NumberInfoDot);
            }
            catch
            {
                // ignored
            }

            try
            {
                // Second attempt reads the untouched text with the current culture's separators.
                return Decimal.Parse(input, numberStyle);
            }
            catch (Exception ex)
            {
                // Both attempts failed, so the line is aborted with the raw input and the parser's
                // message.
                throw new LineAbortException(SyncText.ImportStringToNumberConvertError, input, ex.Message);
            }
        }

        public static DateTime? GetDate(this IImportDataReader reader, String name)
        {
            DateTime d;
            // Trailing midnight times in either hour form are stripped before matching, so
            // "dd.MM.yyyy 00:00:00" text reads as a plain date.
            String input = reader.GetField(name).Replace(" 00:00:00", "").Replace(" 0:00:00", "");
            if (String.IsNullOrWhiteSpace(input))
                return null;

            // Day-first forms are tried in order: dotted with two-digit and then four-digit years,
            // then slashed; a match keeps only the date part and marks it UTC without converting
            // it.
            if (DateTime.TryParseExact(input, DateDDMMYY, null, DateTimeStyles.None, out d))
                return DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
            if (DateTime.TryParseExact(input, DateDDMMYYYY, null, DateTimeStyles.None, out d))
                return DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
            if (DateTime.TryParseExact(input, DateDDMMYYS, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
            if (DateTime.TryParseExact(input, DateDDMMYYYYS, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);

            throw new LineAbortException("Unknown DateTimeFormat '{0}' expect DD.MM.YYYY", input);
        }

        public static DateTime? GetDateMMDDYY(this IImportDataReader reader, String name)
        {
            DateTime d;
            String input = reader.GetField(name);
            if (String.IsNullOrWhiteSpace(input))
                return null;

            // All four month-first date forms are tried in one call; a value carrying a 12-hour
            // time falls through to the next attempt, which then drops the time.
            if (DateTime.TryParseExact(input, DateMMDDYY_Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);

            if (DateTime.TryParseExact(input, DateMMDDYY_WithTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);

            throw new LineAbortException("Unknown DateTimeFormat '{0}' expect MM/DD/YYYY", input);
        }
        
        public static DateTime? GetDateTimeYMD(this IImportDataReader reader, String name)
        {
            DateTime d;
            String input = reader.GetField(name);
            if (String.IsNullOrWhiteSpace(input))
                return null;

            // Year-first forms are tried dotted, then slashed, then slashed with a 24-hour time
            // that is discarded.
            if (DateTime.TryParseExact(input, DateYMD, null, DateTimeStyles.None, out d))
                return DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
            if (DateTime.TryParseExact(input, DateYMD2, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
            if (DateTime.TryParseExact(input, DateYMD3, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
            throw new LineAbortException("Unknown DateTimeFormat '{0}' expect YYYY.MM.DD", input);
        }

        public static DateTime? GetDateNumber(this IImportDataReader reader, String name)
        {
            // Reads the field through GetNumber, so text that is not a number aborts with the
            // number conversion error.
            Decimal? input = reader.GetNumber(name);
            if (!input.HasValue)
                return null;

            // Casting to long truncates any fraction; the remaining digits are read as yyyyMMdd.
            var d = (long) input.Value;

            try
            {
                // Year is d / 10000, month d / 100 % 100 and day d % 100; for 123456 that gives
                // year 12, month 34, day 56, which the DateTime constructor rejects.
                return DateTime.SpecifyKind(new DateTime((int)(d / 10000), (int)(d / 100 % 100), (int)(d % 100)), DateTimeKind.Utc);
            }
            catch (Exception ex)
            {
                // The abort message names the column rather than the value, along with the
                // DateTime error.
                throw new LineAbortException("Invalid DateNumber value '{0}': {1}", name, ex.Message);
            }
        }

    }
}
