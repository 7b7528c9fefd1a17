using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraVan.Odbc;
using Connector.Client;
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using Xunit;
using static Tests.OneSServiceTests;
using static ServiceHarness;

namespace Tests
{
	/// <summary>
	/// The service's QuickBooks jobs from its start (ServiceHarness). The service hands QB work to the desktop
	/// client through its callback; here the client's own ClientCallback answers it, in an application domain
	/// configured with TalroRio.exe.config (the client's WCF endpoints): AsyncServiceClient connects, polls
	/// GetItems (which makes its ClientCallback the service's callback), runs the QB helper (QBx86Connector,
	/// over the request-processor stand-in) through ConnectorFactory and sends the QuickBooks*Result back.
	/// </summary>
	public class QBServiceTests : IDisposable
	{
		const int FormId = 700, VendorsCatalogId = 910, PartitionedCatalogId = 911, CustomersCatalogId = 912;
		static readonly string[] VendorColumns = { "Id", "Vendor", "CompanyName", "Addr1", "Addr2", "Addr3", "Addr4", "Addr5", "City", "State", "PostalCode", "Payment Terms" };
		readonly string folder = Path.Combine(Path.GetTempPath(), "qb-service-" + Guid.NewGuid().ToString("N"));
		readonly string companyFile;
		AppDomain client;
		DesktopClient desktop;

		public QBServiceTests()
		{
			Directory.CreateDirectory(folder);
			companyFile = Path.Combine(folder, "Service Test Co.qbw");
			XElement Entry(string type, string id, string name, params object[] more) =>
				new XElement(type + "Ret", new XElement("ListID", id), new XElement("EditSequence", "1"), new XElement("Name", name),
					new XElement("FullName", name), new XElement("IsActive", "true"), more);
			new XElement("QBCompany",
				Entry("Vendor", "V-1", "Acme Supply"),
				Entry("Vendor", "V-3", "Bolt Works"),
				Entry("Account", "A-1", "Office Supplies", new XElement("AccountType", "Expense")),
				Entry("Customer", "C-1", "Big Client"),
				Entry("ItemNonInventory", "I-2", "Paper")).Save(companyFile);
		}

		public void Dispose()
		{
			// The client's domain is left to the process: AppDomain.Unload can hang under Mono (WCF threads), and the
			// domain is idle once its service is gone (a new one, with fresh statics, is made per test).
			try { Directory.Delete(folder, true); } catch { }
		}

		static JObject Seed()
		{
			var seed = ServiceHarness.Seed();
			JObject Field(int id, string code, string type, int? catalog = null, int? parent = null) => new JObject
			{
				["LocalId"] = id, ["Name"] = code, ["Code"] = code, ["FieldType"] = type, ["CatalogId"] = catalog, ["ParentId"] = parent, ["IsTable"] = type == "Table"
			};
			((JArray)seed["forms"]).Add(new JObject
			{
				["id"] = FormId, ["name"] = "QB bills", ["fields"] = new JArray(
					Field(1, "Vendor", "Catalog", VendorsCatalogId), Field(2, "Bill No", "String"), Field(3, "Amount", "Money"),
					Field(4, "Account", "String"), Field(5, "TxnID", "String"), Field(6, "PO Number", "String"), Field(7, "System Message", "String"),
					Field(8, "PO Vendor", "String"), Field(9, "PO Total", "Money"), Field(11, "Lines", "Table"), Field(12, "Line Item", "String", null, 11),
					Field(13, "Line Qty", "Number", null, 11), Field(14, "Customer", "Catalog", CustomersCatalogId), Field(15, "Estimate Date", "Date"))
			});
			((JArray)seed["catalogs"]).Add(new JObject
			{
				["Id"] = VendorsCatalogId, ["Name"] = "QB vendors", ["Columns"] = new JArray("Id", "Name"),
				["Items"] = JArray.Parse(@"[ [ ""V-1"", ""Acme Supply"" ] ]")
			});
			((JArray)seed["catalogs"]).Add(new JObject
			{
				["Id"] = CustomersCatalogId, ["Name"] = "QB customers", ["Columns"] = new JArray("Id", "Name"),
				["Items"] = JArray.Parse(@"[ [ ""C-1"", ""Big Client"" ] ]")
			});
			((JArray)seed["catalogs"]).Add(new JObject
			{
				["Id"] = PartitionedCatalogId, ["Name"] = "QB vendors by company", ["Columns"] = new JArray(VendorColumns), ["CatalogType"] = "Vendors",
				["Items"] = JArray.Parse(@"[ [ ""V-1@SERVICETESTCO"", ""Acme (old name)"", ""Service Test Co"" ], [ ""V-9@GONECO"", ""Gone Vendor"", ""Gone Co"" ] ]")
			});
			return seed;
		}

