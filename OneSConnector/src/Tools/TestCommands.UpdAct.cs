/*
 * Runs a console test that creates a sale-of-services act from parameters in sale.json, then opens
 * a connection to look the document up by number and date. On that document it passes the
 * organization's and counterparty's legal-address kinds to TrySetLegalAddress, saves the EDO XML
 * and writes a PDF to the current directory. CreateSaleOfServices must succeed first, because its
 * result supplies the act number and date and receives the PDF data.
 */
using Connector;
using Connector.Interfaces;
using Connector.Server;
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace OneSConnector.Tools
{
    /// <summary>Исполнение команд для проверки.</summary>
    public partial class TestCommands
    {
        /// <summary>Тест формирования акта с УПД (операции без изменений базы).</summary>
        void TestCreateUPDAct(OneSDataFile dataFile)
        {
            Console.WriteLine("TEST: create act (+УПД if НДС) + build XML/PDF (params from sale.json).");
            // When sale.json is missing, a template is written as UTF-8 without BOM and the method
            // returns, so the first run creates no act.
            if (!File.Exists("sale.json"))
            {
                File.WriteAllText("sale.json", SampleSaleJson, new UTF8Encoding(false));
                Console.WriteLine(" Файл sale.json не найден — создан шаблон. Заполните его данными своей базы и перезапустите.");
                return;
            }
            var saleParams = ConnectorWorker.DeserializeObject<CreateSaleOfServicesParams>(File.ReadAllText("sale.json"));
            // DownloadXML is forced off whatever the file says; the XML and PDF are built below
            // over a second connection.
            saleParams.DownloadXML = false;
            var res = providerService.CreateSaleOfServices(dataFile, saleParams);
            if (!CheckSuccess(res, "CreateSaleOfServices")) return;
            Console.WriteLine($" Акт: номер '{res.ActCode}' от {res.ActDate}, уже существовал: {res.ActAlreadyExists}.");
            using (var conn = providerService.OpenConnection(dataFile))
            {
                // When ActDate is null, the number lookup uses the current time as its date.
                dynamic doc = conn.Connection.Документы.РеализацияТоваровУслуг.НайтиПоНомеру(res.ActCode, res.ActDate ?? DateTime.Now);
                if (OneSExtensions.IsEmptyRef(doc))
                { Console.WriteLine(" Акт '" + res.ActCode + "' не найден."); return; }
                SafePrint(" [ЭтоУниверсальныйДокумент]", () => ((bool)doc.ЭтоУниверсальныйДокумент).ToString());
                TrySetLegalAddress(conn, doc.Организация, conn.Connection.Справочники.ВидыКонтактнойИнформации.ЮрАдресОрганизации, "организация");
                TrySetLegalAddress(conn, doc.Контрагент, conn.Connection.Справочники.ВидыКонтактнойИнформации.ЮрАдресКонтрагента, "контрагент");
                BuildAndSaveEdoXml(conn, doc, "ЭДО-акт-" + res.ActCode);
                providerService.FillSaleOfServicePdfDocument(res, conn, doc);
                // DataAsPdf is decoded from base64 and saved as УПД-<act code>.pdf; when
                // XMLDocument or DataAsPdf is null or empty, PdfError is printed instead, or
                // "<нет>" if that is null too.
                if (!string.IsNullOrEmpty(res.XMLDocument?.DataAsPdf))
                {
                    string pdfPath = Path.GetFullPath("УПД-" + res.ActCode + ".pdf");
                    File.WriteAllBytes(pdfPath, Convert.FromBase64String(res.XMLDocument.DataAsPdf));
                    Console.WriteLine(" Сохранено: " + pdfPath);
                }
                else Console.WriteLine(" PDF не сформирован. PdfError: '" + (res.XMLDocument?.PdfError ?? "<нет>") + "'");
            }
        }
    }
}
