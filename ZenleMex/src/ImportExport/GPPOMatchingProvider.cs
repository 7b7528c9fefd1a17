/*
 * Matches tasks against purchase orders in GP. For each register task, it reads the PO number from
 * the task, looks it up through EConnectDataProvider, and posts an approving comment whose form
 * changes come from the PO header and its line items. DoImportAsync must run first, because it
 * resolves _poField and creates _eConnect, which DoPOMatching then relies on. A PO that cannot be
 * found raises POMatchingException, which the per-task callback turns into an error comment and a
 * warning before returning normally. Any other failure is wrapped in or rethrown as
 * JobAbortException. Dispose releases the eConnect provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using ZenleMex.Api;

using ZenleMex.Api.Requests;

using TalraVan.Exceptions;

using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.DataContract;

using LorlerexApi = TalraVan.Models.LorlerexApi;
using TaskWithNotes = TalraVan.Models.LorlerexApi.TaskWithNotes;

using ApiFormValue = TalraVan.Models.LorlerexApi.FormValue;
using JobAbortException = TalraVan.Exceptions.JobAbortException;
using ApprovalChoice = TalraVan.Models.LorlerexApi.ApprovalChoice;

namespace ZenleMex.ImportExport
{
    class GPPOMatchingProvider: ImportProvider, IImportProvider, IDisposable
    {
        private readonly int _formId;
        private readonly List<FieldMetaData> _form;

        private readonly ImportSettings _settings;

        private readonly ApiCommunicator _api;
        private readonly SyncItemsContainerV2 _container;

        private readonly ExceptionProcessor _logger;

        /// <summary>
        /// Both stay null until DoImportAsync assigns them.
        /// </summary>
        private FieldMetaData _poField = null;
        private EConnectDataProvider _eConnect = null;

        public GPPOMatchingProvider(int formId, List<FieldMetaData> form, ImportSettings settings, ApiCommunicator api, SyncItemsContainerV2 container, ExceptionProcessor logger)
            : base()
        {
            _formId = formId;
            _form = form;

            _settings = settings;

            _api = api;
            _container = container;

            _logger = logger;
        }

        /// <summary>
        /// Always false, whatever the import does.
        /// </summary>
        public bool HasModifiedTasks => false;

        public async Task DoImportAsync()
        {
            // Null-safe chain: if settings, the GP mapping or a "PO Number" entry is missing,
            // poFieldId is null, and the next line can then only match a field by its Code.
            var poFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "PO Number")?.FieldId;
            _poField = _form.FirstOrDefault(x => x.Code == "PO Number" || x.LocalId == poFieldId);
            // Without a PO field no task can be matched, so the whole job is aborted before any
            // task is fetched.
            if (_poField == null) throw new JobAbortException(TalraVan.Resources.SyncText.GP_POFieldNotFound, (Exception)null);

            // Server and database are passed through even when null; the provider is created once
            // and shared by every task.
            _eConnect = new EConnectDataProvider(_settings?.GPSettings?.Server, _settings?.GPSettings?.DataBase);

            // The catch order matters. POMatchingException is handled per task and the callback
            // returns, RetryLimitExceededException becomes a job abort, and JobAbortException is
            // rethrown before the general catch so it is not wrapped a second time.
            await RegisterHelper.EnumerateRegisterTasks(_formId, _form, _settings, _api, _logger, async task => {
                try
                {
                    await DoPOMatching(task).ConfigureAwait(false);
                }
                catch (POMatchingException ex)
                {
                    // The error comment is posted before the warning is logged.
                    await FinishMatchingWithErrorAsync(task, ex.Message).ConfigureAwait(false);
                    _logger.ProcessExceptionAsWarning(new Exception($"PO matching failed (Task{task.Id})", ex));
                }
                catch (RetryLimitExceededException ex)
                {
                    throw new JobAbortException("Batch retry limit was exceeded", ex);
                }
                catch (JobAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // no reason to continue task processing if we have catched unknown Exception
                    throw new JobAbortException($"Unexpected exception (Task{task.Id})", ex);
                }
            }, TalraVan.Resources.SyncText.ExportTaskFetchError).ConfigureAwait(false);
        }

        private async Task DoPOMatching(TaskWithNotes taskWithNotes)
        {
            // The PO number is the trimmed text of the task's form value whose field id equals
            // _poField.LocalId; no such value gives null.
            string poNumber = taskWithNotes.Form.FirstOrDefault(x => x.Field.Id == _poField.LocalId)?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(poNumber))
            {
                // An empty PO number gets an Acknowledged comment naming the field id, and GP is
                // never queried.
                await _api.AddCommentOrThrowAsync(new AddCommentParams()
                {
                    TaskId = taskWithNotes.Id,
                    ApprovalChoice = ApprovalChoice.Acknowledged,
                    Text = $"{_poField.LocalId} is empty"
                }).ConfigureAwait(false);
                return;
            }

            // actual BD request
            var poInfo = _eConnect.FindPOByNumber(poNumber);
            // POMatchingException is caught in DoImportAsync's callback, which records the message
            // via FinishMatchingWithErrorAsync.
            if (poInfo == null)
            {
                // we need to inform user that PO wasnt founded in GP 
                // ant throw exception to rollback step to 'In Progress'
                throw new POMatchingException(string.Format(TalraVan.Resources.SyncText.GP_PONotFoundInGP, poNumber));
            }
            // FormChanges is null when GPMapping is null, so the approval is posted without form
            // changes.
            var comment = new AddCommentParams()
            {
                TaskId = taskWithNotes.Id,
                ApprovalChoice = ApprovalChoice.Approved,
                FormChanges = BuildTaskChanges(taskWithNotes, _settings.GPMapping, poInfo)
            };
            await _api.AddCommentOrThrowAsync(comment).ConfigureAwait(false);
        }

        private FormFieldValue[] BuildTaskChanges(TaskWithNotes taskWithNotes, ExternalSourceMapping[] gPMapping, GPPOInfo poInfo)
        {
            // With no mapping there is nothing to write; the caller still posts the approval.
            if (gPMapping == null) return null;

            var result = new List<FormFieldValue>();
            // Deferred sequence of every mapped field id, header and table alike, used below to
            // find which tables are involved.
            var allFields = gPMapping.Select(x => x.FieldId);
            // Header mappings have no Table. Names that CreateFieldValue does not recognise as
            // header names fall through to its line-item names or yield null, and nulls are
            // filtered out at the end.
            foreach (var item in gPMapping.Where(x => string.IsNullOrWhiteSpace(x.Table)))
            {
                result.Add(CreateFieldValue(item.FieldId, null, item, null, poInfo));
            }

            // Tables are the distinct parent ids of form fields that appear in the mapping; fields
            // without a parent are dropped.
            var tables = _form.Where(x => allFields.Contains(x.LocalId)).Select(x => x.ParentId).Where(x => x.HasValue).Distinct().ToList();
            foreach (var tableId in tables)
            {
                if (!tableId.HasValue) continue;
                // Each table lists only the row ids written for it.
                var rows = new List<int>();
                var formValue = taskWithNotes.Form.FirstOrDefault(x => x.Field.Id == tableId.Value);
                // New rows start after the task's highest existing row id. Example: existing rows
                // 0 and 3 give Max 3, so rowId becomes 4. With no rows, Max of an empty int? list
                // is null, giving -1 and then 0.
                var rowId = (formValue?.Rows?.Select(x => (int?)x.Id)?.ToList() ?? new List<int?>()).Max() ?? -1;
                rowId++;
                var lItems = poInfo.LineItems;
                // Open-only mode keeps lines that have shipped something (ItemShipped > 0) and
                // have nothing invoiced (ItemInvoiced == 0).
                if (_settings.GPSettings?.ImportOpenPOLinesOnly ?? false)
                    lItems = lItems?.Where(m => m.ItemShipped > 0 && m.ItemInvoiced == 0).ToList();

                // If lItems is null, i < null is false and the loop is skipped, leaving an empty
                // rows list for this table.
                for (int i = 0; i < lItems?.Count; i++)
                {
                    // Lines with no ordered quantity are skipped without using up a row id, so
                    // written rows stay consecutive.
                    if (lItems[i].ItemOrdered <= 0) continue;
                    foreach (var map in gPMapping)
                    {
                        // Only mappings whose field belongs to the current table produce cells;
                        // the other mappings are ignored for this table.
                        var field = _form?.FirstOrDefault(x => x.LocalId == map.FieldId && x.ParentId == tableId);

                        if (field == null) continue;
                        result.Add(CreateFieldValue(field.LocalId, rowId, map, lItems[i]));
                    }
                    // A row id is recorded even if no mapping produced a non-null cell for this
                    // line.
                    rows.Add(rowId);
                    rowId++;
                }

                // Appended after its cells, one entry per table.
                result.Add(new FormFieldValue
                {
                    FieldId = tableId.Value,
                    Rows = rows.Select(x => new RowInfo() { Id = x }).ToArray()
                });
            }

            // Drops the nulls returned for unmatched or header-less mappings.
            return result.Where(x => x != null).ToArray();
        }

        private FormFieldValue CreateFieldValue(int localId, int? rowId, ExternalSourceMapping map, GPPOLineItem lineItem, GPPOInfo info = null)
        {
            // A header mapping without PO info yields no value.
            if (string.IsNullOrWhiteSpace(map.Table) && info == null) return null;

            if (string.IsNullOrWhiteSpace(map.Table))
            {
                // Header names map to PO-level values; amounts are set both as Amount and as
                // Number, and the PO date as both Date and DueDate.
                if (map.TableField == "Vendor") return new FormFieldValue { FieldId = localId, RowId = rowId, Text = info.VendorID };
                if (map.TableField == "SubTotal") return new FormFieldValue { FieldId = localId, RowId = rowId, Amount = info.SubTotal, Number = info.SubTotal };
                if (map.TableField == "Tax") return new FormFieldValue { FieldId = localId, RowId = rowId, Amount = info.Tax, Number = info.Tax };
                if (map.TableField == "Freight") return new FormFieldValue { FieldId = localId, RowId = rowId, Amount = info.Freight, Number = info.Freight };
                if (map.TableField == "PO Date") return new FormFieldValue { FieldId = localId, RowId = rowId, Date = info.PODate, DueDate = info.PODate };
                if (map.TableField == "RemainingTotal") return new FormFieldValue { FieldId = localId, RowId = rowId, Amount = info.RemainingTotal, Number = info.RemainingTotal };
                if (map.TableField == "POStatus") return new FormFieldValue { FieldId = localId, RowId = rowId, Text = info.Status };
            }
            // Line-item names are checked for every mapping, including header mappings whose name
            // was not matched above; lineItem is only non-null when called from the row loop.
            if (map.TableField == "Id") return new FormFieldValue { FieldId = localId, RowId = rowId, Text = lineItem.ItemId };
            if (map.TableField == "LineId") return new FormFieldValue { FieldId = localId, RowId = rowId, Text = lineItem.LineId.ToString(), Number = lineItem.LineId };
            if (map.TableField == "LineNo") return new FormFieldValue { FieldId = localId, RowId = rowId, Text = lineItem.LineNo.ToString(), Number = lineItem.LineNo };
            if (map.TableField == "Description") return new FormFieldValue { FieldId = localId, RowId = rowId, Text = lineItem.ItemDescription };
            if (map.TableField == "Qty Remain") return new FormFieldValue { FieldId = localId, RowId = rowId, Number = lineItem.ItemRemain, Amount = lineItem.ItemRemain };
            if (map.TableField == "Qty Ordered") return new FormFieldValue { FieldId = localId, RowId = rowId, Number = lineItem.ItemOrdered, Amount = lineItem.ItemOrdered };
            if (map.TableField == "Qty Canceled") return new FormFieldValue { FieldId = localId, RowId = rowId, Number = lineItem.ItemCanceled, Amount = lineItem.ItemCanceled };
            if (map.TableField == "Qty Receipt") return new FormFieldValue { FieldId = localId, RowId = rowId, Number = lineItem.ItemOrdered, Amount = lineItem.ItemOrdered };
            if (map.TableField == "Qty Shipped") return new FormFieldValue { FieldId = localId, RowId = rowId, Number = lineItem.ItemShipped, Amount = lineItem.ItemShipped };
            if (map.TableField == "Qty Invoiced") return new FormFieldValue { FieldId = localId, RowId = rowId, Number = lineItem.ItemInvoiced, Amount = lineItem.ItemInvoiced };
            if (map.TableField == "Price") return new FormFieldValue { FieldId = localId, RowId = rowId, Number = lineItem.ItemPrice, Amount = lineItem.ItemPrice };
            if (map.TableField == "Total") return new FormFieldValue { FieldId = localId, RowId = rowId, Number = lineItem.ItemTotal, Amount = lineItem.ItemTotal };
            if (map.TableField == "GL Code") return new FormFieldValue { FieldId = localId, RowId = rowId, Text = lineItem.ItemGLCode };

            // Unrecognised names produce null, which BuildTaskChanges filters out.
            return null;
        }

        /// <summary>
        /// step is 1-based. When it falls within the Approvals length, only that group is checked;
        /// for example, step 2 reads Approvals[1]. Otherwise, including when step is null, any
        /// approval group is searched.
        /// </summary>
        private bool IsApprovedOnStep(TaskWithNotes task, int? step, int? userId)
        {
            if (step.HasValue && step.Value <= (task.Approvals?.Length ?? 0))
            {
                var approvals = task.Approvals[step.Value - 1];

                return approvals?.Any(p => IsPersonMadeApproval(p, userId)) ?? false;
            }
            else
                return task.Approvals?.Any(a => a != null && a.Any(p => IsPersonMadeApproval(p, userId))) ?? false;
        }

        /// <summary>
        /// A person counts only when their id equals userId and their choice is Approved or
        /// Rejected; other choices are ignored.
        /// </summary>
        private bool IsPersonMadeApproval(LorlerexApi.PersonApproval p, int? userId)
        {
            if (p == null)
                return false;

            if (p.Person?.Id != userId)
                return false;

            return p.Choice == LorlerexApi.ApprovalChoice.Approved || p.Choice == LorlerexApi.ApprovalChoice.Rejected;
        }

        /// <summary>
        /// The comment carries no approval choice, which sets it apart from the Approved and
        /// Acknowledged comments in DoPOMatching.
        /// </summary>
        private async Task FinishMatchingWithErrorAsync(TaskWithNotes task, string message)
        {
            var formValue = new AddCommentParams() { TaskId = task.Id };

            // we need to record error message to any additional field
            var localId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "System Message")?.FieldId;
            // The message is written only when a "System Message" mapping exists; otherwise the
            // comment is posted without form changes.
            if (localId.HasValue)
                formValue.FormChanges = new FormFieldValue[]
                {
                    new FormFieldValue()
                    {
                       FieldId = localId.Value,
                       Text = message
                    }
                };
            await _api.AddCommentOrThrowAsync(formValue).ConfigureAwait(false);
        }

        public void Dispose()
        {
            // dispose eConnect settings to prevent memory leak
            _eConnect?.Dispose();
        }
        /// <summary>
        /// Nothing is reported after import; the task is already completed.
        /// </summary>
        public Task NotifyImportResultAsync() => Task.CompletedTask;
    }
}
