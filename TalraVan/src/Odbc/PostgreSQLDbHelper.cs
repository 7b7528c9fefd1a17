/*
 * Builds PostgreSQL ODBC connection strings for the "PostgreSQL Unicode" driver, along with
 * queries that list user tables or read one table. A "host:port" server text is split so that the
 * port can be passed on its own.
 */
using System;
using System.Data.Odbc;

using System.Linq;
using TalraVan.DataContract;

namespace TalraVan.Odbc
{
	public static class PostgreSQLDbHelper
	{
		public static string BuildConnectionString(PostgreSQLDbSettings settings)
		{
			if (settings == null) throw new ArgumentNullException(nameof(settings));

			return BuildConnectionString(
				settings.ServerName,
				settings.DatabaseName,
				settings.UserLogin,
				settings.UserPassword);
		}

		public static string BuildConnectionString(string server, string database, string username, string password)
		{
			var builder = new OdbcConnectionStringBuilder
			{
				Driver = "PostgreSQL Unicode"
			};

			// "db.local:6543" gives server "db.local" and port "6543". With no colon the port
			// falls back to 5432. Only the first two parts are used, so "h:1:2" gives port "1". A
			// null server leaves both values null, so the server entry is null.
			ParseServerParts(server, out var serverName, out var port);

			builder.Add("Server", serverName ?? server);
			builder.Add("Port", port ?? "5432");
			builder.Add("Database", database);
			builder.Add("UID", username);
			builder.Add("PWD", password);

			return builder.ConnectionString;
		}

		public static string BuildAllTablesQuery()
		{
			// Lists every table outside the system schemas. Both columns are schema-qualified, for
			// example "public.orders".
			var sqlQuery = $@"
				SELECT 
					schemaname || '.' || tablename AS name,
					schemaname || '.' || tablename AS sqlname
				FROM pg_tables 
				WHERE schemaname NOT IN ('information_schema', 'pg_catalog') AND schemaname NOT LIKE 'pg_toast%'
				ORDER BY schemaname, tablename;
			";


			return sqlQuery;
		}

		public static string BuildTableQuery(string tableName, string[] fieldNames = null, int? limit = null)
		{
			if (string.IsNullOrWhiteSpace(tableName)) return string.Empty;
			
			// Example: ("public.orders", null, 5) gives "SELECT * FROM public.orders LIMIT 5;". A
			// blank table name gives an empty string.
			var limitString = limit == null ? string.Empty : $" LIMIT {limit}";
			if (fieldNames != null && fieldNames.Any())
				return "SELECT " + string.Join(", ", fieldNames) + " FROM " + tableName + limitString + ";";

			return "SELECT * FROM " + tableName + limitString + ";";
		}
		
		private static bool ParseServerParts(string text, out string server, out string port)
		{
			server = port = null;
			var parts = text?.Split(':');
			if (parts?.Length > 0)
				server = parts[0];
			else return false;

			if (parts?.Length > 1)
				port = parts[1];

			return true;
		}
	}
}
