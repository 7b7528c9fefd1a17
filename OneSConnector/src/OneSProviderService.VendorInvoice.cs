/*
 * Creates a payment document of type ПлатежноеПоручение through the dynamic object model of the
 * connection that OpenConnection returns, fills it from the current organization, the contractor
 * and the invoice values, saves it, and returns its number. Each step first writes a short label
 * to currentOperation, so that the single outer catch can hand CatchOneSException the exception,
 * the result and the last step reached. The method therefore reports failures through the result
 * it returns and does not rethrow from its own catch.
 */
using System;
using Connector.Interfaces;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
        #region Public interface

        /// <summary>
        /// Steps run in a fixed order: open the connection, create the document, find the
        /// organization, set organization fields, find the contractor, set contractor and invoice
        /// fields, then write. A null invoice fails at the contractor lookup and lands in the outer
        /// catch with the "find contractor" label.
        /// </summary>
        public CreateVendorInvoiceResult CreateVendorInvoice(OneSDataFile dataFile, CreateVendorInvoiceParams invoice)
        {
            // Holds the label of the last step started, so an error can be tied to the step that
            // raised it.
            string currentOperation = "start";
            var result = new CreateVendorInvoiceResult();
            try
            {
                // Records only whether dataFile is null, not its contents.
                currentOperation = $"start open connection: dataFile {dataFile != null}";
                // The using block disposes the connection on every exit path, including the
                // exceptions thrown inside it.
                using (var connection = OpenConnection(dataFile))
                {
                    currentOperation = "create document";
                    dynamic document;
                    try
                    {
                        // The null-conditional chain yields null if any link is missing, so both
                        // an exception and a null result lead to the same rights message.
                        document = connection?.Connection?.Документы?.ПлатежноеПоручение?.СоздатьДокумент();
                    }
                    catch (Exception)
                    {
                        // The caught exception is discarded, and only this message reaches the
                        // outer catch.
                        throw new Exception($"Не удалось создать документ 'Платежное поручение', возможно, недостаточно прав");
                    }
                    if (document == null)
                        throw new Exception($"Не удалось создать документ 'Платежное поручение', возможно, недостаточно прав");

                    try
                    {
                        currentOperation = "get organization code";
                        string organizationCode = string.Empty;
                        try
                        {
                            // A null code is rejected below; an empty string is not checked and is
                            // passed on to НайтиПоКоду.
                            organizationCode = GetFirstActiveOrgCode(connection);
                        }
                        catch (Exception)
                        {
                            throw new Exception("Не удалось получить сведения о текущей организации, возможно, недостаточно прав.");
                        }
                        if (organizationCode == null)
                            throw new Exception("Не удалось получить сведения о текущей организации, возможно, недостаточно прав.");
                        currentOperation = "find organization by code " + organizationCode;
                        dynamic organization;
                        try
                        {
                            organization = connection.Connection?.Справочники?.Организации?.НайтиПоКоду(organizationCode);
                        }
                        catch (Exception)
                        {
                            throw new Exception("Текущая организация не найдена, возможно, недостаточно прав: код " + organizationCode);
                        }
                        currentOperation = $"find organization by code {organizationCode} result: {organization != null}";
                        if (organization == null)
                            throw new Exception("Текущая организация не найдена, возможно, недостаточно прав: код " + organizationCode);
                        try
                        {
                            currentOperation = "assign organization";
                            document.Организация = organization;
                            currentOperation = "assign organization account";
                            // The document takes the organization's ОсновнойБанковскийСчет, so it
                            // must run after the organization is found.
                            document.СчетОрганизации = organization.ОсновнойБанковскийСчет;
                            currentOperation = "assign document currency";
                            document.ВалютаДокумента = connection.Connection.Справочники.Валюты.НайтиПоКоду("643");
                            currentOperation = "find contractor: " + invoice?.ContractorId + ", " + invoice?.ContractorName;
                            dynamic contractor;
                            // ContractorId takes precedence and the name is used only when the Id
                            // is empty. For example, Id "" with Name "X" calls
                            // НайтиПоНаименованию("X"), and if both are empty the contractor is
                            // null.
                            contractor = string.IsNullOrEmpty(invoice.ContractorId)
                                ? (string.IsNullOrEmpty(invoice.ContractorName)
                                    ? null
                                    : connection.Connection.Справочники.Контрагенты.НайтиПоНаименованию(
                                        invoice.ContractorName))
                                : connection.Connection.Справочники.Контрагенты.НайтиПоКоду(invoice.ContractorId);
                            currentOperation = $"find contractor  {invoice?.ContractorId}, {invoice?.ContractorName} result: {contractor != null}";
                            // The lookup result is checked by IsEmptyRef, and a true result stops
                            // the run with a message that names both the Id and the Name.
                            if (OneSExtensions.IsEmptyRef(contractor))
                                throw new Exception("Контрагент не найден: Id: " + invoice.ContractorId + ", Name: " + invoice.ContractorName);
                            // OperationType is optional. When it is empty, ВидОперации keeps the
                            // value the new document was created with.
                            if (!string.IsNullOrEmpty(invoice.OperationType))
                            {
                                currentOperation = $"operation type";
                                document.ВидОперации =
                                    OneSEnumerations.GetEnumerationByNameOrSynonym(connection.Connection.Перечисления.ВидыОперацийСписаниеДенежныхСредств, invoice.OperationType);
                            }
                            try
                            {
                                currentOperation = "assign contractor";
                                document.Контрагент = contractor;
                                currentOperation = "assign contractor account";
                                document.СчетКонтрагента = contractor.ОсновнойБанковскийСчет;
                                currentOperation = "assign payer inn";
                                document.ИННПлательщика = organization.ИНН;
                                currentOperation = "assign payer text";
                                document.ТекстПлательщика = organization.Наименование;
                                currentOperation = "assign inn";
                                document.ИННПолучателя = contractor.ИНН;
                                currentOperation = "assign kpp";
                                document.КПППолучателя = contractor.КПП;
                                currentOperation = "assign text";
                                document.ТекстПолучателя = contractor.Наименование;
                                currentOperation = "assign queue";
                                // ОчередностьПлатежа is always set to the fixed value 5, whatever
                                // the invoice holds.
                                document.ОчередностьПлатежа = 5;
                                // The "is decimal" test is false for null, so a missing total
                                // leaves СуммаДокумента unset instead of writing zero.
                                if (invoice.Total is decimal)
                                {
                                    currentOperation = "assign total";
                                    document.СуммаДокумента = invoice.Total;
                                }
                                if (invoice.Description != null)
                                {
                                    currentOperation = "assign description";
                                    document.НазначениеПлатежа = invoice.Description;
                                }
                                if (invoice.TaxCode != null)
                                {
                                    currentOperation = $"assign tax code {invoice.TaxCode}";
                                    // The tax rate is matched with GetEnumerationByName, not the
                                    // name-or-synonym helper used for the operation type.
                                    document.СтавкаНДС = GetEnumerationByName(connection.Connection.Перечисления.СтавкиНДС, invoice.TaxCode);
                                }

                                // Like the total, a null tax leaves СуммаНДС untouched.
                                if (invoice.Tax is decimal)
                                {
                                    currentOperation = $"assign tax {invoice.Tax}";
                                    document.СуммаНДС = invoice.Tax;
                                }

                                currentOperation = $"assign posting date {invoice?.PostingDate}";
                                // Without a PostingDate, the document is dated with the local time
                                // at the moment of this call.
                                document.Дата = invoice.PostingDate ?? DateTime.Now;
                                currentOperation = "save document";
                                // Writing must come after every field is set, and the number is
                                // read only after the write.
                                document.Записать();
                                currentOperation = "get invoice number";
                                // If Number is null, InvoiceNumber stays null even though the
                                // document was saved.
                                result.InvoiceNumber = document.Number?.ToString();
                                currentOperation = "OK";
                                // NoError is set only after the write and the number read both
                                // succeed.
                                result.Error = OneSError.NoError;
                            }
                            finally
                            {
                                // The nested finally blocks clear the dynamic references in
                                // reverse order of acquisition (contractor, organization,
                                // document), all before the using block disposes the connection.
                                contractor = null;
                            }
                        }
                        finally
                        {
                            organization = null;
                        }
                    }
                    finally
                    {
                        document = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the rights messages thrown above, ends here with the
                // label of the step that was running.
                CatchOneSException(ex, result, currentOperation);
            }
            // On failure, the result carries whatever CatchOneSException put into it, along with
            // any fields set before the error.
            return result;
        }

        #endregion
    }
}
