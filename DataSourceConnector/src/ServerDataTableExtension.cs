/*
 * Guards run before SQL is built from a ServerDataTable; each check first runs the weaker ones, so
 * CheckColumnsCount also rejects a null table or empty Columns.
 */
using System;
using System.Linq;
using Connector.Data;

namespace DataSourceConnector
{
	internal static class ServerDataTableExtension
	{
		public static void Check(this ServerDataTable data)
		{
			if (data == null)
				throw new ArgumentNullException(nameof(data));
		}

		public static void CheckColumns(this ServerDataTable data)
		{
			data.Check();

			if (data.Columns?.Any() != true)
				throw new ArgumentException(@"columns are not specified");
		}

		public static void CheckColumnsCount(this ServerDataTable data, int? count)
		{
			data.CheckColumns();

			// A null count becomes -1, which never equals a length; for example, 3 items against 4
			// columns throws.
			if ((count ?? -1) != data.Columns.Length)
				throw new ArgumentException(@"row items count does not match columns count");
		}

		public static void CheckPKColumns(this ServerDataTable data)
		{
			data.Check();

			if (data.PKColumns?.Any() != true)
				throw new ArgumentException(@"key columns are not specified");
		}
	}
}
