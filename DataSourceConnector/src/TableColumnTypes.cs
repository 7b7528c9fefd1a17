/*
 * Holds one table's map of column names to types, filled from reader metadata. Lookups ignore case
 * and throw when a name is absent, so every client column must exist in the table.
 */
using System;
using System.Collections.Generic;

namespace DataSourceConnector
{
	internal class TableColumnTypes
	{
		public string TableName { get; }
		public Dictionary<string, Type> ColumnTypes { get; }

		public TableColumnTypes(string tableName)
		{
			TableName = tableName;
			ColumnTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
		}

		public Type FindColumnType(string name)
		{
			if (name == null)
				throw new ArgumentNullException(nameof(name));

			if (ColumnTypes.TryGetValue(name, out var columnType))
				return columnType;

			throw new Exception(@"Column '" + name + @"' not found in table '" + TableName + @"]");
		}
	}
}