		/// <summary>The service, with the client's ClientCallback connected as the desktop client connects it.</summary>
		ServiceHarness Start()
		{
			var harness = new ServiceHarness(Seed());
			Assert.True(ServiceHarness.WaitFor(() => harness.Service.GetItems().Connected, 60), harness.ServiceLog());
			var bin = Path.GetDirectoryName(new Uri(typeof(QBServiceTests).Assembly.CodeBase).LocalPath);
			client = AppDomain.CreateDomain("TalroRio", null, new AppDomainSetup { ApplicationBase = bin, ConfigurationFile = Path.Combine(bin, "TalroRio.exe.config") });
			desktop = (DesktopClient)client.CreateInstanceAndUnwrap(typeof(DesktopClient).Assembly.FullName, typeof(DesktopClient).FullName);
			Assert.True(desktop.Connect(), harness.ServiceLog());
			return harness;
		}

		static ExternalSourceMapping Map(string table, string name, int field) => new ExternalSourceMapping { Table = table, TableField = name, FieldId = field };

		[Fact]
		public void BillExport_GoesThroughTheClientCallbackAndCompletesTheTask()
		{
			using (var harness = Start())
			{
				var taskId = AddTask(harness, FormId, CatalogItem(harness, 1, VendorsCatalogId, "V-1"), Text(2, "B-700"), Money(3, 40m), Text(4, "Office Supplies"));
				var sameBillId = AddTask(harness, FormId, CatalogItem(harness, 1, VendorsCatalogId, "V-1"), Text(2, "B-700"), Money(3, 40m), Text(4, "Office Supplies"));

				harness.Service.StartExport(Export(FormId, IntegrationType.QBBill, s =>
				{
					s.Database = companyFile;
					s.ResultTxnIDFieldId = 5;
					s.IsUniqueCheck = true;
					s.QBMapping = new[] { Map("", "VendorRef", 1), Map("", "RefNumber", 2), Map("Expense", "AccountRef", 4), Map("Expense", "Amount", 3) };
				}));

				Assert.True(ServiceHarness.WaitFor(() => FieldText(Task(harness, taskId), 5) != null && Task(harness, sameBillId)["Notes"].Any(), 90), harness.Output + harness.ServiceLog());
				var bill = XDocument.Load(companyFile).Root.Elements("BillRet").Single();
				Assert.Equal((string)bill.Element("TxnID"), FieldText(Task(harness, taskId), 5));
				Assert.Equal("B-700", (string)bill.Element("RefNumber"));
				Assert.Equal("V-1", (string)bill.Element("VendorRef").Element("ListID"));
				// the same bill again: the client's duplicate check finds it, and the service fails the task with that
				Assert.Contains(TalraVan.Resources.SyncText.QB_DuplicateDocumentFound, (string)Task(harness, sameBillId)["Notes"].Last()["Text"]);
				Assert.Null(FieldText(Task(harness, sameBillId), 5));
			}
		}
			[Fact]
		public void VendorCatalog_IsImportedThroughTheClientIntoItsCompanyPartition()
		{
			using (var harness = Start())
			{
				Assert.True(desktop.AddOrUpdateQBDataSource(JsonConvert.SerializeObject(new QBDataSource
				{
					Id = "qb-1", Name = "QuickBooks", Files = new[] { new QBCompanyFile { Name = "Service Test Co", FileName = companyFile } }
				})));
				Assert.True(desktop.ChangeCatalogSyncSettings(JsonConvert.SerializeObject(new Catalog
				{
					Id = PartitionedCatalogId, Name = "QB vendors by company", CatalogType = CatalogTypeEnum.Vendors, Driver = OdbcDriver.QuickBooks,
					QBConfig = new QBCatalogConfig { DataSourceId = "qb-1" }, AutoSync = true, Columns = VendorColumns
				})));

				JToken[] Items() => harness.CloudState()["Catalogs"].Single(c => (int)c["Id"] == PartitionedCatalogId)["Items"].ToArray();
				Assert.True(ServiceHarness.WaitFor(() => Items().Any(i => (string)i["Values"][0] == "V-3@SERVICETESTCO"), 60), harness.Output + harness.ServiceLog());
				// rows of a company the data source no longer has are removed; the others are keyed by company
				Assert.Equal(new[] { "V-1@SERVICETESTCO|Acme Supply|Service Test Co", "V-3@SERVICETESTCO|Bolt Works|Service Test Co" },
					Items().Select(i => string.Join("|", i["Values"].Take(3))).OrderBy(v => v));
			}
		}
			static ImportJob Import(IntegrationType type, string companyFile, params ExternalSourceMapping[] mapping) => new ImportJob
		{
			FormId = FormId,
			Settings = new ImportSettings { Id = type + "-job", Name = type + " import", IntegrationType = type, SyncManagers = new int[0], Database = companyFile, QBMapping = mapping }
		};

