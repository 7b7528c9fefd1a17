/*
 * Finds the existing form task for each CSV row and, when none fits, makes a placeholder with a
 * negative id that BrariTiaChangesProcessor later replaces through CreateTaskInsteadOfDummy. The
 * constructor loads every task of the form with only the CheckedFields values and indexes them by
 * primary key text. FindTask tries the last match, then the key index, then scans real tasks and,
 * if none matched, placeholders, storing its result in lastFoundTask. Each task list has its own
 * lock object.
 */
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using System.Collections.Generic;
using System.Linq;

namespace ZenleMex.ImportExport
{
    class BrariTiaSearchStrategy : SearchStrategy
    {
        readonly object _taskListSyncObject = new object();
        readonly object _dummyTaskListSyncObject = new object();
        readonly int _formId;
        readonly ImportSettings _settings;
        readonly List<StrategyTask> _taskList;
        readonly List<StrategyTask> _dummyTaskList;
        /// <summary>
        /// Filled only in the constructor, so tasks created during the import are found by the scan
        /// instead.
        /// </summary>
        readonly Dictionary<string, StrategyTask> _hashTaskList;

        /// <summary>
        /// Consecutive rows for the same task match here first and skip the index and scans.
        /// </summary>
        StrategyTask lastFoundTask = null;
        /// <summary>
        /// Decremented before use, so placeholders get ids -1, -2 and so on; the negative id is how
        /// FilterChanges and UpdateTask tell them from server tasks.
        /// </summary>
        int dummyTaskIdSequence;

        public BrariTiaSearchStrategy(ApiCommunicator api, ExceptionProcessor logger,
            int formId, ImportSettings settings, List<FieldMetaData> form, Dictionary<FormFieldIdentity, CatalogItem[]> catalogs)
            : base(api, logger, settings, form, catalogs)
        {
            _formId = formId;
            _settings = settings;

            // The fetch goes through Util.RunWithRetry; a null response aborts the job.
            var tasks = Util.RunWithRetry(() => api.GetFormFieldsAsync(_formId, BrariTiaFields.CheckedFields).Result);
            if (tasks == null)
                throw new JobAbortException("Server return no data");

            _taskList = new List<StrategyTask>();
            _dummyTaskList = new List<StrategyTask>();
            _hashTaskList = new Dictionary<string, StrategyTask>();

            if (tasks.Tasks != null)
                foreach (var taskValues in tasks.Tasks)
                {
                    var values = new List<FormValue>();
                    // Every value gets its field metadata so later code can read Field.Id; it
                    // stays null when the server sent no metadata for that id.
                    foreach (var fid in taskValues.Fields.Keys)
                    {
                        var metaField = tasks.Fields.FirstOrDefault(f => f.Id == fid);
                        foreach (var field in taskValues.Fields[fid])
                            field.Field = metaField;
                        values.AddRange(taskValues.Fields[fid]);
                    }
                    var task = new StrategyTask(new TaskWithNotes { Id = taskValues.TaskId, Form = values.ToArray() });
                    _taskList.Add(task);
                    if (taskValues.Fields.ContainsKey(BrariTiaFields.PrimaryKey))
                    {
                        FormValue[] primKeyValues = taskValues.Fields[BrariTiaFields.PrimaryKey];
                        // Only a single-valued key is indexed; a later task with the same key text
                        // replaces an earlier one.
                        if (primKeyValues?.Length == 1)
                        {
                            var pk = primKeyValues[0]?.Text;
                            if (pk != null)
                                _hashTaskList[pk] = task;
                        }
                    }
                }
        }

