using System;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Data;
using Connector.Interfaces;

namespace Connector.ClientProxy
{
	public class DataSourceProviderProxy : ConnectorClientBaseProxy<IDataSourceProvider>, IDataSourceProviderAsync
	{
		public DataSourceProviderProxy(ConnectorClient client) : base(client)
		{
		}


		public PlatformInfoResult GetPlatformInfo()
		{
			// nameof yields the literal "GetPlatformInfo", so renaming this method changes the
			// name sent through CallService.
			return CallService<PlatformInfoResult>(nameof(GetPlatformInfo));
		}

		public async Task<PlatformInfoResult> GetPlatformInfoAsync()
		{
			// Sends "GetPlatformInfo", not "GetPlatformInfoAsync", so the sync and async calls
			// name the same operation.
			return await CallServiceAsync<PlatformInfoResult>(nameof(GetPlatformInfo));
		}

		public string[] GetOdbcDriverNames()
		{
			return CallService<string[]>(nameof(GetOdbcDriverNames));
		}

		public string[] GetOleDbProviderNames()
		{
			return CallService<string[]>(nameof(GetOleDbProviderNames));
		}


		public CheckConnectionResult CheckOdbcConnection(string connectionString)
		{
			// Only null is rejected. An empty connection string is forwarded unchanged.
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			return CallService<CheckConnectionResult>(nameof(CheckOdbcConnection), connectionString);
		}

		/// <summary>
		/// Because the method is async, the ArgumentNullException below is not thrown at call time.
		/// It is stored in the returned task and surfaces when that task is awaited.
		/// </summary>
		public async Task<CheckConnectionResult> CheckOdbcConnectionAsync(string connectionString)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			return await CallServiceAsync<CheckConnectionResult>(nameof(CheckOdbcConnection), connectionString);
		}

		/// <summary>
		/// commandTimeoutSeconds is forwarded as given, with no range check, as the third value
		/// after the connection string and query.
		/// </summary>
		public DataTableResult ReadOdbcData(string connectionString, string query, int commandTimeoutSeconds)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			if (query == null)
				throw new ArgumentNullException(nameof(query));

			return CallService<DataTableResult>(nameof(ReadOdbcData), connectionString, query, commandTimeoutSeconds);
		}

		public async Task<DataTableResult> ReadOdbcDataAsync(string connectionString, string query, int commandTimeoutSeconds)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			if (query == null)
				throw new ArgumentNullException(nameof(query));

			return await CallServiceAsync<DataTableResult>(nameof(ReadOdbcData), connectionString, query, commandTimeoutSeconds);
		}

		public WorksheetsResult ReadOdbcWorksheets(string connectionString)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			return CallService<WorksheetsResult>(nameof(ReadOdbcWorksheets), connectionString);
		}

		/// <summary>
		/// worksheetName must be non-null, but an empty name still goes through. There is no async
		/// form of this read.
		/// </summary>
		public SchemaResult ReadOdbcSchema(string connectionString, string worksheetName)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			if (worksheetName == null)
				throw new ArgumentNullException(nameof(worksheetName));

			return CallService<SchemaResult>(nameof(ReadOdbcSchema), connectionString, worksheetName);
		}


		public CheckConnectionResult CheckOleDBConnection(string connectionString)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			return CallService<CheckConnectionResult>(nameof(CheckOleDBConnection), connectionString);
		}

		public async Task<CheckConnectionResult> CheckOleDBConnectionAsync(string connectionString)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			return await CallServiceAsync<CheckConnectionResult>(nameof(CheckOleDBConnection), connectionString);
		}

		/// <summary>
		/// Has the same shape as ReadOdbcData but takes no command timeout, so only two values are
		/// forwarded.
		/// </summary>
		public DataTableResult ReadOleDBData(string connectionString, string query)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			if (query == null)
				throw new ArgumentNullException(nameof(query));

			return CallService<DataTableResult>(nameof(ReadOleDBData), connectionString, query);
		}

		public async Task<DataTableResult> ReadOleDBDataAsync(string connectionString, string query)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			if (query == null)
				throw new ArgumentNullException(nameof(query));

			return await CallServiceAsync<DataTableResult>(nameof(ReadOleDBData), connectionString, query);
		}

		public WorksheetsResult ReadOleDBWorksheets(string connectionString)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			return CallService<WorksheetsResult>(nameof(ReadOleDBWorksheets), connectionString);
		}

		public SchemaResult ReadOleDBSchema(string connectionString, string worksheetName)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			if (worksheetName == null)
				throw new ArgumentNullException(nameof(worksheetName));

			return CallService<SchemaResult>(nameof(ReadOleDBSchema), connectionString, worksheetName);
		}

		/// <summary>
		/// The whole ServerDataTable is forwarded together with the connection string. This method
		/// checks only for null and does nothing to the rows.
		/// </summary>
		public MergeDataResult MergeOleDBData(string connectionString, ServerDataTable data)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			if (data == null)
				throw new ArgumentNullException(nameof(data));

			return CallService<MergeDataResult>(nameof(MergeOleDBData), connectionString, data);
		}

		/// <summary>
		/// Both null checks run before the await. A null here still reaches the caller only through
		/// the returned task.
		/// </summary>
		public async Task<MergeDataResult> MergeOleDBDataAsync(string connectionString, ServerDataTable data)
		{
			if (connectionString == null)
				throw new ArgumentNullException(nameof(connectionString));

			if (data == null)
				throw new ArgumentNullException(nameof(data));

			return await CallServiceAsync<MergeDataResult>(nameof(MergeOleDBData), connectionString, data);
		}
	}
}
