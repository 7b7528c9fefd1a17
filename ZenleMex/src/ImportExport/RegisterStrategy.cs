/*
 * Loads the existing tasks that the base register strategy matches rows against. It makes one
 * filtered register request for the form, wraps each result as a StrategyTask in the inherited
 * task list, and logs how many were loaded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Resources;
using ZenleMex.Api;

namespace ZenleMex.ImportExport
{
    internal class RegisterStrategy : BaseRegisterStrategy
    {
        public RegisterStrategy(
            IApiCommunicator api,
            ExceptionProcessor logger,
            int formId,
            ImportSettings settings,
            List<FieldMetaData> form,
            Dictionary<FormFieldIdentity, CatalogItem[]> catalogs) : base(api, logger, formId, settings, form, catalogs)
        {
        }

        public override async Task LoadTasks()
        {
            // The filter is built from the import settings and the form fields, so only tasks that
            // pass it are loaded.
            var registerTasks = await Api.GetFilteredRegisterV4Async(
                    _formId, RegisterHelper.CreateFormFilter(_settings, _form), null, null);
            _taskList = registerTasks.Select(m => new StrategyTask(m)).ToList();

            Logger.Log(string.Format(SyncText.ImportTasksLoaded, _taskList.Count));
        }
    }
}
