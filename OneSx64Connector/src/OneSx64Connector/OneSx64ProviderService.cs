/*
 * Creates and opens a OneSx64Connection each time the base provider service asks for a connection.
 */
using Connector.Interfaces;
using OneSConnector;

namespace OneSx64Connector
{
    class OneSx64ProviderService : OneSProviderService
    {
        public OneSx64ProviderService()
        {
        }

        protected override IOneSConnection OpenConnection(string connectionString)
        {
            var connection = new OneSx64Connection();
            try
            {
                connection.Open(connectionString);
            }
            catch
            {
                // If Connect failed, this releases the connector that was already created, and the
                // original exception is then rethrown.
                connection.Dispose();
                throw;
            }
            return connection;
        }
    }
}
