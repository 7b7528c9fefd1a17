/*
 * Gives the base provider service its connections as OneSx86Connection objects. If Open throws,
 * the partly opened connection is disposed, freeing any connector it created, and the exception is
 * rethrown unchanged.
 */
using Connector.Interfaces;
using OneSConnector;

namespace OneSx86Connector
{    
    class OneSx86ProviderService : OneSProviderService
    {
        protected override IOneSConnection OpenConnection(string connectionString)
        {
            var connection = new OneSx86Connection();
            try
            {
                connection.Open(connectionString);
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }
    }
}
