/*
 * Stateless extension helpers that read attributes from enum members, format dates and byte hashes
 * as text, test membership in a value list and replace substrings under a chosen comparison.
 */
using TalraVan.Models.LorlerexApi;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace TalraVan.Utils
{
	using System.Text;

	public static class Extensions
	{
		#region Public Methods

		public static string GetDescription(this Enum enumVal)
		{
			// If the member has no DescriptionAttribute, GetAttributeOfType returns null and this
			// line throws NullReferenceException.
			return enumVal.GetAttributeOfType<DescriptionAttribute>().Description;
		}

		public static string GetDateTimeString(this DateTime dateTime, string dateFormat = null)
		{
			// With no format given, cultures whose name starts with "ru" get day-first 24-hour
			// text. All other cultures get month-first 12-hour text.
			if (dateFormat == null)
				return CultureInfo.CurrentCulture.Name.StartsWith("ru")
					? dateTime.ToString("dd.MM.yyyy HH:mm:ss")
					: dateTime.ToString("M/d/yyyy hh:mm:ss tt");

			return dateTime.ToString(dateFormat);
		}

		public static T GetAttributeOfType<T>(this Enum enumVal) where T : Attribute
		{
			var type = enumVal.GetType();
			// The member is looked up by the value's name. A value that is not a single named
			// member, such as an undefined number, gives an empty array, and memInfo[0] then
			// throws.
			var memInfo = type.GetMember(enumVal.ToString());
			var attributes = memInfo[0].GetCustomAttributes(typeof(T), false);
			return attributes.Length > 0 ? (T)attributes[0] : default(T);
		}

		public static byte[] MD5(this byte[] bytes) => MD5Hash.ComputeMD5(bytes);

		public static string ToHexString(this System.Collections.Generic.IList<byte> hash, bool lowerCase = false)
		{
			if (hash == null)
				throw new ArgumentNullException(nameof(hash));

			// Each byte becomes two hex characters. For 0xAF (175), 175/16 = 10 gives 'A' and
			// 175%16 = 15 gives 'F'.
			var capacity = hash.Count * 2;
			var result = new char[capacity];

			for (int j = 0, i = 0; j < capacity; j += 2, i++)
			{
				var b = hash[i];
				result[j] = GetHexValue(b / 16, lowerCase);
				result[j + 1] = GetHexValue(b % 16, lowerCase);
			}

			return new string(result);
		}

		private static char GetHexValue(int i, bool lowerCase)
		{
			var capital = lowerCase ? 'a' : 'A';
			// 48 is the code of '0', so 0-9 map to '0'-'9' and 10-15 map to letters starting at
			// 'a' or 'A'.
			return (char)(i < 10 ? i + 48 : i - 10 + capital);
		}

		public static bool In<T>(this T val, params T[] values) where T : struct
		{
			return values.Contains(val);
		}

		public static bool In<T>(this T? val, params T[] values) where T : struct
		{
			// A null value is never in the list.
			return val.HasValue && values.Contains(val.Value);
		}

		public static string Replace(this string str, string oldValue, string newValue, StringComparison comparisonType)
		{
			if (str == null)
			{
				throw new ArgumentNullException("str");
			}

			if (str.Length == 0)
			{
				return str;
			}

			if (oldValue == null)
			{
				throw new ArgumentNullException("oldValue");
			}

			if (oldValue.Length == 0)
			{
				throw new ArgumentException("String cannot be of zero length.");
			}

			// Copies the text between matches and appends newValue in place of each match. The
			// search resumes just past each match, so replaced text is never searched again. For
			// example, "aXbx" with "x" replaced by "-" under OrdinalIgnoreCase gives "a-b-".
			StringBuilder resultStringBuilder = new StringBuilder(str.Length);
			bool isReplacementNullOrEmpty = string.IsNullOrEmpty(newValue);

			const int valueNotFound = -1;
			int foundAt;
			int startSearchFromIndex = 0;
			while ((foundAt = str.IndexOf(oldValue, startSearchFromIndex, comparisonType)) != valueNotFound)
			{
				int charsUntilReplacment = foundAt - startSearchFromIndex;
				bool isNothingToAppend = charsUntilReplacment == 0;
				if (!isNothingToAppend)
				{
					resultStringBuilder.Append(str, startSearchFromIndex, charsUntilReplacment);
				}

				if (!isReplacementNullOrEmpty)
				{
					resultStringBuilder.Append(newValue);
				}

				startSearchFromIndex = foundAt + oldValue.Length;
				if (startSearchFromIndex == str.Length)
				{
					return resultStringBuilder.ToString();
				}
			}

			int charsUntilStringEnd = str.Length - startSearchFromIndex;
			resultStringBuilder.Append(str, startSearchFromIndex, charsUntilStringEnd);
			return resultStringBuilder.ToString();
		}

		#endregion Public Methods
	}
}
