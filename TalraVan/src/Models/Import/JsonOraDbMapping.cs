/*
 * Pairs a numeric field id with a table and one of its fields.
 */
namespace TalraVan.Models.Import
{
	public class JsonOraDbMapping
	{
		public int FieldId
		{
			get;
			set;
		}

		public string Table
		{
			get;
			set;
		}

		public string TableField
		{
			get;
			set;
		}
	}
}
