/*
 * Calls the 1C connectors directly through ConnectorFactory proxies. Each test works on its own
 * copy of the Fixture infobase in a GUID folder and reads 1Cv8.json back to check what was
 * written. OneS<T> opens a proxy for the requested bitness, runs one call and disposes it, so the
 * file is the only state carried from one call to the next within a test. Rows and Deref follow
 * the file's layout: top-level kinds such as Справочники and Документы hold tables of rows, and
 * references are "@Kind.Table/id" strings. Sale builds the common sale-of-services request, which
 * individual tests adjust before sending.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Interfaces;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The 1C jobs through ConnectorFactory: the OneSx86/OneSx64Connector helpers over the 1C stand-in
	/// (stubs/OneSCom). Each test gets its own infobase: a folder holding 1Cv8.json made from Fixture.
	/// </summary>
	public class OneSTests : IDisposable
	{
		/// <summary>
		/// The infobase covers each case under test: a contractor group (ЭтоГруппа), a contractor
		/// with a blank code, an organization marked for deletion, an archived employee with a
		/// dismissal date, an employee code with a trailing space, a vacation-balance row for
		/// employee 0001, and a ГосРеестр section keyed by INN.
		/// </summary>
		internal const string Fixture = @"{""Справочники"":{""Валюты"":[{""Код"":""643"",""Наименование"":""руб.""}],""Банки"":[{""Код"":""044525225"",""Наименование"":""ПАО СБЕРБАНК""}],""БанковскиеСчета"":[{""Код"":""000000001"",""Наименование"":""Основной счет организации"",""НомерСчета"":""40702810900000000001"",""Банк"":""@Справочники.Банки/044525225"",""ВалютаДенежныхСредств"":""@Справочники.Валюты/643"",""Владелец"":""@Справочники.Организации/00-000001"",""ВидСчета"":""Расчетный""},{""Код"":""000000002"",""Наименование"":""Счет Альфа"",""НомерСчета"":""40702810900000000777"",""Банк"":""@Справочники.Банки/044525225"",""ВалютаДенежныхСредств"":""@Справочники.Валюты/643"",""Владелец"":""@Справочники.Контрагенты/000000001"",""ВидСчета"":""Расчетный""}],""Организации"":[{""Код"":""00-000002"",""Наименование"":""Старая организация"",""ИНН"":""7700000002"",""ПометкаУдаления"":true},{""Код"":""00-000001"",""Наименование"":""ООО Ромашка"",""ИНН"":""7700000001"",""ОсновнойБанковскийСчет"":""@Справочники.БанковскиеСчета/000000001""}],""Контрагенты"":[{""Код"":""000000001"",""Наименование"":""ООО Альфа"",""НаименованиеПолное"":""Общество с ограниченной ответственностью Альфа"",""ИНН"":""7701000001"",""КПП"":""770101001"",""ОсновнойБанковскийСчет"":""@Справочники.БанковскиеСчета/000000002"",""ЮридическоеФизическоеЛицо"":""@Перечисления.ЮридическоеФизическоеЛицо/ЮридическоеЛицо""},{""Код"":""000000002"",""Наименование"":""Поставщики"",""ЭтоГруппа"":true},{""Код"":"""",""Наименование"":""Без кода"",""ИНН"":""7701000003""},{""Код"":""000000003"",""Наименование"":""Частное лицо"",""ЮридическоеФизическоеЛицо"":""@Перечисления.ЮридическоеФизическоеЛицо/ФизическоеЛицо""}],""ДоговорыКонтрагентов"":[{""Код"":""000000001"",""Наименование"":""Договор 1 от 01.02.2023"",""Дата"":""2023-02-01"",""Номер"":""1"",""Владелец"":""@Справочники.Контрагенты/000000001""},{""Код"":""000000002"",""Наименование"":""Основной договор"",""Дата"":""2024-03-01"",""Владелец"":""@Справочники.Контрагенты/000000001""},{""Код"":""000000003"",""Наименование"":""Основной договор"",""Дата"":""2024-01-01"",""Владелец"":""@Справочники.Контрагенты/000000003""}],""Номенклатура"":[{""Код"":""000000001"",""Наименование"":""Пакет ИИ-токенов""}],""НоменклатурныеГруппы"":[{""Код"":""000000001"",""Наименование"":""Основная номенклатурная группа""}],""ФизическиеЛица"":[{""Код"":""0000001"",""Наименование"":""Иванов Иван Иванович"",""ФИО"":""Иванов Иван Иванович"",""Фамилия"":""Иванов"",""Имя"":""Иван"",""Отчество"":""Иванович"",""ДатаРождения"":""1985-05-20"",""СтраховойНомерПФР"":""112-233-445 95"",""ИНН"":""770100000011"",""КонтактнаяИнформация"":[{""Тип"":""@Перечисления.ТипыКонтактнойИнформации/Адрес"",""Представление"":""г. Москва, ул. Ленина, д. 1""}]},{""Код"":""0000002"",""Наименование"":""Петрова Анна Сергеевна"",""ФИО"":""Петрова Анна Сергеевна"",""Фамилия"":""Петрова"",""Имя"":""Анна"",""Отчество"":""Сергеевна"",""ДатаРождения"":""1990-11-02"",""СтраховойНомерПФР"":""123-456-789 64"",""ИНН"":""770100000022""}],""Сотрудники"":[{""Код"":""0001 "",""Наименование"":""Иванов Иван Иванович"",""ФизическоеЛицо"":""@Справочники.ФизическиеЛица/0000001""},{""Код"":""0002"",""Наименование"":""Петрова Анна Сергеевна"",""ФизическоеЛицо"":""@Справочники.ФизическиеЛица/0000002""},{""Код"":""0003"",""Наименование"":""Сидоров (уволен)"",""ВАрхиве"":true}],""ПодразделенияОрганизаций"":[{""Код"":""01"",""Наименование"":""Бухгалтерия""},{""Код"":""02"",""Наименование"":""ИТ-отдел""}],""Должности"":[{""Код"":""01"",""Наименование"":""Бухгалтер""},{""Код"":""02"",""Наименование"":""Программист""}],""ШтатноеРасписание"":[{""Код"":""01"",""Наименование"":""Бухгалтер / Бухгалтерия""},{""Код"":""02"",""Наименование"":""Программист / ИТ-отдел""}],""ПроизводственныеКалендари"":[{""Код"":""РФ"",""Наименование"":""Российская Федерация""}],""ГрафикиРаботыСотрудников"":[{""Код"":""01"",""Наименование"":""Пятидневка"",""ПроизводственныйКалендарь"":""@Справочники.ПроизводственныеКалендари/РФ""}]},""ПланыСчетов"":{""Хозрасчетный"":[{""Код"":""62.01""},{""Код"":""62.02""},{""Код"":""90.01.1""},{""Код"":""90.02.1""},{""Код"":""90.03""}]},""РегистрыСведений"":{""ТекущиеКадровыеДанныеСотрудников"":[{""Сотрудник"":""@Справочники.Сотрудники/0001"",""ФизическоеЛицо"":""@Справочники.ФизическиеЛица/0000001"",""ТекущаяОрганизация"":""@Справочники.Организации/00-000001"",""ТекущееПодразделение"":""@Справочники.ПодразделенияОрганизаций/01"",""ТекущаяДолжность"":""@Справочники.Должности/01"",""ДатаПриема"":""2020-03-01"",""ОсновноеРабочееМестоВОрганизации"":true,""ОформленПоТрудовомуДоговору"":true},{""Сотрудник"":""@Справочники.Сотрудники/0002"",""ФизическоеЛицо"":""@Справочники.ФизическиеЛица/0000002"",""ТекущаяОрганизация"":""@Справочники.Организации/00-000001"",""ТекущееПодразделение"":""@Справочники.ПодразделенияОрганизаций/02"",""ТекущаяДолжность"":""@Справочники.Должности/02"",""ДатаПриема"":""2022-07-15"",""ОсновноеРабочееМестоВОрганизации"":true,""ОформленПоТрудовомуДоговору"":true},{""Сотрудник"":""@Справочники.Сотрудники/0003"",""ТекущаяОрганизация"":""@Справочники.Организации/00-000001"",""ДатаПриема"":""2019-01-10"",""ДатаУвольнения"":""2021-06-30""}],""ДанныеДляПодбораСотрудников"":[{""Сотрудник"":""@Справочники.Сотрудники/0001"",""Начало"":""2020-03-01"",""Окончание"":""3999-12-31"",""ДолжностьПоШтатномуРасписанию"":""@Справочники.ШтатноеРасписание/01"",""Организация"":""@Справочники.Организации/00-000001"",""Должность"":""@Справочники.Должности/01"",""Подразделение"":""@Справочники.ПодразделенияОрганизаций/01""},{""Сотрудник"":""@Справочники.Сотрудники/0002"",""Начало"":""2022-07-15"",""Окончание"":""3999-12-31"",""ДолжностьПоШтатномуРасписанию"":""@Справочники.ШтатноеРасписание/02"",""Организация"":""@Справочники.Организации/00-000001"",""Должность"":""@Справочники.Должности/02"",""Подразделение"":""@Справочники.ПодразделенияОрганизаций/02""}],""НачальныеОстаткиОтпусков"":[{""Сотрудник"":""@Справочники.Сотрудники/0001"",""ДатаОстатка"":""2024-01-01"",""РабочийГодНачало"":""2023-03-01"",""РабочийГодОкончание"":""2024-02-29"",""КоличествоДней"":10}],""ДокументыФизическихЛиц"":[{""Физлицо"":""@Справочники.ФизическиеЛица/0000001"",""ЯвляетсяДокументомУдостоверяющимЛичность"":true,""Серия"":""45 10"",""Номер"":""123456"",""ДатаВыдачи"":""2010-06-01"",""КемВыдан"":""ОВД Тверской"",""КодПодразделения"":""770-001""},{""Физлицо"":""@Справочники.ФизическиеЛица/0000002"",""ЯвляетсяДокументомУдостоверяющимЛичность"":true,""Серия"":""45 11"",""Номер"":""654321"",""ДатаВыдачи"":""2011-03-01"",""КемВыдан"":""ОВД Арбат"",""КодПодразделения"":""770-002""}],""ГрафикРаботыСотрудников"":[{""Сотрудник"":""@Справочники.Сотрудники/0001"",""Период"":""2020-03-01"",""ГрафикРаботы"":""@Справочники.ГрафикиРаботыСотрудников/01""},{""Сотрудник"":""@Справочники.Сотрудники/0002"",""Период"":""2022-07-15"",""ГрафикРаботы"":""@Справочники.ГрафикиРаботыСотрудников/01""}]},""ГосРеестр"":{""3664069397"":{""НаименованиеКонтрагента"":""ООО \""ПРИМЕР\"""",""НаименованиеПолное"":""ОБЩЕСТВО С ОГРАНИЧЕННОЙ ОТВЕТСТВЕННОСТЬЮ \""ПРИМЕР\"""",""НаименованиеСокращенное"":""ООО \""ПРИМЕР\"""",""ЮридическийАдрес"":{""Представление"":""394000, Воронежская обл, г Воронеж, ул Кольцовская, д 1"",""КонтактнаяИнформация"":""{\""value\"": \""394000, Воронежская обл, г Воронеж, ул Кольцовская, д 1\"", \""type\"": \""Адрес\"", \""addressType\"": \""Муниципальный\""}""}}}}";

		/// <summary>
		/// The GUID in the name keeps each test instance's infobase apart.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "ones-tests-" + Guid.NewGuid().ToString("N"));

		public OneSTests()
		{
			Directory.CreateDirectory(folder);
			File.WriteAllText(DataFilePath, Fixture);
		}

		public void Dispose()
		{
			try { Directory.Delete(folder, true); } catch { }
		}

		string DataFilePath => Path.Combine(folder, "1Cv8.json");

		/// <summary>
		/// A new descriptor is built on every access. It points at the folder, which is the form
		/// CreateForFile expects here; the missing-file test passes a folder the same way.
		/// </summary>
		OneSDataFile DataFile => OneSDataFile.CreateForFile(folder, "Администратор", "");

		JObject Infobase() => JObject.Parse(File.ReadAllText(DataFilePath));

		/// <summary>
		/// A missing kind or table yields an empty array, so Assert.Empty also works before
		/// anything has been written.
		/// </summary>
		JObject[] Rows(string kind, string table) => (Infobase()[kind]?[table] as JArray)?.Cast<JObject>().ToArray() ?? new JObject[0];

		/// <summary>The record a stored reference ("@Справочники.X/id") points to.</summary>
		JObject Deref(JToken reference)
		{
			// Example: "@Справочники.Контрагенты/X". Substring(1, slash − 1) drops the leading '@'
			// and gives "Справочники.Контрагенты". The split is limited to two parts, giving kind
			// and table, and the row is the one whose _id equals "X".
			var text = (string)reference;
			var slash = text.IndexOf('/');
			var path = text.Substring(1, slash - 1).Split(new[] { '.' }, 2);
			// Rows are matched on _id, not on Код. Tests therefore call Deref only after a
			// connector call has written the file, and Single throws if no row or more than one
			// row matches.
			return Rows(path[0], path[1]).Single(r => (string)r["_id"] == text.Substring(slash + 1));
		}

		/// <summary>A boolean attribute; one never written reads as false, as in 1C.</summary>
		static bool Flag(JObject row, string name) => (bool?)row[name] ?? false;

		/// <summary>
		/// The proxy is disposed only after the awaited call completes, so every call runs in its
		/// own helper session. Any lets the factory choose the bitness.
		/// </summary>
		static async Task<T> OneS<T>(Func<IOneSProviderAsync, Task<T>> call, PlatformBitness bitness = PlatformBitness.Any)
		{
			using (var connector = ConnectorFactory.CreateProxy<IOneSProviderAsync>(bitness))
				return await call(connector.Connector);
		}

		/// <summary>
		/// The default is 2 × 50 = 100 with no VAT. For НДС20 the included tax is 100 × 20 / 120 =
		/// 16.666…, given as 16.67; other rates, including null, send no NDSTotal.
		/// </summary>
		static CreateSaleOfServicesParams Sale(string inn, string invoiceNo, string ndsRate = "БезНДС") => new CreateSaleOfServicesParams
		{
			ContractorINN = inn,
			ContractorName = "ООО Новый клиент",
			NeedCreateOrUpdateContactor = true,
			InvoiceNo = invoiceNo,
			DefaultAgreement = new CreateSaleOfServicesAgreementParams { DefNumber = "7", DefDate = new DateTime(2024, 5, 6) },
			Items = { new CreateSaleOfServicesItemParams { NomenclatureName = "Пакет ИИ-токенов", Description = "Услуга", Quantity = 2, Price = 50m, NDSRate = ndsRate, NDSTotal = ndsRate == "НДС20" ? 16.67m : (decimal?)null } }
		};

		/// <summary>
		/// The same payment order runs through both the x86 and the x64 helper.
		/// </summary>
		[Theory]
		[InlineData(PlatformBitness.x86)]
		[InlineData(PlatformBitness.x64)]
		public async Task PaymentOrder_BecomesDocumentWithItsNumber(PlatformBitness bitness)
		{
			var result = await OneS(c => c.CreateVendorInvoiceAsync(DataFile, new CreateVendorInvoiceParams
			{
				ContractorId = "000000001", Total = 1200m, Tax = 200m, TaxCode = "НДС20", Description = "Оплата по счету 15",
				OperationType = "Оплата поставщику", PostingDate = new DateTime(2025, 3, 10)
			}), bitness);

			Assert.Equal(OneSError.OK, result.Error);
			var document = Rows("Документы", "ПлатежноеПоручение").Single();
			Assert.Equal(result.InvoiceNumber, (string)document["Номер"]);
			Assert.False(string.IsNullOrWhiteSpace(result.InvoiceNumber));
			Assert.Equal(1200m, (decimal)document["СуммаДокумента"]);
			// The recipient INN is copied from contractor 000000001 rather than taken from the
			// request.
			Assert.Equal("7701000001", (string)document["ИННПолучателя"]);
			Assert.Equal("ООО Альфа", (string)Deref(document["Контрагент"])["Наименование"]);
			// The organization resolves to 00-000001 and not to 00-000002, which is listed first
			// but marked for deletion.
			Assert.Equal("00-000001", (string)Deref(document["Организация"])["Код"]);
			Assert.Equal("@Перечисления.ВидыОперацийСписаниеДенежныхСредств/ОплатаПоставщику", (string)document["ВидОперации"]);
			// the account's owner, in a table later in the file, survives the write-back
			Assert.Equal((string)document["Организация"], (string)Deref(document["СчетОрганизации"])["Владелец"]);
		}

		[Fact]
		public async Task PaymentOrder_UnknownContractorCodeIsReported()
		{
			// No contractor in the infobase has this code.
			var result = await OneS(c => c.CreateVendorInvoiceAsync(DataFile, new CreateVendorInvoiceParams { ContractorId = "999999999", Total = 10m }));

			Assert.Equal(OneSError.Error, result.Error);
			Assert.Contains("Контрагент не найден", result.ErrorMessage);
			Assert.Empty(Rows("Документы", "ПлатежноеПоручение"));
		}

		[Theory]
		[InlineData("НДС10", "@Перечисления.СтавкиНДС/НДС10")]
		[InlineData("БезНДС", "@Перечисления.СтавкиНДС/БезНДС")]
		[InlineData("20%", "@Перечисления.СтавкиНДС")]
		public async Task PaymentOrder_TaxCodeIsMatchedByEnumerationName(string taxCode, string expected)
		{
			// The contractor is found from a partial name, because no ContractorId is given.
			var result = await OneS(c => c.CreateVendorInvoiceAsync(DataFile, new CreateVendorInvoiceParams { ContractorName = "ООО Аль", Total = 10m, TaxCode = taxCode }));

			Assert.Equal(OneSError.OK, result.Error);
			// "20%" is not an enumeration name, so the stored reference has the enumeration path
			// with no value after it.
			Assert.Equal(expected, (string)Rows("Документы", "ПлатежноеПоручение").Single()["СтавкаНДС"]);
		}

		[Fact]
		public async Task PaymentOrder_UnknownOperationTypeFailsWithTheStep()
		{
			var result = await OneS(c => c.CreateVendorInvoiceAsync(DataFile, new CreateVendorInvoiceParams { ContractorId = "000000001", Total = 10m, OperationType = "Бартер" }));

			Assert.Equal(OneSError.Error, result.Error);
			Assert.Contains("Бартер", result.ErrorMessage);
			// The message names both the rejected value and the step that failed.
			Assert.Contains("(operation type)", result.ErrorMessage);
			Assert.Empty(Rows("Документы", "ПлатежноеПоручение"));
		}

		[Fact]
		public async Task MissingDataFile_IsReportedAsCannotConnect()
		{
			var missing = OneSDataFile.CreateForFile(Path.Combine(folder, "absent"), "Администратор", "");

			// The missing path must show up in the error text, and a check on the real folder
			// right after still returns OK.
			var result = await OneS(c => c.CheckDataFileAsync(missing));

			Assert.Equal(OneSError.CannotConnect, result.Error);
			Assert.Contains("absent", result.ErrorMessage);
			Assert.Equal(OneSError.OK, (await OneS(c => c.CheckDataFileAsync(DataFile))).Error);
		}

		[Fact]
		public async Task Contractors_ListSkipsGroupsAndGivesBlankCodesTheirId()
		{
			// Contractor 000000002 is a group and must not appear among the three names.
			var result = await OneS(c => c.GetContractorsAsync(DataFile));

			Assert.Equal(OneSError.OK, result.Error);
			Assert.Equal(new[] { "ООО Альфа", "Без кода", "Частное лицо" }.OrderBy(n => n), result.Contractors.Select(c => c.Name).OrderBy(n => n));
			var blankId = result.Contractors.Single(c => c.Name == "Без кода").Id;
			Assert.True(Guid.TryParse(blankId, out _));
			// A second call in a new session returns the same GUID, so the id given to a blank
			// code is stable between calls.
			Assert.Equal(blankId, (await OneS(c => c.GetContractorsAsync(DataFile))).Contractors.Single(c => c.Name == "Без кода").Id);
		}

		[Fact]
		public async Task CreateContractor_WritesItAndTheListFindsIt()
		{
			// The bank is given by BIK, which must match a Код in the Банки table. The address
			// goes into КонтактнаяИнформация.
			var created = await OneS(c => c.CreateContractorAsync(DataFile, new CreateContractorParams
			{
				ContractorType = ContractorType.Organization, Name = "ООО Гамма", INN = "7702000009", KPP = "770201001",
				AccountNo = "40702810000000000123", BankBIK = "044525225", Address = "г. Москва, ул. Тверская, д. 7"
			}));

			Assert.Equal(OneSError.OK, created.Error);
			var contractors = await OneS(c => c.GetContractorsAsync(DataFile));
			Assert.Contains(contractors.Contractors, c => c.Id == created.ContractorCode && c.INN == "7702000009" && c.Name == "ООО Гамма");
			var row = Rows("Справочники", "Контрагенты").Single(r => (string)r["Код"] == created.ContractorCode);
			var account = Deref(row["ОсновнойБанковскийСчет"]);
			Assert.Equal("40702810000000000123", (string)account["НомерСчета"]);
			Assert.Equal("044525225", (string)Deref(account["Банк"])["Код"]);
			Assert.Contains(row["КонтактнаяИнформация"], ci => (string)ci["Представление"] == "г. Москва, ул. Тверская, д. 7");
		}

		/// <summary>
		/// Type maps to legal form: an individual entrepreneur is ФизическоеЛицо with the
		/// ИндивидуальныйПредприниматель flag set. None of the three cases is a government body.
		/// </summary>
		[Theory]
		[InlineData(ContractorType.Organization, "ЮридическоеЛицо", false)]
		[InlineData(ContractorType.PrivatePerson, "ФизическоеЛицо", false)]
		[InlineData(ContractorType.IndividualEntrepreneur, "ФизическоеЛицо", true)]
		public async Task CreateContractor_LegalFormFollowsTheType(ContractorType type, string legalForm, bool soleProprietor)
		{
			var created = await OneS(c => c.CreateContractorAsync(DataFile, new CreateContractorParams { ContractorType = type, Name = "Контрагент " + type, INN = "7702000010" }));

			var row = Rows("Справочники", "Контрагенты").Single(r => (string)r["Код"] == created.ContractorCode);
			Assert.Equal("@Перечисления.ЮридическоеФизическоеЛицо/" + legalForm, (string)row["ЮридическоеФизическоеЛицо"]);
			Assert.Equal(soleProprietor, Flag(row, "ИндивидуальныйПредприниматель"));
			Assert.False(Flag(row, "ГосударственныйОрган"));
		}

		[Fact]
		public async Task CreateContractor_GovernmentGetsItsKind()
		{
			// GovernmentType.PFR maps to the ОрганПФР enumeration value. The code is stored as
			// given.
			var created = await OneS(c => c.CreateContractorAsync(DataFile, new CreateContractorParams
			{
				ContractorType = ContractorType.Government, GovernmentType = GovernmentType.PFR, GovernmentCode = "087101", Name = "ОПФР", INN = "7703000001"
			}));

			var row = Rows("Справочники", "Контрагенты").Single(r => (string)r["Код"] == created.ContractorCode);
			Assert.True(Flag(row, "ГосударственныйОрган"));
			Assert.Equal("@Перечисления.ВидыГосударственныхОрганов/ОрганПФР", (string)row["ВидГосударственногоОргана"]);
			Assert.Equal("087101", (string)row["КодГосударственногоОргана"]);
		}

		[Fact]
		public async Task CreateContractor_BranchSharingAnInnOwnsItsNewAccount()
		{
			// the branch has the INN of ООО Альфа (000000001)
			var created = await OneS(c => c.CreateContractorAsync(DataFile, new CreateContractorParams
			{
				ContractorType = ContractorType.Company, Name = "ООО Альфа (филиал)", INN = "7701000001", KPP = "770102001",
				AccountNo = "40702810000000000456", BankBIK = "044525225"
			}));

			// The same INN as an existing contractor is accepted, and a new row with a new code is
			// created.
			Assert.Equal(OneSError.OK, created.Error);
			var row = Rows("Справочники", "Контрагенты").Single(r => (string)r["Код"] == created.ContractorCode);
			// Follows contractor → account → owner. The owner is the new branch, not contractor
			// 000000001 that shares its INN.
			Assert.Equal(created.ContractorCode, (string)Deref(Deref(row["ОсновнойБанковскийСчет"])["Владелец"])["Код"]);
		}

		[Fact]
		public async Task SaleOfServices_UpdatingTheContractorKeepsTheBankDetailsNotGiven()
		{
			// The file is read again on each call, so every check sees the state after the latest
			// sale.
			JObject Account() => Deref(Rows("Справочники", "Контрагенты").Single(r => (string)r["Код"] == "000000001")["ОсновнойБанковскийСчет"]);
			// ООО Альфа's account at 044525225: first a new number alone, then the BIK alone
			var sale = Sale("7701000001", "H-1");
			// Only the account number is set in the first sale.
			sale.ContractorAccountNo = "40702810900000000888";
			Assert.Equal(OneSError.OK, (await OneS(c => c.CreateSaleOfServicesAsync(DataFile, sale))).Error);
			// The bank is left unchanged when no BIK is given.
			Assert.Equal("044525225", (string)Deref(Account()["Банк"])["Код"]);

			sale = Sale("7701000001", "H-2");
			// The second sale gives only the BIK.
			sale.ContractorBankBIK = "044525225";
			Assert.Equal(OneSError.OK, (await OneS(c => c.CreateSaleOfServicesAsync(DataFile, sale))).Error);
			// The number set by the first sale survives, so the two steps must run in this order
			// to show that each detail is kept when it is not given.
			Assert.Equal("40702810900000000888", (string)Account()["НомерСчета"]);
		}

		[Fact]
		public async Task SaleOfServices_CreatesTheContractorOnceAndFindsItNextTime()
		{
			var first = await OneS(c => c.CreateSaleOfServicesAsync(DataFile, Sale("7704000003", "A-1")));
			// Same INN, different invoice: the second call must find the contractor created by the
			// first.
			var second = await OneS(c => c.CreateSaleOfServicesAsync(DataFile, Sale("7704000003", "A-2")));

			Assert.Equal(OneSError.OK, first.Error);
			Assert.Equal(OneSError.OK, second.Error);
			// The act code returned equals the invoice number.
			Assert.Equal(new[] { "A-1", "A-2" }, new[] { first.ActCode, second.ActCode });
			var contractor = Rows("Справочники", "Контрагенты").Single(r => (string)r["ИНН"] == "7704000003");
			var acts = Rows("Документы", "РеализацияТоваровУслуг");
			Assert.Equal(2, acts.Length);
			Assert.All(acts, a => Assert.Equal((string)contractor["_id"], ((string)a["Контрагент"]).Split('/')[1]));
			// The invoice number is also stored in the act's Комментарий.
			Assert.Equal("A-1", (string)acts[0]["Комментарий"]);
			// The amount is quantity 2 × price 50 = 100.
			Assert.Equal(100m, (decimal)acts[0]["Услуги"][0]["Сумма"]);
		}

		[Theory]
		// A 12-digit INN → PB (sole proprietor), a 10-digit one → UL (legal entity).
		[InlineData("770400000312", "ФизическоеЛицо", true)]
		[InlineData("7704000003", "ЮридическоеЛицо", false)]
		public async Task SaleOfServices_ContractorTypeFollowsInnLength(string inn, string legalForm, bool soleProprietor)
		{
			var result = await OneS(c => c.CreateSaleOfServicesAsync(DataFile, Sale(inn, "B-1")));

			Assert.Equal(OneSError.OK, result.Error);
			var row = Rows("Справочники", "Контрагенты").Single(r => (string)r["ИНН"] == inn);
			Assert.Equal("@Перечисления.ЮридическоеФизическоеЛицо/" + legalForm, (string)row["ЮридическоеФизическоеЛицо"]);
			Assert.Equal(soleProprietor, Flag(row, "ИндивидуальныйПредприниматель"));
		}

		[Fact]
		public async Task SaleOfServices_SameInvoiceTwiceReusesTheAct()
		{
			var first = await OneS(c => c.CreateSaleOfServicesAsync(DataFile, Sale("7704000003", "C-5")));
			// The second call finds the existing act by its invoice number instead of writing
			// another.
			var again = await OneS(c => c.CreateSaleOfServicesAsync(DataFile, Sale("7704000003", "C-5")));

			Assert.Equal(OneSError.OK, again.Error);
			Assert.True(again.ActAlreadyExists);
			Assert.Equal(first.ActCode, again.ActCode);
			Assert.Single(Rows("Документы", "РеализацияТоваровУслуг"));
		}

		[Fact]
		public async Task SaleOfServices_VatRateMakesThePrivatePersonActAnUpdWithInvoiceAndPdf()
		{
			// With IsFL set and no INN, the act goes to the infobase's private-person contractor,
			// code 000000003.
			var sale = Sale("", "D-1", "НДС20");
			sale.IsFL = true;
			sale.DownloadUpdPdf = true;
			var result = await OneS(c => c.CreateSaleOfServicesAsync(DataFile, sale));

			Assert.Equal(OneSError.OK, result.Error);
			var act = Rows("Документы", "РеализацияТоваровУслуг").Single();
			Assert.True(Flag(act, "ЭтоУниверсальныйДокумент"));
			Assert.Equal("Частное лицо", (string)Deref(act["Контрагент"])["Наименование"]);
			Assert.Equal("@Перечисления.СтавкиНДС/НДС20", (string)act["Услуги"][0]["СтавкаНДС"]);
			var invoice = Rows("Документы", "СчетФактураВыданный").Single();
			Assert.Equal((string)act["_id"], ((string)invoice["ДокументОснование"]).Split('/')[1]);
			Assert.Equal(2, (int)invoice["КодСпособаВыставления"]);
			Assert.Equal("26", (string)invoice["КодВидаОперации"]);
			// DataAsPdf is Base64. It is decoded as ASCII only to check the PDF header and which
			// image markers the document contains.
			var pdf = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(result.XMLDocument.DataAsPdf));
			Assert.StartsWith("%PDF", pdf);
			Assert.Contains("[Logotip]", pdf);
			Assert.DoesNotContain("Faksimile", pdf);
		}

		[Fact]
		public async Task SaleOfServices_WithoutVatStaysAPlainAct()
		{
			// A null rate falls back to БезНДС, and no invoice document is produced.
			var result = await OneS(c => c.CreateSaleOfServicesAsync(DataFile, Sale("7704000003", "E-1", null)));

			Assert.Equal(OneSError.OK, result.Error);
			var act = Rows("Документы", "РеализацияТоваровУслуг").Single();
			Assert.False(Flag(act, "ЭтоУниверсальныйДокумент"));
			Assert.Equal("@Перечисления.СтавкиНДС/БезНДС", (string)act["Услуги"][0]["СтавкаНДС"]);
			Assert.Empty(Rows("Документы", "СчетФактураВыданный"));
		}

		/// <summary>
		/// With agreements "Услуги 2023", "Услуги 2024" and "Аренда 2025": "Услуги" picks the later
		/// of the two Услуги agreements (012). "Нет;аренда" is a semicolon list where "Нет" matches
		/// nothing and "аренда" matches "Аренда 2025" regardless of case (013). A null prefix takes
		/// the latest agreement overall (013).
		/// </summary>
		[Theory]
		[InlineData("Услуги", "000000012")]
		[InlineData("Нет;аренда", "000000013")]
		[InlineData(null, "000000013")]
		public async Task SaleOfServices_AgreementIsTheLatestMatchingPrefix(string prefix, string expectedCode)
		{
			AddPrivatePersonAgreements(("000000011", "Услуги 2023", "2023-01-10"), ("000000012", "Услуги 2024", "2024-01-10"), ("000000013", "Аренда 2025", "2025-01-10"));
			var sale = Sale("", "F-1");
			sale.IsFL = true;
			sale.AgreementPrefix = prefix;

			var result = await OneS(c => c.CreateSaleOfServicesAsync(DataFile, sale));

			Assert.Equal(OneSError.OK, result.Error);
			var act = Rows("Документы", "РеализацияТоваровУслуг").Single();
			Assert.Equal(expectedCode, (string)Deref(act["ДоговорКонтрагента"])["Код"]);
		}

		[Fact]
		public async Task SaleOfServices_UndatedAgreementIsRefused()
		{
			// An empty Дата makes this agreement undated.
			AddPrivatePersonAgreements(("000000011", "Услуги без даты", ""));
			var sale = Sale("", "G-1");
			sale.IsFL = true;
			sale.AgreementPrefix = "Услуги";

			var result = await OneS(c => c.CreateSaleOfServicesAsync(DataFile, sale));

			Assert.Equal(OneSError.Error, result.Error);
			Assert.Contains("не проставлена дата", result.ErrorMessage);
			// The refusal happens before any act is written.
			Assert.Empty(Rows("Документы", "РеализацияТоваровУслуг"));
		}

		/// <summary>Replaces the agreements of the predefined "Частное лицо" contractor (code 000000003).</summary>
		void AddPrivatePersonAgreements(params (string code, string name, string date)[] agreements)
		{
			var root = Infobase();
			var list = (JArray)root["Справочники"]["ДоговорыКонтрагентов"];
			// Removes the infobase's own agreement for 000000003 so that only the given agreements
			// compete. ToList copies the matches first, because removing tokens while enumerating
			// the JArray would fail.
			foreach (var old in list.Where(a => (string)a["Владелец"] == "@Справочники.Контрагенты/000000003").ToList())
				old.Remove();
			foreach (var a in agreements)
				list.Add(new JObject { ["Код"] = a.code, ["Наименование"] = a.name, ["Дата"] = a.date, ["Владелец"] = "@Справочники.Контрагенты/000000003" });
			// Written back to the file, because the connector reads the infobase from disk.
			File.WriteAllText(DataFilePath, root.ToString());
		}

		[Fact]
		public async Task HrmEmployees_ComeBackWithTheirCards()
		{
			EmployeesResult result;
			// No bitness is passed, so the factory's default applies.
			using (var connector = ConnectorFactory.CreateProxy<IOneSHRMProviderAsync>())
				result = await connector.Connector.GetEmployeesAsync(DataFile);

			Assert.Equal(OneSError.OK, result.Error);
			// The archived employee 0003 is included. Codes are compared sorted because the order
			// is not asserted, and "0001" matches although it is stored with a trailing space.
			Assert.Equal(new[] { "0001", "0002", "0003" }, result.Employees.Select(e => e.Code).OrderBy(c => c));
			var ivanov = result.Employees.Single(e => e.Code == "0001");
			Assert.Equal(("Иван", "Иванов", "112-233-445 95", "Бухгалтерия", "Бухгалтер", "ООО Ромашка"), (ivanov.FirstName, ivanov.LastName, ivanov.SNILS, ivanov.Department, ivanov.Position, ivanov.Organization));
			// 0003 is marked ВАрхиве in the infobase.
			Assert.True(result.Employees.Single(e => e.Code == "0003").IsArchived);
		}

		[Fact]
		public async Task HrmPersons_ComeBackWithVacationDaysPositionsAndDocuments()
		{
			PersonsInformationResult result;
			using (var connector = ConnectorFactory.CreateProxy<IOneSHRMProviderAsync>())
				result = await connector.Connector.GetPersonsInformationAsync(DataFile, true);

			Assert.Equal(OneSError.OK, result.Error);
			// Employee 0003 has no linked person and is not returned.
			Assert.Equal(new[] { "0001", "0002" }, result.Persons.Select(p => p.Code).OrderBy(c => c));
			var ivanov = result.Persons.Single(p => p.Code == "0001");
			// The balance of 10 days plus 28 days per 365 elapsed since the balance date, measured
			// to result.Date. For example, 365 days later this gives 38. The ±1 around floor and
			// ceiling allows for rounding.
			var expectedDays = 10 + 28 * (result.Date - new DateTime(2024, 1, 1)).TotalDays / 365;
			Assert.InRange(ivanov.DaysCount, Math.Floor(expectedDays) - 1, Math.Ceiling(expectedDays) + 1);
			// The full name comes from the staff-schedule entry, not from the position alone.
			Assert.Equal("Бухгалтер / Бухгалтерия", ivanov.PositionFullName);
			// Only the number is returned here, without the series.
			Assert.Equal("123456", ivanov.PersonDocument.Number);
			// The calendar is reached through the employee's work schedule, which refers to the
			// production calendar.
			Assert.Equal("Российская Федерация", ivanov.WorkCalendarName);
			Assert.Equal("г. Москва, ул. Ленина, д. 1", ivanov.RegistrationAddress);
		}
	}
}
