/*
 * Contract for reading external data through ODBC and OLE DB, plus platform information. For each,
 * it can list driver or provider names, test a connection string, list worksheets, read a
 * worksheet's schema and run a query into a DataTableResult. Only the ODBC read takes a command
 * timeout, in seconds. MergeOleDBData writes a ServerDataTable back and has no ODBC counterpart.
 */
using Connector.Data;

namespace Connector.Interfaces {
	public interface IDataSourceProvider {

		PlatformInfoResult GetPlatformInfo();

		string[] GetOdbcDriverNames();

		DataTableResult ReadOdbcData(string connectionString, string query, int commandTimeoutSeconds);
		CheckConnectionResult CheckOdbcConnection(string connectionString);

		WorksheetsResult ReadOdbcWorksheets(string connectionString);

		SchemaResult ReadOdbcSchema(string connectionString, string worksheetName);
		
		//OleDB 
		string[] GetOleDbProviderNames();
		CheckConnectionResult CheckOleDBConnection(string connectionString);

		DataTableResult ReadOleDBData(string connectionString, string query);

		WorksheetsResult ReadOleDBWorksheets(string connectionString);

		SchemaResult ReadOleDBSchema(string connectionString, string worksheetName);

		MergeDataResult MergeOleDBData(string connectionString, ServerDataTable data);
	}
}
