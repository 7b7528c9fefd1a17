/*
 * Builds a QuickBooks add-sales-order request from one task's form values and passes it to a
 * service client callback for export. ExportTaskAsync works out the company file and stores a
 * default mapping in Settings if none is configured. It then calls CreateSalesOrder, which routes
 * header mapping entries (empty Table) to FillSalesOrderField and "Line" entries to
 * FillSalesOrderLineField once per row of each mapped table. The task is recorded as pending
 * before the request is sent and removed again if sending throws. Every non-throwing path returns
 * false, whether or not anything was sent.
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
    public class QBSalesOrderExportProvider : QBExportProvider
    {
        public QBSalesOrderExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime, IQBExporterFactory exporterFactory, bool isCheckingDuplicateOnly = false)
            : base(formId, form, settings, api, containerManager, logger, isRealTime, exporterFactory)
        {
        }

        /// <summary>
        /// Sends the request at most once while the task is recorded as pending. When the factory
        /// returns no service client, nothing is sent, no pending entry is made, and the result is
        /// still false.
        /// </summary>
        protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.ExportProcessTask, task.Id);

            // The same table dictionary is used to read company-file codes here and to look up
            // header and row values in CreateSalesOrder.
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
                ResultRefNumberFieldId = Settings.ResultRefNumberFieldId
            };

            // With a data source, both FileName and CompanyName come from it; the field-based
            // branch sets only FileName and leaves CompanyName unset.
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
                // Logged only when the form selects a company file other than the default
                // Settings.Database.
                if (request.FileName != Settings.Database)
                    Logger.Log($"Export task #{request.TaskId} using '{request.FileName}' company file.");
            }

            // The generated mapping is stored on Settings, so later tasks handled through the same
            // settings object reuse it instead of rebuilding it.
            if (Settings.QBMapping == null)
            {
                // Fill default settings for SalesOrder export form
                Settings.QBMapping = BaseSettings.BuildMappingForFormFields(Form, QBFields.SalesOrderExport_Fields);
            }

            request.ExportType = QBExportType.AddSalesOrder;
            // The order is built before the service client is checked, so a mapping or conversion
            // error is thrown even when no client is available.
            request.SalesOrder = CreateSalesOrder(Form, task, parentDic, Settings.QBMapping);

            var serviceClient = _exporterFactory.GetServiceClientCallback();

            if (serviceClient != null)
            {
                // A false result means this form and task pair is already pending, so the task is
                // skipped without sending or logging.
                if (Container.PendingTasks.AddIfNotPending(FormId, task.Id))
                {
                    try
                    {
                        serviceClient.DoQuickBooksExport(request);
                    }
                    catch (Exception e)
                    {
                        // The pending entry is removed on any failure so a later run can try the
                        // task again.
                        Container.PendingTasks.Remove(FormId, task.Id);

                        // An aborted channel clears the factory's callback and reports false
                        // instead of throwing; any other exception is rethrown to the caller.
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

                    Logger.Log($"Task {task.Id} queued for sales order export to QuickBooks.");
                }
            }

            return Task.FromResult(false);
        }

        private QBSalesOrderAdd CreateSalesOrder(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task, Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping)
        {
            // Captured once so every template in this order, header and rows alike, is rendered
            // with the same time.
            var now = DateTime.Now;
            var parentValues = FormHelper.GetFormValues(parentDic, task);
            var salesOrder = new QBSalesOrderAdd();
            // Collects the LocalIds of the metadata entries that "Line" mappings resolve to
            // through parentDic; ids missing from parentDic or resolving to null are dropped. For
            // example, "Line" entries for fields 12 and 13 that both resolve to LocalId 10 give
            // the set {10}, so only the table with LocalId 10 is read below.
            var mapPurchaseOrderTable = mapping.Where(m => m.Table == "Line")
                .Select(m => !parentDic.ContainsKey(m.FieldId) ? default(int?) : parentDic[m.FieldId]?.LocalId)
                .Where(m => m.HasValue).ToHashSet();
            // A header entry takes the task's value when the field is on the form and has a value.
            // Otherwise, an entry with FieldId 0 and a ConstantValue is rendered as a template and
            // wrapped as a Text value with field type 0. Entries matching neither case are
            // skipped.
            foreach (var map in mapping.Where(m => m.Table == ""))
            {
                var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                if (field != null && parentValues.ContainsKey(map.FieldId))
                {
                    FillSalesOrderField(salesOrder, map.TableField, field.FieldType, parentValues[map.FieldId]);
                }
                else if (map.FieldId == 0 && map.ConstantValue != null)
                {
                    var value = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, now);
                    FillSalesOrderField(salesOrder, map.TableField, 0, new FormValue { Field = new FormField { Type = FormFieldType.Text }, Text = value });
                }
            }

            foreach (var table in form.Where(f => f.IsTable && mapPurchaseOrderTable.Contains(f.LocalId)))
            {
                // The task's table is matched by its field Id against the form table's LocalId; a
                // table missing from the task or with null Rows adds no lines.
                var taskTable = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);
                if (taskTable?.Rows == null)
                    continue;

                foreach (var row in taskTable.Rows)
                {
                    var lineAdd = new QBSalesOrderLineAdd();
                    // Values are read for this row only, so each line gets that row's cells rather
                    // than header values.
                    var tableValues = FormHelper.GetFormValues(parentDic, task, table.LocalId, row.Id);
                    foreach (var map in mapping.Where(m => m.Table == "Line"))
                    {
                        var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                        if (field != null && tableValues.ContainsKey(map.FieldId))
                        {
                            FillSalesOrderLineField(lineAdd, map.TableField, field.FieldType, tableValues[map.FieldId]);
                        }
                        else if (map.FieldId == 0 && map.ConstantValue != null)
                        {
                            // The row id is passed so a template can render differently for each
                            // row.
                            var value = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, now, row.Id);
                            FillSalesOrderLineField(lineAdd, map.TableField, 0, new FormValue { Field = new FormField { Type = FormFieldType.Text }, Text = value });
                        }
                    }

                    // A row that fills nothing is dropped, so an order can end up with no lines at
                    // all.
                    if (!lineAdd.IsEmpty())
                        salesOrder.Lines.Add(lineAdd);
                }
            }

            return salesOrder;
        }

        /// <summary>
        /// Unknown names are ignored and a null value leaves the order unchanged. CustomerRef and
        /// ClassRef are set only when the source field is a catalog; they take the "Id" column with
        /// the company suffix stripped, so a text field or a constant mapped to them sets nothing.
        /// </summary>
        private void FillSalesOrderField(QBSalesOrderAdd salesOrder, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;

            switch (name)
            {
                case "CustomerRef":
                    if (fieldType == FieldTypeId.Catalog)
                        salesOrder.CustomerId = QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, 0, "Id"));
                    break;
                case "ClassRef":
                    if (fieldType == FieldTypeId.Catalog)
                        salesOrder.ClassId = QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, 0, "Id"));
                    break;
                case "TxnDate":
                    // The raw object is converted rather than the text, so the date does not
                    // depend on how the value is displayed.
                    salesOrder.TxnDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "RefNumber":
                    salesOrder.RefNumber = value.GetText();
                    break;
                case "PONumber":
                    salesOrder.PONumber = value.GetText();
                    break;
                case "Memo":
                    salesOrder.Memo = value.GetText();
                    break;
                case "Other":
                    salesOrder.Other = value.GetText();
                    break;
                case "SalesRepRef":
                    // Reads the "Initial" column rather than "Name", going through the helper that
                    // handles both catalog and text fields.
                    salesOrder.SalesRepName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Initial");
                    break;
                case "ShipMethodRef":
                    salesOrder.ShipMethodName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Name");
                    break;
                case "Terms.FullName":
                    // Passes both "Full name" and "Name" as column names to the catalog-or-text
                    // helper.
                    salesOrder.TermsName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Full name", "Name");
                    break;
                case "ShipToAddress":
                    salesOrder.ShipToAddress = value.GetText();
                    break;
                case "ShipToAddress2":
                    salesOrder.ShipToAddress2 = value.GetText();
                    break;
                case "ShipToAddress3":
                    salesOrder.ShipToAddress3 = value.GetText();
                    break;
                case "ShipToCity":
                    salesOrder.ShipToCity = value.GetText();
                    break;
                case "ShipToState":
                    salesOrder.ShipToState = value.GetText();
                    break;
                case "ShipToPostalCode":
                    salesOrder.ShipToPostalCode = value.GetText();
                    break;
                case "ShipToCountry":
                    salesOrder.ShipToCountry = value.GetText();
                    break;
                case "ShipToNote":
                    salesOrder.ShipToNote = value.GetText();
                    break;
            }
        }

        /// <summary>
        /// Applies one mapped cell to a line, ignoring null values and unknown names. As in the
        /// header, ItemRef and ClassRef are set only from catalog fields, using the suffix-stripped
        /// "Id" column.
        /// </summary>
        private void FillSalesOrderLineField(QBSalesOrderLineAdd line, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;

            switch (name)
            {
                case "Line.ItemRef":
                    if (fieldType == FieldTypeId.Catalog)
                        line.ItemId = QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, 0, "Id"));
                    break;
                case "Line.Desc":
                    line.Description = value.GetText();
                    break;
                case "Line.Quantity":
                    // Quantity and Rate pass 5 to GetObject and Amount passes 2 before decimal
                    // conversion.
                    line.Quantity = FormHelper.ConvertToDecimal(value.GetObject(5));
                    break;
                case "Line.UnitOfMeasure":
                    line.UnitOfMeasure = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Full name", "Name");
                    break;
                case "Line.ClassRef":
                    if (fieldType == FieldTypeId.Catalog)
                        line.ClassId = QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, 0, "Id"));
                    break;
                case "Line.Rate":
                    line.Rate = FormHelper.ConvertToDecimal(value.GetObject(5));
                    break;
                case "Line.Amount":
                    line.Amount = FormHelper.ConvertToDecimal(value.GetObject(2));
                    break;
            }
        }
    }
}