		/// <summary>QuickBooks work done beforehand in the company file, through the helper as the client runs it.</summary>
		static T InCompany<T>(Func<IQBProviderAsync, T> call)
		{
			using (var helper = ConnectorFactory.CreateProxy<IQBProviderAsync>(PlatformBitness.x86))
				return call(helper.Connector);
		}

		[Fact]
		public void PurchaseOrderImport_FillsTheTaskFromThePurchaseOrderOfTheRun()
		{
			Assert.Null(InCompany(qb => qb.AddPurchaseOrder(new QBPurchaseOrder
			{
				VendorID = "V-1", RefNumber = "PO-55", Items = { new QBPurchaseOrderItem { ID = "I-2", Quantity = 10, Rate = 1.5m } }
			}, companyFile)).Error);
			using (var harness = Start())
			{
				var taskId = AddTask(harness, FormId, Text(6, "PO-55"));
				var missingId = AddTask(harness, FormId, Text(6, "PO-404"));

				harness.Service.StartImport(Import(IntegrationType.QuickBooksPOImport, companyFile, Map("", "VendorRef.FullName", 8), Map("", "TotalAmount", 9)));

				Assert.True(ServiceHarness.WaitFor(() => FieldText(Task(harness, taskId), 8) != null && Task(harness, missingId)["Notes"].Any(), 90), harness.Output + harness.ServiceLog());
				Assert.Equal("Acme Supply", FieldText(Task(harness, taskId), 8));
				Assert.Equal(15m, (decimal)Task(harness, taskId)["Form"].Single(v => (int)v["Field"]["Id"] == 9)["Decimal"]);
				Assert.Contains(Task(harness, missingId)["Notes"], n => (string)n["Text"] == "PO number PO-404 not found");
			}
		}

		[Fact]
		public void EstimateImport_FillsTheTaskLinesFromTheCustomersEstimate()
		{
			Assert.Null(InCompany(qb => qb.AddEstimate(new QBEstimateAdd
			{
				CustomerId = "C-1", TxnDate = new DateTime(2024, 6, 1), RefNumber = "EST-3", Lines = { new QBEstimateLineAdd { ItemId = "I-2", Quantity = 2, Cost = 80m } }
			}, companyFile)).Error);
			using (var harness = Start())
			{
				var taskId = AddTask(harness, FormId, CatalogItem(harness, 14, CustomersCatalogId, "C-1"), new JObject { ["FieldId"] = 15, ["Date"] = "2024-06-01T00:00:00" });

				harness.Service.StartImport(Import(IntegrationType.QuickBooksEstimateImport, companyFile,
					Map("", "CustomerRef", 14), Map("", "TxnDate", 15), Map("Item", "ItemRef.ListID", 12), Map("Item", "Quantity", 13)));

				Assert.True(ServiceHarness.WaitFor(() => Task(harness, taskId)["Notes"].Any(), 90), harness.Output + harness.ServiceLog());
				Assert.Contains(Task(harness, taskId)["Notes"], n => (string)n["Text"] == "Items were imported from estimates #EST-3.");
				var line = Task(harness, taskId)["Form"].Where(v => (int?)v["RowId"] != null && (int)v["Field"]["Id"] != 11).ToArray();
				Assert.Equal("I-2", (string)line.Single(v => (int)v["Field"]["Id"] == 12)["Text"]);
				Assert.Equal(2, (int)line.Single(v => (int)v["Field"]["Id"] == 13)["Number"]);
			}
		}

