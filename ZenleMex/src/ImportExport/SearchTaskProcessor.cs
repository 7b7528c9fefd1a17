/*
 * Chooses the search strategy for an import from the settings flags, checked in a fixed priority
 * order in which the first true flag wins.
 */
using System.Collections.Generic;
using TalraVan.Models;
using TalraVan.Models.Import;
using ZenleMex.Api;

namespace ZenleMex.ImportExport
{
    internal static class SearchTaskProcessor
    {
        public static SearchStrategy CreateSearchTaskProcessor(
            IApiCommunicator api,
            ExceptionProcessor logger,
            int formId,
            ImportSettings settings,
            List<FieldMetaData> form,
            Dictionary<FormFieldIdentity, CatalogItem[]> catalogs)
        {
            // Priority matters when several flags are set. For example, UseSearchTask and
            // SyncExistingTasks both true give a SearchTaskStrategy, and JustImport overrides
            // every other flag.
            if (settings.JustImport)
                return new JustImportStrategy(api, logger, formId, settings, form, catalogs);
            if (settings.UseTaskIdSearch)
                return new TaskIdStrategy(api, logger, formId, settings, form, catalogs);
            if (settings.UseSearchTask)
                return new SearchTaskStrategy(api, logger, formId, settings, form, catalogs);
            if (settings.SyncExistingTasks)
                return new RegisterStrategy(api, logger, formId, settings, form, catalogs);
            if (settings.JustImportWithTables)
                return new BaseRegisterStrategy(api, logger, formId, settings, form, catalogs);

            // default mode
            return new JustImportStrategy(api, logger, formId, settings, form, catalogs);
        }
    }
}
