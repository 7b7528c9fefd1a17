/*
 * Creates a throwaway PostgreSQL database for each test from the shipped schema and seeds it with
 * master data. It then drives the InfV connector through ConnectorFactory proxies and checks both
 * the returned objects and the rows left in the tables. InfVDatabase does all setup in its
 * constructor and drops the database in Dispose, so every test wraps its work in a using block.
 * Call opens a new proxy for each connector call. Invoice builds a line-itemised invoice for
 * vendor V1. One test instead runs the connector executable under mono with command-line switches
 * and inspects its standard output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Connector.Client;
using Connector.Interfaces;
using Npgsql;
using Xunit;

namespace Tests
{
	/// <summary>
	/// One database per test, made from the shipped InfVx86Connector/schema/infv_postgres.sql in the PostgreSQL at
	/// 127.0.0.1 (CONNECTOR_TEST_PGHOST/PGPORT; user postgres, trust auth). The helper reaches it as the ERP's data
	/// layer does in legacy Oracle mode: provider Oracle, data source "server/database", through the Oracle stand-in
	/// and a TNSNAMES.ORA entry (TNS_ADMIN) naming the database; it logs on as the role infv_sysadm.
	/// </summary>
	public sealed class InfVDatabase : IDisposable
	{
		/// <summary>
		/// The constructor resets the role to this password every time, so Settings() with no
		/// argument always logs on successfully, while any other value tests a refused logon.
		/// </summary>
		public const string Owner = "infv_sysadm", OwnerPassword = "infv-secret";
		/// <summary>
		/// Both settings are read from the environment on every access and fall back to the
		/// defaults when the variable is unset.
		/// </summary>
		static string Host => Environment.GetEnvironmentVariable("CONNECTOR_TEST_PGHOST") ?? "127.0.0.1";
		static string Port => Environment.GetEnvironmentVariable("CONNECTOR_TEST_PGPORT") ?? "5432";
		/// <summary>
		/// The folder is keyed by process id, so separate test processes keep separate TNSNAMES.ORA
		/// files, while all databases of one process append to the same file.
		/// </summary>
		static readonly string TnsFolder = Path.Combine(Path.GetTempPath(), "infv_tns_" + System.Diagnostics.Process.GetCurrentProcess().Id);
		static readonly object Sync = new object();
		/// <summary>
		/// Only changed inside lock(Sync); together with the process id it keeps database names
		/// unique within a run.
		/// </summary>
		static int counter;

		public readonly string Name;

		/// <summary>
		/// Pooling is off, so each Open makes its own server connection and Dispose really closes
		/// it, leaving no idle sessions on a database about to be dropped.
		/// </summary>
		static string Pg(string database, string user = "postgres") => $"Host={Host};Port={Port};Database={database};Username={user};Pooling=false";

		public InfVDatabase()
		{
			// The role and the grant on pg_authid are shared: test classes running side by side make them one at a time.
			lock (Sync)
			{
				// For example, the third database of process 4242 is infv_test_4242_3; the name is
				// spliced unquoted into SQL and the TNS file, and only lowercase letters, digits
				// and underscores ever go into it.
				Name = $"infv_test_{System.Diagnostics.Process.GetCurrentProcess().Id}_{++counter}";
				// Runs against the maintenance database. CREATE ROLE has no IF NOT EXISTS, hence
				// the DO block. A leftover database with the same name is force-dropped before the
				// new one is created and owned by the role.
				Execute(Pg("postgres"),
					$"DO $$ BEGIN IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '{Owner}') THEN CREATE ROLE {Owner} LOGIN; END IF; END $$",
					$"ALTER ROLE {Owner} PASSWORD '{OwnerPassword}'",
					$"DROP DATABASE IF EXISTS {Name} WITH (FORCE)", $"CREATE DATABASE {Name} OWNER {Owner}");
				// The stand-in checks the password against the role's verifier where the role may read it.
				Execute(Pg(Name), $"GRANT SELECT ON pg_authid TO {Owner}");
			}
			// The schema script is found in a schema folder beside the connector assembly.
			var schema = Path.Combine(Path.GetDirectoryName(typeof(ConnectorFactory).Assembly.Location), "schema", "infv_postgres.sql");
			// The whole script runs as one command while logged on as the owner, so the objects it
			// creates belong to that role; this runs outside the lock because each test has its
			// own database.
			Execute(Pg(Name, Owner), File.ReadAllText(schema));
			lock (Sync)
			{
				// The entry is keyed by the upper-cased database name, with the service name equal
				// to the database name; entries are only ever appended and never removed.
				Directory.CreateDirectory(TnsFolder);
				File.AppendAllText(Path.Combine(TnsFolder, "TNSNAMES.ORA"),
					$"{Name.ToUpperInvariant()} =\n  (DESCRIPTION =\n    (ADDRESS = (PROTOCOL = TCP)(HOST = {Host})(PORT = {Port}))\n    (CONNECT_DATA = (SERVICE_NAME = {Name}))\n  )\n");
				// TNS_ADMIN is process-wide, and every instance sets it to the same folder.
				Environment.SetEnvironmentVariable("TNS_ADMIN", TnsFolder);
			}
			// Master data of the runs: an entity, site and currency, terms, GL accounts, vendors, a part, an open period.
			Run("INSERT INTO currency (id, name, i_curr_digits, tracking_currency, euro_participant, xchg_rate) VALUES ('US', 'US Dollar', 2, 'Y', 'N', 1)",
				"INSERT INTO accounting_entity (id, entity_name, functional_currency_id) VALUES ('E1', 'Entity one', 'US')",
				"INSERT INTO site (id, site_name, entity_id) VALUES ('S1', 'Main site', 'E1')",
				"INSERT INTO terms (id, description, active_flag, net_type, net_days, disc_type, disc_days, disc_percent) VALUES ('N30', 'Net 30', 'Y', 'D', 30, 'D', 10, 2)",
				"INSERT INTO terms (id, description, active_flag, net_type, net_date, disc_type, disc_date, disc_percent) VALUES ('FIX', 'Fixed dates', 'Y', 'E', '2026-03-31', 'E', '2026-02-15', 1.5), ('OLD', 'Retired', 'N', 'A', null, 'A', null, 0)",
				"INSERT INTO account (id, description, type, summary_account, active_flag) VALUES ('2000', 'Payables', 'L', 'N', 'Y'), ('2100', 'PO accrual', 'L', 'N', 'Y'), ('5200', 'Materials', 'E', 'N', 'Y'), ('6100', 'Freight', 'E', 'N', 'Y'), ('9000', 'Closed', 'E', 'N', 'N')",
				"INSERT INTO vendor (id, name, active_flag, def_terms_id, currency_id) VALUES ('V1', 'Acme', 'Y', 'N30', 'US'), ('V2', 'Gone Ltd', 'N', null, 'US')",
				"INSERT INTO part (id, description) VALUES ('P1', 'Steel rod')",
				"INSERT INTO account_period (site_id, acct_year, acct_period, begin_date, end_date, status) VALUES ('S1', 2026, 1, '2026-01-01', '2026-12-31 23:59:59', 'A')",
				"INSERT INTO gl_interface (id, description) VALUES ('PO_ACCRUAL', 'Purchase accrual')",
				"INSERT INTO gl_interface_acct (interface_id, site_id, entity_id, gl_account_id) VALUES ('PO_ACCRUAL', 'S1', 'E1', '2100')");
		}

		/// <summary>
		/// Builds connector settings for this database; the optional password lets a test supply a
		/// wrong one.
		/// </summary>
		public InfVConnectionSettings Settings(string password = OwnerPassword) => new InfVConnectionSettings
		{
			Provider = InfVConnectionProvider.Oracle,
			Server = Host,
			DatabaseName = Name,
			OwnerUser = Owner,
			OwnerPassword = password,
		};

		/// <summary>
		/// Runs as the postgres superuser on the test database, so test setup statements are not
		/// limited by the owner role's rights.
		/// </summary>
		public void Run(params string[] sqls) => Execute(Pg(Name), sqls);

		/// <summary>
		/// Reads every row into an object array in column order; SQL nulls come back as DBNull,
		/// whose ToString is empty, which is where the blank slots in the terms strings below come
		/// from.
		/// </summary>
		public List<object[]> Rows(string sql)
		{
			var rows = new List<object[]>();
			using (var connection = new NpgsqlConnection(Pg(Name)))
			{
				connection.Open();
				using (var command = new NpgsqlCommand(sql, connection))
				using (var reader = command.ExecuteReader())
					while (reader.Read())
					{
						var row = new object[reader.FieldCount];
						reader.GetValues(row);
						rows.Add(row);
					}
			}
			return rows;
		}

		/// <summary>
		/// All statements share one connection and run in order without a transaction: if one
		/// throws, the earlier ones stay applied and the rest are skipped.
		/// </summary>
		static void Execute(string connectionString, params string[] sqls)
		{
			using (var connection = new NpgsqlConnection(connectionString))
			{
				connection.Open();
				foreach (var sql in sqls)
					using (var command = new NpgsqlCommand(sql, connection))
						command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// ClearAllPools drops any pooled connections in this process, and WITH (FORCE) ends
		/// sessions still open on the database, so the drop does not wait on them.
		/// </summary>
		public void Dispose()
		{
			NpgsqlConnection.ClearAllPools();
			Execute(Pg("postgres"), $"DROP DATABASE IF EXISTS {Name} WITH (FORCE)");
		}
	}

	public class InfVTests
	{
		/// <summary>
		/// Each call gets its own proxy, disposed as soon as the job returns, so the result must
		/// not depend on the proxy staying alive.
		/// </summary>
		static T Call<T>(Func<IInfVProviderAsync, T> job)
		{
			using (var proxy = ConnectorFactory.CreateProxy<IInfVProviderAsync>())
				return job(proxy.Connector);
		}

		/// <summary>
		/// The total is passed separately from the lines so a test can make them disagree. Each
		/// (account, amount) pair becomes one item with reference "ref " plus the account, and both
		/// dates fall inside the seeded open period.
		/// </summary>
		static InfVInvoice Invoice(string invoiceId, decimal total, params (string account, decimal amount)[] lines)
		{
			var invoice = new InfVInvoice { VendorID = "V1", InvoiceID = invoiceId, Total = total, PayableAccount = "2000", InvoiceDate = new DateTime(2026, 1, 10), PostingDate = new DateTime(2026, 1, 12) };
			foreach (var line in lines)
				invoice.Items.Add(new InfVInvoiceItem { Reference = "ref " + line.account, Amount = line.amount, GLAccountID = line.account });
			return invoice;
		}

		[Fact]
		public void TestConnection_OpensWithTheOwnerLogin_AndReportsAWrongPassword()
		{
			using (var db = new InfVDatabase())
			{
				// The good logon reports no error message at all.
				var good = Call(c => c.TestConnection(db.Settings()));
				Assert.Null(good.ErrorMessage);
				var wrong = Call(c => c.TestConnection(db.Settings("wrong")));
				// A wrong password comes back as an Oracle-style logon error text plus the caught
				// exception, rather than as a thrown exception.
				Assert.Contains("ORA-01017", wrong.ErrorMessage);
				Assert.NotNull(wrong.Exception);
			}
		}

		[Fact]
		public void LoadCatalog_ListsActiveVendorsAccountsTerms_AndAllSitesAndParts()
		{
			using (var db = new InfVDatabase())
			{
				string[][] Rows(InfVCatalogType type)
				{
					var result = Call(c => c.LoadCatalog(type, db.Settings()));
					Assert.Null(result.ErrorMessage);
					return result.Data.ToDataTable().Rows.Cast<System.Data.DataRow>().Select(r => r.ItemArray.Select(v => v.ToString()).ToArray()).ToArray();
				}
				// Vendor V2 is inactive and left out; the third column is the vendor's default
				// terms.
				Assert.Equal(new[] { new[] { "V1", "Acme", "N30" } }, Rows(InfVCatalogType.Vendor));
				// Account 9000 is inactive and not listed; likewise terms OLD is missing from the
				// next check.
				Assert.Equal(new[] { "2000", "2100", "5200", "6100" }, Rows(InfVCatalogType.Account).Select(r => r[0]).OrderBy(x => x));
				Assert.Equal(new[] { "FIX", "N30" }, Rows(InfVCatalogType.Terms).Select(r => r[0]).OrderBy(x => x));
				Assert.Equal(new[] { new[] { "S1", "Main site" } }, Rows(InfVCatalogType.Site));
				Assert.Equal(new[] { new[] { "P1", "Steel rod" } }, Rows(InfVCatalogType.Part));
				// An unsupported catalog type is reported in ErrorMessage rather than thrown.
				Assert.Equal("LoadCatalog: invalid catalog type", Call(c => c.LoadCatalog(InfVCatalogType.PaymentMethod, db.Settings())).ErrorMessage);
			}
		}

		[Fact]
		public void CreateInvoice_WritesANumberedPayable_AndRefusesTheDuplicate()
		{
			using (var db = new InfVDatabase())
			{
				var invoice = Invoice("INV-1", 3500.10m, ("5200", 2000.00m), ("5200", 1500.10m));
				var created = Call(c => c.CreateInvoice(invoice, true, db.Settings()));
				Assert.Null(created.ErrorMessage);
				// The first voucher number handed out in a fresh database.
				Assert.Equal("V000001", created.VoucherId);
				var header = db.Rows("SELECT vendor_id, invoice_id, total_amount, pay_status, site_id, payb_gl_acct_id, user_id FROM payable").Single();
				Assert.Equal(new object[] { "V1", "INV-1", 3500.10m, "H", "S1", "2000", "LORLEREX" }, header);
				// Each item keeps its own numbered line, starting at 1, even when both lines use
				// the same account.
				Assert.Equal(new[] { "1 2000.00 5200", "2 1500.10 5200" }, db.Rows("SELECT line_no, amount, gl_account_id FROM payable_line WHERE voucher_id = 'V000001' ORDER BY line_no").Select(r => string.Join(" ", r)));

				// Same vendor and invoice id but different lines: the duplicate check refuses it
				// without an error, returns no voucher, names the existing one, and writes
				// nothing.
				var again = Call(c => c.CreateInvoice(Invoice("INV-1", 3500.10m, ("5200", 3500.10m)), true, db.Settings()));
				Assert.Null(again.ErrorMessage);
				Assert.Null(again.VoucherId);
				Assert.Equal(new[] { "V000001" }, again.DuplicateInvoices);
				Assert.Single(db.Rows("SELECT voucher_id FROM payable"));
			}
		}

		[Fact]
		public void CreateInvoice_DistributesDebitsPerExpenseAccountAgainstOneCreditToThePayableAccount()
		{
			using (var db = new InfVDatabase())
			{
				var created = Call(c => c.CreateInvoice(Invoice("INV-2", 160m, ("5200", 100m), ("6100", 40m), ("5200", 20m)), false, db.Settings()));
				Assert.Null(created.ErrorMessage);
				// Sorting amount_type descending puts the DR rows before the CR row.
				var dist = db.Rows("SELECT amount_type, gl_account_id, amount, posting_status, currency_id FROM payable_dist ORDER BY amount_type DESC, gl_account_id").Select(r => string.Join(" ", r));
				// Worked: lines of 100 and 20 on 5200 merge into one 120 debit, 40 goes to 6100,
				// and a single 160 credit goes to payable account 2000.
				Assert.Equal(new[] { "DR 5200 120.00 U US", "DR 6100 40.00 U US", "CR 2000 160.00 U US" }, dist);

				// A line's fixed charge is debited with its amount, as the header credit includes it.
				var freight = Invoice("INV-2F", 105m, ("6100", 100m));
				// Line amount 100 plus fixed charge 5 equals the header total of 105, which is
				// what the single debit carries.
				freight.Items[0].FixedCharge = 5m;
				Assert.Null(Call(c => c.CreateInvoice(freight, false, db.Settings())).ErrorMessage);
				Assert.Equal(new[] { "DR 6100 105.00", "CR 2000 105.00" }, db.Rows("SELECT amount_type, gl_account_id, amount FROM payable_dist WHERE voucher_id = 'V000002' ORDER BY amount_type DESC").Select(r => string.Join(" ", r)));
			}
		}

		[Fact]
		public void CreateInvoice_RefusesATotalThatDiffersFromItsLines_AndAPostingDateOutsideAnOpenPeriod()
		{
			using (var db = new InfVDatabase())
			{
				// Header 999 against one line of 100 is refused.
				var mismatch = Call(c => c.CreateInvoice(Invoice("INV-3", 999m, ("5200", 100m)), false, db.Settings()));
				Assert.Contains("does not equal the total of its lines", mismatch.ErrorMessage);
				var closed = Invoice("INV-4", 100m, ("5200", 100m));
				// This date lies a year before the only open period seeded.
				closed.PostingDate = new DateTime(2025, 6, 1);
				Assert.Contains("is not in an open accounting period", Call(c => c.CreateInvoice(closed, false, db.Settings())).ErrorMessage);
				Assert.Empty(db.Rows("SELECT voucher_id FROM payable"));
				// Neither refusal used up a voucher number: next_number is still 1.
				Assert.Equal(1, Convert.ToInt32(db.Rows("SELECT next_number FROM next_number_gen WHERE table_name = 'PAYABLE'").Single()[0]));
			}
		}

		[Fact]
		public void CreateInvoice_VoucherNumbering_FollowsNextNumberGen_SkipsTakenNumbers_AndNeedsASequence()
		{
			using (var db = new InfVDatabase())
			{
				// With prefix AP-, suffix /26, four digits and next number 41, the candidate
				// AP-0041/26 is already taken by the inserted row.
				db.Run("UPDATE next_number_gen SET alpha_prefix = 'AP-', alpha_suffix = '/26', next_number = 41, decimal_places = 4 WHERE table_name = 'PAYABLE'",
					"INSERT INTO payable (voucher_id, vendor_id, invoice_id, total_amount) VALUES ('AP-0041/26', 'V1', 'OLD', 1)");
				var created = Call(c => c.CreateInvoice(Invoice("INV-5", 10m, ("5200", 10m)), false, db.Settings()));
				// 41 is skipped, 42 is used, and the counter moves on to 43.
				Assert.Equal("AP-0042/26", created.VoucherId);
				Assert.Equal(43, Convert.ToInt32(db.Rows("SELECT next_number FROM next_number_gen WHERE table_name = 'PAYABLE'").Single()[0]));

				var given = Invoice("INV-6", 10m, ("5200", 10m));
				// A voucher id set by the caller is used as given and does not go through the
				// sequence.
				given.VoucherID = "MANUAL-1";
				Assert.Equal("MANUAL-1", Call(c => c.CreateInvoice(given, false, db.Settings())).VoucherId);

				// With no sequence rows left, an invoice without its own voucher id cannot be
				// numbered and is refused.
				db.Run("DELETE FROM next_number_gen");
				Assert.Contains("No next number sequence is defined for", Call(c => c.CreateInvoice(Invoice("INV-7", 10m, ("5200", 10m)), false, db.Settings())).ErrorMessage);
			}
		}

		[Fact]
		public void CreateInvoice_CopiesTheTermsDaysAndDates_DefaultsWithoutTerms_AndRefusesUnknownTerms()
		{
			using (var db = new InfVDatabase())
			{
				var days = Invoice("INV-8", 10m, ("5200", 10m));
				days.TermID = "N30";
				var dated = Invoice("INV-9", 10m, ("5200", 10m));
				dated.TermID = "FIX";
				Assert.Null(Call(c => c.CreateInvoice(days, false, db.Settings())).ErrorMessage);
				Assert.Null(Call(c => c.CreateInvoice(dated, false, db.Settings())).ErrorMessage);
				Assert.Null(Call(c => c.CreateInvoice(Invoice("INV-10", 10m, ("5200", 10m)), false, db.Settings())).ErrorMessage);
				var terms = db.Rows("SELECT invoice_id, terms_id, terms_net_type, terms_net_days, terms_net_date, terms_disc_type, terms_disc_days, terms_disc_date, terms_disc_percent, terms_description FROM payable ORDER BY invoice_id")
					.ToDictionary(r => (string)r[0], r => string.Join("|", r.Skip(1).Select(v => v is DateTime d ? d.ToString("yyyy-MM-dd") : v.ToString())));
				// Without terms, the payable gets type A, zero days and zero percent, and no terms
				// id, dates or description.
				Assert.Equal("|A|0||A|0||0.00000000|", terms["INV-10"]);
				// Day-based terms copy their net and discount days, with the dates left empty.
				Assert.Equal("N30|D|30||D|10||2.00000000|Net 30", terms["INV-8"]);
				// Fixed-date terms copy their dates, and their day counts are stored as zero.
				Assert.Equal("FIX|E|0|2026-03-31|E|0|2026-02-15|1.50000000|Fixed dates", terms["INV-9"]);

				var unknown = Invoice("INV-11", 10m, ("5200", 10m));
				unknown.TermID = "NOPE";
				// Unknown terms give this exact message rather than falling back to the defaults.
				Assert.Equal("CreateInvoice: Terms 'NOPE' not found", Call(c => c.CreateInvoice(unknown, false, db.Settings())).ErrorMessage);
			}
		}

		/// <summary>Purchase order PO1 of vendor V1 with line 1 (GL expense account 5200), received in full on receiver RC1.</summary>
		internal static readonly string[] ReceivedPurchaseOrderLine =
		{
			"INSERT INTO purchase_order (id, vendor_id, site_id, currency_id, order_date, status, terms_id, total_amt_ordered, sell_rate) VALUES ('PO1', 'V1', 'S1', 'US', '2026-01-05', 'R', 'N30', 100, 1)",
			"INSERT INTO purc_order_line (purc_order_id, line_no, part_id, order_qty, total_received_qty, unit_price, line_status, site_id, gl_expense_acct_id, fixed_charge, trade_disc_percent) VALUES ('PO1', 1, 'P1', 10, 10, 10, 'A', 'S1', '5200', 0, 0)",
			"INSERT INTO receiver (id, purc_order_id, site_id, received_date) VALUES ('RC1', 'PO1', 'S1', '2026-01-08')",
			"INSERT INTO receiver_line (receiver_id, line_no, purc_order_id, purc_order_line_no, received_qty, user_received_qty, unit_price, transaction_id) VALUES ('RC1', 1, 'PO1', 1, 10, 10, 10, 501)"
		};

		[Fact]
		public void FindPurchaseOrder_ReturnsLinesWithParts_ReceiverLines_AndTheInvoiceLinesMatchedToThem()
		{
			using (var db = new InfVDatabase())
			{
				// Seeds a purchase order fully received on a receiver, which the invoice item
				// below points at.
				db.Run(ReceivedPurchaseOrderLine);
				var linked = new InfVInvoice { VendorID = "V1", InvoiceID = "PO-INV", Total = 100m, PayableAccount = "2000", PostingDate = new DateTime(2026, 1, 12) };
				linked.Items.Add(new InfVInvoiceItem { Reference = "rod", Amount = 100m, GLAccountID = "5200", PurchaseOrderID = "PO1", PurchaseOrderLineNo = 1, ReceiverID = "RC1", ReceiverLineNo = 1, Qty = 10 });
				Assert.Null(Call(c => c.CreateInvoice(linked, false, db.Settings())).ErrorMessage);
				// the GL account given on the PO line is kept, not replaced by the PO accrual account
				Assert.Equal("5200", db.Rows("SELECT gl_account_id FROM payable_line").Single()[0]);

				// Both optional parts are requested, so receipts and matched invoice lines come
				// back together with the order.
				var found = Call(c => c.FindPurchaseOrder(new InfVFindPurchaseOrderRequest { PurchaseOrderID = "PO1", LoadPurchaseReceipts = true, LoadInvoicesLines = true }, db.Settings()));
				Assert.Null(found.ErrorMessage);
				Assert.Equal("V1", found.PurchaseOrder.VendorID);
				var line = found.PurchaseOrder.Items.Single();
				Assert.Equal(("P1", "Steel rod", 10m), (line.PartID, line.PartDescription, line.Qty.Value));
				var receipt = found.PurchaseReceipts.Single();
				Assert.Equal(("RC1", 1, 10m, new DateTime(2026, 1, 8)), (receipt.ReceiverID, receipt.PurchaseOrderLineNo, receipt.ReceivedQty.Value, receipt.ReceivedDate.Value));
				var invoiced = found.InvoicesLines.Single();
				Assert.Equal(("V000001", "PO-INV", "RC1", 100m), (invoiced.VoucherID, invoiced.InvoiceID, invoiced.ReceiverID, invoiced.Amount.Value));

				// An unknown order id is flagged through NotFound.
				Assert.True(Call(c => c.FindPurchaseOrder(new InfVFindPurchaseOrderRequest { PurchaseOrderID = "PO9" }, db.Settings())).NotFound);
			}
		}

		[Fact]
		public void TestSwitches_RunInOrderWithTheirFixedSettings_UntilOneThrows()
		{
			// The switches use fixed SQL Server settings (database SAMPLEDB), which cannot be reached here: each job reports
			// its own error, and /fi, which opens the registered instance itself, throws and ends the list.
			var exe = Path.Combine(Path.GetDirectoryName(typeof(ConnectorFactory).Assembly.Location), "InfVx86Connector.exe");
			// The switches run one job each in order: catalog load, payment check, then /fi with a
			// vendor, followed by another vendor and /vc.
			var start = new System.Diagnostics.ProcessStartInfo("mono", $"\"{exe}\" /test /pc /cip /n:V1 /fi /n:V1 /vc") { UseShellExecute = false, RedirectStandardOutput = true };
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (var process = System.Diagnostics.Process.Start(start))
			{
				// Standard output is read to the end before WaitForExit, so a full output pipe
				// cannot stall the child process; only RESULT and Exception lines are kept.
				var lines = process.StandardOutput.ReadToEnd().Split('\n').Where(l => l.StartsWith("RESULT") || l.StartsWith("Exception")).ToArray();
				process.WaitForExit();
				// Three lines in all: no line at all comes from the switches after /fi.
				Assert.Equal(3, lines.Length);
				Assert.StartsWith("RESULT ERROR: LoadCatalog: ", lines[0]);
				Assert.StartsWith("RESULT ERROR: CheckInvoicePayment: ", lines[1]);
				Assert.StartsWith("Exception: Bridevel.Data.DataManagerException", lines[2]);
				Assert.Contains("is not defined", lines[2]);
			}
		}

		[Fact]
		public void CheckInvoicePayment_ReadsThePaidStateBack_AndMarksUnknownVouchers()
		{
			using (var db = new InfVDatabase())
			{
				// A paid payable is written directly, so the check only reads existing state.
				db.Run("INSERT INTO payable (voucher_id, vendor_id, invoice_id, total_amount, paid_amount, pay_status, payment_date) VALUES ('V9', 'V1', 'PAID-1', 250, 250, 'P', '2026-02-01')");
				// Payments come back in the order of CheckVouchers, which is what the index-based
				// checks below rely on.
				var result = Call(c => c.CheckInvoicePayment(new InfVCheckInvoicePaymentRequest { CheckVouchers = new[] { "V9", "NONE" } }, db.Settings()));
				Assert.Null(result.ErrorMessage);
				var paid = result.Payments[0].PaymentInfo;
				Assert.Equal(("PAID-1", "P", 250m, new DateTime(2026, 2, 1)), (paid.InvoiceID, paid.PayStatus, paid.PaidAmount.Value, paid.PaymentDate.Value));
				Assert.True(result.Payments[1].NotFound);
			}
		}
	}
}
