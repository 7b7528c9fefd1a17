/*
 * Creates a disposable SAPB1 provider wrapper from the given connection settings.
 */
using TalraVan.DataContract;

namespace ZenleMex.ImportExport
{
    public interface ISAPB1ExporterFactory
    {
        ISAPB1ProviderWrapper CreateSAPB1Provider(SAPB1ConnectionSettings settings);
    }
}
