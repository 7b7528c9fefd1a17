/*
 * Plain settings for a server-and-database source with an ImportOpenPOLinesOnly flag, plus a
 * mapping from a field id to a table column.
 */
namespace TalraVan.Models.Import
{
	public class JsonGPSettings
	{
		public string Server { get; set; }

		public string Database { get; set; }

		public bool ImportOpenPOLinesOnly { get; set; }
	}

	public class JsonGPMapping
	{
		public int FieldId { get; set; }

		public string Table { get; set; }

		public string TableField { get; set; }
	}
}
