/*
 * Tests the out-of-process connector in three parts. A fixture prepares a PostgreSQL table.
 * ConnectorTests call the DataSource helpers through ConnectorFactory proxies and a bare
 * ConnectorClient. ConnectorWorkerTests drive ConnectorWorker's command loop directly over
 * strings. A request is a header line built by ConnectorCommand, a newline, and a data block of
 * the length the header names. Replies come back the same way as RESULT or ERROR, while fatal
 * failures go to stderr after FatalMarker. xUnit builds the fixture for the ConnectorTests class,
 * so its tests read the same two rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Connector;
using Connector.Client;
using Connector.Interfaces;
using Connector.Server;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Creates the database connector_tests with one table in the PostgreSQL at 127.0.0.1
	/// (settings: CONNECTOR_TEST_PGHOST, CONNECTOR_TEST_PGPORT, user postgres, trust auth).
	/// </summary>
	public class ConnectorDatabaseFixture
	{
		public const string Database = "connector_tests";

		static string Host => Environment.GetEnvironmentVariable("CONNECTOR_TEST_PGHOST") ?? "127.0.0.1";

		static string Port => Environment.GetEnvironmentVariable("CONNECTOR_TEST_PGPORT") ?? "5432";

		/// <summary>
		/// Defaults to connector_tests. The fixture passes postgres to reach the server's own
		/// database while connector_tests may not exist yet.
		/// </summary>
		public static string ConnectionString(string database = Database) =>
			$"Driver={{PostgreSQL Unicode}};Server={Host};Port={Port};Database={database};Uid=postgres;";

		public ConnectorDatabaseFixture()
		{
			using (var connection = new OdbcConnection(ConnectionString("postgres")))
			{
				connection.Open();
				// PostgreSQL has no CREATE DATABASE IF NOT EXISTS, so pg_database is checked
				// first. ODBC parameters bind by position (the ? marks), so the name @name is only
				// a label.
				using (var command = new OdbcCommand("SELECT count(*) FROM pg_database WHERE datname = ?", connection))
				{
					command.Parameters.AddWithValue("@name", Database);
					if (Convert.ToInt32(command.ExecuteScalar()) == 0)
						Execute(connection, "CREATE DATABASE " + Database);
				}
			}

			using (var connection = new OdbcConnection(ConnectionString()))
			{
				connection.Open();
				// Dropping and recreating the table makes each run start from exactly these two
				// rows, whatever earlier runs left.
				Execute(connection, "DROP TABLE IF EXISTS items");
				Execute(connection, "CREATE TABLE items (id integer PRIMARY KEY, name varchar(40), amount numeric(12,2), delivered date)");
				using (var command = new OdbcCommand("INSERT INTO items VALUES (?, ?, ?, ?)", connection))
				{
					// Row 1 holds a small decimal and a date. Row 2 holds Cyrillic text and a null
					// date, which the read tests use to check encoding and DBNull.
					foreach (var row in new[] { new object[] { 1, "Bolt", 0.10m, new DateTime(2024, 1, 2) }, new object[] { 2, "Гайка", 1234.56m, DBNull.Value } })
					{
						// The one command is reused, so the previous row's parameters are cleared
						// before this row's four are added in column order.
						command.Parameters.Clear();
						command.Parameters.AddWithValue("@id", row[0]);
						command.Parameters.AddWithValue("@name", row[1]);
						command.Parameters.AddWithValue("@amount", row[2]);
						// The parameter is typed as Date, so row 2's DBNull is sent as a null
						// date.
						command.Parameters.Add("@delivered", OdbcType.Date).Value = row[3];
						command.ExecuteNonQuery();
					}
				}
			}
		}

		static void Execute(OdbcConnection connection, string sql)
		{
			using (var command = new OdbcCommand(sql, connection))
				command.ExecuteNonQuery();
		}
	}

	/// <summary>
	/// DataSource helpers started by ConnectorFactory (DataSourceX86/X64Connector.exe beside
	/// Connector.dll), ODBC to PostgreSQL through unixODBC and psqlODBC.
	/// </summary>
	public class ConnectorTests : IClassFixture<ConnectorDatabaseFixture>
	{
		static readonly string Good = ConnectorDatabaseFixture.ConnectionString();

		const string Query = "SELECT id, name, amount, delivered FROM items ORDER BY id";

		/// <summary>
		/// Runs once with the 64-bit helper and once with the 32-bit helper, reading the same rows
		/// through each.
		/// </summary>
		[Theory]
		[InlineData(PlatformBitness.x64)]
		[InlineData(PlatformBitness.x86)]
		public void ReadOdbcData_ReturnsTheRows(PlatformBitness bitness)
		{
			using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(bitness))
			{
				// The query runs inside the helper process. Success or failure comes back in
				// IsSuccess and ErrorMessage.
				var result = connector.Connector.ReadOdbcData(Good, Query, 30);

				Assert.True(result.IsSuccess, result.ErrorMessage);
				var table = result.Table.ToDataTable();
				// Column names and order follow the SELECT list.
				Assert.Equal(new[] { "id", "name", "amount", "delivered" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
				Assert.Equal(2, table.Rows.Count);
				Assert.Equal("Гайка", table.Rows[1]["name"]);
				// numeric(12,2) must arrive as decimal, date as DateTime, and the null date as
				// DBNull, so the types survive the trip between processes.
				Assert.Equal(1234.56m, table.Rows[1]["amount"]);
				Assert.Equal(new DateTime(2024, 1, 2), table.Rows[0]["delivered"]);
				Assert.Equal(DBNull.Value, table.Rows[1]["delivered"]);
			}
		}

		[Fact]
		public async Task ReadOdbcDataAsync_ReturnsTheRows()
		{
			// With no bitness given, the factory picks its default helper.
			using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>())
			{
				var result = await connector.Connector.ReadOdbcDataAsync(Good, "SELECT name FROM items WHERE id = 1", 30);

				Assert.True(result.IsSuccess, result.ErrorMessage);
				Assert.Equal("Bolt", result.Table.ToDataTable().Rows[0][0]);
			}
		}

		[Fact]
		public void ReadOdbcData_WrongQuery_CarriesTheDatabaseMessage()
		{
			using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>())
			{
				var result = connector.Connector.ReadOdbcData(Good, "SELECT * FROM no_such_table", 30);

				Assert.False(result.IsSuccess);
				// A failed query is reported as IsSuccess false with a null table and the
				// database's message, not as an exception.
				Assert.Null(result.Table);
				Assert.Contains("relation \"no_such_table\" does not exist", result.ErrorMessage);
			}
		}

		[Fact]
		public void CheckOdbcConnection_ReportsGoodAndBadConnections()
		{
			using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>())
			{
				var good = connector.Connector.CheckOdbcConnection(Good);
				var bad = connector.Connector.CheckOdbcConnection(ConnectorDatabaseFixture.ConnectionString("no_such_database"));

				Assert.True(good.IsSuccess, good.ErrorMessage);
				// A good check leaves ErrorMessage null.
				Assert.Null(good.ErrorMessage);
				Assert.False(bad.IsSuccess);
				Assert.Contains("\"no_such_database\" does not exist", bad.ErrorMessage);
			}
		}

		[Fact]
		public async Task CheckOdbcConnectionAsync_ReportsAGoodConnection()
		{
			using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>())
			{
				var result = await connector.Connector.CheckOdbcConnectionAsync(Good);

				Assert.True(result.IsSuccess, result.ErrorMessage);
			}
		}

		[Fact]
		public void ReadOdbcWorksheets_ListsTheTables()
		{
			using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>())
			{
				var result = connector.Connector.ReadOdbcWorksheets(Good);

				Assert.True(result.IsSuccess, result.ErrorMessage);
				// For this source the worksheets are the database's tables.
				Assert.Contains("items", result.Worksheets);
			}
		}

		[Fact]
		public void ReadOdbcSchema_GivesTheColumnsInOrder()
		{
			using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>())
			{
				var result = connector.Connector.ReadOdbcSchema(Good, "items");

				Assert.True(result.IsSuccess, result.ErrorMessage);
				// The table name is echoed back, with its columns in table order.
				Assert.Equal("items", result.TableName);
				Assert.Equal(new[] { "id", "name", "amount", "delivered" }, result.Columns);
			}
		}

		/// <summary>
		/// The service throws ArgumentException: the helper replies ERROR and the client throws.
		/// </summary>
		[Fact]
		public void ReadOdbcSchema_UnknownWorksheet_ComesBackAsErrorReply()
		{
			using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>())
			{
				// Unlike a bad query, an unknown worksheet becomes a ConnectorException with code
				// CommandError. The exception type raised inside the helper is kept in
				// ExceptionDetails.
				var ex = Assert.Throws<ConnectorException>(() => connector.Connector.ReadOdbcSchema(Good, "no_such_sheet"));

				Assert.Equal(ConnectorExceptionCode.CommandError, ex.Code);
				Assert.Equal("Unknown WorkSheet", ex.Message);
				Assert.Contains("ArgumentException", ex.ExceptionDetails);

				// the helper keeps serving after an ERROR reply
				Assert.True(connector.Connector.CheckOdbcConnection(Good).IsSuccess);
			}
		}

		[Fact]
		public void GetOdbcDriverNames_ListsTheInstalledDrivers()
		{
			using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>())
			{
				// Expects the driver named by the connection strings above among the names the
				// helper reports.
				Assert.Contains("PostgreSQL Unicode", connector.Connector.GetOdbcDriverNames());
			}
		}

		[Fact]
		public async Task GetPlatformInfo_ReportsTheHelperProcess()
		{
			using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(PlatformBitness.x64))
			{
				var result = await connector.Connector.GetPlatformInfoAsync();

				// Is64BitProcess is true because the x64 helper was requested, whatever the
				// bitness of the test process.
				Assert.Equal(Environment.Is64BitOperatingSystem, result.Is64BitOperatingSystem);
				Assert.True(result.Is64BitProcess);
			}
		}

		[Fact]
		public void CreateProxy_AllSlotsTaken_TimesOut()
		{
			// DataSource modules run at most 4 processes each.
			var proxies = Enumerable.Range(0, 4).Select(_ => ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(PlatformBitness.x86)).ToList();
			// Four x86 proxies fill all slots, so a fifth request waiting 200 ms is expected to
			// fail with Timeout.
			try
			{
				var ex = Assert.Throws<ConnectorException>(() => ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(PlatformBitness.x86, TimeSpan.FromMilliseconds(200)));

				Assert.Equal(ConnectorExceptionCode.Timeout, ex.Code);
			}
			finally
			{
				// Disposing the four releases their slots, and the proxy below is expected to get
				// one within 5 seconds.
				proxies.ForEach(p => p.Dispose());
			}

			// freed slots serve again
			using (var connector = ConnectorFactory.CreateProxy<IDataSourceProviderAsync>(PlatformBitness.x86, TimeSpan.FromSeconds(5)))
				Assert.True(connector.Connector.CheckOdbcConnection(Good).IsSuccess);
		}

		/// <summary>
		/// The x64 helper executable is looked up next to the assembly that defines
		/// ConnectorClient.
		/// </summary>
		static string HelperPath => Path.Combine(Path.GetDirectoryName(typeof(ConnectorClient).Assembly.Location), "DataSourceX64Connector.exe");

		/// <summary>
		/// A service the helper does not serve ends it with a fatal line on stderr.
		/// </summary>
		[Fact]
		public void RunCommand_UnservedService_IsFatal()
		{
			using (var client = new ConnectorClient(HelperPath))
			{
				// These two tests use ConnectorClient without the factory, so the process is
				// started explicitly before any command.
				client.StartProcess();

				// The DataSource helper does not serve IOraDbProvider. The client reports the
				// helper's message and exception type with code Fatal.
				var ex = Assert.Throws<ConnectorException>(() => client.RunCommand<object>(typeof(IOraDbProvider).FullName, "TestConnection", "settings"));

				Assert.Equal(ConnectorExceptionCode.Fatal, ex.Code);
				Assert.Equal($"service '{typeof(IOraDbProvider).FullName}' is not served by this connector", ex.Message);
				Assert.Contains("InvalidOperationException", ex.ExceptionDetails);
			}
		}

		/// <summary>
		/// Dispose sends EXIT: the helper ends by itself, well before the 10 s kill.
		/// </summary>
		[Fact]
		public void Dispose_SendsExit_AndTheHelperEnds()
		{
			var client = new ConnectorClient(HelperPath);
			client.StartProcess();
			// One real round trip first, so the helper is known to be serving before Dispose.
			Assert.False(client.RunCommand<PlatformInfoResult>(typeof(IDataSourceProvider).FullName, nameof(IDataSourceProvider.GetPlatformInfo)) is null);
			// The Process is taken before Dispose, since Dispose clears ProcessId (asserted last).
			var process = Process.GetProcessById(client.ProcessId.Value);

			var watch = Stopwatch.StartNew();
			client.Dispose();

			// An exit within a second with code 0 shows a normal end of the helper.
			Assert.True(process.WaitForExit(1000));
			// Dispose itself returned in under 5 seconds, so it did not wait for its kill timeout.
			Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), watch.Elapsed.ToString());
			Assert.Equal(0, process.ExitCode);
			Assert.Null(client.ProcessId);
		}
	}

	/// <summary>
	/// ConnectorWorker.Run over in-memory streams with a small provider.
	/// </summary>
	public class ConnectorWorkerTests
	{
		/// <summary>
		/// A small service for the worker to serve: Add writes to the console before returning, and
		/// Fail throws.
		/// </summary>
		public interface IChattyProvider
		{
			int Add(int a, int b);

			string Fail(string message);
		}

		class ChattyProvider : IChattyProvider
		{
			public int Add(int a, int b)
			{
				// The test expects this text to land in the error writer, not among the replies.
				Console.WriteLine("stray output");
				Console.Out.Flush();
				return a + b;
			}

			public string Fail(string message) => throw new InvalidOperationException(message);
		}

		/// <summary>
		/// Counts factory calls and closings, so tests can check how often the worker builds a
		/// service and whether its close hook runs.
		/// </summary>
		class TestWorker : ConnectorWorker
		{
			public int Instances;

			public int Closings;

			public TestWorker()
			{
				// The factory runs once per command, as the instance counts in the tests show.
				RegisterService<IChattyProvider>(w => { Instances++; return new ChattyProvider(); });
			}

			protected override void BeforeApplicationClosing()
			{
				Closings++;
				// Calls the base method so the worker's own closing still runs.
				base.BeforeApplicationClosing();
			}
		}

		/// <summary>
		/// Each argument is serialized to JSON on its own, and the array of those strings is
		/// serialized again. Add(2, 3) gives ["2","3"], 9 characters. The header carries the
		/// service's full name, the method and that length, which tells the reader exactly how much
		/// follows the newline.
		/// </summary>
		static string Run(string methodName, params object[] args)
		{
			var data = JsonConvert.SerializeObject(args.Select(a => JsonConvert.SerializeObject(a)).ToArray());
			return new ConnectorCommand("RUN", new ConnectorCommand.ConnectorCommandParams(typeof(IChattyProvider).FullName, methodName), data.Length).BuildHeader() + "\n" + data;
		}

		/// <summary>
		/// Run is non-public and takes a reader plus stdout and stderr writers, so it is found by
		/// reflection with that exact parameter list. Console.Out and Console.Error are saved and
		/// restored because the worker redirects console output while running, as the stray-output
		/// test shows.
		/// </summary>
		static (string output, string error) RunWorker(TestWorker worker, string input)
		{
			var output = new StringWriter();
			var error = new StringWriter();
			var stdout = Console.Out;
			var stderr = Console.Error;
			try
			{
				typeof(ConnectorWorker).GetMethod("Run", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(TextReader), typeof(TextWriter), typeof(TextWriter) }, null)
					.Invoke(worker, new object[] { new StringReader(input), output, error });
			}
			finally
			{
				Console.SetOut(stdout);
				Console.SetError(stderr);
			}

			return (output.ToString(), error.ToString());
		}

		/// <summary>
		/// Reads each reply as a header line followed by exactly DataLength characters, with no
		/// length read as empty data. The next header is expected to start right after the data.
		/// </summary>
		static List<(ConnectorCommand command, string data)> ReadReplies(string output)
		{
			var replies = new List<(ConnectorCommand, string)>();
			var reader = new StringReader(output);
			string header;
			while ((header = reader.ReadLine()) != null)
			{
				var command = ConnectorCommand.Parse(header);
				var buffer = new char[command.DataLength ?? 0];
				reader.Read(buffer, 0, buffer.Length);
				replies.Add((command, new string(buffer)));
			}

			return replies;
		}

		[Fact]
		public void ProviderConsoleOutput_StaysOffTheReplyStream()
		{
			var worker = new TestWorker();

			// Two commands in one input. The worker answers them in turn until the input ends.
			var (output, error) = RunWorker(worker, Run("Add", 2, 3) + Run("Add", 4, 5));

			var replies = ReadReplies(output);
			Assert.Equal(new[] { "RESULT", "RESULT" }, replies.Select(r => r.command.Command));
			// Reply data is the JSON of each return value: 5 and 9.
			Assert.Equal(new[] { "5", "9" }, replies.Select(r => r.data));
			Assert.Contains("stray output", error);
			// a new service instance per command; EOF closes like EXIT
			Assert.Equal(2, worker.Instances);
			Assert.Equal(1, worker.Closings);
		}

		[Fact]
		public void ProviderException_IsAnErrorReply_WithTheOriginalMessage()
		{
			var (output, _) = RunWorker(new TestWorker(), Run("Fail", "no such vendor"));

			var reply = ReadReplies(output).Single();
			Assert.Equal("ERROR", reply.command.Command);
			// An ERROR reply carries a CommandProcessingError holding the exception's own message
			// and a detailed text that starts with the exception type.
			var error = JsonConvert.DeserializeObject<CommandProcessingError>(reply.data);
			Assert.Equal("no such vendor", error.Message);
			Assert.StartsWith("System.InvalidOperationException", error.DetailedInfo);
		}

		[Fact]
		public void Exit_StopsTheWorker_BeforeLaterCommands()
		{
			var worker = new TestWorker();
			// EXIT has neither parameters nor data, so its header stands alone on its line.
			var exit = new ConnectorCommand("EXIT", null, null).BuildHeader() + "\n";

			var (output, _) = RunWorker(worker, Run("Add", 1, 1) + exit + Run("Add", 2, 2));

			// Only the first Add is answered. The Add after EXIT never gets a service instance.
			Assert.Single(ReadReplies(output));
			Assert.Equal(1, worker.Instances);
			Assert.Equal(1, worker.Closings);
		}

		[Fact]
		public void UnreadableHeader_WritesAFatalLine()
		{
			var worker = new TestWorker();

			// HELLO is no known header, so the worker stops at once. Nothing reaches the output,
			// and the Add after it never runs.
			var (output, error) = RunWorker(worker, "HELLO\n" + Run("Add", 1, 1));

			Assert.Equal("", output);
			// The fatal text is encoded to fit on one line after FatalMarker, and
			// DecodeWritableMessage restores it, including the newline between message and
			// exception type. TrimEnd drops a carriage return left over from splitting CRLF lines
			// on '\n'.
			var fatal = error.Split('\n').Single(l => l.StartsWith(ConnectorBase.FatalMarker));
			var text = ConnectorBase.DecodeWritableMessage(fatal.Substring(ConnectorBase.FatalMarker.Length).TrimEnd('\r'));
			Assert.StartsWith("unsupported command header: 'HELLO'" + Environment.NewLine + "System.IO.InvalidDataException", text);
			Assert.Equal(0, worker.Instances);
		}
	}
}
