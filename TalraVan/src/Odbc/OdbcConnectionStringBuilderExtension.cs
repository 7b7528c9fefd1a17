/*
 * Returns the builder's driver name without the surrounding braces. A null builder or driver gives
 * an empty string.
 */
using System.Data.Odbc;

namespace TalraVan.Odbc
{
	public static class OdbcConnectionStringBuilderExtension
	{
		public static string GetDriverName(this OdbcConnectionStringBuilder builder)
		{
			// skip {} quotes
			var driver = builder?.Driver ?? "";
			if (driver.StartsWith("{") && driver.EndsWith("}"))
				return driver.Substring(1, driver.Length - 2);
			return driver;
		}
	}
}
