using System;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Interfaces;

namespace Connector.ClientProxy
{
	class OraDbProviderProxy : ConnectorClientBaseProxy<IOraDbProvider>, IOraDbProviderAsync
	{
		public OraDbProviderProxy(ConnectorClient client) : base(client)
		{
		}

		public ORA_BaseResult TestConnection(OraDbConnectionSettings settings)
		{
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			return CallService<ORA_BaseResult>(nameof(TestConnection), settings);
		}

		public async Task<ORA_BaseResult> TestConnectionAsync(OraDbConnectionSettings setting)
		{
			if (setting == null)
				throw new ArgumentNullException(nameof(setting));

			return await CallServiceAsync<ORA_BaseResult>(nameof(TestConnection), setting);
		}


		/// <summary>
		/// Queries have only a synchronous form. settings is checked before query, so a call with
		/// both null reports settings.
		/// </summary>
		public ORA_ProcessQueryResult ProcessQuery(OraDbConnectionSettings settings, string query)
		{
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));

			if (query == null)
				throw new ArgumentNullException(nameof(query));

			return CallService<ORA_ProcessQueryResult>(nameof(ProcessQuery), settings, query);
		}
	}
}
