/*
 * Asks an external check-document service, one task at a time, whether a payment document exists
 * for the company code mapped from the task's fields. ExportTaskAsync skips tasks that are pending
 * or already approved on the configured step. It builds the request through CreateCheckPaidParams
 * and FillParamsField, then calls DoPaidCheckAsync. That method queues result-field values in
 * SuccessExportFormChanges and may upload the returned document through UploadCheckFileAsync. A
 * found document removes the task from Container.PendingPaidStatusTasks, which is keyed by form id
 * and task id; a missing document adds it.
 */
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using ZenleMex.Sync;
using TalraVan.Models;
using TalraVan.Resources;
using TalraVan.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalraVan.DataContract;
using TalraVan.Models.LorlerexApi;

namespace ZenleMex.ImportExport
{
    public class DorraRioCheckingPaidProvider : ExportProvider
    {
        /// <summary>
        /// Holds the request values gathered from the form mapping; CompanyCode stays null when no
        /// mapping fills it.
        /// </summary>
        private class GO_CheckPaidParams
        {
            public string CompanyCode { get; set; }
        }

        protected override bool ReadTaskOnExport => false;

        public DorraRioCheckingPaidProvider(int formId, IReadOnlyCollection<FieldMetaData> form, TalraVan.Models.Import.ExportSettings settings, ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime) : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            // Approval after export is switched on only when a step value is configured, the same
            // value used to detect already approved tasks.
            Settings.ApproveAfterExport = Settings.StepFieldValue.HasValue;
        }

        protected override async Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            // In real-time mode a task already waiting for its paid status is not checked again.
            if (IsRealTime && Container.PendingPaidStatusTasks.IsPending(FormId, task.Id))
                return false;

            GetTaskResponse taskResponse = null;
            try
            {
                // Any exception from the fetch leaves taskResponse null, so the approval check
                // below is skipped and the task is still checked.
                taskResponse = await Api.GetTaskOrThrowAsync(task.Id);
            }
            catch (Exception)
            {
            }

            // The container user's id is passed as null when the container or user is null.
            if (taskResponse?.TaskWithNotes != null && TaskHelper.IsApprovedOnStep(taskResponse.TaskWithNotes, Settings.StepFieldValue, Container?.User?.Id))
                return false;

            Logger.Log(SyncText.ExportProcessTask, task.Id);

            var parentDic = FormHelper.GetTableDic(Form);

            var checkParams = CreateCheckPaidParams(Form, task, parentDic, this.Settings.GOMapping);

            var client = new DorraRioApiClient(
                this.Settings.GOSettings.ServerUrl,
                this.Settings.GOSettings.APIKey,
                this.Settings.GOSettings.ClientID
            );

            var result = await DoPaidCheckAsync(task, client, checkParams);

            // An exception thrown from DoPaidCheckAsync, such as a failed upload, leaves the
            // pending set unchanged for this task.
            if (result)
            {
                Container.PendingPaidStatusTasks.Remove(FormId, task.Id);
                return true;
            }
            else
            {
                Container.PendingPaidStatusTasks.AddIfNotPending(FormId, task.Id);
                return false;
            }
        }

        private static GO_CheckPaidParams CreateCheckPaidParams(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task, Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping, List<int> itemsRow = null)
        {
            var taskValueDic = FormHelper.GetFormValues(parentDic, task);

            var result = new GO_CheckPaidParams();
            // Only mappings whose Table is the empty string are read. A mapped form field with a
            // value supplies that value, and a mapping with field id 0 and a constant supplies the
            // constant as a text value. Any other mapping is skipped.
            foreach (var map in mapping.Where(m => m.Table == ""))
            {
                var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                if (field != null && taskValueDic.ContainsKey(map.FieldId))
                {
                    FillParamsField(result, map.TableField, field.FieldType, taskValueDic[map.FieldId]);
                }
                else if (map.FieldId == 0 && map.ConstantValue != null)
                {
                    FillParamsField(result, map.TableField, FieldTypeId.None, new FormValue() { Field = new FormField() { Type = FormFieldType.Text }, Text = map.ConstantValue });
                }
            }
            return result;
        }

        private static void FillParamsField(GO_CheckPaidParams item, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;

            // Only the target name CompanyCode is recognised; other names are ignored. The value
            // is read with the Code column at index 0.
            switch (name)
            {
                case "CompanyCode":
                    item.CompanyCode = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, new[] { "Code" });
                    break;
            }
        }

        private async Task<bool> DoPaidCheckAsync(TaskWithNotes task, DorraRioApiClient client, GO_CheckPaidParams checkParams)
        {
            var checkResult = await client.GetCheckDocumentAsync(checkParams.CompanyCode, task.Id);

            // Errors from the service are only logged; the outcome depends on isFound alone.
            if (checkResult.errors?.Any() == true)
                this.Logger.Log("GO API errors: \"" + string.Join("; ", checkResult.errors) + "\".");

            if (!checkResult.isFound)
                return false;

            // The document is uploaded only when this field is configured and data came back. An
            // upload failure throws before the date, check number and amount are queued.
            if (this.Settings.ResultTxnIDFieldId.HasValue && checkResult.fileData != null)
            {
                string fileId = await UploadCheckFileAsync(checkResult.fileData);

                this.SuccessExportFormChanges.Add(new FormFieldValue()
                {
                    FieldId = this.Settings.ResultTxnIDFieldId.Value,
                    Files = new FileFormField[] { new FileFormField { Guid = fileId } }
                });
            }

            if (this.Settings.ResultPaymentDateFieldId.HasValue)
            {
                this.SuccessExportFormChanges.Add(new FormFieldValue()
                {
                    FieldId = this.Settings.ResultPaymentDateFieldId.Value,
                    Date = Util.PrepareDateForApi(checkResult.checkDate)
                });
            }

            if (this.Settings.ResultPaymentInfoFieldId.HasValue)
                this.SuccessExportFormChanges.Add(new FormFieldValue()
                {
                    FieldId = this.Settings.ResultPaymentInfoFieldId.Value,
                    Text = checkResult.checkNumber
                });

            if (this.Settings.ResultPaidAmountFieldId.HasValue)
                this.SuccessExportFormChanges.Add(new FormFieldValue()
                {
                    FieldId = this.Settings.ResultPaidAmountFieldId.Value,
                    Amount = checkResult.checkAmount
                });

            return true;
        }

        private async Task<string> UploadCheckFileAsync(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data), "document body is not available");

            using (var stream = new System.IO.MemoryStream(data))
            {
                UploadFileResponse response = null;
                try
                {
                    // An exception from the upload leaves response null, so it ends in the same
                    // failed-to-upload exception as a response without a file id.
                    response = await Api.UploadFileAsync("checkimage.pdf", stream);
                }
                catch (Exception)
                {
                }

                var file = response?.UploadedFile;

                if (file?.UploadedFileId == null)
                {
                    throw new Exception("failed to upload file");
                }

                return file.UploadedFileId;
            }
        }
    }
}
