/*
 * Builds a QuickBooks purchase-order export request from a task's form values and passes it to a
 * service client callback. ExportTaskAsync fills the request from the sync settings and picks the
 * company file. It then calls CreatePurchaseOrder, which maps header fields and table rows into a
 * QBPurchaseOrder through FillPurchaseOrderField and FillPurchaseOrderItemField. The task is
 * marked pending in the shared container before the callback is invoked, and unmarked if that call
 * throws. Every path that does not throw returns false, so the returned value never signals a
 * finished export.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Sync;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Purchase-order variant of QBExportProvider; it only overrides how a single task is turned
    /// into an export request and sent.
    /// </summary>
    public class QBPOExportProvider : QBExportProvider
    {
        public QBPOExportProvider(int formId,
                                  IReadOnlyCollection<FieldMetaData> form,
                                  ExportSettings settings,
                                  ApiCommunicator api,
                                  SyncItemsContainerManager containerManager,
                                  IWorkerLogger logger,
                                  bool isRealTime,
                                  IQBExporterFactory exporterFactory)
                                  : base(formId, form, settings, api, containerManager, logger, isRealTime, exporterFactory)
        {
        }

        /// <summary>
        /// Returns a completed task whose value is false on every path that does not throw. The
        /// actual hand-off happens through the callback, and only when the task is not already
        /// pending.
        /// </summary>
        protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.ExportProcessTask, task.Id);

            //get value from parent
            var parentDic = FormHelper.GetTableDic(Form);

            // These codes are used only below to pick the company file when no data source is
            // configured; the purchase order itself is built from parentDic in
            // CreatePurchaseOrder.
            var formValuesDic = FormHelper.GetFormValueCodes(parentDic, Form, task);
            // Copies the export behaviour flags and the result field ids straight from Settings;
            // FileName, CompanyName, ExportType and PurchaseOrder are set further down.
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

            QBPurchaseOrder purchaseOrder;

            // With a data source configured, both file name and company name come from the data
            // source lookup. Otherwise only FileName is set and CompanyName stays unassigned.
            if (Settings.QBDataSourceId != null)
            {
                QBHelper.GetCompanyFileNameForFormWithDataSource(Form, task, Settings.QBDataSourceId, Settings.QBDataSourceFieldId, Container,
                    out var filename, out var companyName);
                request.FileName = filename;
                request.CompanyName = companyName;
            }
            else
            {
                request.FileName = QBHelper.GetCompanyFileNameFromForm(formValuesDic, Settings);
                // A log line is written only when the form-derived file differs from the default
                // Settings.Database, so a per-task file override shows up in the worker log.
                if (request.FileName != Settings.Database)
                    Logger.Log($"Export task #{request.TaskId} using '{request.FileName}' company file.");
            }
            purchaseOrder = CreatePurchaseOrder(Form, task, parentDic, Settings.QBMapping);

            request.ExportType = QBExportType.PurchaseOrderCsv;
            request.PurchaseOrder = purchaseOrder;
            // When no callback is available, nothing is queued and the task is not marked pending,
            // so it can be picked up again on a later run.
            var callback = _exporterFactory.GetServiceClientCallback();
            if (callback != null)
            {
                // AddIfNotPending guards against sending the same form/task pair twice; if it is
                // already pending, the method skips the export and still returns false.
                if (Container.PendingTasks.AddIfNotPending(FormId, task.Id))
                {
                    try { callback.DoQuickBooksExport(request); }
                    catch (Exception e)
                    {
                        // The pending mark is removed before the exception is examined so that a
                        // failed send does not leave the task blocked as pending.
                        Container.PendingTasks.Remove(FormId, task.Id);
                        // An aborted communication channel is treated as recoverable. The cached
                        // callback is cleared so a new one can be obtained next time, and the
                        // error is swallowed. Any other exception is rethrown.
                        if(e is System.ServiceModel.CommunicationObjectAbortedException)
                        {
                            _exporterFactory.ClearServiceClientCallback();
                            return Task.FromResult(false);
                        }    
                        throw;
                    } 
                    // Reached only after DoQuickBooksExport returns without throwing; the task
                    // stays in PendingTasks.
                    Logger.Log($"Task {task.Id} queued for purchase order export to QuickBooks.");
                }
            }
            return Task.FromResult(false);
        }

        /// <summary>
        /// Builds the header from mappings whose Table is empty and one item per non-empty table
        /// row from mappings whose Table is "Item". Mappings with any other Table value are
        /// ignored. When several mappings target the same TableField, the last one applied wins
        /// because each fill simply assigns.
        /// </summary>
        private QBPurchaseOrder CreatePurchaseOrder(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task, Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping)
        {
            // Captured once so every constant template in this purchase order, header and items
            // alike, is expanded with the same timestamp.
            var timeNow = DateTime.Now;
            var formValues = FormHelper.GetFormValues(parentDic, task);
            var purchaseOrder = new QBPurchaseOrder();

            foreach (var map in mapping.Where(m => m.Table == ""))
            {
                // A mapping uses the form value only when the field exists on the form and the
                // task has a value for it. A FieldId of 0 with a ConstantValue instead expands the
                // template into a synthetic text value. Otherwise the mapping is skipped.
                var formField = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                if (formField != null && formValues.ContainsKey(map.FieldId))
                    FillPurchaseOrderField(purchaseOrder, map.TableField, formField.FieldType, formValues[map.FieldId]);
                else if (map.FieldId == 0 && map.ConstantValue != null)
                {
                    string str = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, timeNow);
                    // Constants are passed with a field type of 0 and wrapped as a Text form
                    // value, so the fill method reads them through its non-catalog path via
                    // GetText.
                    FillPurchaseOrderField(purchaseOrder, map.TableField, 0, new FormValue() { Field = new FormField() { Type = FormFieldType.Text }, Text = str });
                }
            }

            // Collects the ids of the tables that hold item-mapped fields by looking up each
            // mapped field's parent in parentDic. Fields with no parent entry, or a null parent,
            // drop out. For example, Item mappings on fields 12 and 13, both children of table 10,
            // give the set {10}.
            var mapPurchaseOrderTable = mapping.Where(m => m.Table == "Item").Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : null).Where(m => m.HasValue).ToHashSet();
            // Tables are visited in form order, and a table is included only if it is both marked
            // IsTable and present in the set above.
            foreach (var table in form.Where(f => f.IsTable && mapPurchaseOrderTable.Contains(f.LocalId)))
            {
                var value = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);
                // Skips a table that has no value on the task or has no rows, leaving the purchase
                // order with fewer or no items rather than failing.
                if (value?.Rows == null) continue;
                foreach (var row in value.Rows)
                {
                    var purchaseOrderItem = new QBPurchaseOrderItem();

                    // Values are resolved per row by passing the table id and row id, so each item
                    // sees only its own row's cells.
                    var formVaFormHelperlues = FormHelper.GetFormValues(parentDic, task, table.LocalId, row.Id);

                    foreach (var map in mapping.Where(m => m.Table == "Item"))
                    {
                        var formField = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                        if (formField != null && formVaFormHelperlues.ContainsKey(map.FieldId))
                            FillPurchaseOrderItemField(purchaseOrderItem, map.TableField, formField.FieldType, formVaFormHelperlues[map.FieldId]);
                        else if (map.FieldId == 0 && map.ConstantValue != null)
                        {
                            // Unlike the header path, the row id is passed here, letting a
                            // constant template resolve against the current row.
                            string str = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, timeNow, row.Id);
                            FillPurchaseOrderItemField(purchaseOrderItem, map.TableField, 0, new FormValue() { Field = new FormField() { Type = FormFieldType.Text }, Text = str });
                        }
                    }
                    // Rows where no mapping produced data are dropped, so blank table rows do not
                    // become empty purchase-order lines.
                    if (!purchaseOrderItem.IsEmpty())
                        purchaseOrder.Items.Add(purchaseOrderItem);
                }
            }

            return purchaseOrder;
        }

        /// <summary>
        /// Maps one header value onto the purchase order by QuickBooks field name. A null value
        /// leaves the order unchanged, and unknown names fall through to the default case and are
        /// ignored.
        /// </summary>
        private void FillPurchaseOrderField(QBPurchaseOrder purchaseOrder, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;
            switch (name)
            {
                case "VendorRef":
                    // A catalog value supplies both the id, taken from column 0 with its company
                    // suffix stripped, and the name from column 1. Any other field type sets only
                    // the name and leaves VendorID unset.
                    if (fieldType == FieldTypeId.Catalog)
                    {
                        purchaseOrder.VendorID = QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, column: 0, "Id"));
                        purchaseOrder.VendorName = FormHelper.GetCatalogColumnValue(value, column: 1, "Full name", "Name");
                    }
                    else
                    {
                        purchaseOrder.VendorName = value.GetText();
                    }
                    break;
                case "Class.FullName":
                    purchaseOrder.ClassName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Full name", "Name");
                    break;
                case "TxnDate":
                    // Dates go through GetObject and ConvertToDate rather than GetText, so the
                    // date fields receive a converted value instead of display text.
                    purchaseOrder.TxnDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "RefNumber":
                    purchaseOrder.RefNumber = value.GetText();
                    break;
                case "VendorAddress":
                    purchaseOrder.VendorAddress = value.GetText();
                    break;
                case "VendorAddress2":
                    purchaseOrder.VendorAddress2 = value.GetText();
                    break;
                case "VendorAddress3":
                    purchaseOrder.VendorAddress3 = value.GetText();
                    break;
                case "VendorCity":
                    purchaseOrder.VendorCity = value.GetText();
                    break;
                case "VendorState":
                    purchaseOrder.VendorState = value.GetText();
                    break;
                case "VendorPostalCode":
                    purchaseOrder.VendorPostalCode = value.GetText();
                    break;
                case "VendorCountry":
                    purchaseOrder.VendorCountry = value.GetText();
                    break;
                case "VendorNote":
                    purchaseOrder.VendorNote = value.GetText();
                    break;
                case "ShipToAddress":
                    purchaseOrder.ShipToAddress = value.GetText();
                    break;
                case "ShipToAddress2":
                    purchaseOrder.ShipToAddress2 = value.GetText();
                    break;
                case "ShipToAddress3":
                    purchaseOrder.ShipToAddress3 = value.GetText();
                    break;
                case "ShipToCity":
                    purchaseOrder.ShipToCity = value.GetText();
                    break;
                case "ShipToState":
                    purchaseOrder.ShipToState = value.GetText();
                    break;
                case "ShipToPostalCode":
                    purchaseOrder.ShipToPostalCode = value.GetText();
                    break;
                case "ShipToCountry":
                    purchaseOrder.ShipToCountry = value.GetText();
                    break;
                case "ShipToNote":
                    purchaseOrder.ShipToNote = value.GetText();
                    break;
                case "ShipToEntityRef.ListID":
                    // Only the id is taken here, with the company suffix stripped; the drop-ship
                    // name is not set by any mapping in this method.
                    purchaseOrder.DropShipToId = QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Id"));
                    break;
                case "Terms.FullName":
                    purchaseOrder.TermsName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Full name", "Name");
                    break;
                case "DueDate":
                    purchaseOrder.DueDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "ExpectedDate":
                    purchaseOrder.ExpectedDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "FOB":
                    purchaseOrder.FOB = value.GetText();
                    break;
                case "Memo":
                    purchaseOrder.Memo = value.GetText();
                    break;
                case "VendorMsg":
                    purchaseOrder.VendorMessage = value.GetText();
                    break;
                case "IsTaxIncluded":
                    // The checkmark value is converted to a bool rather than copied as text.
                    purchaseOrder.IsTaxIncluded = FormHelper.CheckmarkToBool(value);
                    break;
                case "SalesTaxCodeRef.FullName":
                    purchaseOrder.SalesTaxCodeName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Full name", "Name");
                    break;
                case "Other1":
                    purchaseOrder.Other1 = value.GetText();
                    break;
                case "Other2":
                    purchaseOrder.Other2 = value.GetText();
                    break;
                case "ShipMethodRef":
                    // Looks only for a "Name" column, unlike the other catalog-or-text lookups,
                    // which also accept "Full name".
                    purchaseOrder.ShipMethodName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Name");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Item counterpart of FillPurchaseOrderField with the same rules: a null value is ignored,
        /// unknown names are skipped, and each case assigns and so overwrites any earlier value for
        /// that field.
        /// </summary>
        private void FillPurchaseOrderItemField(QBPurchaseOrderItem purchaseOrderItem, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;
            switch (name)
            {
                case "ItemRef":
                    // A catalog item fills both ID (column 0, suffix stripped) and Name (column
                    // 1). A text value fills only Name, leaving ID unset.
                    if (fieldType == FieldTypeId.Catalog)
                    {
                        purchaseOrderItem.ID = QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, column: 0, "Id"));
                        purchaseOrderItem.Name = FormHelper.GetCatalogColumnValue(value, column: 1, "Full name", "Name");
                    }
                    else
                    {
                        purchaseOrderItem.Name = value.GetText();
                    }
                    break;
                case "ManufacturerPartNumber":
                    purchaseOrderItem.ManufacturerPartNumber = value.GetText();
                    break;
                case "Desc":
                    purchaseOrderItem.Description = value.GetText();
                    break;
                case "Quantity":
                    // Quantity and Rate both read column 5 of the value, while Amount reads column
                    // 2. Each is passed through ConvertToDecimal.
                    purchaseOrderItem.Quantity = FormHelper.ConvertToDecimal(value.GetObject(column: 5));
                    break;
                case "UnitOfMeasure":
                    purchaseOrderItem.UnitOfMeasure = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Full name", "Name");
                    break;
                case "Rate":
                    purchaseOrderItem.Rate = FormHelper.ConvertToDecimal(value.GetObject(column: 5));
                    break;
                case "ClassRef":
                    if (fieldType == FieldTypeId.Catalog)
                    {
                        purchaseOrderItem.ClassID = QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, column: 0, "Id"));
                        purchaseOrderItem.ClassName = FormHelper.GetCatalogColumnValue(value, column: 1, "Full name", "Name");
                    }
                    else
                    {
                        purchaseOrderItem.ClassName = value.GetText();
                    }
                    break;
                case "Amount":
                    purchaseOrderItem.Amount = FormHelper.ConvertToDecimal(value.GetObject(column: 2));
                    break;
                case "InventorySiteLocationRef":
                    // Reads column 1 for the catalog case, whereas the other catalog-or-text
                    // lookups in this method read column 0.
                    purchaseOrderItem.InventorySiteLocationName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, column: 1, "Full name", "Name");
                    break;
                case "CustomerRef":
                    // Same split as ItemRef and ClassRef: catalog values set both the stripped id
                    // and the name, and text values set only the name.
                    if (fieldType == FieldTypeId.Catalog)
                    {
                        purchaseOrderItem.CustomerID = QBCatalogKey.StripCompanySuffix(FormHelper.GetCatalogColumnValue(value, column: 0, "Id"));
                        purchaseOrderItem.CustomerName = FormHelper.GetCatalogColumnValue(value, column: 1, "Full name", "Name");
                    }
                    else
                    {
                        purchaseOrderItem.CustomerName = value.GetText();
                    }
                    break;
                case "ServiceDate":
                    purchaseOrderItem.ServiceDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "SalesTaxCodeRef":
                    purchaseOrderItem.SalesTaxCodeName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Full name", "Name");
                    break;
                // For items, Other1 and Other2 accept a catalog column as well as plain text,
                // while the header Other1 and Other2 use GetText only.
                case "Other1":
                    purchaseOrderItem.Other1 = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Full name", "Name");
                    break;
                case "Other2":
                    purchaseOrderItem.Other2 = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Full name", "Name");
                    break;
                default:
                    break;
            }
        }
    }
}
