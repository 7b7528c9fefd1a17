/*
 * Reads the task ID from the row's TaskId column and fetches that task through the API. It returns
 * the task as a StrategyTask only if the task belongs to the configured form. Otherwise it logs an
 * error and returns an empty StrategyTask for that form. A successful lookup is also kept in
 * _last.
 */
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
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
            // The reference column is the rule's map of type TaskId.
            var referenceField = rule.Map?.FirstOrDefault(m => m.Type == ColumnType.TaskId);
            try
            {
                // Only ApiErrorException is handled below. If the ID is not a number, long.Parse
                // throws, and the exception goes to the caller.
                GetTaskResponse task = await Api.GetTaskAsync(long.Parse(values[referenceField]?.ToString()), true);
                TaskWithNotes taskWithNotes = task.TaskWithNotes;

                // When the form does not match, the method returns an empty task and leaves _last
                // unchanged.
                if (taskWithNotes.FormTemplateId != _formId)
                {
                    await Logger.LogErrorAsync("Task ID " + values[referenceField] + " does not exist in specified form.  Update CSV field " + referenceField?.CsvColumnName);

                    return new StrategyTask(_formId, Array.Empty<FormFieldValue>());
                }
                _last = new StrategyTask(taskWithNotes);
                return _last;

            }
            catch (ApiErrorException e)
            {
                // The message is chosen by looking for a marker in the error text. Any other API
                // error logs the session message. Both paths return the same empty task.
                if (e.error.Contains("невалидный"))
                    await Logger.LogErrorAsync("Task ID " + values[referenceField] + " does not exist.  Update CSV field " + referenceField?.CsvColumnName);
                else
                    await Logger.LogErrorAsync("Session expired! retrying log in and processing task.");

                return new StrategyTask(_formId, Array.Empty<FormFieldValue>());
            }
        }
    }
}
