/*
 * Pairs a file name with its raw byte content in public fields.
 */
namespace ZenleMex.Api
{
    public class FileReport
    {
        public string FileName;
        public byte[] Data;
    }
}
