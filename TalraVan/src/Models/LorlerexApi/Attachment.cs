/*
 * Holds the metadata of one file attachment: its id, name, size, download URL, an optional
 * existing id and a hash string.
 */
namespace TalraVan.Models.LorlerexApi
{
    public class Attachment
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int Size { get; set; }

        public string DownloadUrl { get; set; }

        public int? ExistingId { get; set; }

        public string MD5Hash { get; set; }
    }
}
