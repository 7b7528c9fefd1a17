/*
 * Writes ImportSettings as XML to the given path, replacing the file, and closes the writer even
 * when serialization throws.
 */
using System.IO;
using System.Xml.Serialization;

namespace TalraVan.Models.Import
{
    public static class ImportSettingsExt
    {
        public static void SaveToFile(this ImportSettings obj, string path)
        {
            var serializer = new XmlSerializer(typeof(ImportSettings));
            using (TextWriter writer = new StreamWriter(path))
            {
                serializer.Serialize(writer, obj);
            }
        }
    }
}
