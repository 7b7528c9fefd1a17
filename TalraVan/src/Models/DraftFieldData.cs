/*
 * Text value of one field in one row, keyed by field and row ids.
 */
namespace TalraVan.Models
{
    public class DraftFieldData
    {
        public int FieldId { get; set; }

        public int RowId { get; set; }

        public string Data { get; set; }
    }
}
