using System;
using System.Data;
using System.Linq;
using Connector.Client;
using Connector.Interfaces;

// Runs an ODBC query through a DataSource helper process, the way the service does:
//   mono ConnectorExample.exe "<odbc connection string>" "<query>" [x86|x64]
static class ConnectorExample
{
	static int Main(string[] args)
	{
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: ConnectorExample.exe \"<odbc connection string>\" \"<query>\" [x86|x64]");
			return 2;
		}

		var bitness = args.Length > 2 && Enum.TryParse<PlatformBitness>(args[2], true, out var b) ? b : PlatformBitness.Any;
		using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(bitness))
		{
			var result = connector.Connector.ReadOdbcData(args[0], args[1], 30);
			if (!result.IsSuccess)
			{
				Console.Error.WriteLine("error: " + result.ErrorMessage);
				return 1;
			}

			var table = result.Table.ToDataTable();
			Console.WriteLine(string.Join("\t", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
			foreach (DataRow row in table.Rows)
				Console.WriteLine(string.Join("\t", row.ItemArray));
		}

		return 0;
	}
}
