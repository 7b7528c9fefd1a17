/*
 * Console test helpers that open a 1C data file through providerService, look up a contractor in
 * the Контрагенты catalog by its ИНН requisite and print what they find. Each method opens its own
 * connection in a using block, so the connection is disposed on every exit path, including the
 * early returns. PrintBuyerBlock works on raw XML bytes: it decodes them, prints the СвПокуп
 * element and then passes the same bytes to PrintXmlFunction.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace OneSConnector.Tools
{
    /// <summary>
    /// Поиск, вывод в консоль и тестирование
    /// </summary>
    public partial class TestCommands
    {
        // Проверка поиска договора контрагента по ИНН
        private void TestContractorByINN(Connector.Interfaces.OneSDataFile dataFile, string inn)
        {
            Console.WriteLine("TEST: Find contractor agreement by INN: " + inn + ".");
            // Открываем соединение с файлом и запускаем 1С:Предприятие
            using (var connection = providerService.OpenConnection(dataFile))
            {
                // Находим контрагента по ИНН
                var contractor = connection.Connection.Справочники.Контрагенты.НайтиПоРеквизиту("ИНН", inn);
                // Only the found flag is printed. The method goes on to look for an agreement even
                // when the contractor reference is empty.
                Console.WriteLine($" Contractor is found: {!OneSExtensions.IsEmptyRef(contractor)}.");

                // Находим код договора с контрагентом:
                var stopwatch = Stopwatch.StartNew();
                // The result is dynamic and is passed straight to НайтиПоКоду below. The stopwatch
                // times this lookup only.
                dynamic contractorAgreementCode = providerService.FindContractorAgreementCode(connection, contractor, null);
                // потраченное время
                Console.WriteLine($" Contractor agreement ID: {contractorAgreementCode}, elapsed {stopwatch.Elapsed}");

                // Находим договор с контрагентом по коду
                var contractorAgreement =
                    connection.Connection.Справочники.ДоговорыКонтрагентов.НайтиПоКоду(contractorAgreementCode);

                Console.WriteLine($" Contractor agreement is found: {!OneSExtensions.IsEmptyRef(contractorAgreement)}.");
            }
        }

        // Проверка поиска организации по ИНН
        private void TestFillByINN(Connector.Interfaces.OneSDataFile dataFile, string inn)
        {
            Console.WriteLine("TEST: find organization info by inn: " + inn + ".");
            // Открываем соединение с файлом и запускаем 1С:Предприятие
            using (var connection = providerService.OpenConnection(dataFile))
            {
                OneSProviderService.ContractorInfo contractorInfo =
                    OneSProviderService.FindContractorInfoByINN(connection, inn);
                // A null result is treated as an error. Returning inside the using block still
                // disposes the connection.
                if (contractorInfo == null)
                {
                    Console.WriteLine(" Возникла ошибка!");
                    return;
                }
                Console.WriteLine(" [НаименованиеКонтрагента] '" + contractorInfo.ContractorName + "'");
                Console.WriteLine(" [НаименованиеПолное] '" + contractorInfo.FullName + "'");
                Console.WriteLine(" [НаименованиеСокращенное] '" + contractorInfo.ShortName + "'");
            }
        }

        private void DumpContractorContactInfo(Connector.Interfaces.OneSDataFile dataFile, string inn)
        {
            Console.WriteLine("TEST: contractor contact info by INN: " + inn + ".");

            // Открываем соединение с файлом и запускаем 1С:Предприятие
            using (var connection = providerService.OpenConnection(dataFile))
            {
                // Находим контрагента по ИНН
                var contractor = connection.Connection.Справочники.Контрагенты.НайтиПоРеквизиту("ИНН", inn);
                // Stops here when the contractor is not found, so ПолучитьОбъект is never called
                // on an empty reference.
                if (OneSExtensions.IsEmptyRef(contractor))
                {
                    Console.WriteLine(" Контрагент не найден.");
                    return;
                }

                PrintContactInfo(connection, contractor.ПолучитьОбъект());
            }
        }

        private static void PrintBuyerBlock(byte[] bytes)
        {
            // Decodes as Windows-1251 first, just to read the XML declaration.
            string xmlEpd = Encoding.GetEncoding(1251).GetString(bytes);

            // The match ignores case, so a declaration with encoding="UTF-8" makes the same bytes
            // decode again as UTF-8.
            if (xmlEpd.IndexOf("encoding=\"utf-8\"", StringComparison.OrdinalIgnoreCase) >= 0)
                xmlEpd = Encoding.UTF8.GetString(bytes);

            // ищем блок <СвПокуп>
            var startBuyerIndex = xmlEpd.IndexOf("<СвПокуп", StringComparison.Ordinal);
            // Only the first opening tag and the first closing tag are used, so only the first
            // buyer block is printed.
            var endBuyerIndex = xmlEpd.IndexOf("</СвПокуп>", StringComparison.Ordinal);

            // The length covers the closing tag. For example, start 100 and end 180 give 80 + 10 =
            // 90 characters, ending just after "</СвПокуп>".
            Console.WriteLine(startBuyerIndex >= 0 && endBuyerIndex > startBuyerIndex
                                  ? xmlEpd.Substring(startBuyerIndex, endBuyerIndex - startBuyerIndex + "</СвПокуп>".Length)
                                  : " <СвПокуп> не найден");

            // Gets the original bytes, not the decoded string.
            PrintXmlFunction(bytes);
        }
    }
}
