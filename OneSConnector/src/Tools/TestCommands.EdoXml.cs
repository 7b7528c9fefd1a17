/*
 * Asks the 1C electronic document interface, over the COM connection, to prepare documents for one
 * object reference. Each resulting row's package and file data are written to disk as a .zip and
 * .xml pair, and the XML is printed. Errors go to the console instead of being thrown.
 */
using System;
using System.IO;
using Connector;

using Connector.Interfaces;

namespace OneSConnector.Tools
{
    /// <summary>
    /// Команды тестирования подключения и чтения объектов без вывода в UI
    /// </summary>
    public partial class TestCommands
    {
        /// <summary>Формирование ЭДО XML-документов через интерфейс ЭДО</summary>
        private void BuildAndSaveEdoXml(IOneSConnection conn, object docRef, string fileBaseName)
        {
            Console.WriteLine(" Формирование ЭДО XML: " + fileBaseName);
            try
            {
                // The preparation call takes an array of references, so the single reference is
                // wrapped in a one-element 1C array.
                dynamic refs = conn.Connection.NewObject("Массив");
                refs.Добавить(docRef);

                dynamic prepParam = conn.Connection.NewObject("Структура");
                prepParam.Вставить("МассивСсылокНаОбъект", refs);
                prepParam.Вставить("ОтправкаЧерезБС", false);

                dynamic prepareResult = conn.Connection.ИнтерфейсДокументовЭДО
                    .ПодготовитьДанныеДляЗаполненияДокументов(prepParam);

                dynamic table = prepareResult.ТаблицаЭД;
                if (OneSExtensions.IsNullRef(table))
                {
                    SafePrint("  ТаблицаЭД пуста. [ТекстОшибки]",
                        () => (string)prepareResult.ТекстОшибки?.ToString());
                    return;
                }

                int count = 0;
                foreach (dynamic row in table)
                {
                    count++;

                    // 1C binary data is turned into Base64 on the 1C side and decoded here into
                    // plain byte arrays for File.WriteAllBytes.
                    string pkgDataB64 = conn.Connection.Base64Строка(row.ДвоичныеДанныеПакета);
                    byte[] zipBytes = Convert.FromBase64String(pkgDataB64);

                    string fileDataB64 = conn.Connection.Base64Строка(row.ДвоичныеДанныеФайла);
                    byte[] xmlBytes = Convert.FromBase64String(fileDataB64);

                    // Only rows after the first get a suffix. With base "out", row 1 writes
                    // out.zip and out.xml, and row 2 writes out-2.zip and out-2.xml. Existing
                    // files are overwritten.
                    string suffix = count > 1 ? $"-{count}" : "";
                    File.WriteAllBytes(fileBaseName + suffix + ".zip", zipBytes);
                    File.WriteAllBytes(fileBaseName + suffix + ".xml", xmlBytes);

                    Console.WriteLine($"  Сохранено: {fileBaseName}{suffix}.xml / .zip");
                    PrintXmlFunction(xmlBytes);
                }

                // A table that exists but has no rows ends here and prints the error text from the
                // preparation result.
                if (count == 0)
                    SafePrint("  ЭД не сформированы. [ТекстОшибки]",
                        () => (string)prepareResult.ТекстОшибки?.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine("  EXCEPTION: " + ex.Message);
            }
        }
    }
}
