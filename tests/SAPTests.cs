using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Connector.Client;
using Connector.Interfaces;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The SAP helper (x64\SAPx64Connector.exe) started through ConnectorFactory, over the RFC stand-in: the SAP
	/// system is a SQLite database made per test (Mono's Mono.Data.Sqlite), named by the settings' Server.
	/// </summary>
	public class SAPTests : IDisposable
	{
		readonly string database = Path.Combine(Path.GetTempPath(), "saptests_" + Guid.NewGuid().ToString("N") + ".db");

		public SAPTests()
		{
			var type = Type.GetType("Mono.Data.Sqlite.SqliteConnection, Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true);
			using (var connection = (DbConnection)Activator.CreateInstance(type, "Data Source=" + database))
			{
				connection.Open();
				foreach (var sql in new[]
				{
					"CREATE TABLE USR02 (MANDT TEXT, BNAME TEXT, PASSWORD TEXT, FIRSTNAME TEXT, LASTNAME TEXT)",
					"INSERT INTO USR02 VALUES ('100', 'RFCUSER', 'secret', 'Rfc', 'User')",
					"CREATE TABLE SKB1 (BUKRS TEXT, SAKNR TEXT)",
					"CREATE TABLE SKAT (SAKNR TEXT, TXT20 TEXT, TXT50 TEXT)",
					"INSERT INTO SKB1 VALUES ('1000', '0000400000'), ('1000', '0000410000'), ('2000', '0000999999')",
					"INSERT INTO SKAT VALUES ('0000400000', 'Materials', 'Consumption of materials'), ('0000410000', 'Services', 'Purchased services')",
					"CREATE TABLE BKPF (MANDT TEXT, BUKRS TEXT, BELNR TEXT, GJAHR TEXT, BLART TEXT, BLDAT TEXT, BUDAT TEXT, XBLNR TEXT, BKTXT TEXT, USNAM TEXT)",
					"CREATE TABLE BSEG (MANDT TEXT, BUKRS TEXT, BELNR TEXT, GJAHR TEXT, BUZEI TEXT, KOART TEXT, SHKZG TEXT, LIFNR TEXT, HKONT TEXT, KOSTL TEXT, WRBTR TEXT, AUGDT TEXT, AUGCP TEXT, AUGBL TEXT)",
					"INSERT INTO BSEG VALUES ('100', '1000', '5100000007', '2024', '001', 'K', 'H', '0000100200', '', '', '250.00', '20240315', '20240316', '1500000001')",
					"INSERT INTO BSEG VALUES ('100', '1000', '5100000007', '2024', '002', 'S', 'S', '', '0000400000', '', '250.00', '', '', '')",
				})
				{
					using (var command = connection.CreateCommand())
					{
						command.CommandText = sql;
						command.ExecuteNonQuery();
					}
				}
			}
		}

		public void Dispose()
		{
			try { File.Delete(database); } catch { }
		}

		SAPConnectionSettings Settings(string password = "secret", string server = null) => new SAPConnectionSettings
		{
			UserLogin = "rfcuser", UserPassword = password, ClientId = "100", SystemId = "DEV", Server = server ?? database, InstanceNo = "00", CompanyCode = "1000"
		};

		static ConnectorProxy<ISAPProviderAsync> Helper() => ConnectorFactory.CreateProxy<ISAPProviderAsync>(PlatformBitness.x64);

		[Fact]
		public void TestConnection_ReportsGoodAndWrongLogins()
		{
			using (var helper = Helper())
			{
				var good = helper.Connector.TestConnection(Settings());
				Assert.Null(good.ErrorMessage);

				Assert.Equal("Name or password is incorrect (repeat logon)", helper.Connector.TestConnection(Settings(password: "wrong")).ErrorMessage);
				// a communication error keeps the text of its ERROR line
				Assert.Equal("partner '/no/such/host:3300' not reached", helper.Connector.TestConnection(Settings(server: "/no/such/host")).ErrorMessage);
			}
		}

		[Fact]
		public void GetGLCodeCatalog_ReadsTheAccountsOfTheCompanyCode()
		{
			using (var helper = Helper())
			{
				var result = helper.Connector.GetGLCodeCatalog(Settings());
				Assert.Null(result.ErrorMessage);
				var table = result.Table.ToDataTable();
				Assert.Equal(2, table.Rows.Count);
				Assert.Contains(table.Rows.Cast<DataRow>(), r => r.ItemArray.Any(v => v?.ToString() == "400000"));
			}
		}

		[Fact]
		public void GetPaymentStatus_ReadsTheClearingOfTheVendorLine()
		{
			using (var helper = Helper())
			{
				var result = helper.Connector.GetPaymentStatus(Settings(), "5100000007", "1000");
				Assert.Null(result.ErrorMessage);
				Assert.Equal(new DateTime(2024, 3, 15), result.ClearingDate);
				Assert.Equal("1500000001", result.ClearingDocument);
				Assert.True(result.IsPaid);
				Assert.Equal(250m, result.PaidAmount);
			}
		}
	}
}
