/*
 * Runs the service end to end for its 1C jobs. Each test starts a ServiceHarness seeded with a 1C
 * form and a contractors catalog, and registers data source "ones-1" pointing at a per-test folder
 * that holds 1Cv8.json. It then adds tasks, starts an export or sync through the service client,
 * and polls until the cloud state or the infobase file shows the result. The constructor writes
 * the infobase before any harness starts, so the service always reads that file, and Dispose
 * removes the folder. The static builders (Text, Money, CatalogItem, FieldText, Export) shape the
 * JSON field values and export jobs passed to AddTask and StartExport, and are internal so other
 * test classes can reuse them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using TalraVan.DataContract;
using TalraVan.Odbc;
using Newtonsoft.Json.Linq;
using TalraVan.Models;
using TalraVan.Models.Import;
using Xunit;
using static ServiceHarness;

namespace Tests
{
	/// <summary>
	/// The service's 1C jobs from its start (ServiceHarness: ZenleMex.exe -console, the cloud stand-in, a WCF
	/// client): the service runs the OneSx86Connector helper over the 1C stand-in's infobase (OneSTests.Fixture).
	/// </summary>
	public class OneSServiceTests : IDisposable
	{
		/// <summary>
		/// FormId is the form that Seed adds. ContractorsCatalogId is both the seeded catalog and
		/// the CatalogId of field 5, so CatalogItem and ChangeCatalogSyncSettings must use this
		/// same value.
		/// </summary>
		const int FormId = 600, ContractorsCatalogId = 901;
		/// <summary>
		/// The GUID in the name gives every test instance its own folder, so tests never share or
		/// overwrite each other's infobase.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "ones-service-" + Guid.NewGuid().ToString("N"));

		public OneSServiceTests()
		{
			Directory.CreateDirectory(folder);
			// Every test starts from the same infobase. A test that needs different data must
			// rewrite this file before calling Start, because the service reads it once the
			// harness is up.
			File.WriteAllText(Path.Combine(folder, "1Cv8.json"), OneSTests.Fixture);
		}

		public void Dispose()
		{
			// Deletion errors are swallowed so that a folder still in use at disposal cannot turn
			// a finished test into a failure.
			try { Directory.Delete(folder, true); } catch { }
		}

		/// <summary>
		/// The file is parsed again on every call, so assertions see what the service last wrote to
		/// disk.
		/// </summary>
		JObject Infobase() => JObject.Parse(File.ReadAllText(Path.Combine(folder, "1Cv8.json")));

		/// <summary>
		/// DatabaseFile is the folder, not 1Cv8.json itself, unless a path is passed in. Export
		/// settings refer to this source by the Id "ones-1".
		/// </summary>
		OneSDataSource DataSource(string file = null) => new OneSDataSource
		{
			Id = "ones-1", Name = "Бухгалтерия", SourceType = OneSDataSourceType.Path, DatabaseFile = file ?? folder, User = "Администратор"
		};

		/// <summary>The harness seed with a 1C form (payment order and contractor fields) and the contractors catalog.</summary>
		static JObject Seed()
		{
			// The local Field helper gives each field the same Name and Code. Tests refer to the
			// fields only by LocalId, from 1 to 16.
			var seed = ServiceHarness.Seed();
			JObject Field(int id, string code, string type, int? catalog = null) => new JObject
			{
				["LocalId"] = id, ["Name"] = code, ["Code"] = code, ["FieldType"] = type, ["CatalogId"] = catalog
			};
			((JArray)seed["forms"]).Add(new JObject
			{
				["id"] = FormId, ["name"] = "1C", ["fields"] = new JArray(
					Field(1, "Invoice Total", "Money"), Field(2, "Tax Code", "String"), Field(3, "Tax", "Money"),
					Field(4, "Invoice Description", "String"), Field(5, "Contractor", "Catalog", ContractorsCatalogId),
					Field(6, "OperationType", "String"), Field(7, "Document Number", "String"),
					Field(8, "Contractor Type", "String"), Field(9, "Name", "String"), Field(10, "INN", "String"),
					Field(11, "KPP", "String"), Field(12, "Contractor 1C ID", "String"),
					Field(13, "Invoice No", "String"), Field(14, "Quantity", "Number"), Field(15, "Price", "Money"), Field(16, "Act No", "String"))
			});
			((JArray)seed["catalogs"]).Add(new JObject
			{
				["Id"] = ContractorsCatalogId, ["Name"] = "1C contractors", ["Columns"] = new JArray("Id", "Name", "INN"), ["CatalogType"] = "Contractors",
				["Items"] = JArray.Parse(@"[ [ ""000000001"", ""ООО Альфа"", ""7701000001"" ] ]")
			});
			return seed;
		}

		static ServiceHarness Start()
		{
			// Up to 60 seconds are allowed for the service to reach the cloud. The service log
			// becomes the assertion message, so a harness that never connects shows why.
			var harness = new ServiceHarness(Seed());
			Assert.True(ServiceHarness.WaitFor(() => harness.Service.GetItems().Connected, 60), harness.ServiceLog());
			return harness;
		}

		/// <summary>
		/// Each value carries FieldId plus either Text or Amount, which is the shape AddTask sends
		/// to the cloud.
		/// </summary>
		internal static JObject Text(int field, string text) => new JObject { ["FieldId"] = field, ["Text"] = text };
		internal static JObject Money(int field, decimal amount) => new JObject { ["FieldId"] = field, ["Amount"] = amount };

		/// <summary>
		/// Turns a catalog key (the item's first column, e.g. "000000001") into the cloud's item
		/// Id, read from the current cloud state. Single throws if the catalog or the key is
		/// missing or appears twice.
		/// </summary>
		internal static JObject CatalogItem(ServiceHarness harness, int field, int catalogId, string key) => new JObject
		{
			["FieldId"] = field,
			["CatalogItem"] = harness.CloudState()["Catalogs"].Single(c => (int)c["Id"] == catalogId)["Items"]
				.Single(i => (string)i["Values"].FirstOrDefault() == key)["Id"]
		};

		/// <summary>
		/// Skips values whose RowId is an integer (table-row values) and returns null when the
		/// field has no top-level value. The WaitFor loops poll on that null.
		/// </summary>
		internal static string FieldText(JObject task, int field) =>
			(string)task["Form"].FirstOrDefault(v => (int)v["Field"]["Id"] == field && v["RowId"]?.Type != JTokenType.Integer)?["Text"];

		internal static ExportJob Export(int formId, IntegrationType type, Action<ExportSettings> configure = null)
		{
			// Rules and SyncManagers are empty, so only the integration under test runs. The
			// configure callback adds the data source id, field mapping and flags.
			var settings = new ExportSettings { Id = Guid.NewGuid().ToString(), Name = type + " export", IntegrationType = type, Rules = new RuleBase[0], SyncManagers = new int[0] };
			configure?.Invoke(settings);
			return new ExportJob { FormId = formId, Settings = settings };
		}

		[Fact]
		public void PaymentOrder_BecomesADocumentWhoseNumberComesBackToTheTask()
		{
			using (var harness = Start())
			{
				harness.Service.AddOrUpdateOneSDataSource(DataSource());
				// Fields 1–6 feed the payment order: total 1200, tax code "20%", tax 200,
				// description, contractor item "000000001" and operation type.
				var taskId = AddTask(harness, FormId, Money(1, 1200m), Text(2, "20%"), Money(3, 200m), Text(4, "Оплата по счету 15"),
					CatalogItem(harness, 5, ContractorsCatalogId, "000000001"), Text(6, "Оплата поставщику"));

				harness.Service.StartExport(Export(FormId, IntegrationType.Invoice1C, s => s.OneSDataSourceId = "ones-1"));

				// Field 7 only gets a value once the export writes the document number back, so it
				// serves as the completion signal.
				Assert.True(ServiceHarness.WaitFor(() => FieldText(Task(harness, taskId), 7) != null, 60), harness.Output + harness.ServiceLog());
				var document = Infobase()["Документы"]["ПлатежноеПоручение"].Single();
				Assert.Equal((string)document["Номер"], FieldText(Task(harness, taskId), 7));
				Assert.Equal(1200m, (decimal)document["СуммаДокумента"]);
				// Passed directly to the connector, "20%" matches no enumeration value (see the
				// OneSTests theory). Seeing НДС20 here shows the service translates the task's
				// rate before the call.
				Assert.Equal("@Перечисления.СтавкиНДС/НДС20", (string)document["СтавкаНДС"]);
				Assert.Contains(Task(harness, taskId)["Notes"], n => ((string)n["Text"] ?? "").Contains((string)document["Номер"]));
			}
		}
			/// <summary>
			/// Fields 8–11 describe the contractor (type, name, INN, KPP). Field 12 receives the
			/// code 1C assigns.
			/// </summary>
			[Fact]
		public void Contractor_IsCreatedOnceAndItsCodeComesBackToTheTask()
		{
			using (var harness = Start())
			{
				harness.Service.AddOrUpdateOneSDataSource(DataSource());
				var taskId = AddTask(harness, FormId, Text(8, "Юридическое лицо"), Text(9, "ООО Гамма"), Text(10, "7702000009"), Text(11, "770201001"));
				var job = Export(FormId, IntegrationType.Contractor1C, s => { s.OneSDataSourceId = "ones-1"; s.CloseAfterExport = true; });

				harness.Service.StartExport(job);
				Assert.True(ServiceHarness.WaitFor(() => FieldText(Task(harness, taskId), 12) != null, 60), harness.Output + harness.ServiceLog());
				// the task is closed by the export, so the next run finds nothing to create
				// (a job is taken again once the earlier run of it is marked completed)
				Assert.True(ServiceHarness.WaitFor(() =>
				{
					// The export is restarted on every poll, because a request made while the
					// earlier run is still in progress is not taken.
					harness.Service.StartExport(job);
					return harness.ServiceLog().Contains(TalraVan.Resources.SyncText.ExportFinishedNoTasks);
				}, 60), harness.ServiceLog());

				// Single also proves the second run created no second contractor with this INN.
				var created = Infobase()["Справочники"]["Контрагенты"].Single(c => (string)c["ИНН"] == "7702000009");
				Assert.Equal((string)created["Код"], FieldText(Task(harness, taskId), 12));
				Assert.Equal("ООО Гамма", (string)created["Наименование"]);
				Assert.Equal("@Перечисления.ЮридическоеФизическоеЛицо/ЮридическоеЛицо", (string)created["ЮридическоеФизическоеЛицо"]);
				Assert.NotNull(Task(harness, taskId)["CloseDate"]);
			}
		}

		[Fact]
		public void SaleOfServices_CreatesTheContractorOnceAndFindsItForTheNextTask()
		{
			// An empty Table maps to the document header and "Item" to its service line. FieldId 0
			// together with a ConstantValue supplies a fixed value instead of a task field.
			ExternalSourceMapping Map(string table, string name, int field, string constant = null) =>
				new ExternalSourceMapping { Table = table, TableField = name, FieldId = field, ConstantValue = constant };
			using (var harness = Start())
			{
				harness.Service.AddOrUpdateOneSDataSource(DataSource());
				// Both tasks share name and INN but carry different invoice numbers. Each has
				// quantity 2 at a price of 50.
				var tasks = new[] { "A-1", "A-2" }.Select(invoice => AddTask(harness, FormId, Text(9, "ООО Новый клиент"), Text(10, "7704000003"),
					Text(13, invoice), new JObject { ["FieldId"] = 14, ["Number"] = 2 }, Money(15, 50m))).ToArray();

				harness.Service.StartExport(Export(FormId, IntegrationType.Saleofservice1C, s =>
				{
					s.OneSDataSourceId = "ones-1";
					// Field 16 receives the act code. The assertions below expect that code to
					// equal the invoice number.
					s.ResultTxnIDFieldId = 16;
					s.FieldsMapping = new[]
					{
						Map("", "ContractorINN", 10), Map("", "ContractorName", 9), Map("", "InvoiceNo", 13),
						Map("", "NeedCreateOrUpdateContactor", 0, "true"), Map("", "DefAgreement.Number", 0, "7"), Map("", "DefAgreement.Date", 0, "2024-05-06"),
						Map("Item", "NomenclatureName", 0, "Пакет ИИ-токенов"), Map("Item", "Quantity", 14), Map("Item", "Price", 15), Map("Item", "NDSRate", 0, "Без НДС")
					};
				}));

				Assert.True(ServiceHarness.WaitFor(() => tasks.All(t => FieldText(Task(harness, t), 16) != null), 60), harness.Output + harness.ServiceLog());
				Assert.Equal(new[] { "A-1", "A-2" }, tasks.Select(t => FieldText(Task(harness, t), 16)));
				var contractor = Infobase()["Справочники"]["Контрагенты"].Single(c => (string)c["ИНН"] == "7704000003");
				var acts = Infobase()["Документы"]["РеализацияТоваровУслуг"].ToArray();
				Assert.Equal(2, acts.Length);
				// Контрагент is stored as "@Справочники.Контрагенты/<_id>". Part [1] of the split
				// is the id, so both acts point to the one contractor.
				Assert.All(acts, a => Assert.Equal((string)contractor["_id"], ((string)a["Контрагент"]).Split('/')[1]));
				// The amount is quantity 2 × price 50 = 100.
				Assert.Equal(100m, (decimal)acts[0]["Услуги"][0]["Сумма"]);
			}
		}

		[Fact]
		public void SaleOfServices_FailureOnACommentedTaskWaitsWithAWarningFirst()
		{
			// The undated agreement belongs to contractor 000000003. With IsFL set and prefix
			// "Услуги", the sale selects this agreement and 1C refuses it.
			var infobase = Infobase();
			((JArray)infobase["Справочники"]["ДоговорыКонтрагентов"]).Add(new JObject
			{
				["Код"] = "000000011", ["Наименование"] = "Услуги без даты", ["Дата"] = "", ["Владелец"] = "@Справочники.Контрагенты/000000003"
			});
			// The file is written before Start, so the service sees the extra agreement from its
			// first read.
			File.WriteAllText(Path.Combine(folder, "1Cv8.json"), infobase.ToString());
			using (var harness = Start())
			{
				harness.Service.AddOrUpdateOneSDataSource(DataSource());
				var commented = AddTask(harness, FormId, Text(13, "G-1"));
				// Only the first task gets a cloud comment; the second has no discussion.
				CloudCall(harness, "addcomment", new JObject { ["TaskId"] = commented, ["Text"] = "Please bill the customer" });
				var fresh = AddTask(harness, FormId, Text(13, "G-2"));

				harness.Service.StartExport(Export(FormId, IntegrationType.Saleofservice1C, s =>
				{
					s.OneSDataSourceId = "ones-1";
					s.FieldsMapping = new[]
					{
						new ExternalSourceMapping { Table = "", TableField = "InvoiceNo", FieldId = 13 },
						new ExternalSourceMapping { Table = "", TableField = "IsFL", ConstantValue = "true" },
						new ExternalSourceMapping { Table = "", TableField = "AgreementPrefix", ConstantValue = "Услуги" },
						new ExternalSourceMapping { Table = "Item", TableField = "NomenclatureName", ConstantValue = "Пакет ИИ-токенов" },
						new ExternalSourceMapping { Table = "Item", TableField = "Price", ConstantValue = "10" }
					};
				}));

				// 1C refuses the undated agreement: a task already under discussion gets a warning and waits for
				// the next run; a task without comments fails at once
				string LastNote(int id) => (string)Task(harness, id)["Notes"].LastOrDefault()?["Text"];
				// The wait ends once the fresh task has any note and the commented task's last
				// note is no longer its own comment.
				Assert.True(ServiceHarness.WaitFor(() => LastNote(fresh) != null && LastNote(commented) != "Please bill the customer", 60), harness.ServiceLog());
				Assert.StartsWith(TalraVan.Resources.SyncText.OneSSaleOfServiceContinueRetryMessage, LastNote(commented));
				Assert.Contains("не проставлена дата", LastNote(commented));
				Assert.DoesNotContain(TalraVan.Resources.SyncText.OneSSaleOfServiceContinueRetryMessage, LastNote(fresh));
				Assert.Contains("не проставлена дата", LastNote(fresh));
				// The null-conditional is needed because Документы is absent when no document was
				// ever written.
				Assert.Null(Infobase()["Документы"]?["РеализацияТоваровУслуг"]);
			}
		}

		[Fact]
		public void ContractorsCatalog_ReachesTheCloudCatalog()
		{
			using (var harness = Start())
			{
				harness.Service.AddOrUpdateOneSDataSource(DataSource());
				// AutoSync with OneSConfig makes the service pull contractors from data source
				// "ones-1" into this catalog.
				harness.Service.ChangeCatalogSyncSettings(new Catalog
				{
					Id = ContractorsCatalogId, Name = "1C contractors", CatalogType = CatalogTypeEnum.Contractors, Driver = OdbcDriver.OneS,
					OneSConfig = new OneSCatalogConfig { DataSourceId = "ones-1" }, AutoSync = true, Columns = new[] { "Id", "Name", "INN" }
				});

				JToken[] Items() => harness.CloudState()["Catalogs"].Single(c => (int)c["Id"] == ContractorsCatalogId)["Items"].ToArray();
				// Three items are expected: the infobase holds four contractor rows, one of them a
				// group. The longer 90-second limit covers a full catalog sync.
				Assert.True(ServiceHarness.WaitFor(() => Items().Length == 3, 90), harness.ServiceLog());
				// groups are left out; a contractor without a code is keyed by its 1C id
				Assert.Equal(new[] { "Без кода", "ООО Альфа", "Частное лицо" }, Items().Select(i => (string)i["Values"][1]).OrderBy(n => n));
				// The item for the contractor with a blank code uses a GUID as its key column.
				Assert.True(Guid.TryParse((string)Items().Single(i => (string)i["Values"][1] == "Без кода")["Values"][0], out _));
				Assert.Equal("7701000001", (string)Items().Single(i => (string)i["Values"][0] == "000000001")["Values"][2]);
			}
		}

		[Fact]
		public void DataSourceTest_ReportsADataFileThatDoesNotExist()
		{
			using (var harness = Start())
			{
				var missing = Path.Combine(folder, "absent");
				// Both checks are started together; the first points at a folder that does not
				// exist.
				var failed = harness.Service.StartOneSTestAsync(DataSource(missing));
				var passed = harness.Service.StartOneSTestAsync(DataSource());

				// Reading .Result blocks until that check completes.
				Assert.Equal(TestDataSourceStatus.Failed, failed.Result.Status);
				// a data file that cannot be opened is reported as a failed connection
				Assert.Equal(TalraVan.Resources.SyncText.OneSPaymentOrderExportError + Environment.NewLine + TalraVan.Resources.SyncText.OneS_TestConnectionFailed, failed.Result.ErrorMessage);
				Assert.Equal(TestDataSourceStatus.Successful, passed.Result.Status);
				// a result given at once is not kept for polling
				Assert.Null(harness.Service.CheckOneSTestStatusAsync(failed.Id));
			}
		}

		[Fact]
		public void Hrm_PersonsWithVacationDaysReachTheCloud()
		{
			using (var harness = Start())
			{
				harness.Service.UpdateOneSHRMDataSource(DataSource());
				harness.Service.SetOneSHRMSynchronizationState(true);
				// The wait ends once the cloud's organization settings contain the data source
				// folder, showing the HRM source reached the cloud.
				Assert.True(ServiceHarness.WaitFor(() => harness.CloudState()["OrganizationSettings"]?.ToString().Contains(folder) == true), harness.ServiceLog());
				// signing in again restarts the managers, which sync HRM at once and then hourly
				Assert.True(harness.Service.ChangeCredentialsAsync(ServiceHarness.Login, ServiceHarness.Secret).Connected);

				Assert.True(ServiceHarness.WaitFor(() => harness.CloudState()["HrmUpdates"].Any(), 60), harness.Output + harness.ServiceLog());
				var update = harness.CloudState()["HrmUpdates"].First();
				Assert.True((bool)update["sync_vacation_days"]);
				// The infobase stores this employee's code with a trailing space, so finding
				// "0001" shows the code is trimmed on the way.
				var ivanov = update["persons"].Single(p => (string)p["personnel_number"] == "0001");
				Assert.Equal("112-233-445 95", (string)ivanov["national_id"]);
				Assert.Equal("Бухгалтер", (string)ivanov["contract_title"]);
				// id_doc_number joins the document's series and number with a space.
				Assert.Equal("45 10 123456", (string)ivanov["id_doc_number"]);
				Assert.NotNull(ivanov["days_count"]);
			}
		}
	}
}
