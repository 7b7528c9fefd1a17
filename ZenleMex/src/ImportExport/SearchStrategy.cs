/*
 * Shared base for the import strategies that decide which form task a CSV row updates or creates.
 * A subclass may preload tasks in LoadTasks and must implement FindTaskAsync. The helpers here
 * turn the row's primary-key columns into typed form field values and compare them with an
 * existing or line-created task. Zero or multiple matches are routed into task creation or logged
 * reports. Attachments collects every file path met while building file field values, across all
 * rows handled by the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using ZenleMex.Api;

namespace ZenleMex.ImportExport
{
    internal abstract class SearchStrategy
    {
        /// <summary>
        /// Catalog items per form field, used to turn catalog cell text into a catalog item.
        /// </summary>
        private readonly Dictionary<FormFieldIdentity, CatalogItem[]> _catalogs;
        protected readonly FieldMetaData[] _form;
        protected ImportSettings _settings;
        protected readonly IApiCommunicator Api;
        protected readonly ExceptionProcessor Logger;

        /// <summary>
        /// Every path met in a File field is added here, blank ones included, whether or not the
        /// file exists; the shown code only ever adds to it.
        /// </summary>
        public List<string> Attachments { get; } = new List<string>();

        protected SearchStrategy(
            IApiCommunicator api,
            ExceptionProcessor logger,
            ImportSettings settings,
            IEnumerable<FieldMetaData> form,
            Dictionary<FormFieldIdentity, CatalogItem[]> catalogs)
        {
            Api = api ?? throw new ArgumentNullException(nameof(api));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // The form sequence is copied into an array once, so later lookups do not enumerate
            // the caller's sequence again.
            _form = form?.ToArray() ?? throw new ArgumentNullException(nameof(form));
            _catalogs = catalogs ?? throw new ArgumentNullException(nameof(catalogs));
        }

        /// <summary>
        /// The default does nothing; strategies that need tasks loaded before matching override it.
        /// </summary>
        public virtual Task LoadTasks()
        {
            return Task.CompletedTask;
        }

        public abstract Task<StrategyTask> FindTaskAsync(ImportRule rule, CsvRowValues values);


        #region Fields values

        /// <summary>
        /// Builds one value per primary-key field, in the order GetPkFields returns them. Each
        /// value is awaited in turn, so file uploads run one after another. PK columns whose mapped
        /// field is not on the form produce no value, so the result can be shorter than the PK
        /// column list.
        /// </summary>
        protected async Task<List<FormFieldValue>> CreateFormFieldValuesAsync(
            CsvRowValues values, ImportRule rule, bool skipFileUpload)
        {
            var result = new List<FormFieldValue>();
            var fields = GetPkFields(rule);
            foreach (var field in fields)
            {
                result.Add(await CreateFormFieldValueAsync(field, values, rule, skipFileUpload));
            }

            return result;
        }

        protected Task<FormFieldValue> CreateFormFieldValueAsync(
            FieldMetaData field, CsvRowValues values, ImportRule rule, bool skipFileUpload)
        {
            // The rule's column map for the field supplies catalog, checkmark and phone
            // conversion, and the cell value is looked up by field.
            var map = rule.FindMap(field);
            var cellValue = values[field];
            return CreateFormFieldValueAsync(field, cellValue, map, skipFileUpload);
        }

        protected async Task<FormFieldValue> CreateFormFieldValueAsync(
            FieldMetaData field, object cellValue, ColumnMap map, bool skipFileUpload)
        {
            // A null field gives a null value rather than an exception.
            if (field == null) return null;

            var fv = new FormFieldValue { FieldId = field.LocalId, RowId = null };
            // Text-based cases use the cell's string form, and a null cell becomes an empty
            // string.
            string text = cellValue?.ToString() ?? "";

            switch (field.FieldType)
            {
                case FieldTypeId.ShortText:
                case FieldTypeId.Label:
                    fv.Text = text;
                    break;

                case FieldTypeId.DateTime:
                case FieldTypeId.Date:
                    // A DateTime cell is used as it is. Otherwise blank text gives no date, and
                    // any other text goes through DateTime.Parse under the current culture, which
                    // throws on unparseable text.
                    if (cellValue is DateTime d)
                        fv.Date = d;
                    else
                        fv.Date = string.IsNullOrWhiteSpace(text) ? null : (DateTime?)DateTime.Parse(text);
                    break;

                case FieldTypeId.File:
                    // The settings may rewrite the path first; the rewritten path is the one
                    // recorded, checked and uploaded.
                    var path = _settings.CanTransformAttachmentPath(text) ? _settings.TryTransformAttachmentPath(text) : text;

                    Attachments.Add(path);

                    // A missing non-blank file is reported along with a listing of its directory
                    // to help locate it. Processing continues, and the field simply gets no files.
                    if (!string.IsNullOrWhiteSpace(path) && !File.Exists(path))
                    {
                        Logger.Log($"File not found: '{path}'");
                        try
                        {
                            var directoryName = Path.GetDirectoryName(path);
                            var files = Directory.GetFiles(directoryName, "*.*");
                            Logger.Log($"List of files:{Environment.NewLine}{string.Join(Environment.NewLine, files.Select(x => $"    {x}"))}");
                        }
                        catch(Exception e)
                        {
                            // If listing the directory fails, for example because it does not
                            // exist, the error is only logged.
                            await Logger.LogExceptionAsync(e);
                        }
                        await Logger.LogExceptionAsync(new FileNotFoundException($"File not found: '{path}'"));
                    }

                    try
                    {
                        // A blank or missing path gives a null file array. For an existing file,
                        // skipFileUpload leaves the Guid null, so match checks can build values
                        // without uploading; otherwise the upload result becomes the Guid. The
                        // path and its MD5 hash are kept either way.
                        fv.Files = string.IsNullOrWhiteSpace(path) || !File.Exists(path)
                                ? (FileFormField[])null
                                : new[] {
                                    new FileFormField {
                                        Guid = skipFileUpload
                                            ? null
                                            : (await Api.UploadFileAsync(path)),
                                        FilePath = path,
                                        MD5Hash = path.CalcMd5()
                                    }};
                    }
                    catch (AggregateException e)
                    {
                        // The AggregateException is unwrapped so callers see the underlying error.
                        throw e.InnerException;
                    }
                    break;

                case FieldTypeId.Catalog:
                    // With a catalog column index, the text is matched against that column of the
                    // field's catalog to pick an item; without one, the raw text is stored.
                    if (map.CatalogColumnIndex != null)
                    {
                        CatalogItem[] catalog = BaseImportProvider.GetCatalogForField(_catalogs, FormFieldIdentity.FromId(field.LocalId));
                        fv.CatalogItem = BaseImportProvider
                            .GetCatalogValue(catalog, map.CatalogColumnIndex.Value, text);
                    }
                    else
                    {
                        fv.Text = text;
                    }
                    break;

                case FieldTypeId.Person:
                    // The as cast accepts only a boxed value of exactly this type: an int cell
                    // becomes the person id, while a string or any other numeric type gives null.
                    fv.PersonId = cellValue as int?;
                    break;

                case FieldTypeId.Number:
                    // Likewise only a boxed decimal is kept; for example a double 2.5 or the
                    // string "2.5" gives a null number.
                    fv.Number = cellValue as decimal?;
                    break;

                case FieldTypeId.Money:
                    fv.Amount = cellValue as decimal?;
                    break;

                case FieldTypeId.Email:
                    fv.Text = text;
                    break;

                case FieldTypeId.Hyperlink:
                    fv.Text = text;
                    break;

                case FieldTypeId.Checkmark:
                    fv.CheckMark = map.GetCheckmarkValue(cellValue);
                    break;

                case FieldTypeId.Phone:
                    fv.Phone = map.GetPhoneValue(cellValue);
                    break;

                // Any field type not listed above is rejected.
                default:
                    throw new ArgumentException("field.FieldType");
            }

            return fv;
        }

        /// <summary>
        /// Matches first on the existing task's form values. Only if that fails does it try the key
        /// values of a task that is still to be created from a CSV line.
        /// </summary>
        protected async Task<bool> TaskMatchCsvPkAsync(ImportRule rule, CsvRowValues values, StrategyTask task)
        {
            if (task == null) throw new ArgumentNullException(nameof(task));
            bool result = TaskFieldsMatchCsvPk(rule, values, task.Task);
            if (!result)
            {
                result = await NewTaskFieldsMatchCsvPkAsync(rule, values, task);
            }

            return result;
        }


        /// <summary>
        /// Every PK column map must find its cell equal to the task's form value. With no PK maps,
        /// All returns true, so any non-null task matches.
        /// </summary>
        protected bool TaskFieldsMatchCsvPk(ImportRule rule, CsvRowValues values, TaskWithNotes task)
        {
            if (task == null) return false;

            return rule
                .GetMapsByCsvNames(_settings.PkFields)
                .All(m => m.IsEqualFieldValue(values[m], task.Form));
        }


        protected async Task<bool> NewTaskFieldsMatchCsvPkAsync(ImportRule rule, CsvRowValues values, StrategyTask task)
        {
            // Only line-created tasks carry KeyFormFields, so other tasks never match here.
            if (task?.KeyFormFields == null) return false;

            // The values are rebuilt without uploading files, then compared in order with the
            // stored key values by FormFieldValue.SequencesEqual.
            var keyFieldsValues = await CreateFormFieldValuesAsync(values, rule, true);
            bool result = FormFieldValue.SequencesEqual(task.KeyFormFields, keyFieldsValues.ToArray());

            return result;
        }
        #endregion


        #region HelpersMatch

        /// <summary>
        /// Maps the PK column names to their form fields through the rule's column maps.
        /// </summary>
        protected List<FieldMetaData> GetPkFields(ImportRule rule)
        {
            return GetFormFieldsByIdentities(rule
                .GetMapsByCsvNames(_settings.PkFields).Select(m => m.LorlerexField));
        }

        protected List<FieldMetaData> GetFormFieldsByIdentities(IEnumerable<FormFieldIdentity> identities)
        {
            // For each identity, takes the first form field that has it. Identities with no field
            // are dropped, and order and duplicates follow the input.
            return identities.Select(i => _form.FirstOrDefault(f => f.Has(i))).Where(f => f != null).ToList();
        }

        

        protected IEnumerable<object> GetPkColumnsValues(ImportRule rule, CsvRowValues values) => _settings.GetPkColumnsValues(rule, values);
        #endregion

        protected void LogUnableToCreateTask(List<FormFieldValue> valueList) => Logger.UnableToCreateTask(_settings.PkFields, valueList);

        /// <summary>
        /// The PK cell values are joined with commas for the message; for example 42 and Oslo give
        /// "42, Oslo".
        /// </summary>
        protected Task ThrowTaskNotFoundAsync(ImportRule rule, CsvRowValues values) => Logger.TaskNotFoundAsync(string.Join(", ", GetPkColumnsValues(rule, values)));

        protected Task ThrowMultipleTaskFoundAsync(ImportRule rule, CsvRowValues values, int count) => Logger.MultipleTaskFoundAsync(count, string.Join(", ", GetPkColumnsValues(rule, values)));

        /// <summary>
        /// Handles a search that did not find exactly one task. It returns only when the count is
        /// zero, creation is enabled and createTaskFunc yields a non-null task. On any other path
        /// it reaches the logger reports and the final InvalidOperationException.
        /// </summary>
        protected async Task<StrategyTask> CreateStrategyTaskIfRequiredAsync(ImportRule rule, CsvRowValues values, int foundTaskCount, Func<Task<StrategyTask>> createTaskFunc)
        {
            
            if (foundTaskCount == 0)
                if (_settings.CreateNewTask)
                {
                    StrategyTask newTask = await createTaskFunc();
                    if (newTask != null) return newTask;
                }
                else
                    await ThrowTaskNotFoundAsync(rule, values);

            await ThrowMultipleTaskFoundAsync(rule, values, foundTaskCount);
            throw new InvalidOperationException();
        }
    }
}
