/*
 * Two version-specific proxies that add nothing to SAPB1ProviderProxy and differ only in the async
 * interface each declares.
 */
using Connector.Client;
using Connector.Interfaces;

namespace Connector.ClientProxy
{
	public class SAPB1v9ProviderProxy : SAPB1ProviderProxy, ISAPB1v9ProviderAsync
	{
		public SAPB1v9ProviderProxy(ConnectorClient client) : base(client)
		{
		}		
	}

	public class SAPB1v10ProviderProxy : SAPB1ProviderProxy, ISAPB1v10ProviderAsync
	{
		public SAPB1v10ProviderProxy(ConnectorClient client) : base(client)
		{
		}


	}
}
