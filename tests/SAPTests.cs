using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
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
					// vendors: one supplier, one with three leading zeros, an employee, one flagged for deletion, one of another client
					"CREATE TABLE LFA1 (MANDT TEXT, LIFNR TEXT, NAME1 TEXT, KTOKK TEXT, LOEVM TEXT)",
					"INSERT INTO LFA1 VALUES ('100', '0000100200', 'Acme Supplies', 'KRED', ''), ('100', '0001000456', 'Nimbus Software', 'KRED', ''), ('100', '0000100300', 'Jane Doe', 'EMPL', ''), ('100', '0000100400', 'Old Vendor', 'KRED', 'X'), ('200', '0000100500', 'Other', 'KRED', '')",
					"CREATE TABLE LFB1 (MANDT TEXT, LIFNR TEXT, BUKRS TEXT, ZTERM TEXT, QSSKZ TEXT, ZWELS TEXT, LOEVM TEXT)",
					"INSERT INTO LFB1 VALUES ('100', '0000100200', '1000', 'NT30', '', 'T', ''), ('100', '0001000456', '1000', 'Z014', '', 'T', '')",
					"CREATE TABLE LFBK (MANDT TEXT, LIFNR TEXT, BANKS TEXT, BANKL TEXT, BANKN TEXT, BVTYP TEXT)",
					"INSERT INTO LFBK VALUES ('100', '0000100200', 'US', '011000015', '123456789', '0001'), ('200', '0000100500', 'US', '021000021', '555', '0001')",
					// a project with a listed WBS element and one too short for the catalog; its responsible person
					"CREATE TABLE PROJ (MANDT TEXT, PSPNR TEXT, PSPID TEXT, POST1 TEXT)",
					"INSERT INTO PROJ VALUES ('100', '00000001', 'E01-0001', 'Plant upgrade')",
					"CREATE TABLE PRPS (MANDT TEXT, PSPNR TEXT, POSID TEXT, POST1 TEXT, PSPHI TEXT, OBJNR TEXT, PRCTR TEXT, VERNR TEXT, AKSTL TEXT, FKSTL TEXT, TXJCD TEXT)",
					"INSERT INTO PRPS VALUES ('100', '00000012', 'E0100010001000001', 'Turbine overhaul', '00000001', 'PR00000012', '0000001010', '00000042', '0000471100', '0000471100', 'CA0590000'), " +
						"('100', '00000013', 'E01000100', 'Short', '00000001', 'PR00000013', '', '', '', '', ''), " +
						"('100', '00000014', 'E0100010001000002', 'Pipe rerouting', '00000001', 'PR00000014', '0000001010', '00000042', '0000047120', '0000047120', '')",
					"CREATE TABLE TCJ04 (MANDT TEXT, VERNR TEXT, VERNA TEXT)",
					"INSERT INTO TCJ04 VALUES ('100', '00000042', 'Maria Lopez')",
					// cost centers of controlling area CLNG in company codes 1000 and 2000
					"CREATE TABLE CSKS (MANDT TEXT, KOKRS TEXT, KOSTL TEXT, BUKRS TEXT, PRCTR TEXT, VERAK TEXT, ABTEI TEXT, TXJCD TEXT)",
					"INSERT INTO CSKS VALUES ('100', 'CLNG', '0000471100', '1000', '0000001010', 'J. Smith', 'Maintenance', 'CA0590000'), ('100', 'CLNG', '0000471200', '2000', '0000001020', 'K. Brown', 'Finance', ''), ('100', 'CLNG', '0000047120', '2000', '0000001020', 'L. Green', 'Logistics', '')",
					"CREATE TABLE CSKT (MANDT TEXT, KOKRS TEXT, KOSTL TEXT, KTEXT TEXT, LTEXT TEXT)",
					"INSERT INTO CSKT VALUES ('100', 'CLNG', '0000471100', 'Workshop', 'Central workshop')",
					// tax conditions (rates in percent): I1 has a state and a county condition in CA0590000
					"CREATE TABLE A053 (MANDT TEXT, KSCHL TEXT, MWSKZ TEXT, TXJCD TEXT, KNUMH TEXT)",
					"INSERT INTO A053 VALUES ('100', 'JP1', 'I1', 'CA0590000', '1'), ('100', 'JP2', 'I1', 'CA0590000', '2'), ('100', 'JP1', 'U1', 'CA0590000', '3'), ('200', 'JP1', 'I1', 'NY0000000', '4')",
					"CREATE TABLE KONP (MANDT TEXT, KNUMH TEXT, KBETR TEXT, KTOSL TEXT)",
					"INSERT INTO KONP VALUES ('100', '1', '6.000', 'NVV'), ('100', '2', '2.000', 'NVV'), ('100', '3', '6.000', 'MW1')",
					// PO 4500000001: GR-based item 10 (received, partly invoiced, one invoice of an unknown GR) and item 20
					// on a WBS element; PO 4500000002: item 10 received in full; PO 4500000003: item 10 on order 4711
					"CREATE TABLE EKKO (MANDT TEXT, EBELN TEXT, BUKRS TEXT, LIFNR TEXT, BSART TEXT, LOEKZ TEXT, ZTERM TEXT, WAERS TEXT, BEDAT TEXT)",
					"INSERT INTO EKKO VALUES ('100', '4500000001', '1000', '0000100200', 'NB', '', 'NT30', 'USD', '20240301'), ('100', '4500000002', '1000', '0000100200', 'NB', '', 'NT45', 'USD', '20240305'), " +
						"('100', '4500000003', '1000', '0000100200', 'NB', '', 'NT30', 'USD', '20240306')",
					"CREATE TABLE EKPO (MANDT TEXT, EBELN TEXT, EBELP TEXT, LOEKZ TEXT, TXZ01 TEXT, MENGE TEXT, MEINS TEXT, BPRME TEXT, NETPR TEXT, NETWR TEXT, BRTWR TEXT, WEPOS TEXT, WEBRE TEXT, PSTYP TEXT, KNTTP TEXT, MWSKZ TEXT, TXJCD TEXT)",
					"INSERT INTO EKPO VALUES ('100', '4500000001', '00010', '', 'Valves', '4', 'EA', 'EA', '100.00', '400.00', '400.00', 'X', 'X', '0', 'K', 'I1', 'CA0590000'), " +
						"('100', '4500000001', '00020', '', 'Consulting', '1', 'AU', 'AU', '300.00', '300.00', '300.00', '', '', '0', 'P', 'I1', 'CA0590000'), " +
						"('100', '4500000002', '00010', '', 'Pumps', '5', 'EA', 'EA', '100.00', '500.00', '500.00', 'X', 'X', '0', 'K', 'I1', 'CA0590000'), " +
						"('100', '4500000003', '00010', '', 'Repairs', '1', 'AU', 'AU', '200.00', '200.00', '200.00', '', '', '0', 'F', 'I1', 'CA0590000')",
					"CREATE TABLE EKKN (MANDT TEXT, EBELN TEXT, EBELP TEXT, ZEKKN TEXT, MENGE TEXT, SAKTO TEXT, KOSTL TEXT, KOKRS TEXT, PRCTR TEXT, AUFNR TEXT, PS_PSP_PNR TEXT)",
					"INSERT INTO EKKN VALUES ('100', '4500000001', '00010', '01', '4', '0000400000', '0000471100', 'CLNG', '0000001010', '', ''), " +
						"('100', '4500000001', '00020', '01', '1', '0000410000', '', 'CLNG', '0000001010', '', '00000012'), ('100', '4500000002', '00010', '01', '5', '0000400000', '0000471100', 'CLNG', '0000001010', '', ''), " +
						"('100', '4500000003', '00010', '01', '1', '0000400000', '', 'CLNG', '0000001010', '000000004711', '')",
					// order 4711 has no cost center or WBS element of its own: its settlement rule names cost center 471100;
					// another order ending in 4711 settles to 471200
					"CREATE TABLE AUFK (MANDT TEXT, AUFNR TEXT, KOSTL TEXT, PSPEL TEXT)",
					"INSERT INTO AUFK VALUES ('100', '000000004711', '', ''), ('100', '000012344711', '', '')",
					"CREATE TABLE COBRB (MANDT TEXT, OBJNR TEXT, BUREG TEXT, KOKRS TEXT, KOSTL TEXT)",
					"INSERT INTO COBRB VALUES ('100', 'OR000000004711', '001', 'CLNG', '0000471100'), ('100', 'OR000012344711', '001', 'CLNG', '0000471200')",
					"CREATE TABLE EKBE (MANDT TEXT, EBELN TEXT, EBELP TEXT, VGABE TEXT, GJAHR TEXT, BELNR TEXT, BUZEI TEXT, BEWTP TEXT, MENGE TEXT, WRBTR TEXT, SHKZG TEXT, LFGJA TEXT, LFBNR TEXT, LFPOS TEXT)",
					"INSERT INTO EKBE VALUES ('100', '4500000001', '00010', '1', '2024', '5000000001', '0001', 'E', '4', '400.00', 'S', '2024', '5000000001', '0001'), " +
						"('100', '4500000001', '00010', '2', '2024', '5105600001', '0001', 'Q', '1', '100.00', 'S', '2024', '5000000001', '0001'), " +
						"('100', '4500000001', '00010', '2', '2024', '5105600002', '0001', 'Q', '1', '50.00', 'S', '2024', '5000000077', '0001'), " +
						"('100', '4500000002', '00010', '1', '2024', '5000000010', '0001', 'E', '5', '500.00', 'S', '2024', '5000000010', '0001')",
					"CREATE TABLE RBKP (MANDT TEXT, BELNR TEXT, GJAHR TEXT, BUKRS TEXT, LIFNR TEXT, XBLNR TEXT, BLDAT TEXT, BUDAT TEXT, WAERS TEXT, RMWWR TEXT, XRECH TEXT, BKTXT TEXT, USNAM TEXT)",
					"CREATE TABLE RSEG (MANDT TEXT, BELNR TEXT, GJAHR TEXT, BUZEI TEXT, EBELN TEXT, EBELP TEXT, WRBTR TEXT, MENGE TEXT, SHKZG TEXT, LFBNR TEXT, LFGJA TEXT, LFPOS TEXT)",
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

		static string[] Lines(SAP_CatalogResult result)
		{
			Assert.Null(result.ErrorMessage);
			return result.Table.Rows.Select(r => string.Join("|", r.Select(v => v?.ToString()))).ToArray();
		}

		static SAPInvoice Invoice(string po, decimal total, decimal tax, params SAPInvoiceItem[] items)
		{
			var invoice = new SAPInvoice { PONumber = po, CompanyCode = "1000", VendorId = "100200", InvoiceNumber = "inv-1", InvoiceDate = "20240310", PostingDate = "20240312",
				Currency = "USD", TaxCode = "I1", Total = total, Tax = tax, IsSAPDuplicationCheckEnabled = true };
			invoice.Items.AddRange(items);
			return invoice;
		}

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

		[Fact]
		public void PostInvoice_PostsAPOInvoiceAgainstItsGoodsReceipt_AndTheDocumentIsReadBack()
		{
			using (var helper = Helper())
			{
				var gr = helper.Connector.GetPurchaseOrder(Settings(), "4500000002", false).PurchaseOrder.Items[0].Values["GOODS_RCPT"]?.ToString();
				Assert.Equal("5000000010", gr);
				var invoice = Invoice("4500000002", 530m, 30m, new SAPInvoiceItem { ItemNo = "00010", Qty = 5, Total = 500m, GRDocNo = gr });
				var posted = helper.Connector.PostInvoice(Settings(), invoice, false);
				Assert.Null(posted.ErrorMessage);
				Assert.Null(posted.Errors);
				Assert.Equal("5100000001", posted.DocumentNumber);

				var status = helper.Connector.GetPaymentStatus(Settings(), posted.DocumentNumber, "1000");
				Assert.True(status.IsDocumentFound);
				Assert.False(status.IsPaid);
				// the invoice used up the item's funds, so the same invoice again is refused before it reaches SAP
				Assert.Equal(0m, Convert.ToDecimal(helper.Connector.GetPurchaseOrder(Settings(), "4500000002", false).PurchaseOrder.Items[0].Values["FUNDS_AVAILABLE"]));
				var again = helper.Connector.PostInvoice(Settings(), invoice, false);
				Assert.True(again.NoFundsAvailable);
				Assert.StartsWith("No available funds for item #00010", Assert.Single(again.Errors));
				Assert.Null(again.DocumentNumber);
			}
		}

		[Fact]
		public void PostInvoice_PostsAnInvoiceWithoutPOWithItsTaxes_AndRefusesItsDuplicate()
		{
			using (var helper = Helper())
			{
				// a cost center item and a WBS item, both in jurisdiction CA0590000: the tax is split over them
				var invoice = Invoice(null, 108m, 8m, new SAPInvoiceItem { ItemNo = "1", Total = 60m, GLAccountId = "400000", CostCenterId = "471100" },
					new SAPInvoiceItem { ItemNo = "2", Total = 40m, GLAccountId = "410000", WBSElementId = "E0100010001000001" });
				var posted = helper.Connector.PostInvoice(Settings(), invoice, false);
				Assert.Null(posted.ErrorMessage);
				Assert.Null(posted.Errors);
				// the number is the one after BKPFF in the RW-605 message
				Assert.Equal("1900000001", posted.DocumentNumber);
				Assert.True(helper.Connector.GetPaymentStatus(Settings(), posted.DocumentNumber, "1000").IsDocumentFound);

				Assert.Contains("Duplicate document found #1900000001", helper.Connector.PostInvoice(Settings(), invoice, false).ErrorMessage);
				// the library's own duplicate check reports it too
				var sap = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(SAPTests).Assembly.Location), "SAPConnector.dll"));
				var service = Activator.CreateInstance(sap.GetType("SAPConnector.SAPSharedProviderService", true));
				var checkedInvoice = (SAP_PostInvoiceResult)service.GetType().GetMethod("InvoiceDuplicateCheck").Invoke(service, new object[] { Settings(), invoice });
				Assert.Contains("Duplicate document found #1900000001", checkedInvoice.ErrorMessage);
			}
		}

		[Fact]
		public void GetPurchaseOrder_MatchesGoodsReceiptsWithInvoices()
		{
			using (var helper = Helper())
			{
				var result = helper.Connector.GetPurchaseOrder(Settings(), "4500000001", true);
				Assert.Null(result.ErrorMessage);
				var po = result.PurchaseOrder;
				// a GR-based item makes the PO a three-way match
				Assert.Equal((int)SAP_POType.ThreeWayMatch, Convert.ToInt32(po.Values["INV_TYPE"]));
				// item 10: its GR of 400 less the invoice of 100 is open; the invoice of another GR is a warning
				var unpaid = Assert.Single(po.Items[0].UnpaidMatDocItems);
				Assert.Equal(("5000000001", 300m), (unpaid.MatDocNo, unpaid.Amount));
				Assert.Equal(250m, Convert.ToDecimal(po.Items[0].Values["FUNDS_AVAILABLE"]));
				Assert.Equal(new[] { "Unmatched invoice receipt 5105600002, GR No 5000000077." }, result.Warnings);
				Assert.Equal("J. Smith", po.Items[0].BudgetOwnerName);
				// item 20 (not GR-based): its net value is open; its budget owner is its WBS element's responsible person
				Assert.Equal(300m, Assert.Single(po.Items[1].UnpaidMatDocItems).Amount);
				Assert.Equal("Maria Lopez", po.Items[1].BudgetOwnerName);
				// an order's budget owner is the one of the cost center its own settlement rule names
				var byOrder = helper.Connector.GetPurchaseOrder(Settings(), "4500000003", false);
				Assert.Null(byOrder.ErrorMessage);
				Assert.Equal("J. Smith", byOrder.PurchaseOrder.Items[0].BudgetOwnerName);

				// without GR matching, the item's only GR is already invoiced: no open GR is offered
				Assert.Equal("", helper.Connector.GetPurchaseOrder(Settings(), "4500000001", false).PurchaseOrder.Items[0].Values["GOODS_RCPT"]?.ToString());
				Assert.Equal(new[] { "Purchase Order not found" }, helper.Connector.GetPurchaseOrder(Settings(), "4599999999", false).Errors);
			}
		}

		[Fact]
		public void GetGoodsReceiptForPO_ReadsThePOHistory()
		{
			using (var helper = Helper())
			{
				var result = helper.Connector.GetGoodsReceiptForPO(Settings(), "4500000001");
				Assert.Null(result.ErrorMessage);
				Assert.Equal(new[] { "10 5000000001 1 400", "10 5105600001 2 100", "10 5105600002 2 50" },
					result.MaterialDocumentItems.Select(m => $"{m.POItem} {m.MatDocNo} {m.EventType} {m.Amount:0}").ToArray());
			}
		}

		[Fact]
		public void GetVendorCatalog_ListsSuppliersWithTheirPaymentTerms()
		{
			using (var helper = Helper())
				// the employee and the vendor flagged for deletion are left out; a number without exactly four leading zeros keeps them
				Assert.Equal(new[] { "100200|Acme Supplies|NT30", "0001000456|Nimbus Software|Z014" }, Lines(helper.Connector.GetVendorCatalog(Settings())));
		}

		[Fact]
		public void GetWBSCatalog_ListsLongElementsWithResponsiblePersonAndDepartment()
		{
			using (var helper = Helper())
				// the department is found whatever the number of leading zeros of the responsible cost center
				Assert.Equal(new[] { "E0100010001000001|Turbine overhaul|1010|Maria Lopez|Maintenance", "E0100010001000002|Pipe rerouting|1010|Maria Lopez|Logistics" },
					Lines(helper.Connector.GetWBSCatalog(Settings())));
		}

		[Fact]
		public void GetCostCenterCatalog_ListsTheCostCentersOfTheCompanyCode()
		{
			using (var helper = Helper())
				Assert.Equal(new[] { "1000-471100|471100|Workshop|1010|J. Smith|Maintenance|1000" }, Lines(helper.Connector.GetCostCenterCatalog(Settings())));
		}

		[Fact]
		public void GetVendorPaymentTypeCatalog_ListsTheBankDetailsOfTheClient()
		{
			using (var helper = Helper())
				Assert.Equal(new[] { "100200011000015|100200|011000015|123456789|0001" }, Lines(helper.Connector.GetVendorPaymentTypeCatalog(Settings())));
		}

		[Fact]
		public void GetTaxJurisdictionCatalog_ListsEachJurisdictionAndTaxCodeOnce()
		{
			using (var helper = Helper())
				Assert.Equal(new[] { "CA0590000I1|CA0590000|I1", "CA0590000U1|CA0590000|U1" }, Lines(helper.Connector.GetTaxJurisdictionCatalog(Settings())));
		}

		[Fact]
		public void GetPaymentStatus_EscapesQuotesInTheWhereText()
		{
			using (var helper = Helper())
			{
				var result = helper.Connector.GetPaymentStatus(Settings(), "5100000007", "10' OR '1' = '1");
				Assert.Null(result.ErrorMessage);
				Assert.False(result.IsDocumentFound);
			}
		}

		[Fact]
		public void Transaction_Rollback_DropsThePostingWaitingForCommit()
		{
			// The connector library the helper runs, driven here directly: a posting in a session, then a rollback.
			var sap = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(SAPTests).Assembly.Location), "SAPConnector.dll"));
			object New(string type, params object[] args) => Activator.CreateInstance(sap.GetType("SAPConnector." + type, true), args);
			void Call(object target, string method) => target.GetType().GetMethod(method, Type.EmptyTypes).Invoke(target, null);
			DataTable Table(string columns, params object[][] rows)
			{
				var table = new DataTable();
				foreach (var name in columns.Split(',')) table.Columns.Add(name, typeof(object));
				foreach (var row in rows) table.Rows.Add(row);
				return table;
			}

			var connection = New("SapConnection", new Dictionary<string, string> { ["ASHOST"] = database, ["SYSNR"] = "00", ["CLIENT"] = "100", ["USER"] = "rfcuser", ["PASSWD"] = "secret", ["SYSID"] = "DEV" });
			Call(connection, "Open");
			Call(New("SapSession", connection), "StartSession");
			var post = New("SapCommand", "BAPI_ACC_DOCUMENT_POST", connection);
			var parameters = (IList)post.GetType().GetProperty("Parameters").GetValue(post);
			parameters.Add(New("SapParameter", "DOCUMENTHEADER", new Dictionary<string, object> { ["COMP_CODE"] = "1000", ["PSTNG_DATE"] = "20240312", ["DOC_TYPE"] = "SA" }));
			parameters.Add(New("SapParameter", "ACCOUNTGL", Table("ITEMNO_ACC,GL_ACCOUNT", new object[] { "1", "0000400000" }, new object[] { "2", "0000410000" })));
			parameters.Add(New("SapParameter", "CURRENCYAMOUNT", Table("ITEMNO_ACC,AMT_DOCCUR", new object[] { "1", "100.00" }, new object[] { "2", "-100.00" })));
			Call(post, "ExecuteDataSet");

			Call(New("SapTransaction", connection), "Rollback");

			var type = Type.GetType("Mono.Data.Sqlite.SqliteConnection, Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true);
			using (var db = (DbConnection)Activator.CreateInstance(type, "Data Source=" + database))
			using (var command = db.CreateCommand())
			{
				db.Open();
				command.CommandText = "SELECT count(*) FROM BKPF";
				Assert.Equal(0L, Convert.ToInt64(command.ExecuteScalar()));
			}
		}
	}
}
