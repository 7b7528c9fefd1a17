/*
 * Registers SAPSharedProviderService as the implementation this connector worker creates whenever
 * an ISAPProvider is needed.
 */
using Connector.Interfaces;
using Connector.Server;

namespace SAPConnector
{
    public class SAPSharedConnectorWorker : ConnectorWorker
    {
        public SAPSharedConnectorWorker()
        {
            RegisterService<ISAPProvider>(w => new SAPSharedProviderService());
        }
    }
}
