/*
 * API response wrapping an uploaded file descriptor that holds only its string id.
 */
using TalraVan.Models;


namespace ZenleMex.Api.Requests
{
    public class UploadFileResponse : ApiResponseBase
    {
        public UploadedFile UploadedFile { get; set; }
    }

    public class UploadedFile
    {
        public string UploadedFileId { get; set; }
    }
}
