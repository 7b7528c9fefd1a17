/*
 * Hands out a service client callback contract object, and clears it.
 */
namespace ZenleMex.ImportExport
{
	public interface IQBExporterFactory
	{
		TalraVan.DataContract.ICallbackContract GetServiceClientCallback();
		void ClearServiceClientCallback();
	}
}
