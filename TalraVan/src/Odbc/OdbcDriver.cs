/*
 * Names the data source drivers a catalog can use and gives each a display text through
 * DescriptionAttribute. Excel is 0 and each following member counts up by one, because none has an
 * initializer. Every alias after CSV reuses its target's number.
 */
using System.ComponentModel;

namespace TalraVan.Odbc
{
	public enum OdbcDriver
	{
		[Description("Microsoft Excel files (*.xls, *.xlsx)")]
		Excel,

		[Description("Microsoft SQL Server")]
		Sql,

		[Description("Web Service")]
		Custom,

		[Description("Microsoft Dynamics GP")]
		GP,

		[Description("QuickBooks")]
		QuickBooks,

		[Description("MySQL Server")]
		MySql,

		[Description("SAP")]
		SAP,

		[Description("Universal ODBC")]
		UniversalOdbc,

		[Description("Universal OleDb")]
		UniversalOleDb,

		[Description("PostgreSQL")]
		PostgreSQL,

		[Description("1C")]
		OneS,

		[Description("SAP Business One")]
		SAPB1,

		[Description("Oracle SQL Server")]
		OracleSql,

		[Description("DorraRio API")]
		DorraRio,

		[Description("Microsoft Dynamics SL")]
		SL,

		[Description("Dorveren VISUAL")]
		InfV,

		/// <summary>
		/// CSV is the last driver with its own number, 16 counting from Excel at 0.
		/// </summary>
		[Description("CSV file")]
		CSV,
		// Other names callers use for the same values; each carries its target's description, since
		// ToString of a shared value may give any of its names.
		[Description("CSV file")]
		Csv = CSV,
		[Description("CSV file")]
		CsvFile = CSV,
		[Description("CSV file")]
		ExportToCsv = CSV,
		[Description("Dorveren VISUAL")]
		DorverenV = InfV,
		[Description("Microsoft Dynamics SL")]
		DynSL = SL,
		[Description("MySQL Server")]
		MySQLODBC = MySql,
		[Description("MySQL Server")]
		MySeries = MySql,
		[Description("Universal ODBC")]
		Odbc = UniversalOdbc,
		[Description("Universal OleDb")]
		OleDb = UniversalOleDb,
		[Description("Oracle SQL Server")]
		Oracle = OracleSql,
		[Description("Oracle SQL Server")]
		OraDB = OracleSql,
		[Description("PostgreSQL")]
		PostgreSQLODBC = PostgreSQL,
		[Description("Web Service")]
		CData = Custom,
		[Description("Microsoft Excel files (*.xls, *.xlsx)")]
		ExcelDriver = Excel,
		[Description("QuickBooks")]
		QODBC = QuickBooks,
		[Description("QuickBooks")]
		LorlerexODBC = QuickBooks,
		/// <summary>
		/// A member with no initializer takes the previous member's value plus one. A new driver
		/// placed after Undefined, which equals Excel at 0, would therefore get 1 and share its
		/// value with Sql.
		/// </summary>
		[Description("1C")]
		OneSV8NativeQuery = OneS,
		// A catalog whose driver was never set reads as the first value.
		[Description("Microsoft Excel files (*.xls, *.xlsx)")]
		Undefined = Excel,
	}
}
