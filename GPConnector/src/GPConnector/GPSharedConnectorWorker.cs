/*
 * Registers GPSharedProviderService as the IGPProvider implementation when this connector worker
 * is constructed.
 */
using Connector.Interfaces;
using Connector.Server;

namespace GPConnector
{
    public class GPSharedConnectorWorker : ConnectorWorker
    {
        public GPSharedConnectorWorker()
        {
            this.RegisterService<IGPProvider>(w => new GPSharedProviderService());
        }
    }
}
