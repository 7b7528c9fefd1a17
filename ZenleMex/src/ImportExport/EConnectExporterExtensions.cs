/*
 * Supplies the exporter with a connector wrapper over a new 64-bit proxy, and with a data provider
 * built from a connection string. The wrapper passes each call, with the caller's connection
 * string unchanged, straight to the proxy's Connector and returns its result. Disposing the
 * wrapper releases that proxy, so all calls must come before Dispose.
 */
using Connector.Client;
using Connector.Interfaces;
using System;

namespace ZenleMex.ImportExport
{
    public class DefaultEConnectExporterFactory : IeConnectExporterFactory
    {
        /// <summary>
        /// Each call makes a new proxy, so every wrapper returned owns its own proxy and must be
        /// disposed separately.
        /// </summary>
        public IGPConnectorWrapper CreateGPConnector()
        {
            // The connector proxy is always created for the 64-bit platform.
            var proxy = ConnectorFactory.CreateProxy<IGPProviderAsync>(PlatformBitness.x64);
            return new GPConnectorWrapper(proxy);
        }

        public IeConnectDataProvider CreateEConnectDataProvider(string connectionString)
        {
            return new EConnectDataProvider(connectionString);
        }
    }

    /// <summary>
    /// Owns the proxy passed in and releases it on Dispose, so callers must dispose the wrapper and
    /// not share the proxy.
    /// </summary>
    public class GPConnectorWrapper : IGPConnectorWrapper, IDisposable
    {
        /// <summary>
        /// Set only in the constructor; every forwarding method and Dispose read it.
        /// </summary>
        ConnectorProxy<IGPProviderAsync> proxy;

        public GPConnectorWrapper(ConnectorProxy<IGPProviderAsync> proxy)
        {
            // A null proxy fails here instead of at the first forwarded call.
            this.proxy = proxy ?? throw new ArgumentNullException(nameof(proxy));
        }

        public GP_ProviderResult CreatePMTransactionEntity(string connectionString, GP_PMTransactionType transaction)
        {
            return proxy.Connector.CreatePMTransactionEntity(connectionString, transaction);
        }

        public GP_NextVoucherResult GetPMNextVoucherNumber(string connectionString)
        {
            return proxy.Connector.GetPMNextVoucherNumber(connectionString);
        }

        public GP_NextReceiptResult GetNextPOPReceiptNumber(string connectionString)
        {
            return proxy.Connector.GetNextPOPReceiptNumber(connectionString);
        }

        public GP_ProviderResult CreateMatchInvoiceTransactionEntity(string connectionString, GP_POPEnterMatchInvoiceType transaction)
        {
            return proxy.Connector.CreateMatchInvoiceTransactionEntity(connectionString, transaction);
        }

        public void Dispose()
        {
            // The proxy is the only resource the wrapper holds.
            proxy.Dispose();
        }
    }
}
