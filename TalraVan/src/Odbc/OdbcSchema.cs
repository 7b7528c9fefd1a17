/*
 * Holds a table name and the names of its columns.
 */
namespace TalraVan.Odbc
{
	public class OdbcSchema
	{
		public string TableName { get; set; }
		public string[] Columns { get; set; }
	}
}
