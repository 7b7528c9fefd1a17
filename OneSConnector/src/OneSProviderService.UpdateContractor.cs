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
        /// <param name="cont">Контрагент</param>
        /// <param name="param">Параметры</param>
        internal static void UpdateContractorIfChanged(IOneSConnection conn, dynamic cont, CreateContractorParams param, bool skipBank = false)
        {
            // карточка контрагента
            var ct = cont.ПолучитьОбъект();

            try
            {
                // обновить реквизиты контрагента, кроме банка
                // обновляем данные контрагента
                var updated = ApplyLegalForm(conn, ct, param.ContractorType);

                // Each field is overwritten only when the incoming value is non-null and differs,
                // so null means keep the current value.
                if (param.Name != null && ct.Наименование != param.Name)
                {
                    ct.Наименование = param.Name;
                    updated = true;
                }

                if(param.FullName != null && ct.НаименованиеПолное != param.FullName)
                {
                    ct.НаименованиеПолное = param.FullName;
                    updated = true;
                }

                if(param.KPP != null && ct.КПП != param.KPP)
                {
                    ct.КПП = param.KPP;
                    updated = true;
                }

                if (param.OGRN != null && ct.РегистрационныйНомер != param.OGRN)
                {
                    ct.РегистрационныйНомер = param.OGRN;
                    updated = true;
                }

                // A blank or whitespace address never clears the stored legal address.
                if (!string.IsNullOrWhiteSpace(param.Address))
                {
                    if (ContractorLegalAddress.NeedRewrite(conn, ct, param))
                    {
                        ContractorLegalAddress.Write(conn, ct, param);
                        updated = true;
                    }
                }

                // обновляем банковские реквизиты
                var bankUpdated = false;
                // Bank details are touched only when an account number or BIK is supplied; with
                // skipBank set they are left as they are.
                if (!skipBank && (param.AccountNo != null || param.BankBIK != null))
                {
                    // An empty main-account reference leads to creating a new account instead of
                    // editing one.
                    var bcount = OneSExtensions.IsEmptyRef(ct.ОсновнойБанковскийСчет) ? null : ct.ОсновнойБанковскийСчет.ПолучитьОбъект();

                    if (bcount != null)
                    {
                        // банк
                        var bank = OneSExtensions.IsEmptyRef(bcount.Банк) ? null : bcount.Банк.ПолучитьОбъект();

                        // A missing bank counts as a change, so an empty bank reference is
                        // replaced by the one found by BIK.
                        if (param.BankBIK != null && (bank == null || bank.Code != param.BankBIK))
                        {
                            bankUpdated = true;
                            bcount.Банк = conn.Connection.Справочники.Банки.НайтиПоКоду(param.BankBIK);
                        }

                        // валюта
                        var rub = OneSExtensions.IsEmptyRef(bcount.ВалютаДенежныхСредств) ? null : bcount.ВалютаДенежныхСредств.ПолучитьОбъект();

                        if (param.AccountNo != null && bcount.НомерСЧета != param.AccountNo)
                        {
                            bankUpdated = true;
                            bcount.НомерСчета = param.AccountNo;
                        }

                        // When no currency is given, code 643 is the default, both for comparison
                        // and for lookup.
                        if (rub == null || rub.Code != (param.Currency ?? "643"))
                        {
                            // не знаю как по русски будет рубль, по этому проще найти код. В таблице Валюты его не меняют, так что можно такой способ.
                            bankUpdated = true;
                            bcount.ВалютаДенежныхСредств = conn.Connection.Справочники.Валюты.НайтиПоКоду(param.Currency ?? "643");
                        }

                        if (bcount.ВидСчета != "Расчетный")
                        {
                            bankUpdated = true;
                            bcount.ВидСчета = "Расчетный";
                        }
                    }
                    else
                    {
                        // создаем банковский счет
                        bcount = conn.Connection.Справочники.БанковскиеСчета.СоздатьЭлемент();
                        bcount.НомерСчета = param.AccountNo;

                        // находим банк
                        bcount.Банк = conn.Connection.Справочники.Банки.НайтиПоКоду(param.BankBIK);

                        // валюта
                        bcount.ВалютаДенежныхСредств = conn.Connection.Справочники.Валюты.НайтиПоКоду(param.Currency ?? "643");

                        bcount.ВидСчета = "Расчетный";
                        // The owner is looked up by INN rather than taken from the card being
                        // edited.
                        bcount.Владелец = conn.Connection.Справочники.Контрагенты.НайтиПоРеквизиту("ИНН", param.INN);
                        bcount.Записать();

                        // The new account is fetched back by its code after Записать so the card
                        // links a reference to the stored element, not to the object being built.
                        ct.ОсновнойБанковскийСчет = conn.Connection.Справочники.БанковскиеСчета.НайтиПоКоду(bcount.Код);
                        updated = true;
                    }

                    // Existing accounts are written only when a field differed; a newly created
                    // one is already written above and leaves bankUpdated false.
                    if (bankUpdated) bcount.Записать();
                }

                // The card is written once, only if something changed, so an unchanged
                // counterparty is not rewritten; the new-account branch also sets the flag because
                // it relinks the main account.
                if (updated) ct.Записать();
            }
            finally
            {
                // The object reference is dropped even when a write throws.
                ct = null;
            }
        }
    }
}
