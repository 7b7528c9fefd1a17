/*
 * Brings an existing counterparty agreement in the connected database in line with the defaults in
 * defaultAgreement, and writes it only when at least one field actually changed. The agreement
 * object is loaded by code, then each candidate value is compared with the stored one. A value is
 * assigned only when it is present and differs, and each assignment raises the shared needSave
 * flag. Manager, position and order fields are handled for every agreement. Organization, owner,
 * kind, number, date, comment, document issuing method and currency are touched only when the
 * description is "Основной договор".
 */
using System;
using Connector.Interfaces;

namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
        /// <summary>
        /// Обновление данных договора
        /// </summary>
        /// <param name="conn">Подключение к базе 1С</param>
        /// <param name="contractor">Ссылка на контрагента</param>
        private void UpdateContractorAgreement(IOneSConnection conn, dynamic contractor, dynamic contractorAgreementId, CreateSaleOfServicesAgreementParams defaultAgreement, string organizationCode)
        {
            // contractorAgreementId must be the code of an existing agreement; the editable object
            // is needed so fields can be assigned and written. This runs before the try, so a
            // failure here skips the finally block.
            dynamic agreement = conn.Connection.Справочники.ДоговорыКонтрагентов.НайтиПоКоду(contractorAgreementId).ПолучитьОбъект();
            try
            {
                // A single flag is shared by every check below, so the object is written at most
                // once and not at all when nothing differs.
                bool needSave = false;
                // The organization is resolved once up front but is used only in the "Основной
                // договор" branch.
                dynamic org = conn.Connection.Справочники.Организации.НайтиПоКоду(organizationCode);

                //Для руководителя
                if (!string.IsNullOrEmpty(defaultAgreement?.DefOrgFullName))
                {
                    dynamic orgManager = conn.Connection.Справочники.ФизическиеЛица.НайтиПоРеквизиту("ФИО", defaultAgreement.DefOrgFullName);
                    // The emptiness check skips a lookup that found no person, so an unknown name
                    // never clears the stored manager.
                    if (orgManager != null && !orgManager.Пустая() && agreement.Руководитель != orgManager)
                    {
                        agreement.Руководитель = orgManager;
                        needSave = true;
                    }
                } //ДЛЯ Руковоителя

                if (!string.IsNullOrEmpty(defaultAgreement?.DefOrgPostion))
                {
                    dynamic orgManagerPosition = conn.Connection.Справочники.Должности.НайтиПоНаименованию(defaultAgreement.DefOrgPostion);
                    if (orgManagerPosition != null && !orgManagerPosition.Пустая() && agreement.ДолжностьРуководителя != orgManagerPosition)
                    {
                        agreement.ДолжностьРуководителя = orgManagerPosition;
                        needSave = true;
                    }
                }

                // Only a null is filtered here, so an empty string differing from the stored value
                // is still assigned.
                if (defaultAgreement?.DefOrgDocument != null && agreement.ЗаРуководителяПоПриказу != defaultAgreement.DefOrgDocument)
                {
                    agreement.ЗаРуководителяПоПриказу = defaultAgreement?.DefOrgDocument;
                    needSave = true;
                }

                //////////КОНТРАГЕНТ
                if (!string.IsNullOrEmpty(defaultAgreement?.DefContrSex))
                {
                    // The sex is resolved from its enumeration by name; when no value matches, the
                    // stored one is kept.
                    dynamic sexEnum = GetEnumerationByName(conn.Connection.Перечисления.ПолФизическогоЛица, defaultAgreement.DefContrSex);
                    if (sexEnum != null && agreement.ПолРуководителяКонтрагента != sexEnum)
                    {
                        agreement.ПолРуководителяКонтрагента = sexEnum;
                        needSave = true;
                    }
                } //Пол контрагента 

                // Contractor manager, position and order are plain strings, so they are compared
                // and copied directly without any lookup.
                if (!string.IsNullOrEmpty(defaultAgreement?.DefContrFullName) && agreement.РуководительКонтрагента != defaultAgreement.DefContrFullName)
                {
                    agreement.РуководительКонтрагента = defaultAgreement?.DefContrFullName;
                    needSave = true;
                } //Руководитель контрагента 

                if (!string.IsNullOrEmpty(defaultAgreement?.DefContrPosition) && agreement.ДолжностьРуководителяКонтрагента != defaultAgreement.DefContrPosition)
                {
                    agreement.ДолжностьРуководителяКонтрагента = defaultAgreement?.DefContrPosition;
                    needSave = true;
                }//ДолжностьРуководителяКонтрагента 

                if (!string.IsNullOrEmpty(defaultAgreement?.DefContrDocument) && agreement.ЗаРуководителяКонтрагентаПоПриказу != defaultAgreement?.DefContrDocument)
                {
                    agreement.ЗаРуководителяКонтрагентаПоПриказу = defaultAgreement?.DefContrDocument;
                    needSave = true;
                }

                // The exact description text decides whether the fields below are managed, so
                // renaming an agreement excludes it from them.
                if (agreement.Description == "Основной договор")
                {
                    if (org != null && !org.Пустая() && agreement.Организация != org)
                    {
                        agreement.Организация = org;
                        needSave = true;
                    }

                    if (agreement.Владелец != contractor)
                    {
                        agreement.Владелец = contractor;
                        needSave = true;
                    }

                    // The main agreement is always forced to the "with buyer" kind, whatever it
                    // held before.
                    dynamic contrType = conn.Connection.Перечисления.ВидыДоговоровКонтрагентов.СПокупателем;
                    if (contrType != null && agreement.ВидДоговора != contrType)
                    {
                        agreement.ВидДоговора = contrType;
                        needSave = true;
                    }

                    // Tracks whether the number or date moved, since either one makes the
                    // description built from them out of date.
                    bool isNumChanged = false;
                    if (!string.IsNullOrEmpty(defaultAgreement?.DefNumber) && agreement.Номер != defaultAgreement.DefNumber)
                    {
                        agreement.Номер = defaultAgreement.DefNumber;
                        needSave = true;
                        isNumChanged = true;
                    }

                    if (!string.IsNullOrEmpty(defaultAgreement?.DefComment) && agreement.Комментарий != defaultAgreement.DefComment)
                    {
                        agreement.Комментарий = defaultAgreement.DefComment;
                        needSave = true;
                    }

                    // With no DefDate, the current date with its time part removed is used. On
                    // each later day the stored date therefore changes again and the description
                    // is rebuilt.
                    var date = (defaultAgreement?.DefDate ?? DateTime.Now).Date;
                    if (agreement.Дата != date)
                    {
                        agreement.Дата = date;
                        needSave = true;
                        isNumChanged = true;
                    }

                    // The rebuilt description takes the form number + " от " + date as dd.MM.yyyy.
                    // With no DefNumber it is left unchanged even when the date moved.
                    if (isNumChanged)
                    {
                        if (!string.IsNullOrEmpty(defaultAgreement?.DefNumber))
                            agreement.Description = defaultAgreement.DefNumber + " от " + date.ToString("dd.MM.yyyy");
                    }

                    // A blank or whitespace-only value falls back to "Автоматически" before it is
                    // resolved by name.
                    string docFillType = string.IsNullOrWhiteSpace(defaultAgreement?.DocFillType)
                        ? "Автоматически"
                        : defaultAgreement.DocFillType;

                    // An unresolved name yields null and leaves the stored issuing method as it
                    // is.
                    var fillTypeEnum = GetEnumerationByName(conn.Connection.Перечисления.СпособыВыставленияДокументов, docFillType);
                    if (fillTypeEnum != null && fillTypeEnum != agreement.СпособВыставленияДокументов)
                    {
                        agreement.СпособВыставленияДокументов = fillTypeEnum;
                        needSave = true;
                    }

                    //Валюта
                    var currency = conn.Connection.Справочники.Валюты.НайтиПоКоду(defaultAgreement?.CurrencyCode ?? "643"); //643-Руб
                    // The default code applies only when CurrencyCode is null; an empty string is
                    // passed to the lookup as it is.
                    if (currency != null && agreement.ВалютаВзаиморасчетов != currency)
                    {
                        agreement.ВалютаВзаиморасчетов = conn.Connection.Справочники.Валюты.НайтиПоКоду(defaultAgreement?.CurrencyCode ?? "643");
                        needSave = true;
                    }
                }

                // Writing only when needSave is set avoids a write when every compared value
                // already matched.
                if (needSave)
                    agreement.Записать();
            }
            finally
            {
                // Drops the local reference on every exit path, including when a lookup or the
                // write throws.
                agreement = null;
            }
        }
    }
}
