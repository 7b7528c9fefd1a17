/*
 * Fills task form fields from SQL lookups run through a connector proxy, then approves the task.
 * DoImportAsync walks register tasks and either looks each one up at once or, when waiting for
 * data is enabled, queues open tasks for ProcessDataCheckingTasks, which handles them afterwards
 * over one shared proxy. DoTaskValuesLookupAsync fills the form-query and items-query templates
 * through LookupFormFieldValue, runs them, and maps result columns into field values with
 * BuildFormFieldValue. An empty result keeps the task waiting, times it out or fails it; failures
 * go through FinishImportWithErrorAsync and the logger, while JobRetryException is rethrown. In
 * real-time mode, _container.PendingPaidStatusTasks records which tasks are already being waited
 * on.
 */
using Connector.Client;
using Connector.Data;
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Odbc;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    class OraDbLookupProvider : ImportProvider, IImportProvider, IDisposable
    {
        /// <summary>
        /// Template token that, when no form field has this name, is replaced by the quoted,
        /// comma-separated LINE_NBR values of the "Invoice Details" table.
        /// </summary>
        private const string SubstitutionInvoiceDetailsWELTELIO = "WELTELIO_INVOICE_DETAILS";

        /// <summary>
        /// Waiting period used by ReactOnEmptyQueryResult when no PeriodToWaitForDataToBeImported
        /// minutes are configured.
        /// </summary>
        private static TimeSpan OnStepWaitingTimeout = TimeSpan.FromDays(61d);

        private readonly int _formId;
        private readonly List<FieldMetaData> _form;
        private readonly ImportSettings _settings;
        private readonly ApiCommunicator _api;
        private readonly SyncItemsContainerV2 _container;
        private readonly ExceptionProcessor _logger;
        /// <summary>
        /// When true, the wait-for-data pass counts and skips tasks already pending in
        /// PendingPaidStatusTasks, and looks up only tasks it newly registers there.
        /// </summary>
        private readonly bool _isRealTime;

        public OraDbLookupProvider(int formId, List<FieldMetaData> form, ImportSettings settings,
                                   ApiCommunicator api, SyncItemsContainerV2 container, ExceptionProcessor logger, bool isRealTime)
        {
            _formId = formId;
            _form = form;
            _settings = settings;
            _api = api;
            _container = container;
            _logger = logger;
            _isRealTime = isRealTime;
        }

        /// <summary>
        /// Always false for this provider.
        /// </summary>
        public bool HasModifiedTasks => false;

        public async Task DoImportAsync()
        {
            // Read once, so the whole enumeration follows a single mode even if settings change
            // meanwhile.
            var waitForDataToBeImported = _settings.WaitForDataToBeImported;

            var dataCheckingTasks = new List<TaskWithNotes>();
            // Only feeds the final log message when no task was queued for checking.
            var pendingCount = 0;

            await RegisterHelper.EnumerateRegisterTasks(
                       _formId,
                       _form,
                       _settings,
                       _api,
                       _logger,
                       async (task) =>
                       {
                           TaskWithNotes currentTask = null;
                           try
                           {
                               if (waitForDataToBeImported)
                               {
                                   // A task already pending in real-time mode is counted, not
                                   // queued; a task with a close date is neither counted nor
                                   // queued.
                                   if (_isRealTime && _container.PendingPaidStatusTasks.IsPending(_formId, task.Id))
                                   {
                                       pendingCount++;
                                   }
                                   else if (!task.CloseDate.HasValue)
                                   {
                                       dataCheckingTasks.Add(task);
                                   }
                               }
                               else
                               {
                                   // Immediate path: the task is fetched again, and the fetched
                                   // copy drives the approval check and the lookup.
                                   var taskResponse = await _api.GetTaskOrThrowAsync(task.Id);
                                   if (taskResponse?.TaskWithNotes == null)
                                   {
                                       throw new NullResultException(TalraVan.Resources.SyncText.EmptyResponseFromServer);
                                   }

                                   currentTask = taskResponse.TaskWithNotes;

                                   // A task already approved on the configured step by the
                                   // container's user is skipped, so rerunning the import does not
                                   // fill it again.
                                   if (!TaskHelper.IsApprovedOnStep(currentTask, _settings.StepFieldValue, _container?.User?.Id))
                                   {
                                       LineWasReadCount++;
                                       // Here each task opens and disposes its own proxy; the
                                       // queued pass shares one proxy for all tasks.
                                       using (var proxy = CreateConnectorProxy())
                                       {
                                           await DoTaskValuesLookupAsync(currentTask, proxy.Connector, false);
                                       }
                                   }
                               }
                           }
                           catch (JobRetryException)
                           {
                               // Rethrown so the caller's retry handling sees it instead of the
                               // task being finished with an error.
                               throw;
                           }
                           catch (NullResultException e)
                           {
                               var message = string.Format(TalraVan.Resources.SyncText.ReadTaskErrorWithReason, task.Id, e.Message);
                               // currentTask is still null when the fetch itself failed, so the
                               // enumerated task is finished instead.
                               await FinishImportWithErrorAsync(currentTask ?? task, message);
                               await _logger.LogErrorAsync(message);
                           }
                           catch (LorlerexApiV3Exception e)
                           {
                               var message = string.Format(TalraVan.Resources.SyncText.ReadTaskErrorWithReason, task.Id, e.Message);
                               await FinishImportWithErrorAsync(currentTask ?? task, message);
                               await _logger.LogErrorAsync(message);
                           }
                           catch (Exception e)
                           {
                               // The task gets only the exception message, while the log gets the
                               // full exception text.
                               await FinishImportWithErrorAsync(currentTask ?? task, e.Message);
                               await _logger.LogErrorAsync(e.ToString());
                           }
                       },
                       TalraVan.Resources.SyncText.ImportTaskFetchError);

            // The queued tasks are processed only after enumeration has finished.
            if (dataCheckingTasks.Any())
            {
                await ProcessDataCheckingTasks(dataCheckingTasks);
            }
            else
            {
                _logger.Log(
                    pendingCount == 0 ?
                        TalraVan.Resources.SyncText.CheckingDataAvailabilityNoTask :
                        string.Format(
                            TalraVan.Resources.SyncText.CheckingDataAvailabilityNoTaskWithPending,
                            pendingCount));
            }
        }

        /// <summary>
        /// Processes queued tasks one after another; an error in one task is reported on that task
        /// and the loop goes on, except for JobRetryException.
        /// </summary>
        private async Task ProcessDataCheckingTasks(IEnumerable<TaskWithNotes> tasks)
        {
            using (var proxy = CreateConnectorProxy())
            {
                foreach (var task in tasks)
                {
                    TaskWithNotes currentTask = null;
                    try
                    {
                        var taskResponse = await _api.GetTaskOrThrowAsync(task.Id);
                        if (taskResponse?.TaskWithNotes == null)
                        {
                            throw new NullResultException(TalraVan.Resources.SyncText.EmptyResponseFromServer);
                        }

                        currentTask = taskResponse.TaskWithNotes;

                        // AddIfNotPending is evaluated first, so it runs even outside real-time
                        // mode; there its result is ignored and the lookup always proceeds.
                        if (_container.PendingPaidStatusTasks.AddIfNotPending(_formId, currentTask.Id) || !_isRealTime)
                        {
                            if (!TaskHelper.IsApprovedOnStep(currentTask, _settings.StepFieldValue, _container?.User?.Id))
                            {
                                LineWasReadCount++;
                                // waitingForData is true here, so an empty query result leaves the
                                // task waiting instead of failing it.
                                await DoTaskValuesLookupAsync(currentTask, proxy.Connector, true);
                            }
                        }
                    }
                    catch (WaitForDataTimeoutException e)
                    {
                        // Depending on the timeout action, this either finishes the task with an
                        // error or approves it with the message.
                        await FinishImportOnWaitForDataTimeoutAsync(currentTask ?? task, e.Message);
                        await _logger.LogErrorAsync(e.ToString());
                    }
                    catch (JobRetryException)
                    {
                        throw;
                    }
                    catch (NullResultException e)
                    {
                        var message = string.Format(TalraVan.Resources.SyncText.ReadTaskErrorWithReason, task.Id, e.Message);
                        await FinishImportWithErrorAsync(currentTask ?? task, message);
                        await _logger.LogErrorAsync(message);
                    }
                    catch (LorlerexApiV3Exception e)
                    {
                        var message = string.Format(TalraVan.Resources.SyncText.ReadTaskErrorWithReason, task.Id, e.Message);
                        await FinishImportWithErrorAsync(currentTask ?? task, message);
                        await _logger.LogErrorAsync(message);
                    }
                    catch (Exception e)
                    {
                        await FinishImportWithErrorAsync(currentTask ?? task, e.Message);
                        await _logger.LogErrorAsync(e.ToString());
                    }

                    currentTask = null;
                }
            }
        }

        private ConnectorProxy<IOraDbProviderAsync> CreateConnectorProxy()
        {
            // Bitness comes from the settings, falling back to platform_BitnessAll when the
            // settings or the value are absent.
            return ConnectorFactory.CreateProxy<IOraDbProviderAsync>(
                _settings.OraDbSettings?.PratformBitness ?? PlatformBitness.platform_BitnessAll);
        }

        /// <summary>
        /// Runs up to two independent queries: the form query, whose first row fills form fields,
        /// and the items query, whose rows fill table lines. A blank filled template skips that
        /// query. The final update is sent as Approved even when neither query ran, in which case
        /// it carries no changes.
        /// </summary>
        private async Task DoTaskValuesLookupAsync(TaskWithNotes task, IOraDbProviderAsync connector, bool waitingForData)
        {
            var changes = new List<FormFieldValue>();
            var messages = new List<string>();
            var oraSettings = _settings.OraDbSettings;
            var connectionSettings = OraDbHelper.BuildSettings(_settings.OraDbSettings);

            var mapping = _settings.OraDbSettings.FieldMapping ?? Array.Empty<ExternalSourceMapping>();
            var parentDic = FormHelper.GetTableDic(_form);
            var formValues = FormHelper.GetFormValues(parentDic, task);

            // One timestamp is passed to every template built in this call, so all of them get the
            // same time value.
            var now = DateTime.Now;

            ServerDataTable formData = null;
            ServerDataTable itemsData = null;

            // Task lookup
            var filledQuery = TokenStringBuilder.BuildStringForTemplate(
                oraSettings?.FormFieldsQuerySettings?.SqlQuery,
                now,
                (token) => LookupFormFieldValue(formValues, token, task, parentDic));

            if (!string.IsNullOrWhiteSpace(filledQuery))
            {
                var queryResult = connector.ProcessQuery(connectionSettings, filledQuery);
                ValidateQueryResult(queryResult);

                // True only when waiting for data and not yet timed out; returning here skips the
                // update, so the task is checked again on a later pass.
                if (ReactOnEmptyQueryResult(
                        queryResult, waitingForData, task, parentDic,
                        formValues, now,
                        oraSettings?.FormFieldsQuerySettings?.NoResultRowsError, "Lookup SQL returns no rows to fill the task."))
                {
                    return;
                }

                // More than one row is not an error: a note is attached to the update, and
                // BuildFormFieldValue reads only row 0.
                if (queryResult.Table.Rows.Length > 1)
                {
                    var customMessage = TokenStringBuilder.BuildStringForTemplate(
                        oraSettings?.FormFieldsQuerySettings?.MultipleResultRowsError,
                        now,
                        (token) => LookupFormFieldValue(formValues, token, task, parentDic));

                    // When the custom template yields null, the built-in text is used.
                    messages.Add(customMessage ?? "Lookup SQL returns more then one row to fill the task. Use the first one.");
                }

                formData = queryResult.Table;
            }

            // Items lookup
            filledQuery = TokenStringBuilder.BuildStringForTemplate(
                oraSettings?.TableFieldsQuerySettings?.SqlQuery,
                now,
                (token) => LookupFormFieldValue(formValues, token, task, parentDic));

            if (!string.IsNullOrWhiteSpace(filledQuery))
            {
                var queryResult = connector.ProcessQuery(connectionSettings, filledQuery);
                ValidateQueryResult(queryResult);

                // The same empty-result rule applies to the items query, so an empty items result
                // discards an already read formData as well.
                if (ReactOnEmptyQueryResult(
                        queryResult, waitingForData, task, parentDic,
                        formValues, now,
                        oraSettings?.TableFieldsQuerySettings?.NoResultRowsError, "Items Lookup SQL returns no rows to fill the task table."))
                {
                    return;
                }

                itemsData = queryResult.Table;
            }

            if (formData != null || itemsData != null)
            {
                // The items row count is passed along, and BuildFormFieldValue returns null for
                // any lineIndex at or beyond it.
                ImportHelper.FillMappedFields(changes, _form, task, mapping, itemsData?.Rows?.Length ?? 0,
                    (field, map, rowId, lineIndex) => BuildFormFieldValue(field, map, formData, itemsData, rowId, lineIndex));
            }

            // Several notes are joined with newlines; with no notes the update carries a null
            // message.
            var message = messages.Any() ? string.Join(Environment.NewLine, messages) : null;
            // The task is always approved here; whether it is also closed depends on
            // CloseAfterImport.
            await ImportHelper.UpdateTaskFormAsync(_api, task.Id, message, changes.ToArray(), ApprovalChoice.Approved, _settings.CloseAfterImport);
        }

        /// <summary>
        /// Returns false when the result has rows, and true when waiting for data and the wait has
        /// not expired. It throws WaitForDataTimeoutException once the wait has expired, and a
        /// plain Exception with the templated or default message when not waiting.
        /// </summary>
        private bool ReactOnEmptyQueryResult(ORA_ProcessQueryResult queryResult, bool waitingForData,
                                             TaskWithNotes task, Dictionary<int, FieldMetaData> parentDic, Dictionary<int, FormValue> formValues,
                                             DateTime now, string errorFormatString, string defaultErrorMessage)
        {
            // Null Rows counts as zero rows.
            var rowsCount = queryResult.Table.Rows?.Length ?? 0;
            if (rowsCount != 0)
            {
                return false;
            }

            if (waitingForData)
            {
                var startWaitingDate = TaskHelper.FindStartWaitingDate(task, _container.User?.Id);

                // Example: a configured value of 90 gives 90 minutes, so a wait that started at
                // 10:00 UTC times out at a check made at 11:31 UTC.
                var waitingTimeOut = _settings.WaitForDataSettings?.PeriodToWaitForDataToBeImported != null
                    ? TimeSpan.FromMinutes(_settings.WaitForDataSettings.PeriodToWaitForDataToBeImported.Value) : OnStepWaitingTimeout;

                // Without a start date found on the task, the timeout never fires and the task
                // keeps waiting.
                if (startWaitingDate.HasValue && (startWaitingDate.Value.Add(waitingTimeOut) < DateTime.UtcNow))
                {
                    throw new WaitForDataTimeoutException(startWaitingDate.Value);
                }

                return true;
            }
            else
            {
                var errorMessage = TokenStringBuilder.BuildStringForTemplate(
                    errorFormatString,
                    now,
                    (token) => LookupFormFieldValue(formValues, token, task, parentDic));

                // Thrown as a plain Exception, so the caller's general catch finishes the task
                // with this message.
                throw new Exception(errorMessage ?? defaultErrorMessage);
            }
        }

        /// <summary>
        /// Checks, in order, for a null result, an error reported by the query, and a missing
        /// table; row counts are left to the callers.
        /// </summary>
        private static void ValidateQueryResult(ORA_ProcessQueryResult queryResult)
        {
            if (queryResult == null)
            {
                throw new Exception("queryResult is empty");
            }

            if (queryResult.ErrorMessage != null)
            {
                throw new Exception(queryResult.ErrorMessage);
            }

            if (queryResult.Table == null)
            {
                throw new Exception("queryResult table is null");
            }
        }

        /// <summary>
        /// Parses a "position:name" mapping with a 1-based position; "3:AMOUNT" gives index 2 and
        /// name "AMOUNT". Null input or input that does not split into exactly two parts returns
        /// false with index -1.
        /// </summary>
        private static bool ParseColumnMapping(string tableField, out int index, out string name)
        {
            index = -1;
            name = null;

            if (tableField != null)
            {
                var pair = tableField.Split(':');

                if (pair.Length == 2)
                {
                    index = int.Parse(pair[0]) - 1;
                    name = pair[1];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Form field names are checked before the substitution token, so a form field named like
        /// the token takes precedence. A known field without a value gives an empty string, and an
        /// unknown token gives null.
        /// </summary>
        private string LookupFormFieldValue(Dictionary<int, FormValue> values, string token, TaskWithNotes task, Dictionary<int, FieldMetaData> parentDic)
        {
            var field = _form.FirstOrDefault(f => f.Name == token);

            if (field != null)
            {
                // Values are converted to text by field type and escaped; the template supplies
                // any quoting.
                return values.ContainsKey(field.LocalId) ? ToSqlFieldValue(field.FieldType, values[field.LocalId]) : string.Empty;
            }
            else if (token == SubstitutionInvoiceDetailsWELTELIO)
            {
                return BuildSubstitutionForWELTELIOInvoiceDetails(values, task, parentDic);
            }

            return null;
        }

        /// <summary>
        /// Collects LINE_NBR values from "Invoice Details" rows whose Item Type is "N", "I" or "X".
        /// For example, matching rows with LINE_NBR " 7 " and "it's" give '7','it''s'. When no row
        /// matches, the result is the unquoted word null.
        /// </summary>
        private string BuildSubstitutionForWELTELIOInvoiceDetails(Dictionary<int, FormValue> formValues, TaskWithNotes task, Dictionary<int, FieldMetaData> parentDic)
        {
            List<string> rowValues = new List<string>();

            var invoice = _form.FirstOrDefault(f => f.Name == "Invoice Details");
            if (invoice != null && invoice.IsTable && formValues.ContainsKey(invoice.LocalId) && formValues[invoice.LocalId].Rows != null)
            {
                var notFilteredItemType = new string[] { "N", "I", "X" };
                foreach (var rowId in formValues[invoice.LocalId].Rows.Select(r => r.Id))
                {
                    var rowValue = FormHelper.GetFormValues(parentDic, task, invoice.LocalId, rowId);

                    // filter only "N", "I", "X" row values
                    var itemType = rowValue.FirstOrDefault(x => x.Value.Field.Name == "Item Type").Value;
                    // Item Type is upper-cased before the comparison, so lower-case types match
                    // too; an empty Item Type cell never matches.
                    if (itemType != null && notFilteredItemType.Contains(itemType.Text?.ToUpper()))
                    {
                        var lineNumber = rowValue.FirstOrDefault(x => x.Value.Field.Name == "LINE_NBR").Value;
                        // Values are trimmed and escaped before being quoted in the final join.
                        if (!string.IsNullOrWhiteSpace(lineNumber?.GetText()))
                            rowValues.Add(SqlEscape(lineNumber.GetText().Trim()));
                    }
                }
            }

            return rowValues.Any() ? string.Join(",", rowValues.Select(n => "'" + n + "'")) : "null";
        }

        /// <summary>
        /// Date kinds become plain text in fixed formats: HH:mm for time, yyyy-MM-dd HH:mm for
        /// datetime, and yyyy-MM-dd for the date group; an unconvertible value gives an empty
        /// string. Catalog values yield the Id column as read by the helper; every other type uses
        /// the value's text. Only the catalog and default branches are escaped.
        /// </summary>
        private string ToSqlFieldValue(FieldTypeId fieldType, FormValue value)
        {
            switch (fieldType)
            {
                case FieldTypeId.time:
                    {
                        var date = FormHelper.ConvertToDate(value.GetObject());
                        return date.HasValue ? date.Value.ToString("HH:mm", DateTimeFormatInfo.InvariantInfo) : string.Empty;
                    }

                case FieldTypeId.datetime:
                    {
                        var date = FormHelper.ConvertToDate(value.GetObject());
                        return date.HasValue ? date.Value.ToString("yyyy-MM-dd HH:mm", DateTimeFormatInfo.InvariantInfo) : string.Empty;
                    }

                case FieldTypeId.due_date:
                case FieldTypeId.date:
                case FieldTypeId.date_time:
                case FieldTypeId.auditor:
                    {
                        var date = FormHelper.ConvertToDate(value.GetObject());
                        return date.HasValue ? date.Value.ToString("yyyy-MM-dd") : string.Empty;
                    }

                case FieldTypeId.catalog:
                    return SqlEscape(FormHelper.GetCatalogColumnValue(value, 0, "Id"));

                default:
                    return SqlEscape(value.GetText());
            }
        }

        /// <summary>
        /// Doubles single quotes, so it's becomes it''s; null stays null.
        /// </summary>
        private string SqlEscape(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Passes the step, error approval person, return-step and skip-rerequest settings through,
        /// with null for the two remaining arguments.
        /// </summary>
        private Task FinishImportWithErrorAsync(TaskWithNotes task, string message)
        {
            return ImportHelper.FinishImportWithErrorAsync(
                _api, task, message, _settings.StepFieldValue,
                _settings.ErrorApprovalPerson, _settings.ReturnStepOnError, _settings.SkipOtherStepsRerequest, null, null);
        }

        private async Task FinishImportOnWaitForDataTimeoutAsync(TaskWithNotes task, string message)
        {
            // The task is cancelled with an error when waiting is enabled and either no wait
            // settings exist or their action is CancelTask; otherwise it is approved with the
            // message, no field changes and no closing.
            if (_settings.WaitForDataToBeImported && (_settings.WaitForDataSettings == null ||
                _settings.WaitForDataSettings.WaitForDataTimeoutAction == WaitForDataTimeoutAction.CancelTask))
            {
                await FinishImportWithErrorAsync(task, message);
            }
            else
            {
                await ImportHelper.UpdateTaskFormAsync(_api, task.Id, message, null, ApprovalChoice.Approved, false);
            }
        }

        /// <summary>
        /// Nothing to release here; each proxy is disposed where it is created.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// This provider reports results through task updates during import, so there is nothing to
        /// notify afterwards.
        /// </summary>
        public Task NotifyImportResultAsync() => Task.CompletedTask;

        /// <summary>
        /// Reads a value for a mapping whose Table is "" from form row 0, and for a mapping whose
        /// Table is "TABLE" from items row lineIndex. Any other Table value still builds a field
        /// value, filled from a null input. Bad mappings, missing rows and out-of-range columns
        /// return null.
        /// </summary>
        private static FormFieldValue BuildFormFieldValue(FieldMetaData field, ExternalSourceMapping mapping, ServerDataTable formData, ServerDataTable itemsData, int? rowId, int? lineIndex)
        {
            if (mapping == null)
            {
                return null;
            }

            object inputValue = null;

            if (mapping.Table == "")
            {
                if ((formData?.Rows?.Length ?? 0) < 1)
                {
                    return null;
                }

                if (!ParseColumnMapping(mapping.TableField, out var index, out var name))
                {
                    return null;
                }

                if (index < 0 || index >= (formData.Columns?.Length ?? 0))
                {
                    return null;
                }

                // Only the first row of the form query is ever read.
                inputValue = formData.Rows[0][index];
            }
            else if (mapping.Table == "TABLE")
            {
                // A null lineIndex, or one past the last items row, yields no value for this line.
                if (lineIndex == null || lineIndex >= (itemsData?.Rows?.Length ?? 0))
                {
                    return null;
                }

                if (!ParseColumnMapping(mapping.TableField, out var index, out var name))
                {
                    return null;
                }

                if (index < 0 || index >= (itemsData.Columns?.Length ?? 0))
                {
                    return null;
                }

                inputValue = itemsData.Rows[lineIndex.Value][index];
            }

            var fv = new FormFieldValue { FieldId = field.LocalId, RowId = rowId };
            // Converting the raw column value to the field's type is left to the helper.
            ImportHelper.FillFormFieldValue(fv, field.FieldType, field.Name, inputValue);
            return fv;
        }
    }
}
