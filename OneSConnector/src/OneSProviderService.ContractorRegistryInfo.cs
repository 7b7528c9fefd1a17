/*
 * Looks up a contractor by INN through the 1C infobase's state register form and copies its names
 * and legal address into a ContractorInfo. Any failure, including an error description from the
 * lookup, is logged and yields null.
 */
#region Подключаемые пространства имен

using System;
using Connector;
using Connector.Interfaces;
using Connector.Server;

#endregion

namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
        internal static ContractorInfo FindContractorInfoByINN(IOneSConnection connection, string inn)
        {
            try
            {
                // Members are resolved at run time via dynamic against the 1C object model.
                var registerInfo = (dynamic)connection.Connection.КонтрагентыФормы.ДанныеЕдиныхГосРеестровПоИНН(inn, true);
                var error = registerInfo.ОписаниеОшибки;
                // A non-empty error description is thrown so that the catch below logs it.
                if (!string.IsNullOrEmpty(error))
                    throw new Exception(string.Format("Find register finished with error '{0}'", error));

                var contractorInfo = new ContractorInfo();
                contractorInfo.ContractorName = registerInfo.НаименованиеКонтрагента;
                // The contractor's requisites come back as a temporary storage address and are
                // fetched separately here.
                var provider = connection.Connection.ПолучитьИзВременногоХранилища(registerInfo.АдресРеквизитовКонтрагента);
                contractorInfo.FullName = provider.НаименованиеПолное;
                contractorInfo.ShortName = provider.НаименованиеСокращенное;

                var contractorAddress = new ContractorAddress();
                contractorAddress.View = provider.ЮридическийАдрес.Представление;
                contractorAddress.JsonValue = provider.ЮридическийАдрес.КонтактнаяИнформация;

                contractorInfo.Address = contractorAddress;

                // The storage entry is released once its values are copied.
                connection.Connection.УдалитьИзВременногоХранилища(registerInfo.АдресРеквизитовКонтрагента);

                return contractorInfo;
            }
            catch (Exception e)
            {
                EventLogger.WriteError(string.Format("Failed fo find contractor info by inn '{0}'.\r\n{1}", inn, e));
                // Callers must treat null as a failed lookup.
                return null;
            }
        }
    }
}
