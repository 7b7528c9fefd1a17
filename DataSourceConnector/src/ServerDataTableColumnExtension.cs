/*
 * Looks up a column's index by name, ignoring case; the first match wins, and a null array or a
 * missing name throws.
 */
using System;
using Connector.Data;

namespace DataSourceConnector
{
	internal static class ServerDataTableColumnExtension
	{
		public static int FindIndexByName(this ServerDataTableColumn[] columns, string name)
		{
			if (columns == null)
				throw new ArgumentNullException(nameof(columns));

			for (var i = 0; i < columns.Length; i++)
			{
				if (string.Equals(columns[i].Name, name, StringComparison.OrdinalIgnoreCase))
					return i;
			}

			throw new Exception(@"column '" + name + @"' not found");
		}
	}
}
