/*
 * Fills text templates by replacing each "{token}" with a value. Date and time tokens are
 * formatted from a given time, and other tokens come from a lookup, which for a task reads the
 * matching form field. Literal text is copied unchanged, and a token with no value is dropped.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TalraVan.Extensions;
using TalraVan.Models.LorlerexApi;

namespace TalraVan.Utils
{
	public static class TokenStringBuilder
	{
		/// <summary>
		/// Splits the template into literal text followed by at most one "{token}" group per match.
		/// </summary>
		private static Regex templateTokens = new Regex("([^{]*)([{][^}]*[}])?");

		/// <summary>
		/// For "T_{YYYYMMDD}_{Name}" the output is "T_", the time's eight date digits, "_", and the
		/// lookup's value for Name.
		/// </summary>
		public static string BuildStringForTemplate(string template, DateTime time, Func<string, string> tokenValueLookup = null)
		{
			if (string.IsNullOrWhiteSpace(template))
				return null;

			var sqlTableStringBuilder = new StringBuilder();
			foreach (Match match in templateTokens.Matches(template))
			{
				if (!match.Success)
					continue;

				// Group 0 is the whole match, so only the literal group (1) and the token group
				// (2) are read. The empty match the pattern makes at the end of the text has both
				// groups empty and adds nothing.
				for (var j = 1; j < match.Groups.Count; j++)
				{
					var matchGroup = match.Groups[j];
					if (string.IsNullOrEmpty(matchGroup.Value))
						continue;

					if (matchGroup.Value.StartsWith("{") && matchGroup.Value.EndsWith("}"))
					{
						var token = matchGroup.Value.Substring(1, matchGroup.Value.Length - 2);
						// Time tokens are checked first, so a form field with a time token's name,
						// such as "HH", is never reached through the lookup.
						var timeSpecificTokenValue = GetTimeSpecificTokenValue(token, time);
						if (timeSpecificTokenValue != null)
							sqlTableStringBuilder.Append(timeSpecificTokenValue);
						else if (tokenValueLookup != null && (timeSpecificTokenValue = tokenValueLookup(token)) != null)
							sqlTableStringBuilder.Append(timeSpecificTokenValue);
					}
					else
						sqlTableStringBuilder.Append(matchGroup.Value);
				}
			}

			return sqlTableStringBuilder.ToString();
		}

		public static string BuildStringForTemplate(string template, TaskWithNotes task, DateTime time, int? rowId = null)
		{
			return BuildStringForTemplate(template, time, token => GetTaskFieldValue(token, task.Form, rowId));
		}

		private static string GetTimeSpecificTokenValue(string token, DateTime time)
		{
			switch (token)
			{
				case "YYYYMMDD":
					return time.ToString("yyyyMMdd", CultureInfo.InvariantCulture.DateTimeFormat);
				case "YYMMDD":
					return time.ToString("yyMMdd", CultureInfo.InvariantCulture.DateTimeFormat);
				case "DDMMYYYY":
					return time.ToString("ddMMyyyy", CultureInfo.InvariantCulture.DateTimeFormat);
				case "DDMMYY":
					return time.ToString("ddMMyy", CultureInfo.InvariantCulture.DateTimeFormat);
				case "MMDDYYYY":
					return time.ToString("MMddyyyy", CultureInfo.InvariantCulture.DateTimeFormat);
				case "MMDDYY":
					return time.ToString("MMddyy", CultureInfo.InvariantCulture.DateTimeFormat);
				case "HHMM":
					return time.ToString("HHmm", CultureInfo.InvariantCulture.DateTimeFormat);
				case "HHMM12":
					// The single 't' is the first letter of the invariant AM/PM designator, so
					// 14:05 gives "0205P".
					return time.ToString("hhmmt", CultureInfo.InvariantCulture.DateTimeFormat);
				case "HH":
					return time.ToString("HH", CultureInfo.InvariantCulture.DateTimeFormat);
				default:
					return null;
			}
		}

		private static string GetTaskFieldValue(string name, FormValue[] form, int? rowId)
		{
			if (string.IsNullOrEmpty(name))
				return null;

			// A field matches by name when it belongs to no row or to the requested row. The first
			// such entry wins, and null entries or fields are skipped.
			var formValue = form.FirstOrDefault(f => f?.Field?.Name == name && (!f.RowId.HasValue || f.RowId == rowId));
			return formValue != null
				? formValue.Field.Type == FormFieldType.Catalog && formValue.HasCatalogValues()
					? formValue.CatalogItemValues[0]?.Trim()
					: formValue.GetText()
				: null;
		}
	}
}
