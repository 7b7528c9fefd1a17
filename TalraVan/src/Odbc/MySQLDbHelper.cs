/*
 * Builds MySQL ODBC connection strings and simple SQL texts for reading one table or listing the
 * tables of a database. Both BuildConnectionString overloads end in the same builder call. When no
 * driver is given, the first entry of MySqlOdbcDrivers is the default.
 */
using System;
using System.Data.Odbc;

using System.Linq;
using TalraVan.DataContract;

namespace TalraVan.Odbc
{
	public static class MySQLDbHelper
	{
		public static readonly string[] MySqlOdbcDrivers =
		{
			"{MySQL ODBC 8.3 UNICODE Driver}",
			"{MySQL ODBC 8.2 UNICODE Driver}",
			"{MySQL ODBC 8.1 UNICODE Driver}",
			"{MySQL ODBC 8.0 UNICODE Driver}",
			"{MySQL ODBC 5.3 UNICODE Driver}"
		};


		public static string BuildConnectionString(MySQLDbSettings settings)
		{
			if (settings == null) throw new ArgumentNullException(nameof(settings));

			return BuildConnectionString(settings.DriverName, settings.ServerName, settings.DatabaseName, settings.UserLogin, settings.UserPassword);
		}

		public static string BuildConnectionString(string currentDriverName, string server, string database, string username, string password)
		{
			if (string.IsNullOrWhiteSpace(currentDriverName))
				currentDriverName = MySqlOdbcDrivers.First();
			var builder = new OdbcConnectionStringBuilder
			{
				Driver = GetPureDriverName(currentDriverName)
			};

			builder.Add("Server", server);
			builder.Add("Database", database);
			builder.Add("UID", username);
			builder.Add("PWD", password);
			return builder.ConnectionString;
		}

		private static string GetPureDriverName(string name)
		{
			// Strips the surrounding braces before the name goes to the builder, so "{MySQL ODBC
			// 8.3 UNICODE Driver}" becomes "MySQL ODBC 8.3 UNICODE Driver".
			if (name.StartsWith("{") && name.EndsWith("}"))
				return name.Substring(1, name.Length - 2);
			return name;
		}

		public static string BuildTableQuery(string tableName, string[] fieldNames = null, int? limit = null)
		{
			if (string.IsNullOrWhiteSpace(tableName)) return string.Empty;

			// Example: ("users", {"id", "name"}, 10) gives "SELECT id, name FROM users LIMIT 10;".
			// A blank table name gives an empty string.
			var limitString = limit == null ? string.Empty : $" LIMIT {limit}";
			if (fieldNames != null && fieldNames.Any())
				return "SELECT " + string.Join(", ", fieldNames) + " FROM " + tableName + limitString + ";";

			return "SELECT * FROM " + tableName + limitString + ";";
		}

		public static string BuildAllTablesQuery(string dbName)
		{
			if (string.IsNullOrWhiteSpace(dbName)) throw new ArgumentException("Parameter dbName is empty.");
			
			// Backslashes and single quotes are doubled before the name goes inside the quoted
			// literal, so "o'db" becomes "o''db".
			var escapedDbName = dbName.Replace("\\", "\\\\").Replace("'", "''");
			return "SELECT table_name AS name, table_name as sqlname FROM information_schema.tables WHERE table_schema = '" + escapedDbName + "';";
		}
	}
}
