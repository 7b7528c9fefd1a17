/*
 * Updates an existing 1C contractor through a dynamic COM object from CreateContractorParams,
 * writing the card only when some field actually differs. Contractor fields are synced first:
 * legal form, names, KPP, OGRN and address. The main bank account is then either adjusted or newly
 * created. The card and the account are each written at most once, and each write is guarded by
 * its own flag.
 */
using Connector;
using Connector.Interfaces;
using Microsoft.CSharp.RuntimeBinder;
using System.Runtime.CompilerServices;

namespace OneSConnector
{
    public abstract partial class OneSProviderService: IOneSProvider, IOneSHRMProvider
    {
        /// <summary>
        /// 1. Обновляет данные контрагента
        /// 2. Обновляет банковские реквизиты
        /// </summary>
        /// <param name="contractor">Контрагент</param>
        /// <param name="param">Параметры</param>
        internal static void UpdateContractorIfChanged(IOneSConnection conn, dynamic contractor, CreateContractorParams param, bool skipBank = false)
        {
            // карточка контрагента
            var card = contractor.ПолучитьОбъект();

            // The finally block drops the card reference whether the update finishes or throws.
            try
            {
                // обновить реквизиты контрагента, кроме банка
                // обновляем данные контрагента
                var updated = ApplyLegalForm(conn, card, param.ContractorType);

                // A null parameter means "leave as is". Each real change sets updated, so the card
                // is written once at the end rather than once per field.
                if (param.Name != null && card.Наименование != param.Name)
                {
                    card.Наименование = param.Name;
                    updated = true;
                }

                if(param.FullName != null && card.НаименованиеПолное != param.FullName)
                {
                    card.НаименованиеПолное = param.FullName;
                    updated = true;
                }

                if(param.KPP != null && card.КПП != param.KPP)
                {
                    card.КПП = param.KPP;
                    updated = true;
                }

                if (param.OGRN != null && card.РегистрационныйНомер != param.OGRN)
                {
                    card.РегистрационныйНомер = param.OGRN;
                    updated = true;
                }

                // A blank or whitespace address skips the address logic entirely. Otherwise
                // ContractorLegalAddress decides whether the stored address differs and rewrites
                // it.
                if (!string.IsNullOrWhiteSpace(param.Address))
                {
                    if (ContractorLegalAddress.NeedRewrite(conn, card, param))
                    {
                        ContractorLegalAddress.Write(conn, card, param);
                        updated = true;
                    }
                }

                // обновляем банковские реквизиты
                var bankUpdated = false;
                // Bank data is touched only when skipBank is false and at least one of AccountNo
                // or BankBIK is given. bankUpdated tracks changes to the account separately from
                // changes to the card.
                if (!skipBank && (param.AccountNo != null || param.BankBIK != null))
                {
                    // An empty reference means the contractor has no main account, which leads to
                    // the creation branch below.
                    var bankAccount = OneSExtensions.IsEmptyRef(card.ОсновнойБанковскийСчет) ? null : card.ОсновнойБанковскийСчет.ПолучитьОбъект();

                    if (bankAccount != null)
                    {
                        // банк
                        var bank = OneSExtensions.IsEmptyRef(bankAccount.Банк) ? null : bankAccount.Банк.ПолучитьОбъект();

                        // The bank is replaced when a BIK is given and either no bank is linked or
                        // its Code differs. The new bank is looked up by that BIK.
                        if (param.BankBIK != null && (bank == null || bank.Code != param.BankBIK))
                        {
                            bankUpdated = true;
                            bankAccount.Банк = conn.Connection.Справочники.Банки.НайтиПоКоду(param.BankBIK);
                        }

                        // валюта
                        var currency = OneSExtensions.IsEmptyRef(bankAccount.ВалютаДенежныхСредств) ? null : bankAccount.ВалютаДенежныхСредств.ПолучитьОбъект();

                        if (param.AccountNo != null && bankAccount.НомерСЧета != param.AccountNo)
                        {
                            bankUpdated = true;
                            bankAccount.НомерСчета = param.AccountNo;
                        }

                        // The currency is checked even when param.Currency is null. In that case
                        // "643" is used, so an account with no currency or a different one gets
                        // the default.
                        if (currency == null || currency.Code != (param.Currency ?? "643"))
                        {
                            // не знаю как по русски будет рубль, по этому проще найти код. В таблице Валюты его не меняют, так что можно такой способ.
                            bankUpdated = true;
                            bankAccount.ВалютаДенежныхСредств = conn.Connection.Справочники.Валюты.НайтиПоКоду(param.Currency ?? "643");
                        }

                        // Every account handled here is forced to the "Расчетный" kind.
                        if (bankAccount.ВидСчета != "Расчетный")
                        {
                            bankUpdated = true;
                            bankAccount.ВидСчета = "Расчетный";
                        }
                    }
                    else
                    {
                        // создаем банковский счет
                        bankAccount = conn.Connection.Справочники.БанковскиеСчета.СоздатьЭлемент();
                        // Only one of AccountNo or BankBIK was required to get here, so either may
                        // be null on the new account.
                        bankAccount.НомерСчета = param.AccountNo;

                        // находим банк
                        bankAccount.Банк = conn.Connection.Справочники.Банки.НайтиПоКоду(param.BankBIK);

                        // валюта
                        bankAccount.ВалютаДенежныхСредств = conn.Connection.Справочники.Валюты.НайтиПоКоду(param.Currency ?? "643");

                        bankAccount.ВидСчета = "Расчетный";
                        // The owner is found by the contractor's INN.
                        bankAccount.Владелец = conn.Connection.Справочники.Контрагенты.НайтиПоРеквизиту("ИНН", param.INN);
                        bankAccount.Записать();

                        // The account is re-found by its Код only after Записать. Setting the
                        // reference changes the card, so updated is raised.
                        card.ОсновнойБанковскийСчет = conn.Connection.Справочники.БанковскиеСчета.НайтиПоКоду(bankAccount.Код);
                        updated = true;
                    }

                    // In the creation branch bankUpdated stays false, so the new account is not
                    // written a second time.
                    if (bankUpdated) bankAccount.Записать();
                }

                // The card is written only if some contractor field or its account link changed.
                if (updated) card.Записать();
            }
            finally
            {
                // Clearing the local reference releases this method's hold on the COM object.
                card = null;
            }
        }
    }
}
