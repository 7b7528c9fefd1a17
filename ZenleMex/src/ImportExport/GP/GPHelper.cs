using System;
using System.Data.SqlClient;
using Connector.Client;
using Connector.Interfaces;
using TalraVan.DataContract;
using static TalraVan.DataContract.TestGPConnectionResultCode;

namespace ZenleMex.ImportExport.GP
{
    /// <summary>
    /// Helps to work with GP connections and also with Connector.GP.dll
    /// </summary>
    public static class GPHelper
    {
        /// <summary>
        /// Always uses Windows integrated authentication. Null server or database becomes an empty
        /// string. Test connections time out after 5 seconds instead of the default.
        /// </summary>
        public static string BuildConnectionString(string server, string database, bool isForTest = false)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server ?? "",
                InitialCatalog = database ?? "",

                IntegratedSecurity = true,
                PersistSecurityInfo = true,
                PacketSize = 4096,
            };

            if (isForTest)
                builder.ConnectTimeout = 5;

            return builder.ToString();
        }

        /// <summary>
        /// Test GP connection
        /// </summary>        
        public static TestGPConnectionResult TestConnection(string server, string database)
        {
            // we can conect to SQL
            var connStr = BuildConnectionString(server, database, true);
            var result = new TestGPConnectionResult();
            try
            {
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    result.Code = Success;
                }

                if (!TestRequest(connStr))
                    result.Code = ResultTypeMismatch;   // something wrong with 32-bit flags of 32-bit command line tool
            }
            catch (SqlException ex)
            {
                // SQL errors of severity class 14 are reported as ConnectionRefused; any other SQL
                // error is reported as DatabaseMismatch.
                result.Code = ex.Class == 14 ? ConnectionRefused : DatabaseMismatch;
                result.Message = ex.Message;
            }
            catch (Exception ex)
            {
                result.Code = Unknown;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// ИМПОРТ: Делаем тестовый запрос в GP по установленному подключению
        /// Проверяем корректность установки специфичных компонентов
        /// На этом моменте мы можем поймать ошибку разбежки в разрядности окружения
        /// Подключение-то работает, а вот SQL сервер в контексте 32-битного процесса получается не запускать
        /// </summary>
        private static bool TestRequest(string connectionString)
        {
            try
            {
                using var proxy = ConnectorFactory.CreateProxy<IGPProviderAsync>(PlatformBitness.X86);
                var result = proxy.Connector.TestConnection(connectionString);
                return result != null && result.ErrorMessage == null;
            }
            catch
            {
                return false;
            }
        }
    }
}
