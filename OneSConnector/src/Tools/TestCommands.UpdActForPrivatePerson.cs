/*
 * Runs a console test that creates a sale-of-services act for a private person from sale.json,
 * forcing printed-form UPD output with a PDF and no EDO XML. The provider service creates the act.
 * A separate connection then looks the act up by number and date, prints diagnostics, and calls
 * EnsureUpdDocuments again to compare active invoice counts before and after. Once that connection
 * is disposed, UPD errors or warnings are printed, and the base64 PDF, if present, is decoded and
 * saved to the current directory.
 */
using Connector.Interfaces;
using Connector.Server;
using Connector.Tools;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace OneSConnector.Tools
{
    public partial class TestCommands
    {
        // УПД печатной формой (PDF сохраняется локально, не в 1С)
        private void TestCreateUPDActForPrivatePerson(OneSDataFile dataFile)
        {
            Console.WriteLine("TEST: create act for частное лицо (УПД печатной формой, без ЭДО XML; params from sale.json).");
            // When sale.json is missing, a template is written without a byte-order mark and the
            // test stops, so the user can fill in values for their own database and rerun.
            if (!File.Exists("sale.json"))
            {
                File.WriteAllText("sale.json", SampleSaleJson, new UTF8Encoding(false));
                Console.WriteLine(" Файл sale.json не найден — создан шаблон. Заполните его данными своей базы и перезапустите.");
                return;
            }
            var saleParams = ConnectorWorker.DeserializeObject<CreateSaleOfServicesParams>(File.ReadAllText("sale.json"));
            // These three flags override whatever sale.json contains, so the test always exercises
            // the private-person, PDF-only path.
            saleParams.IsFL = true;
            saleParams.DownloadXML = false;      // XML не формируется вообще
            saleParams.DownloadUpdPdf = true;    // УПД печатной формой, PDF в ответ
            Console.WriteLine($" УПД по ставкам НДС требуется: {OneSProviderService.RequiresUpd(saleParams)}.");

            var res = providerService.CreateSaleOfServices(dataFile, saleParams);
            if (!CheckSuccess(res, "CreateSaleOfServices")) return;
            Console.WriteLine($" Акт: номер '{res.ActCode}' от {res.ActDate}, уже существовал: {res.ActAlreadyExists}.");
            Console.WriteLine($" ЭДО XML сформирован: {!string.IsNullOrEmpty(res.XMLDocument?.DataAsXml)} (ожидается False).");

            dynamic actRef;
            using (var connection = providerService.OpenConnection(dataFile))
            {
                // If the result carries no act date, the lookup uses the current time as its date.
                actRef = connection.Connection.Документы.РеализацияТоваровУслуг.НайтиПоНомеру(res.ActCode, res.ActDate ?? DateTime.Now);
                if (OneSExtensions.IsEmptyRef(actRef))
                {
                    Console.WriteLine(" Акт '" + res.ActCode + "' не найден.");
                    return;
                }

                // Диагностика состояния созданных объектов
                SafePrint(" [Контрагент]", () => (string)actRef.Контрагент.Наименование);
                SafePrint(" [ЭтоУниверсальныйДокумент]", () => ((bool)actRef.ЭтоУниверсальныйДокумент).ToString());
                SafePrint(" [СФ КодВидаОперации] (ожидается 26)", () =>
                {
                    string invoice = null;
                    return OneSProviderService.TryGetInvoiceForAct(connection, actRef, out invoice) ? invoice : "<СФ не найдена>";
                });
                // Counting active invoices around a repeat EnsureUpdDocuments call checks that the
                // call is idempotent. A failure here is only printed, so the result output below
                // still runs.
                try
                {
                    var before = CountActiveInvoicesForAct(connection, actRef);
                    OneSProviderService.EnsureUpdDocuments(connection, actRef, res.ActCode, isFl: true);
                    var after = CountActiveInvoicesForAct(connection, actRef);
                    Console.WriteLine(string.Format(" [Идемпотентность] активных СФ на акте: {0} → {1} после повторного EnsureUpdDocuments (ожидается 1 → 1).", (object)before, (object)after));
                }
                catch (Exception ex) { Console.WriteLine(" [Идемпотентность] ошибка: " + ex.Message); }
            }

            // These checks read the result after the connection is closed. A null XMLDocument
            // makes each condition false through the null-conditional operator, and the PDF branch
            // then reports "<нет>".
            if (!string.IsNullOrEmpty(res.XMLDocument?.UpdError))
                Console.WriteLine(" UpdError (жесткая, задача была бы отклонена): " + res.XMLDocument.UpdError);
            if (!string.IsNullOrEmpty(res.XMLDocument?.UpdWarning))
                Console.WriteLine(" UpdWarning (мягкая, задача подтверждается): " + res.XMLDocument.UpdWarning);
            if (!string.IsNullOrEmpty(res.XMLDocument?.DataAsPdf))
            {
                // For example, act code 0001 gives УПД-ФЛ-0001.pdf resolved against the current
                // directory, and WriteAllBytes overwrites any existing file with that name.
                string pdfPath = Path.GetFullPath("УПД-ФЛ-" + res.ActCode + ".pdf");
                File.WriteAllBytes(pdfPath, Convert.FromBase64String(res.XMLDocument.DataAsPdf));
                Console.WriteLine(" Сохранено: " + pdfPath);
            }
            else
                Console.WriteLine(" PDF не сформирован. PdfError: '" + (res.XMLDocument?.PdfError ?? "<нет>") + "'");
        }
    }
}
