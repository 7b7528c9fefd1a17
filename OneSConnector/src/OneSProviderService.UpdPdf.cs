/*
 * Builds the UPD print form of a sales document through the 1C COM connection and renders it to a
 * PDF that is stored base64-encoded in the result's XML document. FillSaleOfServicePdfDocument
 * checks the act reference, calls BuildUpdPrintForm, has 1C write the form to a temporary file,
 * then reads the file back and deletes it. BuildUpdPrintForm runs the document manager's Печать
 * with collections it prepares, takes the first non-empty form and strips facsimile drawings from
 * it. Errors are written into fields of the result instead of being thrown, and the helpers join
 * repeated UPD errors and warnings with line breaks.
 */
using Connector.Interfaces;
using Connector.Server;
using System;
using System.Security;

namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
        /// <summary>
        /// Признак «Этот универсальный документ» (УПД/счёт-фактура).
        /// </summary>
        private static bool ActHasUpdFlag(object actRef)
        {
            // Any exception raised while reading the flag gives false, so the act is then treated
            // as not being a universal document.
            try
            {
                // An empty reference short-circuits the check, so the attribute is only read on a
                // real document.
                return !OneSExtensions.IsEmptyRef((dynamic)actRef)
                       && ComObjectAccessor
                              .With(actRef, null)
                              .Get("ЭтоУниверсальныйДокумент")
                              .AsBool();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Сбой подготовки УПД не должен терять саму отправку акта — ошибку
        /// храним в XMLDocument.UpdError.
        /// </summary>
        private static void AppendUpdError(CreateSaleOfServicesResult result, string message)
        {
            // Null or empty messages are ignored, so no blank lines pile up in UpdError.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            SaleOfServicesXMLDocument doc = EnsureXmlDocument(result);
            doc.UpdError = Combine(doc.UpdError, message);
        }

        /// <summary>
        /// Works like AppendUpdError but appends to UpdWarning.
        /// </summary>
        private static void AppendUpdWarning(CreateSaleOfServicesResult result, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            SaleOfServicesXMLDocument doc = EnsureXmlDocument(result);
            doc.UpdWarning = Combine(doc.UpdWarning, message);
        }

        private static SaleOfServicesXMLDocument EnsureXmlDocument(CreateSaleOfServicesResult result)
        {
            // Creates and assigns the document on first use, so later calls add to the same
            // instance.
            return result.XMLDocument ?? (result.XMLDocument = new SaleOfServicesXMLDocument());
        }

        private static string Combine(string existing, string message)
        {
            // For example, existing "A" and message "B" give "A\r\nB", while a null or empty
            // existing value gives just "B".
            return string.IsNullOrEmpty(existing) ? message : existing + "\r\n" + message;
        }

        /// <summary>
        /// Формирует табличный документ печатной формы УПД теми же шагами, что
        /// ручная команда страницы документа (Документ.РеализацияТоваровУслуг,
        /// Печать, «УниверсальныйПередаточныйДокументКомплект»), и возвращает
        /// его.
        /// </summary>
        internal static object BuildUpdPrintForm(ComObjectAccessor com, object actRef)
        {
            var printManagement = com.Get("УправлениеПечатью");
            // A one-element 1C array holding the act; it is passed to Печать as the list of
            // objects to print.
            var refs = com.Call("NewObject", "Массив").Do("Добавить", actRef);

            // The collection is prepared for the single template name, and Печать fills its
            // tabular documents in place.
            var printForms = printManagement.Call(
                "ПодготовитьКоллекциюПечатныхФорм",
                "УниверсальныйПередаточныйДокументКомплект");

            ComObjectAccessor printParameters;
            try
            {
                printParameters = printManagement.Call("ПодготовитьСтруктуруПараметровВывода");
            }
            catch
            {
                // If the helper for output parameters fails, an empty Структура is passed instead.
                printParameters = com.Call("NewObject", "Структура");
            }

            var printObjects = com.Call("NewObject", "СписокЗначений");
            var outputInfo = com.Call("NewObject", "Структура");

            // All four collections must exist before this call, because Печать fills them rather
            // than returning results.
            com.Get("Документы")
               .Get("РеализацияТоваровУслуг")
               .Do("Печать",
                   refs.Value,
                   outputInfo.Value,
                   printForms.Value,
                   printObjects.Value,
                   printParameters.Value);

            // Only the first form whose table height is above zero is returned; null means every
            // form was empty.
            foreach (dynamic form in (System.Collections.IEnumerable)printForms.Value)
            {
                dynamic tabDoc = form.ТабличныйДокумент;

                if (tabDoc != null && (int)tabDoc.ВысотаТаблицы > 0)
                {
                    RemoveFacsimilePlaceholders(tabDoc);
                    ComObjectAccessor.With((object)tabDoc, null)
                                     .Set("ОтображатьСетку", false)
                                     .Set("ОтображатьЗаголовки", false);
                    return tabDoc;
                }
            }

            return null;
        }

        /// <summary>
        /// Убирает из табличного документа рисунки «Факсимиле*».
        /// </summary>
        private static void RemoveFacsimilePlaceholders(object tabDoc)
        {
            var drawings = ComObjectAccessor.With(tabDoc, null).Get("Рисунки");
            int count = Convert.ToInt32(drawings.Call("Количество").Value);
            // Goes backward so that deleting a drawing does not shift the indexes still to be
            // visited: with three drawings it checks 2, 1 and then 0.
            for (int i = count - 1; i >= 0; i--)
            {
                var drawing = drawings.Call("Получить", i);
                var name = drawing.Get("Имя").AsString();
                // Drawings without a name are kept, and the prefix is compared ordinally, so
                // letter case must match.
                if (name != null && name.StartsWith(FacsimileDrawingPrefix, StringComparison.Ordinal))
                {
                    drawings.Do("Удалить", drawing.Value);
                }
            }
        }

        /// <summary>
        /// Отрисовывает табличный документ УПД в PDF на стороне 1С
        /// (ТабличныйДокумент.Записать(..., ТипФайлаТабличногоДокумента.PDF))
        /// и кладёт байты в result.XMLDocument.DataAsPdf. Ошибка сохраняется
        /// в result.XMLDocument.PdfError.
        /// </summary>
        internal void FillSaleOfServicePdfDocument(
            CreateSaleOfServicesResult result, IOneSConnection connection, object actRef)
        {
            // Makes sure the document exists so the error branches below can write PdfError.
            if (result.XMLDocument == null)
            {
                result.XMLDocument = new SaleOfServicesXMLDocument();
            }

            try
            {
                if (OneSExtensions.IsEmptyRef((dynamic)actRef))
                {
                    // An empty reference gives an error naming the act code, and no print form is
                    // built.
                    result.XMLDocument.PdfError = "Акт '" + result.ActCode + "' не найден";
                    return;
                }

                ComObjectAccessor com = ComObjectAccessor.With((object)connection.Connection, null);
                object tabDoc = BuildUpdPrintForm(com, actRef);
                if (tabDoc == null)
                {
                    result.XMLDocument.PdfError =
                        "Печатная форма УПД не сформирована (пустой табличный документ)";
                    return;
                }

                var pdfKind = com.Get("ТипФайлаТабличногоДокумента").Get("PDF");
                if (pdfKind.IsEmpty)
                {
                    // Thrown into the outer catch, so this message ends up in PdfError.
                    throw new Exception("Значение ТипФайлаТабличногоДокумента.PDF недоступно");
                }

                // A GUID in "N" format, 32 hex digits without hyphens, keeps parallel calls from
                // sharing a file name.
                string path = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    string.Format("upd-{0:N}.pdf", Guid.NewGuid()));

                try
                {
                    // The path is built in this process, but the file is written by the 1C side
                    // through Записать and only then read back here.
                    ComObjectAccessor.With(tabDoc, null).Do("Записать", path, pdfKind.Value);
                    result.XMLDocument.DataAsPdf = Convert.ToBase64String(System.IO.File.ReadAllBytes(path));
                }
                finally
                {
                    // Errors while deleting are swallowed so that cleanup cannot replace the PDF
                    // result or the original exception.
                    try
                    {
                        if (System.IO.File.Exists(path))
                        {
                            System.IO.File.Delete(path);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while only its message is stored in
                // PdfError.
                EventLogger.WriteError(string.Format(
                    "Failed to build UPD PDF for '{0}'.\r\n{1}", result.ActCode, ex));
                result.XMLDocument.PdfError = ex.Message;
            }
        }

        private static string BuildNameWithOrganizationIDSuffix(string name, string organizationId)
        {
            // For example, "Store" with " 42 " gives "Store (ID 42)", and a null or
            // whitespace-only ID returns the name unchanged.
            return string.IsNullOrWhiteSpace(organizationId) ? name : $"{name} (ID {organizationId?.Trim()})";
        }
    }
}
