/*
 * Gives callers the typed WCF channel to the sync service, either through a plain client or
 * through a duplex client that binds a callback instance to a named endpoint.
 */
using TalraVan.DataContract;
using System.ServiceModel;

namespace TalroRio.Models
{
    public class WcfServiceClient : ClientBase<ISyncService>
    {
        public ISyncService GetChannel()
        {
            return Channel;
        }
    }

    public class WcfServiceDuplexClient : DuplexClientBase<ISyncServiceDuplex>
    {
        public WcfServiceDuplexClient(InstanceContext callbackInstance, string endpointName)
            : base(callbackInstance, endpointName)
        {
        }

        /// <summary>
        /// Returns the duplex channel typed as the plain ISyncService contract, so callers can use
        /// either client the same way.
        /// </summary>
        public ISyncService GetChannel()
        {
            return this.Channel;
        }
    }
}
