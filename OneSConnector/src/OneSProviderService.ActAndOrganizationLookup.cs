/*
 * Looks up 1C data through a dynamic connection: one helper finds a РеализацияТоваровУслуг
 * document by number, the other picks the smallest code among organizations not marked for
 * deletion, and each yields null when nothing matches.
 */
using Connector;
using Connector.Interfaces;
using Connector.Server;
using System;

namespace OneSConnector
{
    public abstract partial class OneSProviderService: IOneSProvider, IOneSHRMProvider
    {
        private static dynamic FindSaleOfServicesDocumentByNumber(IOneSConnection connection, string number)
        {
            if (string.IsNullOrEmpty(number))
            {
                return null;
            }

            try
            {
                // A found document counts only if its trimmed Номер equals the trimmed input, so "
                // 15 " matches a document numbered "15".
                var document = connection.Connection.Документы.РеализацияТоваровУслуг.НайтиПоНомеру(number, DateTime.Now);
                return OneSExtensions.IsEmptyRef(document) || document.Номер == null || document.Номер.ToString().Trim() != number.Trim()
                    ? null
                    : document;
            }
            catch (Exception ex)
            {
                // Lookup failures are logged and reported as not found rather than rethrown.
                EventLogger.WriteError(string.Format("Failed fo find act by number '{0}'.\r\n{1}", number, ex));
                return null;
            }
        }
        private static string GetFirstActiveOrgCode(IOneSConnection connection)
        {
            string result = null;
            dynamic selection = connection?.Connection?.Справочники?.Организации?.Выбрать();
            if (selection == null)
            {
                return null;
            }
            try
            {
                while (selection.Следующий() == true)
                {
                    var code = (string)selection.Код;
                    if (!(bool)selection.ПометкаУдаления)
                    {
                        // While result is null any non-deleted code is taken; afterwards only a
                        // non-blank code that string.Compare ranks lower replaces it, so codes
                        // "003", "001", "002" give "001".
                        if (result == null || !string.IsNullOrWhiteSpace(code) && string.Compare(code, result) < 0)
                        {
                            result = code;
                        }
                    }
                }
            }
            finally
            {
                // Drops the selection reference even if iteration throws.
                selection = null;
            }

            return result;
        }
    }
}
