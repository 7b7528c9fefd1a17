/*
 * Creates one new element in Справочники.Контрагенты through the late-bound connection, fills it
 * from CreateContractorParams, writes it, and can then attach a bank account. Control runs in a
 * fixed order: create the element, set the parent and the type flags, copy the non-null fields,
 * set the government kind, write the address, then do the first write. The bank account needs the
 * element's Ссылка, so it is created only after that first write, and the element is then written
 * a second time with the account linked. The method returns the element's Код as text.
 */
using System.Collections.Concurrent;
using Microsoft.Win32;
using Connector;
using Connector.Interfaces;

namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {

        /// <summary>
        /// Returns null when Код is null. Passing skipBank as true skips the bank step even when
        /// account data is present.
        /// </summary>
        static string AddContractor(IOneSConnection conn, CreateContractorParams contractor, bool skipBank = false)
        {
            // The element is unsaved until Записать runs, so an exception before the first write
            // leaves nothing stored.
            dynamic objContractor = conn.Connection.Справочники.Контрагенты.СоздатьЭлемент();
            try
            {
                // A null ParentContractorName leaves Родитель at the new element's default.
                if (contractor.ParentContractorName != null)
                {
                    objContractor.Родитель = conn.Connection.Справочники.Контрагенты.НайтиПоНаименованию(contractor.ParentContractorName);
                }
                // A ContractorType not listed here leaves all three flags at their defaults.
                // Company and Government null out ЮридическоеФизическоеЛицо, while the other three
                // types pass the type to ApplyLegalForm instead.
                switch (contractor.ContractorType)
                {
                    case Connector.Interfaces.ContractorType.Company:
                        objContractor.ОбособленноеПодразделение = true;
                        objContractor.ГосударственныйОрган = false;
                        objContractor.ЮридическоеФизическоеЛицо = null;
                        break;
                    case Connector.Interfaces.ContractorType.Government:
                        objContractor.ОбособленноеПодразделение = false;
                        objContractor.ГосударственныйОрган = true;
                        objContractor.ЮридическоеФизическоеЛицо = null;
                        break;
                    case Connector.Interfaces.ContractorType.Person:
                    case Connector.Interfaces.ContractorType.Employee:
                    case Connector.Interfaces.ContractorType.Supplier:
                        objContractor.ОбособленноеПодразделение = false;
                        objContractor.ГосударственныйОрган = false;
                        ApplyLegalForm(conn, objContractor, contractor.ContractorType);
                        break;
                }
                // Each field is copied only when non-null, so null keeps the default, but an empty
                // string is still copied.
                if (contractor.Name != null)
                {
                    objContractor.Наименование = contractor.Name;
                }
                if (contractor.FullName != null)
                {
                    objContractor.НаименованиеПолное = contractor.FullName;
                }
                if (contractor.INN != null)
                {
                    objContractor.ИНН = contractor.INN;
                }
                if (contractor.KPP != null)
                {
                    objContractor.КПП = contractor.KPP;
                }
                if (contractor.OGRN != null)
                {
                    objContractor.РегистрационныйНомер = contractor.OGRN;
                }
                // This runs for every ContractorType, not only Government. A GovernmentType value
                // not listed leaves ВидГосударственногоОргана unset.
                switch (contractor.GovernmentType)
                {
                    case Connector.Interfaces.GovernmentType.Inspection:
                        objContractor.ВидГосударственногоОргана = conn.Connection.Перечисления.ВидыГосударственныхОрганов.НалоговыйОрган;
                        break;
                    case Connector.Interfaces.GovernmentType.Funds:
                        objContractor.ВидГосударственногоОргана = conn.Connection.Перечисления.ВидыГосударственныхОрганов.ОрганФСС;
                        break;
                    case Connector.Interfaces.GovernmentType.Pensions:
                        objContractor.ВидГосударственногоОргана = conn.Connection.Перечисления.ВидыГосударственныхОрганов.ОрганПФР;
                        break;
                    case Connector.Interfaces.GovernmentType.Others:
                        objContractor.ВидГосударственногоОргана = conn.Connection.Перечисления.ВидыГосударственныхОрганов.Прочий;
                        break;
                }
                if (contractor.GovernmentCode != null)
                {
                    objContractor.КодГосударственногоОргана = contractor.GovernmentCode;
                }
                // Unlike the fields above, Address is skipped when it is empty or only whitespace.
                if (!string.IsNullOrWhiteSpace(contractor.Address))
                {
                    ContractorLegalAddress.Write(conn, objContractor, contractor);
                }
                // This first write gives the element the Ссылка that the bank account uses as its
                // owner.
                objContractor.Записать();
                if (!skipBank)
                {
                    // Either value alone is enough to start this step, and the missing one is
                    // passed on as null.
                    if (contractor.AccountNo != null || contractor.BankBIK != null)
                    {
                        dynamic objContractorBankAccount = conn.Connection.Справочники.БанковскиеСчета.СоздатьЭлемент();
                        objContractorBankAccount.НомерСчета = contractor.AccountNo;
                        objContractorBankAccount.Банк = conn.Connection.Справочники.Банки.НайтиПоКоду(contractor.BankBIK);
                        // When Currency is null, the code "643" is looked up instead.
                        objContractorBankAccount.ВалютаДенежныхСредств = conn.Connection.Справочники.Валюты.НайтиПоКоду(contractor.Currency ?? "643");
                        objContractorBankAccount.ВидСчета = "Расчетный";
                        // The owner is the counterparty just written above.
                        objContractorBankAccount.Владелец = objContractor.Ссылка;
                        objContractorBankAccount.Записать();
                        // The main-account field takes the account's catalog reference, and the
                        // counterparty is written a second time because the account could only be
                        // created after the first write.
                        objContractor.ОсновнойБанковскийСчет = objContractorBankAccount.Ссылка;
                        objContractor.Записать();
                    }
                }

                // Код is read only after the final write.
                return objContractor.Код?.ToString();
            }
            finally
            {
                // No exception is caught here, so a failure at any step reaches the caller, while
                // the local reference is cleared on both paths.
                objContractor = null;
            }
        }
    }
}
