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
        /// Creates a customer contract owned by the given counterparty and returns the saved
        /// contract's code. Returns null without touching the database when the counterparty is an
        /// empty reference.
        /// </summary>
        private string AddContractorAgreement(IOneSConnection connection, string organizationCode, dynamic contractor, CreateSaleOfServicesAgreementParams defaultAgreement)
        {
            if (OneSExtensions.IsEmptyRef(contractor)) return null;
            dynamic _manager = connection.Connection.Справочники.ДоговорыКонтрагентов.СоздатьЭлемент();
            try
            {
                dynamic _org = connection.Connection.Справочники.Организации.НайтиПоКоду(organizationCode);
                _manager.Организация = _org;
                _manager.Владелец = contractor;
                _manager.ВидДоговора = connection.Connection.Перечисления.ВидыДоговоровКонтрагентов.СПокупателем;
                _manager.Номер = defaultAgreement?.DefNumber ?? "";
                _manager.Комментарий = defaultAgreement?.DefComment ?? "";
                // Only the calendar date is kept, so a missing date becomes today at midnight.
                _manager.Дата = (defaultAgreement?.DefDate ?? DateTime.Now).Date;
                // A blank, whitespace or missing fill type falls back to the "Автоматически"
                // enumeration value.
                string fillType = string.IsNullOrWhiteSpace(defaultAgreement?.DocFillType) ? "Автоматически" : defaultAgreement?.DocFillType;
                _manager.СпособВыставленияДокументов = GetEnumerationByName(connection.Connection.Перечисления.СпособыВыставленияДокументов, fillType);

                // Our signatory and position are looked up by name, so a null parameter object
                // passes null into both lookups.
                dynamic _fizOrg = connection.Connection.Справочники.ФизическиеЛица.НайтиПоРеквизиту(
                "ФИО", defaultAgreement?.DefOrgFullName);
                dynamic _post = connection.Connection.Справочники.Должности.НайтиПоНаименованию(defaultAgreement?.DefOrgPostion);
                _manager.Руководитель = _fizOrg;
                _manager.ДолжностьРуководителя = _post;
                _manager.ЗаРуководителяПоПриказу = defaultAgreement?.DefOrgDocument;

                _manager.ПолРуководителяКонтрагента = GetEnumerationByName(
                    connection.Connection.Перечисления.ПолФизическогоЛица, defaultAgreement?.DefContrSex);
                _manager.РуководительКонтрагента = defaultAgreement?.DefContrFullName;
                _manager.ДолжностьРуководителяКонтрагента = defaultAgreement?.DefContrPosition;
                _manager.ЗаРуководителяКонтрагентаПоПриказу = defaultAgreement?.DefContrDocument;

                // With no currency code given, the lookup uses "643".
                _manager.ВалютаВзаиморасчетов = connection.Connection.Справочники.Валюты.НайтиПоКоду(
                    defaultAgreement?.CurrencyCode ?? "643");

                // Nothing is stored until this write, and the code is read only after it succeeds.
                _manager.Записать();
                return _manager.Код?.ToString();
            }
            finally
            {
                // Dropping the reference lets the COM object be released even when a step throws.
                _manager = null;
            }
        }
    }
}
