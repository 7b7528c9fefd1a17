using Connector.Data;

namespace Connector.Interfaces
{
	/// <summary>
	/// outcome shared by the data source results
	/// </summary>
	public abstract class ConnectionResultBase
	{
		public bool IsSuccess { get; set; }

		public string ErrorMessage { get; set; }

		/// <summary>
		/// DBQ of the connection string when the driver cannot open the file (SQLSTATE HY024)
		/// </summary>
		public string FileName { get; set; }
	}

	public class PlatformInfoResult
	{
		public bool Is64BitProcess { get; set; }

		public bool Is64BitOperatingSystem { get; set; }
	}

	public class CheckConnectionResult : ConnectionResultBase
	{
	}

	public class DataTableResult : ConnectionResultBase
	{
		public ServerDataTable Table { get; set; }
	}

	public class WorksheetsResult : ConnectionResultBase
	{
		public string[] Worksheets { get; set; }
	}

	public class SchemaResult : ConnectionResultBase
	{
		public string TableName { get; set; }

		public string[] Columns { get; set; }
	}

	public class MergeDataResult : ConnectionResultBase
	{
		public MergeDataRowResult[] RowResults { get; set; }
	}

	public class MergeDataRowResult
	{
		public MergeOperation Operation { get; set; }

		public string ErrorMessage { get; set; }
	}
}
