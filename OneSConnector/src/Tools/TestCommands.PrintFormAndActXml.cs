using Connector.Interfaces;
using System;
using System.Text;
using System.IO;

namespace OneSConnector.Tools
{
    /// <summary>
    /// Utility methods for testing and debugging the OneS connector.
    /// </summary>
    public partial class TestCommands
    {
        /// <summary>
        /// Produces the printed version of an act (the "УПД" printed form of
        /// the РеализацияТоваровУслуг document found by its number) and
        /// saves it as PDF in the current directory.
        /// </summary>
        private void TestPrintUPD(OneSDataFile dataFile, string number)
        {
            Console.WriteLine("TEST: print UPD for act '" + number + "'.");
            using (IOneSConnection conn = providerService.OpenConnection(dataFile))
            {
                // The search is made relative to the current date, so which act a given number
                // resolves to depends on when the command runs.
                var docRef = conn.Connection.Документы.РеализацияТоваровУслуг.НайтиПоНомеру(number, DateTime.Now);
                if (OneSExtensions.IsEmptyRef(docRef))
                {
                    Console.WriteLine(" Акт '" + number + "' не найден.");
                    return;
                }
                SavePrintForm(conn, docRef, "УПД-" + number);
            }
        }

        /// <summary>
        /// Builds the printed form of the УПД for an existing document and
        /// saves it as PDF in the current directory.
        /// </summary>
        private void SavePrintForm(IOneSConnection conn, object docRef, string fileBaseName)
        {
            Console.WriteLine(" Формирование печатной формы: " + fileBaseName);
            // One accessor over the COM connection is shared by the print-form builder and the
            // save step, so both resolve platform globals through the same connection.
            ComObjectAccessor com = ComObjectAccessor.With((object)conn.Connection, null);
            object tabDoc;
            try
            {
                // Any failure inside the platform call ends the command with a message instead of
                // propagating, keeping the console session alive.
                tabDoc = OneSProviderService.BuildUpdPrintForm(com, docRef);
            }
            catch (Exception e)
            {
                Console.WriteLine("  Печать не сработала: " + e.Message);
                return;
            }
            if (tabDoc == null)
            {
                Console.WriteLine("  Печать отработала, но табличный документ пуст.");
                return;
            }

            // The path is made absolute so the console message shows where the file actually
            // landed; the base name resolves against the current directory.
            string pdfPath = Path.GetFullPath(fileBaseName + ".pdf");
            SaveTabularDocument(com, tabDoc, pdfPath, "PDF");
        }

        /// <summary>
        /// Saves a tabular document to disk in the given file type.
        /// If saving with the ТипФайлаТабличногоДокумента value fails or the
        /// value is not available, the type name is passed as a plain string.
        /// </summary>
        private static void SaveTabularDocument(ComObjectAccessor com, object tabDoc, string path, string fileTypeName)
        {
            ComObjectAccessor td = ComObjectAccessor.With(tabDoc, "ТабличныйДокумент");
            try
            {
                // The enumeration value is looked up by name at run time; an empty accessor means
                // the platform does not expose that member, and the string fallback below is
                // tried.
                ComObjectAccessor fileType = com.Get("ТипФайлаТабличногоДокумента").Get(fileTypeName);
                if (!fileType.IsEmpty)
                {
                    td.Do("Записать", path, fileType.Value);
                    Console.WriteLine("  Сохранено (" + fileTypeName + "): " + path);
                    return;
                }
                Console.WriteLine("  ТипФайлаТабличногоДокумента." + fileTypeName + ": значение недоступно.");
            }
            catch (Exception e)
            {
                Console.WriteLine("  Сохранение через ТипФайлаТабличногоДокумента." + fileTypeName + " не вышло: " + e.Message);
            }
            // Reached both when the enumeration value was unavailable and when writing with it
            // threw, so the file gets a second attempt with the type name as a plain string.
            try
            {
                td.Do("Записать", path, fileTypeName);
                Console.WriteLine("  Сохранено (" + fileTypeName + " строкой): " + path);
            }
            catch (Exception e)
            {
                Console.WriteLine("  Сохранение с типом-строкой тоже не вышло: " + e.Message);
            }
        }

        // ----------------------------------------------------------------

        /// <summary>
        /// Prints the [Функция] attribute of the XML, so it is visible
        /// whether the act will be sent as UPD ("СЧФДОП") or as a simple act
        /// ("ДОП").
        /// The bytes are decoded as UTF-8 first and then as Windows-1251.
        /// </summary>
        private static void PrintXmlFunction(byte[] xmlBytes)
        {
            // UTF-8 is tried first and Windows-1251 only if the marker is not found, because the
            // marker itself is Cyrillic and matches only under the encoding the bytes were written
            // in.
            var encodings = new[] { Encoding.UTF8, Encoding.GetEncoding(1251) };
            foreach (Encoding enc in encodings)
            {
                string xml = enc.GetString(xmlBytes);
                string marker = "Функция=\"";
                int pos = xml.IndexOf(marker, StringComparison.Ordinal);
                if (pos < 0)
                    continue;
                pos += marker.Length;
                // When no closing quote exists, end is -1, which also fails the check below and
                // falls through to the next encoding.
                int end = xml.IndexOf('"', pos);
                // A closing quote right after the opening one gives end == pos, an empty value, so
                // the next encoding is tried instead of printing an empty attribute.
                if (end > pos)
                {
                    Console.WriteLine("  [Функция] '" + xml.Substring(pos, end - pos) + "' (СЧФДОП = УПД, ДОП = просто акт)");
                    return;
                }
            }
            Console.WriteLine("  [Функция] атрибут не найден в XML");
        }

        // ----------------------------------------------------------------

        /// <summary>
        /// Builds the electronic document XML of an existing act WITHOUT sending
        /// it anywhere, saves the zip and XML in the current directory and
        /// prints the buyer block of the generated document.
        /// </summary>
        private void TestBuildActXML(OneSDataFile dataFile, string number)
        {
            Console.WriteLine("TEST: build act XML: " + number + ".");
            using (IOneSConnection conn = providerService.OpenConnection(dataFile))
            {
                var result = new CreateSaleOfServicesResult
                {
                    ActCode = number,
                    ActDate = DateTime.Now.AddMonths(-1)
                };
                // The XML is only built into the result object here, not sent; errors are reported
                // through the XMLDocument fields checked below.
                providerService.FillSaleOfServiceXmlDocument(result, conn, null);

                var doc = result.XMLDocument;
                if (doc == null)
                {
                    Console.WriteLine(" XML processing error");
                    return;
                }
                if (doc.Error != null)
                {
                    Console.WriteLine(" XML processing error: " + doc.Error);
                    return;
                }

                // Both payloads arrive Base64-encoded; an invalid string throws FormatException
                // here, which this method does not catch.
                File.WriteAllBytes("ЭДО-" + number + ".zip", Convert.FromBase64String(doc.DataAsZip));
                File.WriteAllBytes("ЭДО-" + number + ".xml", Convert.FromBase64String(doc.DataAsXml));
                Console.WriteLine(" Files saved to disk! Блок покупателя:");
                PrintBuyerBlock(Convert.FromBase64String(doc.DataAsXml));
            }
        }
    }
}
