/*
 * Turns the result of a QuickBooks export request back into task updates. On success it collects
 * result field values and a task history message per export type and passes them to the base
 * class's success processing; on any failure it logs the error and runs the base failure
 * processing instead. Bill paid-status results take a separate per-task loop that fills checkbox,
 * payment date, payment info, paid and remaining amount fields, finishing the task when fully paid
 * or writing only changed fields when partly paid. A finally block deletes captured screen files
 * and removes the request's tasks from the pending list on every path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Connector.Interfaces;

using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.LorlerexApi;
using TalraVan.Models.Import;
using TalraVan.Resources;
using TalraVan.QBExport;

using ZenleMex.Api;
using ZenleMex.Api.Requests;
using ZenleMex.Sync;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Base for QuickBooks export providers; result processing is static, so it needs only the
    /// result, API, container manager and logger, not a provider instance.
    /// </summary>
    public abstract class QBExportProvider : ExportProvider
    {
        /// <summary>
        /// Exporter factory handed in through the constructor and kept for derived providers.
        /// </summary>
        protected readonly IQBExporterFactory _exporterFactory;

        protected readonly TimeSpan CheckDuplicateInterval = TimeSpan.FromHours(12);

        public QBExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime, IQBExporterFactory exporterFactory) :
            base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            _exporterFactory = exporterFactory;
            // Overwrites the incoming setting: approval after export is on exactly when a step
            // field value is configured, and off otherwise.
            Settings.ApproveAfterExport = Settings.StepFieldValue != null;
        }

        /// <summary>
        /// Entry point for one export result. A null result or request throws before the try, so no
        /// cleanup runs then; after that every outcome ends in the finally block, and errors never
        /// leave this method because the catch swallows them.
        /// </summary>
        public static async Task ProcessExportResult(QBExportResult exportResult, ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, SyncId exportId)
        {
            if (exportResult == null) throw new ArgumentNullException(nameof(exportResult));
            if (exportResult.Request == null) throw new ArgumentNullException(nameof(exportResult.Request));

            // Held in a local so the finally block can delete these files and failure processing
            // can attach them to the task.
            var tmpFilesDic = exportResult.CapturedScreenFiles;
            bool repeatProcessing = false;
            try
            {
                // An already-existing document is neither a success nor a failure here: nothing is
                // written to the task, but the finally block still deletes the files and clears
                // the pending entry.
                if (exportResult.ErrorCode == QBProcessorError.DocumentAlreadyExists)
                {
                    return;
                }
                else if (exportResult.Request?.ExportType == QBExportType.BillSetPaidStatus)
                {
                    // Paid-status checks have their own per-task handling; returning here still
                    // runs the finally block, which also removes every task in BillPaidStatusTasks
                    // from PendingTasks.
                    await ProcessBillPaidStatusResultAsync(exportResult, api, containerManager, logger, exportId);
                    return;
                }
                else
                {
                    // Checks run in a fixed order: error code, error message, duplicate flag, then
                    // bill validation. The first that applies throws into the outer catch, which
                    // turns it into failure processing for the task.
                    if (exportResult.ErrorCode != null) throw new Exception(QBTools.BuildErrorDescription(exportResult.ErrorCode.Value, exportResult.ErrorMessage, SyncText.QB_UnableExport, false));
                    // Thrown as DetailsException so the catch below can log its details and read
                    // its RepeatProcessing flag.
                    if (exportResult.ErrorMessage != null) throw new DetailsException(exportResult.ErrorMessage);
                    if (exportResult.DuplicateFound == true)
                    {
                        // Duplicate-check requests get their own message so the log shows the
                        // duplicate came from a check rather than from a real export.
                        if (IsCheckDuplicateRequest(exportResult.Request.ExportType)) throw new Exception(SyncText.QB_CheckingDuplicate_DuplicateDocumentFound);
                        throw new Exception(SyncText.QB_DuplicateDocumentFound);
                    }
                    if (exportResult.BillValidateErrorMessage != null) throw new Exception(exportResult.BillValidateErrorMessage);
                    string taskHistoryMessage = null;
                    var fieldValues = new List<FormFieldValue>();
                    // A duplicate-check request only logs success; it adds no fields and no
                    // history message, yet still goes through success processing below.
                    if (IsCheckDuplicateRequest(exportResult.Request.ExportType))
                    {
                        logger.Log(SyncText.QB_CheckingDuplicateSuccess, exportResult.Request.TaskId);
                    }
                    else
                    {
                        // Each export type copies result data into fields whose ids the request
                        // configures; the TryAdd helpers skip fields that are not configured and
                        // values that are null. Export types without a case add nothing here.
                        switch (exportResult.Request.ExportType)
                        {
                            case QBExportType.ARInvoice:
                            case QBExportType.CreditMemo:
                                // The history message and invoice number need RefNumber, but the
                                // date and terms fields below are written whether or not it is
                                // present.
                                if (exportResult.RefNumber != null)
                                {
                                    if (exportResult.Request.ExportType == QBExportType.CreditMemo) taskHistoryMessage = $"CreditMemo number {exportResult.RefNumber} created";
                                    else taskHistoryMessage = $"Invoice number {exportResult.RefNumber} created";
                                    TryAddTextFieldValue(fieldValues, exportResult.Request.ResultARInvoiceNumberFieldId, exportResult.RefNumber);
                                    if (exportResult.Request.ResultGnCMemoFieldId != null && exportResult.Request.ResultGnCMemoTemplate != null)
                                    {
                                        // The memo template is a composite format string with {0}
                                        // replaced by the reference number, so "Inv {0}" with
                                        // RefNumber "1042" gives "Inv 1042". A malformed template
                                        // makes string.Format throw, which lands in the outer
                                        // catch as a failure.
                                        fieldValues.Add(new FormFieldValue { FieldId = exportResult.Request.ResultGnCMemoFieldId.Value, Text = string.Format(exportResult.Request.ResultGnCMemoTemplate, exportResult.RefNumber) });
                                    }
                                }
                                TryAddDateFieldValue(fieldValues, exportResult.Request.ResultARInvoiceTxnDateFieldId, exportResult.TxnDate);
                                TryAddDateFieldValue(fieldValues, exportResult.Request.ResultARInvoiceDueDateFieldId, exportResult.DueDate);
                                TryAddTextFieldValue(fieldValues, exportResult.Request.ResultARInvoiceTermsFieldId, exportResult.TermsFullName);
                                break;
                            case QBExportType.PurchaseOrder:
                                if (exportResult.RefNumber != null)
                                {
                                    taskHistoryMessage = $"Purchase Order number {exportResult.RefNumber} created";
                                }
                                TryAddTextFieldValue(fieldValues, exportResult.Request.ResultTxnIDFieldId, exportResult.TxnNumber);
                                TryAddTextFieldValue(fieldValues, exportResult.Request.ResultRefNumberFieldId, exportResult.RefNumber);
                                break;
                            case QBExportType.Bill:
                            case QBExportType.BillToBePaid:
                                // Bills store only the transaction id and set no history message.
                                TryAddTextFieldValue(fieldValues, exportResult.Request.ResultTxnIDFieldId, exportResult.TxnID);
                                break;
                            case QBExportType.Estimate:
                                if (exportResult.RefNumber != null)
                                {
                                    taskHistoryMessage = $"Estimate number {exportResult.RefNumber} created";
                                }
                                TryAddTextFieldValue(fieldValues, exportResult.Request.ResultTxnIDFieldId, exportResult.TxnID);
                                TryAddTextFieldValue(fieldValues, exportResult.Request.ResultRefNumberFieldId, exportResult.RefNumber);
                                break;
                            // The "Changing" export types only set a history message; no result
                            // fields are written for them.
                            case QBExportType.EstimateChanging:
                                if (exportResult.RefNumber != null)
                                {
                                    taskHistoryMessage = $"Estimate number {exportResult.RefNumber} modified";
                                }
                                break;
                            case QBExportType.SalesOrder:
                                if (exportResult.RefNumber != null)
                                {
                                    taskHistoryMessage = $"Sales Order number {exportResult.RefNumber} created";
                                }
                                TryAddTextFieldValue(fieldValues, exportResult.Request.ResultTxnIDFieldId, exportResult.TxnID);
                                TryAddTextFieldValue(fieldValues, exportResult.Request.ResultRefNumberFieldId, exportResult.RefNumber);
                                break;
                            case QBExportType.SalesOrderChanging:
                                if (exportResult.RefNumber != null)
                                {
                                    taskHistoryMessage = $"Sales Order number {exportResult.RefNumber} modified";
                                }
                                break;
                            case QBExportType.PurchaseOrderChanging:
                                if (exportResult.RefNumber != null)
                                {
                                    taskHistoryMessage = $"Purchase Order number {exportResult.RefNumber} modified";
                                }
                                break;
                        }

                        // Logged for every export type that is not a duplicate check, including
                        // types with no case in the switch.
                        logger.Log(SyncText.ExportTaskSaved, exportResult.Request.TaskId);
                    }

                    try
                    {
                        // An empty field list is passed as null rather than as an empty array.
                        await ExportProvider.ProcessTaskAfterSuccessExportAsync(exportResult.Request.TaskId, exportResult.Request.CloseAfterExport, exportResult.Request.ApproveAfterExport, taskHistoryMessage, fieldValues.Any() ? fieldValues.ToArray() : null, api, logger, containerManager,
                                exportResult.Request.StepFieldValue, exportResult.Request.ErrorApprovalPerson, exportResult.Request.ReturnStepOnError, exportResult.Request.SkipOtherStepsRerequest, false, exportId);
                    }
                    catch (Exception ex)
                    {
                        // Wrapping gives a short message for ex.Message and a longer one with the
                        // inner message as details; the catch below logs both and then runs
                        // failure processing for the same task.
                        throw new DetailsException(string.Format(SyncText.ProcessTaskExceptionShort, exportResult.Request.TaskId), string.Format(SyncText.ProcessTaskException, exportResult.Request.TaskId, ex.Message), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // For DetailsException the details are logged first, followed by the plain
                // message.
                if (ex is DetailsException dex)
                {
                    repeatProcessing = dex.RepeatProcessing;
                    if (dex.MessageDetails != null) await logger.LogErrorAsync(SyncText.ExportTaskAborted, exportResult.Request.TaskId.ToString() ?? "", dex.MessageDetails);
                }
                await logger.LogErrorAsync(SyncText.ExportTaskAborted, exportResult.Request.TaskId.ToString() ?? "", ex.Message);
                // Failure processing receives the error text and the captured files; if it throws
                // too, that error is only logged, so the finally block still runs and nothing
                // propagates.
                try
                {
                    await ExportProvider.ProcessTaskAfterFailureExportAsync(exportResult.Request.TaskId, exportResult.Request.StepFieldValue, exportResult.Request.ErrorApprovalPerson, exportResult.Request.ReturnStepOnError, exportResult.Request.SkipOtherStepsRerequest, ex.Message, null, api, logger, containerManager, exportId, null, tmpFilesDic);
                }
                catch (Exception ex2)
                {
                    await logger.LogErrorAsync(SyncText.ProcessTaskException, exportResult.Request.TaskId, ex2.Message);
                    await logger.LogErrorAsync(SyncText.ProcessTaskExceptionShort, exportResult.Request.TaskId);
                }
            }
            finally
            {
                // Runs on every path, early returns included. The task is removed from
                // PendingTasks only when its id is not the default value; paid-status requests
                // also remove all of their bill tasks.
                ApiHelpers.DeleteFiles(tmpFilesDic);
                if (exportResult.Request.TaskId != default) containerManager.Container.PendingTasks.Remove(exportResult.Request.FormId, exportResult.Request.TaskId);
                if (exportResult.Request.BillPaidStatusTasks != null) containerManager.Container.PendingTasks.Remove(exportResult.Request.FormId, exportResult.Request.BillPaidStatusTasks.Select(m => m.TaskId).ToArray());
            }
        }

        /// <summary>
        /// WebTaskLink returns the web URL of the task from the API endpoints,
        /// InvoiceNumberTextField returns the task's form value with code "Invoice Number", and any
        /// other memo type returns null.
        /// </summary>
        protected async Task<string> GetMemo(QBBuildMemoType memoType, Dictionary<int, FieldMetaData> parentDic, IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task)
        {
            switch (memoType)
            {
                case QBBuildMemoType.WebTaskLink:
                    return (await Api.GetEndpoints()).Base.GetWebTaskUrl(task.Id);
                case QBBuildMemoType.InvoiceNumberTextField:
                    var codeValues = FormHelper.GetFormValueCodes(parentDic, form, task, null, -1);
                    return codeValues.StringFormValueByCode("Invoice Number");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Duplicate-check requests only look for the document in QuickBooks; they create nothing.
        /// </summary>
        private static bool IsCheckDuplicateRequest(QBExportType exportType) =>
            exportType == QBExportType.InvoiceDuplicate || exportType == QBExportType.CreditMemoDuplicate
            || exportType == QBExportType.VendorCreditDuplicate || exportType == QBExportType.BillDuplicate;

        /// <summary>
        /// Stores both the date and its text in the current culture's short date pattern ("d");
        /// nothing is added when either the field id or the date is missing.
        /// </summary>
        private static void TryAddDateFieldValue(List<FormFieldValue> changes, int? fieldId, DateTime? date)
        {
            if (fieldId == null || date == null) return;
            changes.Add(new FormFieldValue { FieldId = fieldId.Value, Date = date.Value, Text = date.Value.ToString("d") });
        }

        /// <summary>
        /// Only a null text is skipped; an empty string is still added as a field value.
        /// </summary>
        private static void TryAddTextFieldValue(List<FormFieldValue> changes, int? fieldId, string text)
        {
            if (fieldId == null || text == null) return;
            changes.Add(new FormFieldValue { FieldId = fieldId.Value, Text = text });
        }

        /// <summary>
        /// Result-level errors and a null PaidStatuses list throw to the outer catch, which only
        /// logs the ids of all bill tasks; none of them gets failure processing then. Each status
        /// has its own try, so one failing task does not stop the rest, and in real-time mode a
        /// failed task is put back into PendingPaidStatusTasks.
        /// </summary>
        private static async Task ProcessBillPaidStatusResultAsync(QBExportResult exportResult, ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, SyncId exportId)
        {
            try
            {
                if (exportResult.ErrorCode != null) throw new Exception(QBTools.BuildErrorDescription(exportResult.ErrorCode.Value, exportResult.ErrorMessage, SyncText.QB_UnableExport, false));
                if (exportResult.ErrorMessage != null) throw new DetailsException(exportResult.ErrorMessage);

                if (exportResult.PaidStatuses == null) throw new Exception("paid status list is empty");

                foreach (var paidStatus in exportResult.PaidStatuses)
                {
                    try
                    {
                        TaskWithNotes task = await TaskHelper.ReadTaskAsync(paidStatus.TaskId, api, logger);
                        // Tasks that could not be read or are already closed are skipped without
                        // any change, including to PendingPaidStatusTasks.
                        if (!IsTaskOpened(task))
                        {
                            continue;
                        }
                        else if (paidStatus.IsMultipleBillsFound)
                        {
                            // When several bills match, the task fails with a message carrying
                            // their count and leaves the pending paid-status list.
                            var message = string.Format(SyncText.CheckingQBPaidStatusResultMultipleBills, paidStatus.MultipleBillsCount);

                            LogDetails(paidStatus, message, logger);

                            await ProcessTaskAfterFailureExportAsync(paidStatus.TaskId, exportResult.Request.StepFieldValue, exportResult.Request.ErrorApprovalPerson, exportResult.Request.ReturnStepOnError, exportResult.Request.SkipOtherStepsRerequest, message, null, api, logger, containerManager, exportId);
                            containerManager.Container.PendingPaidStatusTasks.Remove(exportResult.Request.FormId, paidStatus.TaskId);
                        }
                        else if (paidStatus.IsPaid == null)
                        {
                            // A null IsPaid means no bill was found; the task fails and leaves the
                            // pending paid-status list.
                            LogDetails(paidStatus, SyncText.CheckingQBPaidStatusResultBillNotFound, logger);

                            await ProcessTaskAfterFailureExportAsync(paidStatus.TaskId, exportResult.Request.StepFieldValue, exportResult.Request.ErrorApprovalPerson, exportResult.Request.ReturnStepOnError, exportResult.Request.SkipOtherStepsRerequest, SyncText.CheckingQBPaidStatusResultBillNotFound, null, api, logger, containerManager, exportId);
                            containerManager.Container.PendingPaidStatusTasks.Remove(exportResult.Request.FormId, paidStatus.TaskId);
                        }
                        else if (paidStatus.IsPaid == true)
                        {
                            // Fully paid: the checkbox is checked, and each of the four result
                            // fields gets either its computed value or, when that is not built, a
                            // value holding only the field id.
                            var formValues = new List<FormFieldValue>();
                            if (exportResult.Request.ResultCheckboxFieldId != null) formValues.Add(new FormFieldValue { FieldId = exportResult.Request.ResultCheckboxFieldId.Value, CheckMark = Checkmark.Checked });

                            // forceChange stays true unless a payment date value is built, which
                            // needs exactly one payment. With two payments, for example, no date
                            // value is built, so each payment's info text then includes its amount
                            // and date.
                            bool forceChange = true;
                            if (BuildPaymentDateFieldValueIfRequired(exportResult, paidStatus, logger, out var paymentDateFieldValue)) { forceChange = false; formValues.Add(paymentDateFieldValue); }
                            else if (exportResult.Request.ResultPaymentDateFieldId != null) formValues.Add(new FormFieldValue { FieldId = exportResult.Request.ResultPaymentDateFieldId.Value });

                            if (BuildPaymentInfoFieldValueIfRequired(exportResult, paidStatus, forceChange, out var paymentInfoFieldValue)) formValues.Add(paymentInfoFieldValue);
                            else if (exportResult.Request.ResultPaymentInfoFieldId != null) formValues.Add(new FormFieldValue { FieldId = exportResult.Request.ResultPaymentInfoFieldId.Value });

                            if (BuildPaidAmountFieldValueIfRequired(exportResult, paidStatus, out var paidAmountFieldValue)) formValues.Add(paidAmountFieldValue);
                            else if (exportResult.Request.ResultPaidAmountFieldId != null) formValues.Add(new FormFieldValue { FieldId = exportResult.Request.ResultPaidAmountFieldId.Value });

                            if (BuildRemainingAmountFieldValueIfRequired(exportResult, paidStatus, out var remainingFieldValue)) formValues.Add(remainingFieldValue);
                            else if (exportResult.Request.ResultRemainingAmountFieldId != null) formValues.Add(new FormFieldValue { FieldId = exportResult.Request.ResultRemainingAmountFieldId.Value });

                            // Success processing without a history message; the task then leaves
                            // the pending paid-status list.
                            await ProcessTaskAfterSuccessExportAsync(paidStatus.TaskId, exportResult.Request.CloseAfterExport, exportResult.Request.ApproveAfterExport, null, formValues.Any() ? formValues.ToArray() : null, api, logger, containerManager, stepFieldValue: exportResult.Request.StepFieldValue, errorApprovalPerson: exportResult.Request.ErrorApprovalPerson, returnStepOnError: exportResult.Request.ReturnStepOnError, skipOtherStepsRerequest: exportResult.Request.SkipOtherStepsRerequest, includeFinishedTasks: false, exportId: exportId);
                            containerManager.Container.PendingPaidStatusTasks.Remove(exportResult.Request.FormId, paidStatus.TaskId);
                        }
                        else if (paidStatus.IsPaid == false)
                        {
                            // Partly paid: only changed fields are written and the task stays
                            // open; in real-time mode it is queued again so it is checked on a
                            // later pass.
                            await UpdateTaskPartialPaidStatusAsync(task, exportResult, paidStatus, api, logger);

                            if (exportResult.Request.IsRealTime) containerManager.Container.PendingPaidStatusTasks.AddIfNotPending(exportResult.Request.FormId, paidStatus.TaskId);
                        }
                    }
                    catch (Exception ex)
                    {
                        await logger.LogErrorAsync(SyncText.CheckingQBPaidStatusResultFailedTask, paidStatus.TaskId, ex.ToString());
                        if (exportResult.Request.IsRealTime) containerManager.Container.PendingPaidStatusTasks.AddIfNotPending(exportResult.Request.FormId, paidStatus.TaskId);
                    }
                }
            }
            catch (Exception ex)
            {
                // Request and list are read null-safely so this logging path cannot throw on a
                // missing request or task list.
                int[] taskIds = exportResult.Request?.BillPaidStatusTasks?.Select(m => m.TaskId).ToArray();
                await logger.LogErrorAsync(SyncText.CheckingQBPaidStatusResultFailedTasks, string.Join(",", taskIds ?? Enumerable.Empty<int>()), ex.ToString());
            }
        }

        /// <summary>
        /// Compares each configured field's saved value on the task with the newly computed one and
        /// sends only the differences as a single comment. Every error is logged and swallowed, so
        /// the caller can still re-queue the task.
        /// </summary>
        private static async Task UpdateTaskPartialPaidStatusAsync(TaskWithNotes task, QBExportResult exportResult, QBPaidStatus paidStatus, ApiCommunicator api, IWorkerLogger logger)
        {
            try
            {
                var formValues = new List<FormFieldValue>();
                bool forceChange = true;

                DateTime? savedPaymentDate = null;
                if (exportResult.Request.ResultPaymentDateFieldId != null)
                {
                    // A null task or form yields a null saved value, so any computed value counts
                    // as a change.
                    savedPaymentDate = task?.Form?.FirstOrDefault(m => m.Field.Id == exportResult.Request.ResultPaymentDateFieldId.Value)?.Date;
                    // Same rule as the fully-paid path: a built payment date value turns off dates
                    // and amounts in the info text below.
                    if (BuildPaymentDateFieldValueIfRequired(exportResult, paidStatus, logger, out var paymentDateFieldValue)) forceChange = false;
                    // When no date value is built (not exactly one payment) but a date is saved, a
                    // value with only the field id is sent; when both are null nothing is sent.
                    if (savedPaymentDate != paymentDateFieldValue?.Date) formValues.Add(paymentDateFieldValue ?? new FormFieldValue { FieldId = exportResult.Request.ResultPaymentDateFieldId.Value });
                }

                string savedPaymentInfo = null;
                if (exportResult.Request.ResultPaymentInfoFieldId != null)
                {
                    savedPaymentInfo = task?.Form?.FirstOrDefault(m => m.Field.Id == exportResult.Request.ResultPaymentInfoFieldId.Value)?.Text;
                    // Only the out value is used; it is null when there are no payments.
                    BuildPaymentInfoFieldValueIfRequired(exportResult, paidStatus, forceChange, out var paymentInfoFieldValue);
                    if (savedPaymentInfo != paymentInfoFieldValue?.Text) formValues.Add(paymentInfoFieldValue ?? new FormFieldValue { FieldId = exportResult.Request.ResultPaymentInfoFieldId.Value });
                }

                decimal? savedPaidAmount = null;
                if (exportResult.Request.ResultPaidAmountFieldId != null)
                {
                    savedPaidAmount = task?.Form?.FirstOrDefault(m => m.Field.Id == exportResult.Request.ResultPaidAmountFieldId.Value)?.Decimal;
                    BuildPaidAmountFieldValueIfRequired(exportResult, paidStatus, out var paidAmountFieldValue);
                    // Null is treated as 0 on both sides, so a saved null against a computed 0
                    // sends nothing, while saved 50 against computed 75 sends the new value.
                    if ((savedPaidAmount ?? 0) != (paidAmountFieldValue?.Amount ?? 0)) formValues.Add(paidAmountFieldValue ?? new FormFieldValue { FieldId = exportResult.Request.ResultPaidAmountFieldId.Value });
                }

                decimal? savedRemainingAmount = null;
                if (exportResult.Request.ResultRemainingAmountFieldId != null)
                {
                    savedRemainingAmount = task?.Form?.FirstOrDefault(m => m.Field.Id == exportResult.Request.ResultRemainingAmountFieldId.Value)?.Decimal;
                    BuildRemainingAmountFieldValueIfRequired(exportResult, paidStatus, out var remainingFieldValue);
                    // Same null-as-zero comparison as for the paid amount.
                    if ((savedRemainingAmount ?? 0) != (remainingFieldValue?.Amount ?? 0)) formValues.Add(remainingFieldValue ?? new FormFieldValue { FieldId = exportResult.Request.ResultRemainingAmountFieldId.Value });
                }

                if (formValues.Any())
                {
                    AddTaskResponse response = null;
                    Exception error = null;
                    try
                    {
                        // The exception is captured instead of rethrown so the log line below can
                        // combine the server error text with its message.
                        response = await api.AddCommentOrThrowAsync(new AddCommentParams { TaskId = paidStatus.TaskId, FormChanges = formValues.ToArray() });
                    }
                    catch (Exception addException)
                    {
                        error = addException;
                    }
                    var updatedTask = response?.TaskWithNotes;
                    // Logged whenever no updated task comes back, with the exception message
                    // appended when there was one.
                    if (updatedTask == null) await logger.LogErrorAsync(string.Format(SyncText.ExportServerError, paidStatus.TaskId) + (error == null ? string.Empty : ": " + error.Message));
                }
            }
            catch (Exception ex)
            {
                await logger.LogErrorAsync(SyncText.CheckingQBPaidStatusResultPartialUpdateFailed, paidStatus.TaskId, ex.ToString());
            }
        }

        /// <summary>
        /// Builds a value only when the payment date field is configured and there is exactly one
        /// payment; returns true even when that payment's date is null. The logger may be null.
        /// </summary>
        private static bool BuildPaymentDateFieldValueIfRequired(QBExportResult exportResult, QBPaidStatus paidStatus, IWorkerLogger logger, out FormFieldValue fieldValue)
        {
            fieldValue = null;
            if (exportResult.Request.ResultPaymentDateFieldId != null)
            {
                if (paidStatus.Payments?.Length == 1)
                {
                    fieldValue = new FormFieldValue { FieldId = exportResult.Request.ResultPaymentDateFieldId.Value, Date = paidStatus.Payments.First().PaymentDate };
                    // SpecifyKind only relabels the kind as UTC; the ticks, and so the clock time,
                    // stay the same.
                    if (fieldValue.Date != null) fieldValue.Date = DateTime.SpecifyKind(fieldValue.Date.Value, DateTimeKind.Utc);
                    logger?.Log($"Check date field value: '{fieldValue.Date}', '{fieldValue.Date?.Kind}', '{fieldValue.Date?.Ticks}'.");
                }
            }
            return fieldValue != null;
        }

        /// <summary>
        /// Joins one text per payment with ", "; with no payments, or no configured field, no value
        /// is built and false is returned.
        /// </summary>
        private static bool BuildPaymentInfoFieldValueIfRequired(QBExportResult exportResult, QBPaidStatus paidStatus, bool includeDateInPaymentInfo, out FormFieldValue fieldValue)
        {
            fieldValue = null;
            if (exportResult.Request.ResultPaymentInfoFieldId != null)
            {
                if (paidStatus.Payments?.Any() == true)
                {
                    fieldValue = new FormFieldValue { FieldId = exportResult.Request.ResultPaymentInfoFieldId.Value, Text = string.Join(", ", paidStatus.Payments.Select(m => BuildPaymentInfoStr(m, includeDateInPaymentInfo, paidStatus))) };
                }
            }
            return fieldValue != null;
        }

        /// <summary>
        /// Absolute value of the summed payment amounts, null amounts counting as 0; payments of
        /// -40 and -60 give 100. Whenever the field is configured a value is built, even with no
        /// payments, when it is 0.
        /// </summary>
        private static bool BuildPaidAmountFieldValueIfRequired(QBExportResult exportResult, QBPaidStatus paidStatus, out FormFieldValue fieldValue)
        {
            fieldValue = null;
            if (exportResult.Request.ResultPaidAmountFieldId != null)
            {
                fieldValue = new FormFieldValue { FieldId = exportResult.Request.ResultPaidAmountFieldId.Value };
                fieldValue.Amount = Math.Abs(paidStatus.Payments?.Sum(m => m.Amount ?? 0) ?? 0);
            }
            return fieldValue != null;
        }

        /// <summary>
        /// AmountDue plus the signed sum of the payments, nulls counting as 0; AmountDue 250 with
        /// payments of -40 and -60 gives 150.
        /// </summary>
        private static bool BuildRemainingAmountFieldValueIfRequired(QBExportResult exportResult, QBPaidStatus paidStatus, out FormFieldValue fieldValue)
        {
            fieldValue = null;
            if (exportResult.Request.ResultRemainingAmountFieldId != null)
            {
                fieldValue = new FormFieldValue { FieldId = exportResult.Request.ResultRemainingAmountFieldId.Value };
                fieldValue.Amount = (paidStatus.AmountDue ?? 0) + (paidStatus.Payments?.Sum(m => m.Amount ?? 0) ?? 0);
            }
            return fieldValue != null;
        }

        /// <summary>
        /// Writes one log entry: a header line with the task id and title, followed by each detail
        /// line from the status.
        /// </summary>
        private static void LogDetails(QBPaidStatus paidStatus, string title, IWorkerLogger logger)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Task {paidStatus.TaskId}, {title}");
            if (paidStatus.LogDetails != null)
            {
                foreach (string logDetail in paidStatus.LogDetails) sb.AppendLine(logDetail);
            }
            logger.Log(sb.ToString());
        }

        /// <summary>
        /// A task counts as open only when it could be read and has no close date.
        /// </summary>
        private static bool IsTaskOpened(TaskWithNotes task)
        {
            return task != null && task.CloseDate == null;
        }

        /// <summary>
        /// A null payment yields an empty string, which still takes a slot between the ", "
        /// separators of the joined text. The two known payment types get short labels; any other
        /// type is written as it stands.
        /// </summary>
        private static string BuildPaymentInfoStr(QBBillLinkedPaymentInfo payment, bool includeDateInPaymentInfo, QBPaidStatus paidStatus)
        {
            if (payment == null) return "";

            var sb = new StringBuilder();
            if (payment.PaymentType == "BillPaymentCreditCard") sb.Append("Credit card");
            else if (payment.PaymentType == "BillPaymentCheck")
            {
                sb.Append("Check");
                if (!string.IsNullOrEmpty(payment.RefNumber)) sb.Append(": " + payment.RefNumber);
            }
            else sb.Append(payment.PaymentType);

            // On the partly paid path IsPaid is false, so amounts are always included there, even
            // when dates are left out.
            if ((includeDateInPaymentInfo || paidStatus.IsPaid == false) && payment.Amount != null) { sb.Append(", Amount " + payment.Amount.Value.ToString("G")); }
            if (includeDateInPaymentInfo && payment.PaymentDate != null) { sb.Append(" (" + payment.PaymentDate.Value.ToString("d") + ")"); }
            return sb.ToString();
        }
    }
}
