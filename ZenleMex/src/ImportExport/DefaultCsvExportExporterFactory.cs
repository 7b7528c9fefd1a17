/*
 * Builds CsvBuffWriter instances over a given StreamWriter, either from the stream alone or with a
 * supplied CsvHelper configuration that is passed through unchanged.
 */
using TalraVan.Models.Import;
using System.IO;

namespace ZenleMex.ImportExport
{
    public class DefaultCsvExportExporterFactory : ICsvExportExporterFactory
    {
        public CsvBuffWriter CreateCsvWriter(StreamWriter stream)
        {
            return new CsvBuffWriter(stream);
        }
        public CsvBuffWriter CreateCsvWriter(StreamWriter stream, CsvHelper.Configuration.CsvConfiguration configuration)
        {
            return new CsvBuffWriter(stream, configuration);
        }
    }
}
