/*
 * Builds a QuickBooks estimate-modification request and passes it to the exporter service client.
 * The estimate to change is identified by the reference number read from the form field named by
 * Settings.SourceDocumentFieldId. Company-file resolution, lazy mapping setup and pending-task
 * dispatch follow the same order as the estimate-add export. CreateEstimateMod applies header
 * mappings only, and FillEstimateModField writes only Memo.
 */
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Sync;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Estimate modification export provider
    /// </summary>
    public class QBEstimateModExportProvider : QBExportProvider
    {
        public QBEstimateModExportProvider(int formId, System.Collections.Generic.IReadOnlyCollection<FieldMetaData> form, ExportSettings settings,
            ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger,
            bool isRealTime, IQBExporterFactory exporterFactory, bool isCheckingDuplicateOnly = false)
            : base(formId, form, settings, api, containerManager, logger, isRealTime, exporterFactory)
        { }

        /// <summary>
        /// Returns false unless it throws: missing reference number, or a dispatch error other than
        /// an aborted channel.
        /// </summary>
        protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.ExportProcessTask, task.Id);

            var parentDic = FormHelper.GetTableDic(Form);
            var formValues = FormHelper.GetFormValues(parentDic, task);

            // A missing or blank reference number stops the export before any request is built or
            // any task is marked pending.
            var refNumber = FormHelper.GetFormValue(formValues, Settings.SourceDocumentFieldId)?.GetText();
            if (string.IsNullOrWhiteSpace(refNumber))
                throw new Exception(SyncText.QB_EstimateNumberFieldNotSpecified);

            var request = new QBExportRequest
            {
                TaskId = task.Id,
                FormId = FormId,
                FormName = Settings.Name,
                SyncId = Settings.Id,
                CloseAfterExport = Settings.CloseAfterExport,
                ApproveAfterExport = Settings.ApproveAfterExport,
                StepFieldValue = Settings.StepFieldValue,
                ErrorApprovalPerson = Settings.ErrorApprovalPerson,
                ReturnStepOnError = Settings.ReturnStepOnError,
                SkipOtherStepsRerequest = Settings.SkipOtherStepsRerequest,
            };

            if (Settings.QBDataSourceId != null)
            {
                QBHelper.GetCompanyFileNameForFormWithDataSource(
                    Form, task, Settings.QBDataSourceId, Settings.QBDataSourceFieldId,
                    Container, out var databaseName, out var companyName);
                request.FileName = databaseName;
                request.CompanyName = companyName;
            }
            else
            {
                request.FileName = QBHelper.GetCompanyFileNameFromForm(FormHelper.GetFormValueCodes(parentDic, Form, task), Settings);
                if (request.FileName != Settings.Database)
                    Logger.Log($"Export task #{request.TaskId} using '{request.FileName}' company file.");
            }

            // Built from the estimate-modification field list and cached on Settings for later
            // tasks.
            if (Settings.QBMapping == null)
            {
                Settings.QBMapping = BaseSettings.BuildMappingForFormFields(Form, QBFields.EstimateModExport_Fields);
            }

            request.ExportType = QBExportType.EstimateMod;
            request.EstimateMod = CreateEstimateMod(task, parentDic, Settings.QBMapping, refNumber);

            var exporterClient = _exporterFactory.GetServiceClientCallback();
            // When the client is null or the task is already pending, nothing is sent and the task
            // is not registered.
            if (exporterClient != null && Container.PendingTasks.AddIfNotPending(FormId, task.Id))
            {
                try
                {
                    exporterClient.DoQuickBooksExport(request);
                }
                catch (Exception exc)
                {
                    // Removing the pending entry lets a later attempt queue this task again.
                    Container.PendingTasks.Remove(FormId, task.Id);
                    // Only an aborted channel is absorbed, after clearing the cached client; every
                    // other exception is rethrown.
                    if (exc is System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        _exporterFactory.ClearServiceClientCallback();
                        return Task.FromResult(false);
                    }
                    throw;
                }
                Logger.Log($"Task {task.Id} queued for estimate modification export to QuickBooks.");
            }

            return Task.FromResult(false);
        }

        private QBEstimateMod CreateEstimateMod(TaskWithNotes task, System.Collections.Generic.Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping, string refNumber)
        {
            var currentTime = DateTime.Now;
            // Form values are read again here rather than reused from ExportTaskAsync.
            var formValues = FormHelper.GetFormValues(parentDic, task);
            // The reference number is set up front so the request always names the estimate being
            // modified.
            var estimateMod = new QBEstimateMod { RefNumber = refNumber };

            // Only header mappings (empty Table) are considered; line mappings in the same array
            // are ignored here.
            foreach (var map in mapping.Where(m => m.Table == ""))
            {
                var field = Form.FirstOrDefault(f => f.LocalId == map.FieldId);
                if (field != null && formValues.ContainsKey(map.FieldId))
                    FillEstimateModField(estimateMod, map.TableField, formValues[map.FieldId]);
                else if (map.FieldId == 0 && map.ConstantValue != null)
                {
                    var str = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, currentTime);
                    // Constant mappings are expanded with task tokens and the captured time, then
                    // filled like a text field.
                    FillEstimateModField(estimateMod, map.TableField, new FormValue { Field = new FormField { Type = FormFieldType.Text }, Text = str });
                }
            }

            return estimateMod;
        }

        private void FillEstimateModField(QBEstimateMod estimateMod, string name, FormValue value)
        {
            if (value == null)
                return;

            // Memo is the only field applied; any other mapped name leaves the modification
            // unchanged.
            switch (name)
            {
                case "Memo":
                    estimateMod.Memo = value.GetText();
                    break;
            }
        }
    }
}
