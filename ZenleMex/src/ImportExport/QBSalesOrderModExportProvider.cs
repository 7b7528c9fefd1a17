/*
 * Builds a QuickBooks modify-sales-order request that targets an existing order by a reference
 * number read from the task, then passes it to the service client callback. ExportTaskAsync
 * requires that number, works out the company file and stores a default mapping in Settings when
 * none is set. Only header mapping entries are used, and FillSalesOrderModField recognises only
 * "Memo", so the request can change nothing but the memo. Pending-task bookkeeping,
 * aborted-channel handling and the false return value follow the add-order provider.
 */
using ZenleMex.Api;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using Connector.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ServiceModel;
using ZenleMex.Sync;

namespace ZenleMex.ImportExport
{
    public class QBSalesOrderModExportProvider : QBExportProvider
    {
        public QBSalesOrderModExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime, IQBExporterFactory exporterFactory, bool isCheckingDuplicateOnly = false)
            : base(formId, form, settings, api, containerManager, logger, isRealTime, exporterFactory)
        {
        }

        protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.ExportProcessTask, task.Id);

            var parentDic = FormHelper.GetTableDic(Form);
            var parentValues = FormHelper.GetFormValues(parentDic, task);
            // A missing value or field gives null, so a blank, whitespace or absent number throws
            // before any request is built or any pending entry is recorded.
            var refNumber = FormHelper.GetFormValue(parentValues, Settings.SourceDocumentFieldId)?.GetText();
            if (string.IsNullOrWhiteSpace(refNumber))
                throw new Exception(SyncText.QB_SalesOrderNumberFieldNotSpecified);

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
                SkipOtherStepsRerequest = Settings.SkipOtherStepsRerequest
            };

            // With a data source, FileName and CompanyName both come from it; otherwise only
            // FileName is set and a non-default file is logged.
            if (Settings.QBDataSourceId != null)
            {
                // Get QB company file name from directory database.
                QBHelper.GetCompanyFileNameForFormWithDataSource(Form, task, Settings.QBDataSourceId, Settings.QBDataSourceFieldId, Container, out var fileName, out var companyName);
                request.FileName = fileName;
                request.CompanyName = companyName;
            }
            else
            {
                // Get QB company file name from field.
                request.FileName = QBHelper.GetCompanyFileNameFromForm(FormHelper.GetFormValueCodes(parentDic, Form, task), Settings);
                if (request.FileName != Settings.Database)
                    Logger.Log($"Export task #{request.TaskId} using '{request.FileName}' company file.");
            }

            // The default mapping is stored on Settings and reused by later tasks that share it.
            if (Settings.QBMapping == null)
            {
                // Fill default settings for SalesOrder export form
                Settings.QBMapping = BaseSettings.BuildMappingForFormFields(Form, QBFields.SalesOrderModExport_Fields);
            }

            request.ExportType = QBExportType.ModSalesOrder;
            // The already-checked reference number is passed in and set on the modify object;
            // CreateSalesOrderMod reads the header values again itself.
            request.SalesOrderMod = CreateSalesOrderMod(task, parentDic, Settings.QBMapping, refNumber);

            var serviceClient = _exporterFactory.GetServiceClientCallback();

            if (serviceClient != null)
            {
                // Already-pending tasks are skipped; if sending fails, the entry is removed so the
                // task can be retried.
                if (Container.PendingTasks.AddIfNotPending(FormId, task.Id))
                {
                    try
                    {
                        serviceClient.DoQuickBooksExport(request);
                    }
                    catch (Exception e)
                    {
                        Container.PendingTasks.Remove(FormId, task.Id);

                        // An aborted channel clears the factory's callback and returns false;
                        // other exceptions are rethrown.
                        if (e is CommunicationObjectAbortedException)
                        {
                            _exporterFactory.ClearServiceClientCallback();
                            return Task.FromResult(false);
                        }
                        else
                        {
                            throw;
                        }
                    }

                    Logger.Log($"Task {task.Id} queued for sales order modification export to QuickBooks.");
                }
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Entries whose Table is not empty, such as "Line" ones, are skipped, so row data never
        /// reaches the request.
        /// </summary>
        private QBSalesOrderMod CreateSalesOrderMod(TaskWithNotes task, Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping, string refNumber)
        {
            var now = DateTime.Now;
            var parentValues = FormHelper.GetFormValues(parentDic, task);
            var salesOrderMod = new QBSalesOrderMod { RefNumber = refNumber };
            foreach (var map in mapping.Where(m => m.Table == ""))
            {
                var field = Form.FirstOrDefault(f => f.LocalId == map.FieldId);
                if (field != null && parentValues.ContainsKey(map.FieldId))
                {
                    FillSalesOrderModField(salesOrderMod, map.TableField, parentValues[map.FieldId]);
                }
                else if (map.FieldId == 0 && map.ConstantValue != null)
                {
                    var value = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, now);
                    FillSalesOrderModField(salesOrderMod, map.TableField, new FormValue { Field = new FormField { Type = FormFieldType.Text }, Text = value });
                }
            }

            return salesOrderMod;
        }

        /// <summary>
        /// A null value or any name other than "Memo" leaves the object unchanged.
        /// </summary>
        private void FillSalesOrderModField(QBSalesOrderMod salesOrderMod, string name, FormValue value)
        {
            if (value == null)
                return;

            switch (name)
            {
                case "Memo":
                    salesOrderMod.Memo = value.GetText();
                    break;
            }
        }
    }
}
