/*
 * Builds 1C connection strings and opens connections, copies caught exceptions into result
 * objects, and provides lookups over the 1C object model through dynamic calls.
 * OpenConnection(OneSDataFile) chooses a string format by data source type and passes the result
 * to the OpenConnection overload that takes a string. The nomenclature lookups scan the catalog
 * and return the code of the first non-deleted item whose name matches.
 */
using System;
using System.IO;

using Connector;
using Connector.Interfaces;

using System.Runtime.InteropServices;

namespace OneSConnector
{
    public abstract partial class OneSProviderService : IOneSProvider, IOneSHRMProvider
    {
        internal IOneSConnection OpenConnection(OneSDataFile dataFile)
        {
            if (dataFile == null) throw new ArgumentNullException("dataFile");

            string connectionString;
            // A File source uses the database path, and a ClientServer source uses the server and
            // infobase name. Any other type throws before any connection is attempted.
            switch (dataFile.DataFileType)
            {
                case OneSDataFileType.File:
                    connectionString = string.Format("File='{0}';Usr='{1}';Pwd='{2}';", dataFile.DatabaseFile, dataFile.User, dataFile.Password);
                    break;

                case OneSDataFileType.ClientServer:
                    connectionString = string.Format("Srvr='{0}';Ref='{1}';Usr='{2}';Pwd='{3}';", dataFile.DatabaseServer, dataFile.DatabaseName, dataFile.User, dataFile.Password);
                    break;

                default:
                    throw new NotSupportedException("Unsupported DataFileType for 1C connection");
            }

            return OpenConnection(connectionString);
        }

        /// <summary>
        /// The order of checks decides the error class. A OneSException keeps its own error and
        /// retry flag, an SEHException becomes InnerServerError, and a COMException becomes
        /// ServerNotConnected. Only other exceptions get the label appended and the full exception
        /// text stored.
        /// </summary>
        private void CatchOneSException(Exception exception, OneSResultBase result, string label = null)
        {
            if (exception is OneSException oneSException)
            {
                result.Error = oneSException.Error;
                result.ErrorMessage = exception.Message;
                result.DoNotRetry = oneSException.DoNotRetry;
            }
            else if (exception is SEHException)
            {
                result.Error = OneSError.InnerServerError;
                result.ErrorMessage = exception.InnerException?.Message ?? exception.Message;
            }
            else if (exception is COMException)
            {
                result.Error = OneSError.ServerNotConnected;
                result.ErrorMessage = exception.InnerException?.Message ?? exception.Message;
            }
            else
            {
                result.Error = OneSError.UnknownError;
                result.ErrorMessage = exception.Message + (label == null ? "" : " (" + label + ")");
                result.Exception = exception.ToString();
            }
        }

        /// <summary>
        /// Returns the first item that is not null, empty or whitespace. For example, (null, "  ",
        /// "A") gives "A". If no item qualifies, it returns an empty string rather than null.
        /// </summary>
        private static string Coalesce(params string[] items)
        {
            foreach (var item in items)
            {
                if (!string.IsNullOrWhiteSpace(item)) return item;
            }

            return string.Empty;
        }

        /// <summary>
        /// Goes from the enumeration's empty reference to its metadata, finds the value metadata by
        /// name and takes its index. It then fetches the live enumeration value at that index. An
        /// unknown name returns null.
        /// </summary>
        private static dynamic GetEnumerationByName(dynamic enumeration, string name)
        {
            dynamic values = enumeration.ПустаяСсылка().Метаданные().ЗначенияПеречисления;
            dynamic value = values.Найти(name);

            if (value == null)
            {
                return null;
            }

            dynamic index = values.Индекс(value);

            return enumeration.Получить(index);
        }

        /// <summary>
        /// Both a failed lookup and a null code raise the same generic exception, so the original
        /// cause is not passed on.
        /// </summary>
        private static string GetOrgCodeFirstActiveWithChecks(IOneSConnection connection)
        {
            string orgCode;
            try
            {
                orgCode = GetFirstActiveOrgCode(connection);
            }
            catch (Exception)
            {
                throw new Exception("Не удалось получить сведения о текущей организации, возможно, недостаточно прав.");
            }

            if (orgCode == null) throw new Exception("Не удалось получить сведения о текущей организации, возможно, недостаточно прав.");

            return orgCode;
        }

        private static string FindNomenclatureCode(IOneSConnection connection, CreateSaleOfServicesItemParams item)
        {
            // Both names are trimmed and compared ignoring case. A null NomenclatureName matches
            // nothing, so the lookup returns null.
            return FindNomenclatureCode(connection, name => item.NomenclatureName != null && string.Equals(name?.Trim(), item.NomenclatureName.Trim(), StringComparison.InvariantCultureIgnoreCase));
        }

        private static string FindNomenclatureCode(IOneSConnection connection, Func<string, bool> filter)
        {
            // Walks the whole catalog selection one item at a time. Items marked for deletion are
            // skipped, and the first match wins.
            dynamic selection = connection.Connection.Справочники.Номенклатура.Выбрать();

            while (selection.Следующий() == true)
            {
                if (selection.ПометкаУдаления == true) continue;

                dynamic code = selection.Код;
                dynamic name = selection.Наименование;

                if (filter(name)) return code;
            }

            return null;
        }
    }
}
