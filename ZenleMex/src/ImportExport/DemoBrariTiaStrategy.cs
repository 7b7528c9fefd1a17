using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Utils;
using ZenleMex.Api;

namespace ZenleMex.ImportExport
{
    internal class DemoBrariTiaStrategy : SearchStrategy, IUpdateTaskStrategy, IDisposable
    {
        /// <summary>
        /// Used only to build the name of the JSON file, so each form id gets its own task file.
        /// </summary>
        private readonly int _formId;
        private readonly ImportSettings _settings;
        private readonly List<FieldMetaData> _form;
        /// <summary>
        /// Keyed by task id. Created tasks are stored under their own Id; reloaded tasks are stored
        /// under the keys read from the file.
        /// </summary>
        private readonly Dictionary<int, StrategyTask> _tasks;

        /// <summary>
        /// Incremented before use, so the first task created gets id 1, or the id after the
        /// highest reloaded one.
        /// </summary>
        private int TaskIdSequence = 0;
        /// <summary>
        /// Checked before the full scan, so consecutive CSV rows for the same task skip the loop
        /// over every stored task.
        /// </summary>
        private StrategyTask lastFoundTask = null;

        public override StrategyTask FindTask(ImportRule rule, CsvRowValues values)
        {
            StrategyTask foundTask;

            if (this.TaskFieldsMatchCsvPk(rule, values, this.lastFoundTask?.Task))
            {
                foundTask = this.lastFoundTask;
            }
            else
            {
                // Counts every task whose primary-key fields match the row; match ends up holding
                // the last one found.
                int matches = 0;
                StrategyTask match = null;
                foreach (var task in this._tasks.Values)
                {
                    if (this.TaskFieldsMatchCsvPk(rule, values, task.Task))
                    {
                        matches++;
                        match = task;
                    }
                }

                // Only a unique match is cached. Zero or several matches go to
                // CreateTaskIfRequired with the count and a factory for a new task.
                if (matches == 1)
                    foundTask = lastFoundTask = match;
                else
                    foundTask = this.CreateTaskIfRequired(rule, values, matches, () =>
                    {
                        var pkFields = this.GetPkFields(rule);
                        // A task is built only when the rule resolves as many primary-key fields
                        // as the settings list. For example, 2 configured fields but 1 resolved
                        // returns null.
                        if (_settings.PkFields.Length == pkFields.Count)
                        {
                            var task = this.CreateTaskWithValues(pkFields, values);
                            if (task != null)
                            {
                                // Stores the new task under its freshly allocated id and returns
                                // the wrapper. It is not cached as lastFoundTask.
                                return this._tasks[task.Id] = new StrategyTask(task);
                            }
                        }

                        return null;
                    });
            }

            return foundTask;
        }

        private TaskWithNotes CreateTaskWithValues(List<FieldMetaData> fields, CsvRowValues values)
        {
            // The form holds one entry per primary-key field, taken from the row's values. A null
            // field list gives an empty form.
            return new TaskWithNotes
            {
                Id = ++TaskIdSequence,
                Form = fields?.Select(f => this.CreateFormValue(f, values[f])).ToArray() ?? new FormValue[0]
            };
        }

        private FormValue CreateFormValue(FieldMetaData field, FormFieldValue value)
        {
            // A null field yields a null form entry rather than an exception.
            if (field == null) return null;

            return new FormValue
            {
                Field = FormField.FromMetadata(field),
                RowId = value.RowId,
                Text = value.Text,
                Date = value.Date,
                Number = value.Number,
                DueDate = value.DueDate
            };
        }

        private FormValue CreateFormValue(FieldMetaData field, object o)
        {
            // Each cast needs o to be that exact boxed type; for example, a boxed int for a Number
            // field throws InvalidCastException.
            if (field == null) return null;

            var value = new FormValue { Field = FormField.FromMetadata(field) };
            switch (field.FieldType)
            {
                case FieldTypeId.Date:
                case FieldTypeId.DueDateTime:
                // Flag values are stored in the Date slot, like Date and DueDateTime.
                case FieldTypeId.Flag:
                    value.Date = (DateTime)o;
                    break;
                case FieldTypeId.Number:
                case FieldTypeId.Money:
                    value.Number = (decimal)o;
                    break;
                case FieldTypeId.CreationDate:
                    value.CreationDate = (DateTime)o;
                    break;
                case FieldTypeId.DueDate:
                    value.DueDate = (DateTime)o;
                    break;
                case FieldTypeId.ApprovalMark:
                    // ApprovalMark sets nothing but Field.
                    break;
                case FieldTypeId.ApprovalDate:
                    value.ApprovalDate = (DateTime)o;
                    break;
                default:
                    // Every other type is stored as text; a null o throws here.
                    value.Text = o.ToString();
                    break;
            }

            return value;
        }

