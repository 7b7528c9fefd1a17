/*
 * Public ConnectorWorker subclass; its empty constructor only runs the parameterless base
 * constructor.
 */
using Connector.Server;

namespace OneSConnector
{
    public class OneSConnectorWorker : ConnectorWorker
    {
        public OneSConnectorWorker()
        {
        }
         
    }
}
