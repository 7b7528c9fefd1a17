/*
 * Reads the payment status of each task's SAP source document and writes it back into the task's
 * paid-status fields. ExportTaskAsync filters out tasks that are pending or already approved on
 * the configured step. It then takes the document number and company code from the form and
 * queries an SAP provider built by the factory. ProcessPaymentStatusResultAsync checks the result,
 * converts the status for each target field type, and posts a task comment only when the paid
 * status actually changes. In real-time mode the task is marked pending in the shared container
 * while the write runs and unmarked in the finally block, so a concurrent run skips it.
 */
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api.Exceptions;
using ZenleMex.Api.Requests;
using ZenleMex.Api;
using ZenleMex.Sync;
using ZenleMex.ImportExport;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SAP_PaymentStatusResult = Connector.Interfaces.SAP_PaymentStatusResult;

namespace ZenleMex.ImportExport
{
    public class SAPCheckingPaidProvider : ExportProvider
    {
        private ISAPExporterFactory _exporterFactory;

        protected override bool ReadTaskOnExport => false;

        public SAPCheckingPaidProvider(
            int formId,
            IReadOnlyCollection<FieldMetaData> form,
            ExportSettings settings,
            ApiCommunicator api,
            SyncItemsContainerManager containerManager,
            IWorkerLogger logger,
            bool isRealTime,
            ISAPExporterFactory exporterFactory) 
            : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            // Missing SAP settings throw JobAbortException from the constructor, so no task is
            // ever processed without them.
            if (settings.SAPSettings == null)
                throw new JobAbortException(SyncText.ExportSAPSettingsNotSpecified, (Exception)null);
            _exporterFactory = exporterFactory;
            // Approval after export is overwritten here: it is on exactly when a step field value
            // is configured, whatever the settings held before.
            Settings.ApproveAfterExport = Settings.StepFieldValue.HasValue;
        }

        protected override async Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            // The pending mark is set only around the comment write in
            // ProcessPaymentStatusResultAsync, so a task seen here as pending is currently being
            // written and is skipped.
            if (IsRealTime && Container.PendingPaidStatusTasks.IsPending(FormId, task.Id))
                return false;
            GetTaskResponse taskResponse = null;
            // Fetching the task is best-effort: retry, cancellation and token errors propagate,
            // while any other failure leaves taskResponse null and the approval check below is
            // skipped.
            try
            {
                taskResponse = await Api.GetTaskOrThrowAsync(task.Id);
            }
            catch (Exception ex) when (ex is JobRetryException || ex is OperationCanceledException
                || ex is TokenRequiredException)
            {
                throw;
            }
            catch (Exception)
            {
            }
            // When TaskHelper reports the task approved on the configured step, checked with the
            // container user's id, the task is not exported.
            if (taskResponse?.TaskWithNotes != null &&
                TaskHelper.IsApprovedOnStep(taskResponse.TaskWithNotes, Settings.StepFieldValue, Container?.User?.Id)
                ) return false;

            Logger.Log(SyncText.ExportProcessTaskSAP, task.Id, Settings.SAPSettings.Server,
                Settings.SAPSettings.SystemId, Settings.SAPSettings.ClientId);

            // получим словарь колонок Таблицы
            var parentDic = FormHelper.GetTableDic(Form);
            var values = FormHelper.GetFormValues(parentDic, task);
            var byCodeValues = FormHelper.GetFormValueCodes(parentDic, Form, task);

            // The document number is the text of the source document field, and the company code
            // is the "Code" column of the "Company code" catalog value. A missing code throws
            // before SAP is contacted.
            string sapDocNumber = FormHelper.GetFormValue(values, Settings.SourceDocumentFieldId)?.GetText();
            string companyCode = byCodeValues.CatalogFormValueByCode("Company code", "Code")
                ?? throw new ArgumentException("Field 'Company code' must be set.");

            if (string.IsNullOrWhiteSpace(sapDocNumber))
                throw new Exception(SyncText.SAP_DocumentNumberNotSpecified);

