/*
 * Builds a QuickBooks estimate-add request from a task's form values and passes it to the exporter
 * service client. ExportTaskAsync copies sync settings into the request and resolves the company
 * file. It builds a default field mapping into Settings if none exists, then calls CreateEstimate.
 * CreateEstimate walks header mappings, custom-field mappings and the rows of mapped tables, and
 * routes each value through FillEstimateField or FillEstimateLineField. Before dispatch the task
 * is registered in Container.PendingTasks, and it is removed again if dispatch throws.
 */
using Connector.Interfaces;
using TalraVan;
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
    /// Estimate export provider
    /// </summary>
    public class QBEstimateExportProvider : QBExportProvider
    {
        public QBEstimateExportProvider(int formId, System.Collections.Generic.IReadOnlyCollection<FieldMetaData> form, ExportSettings settings,
            ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger,
            bool isRealTime, IQBExporterFactory exporterFactory, bool isCheckingDuplicateOnly = false)
            : base(formId, form, settings, api, containerManager, logger, isRealTime, exporterFactory)
        { }

        /// <summary>
        /// Returns false on every path that does not throw: after a successful dispatch, when
        /// nothing is dispatched, and after an aborted channel.
        /// </summary>
        protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.ExportProcessTask, task.Id);

            // The dictionary is used further down to look up, by a column field's id, the metadata
            // of the table that holds it; both CreateEstimate and the company-file lookup receive
            // it.
            var parentDic = FormHelper.GetTableDic(Form);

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
                ResultTxnIDFieldId = Settings.ResultTxnIDFieldId,
                ResultRefNumberFieldId = Settings.ResultRefNumberFieldId,
            };

            // With a data source configured, both the company file name and the company name come
            // from the data-source lookup. Otherwise only the file name is derived, from the
            // form's value codes and the settings, and a log line notes when it differs from
            // Settings.Database.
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

            // The mapping is built once and stored on Settings, so every later task exported with
            // these settings reuses it instead of rebuilding it from the estimate field list.
            if (Settings.QBMapping == null)
            {
                Settings.QBMapping = BaseSettings.BuildMappingForFormFields(Form, QBFields.EstimateExport_Fields);
            }

            request.ExportType = QBExportType.Estimate;
            request.Estimate = CreateEstimate(Form, task, parentDic, Settings.QBMapping);

            var exporterClient = _exporterFactory.GetServiceClientCallback();
            // Nothing is sent when no client is available or the task is already pending for this
            // form. AddIfNotPending both checks and registers, so one task is not queued twice.
            if (exporterClient != null && Container.PendingTasks.AddIfNotPending(FormId, task.Id))
            {
                try
                {
                    exporterClient.DoQuickBooksExport(request);
                }
                catch (Exception exc)
                {
                    // Unregistering before the exception is handled lets a later run register and
                    // send the same task again.
                    Container.PendingTasks.Remove(FormId, task.Id);
                    // An aborted channel clears the cached client so the next call obtains a new
                    // one, and the error is swallowed. Any other exception is rethrown to the
                    // caller.
                    if (exc is System.ServiceModel.CommunicationObjectAbortedException)
                    {
                        _exporterFactory.ClearServiceClientCallback();
                        return Task.FromResult(false);
                    }
                    throw;
                }
                Logger.Log($"Task {task.Id} queued for estimate export to QuickBooks.");
            }

            return Task.FromResult(false);
        }

        private QBEstimateAdd CreateEstimate(System.Collections.Generic.IReadOnlyCollection<FieldMetaData> form,
            TaskWithNotes task, System.Collections.Generic.Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping)
        {
            // Taken once so every constant template in this estimate, header and line alike,
            // expands with the same timestamp.
            var currentTime = DateTime.Now;
            var formValues = FormHelper.GetFormValues(parentDic, task);
            var estimate = new QBEstimateAdd();

            // An empty Table marks header-level mappings. A mapped field that has a value in the
            // task is filled from the form. A mapping with FieldId 0 and a ConstantValue is
            // expanded as a token template and filled as text. Any other mapping is skipped.
            foreach (var map in mapping.Where(m => m.Table == ""))
            {
                var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                if (field != null && formValues.ContainsKey(map.FieldId))
                    FillEstimateField(estimate, map.TableField, field.FieldType, formValues[map.FieldId]);
                else if (map.FieldId == 0 && map.ConstantValue != null)
                {
                    var str = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, currentTime);
                    FillEstimateField(estimate, map.TableField, FieldTypeId.Text, new FormValue { Field = new FormField { Type = FormFieldType.Text }, Text = str });
                }
            }

            // A custom field is added only when the task holds a value for its form field and that
            // value's text is non-empty. Absent settings act as an empty list.
            foreach (var field in Settings.CustomFieldsMapping ?? Array.Empty<TalraVan.DataContract.CustomFieldMapping>())
            {
                if (!formValues.ContainsKey(field.LorlerexFieldId))
                    continue;
                var formValue = formValues[field.LorlerexFieldId];
                var stringValue = formValue.GetText();

                if (!string.IsNullOrEmpty(stringValue))
                    estimate.CustomFields.Add(new QBCustomField { Name = field.ExternalFieldId, Value = stringValue });
            }

            // Collects the LocalIds of the tables that own at least one "Line" mapping. For
            // example, Line mappings on columns 12 and 13 of table 10 yield {10}. Mappings whose
            // FieldId is not a key of parentDic, or whose entry is null, are dropped.
            var mapPurchaseOrderTable = mapping
                .Where(m => m.Table == "Line")
                .Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : null)
                .Where(m => m != null)
                .ToHashSet();
            foreach (var table in form.Where(f => f.IsTable && mapPurchaseOrderTable.Contains(f.LocalId)))
            {
                // Tables with no value in the task, or no rows, produce no lines.
                var tableValue = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);
                if (tableValue?.Rows == null)
                    continue;
                foreach (var tableRaw in tableValue.Rows)
                {
                    var line = new QBEstimateLineAdd();
                    // Values are read for this row only, so each line reflects a single table row.
                    var formValuesInTable = FormHelper.GetFormValues(parentDic, task, table.LocalId, tableRaw.Id);
                    foreach (var map in mapping.Where(m => m.Table == "Line"))
                    {
                        var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                        if (field != null && formValuesInTable.ContainsKey(map.FieldId))
                            FillEstimateLineField(line, map.TableField, field.FieldType, formValuesInTable[map.FieldId]);
                        else if (map.FieldId == 0 && map.ConstantValue != null)
                        {
                            // The row id is passed so row-level tokens in the template resolve
                            // against this row.
                            var str = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, currentTime, tableRaw.Id);
                            FillEstimateLineField(line, map.TableField, FieldTypeId.Text, new FormValue { Field = new FormField { Type = FormFieldType.Text }, Text = str });
                        }
                    }

                    // Rows that set nothing on the line are left out of the estimate.
                    if (!line.IsEmpty())
                        estimate.Lines.Add(line);
                }
            }

            return estimate;
        }

        /// <summary>
        /// A null value is ignored, and names not listed below leave the estimate unchanged.
        /// </summary>
        private void FillEstimateField(QBEstimateAdd Estimate, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;
            switch (name)
            {
                case "CustomerRef":
                    // Customer and class references are only set from catalog fields. The id comes
                    // from column 0's "Id" with the company suffix stripped; any other field type
                    // leaves them unset.
                    if (fieldType == FieldTypeId.Catalog) Estimate.CustomerId = Sync.QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, 0, "Id")); break;
                case "ClassRef":
                   if (fieldType == FieldTypeId.Catalog)  Estimate.ClassId = Sync.QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, 0, "Id")); break;
                case "TxnDate":
                    Estimate.TxnDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "RefNumber":
                    Estimate.RefNumber = value.GetText();
                    break;
                case "Memo":
                    Estimate.Memo = value.GetText();
                    break;
                case "Other":
                    Estimate.Other = value.GetText();
                    break;
                case "SalesRepRef":
                    // The sales rep is taken from the catalog's "Initial" column, or from the
                    // field's text for non-catalog fields, as decided by the helper from
                    // fieldType.
                    Estimate.SalesRepName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Initial");
                    break;
                case "Terms.FullName":
                    // Both "Full name" and "Name" are passed as candidate catalog columns for the
                    // terms name.
                    Estimate.TermsName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Full name", "Name");
                    break;
                case "ShipToAddress":
                    Estimate.ShipToAddress = value.GetText();
                    break;
                case "ShipToAddress2":
                    Estimate.ShipToAddress2 = value.GetText();
                    break;
                case "ShipToAddress3":
                    Estimate.ShipToAddress3 = value.GetText();
                    break;
                case "ShipToCity":
                    Estimate.ShipToCity = value.GetText();
                    break;
                case "ShipToState":
                    Estimate.ShipToState = value.GetText();
                    break;
                case "ShipToPostalCode":
                    Estimate.ShipToPostalCode = value.GetText();
                    break;
                case "ShipToCountry":
                    Estimate.ShipToCountry = value.GetText();
                    break;
                case "ShipToNote":
                    Estimate.ShipToNote = value.GetText();
                    break;
            }
        }

        /// <summary>
        /// A null value or an unlisted name leaves the line unchanged, and a line left untouched is
        /// dropped by the IsEmpty check in CreateEstimate.
        /// </summary>
        private void FillEstimateLineField(QBEstimateLineAdd line, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;
            switch (name)
            {
                case "Line.ItemRef":
                   // Non-catalog fields never set ItemId, so text values mapped to Line.ItemRef
                   // are ignored.
                   if (fieldType == FieldTypeId.Catalog)  line.ItemId = Sync.QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, 0, "Id")); break;
                case "Line.Desc":
                    line.Description = value.GetText(); break;
                case "Line.Quantity":
                    // Quantity, cost, markup and markup percent read the value with argument 5,
                    // while Amount uses 2.
                    line.Quantity = FormHelper.ConvertToDecimal(value.GetObject(5)); break;
                case "Line.UnitOfMeasure":
                    line.UnitOfMeasure = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Full name", "Name"); break;
                case "Line.Cost":
                    line.Cost = FormHelper.ConvertToDecimal(value.GetObject(5)); break;
                case "Line.Markup":
                    line.Markup = FormHelper.ConvertToDecimal(value.GetObject(5)); break;
                case "Line.MarkupPercent":
                    line.MarkupPercent = FormHelper.ConvertToDecimal(value.GetObject(5)); break;
                case "Line.Amount":
                    line.Amount = FormHelper.ConvertToDecimal(value.GetObject(2)); break;
            }
        }
    }
}
