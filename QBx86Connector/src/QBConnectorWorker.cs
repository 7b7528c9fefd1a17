/*
 * Connector worker that registers the IQBProvider service as a QBProviderService bound to this
 * worker, and disposes the current QBProcessor, if any, before the application closes.
 */
using Connector.Interfaces;
using Connector.Server;
using QBx86Connector;

namespace QBx86Connector
{
    internal class QBConnectorWorker : ConnectorWorker
    {
        public QBProcessor CurrentProcessor { get; set; }

        public QBConnectorWorker()
        {
            RegisterService<IQBProvider>(w => new QBProviderService(this));
        }

        protected override void BeforeApplicationClosing()
        {
            CurrentProcessor?.Dispose();
            base.BeforeApplicationClosing();
        }
    }
}
