/*
 * Subclasses the connector worker and registers a factory that builds OraDbSharedProviderService
 * for IOraDbProvider.
 */
using Connector.Interfaces;
using Connector.Server;

namespace ORADBConnector
{
    public class OraDbSharedConnectorWorker : ConnectorWorker
    {
        public OraDbSharedConnectorWorker()
        {
            RegisterService<IOraDbProvider>(w => new OraDbSharedProviderService());
        }
    }
}