		[Fact]
		public void MissingCompanyFile_IsReportedOnTheTask()
		{
			var missing = Path.Combine(folder, "Gone Co.qbw");
			using (var harness = Start())
			{
				var taskId = AddTask(harness, FormId, CatalogItem(harness, 1, VendorsCatalogId, "V-1"), Text(2, "B-1"), Money(3, 5m), Text(4, "Office Supplies"));

				harness.Service.StartExport(Export(FormId, IntegrationType.QBBill, s =>
				{
					s.Database = missing;
					s.QBMapping = new[] { Map("", "VendorRef", 1), Map("", "RefNumber", 2), Map("Expense", "AccountRef", 4), Map("Expense", "Amount", 3) };
				}));

				// (the helper tries to open the file three times, 30 s apart, before it gives up)
				Assert.True(ServiceHarness.WaitFor(() => Task(harness, taskId)["Notes"].Any(), 120), harness.Output + harness.ServiceLog());
				Assert.Contains($"The company file does not exist: '{missing}'", (string)Task(harness, taskId)["Notes"].Last()["Text"]);
				Assert.Null(FieldText(Task(harness, taskId), 5));
				Assert.False(File.Exists(missing));
			}
		}

		/// <summary>
		/// ClientCallback's QuickBookProcessingContext (one per batch of requests for a company file): the first error
		/// with the company file not opened holds back the batch's other requests for that file, keeping that error;
		/// an approval denied or revoked by QuickBooks fails them at once (NoAccess). An error with the file opened
		/// concerns that request only.
		/// </summary>
		[Theory]
		[InlineData(QBProcessorError.QBGeneralError, true, false, false)]
		[InlineData(QBProcessorError.QuickBooks, false, true, false)]
		[InlineData(QBProcessorError.QBApprovalDenied, false, true, true)]
		[InlineData(QBProcessorError.QBAccessRevokedOrServerImosedOnTheConnection, false, true, true)]
		public void ClientBatch_FirstErrorWithTheFileNotOpenedHoldsBackTheCompany(QBProcessorError error, bool fileOpened, bool skipAll, bool noAccess)
		{
			var type = typeof(TalroRio.Models.ClientCallback).GetNestedType("QuickBookProcessingContext", System.Reflection.BindingFlags.NonPublic);
			var context = Activator.CreateInstance(type, true);
			object Get(string name) => type.GetProperty(name).GetValue(context);
			void Process(QBProcessorError? code, string message, bool opened) => type.GetMethod("ProcessResultErrorCode").Invoke(context, new object[] { code, message, opened });

			Process(null, null, false);
			Assert.False((bool)Get("SkipAllItemsForCompany"));
			Process(error, "first", fileOpened);
			Assert.Equal(skipAll, (bool)Get("SkipAllItemsForCompany"));
			Assert.Equal(noAccess, (bool)Get("NoAccess"));
			Assert.Equal(skipAll ? error : (QBProcessorError?)null, Get("ErrorCode"));

			// a later failure to open the file is reported with the error that held the company back first
			Process(QBProcessorError.NoConnection, "second", false);
			Assert.Equal(skipAll ? "first" : "second", Get("ErrorMessage"));
		}
	}

	/// <summary>The desktop client's side, in its own application domain (see QBServiceTests).</summary>
	public sealed class DesktopClient : MarshalByRefObject
	{
		/// <summary>Connects as the client does and polls once, so the service calls this client back.</summary>
		public bool Connect() => TalroRio.Models.AsyncServiceClient.GetItemsSync().Connected;

		/// <summary>Data sources: QuickBooks add (the settings arrive as JSON across the domain boundary).</summary>
		public bool AddOrUpdateQBDataSource(string json) =>
			TalroRio.Models.AsyncServiceClient.AddOrUpdateQBDataSourceAsync(JsonConvert.DeserializeObject<QBDataSource>(json)).Result.Connected;

		/// <summary>Catalog settings Save.</summary>
		public bool ChangeCatalogSyncSettings(string json) =>
			TalroRio.Models.AsyncServiceClient.ChangeCatalogSyncSettingsAsync(JsonConvert.DeserializeObject<Catalog>(json)).Result.Connected;
	}
}
