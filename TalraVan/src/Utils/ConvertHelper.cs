/*
 * Parses imported text and numbers into decimals and UTC dates. Any value it cannot read becomes a
 * LineAbortException that names the bad input. Blank or whitespace strings and null numbers give
 * null, not an error. Each date method tries a fixed list of exact formats in order and returns
 * the first that fits. It keeps only the date part and marks it Utc without converting the clock
 * time.
 */
using TalraVan.Exceptions;
using TalraVan.Resources;
using System;
using System.Globalization;

namespace TalraVan.Utils
{
	public static class ConvertHelper
	{
		/// <summary>
		/// Sets the decimal separator to a dot so that GetNumber can read both "1,5" and "1.5" once
		/// commas are mapped to dots.
		/// </summary>
		private static readonly NumberFormatInfo NumberInfoDot = new NumberFormatInfo
		{
			NumberDecimalSeparator = "."
		};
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

		private static readonly string[] DateMMDDYY_Formats = new[]
		{
			DateMMDDYY, DateMMDDYYYY, DateMDYY, DateMDYYYY
		};

		/// <summary>
		/// Twelve-hour versions of the month-first formats. The tt part must match the invariant AM
		/// or PM designator.
		/// </summary>
		private static readonly string[] DateMMDDYY_WithTimeFormats = new[]
		{
			DateMMDDYY + " " + Time12Format, DateMMDDYYYY + " " + Time12Format, DateMDYY + " " + Time12Format, DateMDYYYY + " " + Time12Format
		};

		public static decimal? GetNumber(string str, NumberStyles numberStyle)
		{
			if (string.IsNullOrWhiteSpace(str))
				return null;

			try
			{
				// First attempt: commas become dots, so "1,5" gives 1.5. "1,234.5" becomes
				// "1.234.5", fails here, and is parsed again below with the current culture.
				return decimal.Parse(str.Replace(",", "."), numberStyle, NumberInfoDot);
			}
			catch
			{
				// ignored
			}

			try
			{
				return decimal.Parse(str, numberStyle);
			}
			catch (Exception e)
			{
				throw new LineAbortException(SyncText.ImportStringToNumberConvertError, str, e.Message);
			}
		}

		public static DateTime? GetDateNumber(decimal? number)
		{
			if (!number.HasValue)
				return null;

			// The digits are read as YYYYMMDD, and any fraction is cut off. For 12345678 this
			// gives year 1234, month 56 and day 78, so the DateTime constructor throws and the
			// line is aborted.
			var numberDigits = (long)number.Value;

			try
			{
				return DateTime.SpecifyKind(new DateTime((int)(numberDigits / 10000), (int)(numberDigits / 100 % 100), (int)(numberDigits % 100)), DateTimeKind.Utc);
			}
			catch (Exception e)
			{
				throw new LineAbortException("Invalid DateNumber value '{0}': {1}", number, e.Message);
			}
		}

		public static DateTime? GetDate(string str)
		{
			if (string.IsNullOrWhiteSpace(str))
				return null;

			if (DateTime.TryParseExact(str, DateDDMMYY, null, DateTimeStyles.None, out var date))
				return DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);

			if (DateTime.TryParseExact(str, DateDDMMYYYY, null, DateTimeStyles.None, out date))
				return DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);

			// The slash formats use InvariantCulture because '/' in a format string stands for the
			// culture's date separator. The dot formats above are literal, so they parse with the
			// current culture.
			if (DateTime.TryParseExact(str, DateDDMMYYS, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
				return DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);

			if (DateTime.TryParseExact(str, DateDDMMYYYYS, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
				return DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);

			throw new LineAbortException("Unknown DateTime value '{0}', expected format is 'DD.MM.YYYY'", str);
		}

		public static DateTime? GetDateTimeYMD(string str)
		{
			if (string.IsNullOrWhiteSpace(str))
				return null;

			if (DateTime.TryParseExact(str, DateYMD, null, DateTimeStyles.None, out var date))
				return DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);

			if (DateTime.TryParseExact(str, DateYMD2, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
				return DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);

			// A time part is accepted here, but .Date drops it.
			if (DateTime.TryParseExact(str, DateYMD3, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
				return DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);

			throw new LineAbortException("Unknown DateTime value '{0}', expected format is 'YYYY.MM.DD'", str);
		}

		public static DateTime? GetDateMMDDYY(string str)
		{
			if (string.IsNullOrWhiteSpace(str))
				return null;

			if (DateTime.TryParseExact(str, DateMMDDYY_Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
				return DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);

			if (DateTime.TryParseExact(str, DateMMDDYY_WithTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
				return DateTime.SpecifyKind(date.Date, DateTimeKind.Utc);

			throw new LineAbortException("Unknown DateTime value '{0}', expected format is 'MM/DD/YYYY'", str);
		}
	}
}