        public TaskWithNotes UpdateTaskForm(int taskId, FormFieldValue[] changes)
        {
            // Only changes whose FieldId is in this set are applied. All other changes are dropped
            // before merging.
            var checkedFields = new HashSet<int> { 55, 3, 111, 112, 115 };
            var changesFiltered = changes.Where(f => checkedFields.Contains(f.FieldId)).ToList();

            // An unknown task id returns null and nothing is merged.
            StrategyTask strategyTask = this._tasks.ContainsKey(taskId) ? this._tasks[taskId] : null;
            if (strategyTask?.Task != null)
            {
                // Keys look like "3:" when RowId is null and "3:2" for row 2. Two entries with the
                // same key make ToDictionary throw.
                var oldForm = strategyTask.Task.Form.ToDictionary(f => $"{f.Field.Id}:{f.RowId}");

                var invoivceDateField = strategyTask.Task.Form.FirstOrDefault(f => f.Field.Id == 3 && !f.RowId.HasValue);
                var newInvoivceDateChange = changesFiltered.FirstOrDefault(f => f.FieldId == 3 && !f.RowId.HasValue);
                DateTime? oldValDate = invoivceDateField?.Date;
                DateTime? newValDate = newInvoivceDateChange?.Date;

                // Dates count as equal when both are absent, or both are present and the same. The
                // result only picks which message is logged; the merge below runs the same way in
                // both cases.
                if ((oldValDate.HasValue == newValDate.HasValue) && (!oldValDate.HasValue || (oldValDate.GetValueOrDefault() == newValDate.GetValueOrDefault())))
                {
                    this.Logger.Log($"Task: {strategyTask.Task.Id}, oldInvoivceDate: '{invoivceDateField?.Date}', newInvoivceDate: '{newInvoivceDateChange?.Date}', update selected fields");
                }
                else
                {
                    this.Logger.Log($"Task: {strategyTask.Task.Id}, oldInvoivceDate: '{invoivceDateField?.Date}', newInvoivceDate: '{newInvoivceDateChange?.Date}', update all fields");
                }

                foreach (var change in changesFiltered)
                {
                    // Matched by LocalId; an unknown id is skipped.
                    var field = this._form.FirstOrDefault(y => y.LocalId == change.FieldId);
                    if (field == null) continue;
                    // Replaces the entry with the same field and row, or adds one. For example, a
                    // change to field 111 with row 2 and no existing "111:2" entry adds a new
                    // value.
                    oldForm[$"{change.FieldId}:{change.RowId}"] = this.CreateFormValue(field, change);
                }

                // The stored task's form is replaced in place, so later FindTask and Dispose calls
                // see the merged values.
                strategyTask.Task.Form = oldForm.Values.ToArray();
                return strategyTask.Task;
            }

            return null;
        }

        public void Dispose()
        {
            // Same path the constructor reads from, so a later instance for this form id reloads
            // these tasks.
            var path = Path.Combine(Util.UserDataFolderPath, $"tasks-{this._formId}.json");
            try
            {
                var folder = Directory.GetCurrentDirectory();
                var map = this._tasks.ToDictionary(m => m.Key, m => m.Value.Task);
                // File.CreateText overwrites any existing file at the path.
                using (var file = File.CreateText(path))
                {
                    var serializer = new JsonSerializer();
                    serializer.Serialize(file, map);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so Dispose does not fail when the file
                // cannot be written.
                this.Logger.LogError($"Cannot serialize to file {path}: {ex.Message}; {ex.StackTrace}");
            }
        }

        public DemoBrariTiaStrategy(Api.ApiCommunicator api, ExceptionProcessor logger, int formId, ImportSettings settings, List<FieldMetaData> form, Dictionary<FormFieldIdentity, CatalogItem[]> catalogs) 
            : base(api, logger, settings, form, catalogs)
        {
            _formId = formId;
            _settings = settings;
            _form = form;
            _tasks = new Dictionary<int, StrategyTask>();
            
            var path = Path.Combine(Util.UserDataFolderPath, $"tasks-{this._formId}.json");
            if (File.Exists(path))
            {
                try
                {
                    using (var file = File.OpenText(path))
                    {
                        var serializer = new JsonSerializer();
                        // Newtonsoft.Json turns the JSON object's property names back into the int
                        // keys.
                        var map = (Dictionary<int, TaskWithNotes>)serializer.Deserialize(file, typeof(Dictionary<int, TaskWithNotes>));
                        if (map != null)
                        {
                            foreach (var m in map)
                                this._tasks[m.Key] = new StrategyTask(m.Value);
                            // Continues the sequence after the highest reloaded id; an empty map
                            // leaves it at 0.
                            if (map.Count > 0) TaskIdSequence = map.Keys.Max();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read failure is logged and construction continues instead of throwing.
                    this.Logger.LogError($"Cannot deserialize from file {path}: {ex.Message}; {ex.StackTrace}");
                }
            }
        }
    }
}
