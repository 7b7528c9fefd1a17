using Connector.Interfaces;
using Connector.Server;
using OneSConnector;
using System;
using System.Linq;
using static OneSConnector.OneSExtensions;

namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
        /// <summary>
        /// Возвращает пояснение к ошибкам 1С, связанным с адресом покупателя или продавца.
        /// </summary>
        private static string BuildEdoAddressErrorHint(string errorText, dynamic actDocument)
        {
            // Hints are given only for errors that mention an address. Empty or other errors
            // return an empty string, so the caller can always append the result.
            if (string.IsNullOrEmpty(errorText) || errorText.IndexOf("адрес", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return "";
            }

            // The dynamic member access can fail at runtime on the COM object. Any failure is
            // logged and gives an empty hint, so building the hint never hides the original error.
            try
            {
                if (errorText.IndexOf("покупател", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The leading space lets the hint be appended directly after the 1C error
                    // text.
                    return string.Format(" Проверьте юридический адрес контрагента «{0}» в 1С: он не заполнен " +
                                         "или записан без текста. Заполните его (лучше по адресному классификатору) и повторите выгрузку.", actDocument.Контрагент.Наименование);
                }

                if (errorText.IndexOf("продав", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return string.Format(" Проверьте юридический адрес организации «{0}» в 1С.", actDocument.Организация.Наименование);
                }
            }
            catch (Exception ex)
            {
                EventLogger.WriteError($"Failed to build EDO address error hint.\r\n{ex.ToString()}");
            }

            return "";
        }

        /// <summary>
        /// Записывает текст ошибки в XML-документ результата, создавая его при необходимости.
        /// </summary>
        private static void FillXMLDocumentWithError(CreateSaleOfServicesResult result, string error)
        {
            var xmlDocument = EnsureXmlDocument(result);
            xmlDocument.Error = error;
        }

        /// <summary>
        /// Оформляет УПД по акту реализации и выгружает XML и PDF УПД.
        /// Ошибки и предупреждения записываются в результат.
        /// </summary>
        private void ProcessUpdDocuments(CreateSaleOfServicesResult result, IOneSConnection connection, dynamic actRef, CreateSaleOfServicesParams sale)
        {
            bool updConfigured = true;
            if (RequiresUpd(sale))
            {
                try
                {
                    AppendUpdWarning(result, EnsureUpdDocuments(connection, actRef, result.ActCode, sale.IsFL));
                }
                catch (Exception exception)
                {
                    // Clearing this flag stops both the XML and PDF exports below, so no export
                    // goes out for an act whose UPD flag or invoice could not be saved.
                    updConfigured = false;
                    EventLogger.WriteError($"Failed to set up UPD for act '{result.ActCode}'.\r\n{exception}");
                    AppendUpdError(result, exception.Message);
                }
            }
            else if (result.ActAlreadyExists && ActHasUpdFlag(actRef))
            {
                // Существующий акт оформлен как УПД, а в текущей выгрузке ставки НДС нет.
                AppendUpdWarning(result, "Акт ранее был оформлен как УПД (признак УПД и счет-фактура сохранены в 1С), но в текущем экспорте ставки НДС нет. Проверьте документы в 1С.");
            }

            if (sale.DownloadXML && updConfigured)
            {
                FillSaleOfServiceXmlDocument(result, connection, actRef);
            }

            // PDF is built only when the UPD was set up in this run, so acts without a VAT rate
            // never produce one, even when a PDF was requested. For a legal entity the XML error
            // read here comes from the export step just above, so the XML export must run first.
            if (RequiresUpd(sale) && updConfigured && ShouldBuildUpdPdf(sale.IsFL, sale.DownloadXML, sale.DownloadUpdPdf, result.XMLDocument?.Error))
            {
                FillSaleOfServicePdfDocument(result, connection, actRef);
            }
        }

        /// <summary>
        /// Выгрузка УПД нужна, если в продаже есть позиция со ставкой НДС, отличной от «без НДС».
        /// </summary>
        internal static bool RequiresUpd(CreateSaleOfServicesParams sale)
        {
            // A null item list, or items whose VAT rate is blank or equals the "without VAT" name
            // (compared case-insensitively), means no UPD. For example, rates {"", "Без НДС"} give
            // false.
            return sale.Items != null &&
                   sale.Items.Any(item => item != null &&
                                          !string.IsNullOrWhiteSpace(item.NDSRate) &&
                                          !string.Equals(item.NDSRate, WithoutVatRateName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// PDF УПД для физического лица строится по запросу, для юрлица — только после успешной выгрузки XML.
        /// </summary>
        internal static bool ShouldBuildUpdPdf(bool isFl, bool downloadXml, bool downloadUpdPdf, string xmlError)
        {
            if (isFl)
            {
                return downloadUpdPdf;
            }

            // For a legal entity the separate PDF flag is ignored: the PDF follows the XML, and
            // only when the XML request produced no error.
            return downloadXml && string.IsNullOrEmpty(xmlError);
        }

        /// <summary>
        /// Оформляет акт как УПД: выставляет у акта признак универсального документа и, если счета-фактуры
        /// по акту ещё нет, создаёт его (для физического лица — с кодом вида операции 26).
        /// Возвращает предупреждение для результата выгрузки либо null.
        /// </summary>
        internal static string EnsureUpdDocuments(IOneSConnection connection, dynamic actRef, string actCode, bool isFl)
        {
            if (OneSExtensions.IsEmptyRef(actRef))
            {
                throw new Exception($"Акт реализации товаров и услуг '{actCode}' не найден для оформления УПД");
            }

            ComObjectAccessor actAccessor = ComObjectAccessor.With((object)actRef, $"Акт '{actCode}'");
            // The act is written only when the flag is not yet set, which avoids a needless save
            // of the act on repeated exports.
            if (!actAccessor.Get("ЭтоУниверсальныйДокумент").AsBool())
            {
                // The flag has to be saved on the act before the invoice is filled from it below,
                // because filling reads the act as it is stored.
                actAccessor.Call("ПолучитьОбъект").Set("ЭтоУниверсальныйДокумент", true).Do("Записать");
            }

            string existingOperationKind;
            if (!TryGetInvoiceForAct(connection, actRef, out existingOperationKind))
            {
                ComObjectAccessor invoice = ComObjectAccessor.With((object)connection.Connection, null)
                    .Get("Документы").Get("СчетФактураВыданный").Call("СоздатьДокумент")
                    .Do("Заполнить", new object[] { actRef });
                // The invoice is saved at the end, only after both codes are set, so it is never
                // written half-filled.
                invoice.Set("КодСпособаВыставления", ElectronicIssuanceCode);
                if (isFl)
                {
                    invoice.Set("КодВидаОперации", VatFreeBuyerOperationCode);
                }
                invoice.Do("Записать");
                // Null means there is no warning, and AppendUpdWarning receives it as is.
                return null;
            }

            // An existing invoice is never rewritten. A wrong operation code for an individual
            // only produces a warning, and the act is still exported.
            if (isFl && existingOperationKind != VatFreeBuyerOperationCode)
            {
                return $"У существующего счета-фактуры код вида операции '{existingOperationKind}', а для физического лица ожидается 26. Код не меняется автоматически — проверьте документ в 1С.";
            }

            return null;
        }

        /// <summary>
        /// Ищет не помеченный на удаление счет-фактуру, выставленный на основании акта, и возвращает его код вида операции.
        /// </summary>
        internal static bool TryGetInvoiceForAct(IOneSConnection connection, object actRef, out string operationCode)
        {
            ComObjectAccessor invoice = ComObjectAccessor.With((object)connection.Connection, null)
                .Get("Документы").Get("СчетФактураВыданный")
                .Call("НайтиПоРеквизиту", new object[] { "ДокументОснование", actRef });

            // An invoice marked for deletion counts as missing, so a new one is created next to it
            // rather than the deleted one being reused.
            if (OneSExtensions.IsEmptyRef(invoice.Value) || invoice.Get("ПометкаУдаления").AsBool())
            {
                operationCode = null;
                return false;
            }

            operationCode = invoice.Get("КодВидаОперации").AsString();
            return true;
        }

    }
}
