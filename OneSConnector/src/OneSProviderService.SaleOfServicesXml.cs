/*
 * Fills a sale-of-services result with the electronic document that the 1C connection generates
 * for the act named by result.ActCode. It uses the given act reference or finds the act by number,
 * then asks the EDO document interface to prepare data for that single act. The first prepared
 * row's package and file are stored as Base64 strings on the result's XML document. A missing act,
 * empty output or exception is recorded on the result as an error instead of being thrown.
 */
using System;
using Connector;
using Connector.Interfaces;
using Connector.Server;

namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
        internal void FillSaleOfServiceXmlDocument(CreateSaleOfServicesResult result, IOneSConnection connection, dynamic actDocument = null)
        {

            // Without an act code there is nothing to look up, so the result is left untouched.
            if (string.IsNullOrEmpty(result.ActCode))
                return;

            try
            {
                // A passed reference is used only when it is not empty; otherwise the act is
                // searched by its number.
                if (OneSExtensions.IsEmptyRef(actDocument))
                    actDocument = FindSaleOfServicesDocumentByNumber(connection, result.ActCode);

                if (actDocument == null)
                {
                    FillXMLDocumentWithError(result, "Акт реализации товаров и услуг '" + result.ActCode + "' не найден");
                    return;
                }

                dynamic listOfObjectsToSend = connection.Connection.NewObject("Массив");
                listOfObjectsToSend.Добавить(actDocument);

                dynamic structureForFillingDocuments = connection.Connection.NewObject("Структура");
                structureForFillingDocuments.Вставить("МассивСсылокНаОбъект", listOfObjectsToSend);
                structureForFillingDocuments.Вставить("ОтправкаЧерезБС", false);

                dynamic edoData = connection.Connection.ИнтерфейсДокументовЭДО.ПодготовитьДанныеДляЗаполненияДокументов(structureForFillingDocuments);

                dynamic edoTable = edoData.ТаблицаЭД;
                if (!OneSExtensions.IsNullRef(edoTable))
                {
                    // Only the first row is read; the break skips any further rows.
                    foreach ( var row in edoTable )
                    {
                        SaleOfServicesXMLDocument xmlDoc = EnsureXmlDocument(result);
                        xmlDoc.DataAsZip = connection.Connection.Base64Строка(row.ДвоичныеДанныеПакета);
                        xmlDoc.DataAsXml = connection.Connection.Base64Строка(row.ДвоичныеДанныеФайла);
                        break;
                    }
                }

                // Reached both when the table is empty and when the row gave no file data.
                if (string.IsNullOrEmpty(result.XMLDocument?.DataAsXml))
                {
                    dynamic errorText = edoData.ТекстОшибки?.ToString();
                    String addressHint = BuildEdoAddressErrorHint(errorText, actDocument);
                    // The address hint is appended after a period only when it is non-empty.
                    FillXMLDocumentWithError(result, String.Format("Произошла ошибка при формировании документа: {0}", (object)errorText?.Trim().TrimEnd('.')) + (addressHint.Length > 0 ? "." + addressHint : ""));
                }
            }
            catch (Exception e)
            {
                // The full exception is logged and also stored as the result's error text.
                EventLogger.WriteError(String.Format("Failed fo build XML document for '{0}'.\r\n{1}", result.ActCode, e));
                FillXMLDocumentWithError(result, e.ToString());
            }

        }

    }
}