        public override StrategyTask FindTask(ImportRule rule, CsvRowValues values)
        {
            // The cached task is returned only if it matches this row's key fields.
            if (TaskFieldsMatchCsvPk(rule, values, lastFoundTask?.Task))
            {
                return lastFoundTask;
            }

            int foundCount = 0;
            StrategyTask foundTask = null;

            // Only the first key column's value is used for the index; a hit is still confirmed by
            // TaskFieldsMatchCsvPk.
            string pk = GetPkColumnsValues(rule, values).FirstOrDefault()?.ToString();

            if (pk != null && _hashTaskList.TryGetValue(pk, out foundTask) && TaskFieldsMatchCsvPk(rule, values, foundTask?.Task))
            {
                return lastFoundTask = foundTask;
            }
            foundTask = null;

            // Every match is counted and the last one kept; the count decides the outcome below.
            lock (_taskListSyncObject)
                foreach (var task in _taskList)
                {
                    if (TaskFieldsMatchCsvPk(rule, values, task?.Task))
                    {
                        foundCount++;
                        foundTask = task;
                    }
                }
            // Placeholders are scanned only when no real task matched, so a real task wins over a
            // placeholder for the same row.
            if (foundTask == null)
                lock (_dummyTaskListSyncObject)
                    foreach (var task in _dummyTaskList)
                    {
                        if (TaskFieldsMatchCsvPk(rule, values, task?.Task))
                        {
                            foundCount++;
                            foundTask = task;
                        }
                    }
            // Exactly one match is used directly; zero or several go to CreateTaskIfRequired along
            // with the count and a factory for a new placeholder.
            if (foundCount == 1)
                return lastFoundTask = foundTask;
            return CreateTaskIfRequired(rule, values, foundCount, () =>
            {
                var fields = GetPkFields(rule).Select(f => CreateFormValue(f, CreateFormFieldValue(f, values, rule, false))).ToList();
                // A placeholder holds only the key values built from the row, and is made only
                // when one value exists per configured key field; otherwise the exception stops
                // the row.
                if (_settings.PkFields.Length == fields.Count)
                {
                    var task = new StrategyTask(new TaskWithNotes
                    {
                        Id = --dummyTaskIdSequence,
                        Form = fields.ToArray()
                    });
                    lock (_dummyTaskListSyncObject)
                        _dummyTaskList.Add(task);
                    return lastFoundTask = task;
                }
                throw new System.Exception("Cannot create task because of invalid primary key value.");
            });
        }

        /// <summary>
        /// Merges the row's changes with the placeholder's key values, creates the task on the
        /// server and records it as a real task. The placeholder is removed even when creation
        /// returns null, so a later row with that key builds a new one.
        /// </summary>
        public TaskWithNotes CreateTaskInsteadOfDummy(StrategyTask dummyTask, List<FormFieldValue> changes)
        {
            var values = new List<FormFieldValue>(changes);
            foreach (var value in dummyTask.Task.Form)
                values.Add(CreateFormFieldValue(value));
            var createdTask = Util.RunWithRetry(() => Api.CreateFormAsync(_formId, values.ToArray()).Result?.TaskWithNotes);
            if (createdTask != null)
                lock (_taskListSyncObject)
                    _taskList.Add(new StrategyTask(createdTask));
            lock (_dummyTaskListSyncObject)
                _dummyTaskList.Remove(dummyTask);
            return createdTask;
        }

        /// <summary>
        /// value.Field must be set; placeholder values get it from CreateFormValue.
        /// </summary>
        private FormFieldValue CreateFormFieldValue(FormValue value)
        {
            if (value == null)
                return null;
            var result = new FormFieldValue
            {
                FieldId = value.Field.Id,
                Text = value.Text,
                Number = value.Number,
                Date = value.Date,
                DueDate = value.DueDate,
                RowId = value.RowId

            };
            return result;
        }

        private FormValue CreateFormValue(FieldMetaData field, FormFieldValue value)
        {
            // value must not be null when field is set, since its members are read
            // unconditionally.
            if (field == null)
                return null;
            var result = new FormValue
            {
                Field = FormField.FromMetadata(field),
                RowId = value.RowId,
                Text = value.Text,
                Date = value.Date,
                Number = value.Number,
                DueDate = value.DueDate
            };
            return result;
        }
    }
}