            // The provider wrapper serves this single status query and is disposed afterwards.
            using (ISAPProviderWrapper sapProvider = _exporterFactory.CreateSAPProvider(Settings.SAPSettings))
            {
                SAP_PaymentStatusResult paymentStatusResult = sapProvider.GetPaymentStatus(sapDocNumber, companyCode);

                return await ProcessPaymentStatusResultAsync(task, values, sapDocNumber, paymentStatusResult);
            }
        }

        async Task<bool> ProcessPaymentStatusResultAsync(TaskWithNotes task,
            Dictionary<int, FormValue> values, string sapDocNumber,
            SAP_PaymentStatusResult paymentStatusResult)
        {
            // A missing or reversed document fails the task with an exception, whereas an unposted
            // document is only skipped by returning false.
            if (paymentStatusResult == null)
            {
                throw new Exception(
                    string.Format(SyncText.SAP_DocumentNotFound, sapDocNumber));
            }

            if (paymentStatusResult.DocumentReversed)
            {
                throw new Exception(
                    string.Format(SyncText.SAP_DocumentIsReversed, sapDocNumber));
            }

            if (!paymentStatusResult.DocumentPosted)
            {
                // документ еще не проведен - пропустить задачу
                return false;
            }

            // получим текущее значение платёжного статуса
            object changePaidStatusToFieldValue = paymentStatusResult.PaymentStatus;

            // The raw status is the default for the change field. A checkmark field gets it
            // converted to bool, and a catalog field gets a guid through the header mapping of
            // column 0. Any other field type keeps the raw status, which BuildFieldValue writes as
            // text.
            FormValue changePaidStatusFieldValue = FormHelper.GetFormValue(values, Settings.ChangePaidStatusFieldId);
            if (changePaidStatusFieldValue is FormValueCheckmark)
            {
                changePaidStatusToFieldValue =
                    ((FormValueCheckmark)changePaidStatusFieldValue)
                        .ConvertToBoolean(paymentStatusResult.PaymentStatus);
            }
            else if (changePaidStatusFieldValue is FormValueCatalog)
            {
                var mapping = ((FormValueCatalog)changePaidStatusFieldValue).GetHeaderIndexMapping(0);
                changePaidStatusToFieldValue =
                    ((FormValueCatalog)changePaidStatusFieldValue)
                    .ConvertPaymentStatusToGuid(paymentStatusResult.PaymentStatus, mapping);
            }

            // Only a checkmark paid-status field gets a converted value; for any other type the
            // raw status is compared and written.
            FormValue paidStatusFieldValue = FormHelper.GetFormValue(values, Settings.PaidStatusFieldId);
            object toFieldValue = paymentStatusResult.PaymentStatus;
            if (paidStatusFieldValue is FormValueCheckmark)
            {
                toFieldValue = ((FormValueCheckmark)paidStatusFieldValue).ConvertToBoolean(paymentStatusResult.PaymentStatus);
            }

            // проверить заполнено и отличается
            if (toFieldValue == null || toFieldValue.Equals(paidStatusFieldValue?.GetObject()))
                return false;

            // установить в поле Платёжный статус статус полученный из SAP
            var formFieldsValues = new List<FormFieldValue>
            {
                BuildFieldValue(Settings.ChangePaidStatusFieldId, changePaidStatusToFieldValue),
                BuildFieldValue(Settings.PaidStatusFieldId, toFieldValue)
            }.Where(v => v != null).ToList();
            AddTaskResponse response = null;
            Exception taskEx = null;
            bool result;

            // The pending mark must be set before the API call, and the finally block below clears
            // it on every outcome, including rethrown exceptions.
            if (IsRealTime)
            {
                Container.PendingPaidStatusTasks.AddIfNotPending(FormId, task.Id);
            }

            // Retry, cancellation and token errors are rethrown unchanged. Any other error is kept
            // and rethrown by ProcessExportResult with the task id, after the pending mark is
            // cleared.
            try
            {
                response = await Api.AddTasksCommentOrThrowAsync(
                    task.Id, Settings.ApproveAfterExport,
                    formFieldsValues.ToArray());
            }
            catch (Exception ex) when (ex is JobRetryException || ex is OperationCanceledException
                || ex is TokenRequiredException)
            {
                throw;
            }
            catch (Exception ex)
            {
                taskEx = ex;
            }
            finally
            {
                if (IsRealTime)
                    Container.PendingPaidStatusTasks.Remove(FormId, task.Id);
            }

            // Success is the IsSuccess flag of the first action result. No response, or an empty
            // result list, counts as failure.
            result = response?.ActionResults.FirstOrDefault()?.IsSuccess ?? false;
            ProcessExportResult(FormId, task.Id, result, taskEx);
            return result;
        }

        /// <summary>
        /// A bool goes into a checkmark, anything else as text; no field, no change.
        /// </summary>
        private static FormFieldValue BuildFieldValue(int? fieldId, object value) =>
            !fieldId.HasValue ? null
            : value is bool b ? new FormFieldValue { FieldId = fieldId.Value, CheckMark = b.ToCheckmark() }
            : new FormFieldValue { FieldId = fieldId.Value, Text = value?.ToString() };

        /// <summary>
        /// A failed write fails the task's export; otherwise the outcome is logged.
        /// </summary>
        private void ProcessExportResult(int formId, int taskId, bool result, Exception ex)
        {
            if (ex != null)
                throw new Exception(string.Format(SyncText.ProcessTaskException, taskId, ex.Message), ex);
            // Reached only when the write raised no error; a false result is logged rather than
            // thrown.
            Logger.Log(result ? $"Task {taskId}: paid status written (form {formId})." : $"Task {taskId}: paid status was not written (form {formId}).");
        }
    }
}
