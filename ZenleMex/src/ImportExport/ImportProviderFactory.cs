using TalraVan.Models;
using TalraVan.Models.Import;
using ZenleMex.Api;
using System.Collections.Generic;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Describes a factory for <see cref="IImportProvider"/>.
    /// </summary>
    public class ImportProviderFactory
    {
        /// <summary>
        /// Creates an instance of the <see cref="IImportProvider"/> which depends on particular integration type.
        /// </summary>
        /// <param name="formId">Form ID</param>
        /// <param name="formFields">List of form fields</param>
        /// <param name="settings">Import settings.</param>
        /// <param name="api">communicator</param>
        /// <param name="container">container</param>
        /// <param name="notifyer">инфо о процессе выполнения задачи</param>
        /// <param name="logger">инфо о процессе выполнения задачи</param>
        /// <param name="isRealTime">Is real time</param>
        /// <returns>newly created <see cref="IImportProvider"/> interface</returns>
        public static IImportProvider CreateImportProvider(int formId, List<FieldMetaData> formFields, ImportSettings settings, ApiCommunicator api, SyncItemsContainerV2 container, TaskNotificationProcessor notifyer, ExceptionProcessor logger, bool isRealTime)
        {
            // A null settings or a null IntegrationType matches no case, so it falls through to
            // the DataSourceImportProvider default below.
            switch (settings?.IntegrationType)
            {
                //если отцепилась какая-то библиотека на Import - нельзя использовать все провайдеры в списке, 
                //т.к. среда сразу подгружает и те библиотеки, которые для них нужны
                //поэтому здесь тоже используем только нужный провайдер
                case IntegrationType.SageIntacctWeb:
                // These types deliberately break out of the switch, so they share the generic
                // DataSourceImportProvider with every unlisted type.
                case IntegrationType.Text:
                case IntegrationType.LightwayTextParser:
                case IntegrationType.CSV:
                case IntegrationType.PaycomNew:
                case IntegrationType.ZenefitsNew:
                case IntegrationType.BambooHrNew:
                    break;

                // Each provider is constructed only in its own case, so the assemblies it depends
                // on are loaded only when that integration type is actually used.
                case IntegrationType.GreatPlainsPO:
                    return new GPPOMatchingProvider(formId, formFields, settings, api, container, logger);

                case IntegrationType.SAPPO:
                    return new SAPPOMatchingProvider(formId, formFields, settings, api, container, logger, new DefaultSAPExporterFactory());
                case IntegrationType.SAPGR:
                    return new SAPGRMatchingProvider(formId, formFields, settings, api, container, logger, new DefaultSAPExporterFactory());

                case IntegrationType.QB_PO_Import:
                    return new QBPOImportProvider(formId, formFields, settings, api, container, logger, new DefaultQBImportExporterFactory());

                case IntegrationType.QB_Estimate_Import:
                    return new QBEstimateImportProvider(formId, formFields, settings, api, container, logger, new DefaultQBImportExporterFactory());

                case IntegrationType.SAPB1PO:
                    return new SAPB1PurchaseOrderImportProvider(formId, formFields, settings, api, container, logger, new DefaultSAPB1ExporterFactory());
                case IntegrationType.SAPB1_GRMatching:
                    return new SAPB1GRMatchingProvider(formId, formFields, settings, api, container, logger, new DefaultSAPB1ExporterFactory());
                case IntegrationType.OracleDbInvoiceLookup:
                    // Only the Oracle lookup and the Dorveren GR matching providers receive
                    // isRealTime; the other providers here are never told about it.
                    return new OraDbLookupProvider(formId, formFields, settings, api, container, logger, isRealTime);
                case IntegrationType.InfoPOImport:
                    return new InfVPurchaseOrderImportProvider(formId, formFields, settings, api, container, logger);
                case IntegrationType.InfoGRMatching:
                    return new InfVGRMatchingProvider(formId, formFields, settings, api, container, logger, isRealTime);

                case IntegrationType.MySQLInvoiceLookup:
                    // The MySQL and PostgreSQL providers receive the task notifier, like the
                    // default provider; the other specific providers do not.
                    return new MySQLImportProvider(formId, formFields, settings, api, container, notifyer, logger);
                case IntegrationType.POSTGRESQLInvoiceLookup:
                    return new PostgreSQLImportProvider(formId, formFields, settings, api, container, notifyer, logger);
            }
            return new DataSourceImportProvider(formId, formFields, settings, api, container, notifyer, logger);
        }


        /// <summary>
        /// Handles a result that arrives asynchronously for the QB import types. Any other
        /// integration type is ignored without error.
        /// </summary>
        public static void ProcessAsyncResult(IntegrationType integrationType, ApiCommunicator api, SyncItemsContainerV2 container, object importResult, int logFormHash)
        {
            switch (integrationType)
            {
                case IntegrationType.QB_PO_Import:
                    // importResult must be a QBPOImportResult here, otherwise the cast throws
                    // InvalidCastException. Wait() blocks the calling thread and wraps any failure
                    // in an AggregateException.
                    QBPOImportProvider.ProcessResultAsync(api, container, (QBPOImportResult)importResult, logFormHash).Wait();
                    break;

                case IntegrationType.QB_Estimate_Import:
                    QBEstimateImportProvider.ProcessResultAsync(api, container, (QBEstimateImportResult)importResult, logFormHash).Wait();
                    break;
            }
        }

    }
}
