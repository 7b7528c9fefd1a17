/*
 * Registers SAPB1SharedProviderService as the ISAPB1Provider implementation when this worker is
 * constructed.
 */
using Connector.Interfaces;
using Connector.Server;

namespace SAPB1Connector
{
    public class SAPB1SharedConnectorWorker : ConnectorWorker
    {
        public SAPB1SharedConnectorWorker() : base()
        {
            RegisterService<ISAPB1Provider>(w => new SAPB1SharedProviderService());
        }
    }
}
