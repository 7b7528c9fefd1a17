/*
 * Pairs a form id with a sync id string.
 */
namespace TalraVan.Models
{
	public class SyncImportExportInfo
	{
		public int FormId { get; set; }

		public string SyncId { get; set; }
	}
}
