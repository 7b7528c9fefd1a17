/*
 * Two factories with identical bodies read the callback held in the static
 * SyncWcfService.RequestCallback property and reset it to null. The property is static, so both
 * factories read and clear the same value. After a clear through either one,
 * GetServiceClientCallback returns null until something assigns the property again.
 */
using TalraVan.DataContract;

namespace ZenleMex.ImportExport
{
    public class DefaultQBExportExporterFactory : IQBExporterFactory
    {
        public ICallbackContract GetServiceClientCallback()
        {
            return SyncWcfService.RequestCallback;
        }

        public void ClearServiceClientCallback()
        {
            SyncWcfService.RequestCallback = null;
        }
    }

    public class DefaultQBImportExporterFactory : IQBExporterFactory
    {
        public ICallbackContract GetServiceClientCallback()
        {
            return SyncWcfService.RequestCallback;
        }

        public void ClearServiceClientCallback()
        {
            SyncWcfService.RequestCallback = null;
        }
    }
}
