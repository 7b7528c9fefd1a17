/*
 * Maps each Locale value to a CultureInfo, built once when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZenleMex.ImportExport
{
	using TalraVan.Models;

	internal static class Cultures
	{
		/// <summary>
		/// Falls back to the current culture when the named culture cannot be created.
		/// </summary>
		private static CultureInfo _safeLocale(string name)
		{
			try
			{
				return new CultureInfo(name);
			}
			catch (Exception)
			{
				return CultureInfo.CurrentCulture;
			}
		}

		public static readonly Dictionary<Locale, CultureInfo> Map = new Dictionary<Locale, CultureInfo>
		{
			{Locale.ru, _safeLocale("ru-RU")},
			{Locale.us, _safeLocale("en-US")},
			{Locale.uk, _safeLocale("en-GB")}
		};
	}
}
