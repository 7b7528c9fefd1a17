using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.PyrusApi;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using ZenleMex.Import;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Finds an existing task by the numeric task ID held in the rule's reference column.
    /// </summary>
    class TaskIdStrategy : SearchStrategy
    {
        readonly int _formId;
        StrategyTask _last;

        public TaskIdStrategy(IApiCommunicator api, ExceptionProcessor logger, int formId, ImportSettings settings, List<FieldMetaData> form, Dictionary<FormFieldIdentity, CatalogItem[]> catalogs) : base(api, logger, settings, form, catalogs)
        {
            _formId = formId;
            _settings = settings;
        }

        public async override Task<StrategyTask> FindTaskAsync(ImportRule rule, CsvRowValues values)
        {
            try
            {
                // Only ApiErrorException is caught below. A reference value that is not a valid
                // long throws out of this method.
                GetTaskReponse task = await _api.GetTaskAsync(long.Parse(values[rule.ReferenceField]), true);
                TaskWithNotes t = task.task;

                // A task from another form is not updated; the row falls back to a new entry.
                if (t.form_id != _formId)
                {
                    await _logger.ProcessWarningAsyncDot("Task ID " + values[rule.ReferenceField] + " does not exist in specified form.  Update CSV field " + rule.ReferenceField);

                    return new StrategyTask(_newEntryType);
                }
                // _last is set only on a successful match.
                _last = new StrategyTask(t);
                return _last;

            }
            catch (ApiErrorException e)
            {
                // Only an error text containing this substring is reported as a missing task.
                // Every other API error logs the session message.
                if (e.error.Contains("невалидный"))
                    await _logger.ProcessWarningAsyncDot("Task ID " + values[rule.ReferenceField] + " does not exist.  Update CSV field " + rule.ReferenceField);
                else
                    await _logger.ProcessWarningAsyncDot("Session expired! retrying log in and processing task.");

                return new StrategyTask(_newEntryType);
            }
        }
    }
}
