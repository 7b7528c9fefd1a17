/*
 * Task-returning forms of part of IDataSourceProvider, which it extends so one object offers both.
 * Only the connection checks, data reads, merge and platform info get async forms, and none take a
 * CancellationToken.
 */
using System.Threading.Tasks;
using Connector.Data;

namespace Connector.Interfaces {
	public interface IDataSourceProviderAsync : IDataSourceProvider {
		Task<PlatformInfoResult> GetPlatformInfoAsync();
		Task<CheckConnectionResult> CheckOdbcConnectionAsync(string connectionString);

		Task<DataTableResult> ReadOdbcDataAsync(string connectionString, string query, int commandTimeoutSeconds);
		Task<CheckConnectionResult> CheckOleDBConnectionAsync(string connectionString);
		Task<DataTableResult> ReadOleDBDataAsync(string connectionString, string query);
		Task<MergeDataResult> MergeOleDBDataAsync(string connectionString, ServerDataTable data);
	}
}
