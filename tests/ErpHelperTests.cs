/*
 * Tests the helper processes that ConnectorFactory.CreateProxy starts for a chosen bitness,
 * calling them through proxy.Connector and disposing the proxy at the end of each test.
 * IClassFixture creates ErpHelperFixture once for the class. It recreates two PostgreSQL databases
 * and a role over ODBC, then creates and seeds a company folder through SAPbobsCOM, so every test
 * shares that data and later tests see what earlier ones posted. Results are judged by
 * ErrorMessage and flags on the returned objects and by reading rows back with Query or SapQuery.
 * GP voucher and receipt numbers come from the database, so they are compared with the value just
 * fetched rather than with fixed numbers.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Connector.Client;
using Connector.Interfaces;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Data for the Oracle, SAP B1 and GP helpers: PostgreSQL databases erp_helper_ora and erp_helper_gp at 127.0.0.1
	/// (user postgres, trust auth; an Oracle user with a password checked by the Oracle stand-in), and a SAP B1
	/// company file in a temporary folder.
	/// </summary>
	public class ErpHelperFixture : IDisposable
	{
		public const string OraDb = "erp_helper_ora", GpDb = "erp_helper_gp", OraUser = "erp_helper_scott", OraPassword = "tiger";
		/// <summary>
		/// Environment variables override host and port; without them the local default PostgreSQL
		/// address is used.
		/// </summary>
		public static string Host => Environment.GetEnvironmentVariable("CONNECTOR_TEST_PGHOST") ?? "127.0.0.1";
		public static string Port => Environment.GetEnvironmentVariable("CONNECTOR_TEST_PGPORT") ?? "5432";
		/// <summary>
		/// The ODBC string used to build and read the databases connects as postgres with no
		/// password.
		/// </summary>
		public static string Odbc(string db) => $"Driver={{PostgreSQL Unicode}};Server={Host};Port={Port};Database={db};Uid=postgres;";
		/// <summary>
		/// GP helpers take this Data Source "host,port" form, pointed at the same PostgreSQL server
		/// and the GP database by default.
		/// </summary>
		public static string GpConnectionString(string db = GpDb) => $"Data Source={Host},{Port};Initial Catalog={db};User ID=postgres";
		/// <summary>
		/// DataSource has the form host:port/database; the default password equals the one the role
		/// gets in the constructor, so any other value should be refused.
		/// </summary>
		public static OraDbConnectionSettings Ora(string password = OraPassword) =>
			new OraDbConnectionSettings { DataSource = $"{Host}:{Port}/{OraDb}", UserLogin = OraUser, UserPassword = password };

		/// <summary>
		/// A GUID-named temp folder per fixture instance keeps the company data of separate runs
		/// apart.
		/// </summary>
		public readonly string SapServer = Path.Combine(Path.GetTempPath(), "erp_helper_sap_" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// "secret" is the password the company is created with; tests pass another value to get a
		/// login failure.
		/// </summary>
		public SAPB1ConnectionSettings Sap(string password = "secret") =>
			new SAPB1ConnectionSettings { Server = SapServer, CompanyDB = "SBODEMO", UserLogin = "manager", UserPassword = password };

		public ErpHelperFixture()
		{
			// Drops both databases with FORCE so leftovers from an earlier run go even with open
			// sessions. The DO block creates the role only when missing, and the password is then
			// set on every run.
			Execute(Odbc("postgres"), $"DROP DATABASE IF EXISTS {OraDb} WITH (FORCE)", $"CREATE DATABASE {OraDb}",
				$"DROP DATABASE IF EXISTS {GpDb} WITH (FORCE)", $"CREATE DATABASE {GpDb}",
				$"DO $$ BEGIN IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '{OraUser}') THEN CREATE ROLE {OraUser} LOGIN; END IF; END $$",
				$"ALTER ROLE {OraUser} PASSWORD '{OraPassword}'");
			// Runs in the Oracle-side database: a one-row view named dual, the ap_lookup rows read
			// by the ProcessQuery test, and SELECT grants for the test role.
			Execute(Odbc(OraDb), "CREATE VIEW dual AS SELECT 'X'::varchar(1) AS dummy",
				"CREATE TABLE ap_lookup (invoice_no varchar(20), vendor varchar(40), amount numeric(12,2))",
				"INSERT INTO ap_lookup VALUES ('INV-1', 'Acme', 100.50), ('INV-2', 'Globex', 20)",
				$"GRANT SELECT ON dual, ap_lookup TO {OraUser}",
				// Catalog grants are kept per database: the stand-in reads the user's password verifier here.
				$"GRANT SELECT ON pg_authid TO {OraUser}");

			Directory.CreateDirectory(SapServer);
			// Creates the company with the manager login that Sap() and SapQuery use; Connect
			// returns 0 on success, which the assert demands before seeding.
			SAPbobsCOM.CompanyDatabase.Create(SapServer, "SBODEMO", "manager", "secret");
			var company = new SAPbobsCOM.Company { Server = SapServer, CompanyDB = "SBODEMO", UserName = "manager", Password = "secret" };
			Assert.Equal(0, company.Connect());
			var rs = (SAPbobsCOM.Recordset)company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
			foreach (var sql in new[]
			{
				"insert into OCTG values (1, 'Net 30')",
				"insert into OCRD values ('V100', 'Acme Supplies', 'S', 1), ('V200', 'O''Brien Parts', 'S', null), ('C100', 'Big Customer', 'C', 1)",
				"insert into OITM (ItemCode, ItemName, OnHand) values ('AB-XYZ-100', 'Steel Rod', 5), ('BOLT', 'Bolt', 0)",
				"insert into OACT (AcctCode, AcctName, FormatCode, Segment_0, Segment_1) values ('_SYS1', 'Office expenses', '610001', '6100', '01')",
				"insert into OSTC values ('EX', 'Exempt')",
				"insert into OBPL values (1, 'Main', '12-345', 'N')",
				// A purchase order (DocNum 500, vendor reference PO-77) with two lines, and a goods receipt of its first line.
				"insert into OPOR (DocEntry, DocNum, ObjType, CardCode, CardName, NumAtCard, DocDate, DocDueDate, CreationDate, DocType, DocTotal, DocumentStatus, Cancelled) values (7, 500, 22, 'V100', 'Acme Supplies', 'PO-77', '2026-01-05', '2026-02-05', '2026-01-05', 'I', 250, 'O', 'N')",
				"insert into POR1 (DocEntry, LineNum, ItemCode, ItemDescription, Price, Quantity, LineTotal, OpenQty, LineStatus, UseBaseUn, UomCode, UomCode2, unitMsr, unitMsr2) values (7, 0, 'AB-XYZ-100', 'Steel Rod', 10, 10, 100, 10, 'O', 'N', 'EA', 'BOX', 'Each', 'Box'), (7, 1, 'BOLT', 'Bolt', 1.5, 100, 150, 100, 'O', 'T', 'EA', 'BOX', 'Each', 'Box')",
				"insert into OPDN (DocEntry, DocNum, ObjType, CardCode, CardName, NumAtCard, DocDate, CreationDate, DocType, DocTotal, DocumentStatus, Cancelled) values (3, 900, 20, 'V100', 'Acme Supplies', 'PO-77', '2026-01-10', '2026-01-10', 'I', 40, 'O', 'N')",
				"insert into PDN1 (DocEntry, LineNum, ItemCode, Price, Quantity, LineTotal, OpenInvQty, BaseEntry, BaseLine, BaseType, LineStatus) values (3, 0, 'AB-XYZ-100', 10, 4, 40, 4, 7, 0, 22, 'O')",
			})
				rs.DoQuery(sql);
			company.Disconnect();
		}

		/// <summary>
		/// Runs the statements in order on one open connection, since later ones depend on earlier
		/// ones; the first failure throws and skips the rest.
		/// </summary>
		public static void Execute(string connectionString, params string[] sqls)
		{
			using (var connection = new OdbcConnection(connectionString))
			{
				connection.Open();
				foreach (var sql in sqls)
					using (var command = new OdbcCommand(sql, connection))
						command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The adapter opens and closes its own connection from the string and fills the table with
		/// every row of the result.
		/// </summary>
		public static DataTable Query(string connectionString, string sql)
		{
			var table = new DataTable();
			using (var adapter = new OdbcDataAdapter(sql, connectionString))
				adapter.Fill(table);
			return table;
		}

		/// <summary>
		/// Opens a new company session for each query and closes it after copying the rows. Columns
		/// are typed object, nulls are stored as DBNull.Value, and the loop reads until EoF.
		/// </summary>
		public DataTable SapQuery(string sql)
		{
			var company = new SAPbobsCOM.Company { Server = SapServer, CompanyDB = "SBODEMO", UserName = "manager", Password = "secret" };
			Assert.Equal(0, company.Connect());
			var rs = (SAPbobsCOM.Recordset)company.GetBusinessObject(SAPbobsCOM.BoObjectTypes.BoRecordset);
			rs.DoQuery(sql);
			var table = new DataTable();
			for (int i = 0; i < rs.Fields.Count; i++)
				table.Columns.Add(rs.Fields.Item(i).Name, typeof(object));
			for (; !rs.EoF; rs.MoveNext())
				table.Rows.Add(Enumerable.Range(0, rs.Fields.Count).Select(i => rs.Fields.Item(i).Value ?? DBNull.Value).ToArray());
			company.Disconnect();
			return table;
		}

		/// <summary>
		/// Removes only the company folder and ignores any error; the databases are dropped when
		/// the next fixture starts.
		/// </summary>
		public void Dispose()
		{
			try { Directory.Delete(SapServer, true); } catch { }
		}
	}

	/// <summary>
	/// The Oracle (ORADBConnector), SAP Business One (SAPB1Connector) and Dynamics GP (GPConnector) helpers, started by ConnectorFactory beside
	/// Connector.dll, over their stand-ins (stubs/Oracle, stubs/SAPbobsCOM, stubs/eConnect).
	/// </summary>
	public class ErpHelperTests : IClassFixture<ErpHelperFixture>
	{
		readonly ErpHelperFixture data;

		public ErpHelperTests(ErpHelperFixture data) { this.data = data; }

		// ---------------- Oracle

		[Fact]
		public void Oracle_TestConnection_AcceptsThePasswordAndReportsAWrongOne()
		{
			// x64 helper; the x86 one is exercised in the query test below.
			using (var proxy = ConnectorFactory.CreateProxy<IOraDbProviderAsync>(PlatformBitness.x64))
			{
				var good = proxy.Connector.TestConnection(ErpHelperFixture.Ora());
				Assert.Null(good.ErrorMessage);

				var wrong = proxy.Connector.TestConnection(ErpHelperFixture.Ora("scott"));
				// The password "scott" must fail with an ORA-01017 message and a filled Exception.
				Assert.StartsWith("ORA-01017", wrong.ErrorMessage);
				Assert.NotNull(wrong.Exception);
			}
		}

		[Fact]
		public void Oracle_ProcessQuery_ReturnsTheRowsAndRefusesABlankQuery()
		{
			using (var proxy = ConnectorFactory.CreateProxy<IOraDbProviderAsync>(PlatformBitness.x86))
			{
				var result = proxy.Connector.ProcessQuery(ErpHelperFixture.Ora(), "select invoice_no, vendor, amount from ap_lookup order by invoice_no");
				Assert.Null(result.ErrorMessage);
				var table = result.Table.ToDataTable();
				Assert.Equal(new[] { "INV-1", "INV-2" }, table.Rows.Cast<DataRow>().Select(r => (string)r["invoice_no"]));
				Assert.Equal(100.50m, Convert.ToDecimal(table.Rows[0]["amount"]));

				// A whitespace-only query is refused: the message mentions "query" and no table
				// comes back.
				var blank = proxy.Connector.ProcessQuery(ErpHelperFixture.Ora(), "  ");
				Assert.Contains("query", blank.ErrorMessage);
				Assert.Null(blank.Table);
			}
		}

		[Fact]
		public void Oracle_TestSwitch_PrintsOk()
		{
			// Runs the x64 helper executable, found in the x64 folder beside the ConnectorFactory
			// assembly, under mono with /test and the connection switches; its trimmed output must
			// be exactly "OK!".
			var exe = Path.Combine(Path.GetDirectoryName(typeof(ConnectorFactory).Assembly.Location), "x64", "ORADBx64Connector.exe");
			var ora = ErpHelperFixture.Ora();
			var start = new ProcessStartInfo("mono", $"\"{exe}\" /test /ds:{ora.DataSource} /u:{ora.UserLogin} /p:{ora.UserPassword}") { UseShellExecute = false, RedirectStandardOutput = true };
			using (var process = Process.Start(start))
			{
				// Reading all output before WaitForExit keeps a full output pipe from blocking the
				// child.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				Assert.Equal("OK!", output.Trim());
			}
		}

		// ---------------- SAP Business One

		static SAPB1APInvoice ApInvoice(string number, DateTime? postingDate, params SAPB1APInvoiceItem[] items)
		{
			// Every invoice is for vendor V100 and due 30 days ahead; a null PostingDate changes
			// how the duplicate check looks back.
			var invoice = new SAPB1APInvoice { VendorId = "V100", InvoiceNumber = number, PostingDate = postingDate, DueDate = DateTime.Today.AddDays(30) };
			invoice.Items.AddRange(items);
			return invoice;
		}

		[Fact]
		public void SapB1_APInvoice_IsPostedReadBackAndADuplicateIsRefused()
		{
			using (var proxy = ConnectorFactory.CreateProxy<ISAPB1v9ProviderAsync>(PlatformBitness.x64))
			{
				var invoice = ApInvoice("AP-1", DateTime.Today.AddDays(-1), new SAPB1APInvoiceItem { GLAccountId = "6100-01", ItemDescription = "Paper", Qty = 2, Price = 12.5m, TaxCode = "EX" });
				// The third argument is the earliest date the duplicate check considers.
				var posted = proxy.Connector.PostAPInvoice(data.Sap(), invoice, DateTime.Today.AddDays(-30));
				Assert.Null(posted.ErrorMessage);
				Assert.NotNull(posted.DocNum);

				var header = data.SapQuery($"select CardCode, NumAtCard, DocTotal, DocType, DocNum from OPCH where DocEntry = {posted.DocumentId}").Rows[0];
				Assert.Equal("V100", header["CardCode"]);
				// Qty 2 at 12.5 gives DocTotal 25.0, and a line with a GL account but no item code
				// posts as DocType S.
				Assert.Equal(25.0, Convert.ToDouble(header["DocTotal"]));
				Assert.Equal("S", header["DocType"]);
				Assert.Equal(posted.DocNum, Convert.ToInt32(header["DocNum"]));
				// The format code 6100-01 is posted to the account it names.
				Assert.Equal("_SYS1", data.SapQuery($"select AccountCode from PCH1 where DocEntry = {posted.DocumentId}").Rows[0][0]);

				// Posting the same invoice again must be flagged duplicate, name the first
				// DocumentId and post nothing.
				var again = proxy.Connector.PostAPInvoice(data.Sap(), invoice, DateTime.Today.AddDays(-30));
				Assert.True(again.IsDuplicate);
				Assert.Equal($"Duplicate invoice document No {posted.DocumentId} found", again.ErrorMessage);
				Assert.Null(again.DocumentId);
			}
		}

		[Fact]
		public void SapB1_DuplicateCheck_WithoutPostingDate_LooksBackToTheMinimumDateOnly()
		{
			using (var proxy = ConnectorFactory.CreateProxy<ISAPB1v10ProviderAsync>(PlatformBitness.x86))
			{
				var line = new SAPB1APInvoiceItem { GLAccountId = "_SYS1", Qty = 1, Price = 40m };
				// First posting is dated 10 days back, with no minimum date.
				Assert.Null(proxy.Connector.PostAPInvoice(data.Sap(), ApInvoice("AP-WIN", DateTime.Today.AddDays(-10), line), null).ErrorMessage);

				// No posting date: every document from the minimum date on is a candidate.
				var inWindow = proxy.Connector.PostAPInvoice(data.Sap(), ApInvoice("AP-WIN", null, line), DateTime.Today.AddDays(-20));
				Assert.True(inWindow.IsDuplicate);

				// With the minimum date 5 days back, the invoice from 10 days back is not
				// considered, so AP-WIN posts again; NotEqual(true) accepts either false or null.
				var outOfWindow = proxy.Connector.PostAPInvoice(data.Sap(), ApInvoice("AP-WIN", null, line), DateTime.Today.AddDays(-5));
				Assert.Null(outOfWindow.ErrorMessage);
				Assert.NotEqual(true, outOfWindow.IsDuplicate);
			}
		}

		[Fact]
		public void SapB1_InvoiceLines_AreLinkedToThePurchaseOrderAndGoodsReceiptLines()
		{
			using (var proxy = ConnectorFactory.CreateProxy<ISAPB1v9ProviderAsync>(PlatformBitness.x64))
			{
				// A PO reference by DocNum without POLineNo is refused with a message naming the
				// line's ItemDescription.
				var missingLine = proxy.Connector.PostAPInvoice(data.Sap(), ApInvoice("AP-PO0", null, new SAPB1APInvoiceItem { ItemCode = "BOLT", ItemDescription = "Bolts", BasePODocNum = 500, Qty = 1 }), null);
				Assert.Equal("PO line number should be specified for item 'Bolts'.", missingLine.ErrorMessage);

				var invoice = ApInvoice("AP-PO", null,
					new SAPB1APInvoiceItem { ItemCode = "BOLT", BasePONumber = "PO-77", POLineNo = 2, Qty = 30, Price = 1.5m },
					new SAPB1APInvoiceItem { ItemCode = "AB-XYZ-100", BaseGRDocNum = 900, BaseGRLineNo = 1, Qty = 4, Price = 10m });
				var posted = proxy.Connector.PostAPInvoice(data.Sap(), invoice, null);
				Assert.Null(posted.ErrorMessage);

				var lines = data.SapQuery($"select BaseType, BaseEntry, BaseLine from PCH1 where DocEntry = {posted.DocumentId} order by LineNum");
				Assert.Equal(new object[] { 22, 7, 1 }, lines.Rows[0].ItemArray);
				Assert.Equal(new object[] { 20, 3, 0 }, lines.Rows[1].ItemArray);
				// Invoicing 30 of the 100 open bolts leaves an OpenQty of 70 on the PO line.
				Assert.Equal(70.0, Convert.ToDouble(data.SapQuery("select OpenQty from POR1 where DocEntry = 7 and LineNum = 1").Rows[0][0]));
			}
		}

		[Fact]
		public void SapB1_PurchaseOrderAndItsGoodsReceiptsAreFound()
		{
			using (var proxy = ConnectorFactory.CreateProxy<ISAPB1v9ProviderAsync>(PlatformBitness.x64))
			{
				// Lookup by NumAtCard; line numbers come back one-based, 1 and 2 for LineNum 0 and
				// 1.
				var found = proxy.Connector.FindPurchaseOrder(data.Sap(), new SAPB1FindDocumentRequest { NumAtCard = "PO-77" });
				Assert.Null(found.ErrorMessage);
				Assert.True(found.IsSingleDocFound);
				Assert.Equal(500, found.PurchaseOrder.DocNum);
				Assert.Equal("Acme Supplies", found.PurchaseOrder.VendorName);
				Assert.Equal(new[] { 1, 2 }, found.PurchaseOrder.Lines.Select(l => l.LineNo));
				// UseBaseUn = 'T' takes the second unit of measure.
				Assert.Equal(new[] { "EA", "BOX" }, found.PurchaseOrder.Lines.Select(l => l.UoMCode));

				// Receipts are found by the PO's DocNum 500, and only receipt 900 refers to it.
				var grs = proxy.Connector.FindGRForPurchaseOrder(data.Sap(), new SAPB1FindDocumentRequest { DocNum = 500 });
				Assert.Null(grs.ErrorMessage);
				Assert.Equal(900, Assert.Single(grs.GoodsReceipts).DocNum);
				Assert.Equal("AB-XYZ-100", grs.GoodsReceipts[0].Lines[0].ItemCode);
				Assert.NotNull(grs.GoodsReceipts[0].Lines[0].InventoryOpenQuantity);
			}
		}

		[Fact]
		public void SapB1_GoodsReceipt_FillsTheBatchNumberTemplate()
		{
			using (var proxy = ConnectorFactory.CreateProxy<ISAPB1v9ProviderAsync>(PlatformBitness.x64))
			{
				var receipt = new SAPB1GoodsReceipt { PurchaseOrderNo = "PO77", Remarks = "dock 3" };
				// The placeholders give PO77 from PurchaseOrderNo, XYZ as the middle part of
				// AB-XYZ-100, and WO5 from WorkOrder, even though wo# is lower case.
				receipt.Items.Add(new SAPB1GoodsReceiptItem { ItemCode = "AB-XYZ-100", Qty = 3, UnitPrice = 10m, BatchNumberTemplate = "{PO#}-{ITEMPART}-{wo#}", WorkOrder = "WO5" });
				var result = proxy.Connector.PostGoodsReceipt(data.Sap(), receipt);
				Assert.Null(result.ErrorMessage);
				Assert.Equal("PO77-XYZ-WO5", data.SapQuery($"select BatchNumber from DocumentBatches where ObjType = 59 and DocEntry = {result.DocumentId}").Rows[0][0]);
			}
		}

		[Fact]
		public void SapB1_Catalogs_AndAWrongLogin()
		{
			using (var proxy = ConnectorFactory.CreateProxy<ISAPB1v10ProviderAsync>(PlatformBitness.x64))
			{
				var vendors = proxy.Connector.GetVendorsCatalog(data.Sap()).Table.ToDataTable();
				// C100 is a customer and is left out; V200 has no terms group, so its Term is
				// empty. The rows are sorted before comparing.
				Assert.Equal(new[] { "V100|Acme Supplies|Net 30", "V200|O'Brien Parts|" },
					vendors.Rows.Cast<DataRow>().Select(r => $"{r["Code"]}|{r["Name"]}|{r["Term"]}").OrderBy(s => s));
				var accounts = proxy.Connector.GetAccountsCatalog(data.Sap());
				// The GL Code column shows the account as its segments joined by a dash, 6100-01.
				Assert.Equal("6100-01", accounts.Table.ToDataTable().Rows[0]["GL Code"]);

				var wrong = proxy.Connector.TestConnection(data.Sap("nope"));
				Assert.Equal("Failed to connect: Invalid user name or password.", wrong.ErrorMessage);
			}
		}

		// ---------------- Dynamics GP

		static GP_PMTransactionType Voucher(string voucher, string docNumber, decimal amount, decimal credit)
		{
			// Debits amount to 000-6100-00 and credits the credit argument to 000-2100-00, so
			// unequal values give an unbalanced voucher.
			var transaction = new GP_PMTransactionType
			{
				PMTransactionInsert = new GP_PMTransactionInsert { VCHNUMWK = voucher, VENDORID = "ACME", DOCNUMBR = docNumber, DOCTYPE = 1, DOCDATE = "2026-03-01", DOCAMNT = amount, PRCHAMNT = amount, BACHNUMB = "TALRORIO" },
			};
			transaction.PMDistribution_Items.Add(new GP_PMDistribution_ItemsTaPMDistribution { VCHRNMBR = voucher, DISTTYPE = 6, ACTNUMST = "000-6100-00", DEBITAMT = amount, VENDORID = "ACME", DOCTYPE = 1 });
			transaction.PMDistribution_Items.Add(new GP_PMDistribution_ItemsTaPMDistribution { VCHRNMBR = voucher, DISTTYPE = 2, ACTNUMST = "000-2100-00", CRDTAMNT = credit, VENDORID = "ACME", DOCTYPE = 1 });
			return transaction;
		}

		[Theory]
		[InlineData(PlatformBitness.x64)]
		[InlineData(PlatformBitness.x86)]
		public void Gp_VoucherIsCreatedWithTheNextVoucherNumber(PlatformBitness bitness)
		{
			var cs = ErpHelperFixture.GpConnectionString();
			using (var proxy = ConnectorFactory.CreateProxy<IGPProviderAsync>(bitness))
			{
				Assert.Null(proxy.Connector.TestConnection(cs).ErrorMessage);
				var next = proxy.Connector.GetPMNextVoucherNumber(cs);
				Assert.Null(next.ErrorMessage);
				// The next voucher number is 17 digits.
				Assert.Matches("^[0-9]{17}$", next.VoucherNumber);

				var doc = "INV-" + bitness;
				var created = proxy.Connector.CreatePMTransactionEntity(cs, Voucher(next.VoucherNumber, doc, 120.25m, 120.25m));
				Assert.Null(created.ErrorMessage);

				var row = ErpHelperFixture.Query(ErpHelperFixture.Odbc(ErpHelperFixture.GpDb), $"select vchnumwk, vendorid, prchamnt from pm10000 where docnumbr = '{doc}'").Rows[0];
				Assert.Equal(next.VoucherNumber, row["vchnumwk"]);
				Assert.Equal(120.25m, Convert.ToDecimal(row["prchamnt"]));
				var dists = ErpHelperFixture.Query(ErpHelperFixture.Odbc(ErpHelperFixture.GpDb), $"select actnumst, debitamt, crdtamnt from pm_distribution where vchrnmbr = '{next.VoucherNumber}' order by dstsqnum");
				Assert.Equal(new[] { "000-6100-00", "000-2100-00" }, dists.Rows.Cast<DataRow>().Select(r => (string)r["actnumst"]));

				var following = proxy.Connector.GetPMNextVoucherNumber(cs).VoucherNumber;
				// Creating a voucher advances the sequence by one: if next was 00000000000000041,
				// the following one parses to 42.
				Assert.Equal(long.Parse(next.VoucherNumber) + 1, long.Parse(following));
			}
		}

		[Fact]
		public void Gp_ErrorsAreReportedInTheResult()
		{
			var cs = ErpHelperFixture.GpConnectionString();
			using (var proxy = ConnectorFactory.CreateProxy<IGPProviderAsync>(PlatformBitness.x64))
			{
				var voucher = proxy.Connector.GetPMNextVoucherNumber(cs).VoucherNumber;
				// 50 debit against 45 credit is rejected with no ResultXml, and the voucher number
				// stays free for the next call.
				var unbalanced = proxy.Connector.CreatePMTransactionEntity(cs, Voucher(voucher, "INV-UNB", 50m, 45m));
				Assert.Contains("do not balance", unbalanced.ErrorMessage);
				Assert.Null(unbalanced.ResultXml);

				Assert.Null(proxy.Connector.CreatePMTransactionEntity(cs, Voucher(voucher, "INV-DUP", 50m, 50m)).ErrorMessage);
				// Reusing the voucher number that was just posted is refused with its number in
				// the message.
				var duplicate = proxy.Connector.CreatePMTransactionEntity(cs, Voucher(voucher, "INV-DUP2", 50m, 50m));
				Assert.Equal($"Duplicate voucher number {voucher}.", duplicate.ErrorMessage);

				var noDatabase = proxy.Connector.TestConnection(ErpHelperFixture.GpConnectionString("erp_helper_no_such_db"));
				// An unknown database is reported with its name in the message.
				Assert.Contains("erp_helper_no_such_db", noDatabase.ErrorMessage);
			}
		}

		[Fact]
		public void Gp_MatchInvoiceIsCreatedWithTheNextReceiptNumber()
		{
			var cs = ErpHelperFixture.GpConnectionString();
			using (var proxy = ConnectorFactory.CreateProxy<IGPProviderAsync>(PlatformBitness.x64))
			{
				var receipt = proxy.Connector.GetNextPOPReceiptNumber(cs);
				Assert.Null(receipt.ErrorMessage);
				var match = new GP_POPEnterMatchInvoiceType { PopEnterMatchInvHdr = new GP_PopEnterMatchInvHdr { POPRCTNM = receipt.ReceiptNumber, VENDORID = "ACME", VNDDOCNM = "V-INV-9", receiptdate = "2026-03-02", SUBTOTAL = 30m } };
				match.PopEnterMatchInvLine_Items.Add(new GP_PopEnterMatchInvLine_ItemsTaPopEnterMatchInvLine { POPRCTNM = receipt.ReceiptNumber, PONUMBER = "PO-9", POLNENUM = 16384, ITEMNMBR = "BOLT", QTYINVCD = 20m, UNITCOST = 1.5m, EXTDCOST = 30m, RCPTLNNM = 16384 });
				Assert.Null(proxy.Connector.CreateMatchInvoiceTransactionEntity(cs, match).ErrorMessage);

				var line = ErpHelperFixture.Query(ErpHelperFixture.Odbc(ErpHelperFixture.GpDb), $"select ponumber, qtyinvcd from pop_match_invoice_line where poprctnm = '{receipt.ReceiptNumber}'").Rows[0];
				Assert.Equal("PO-9", line["ponumber"]);
				Assert.Equal(20m, Convert.ToDecimal(line["qtyinvcd"]));
				// Creating the match invoice uses up the receipt number, so the next one differs.
				Assert.NotEqual(receipt.ReceiptNumber, proxy.Connector.GetNextPOPReceiptNumber(cs).ReceiptNumber);
			}
		}
	}
}
