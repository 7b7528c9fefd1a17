/*
 * Creates and saves a counterparty agreement element through a dynamic COM connection to 1C,
 * filling organization, owner, agreement kind, date, signatories and currency from optional
 * defaults, and returns the saved element's code.
 */
using System;
using Connector;
using Connector.Interfaces;
using System.Dynamic;

namespace OneSConnector
{
    /// <summary>
    /// Загрузчик данных OneS
    /// </summary>
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
        /// <summary>
        /// Returns null for an empty contractor reference, otherwise the saved code as a string;
        /// every defaultAgreement read is null-conditional, so a null argument gives an empty
        /// number and comment, today's date, the "Автоматически" fill type and currency code "643".
        /// </summary>
        private string AddContractorAgreement(IOneSConnection connection, string organizationCode, dynamic contractor, CreateSaleOfServicesAgreementParams defaultAgreement)
        {
            // Checked before the element is created, so nothing is built for an empty contractor.
            if (OneSExtensions.IsEmptyRef(contractor)) return null;
            dynamic agreement = connection.Connection.Справочники.ДоговорыКонтрагентов.СоздатьЭлемент();
            try
            {
                dynamic organization = connection.Connection.Справочники.Организации.НайтиПоКоду(organizationCode);
                agreement.Организация = organization;
                agreement.Владелец = contractor;
                agreement.ВидДоговора = connection.Connection.Перечисления.ВидыДоговоровКонтрагентов.СПокупателем;
                agreement.Номер = defaultAgreement?.DefNumber ?? "";
                agreement.Комментарий = defaultAgreement?.DefComment ?? "";
                // Keeps only the date part, e.g. a value of 14:30 on a day becomes midnight of
                // that day.
                agreement.Дата = (defaultAgreement?.DefDate ?? DateTime.Now).Date;
                // A blank or whitespace DocFillType falls back to the default name.
                string fillType = string.IsNullOrWhiteSpace(defaultAgreement?.DocFillType) ? "Автоматически" : defaultAgreement?.DocFillType;
                agreement.СпособВыставленияДокументов = GetEnumerationByName(connection.Connection.Перечисления.СпособыВыставленияДокументов, fillType);

                dynamic orgManager = connection.Connection.Справочники.ФизическиеЛица.НайтиПоРеквизиту(
                "ФИО", defaultAgreement?.DefOrgFullName);
                dynamic orgManagerPosition = connection.Connection.Справочники.Должности.НайтиПоНаименованию(defaultAgreement?.DefOrgPostion);
                agreement.Руководитель = orgManager;
                agreement.ДолжностьРуководителя = orgManagerPosition;
                agreement.ЗаРуководителяПоПриказу = defaultAgreement?.DefOrgDocument;

                agreement.ПолРуководителяКонтрагента = GetEnumerationByName(
                    connection.Connection.Перечисления.ПолФизическогоЛица, defaultAgreement?.DefContrSex);
                agreement.РуководительКонтрагента = defaultAgreement?.DefContrFullName;
                agreement.ДолжностьРуководителяКонтрагента = defaultAgreement?.DefContrPosition;
                agreement.ЗаРуководителяКонтрагентаПоПриказу = defaultAgreement?.DefContrDocument;

                agreement.ВалютаВзаиморасчетов = connection.Connection.Справочники.Валюты.НайтиПоКоду(
                    defaultAgreement?.CurrencyCode ?? "643");

                // The element is persisted only here; an exception from any earlier assignment
                // skips this call and propagates.
                agreement.Записать();
                return agreement.Код?.ToString();
            }
            finally
            {
                // Runs on both the return and the exception path, dropping the local reference to
                // the COM object.
                agreement = null;
            }
        }
    }
}
