using System.ComponentModel;

namespace TalraVan.Odbc
{
	/// <summary>
	/// Each Description is the display name. The members have implicit values, so keep the existing
	/// order if values are stored.
	/// </summary>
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

		[Description("CSV file")]
		CSV
	}
}
