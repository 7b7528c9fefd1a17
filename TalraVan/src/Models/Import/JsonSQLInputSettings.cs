/*
 * Plain settings classes for database and other import sources, filled from JSON; they hold values
 * only, with no checks between them. The MySQL and PostgreSQL settings share their connection,
 * table source and mapping properties through JsonFormImportSettings.
 */
using Connector.Client;
using TalraVan.DataContract;

namespace TalraVan.Models.Import
{
	public class JsonSqlDbMapping
	{
		public int FieldId { get; set; }

		public string Table { get; set; }

		public string TableField { get; set; }
	}
	public class JsonOraDbSettings
	{
		public string DataSource { get; set; }
		
		public string UserLogin { get; set; }
		
		public string UserPassword { get; set; }
		
		/// <summary>
		/// Nullable, so an omitted bitness stays null rather than taking the enum's zero value.
		/// </summary>
		public PlatformBitness? PratformBitness { get; set; }
		
		public JsonOraDbQuerySettings FormFieldsQuerySettings { get; set; }
		
		public JsonOraDbQuerySettings TableFieldsQuerySettings { get; set; }

		public JsonSqlDbMapping[] FieldMapping { get; set; }
	}

	/// <summary>
	/// Adds only DriverName to the inherited properties; the PostgreSQL settings below add nothing
	/// at all.
	/// </summary>
	public class JsonMySQLDbSettings : JsonFormImportSettings
	{
		public string DriverName { get; set; }

	}

	public class JsonPostgreSQLDbSettings : JsonFormImportSettings
	{}

	public class JsonFormImportSettings
    {
		public string ServerName { get; set; }

		public string DatabaseName { get; set; }

		public string UserLogin { get; set; }

		public string UserPassword { get; set; }

		public PlatformBitness? PratformBitness { get; set; }

		public JsonTableSourceSettings TableSource { get; set; }

		public JsonSqlDbMapping[] FieldMapping { get; set; }
		
		/// <summary>
		/// Not nullable, so an omitted value leaves TaskAction's zero value.
		/// </summary>
		public TaskAction UnmatchedTaskAction { get; set;}
	}

	public class JsonDorraRioSettings
	{
		public string ServerUrl { get; set; }

		public string APIKey { get; set; }

		public string ClientID { get; set; }
	}

	public class JsonOraDbQuerySettings
	{
		public string SqlQuery { get; set; }
		
		public string[] ColumnNames { get; set; }
		
		public string NoResultRowsError { get; set; }
		
		public string MultipleResultRowsError { get; set; }

	}

	public class JsonWaitForDataSettings
	{
		/// <summary>
		/// Nullable, so an omitted period reads as null rather than 0.
		/// </summary>
		public int? PeriodToWaitForDataToBeImported { get; set; }
		public WaitForDataTimeoutAction WaitForDataTimeoutAction { get; set; }
	}

	public class JsonTableSourceSettings
	{
		/// <summary>
		/// Type, SqlTableName, QueryText and ColumnNames are separate values; nothing in this class
		/// ties them together or checks that they agree.
		/// </summary>
		public DataSourceObjectType Type { get; set; }

		public string Name { get; set; }

		public string SqlTableName { get; set; }

		public string QueryText { get; set; }

		public string[] ColumnNames { get; set; }
	}

	public class JsonOneSXMLDocumentSettings
	{
		public OneSXMLDocumentMode ExportType { get; set; }

		public int? FormFieldId { get; set; }

		public int? FormFieldEnabledId { get; set; }
	}
}
