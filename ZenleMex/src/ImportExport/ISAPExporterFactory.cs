/*
 * Creates a disposable SAP provider wrapper from SAP connection settings.
 */
using TalraVan.DataContract;

namespace ZenleMex.ImportExport
{
	public interface ISAPExporterFactory
	{
		ISAPProviderWrapper CreateSAPProvider(SAPConnectionSettings settings);
	}
}
