/*
 * Contract for OraDb: test a connection or run a query string with the given settings; only
 * TestConnection has an async form.
 */
using System.Threading.Tasks;
using Connector.Data;

namespace Connector.Interfaces {
	public interface IOraDbProvider {
		ORA_BaseResult TestConnection(OraDbConnectionSettings settings);
		ORA_ProcessQueryResult ProcessQuery(OraDbConnectionSettings settings, string query);
	}

	public interface IOraDbProviderAsync : IOraDbProvider {
		Task<ORA_BaseResult> TestConnectionAsync(OraDbConnectionSettings setting);
	}

}
