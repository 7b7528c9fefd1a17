/*
 * Checks how a contractor's legal form and sole-trader flag behave across create and update calls
 * for one INN. It picks an INN, or builds one when none is given. It opens one connection and
 * finds the contractor by INN, creating it as a sole trader only if none exists. It then updates
 * the contractor as a person and back as a sole trader, logging the card after each step. All
 * output goes to a string log that is written to a file even when an exception stops the run.
 */
using System;
using System.IO;
using System.Text;
using Connector.Interfaces;

namespace OneSConnector.Tools
{
    public partial class TestCommands
    {
        private void TestIndividualEntrepreneurContractor(OneSDataFile dataFile, string inn)
        {
            // A blank or whitespace-only argument falls back to a generated 12-digit INN; any
            // other value is only trimmed.
            inn = string.IsNullOrWhiteSpace(inn) ? BuildInn12("7701234567") : inn.Trim();

            var log = new StringBuilder();
            void Log(string message) => log.AppendLine(message);

            Log($"TEST: contractor type for ИП, INN {inn}.");

            bool hasFlag = false;
            ComObjectAccessor com;

            // Parameters of the test contractor with this INN as the given kind.
            CreateContractorParams AsIndividual(ContractorType type) => new CreateContractorParams
            {
                ContractorType = type,
                INN = inn,
                Name = "Тестовый ИП " + inn,
                FullName = "Индивидуальный предприниматель Тестовый " + inn
            };

            // Logs the contractor's legal form and sole-trader flag, and whether the flag is as expected.
            void Dump(object contractor, string title, bool expectProprietor)
            {
                // Dump may run only after com is assigned inside the using block.
                dynamic card = contractor;
                string legalForm = com.Call("XMLСтрока", (object)card.ЮридическоеФизическоеЛицо).AsString();
                // When the catalog lacks the flag attribute, proprietor stays null and the line is
                // logged as passing.
                bool? proprietor = hasFlag ? (bool)card.ИндивидуальныйПредприниматель : (bool?)null;
                Log($" [{title}] Код '{(string)card.Код}', ЮридическоеФизическоеЛицо '{legalForm}', ИндивидуальныйПредприниматель '{proprietor}'"
                    + (proprietor == null || proprietor == expectProprietor ? " - ок" : $" - ОШИБКА, ожидалось {expectProprietor}"));
            }

            try
            {
                using (IOneSConnection conn = providerService.OpenConnection(dataFile))
                {
                    com = ComObjectAccessor.With((object)conn.Connection, null);

                    // Найти yields an empty result when the catalog has no such attribute, so
                    // hasFlag is true only if it exists.
                    hasFlag = !com.Get("Метаданные").Get("Справочники").Get("Контрагенты")
                        .Get("Реквизиты").Call("Найти", "ИндивидуальныйПредприниматель").IsEmpty;
                    Log($" Реквизит ИндивидуальныйПредприниматель есть: {hasFlag}");

                    dynamic contractor = conn.Connection.Справочники.Контрагенты.НайтиПоРеквизиту("ИНН", inn);

                    if (OneSExtensions.IsEmptyRef(contractor))
                    {
                        var create = providerService.CreateContractor(dataFile, AsIndividual(ContractorType.Ip));
                        Log($" CreateContractor: {create.Error} {create.ErrorMessage} {create.Exception}");
                        // Returning here still runs the finally block, so the failed create is
                        // written to the log file.
                        if (create.Error != OneSError.Ok) return;

                        Log($" Создан контрагент с кодом '{create.ContractorCode}'.");
                        // Re-reads the new item by its returned code through this connection, so
                        // the later updates and dumps act on it.
                        contractor = conn.Connection.Справочники.Контрагенты
                            .НайтиПоКоду(create.ContractorCode);
                        Dump(contractor, "после создания", true);
                    }
                    else
                    {
                        Log($" Контрагент с ИНН {inn} уже есть ('{contractor.Наименование}'), создание пропущено.");
                    }

                    // The same item is switched to person and then back to sole trader. The dumps
                    // expect the flag to be false and then true.
                    OneSProviderService.UpdateContractorIfChanged(conn, contractor,
                        AsIndividual(ContractorType.Person), skipBank: true);
                    Dump(contractor, "после обновления как ФЛ", false);

                    OneSProviderService.UpdateContractorIfChanged(conn, contractor,
                        AsIndividual(ContractorType.Ip), skipBank: true);
                    Dump(contractor, "после обновления как ИП", true);
                }
            }
            catch (Exception ex)
            {
                Log($" EXCEPTION: {ex}");
            }
            finally
            {
                // The relative path resolves against the current directory and is overwritten on
                // each run. The encoding writes no byte-order mark.
                File.WriteAllText("ip-contractor-test.txt", log.ToString(), new System.Text.UTF8Encoding(false));
            }
        }

        /// <summary>10-значное основание + две контрольные цифры.</summary>
        private static string BuildInn12(string first10)
        {
            int Check(string digits, int[] weights)
            {
                int sum = 0;
                for (int i = 0; i < weights.Length; i++)
                    sum += (digits[i] - '0') * weights[i];
                // The final % 10 turns a remainder of 10 into digit 0.
                return sum % 11 % 10;
            }

            // For "7701234567", the first sum is 242, and 242 % 11 gives 0. The second sum over
            // "77012345670" is 234, which gives 3. The result is "770123456703".
            string inn11 = first10 + Check(first10, new[] { 7, 2, 4, 10, 3, 5, 9, 4, 6, 8 });
            return inn11 + Check(inn11, new[] { 3, 7, 2, 4, 10, 3, 5, 9, 4, 6, 8 });
        }
    }
}
