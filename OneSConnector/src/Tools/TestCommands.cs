/*
 * Runs console test commands against a 1C database through the shared providerService.
 * TestOneSConnection copies the command-line arguments and drops "/test" from the copy. It turns
 * the /f:, /s:, /d:, /u: and /p: switches into one OneSDataFile and removes them as well, then
 * runs each remaining switch as a test in the order given. If nothing remains, it only checks the
 * connection. Tests either call high-level provider methods or open an IOneSConnection and work
 * with 1C catalogs directly. CheckSuccess prints a result's error fields and reports whether the
 * result succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OneSConnector.HRM;
using Connector.Interfaces;
using Connector.Server;

namespace OneSConnector.Tools
{
    /// <summary>
    /// Класс для тестирования команд.
    /// </summary>
    public partial class TestCommands
    {
        /// <summary>
        /// Set once in the constructor; every command reaches 1C through this service, either by
        /// its own methods or by connections it opens.
        /// </summary>
        private readonly OneSProviderService providerService;

        /// <summary>
        /// Тестовый адрес в формате JSON.
        /// </summary>
        private const string TestAddressJson = @"{""version"": 4," +
@"""value"": ""101000, Тестовая область, г. Примерск, ул. Образцовая, дом 1, квартира 1""," +
@"""type"": ""Адрес""," +
@"""country"": ""Россия""," +
@"""addressType"": ""Административно-территориальный""," +
@"""ZIPcode"": ""101000""," +
@"""area"": ""Тестовая""," +
@"""areaType"": ""обл""," +
@"""city"": ""Примерск""," +
@"""cityType"": ""г.""," +
@"""street"": ""Образцовая""," +
@"""streetType"": ""ул.""," +
@"""houseNumber"": ""1""," +
@"""areaCode"": ""99""," +
@"""houseType"": ""Дом""," +
@"""apartments"": [{""type"": ""Квартира""," +
@"""number"": ""1""}]}";

        // Минимальный тестовый JSON для УПД продажи.
        private const string SampleSaleJson = "{\r\n" +
"  \"ContractorINN\": \"7736207543\",\r\n" +
"  \"ContractorName\": \"ООО Пример\",\r\n" +
"  \"ContractorKPP\": \"770801001\",\r\n" +
"  \"NeedCreateOrUpdateContactor\": false,\r\n" +
"  \"InvoiceNo\": \"TEST-UPD-001\",\r\n" +
"  \"NDSIncluded\": true,\r\n" +
"  \"Items\": [\r\n" +
"    {\r\n" +
"      \"NomenclatureName\": \"Пакет ИИ-токенов\",\r\n" +
"      \"NomenclatureGroup\": \"Основная номенклатурная группа\",\r\n" +
"      \"Description\": \"Тестовая услуга для УПД\",\r\n" +
"      \"Quantity\": 1,\r\n" +
"      \"Price\": 100.00,\r\n" +
"      \"Total\": 100.00,\r\n" +
"      \"NDSRate\": \"НДС20\",\r\n" +
"      \"NDSTotal\": 16.67\r\n" +
"    }\r\n" +
"  ]\r\n" +
"}";

        /// <summary>
        /// Конструктор класса <see cref="TestCommands"/>.
        /// </summary>
        /// <param name="providerService">Сервис для работы с 1С.</param>
        public TestCommands(OneSProviderService providerService)
        {
            this.providerService = providerService;
        }

        /// <summary>
        /// Тестирование подключения к 1С.
        /// </summary>
        /// <param name="args">Аргументы командной строки.</param>
        public void TestOneSConnection(string[] args)
        {
            // Set before any output so that all later console text, including printed exceptions,
            // uses this code page; it sits outside the try, so a failure here reaches the caller.
            Console.OutputEncoding = System.Text.Encoding.GetEncoding(855);
            try
            {
                // A copy, so switches can be removed while args stays intact; when the settings
                // loop ends, the list holds only command switches.
                var commandArgs = args.ToList();
                // Remove deletes only the first matching entry; "/test" selects this mode and is
                // not a command.
                commandArgs.Remove("/test");
                // Filled only by the settings switches below; each assignment overwrites, so when
                // a switch repeats, the later value wins.
                OneSDataFile dataFile = new OneSDataFile();
                // This loop walks the original array, not commandArgs, so removing entries from
                // commandArgs inside it does not change the collection being enumerated.
                foreach (var arg in args)
                {
                    // Substring(3) drops the three-character prefix, so "/f:C:\Base" gives
                    // "C:\Base"; "/f:" and "/s:" both set DataFileType, so whichever comes later
                    // decides the database type.
                    if (arg.StartsWith("/f:"))
                    {
                        dataFile.DataFileType = OneSDataFileType.File;
                        dataFile.DatabaseFile = arg.Substring(3);
                    }
                    else if (arg.StartsWith("/s:"))
                    {
                        dataFile.DataFileType = OneSDataFileType.Server;
                        dataFile.DatabaseServer = arg.Substring(3);
                    }
                    else if (arg.StartsWith("/d:"))
                    {
                        dataFile.DatabaseName = arg.Substring(3);
                    }
                    else if (arg.StartsWith("/u:"))
                    {
                        dataFile.User = arg.Substring(3);
                    }
                    else if (arg.StartsWith("/p:"))
                    {
                        dataFile.Password = arg.Substring(3);
                    }
                    else
                    {
                        // Switches that are not connection settings skip the removal below and
                        // stay in commandArgs as commands.
                        continue;
                    }
                    // Each occurrence in args removes one equal string from the list, so a
                    // repeated setting switch is removed every time.
                    commandArgs.Remove(arg);
                }
                // Only settings were given, so the connection check runs instead of any command.
                if (commandArgs.Any())
                {
                    // Commands run in argument order; an exception jumps to the catch below and
                    // skips the rest; a switch matching no branch is silently ignored.
                    foreach (var arg in commandArgs)
                    {
                        if (arg.StartsWith("/cvi"))
                        {
                            // Reads invoice.json from the current working directory; a missing or
                            // unreadable file throws and ends the run in the catch.
                            var invoice = ConnectorWorker.DeserializeObject<CreateVendorInvoiceParams>(System.IO.File.ReadAllText("invoice.json"));
                            CreateVendorInvoiceResult result = this.providerService.CreateVendorInvoice(dataFile, invoice);
                            // The returned success flag is not used; only the printed fields show
                            // the outcome.
                            this.CheckSuccess(result, null);
                        }
                        else if (arg.StartsWith("/contractors-catalog"))
                        {
                            // This branch must stay before the "/contractor" test, because
                            // "/contractors-catalog" also starts with "/contractor" and would
                            // otherwise run TestContractor.
                            this.TestContractorsCatalog(dataFile);
                        }
                        else if (arg.StartsWith("/ipcontractor"))
                        {
                            // Plain "/ipcontractor" passes null; "/ipcontractor:{...}" passes
                            // everything after the colon; any other text after the name also
                            // passes null.
                            string extraJson = arg.StartsWith("/ipcontractor:") ? arg.Substring("/ipcontractor:".Length) : null;
                            this.TestIndividualEntrepreneurContractor(dataFile, extraJson);
                        }
                        else if (arg.StartsWith("/contractor"))
                        {
                            // StartsWith, so any other switch beginning "/contractor", such as
                            // "/contractorX", also lands here.
                            this.TestContractor(dataFile);
                        }
                        else if (arg.StartsWith("/invoice"))
                        {
                            this.TestInvoice(dataFile);
                        }
                        else if (arg.StartsWith("/ctinn:"))
                        {
                            // 7 is the length of "/ctinn:", so "/ctinn:123" gives "123".
                            var inn = arg.Substring(7);
                            this.TestContractorByINN(dataFile, inn);
                        }
                        else if (arg.StartsWith("/actnum:"))
                        {
                            // 8 is the length of "/actnum:", so "/actnum:A-5" gives "A-5".
                            var actNo = arg.Substring(8);
                            this.TestBuildActXML(dataFile, actNo);
                        }
                        else if (arg.Equals("/updactfl"))
                        {
                            // Exact comparison, so a switch with extra text after "/updactfl"
                            // matches no branch and is ignored.
                            this.TestCreateUPDActForPrivatePerson(dataFile);
                        }                        
                        else if (arg.Equals("/updact"))
                        {
                            this.TestCreateUPDAct(dataFile);
                        }
                        else if (arg.StartsWith("/updprint:"))
                        {
                            var updNo = arg.Substring("/updprint:".Length);
                            this.TestPrintUPD(dataFile, updNo);
                        }
                        else if (arg.StartsWith("/fillinn:"))
                        {
                            var inn = arg.Substring("/fillinn:".Length);
                            this.TestFillByINN(dataFile, inn);
                        }
                        else if (arg.StartsWith("/ciinn:"))
                        {
                            var inn = arg.Substring("/ciinn:".Length);
                            this.DumpContractorContactInfo(dataFile, inn);
                        }
                        else if (arg.StartsWith("/createinn:"))
                        {
                            // Any text after "/createinn:" is ignored. The contractor is always
                            // built from the fixed values in CreateContractorTest.
                            this.CreateContractorTest(dataFile);
                        }
                        else if (arg.Equals("/hrm-persons-info"))
                        {
                            // Takes the service and settings rather than an opened connection.
                            TestShow.ShowPersonsInformationSync(this.providerService, dataFile);
                        }
                        else if (arg.Equals("/hrm-employees"))
                        {
                            // Each HRM display opens its own connection; using disposes it when
                            // the display finishes or throws.
                            using (IOneSConnection connection = this.providerService.OpenConnection(dataFile))
                            {
                                TestShow.ShowEmployees(connection);
                            }
                        }
                        else if (arg.Equals("/hrm-work-schedule"))
                        {
                            using (IOneSConnection connection = this.providerService.OpenConnection(dataFile))
                            {
                                TestShow.ShowEmployeesWorkSchedule(connection);
                            }
                        }
                        else if (arg.Equals("/hrm-initial-vacation-balances"))
                        {
                            using (IOneSConnection connection = this.providerService.OpenConnection(dataFile))
                            {
                                TestShow.ShowInitialVacationBalances(connection);
                            }
                        }
                        else if (arg.Equals("/hrm-vacation-balances"))
                        {
                            using (IOneSConnection connection = this.providerService.OpenConnection(dataFile))
                            {
                                TestShow.ShowVacationBalances(connection);
                            }
                        }
                        else if (arg.Equals("/hrm-person-documents"))
                        {
                            using (IOneSConnection connection = this.providerService.OpenConnection(dataFile))
                            {
                                TestShow.ShowPersonDocuments(connection);
                            }
                        }
                    }
                }
                else
                {
                    // Printed under the default "Result" title.
                    CheckSuccess(this.providerService.CheckDataFile(dataFile));
                }
            }
            catch (Exception ex)
            {
                // Every exception is printed and swallowed, so the caller always sees a normal
                // return.
                Console.WriteLine($"Exception: {ex}");
            }
        }
        /// <summary>
        /// Prints Error, ErrorMessage and Exception, each prefixed with the title or "Result", e.g.
        /// "Result Error: None". A null result prints empty values through ?. and returns false.
        /// Otherwise it returns true only when Error equals OneSError.None.
        /// </summary>
        private bool CheckSuccess(OneSResultBase checkResult, string title = null)
        {
            Console.WriteLine($"{title ?? "Result"} Error: {checkResult?.Error}");
            Console.WriteLine($"{title ?? "Result"} ErrorMessage: {checkResult?.ErrorMessage}");
            Console.WriteLine($"{title ?? "Result"} Exception: {checkResult?.Exception}");
            if (checkResult == null)
            {
                return false;
            }
            return checkResult.Error == OneSError.None;
        }
        private void TestContractorsCatalog(OneSDataFile dataFile)
        {
            // Contractors are listed only when CheckSuccess passes; a failed result prints its
            // error fields and nothing else.
            ContractorsResult contractors = this.providerService.GetContractors(dataFile);
            if (this.CheckSuccess(contractors, null))
            {
                foreach (Contractor contractor in contractors.Contractors)
                {
                    // One line per contractor in the form "Id : INN : Name".
                    Console.WriteLine(contractor.Id + " : " + contractor.INN + " : " + contractor.Name);
                }
            }
        }
        private void TestContractor(OneSDataFile dataFile)
        {
            using (IOneSConnection connection = this.providerService.OpenConnection(dataFile))
            {
                // Looks up a contractor by a fixed INN, finds its agreement code through the
                // provider, then changes that agreement in the database.
                var contractor = connection.Connection.Справочники.Контрагенты.НайтиПоРеквизиту("ИНН", "770000000001");

                var agreementCode = this.providerService.FindContractorAgreementCode(connection, contractor, null);

                // ПолучитьОбъект turns the found reference into an object that can be changed and
                // written.
                var agreement = connection.Connection.Справочники.ДоговорыКонтрагентов.НайтиПоКоду(agreementCode).ПолучитьОбъект();
                agreement.РуководительКонтрагента = "Имя Фамилия Отчество";

                // Записать saves the new head name to the 1C database, so each run changes stored
                // data.
                agreement.Записать();
            }
        }
        private void CreateContractorTest(OneSDataFile dataFile)
        {
            // Fixed values only; any INN text given on the command line is not used here.
            CreateContractorParams createParams = new CreateContractorParams {
                FullName = "ООО ПРИМЕР",
                Name = "ООО ПРИМЕР",
                Address = "MOSCOW CITY",
                INN = "3664069397",
                AddressJson = TestAddressJson,
                ContractorType = ContractorType.LegalEntity
            };
            // The result is discarded, so this command prints nothing unless an exception reaches
            // the catch in TestOneSConnection.
            this.providerService.CreateContractor(dataFile, createParams);
        }
    }
}
