/*
 * Turns a completed task's form values into a SAP B1 accounts-receivable invoice or credit memo
 * and posts it through a provider wrapper. ExportTaskAsync asks CreateARInvoice for the document,
 * which fills header fields from main-template mappings and adds one item for each row of every
 * table that holds an "Item"-mapped field. The sign of the total then chooses between the
 * credit-memo and invoice posting calls. A provider wrapper is created from the factory for each
 * task and disposed once posting finishes, and an error message in the result is raised as a
 * DetailsException.
 */
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    public class SAPB1ARInvoiceExportProvider : ExportProvider
    {
        protected readonly ISAPB1ExporterFactory _exporterFactory;
        /// <summary>
        /// When IsUniqueCheck is on, the posting call gets a lower document-date bound of now minus
        /// this interval.
        /// </summary>
        protected readonly TimeSpan CheckDuplicateInterval = TimeSpan.FromDays(7);

        public SAPB1ARInvoiceExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ApiCommunicator api,
           SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime, ISAPB1ExporterFactory exporterFactory)
           : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            _exporterFactory = exporterFactory;

            // Approval after export is switched on exactly when a step field value is configured,
            // replacing any value the settings already carried.
            Settings.ApproveAfterExport = Settings.StepFieldValue.HasValue;
        }

        protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.SAPB1_ExportProcessTask, task.Id, Settings.SAPB1Settings?.Server, Settings.SAPB1Settings?.CompanyDB);

            var tableDic = FormHelper.GetTableDic(Form);
            var valueDic = FormHelper.GetFormValueCodes(tableDic, Form, task);

            var arInvoice = CreateARInvoice(Form, task, tableDic, Settings.SAPB1Mapping);
            // A negative Total posts a credit memo; for example, Total -50 does. If Total is null,
            // the sum of Price times Qty decides, so an item at price 10 and qty -3 gives -30 and
            // also posts a credit memo. If Items is null, the comparison is false and an invoice
            // is posted.
            bool isCreditMemo = arInvoice.Total < 0 || (arInvoice.Total == null && arInvoice.Items?.Sum(m => m.Price * m.Qty) < 0);
            SAPB1_PostInvoiceResult result;

            // The using block disposes the wrapper even when the error check below throws.
            using (ISAPB1ProviderWrapper _sapProvider = _exporterFactory.CreateSAPB1Provider(Settings.SAPB1Settings))
            {
                // Null is passed when uniqueness checking is off.
                DateTime? docDateFrom = Settings.IsUniqueCheck ? (DateTime?)(DateTime.Now.Add(-CheckDuplicateInterval)) : null;
                result = null;
                if (isCreditMemo)
                    result = _sapProvider.PostARCreditMemo(arInvoice, docDateFrom);
                else
                    result = _sapProvider.PostARInvoice(arInvoice, docDateFrom);
                // Only a non-null ErrorMessage aborts the export, and the provider's exception is
                // kept as the inner detail.
                if (result?.ErrorMessage != null)
                    throw new DetailsException(result.ErrorMessage, result.Exception);

                SetSuccessInfo(isCreditMemo, result, SyncText.SAPB1_ResultARCreditMemoDocument, SyncText.SAPB1_ResultARInvoiceDocument);
            }

            // The method only ever returns true; failures reach the caller as exceptions.
            return Task.FromResult(true);
        }

        /// <summary>
        /// Header mappings are those whose Table equals the main template title, and row mappings
        /// are those whose Table is "Item". parentDic is used both for value lookup and to find the
        /// table that owns each item field.
        /// </summary>
        protected SAPB1ARInvoice CreateARInvoice(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task, Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping)
        {
            var valueDic = FormHelper.GetFormValues(parentDic, task);

            var invoice = new SAPB1ARInvoice();

            foreach (var map in mapping.Where(m => m.Table == ConfigHelper.MainTemplateTitle))
            {
                var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                // Mappings whose field is not on the form, or that have no value in the task,
                // leave the header untouched.
                if (field != null && valueDic.ContainsKey(map.FieldId))
                    FillInvoiceField(invoice, map.TableField, field.FieldType, valueDic[map.FieldId]);
            }

            // Each "Item" mapping's field id is looked up in parentDic, and the parent's LocalId
            // is kept; ids not found drop out. For example, item field 42 inside table 7 yields
            // the set {7}.
            var mapItemTable = mapping.Where(m => m.Table == "Item").Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : (int?)null).Where(m => m.HasValue).ToHashSet();

            foreach (var table in form.Where(f => f.IsTable && mapItemTable.Contains(f.LocalId)))
            {
                var tableValue = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);
                // A mapped table with no rows in the task adds no items.
                if (tableValue?.Rows == null)
                    continue;

                foreach (TableRow row in tableValue.Rows)
                {
                    var invoiceItem = new SAPB1ARInvoiceItem();
                    var rowValueDic = FormHelper.GetFormValues(parentDic, task, table.LocalId, row.Id);

                    // Every "Item" mapping is tried on each row; a mapping whose field id matches
                    // no form field is handed to FillInvoiceItemSpecialField instead.
                    foreach (var map in mapping.Where(m => m.Table == "Item"))
                    {
                        var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                        if (field != null && rowValueDic.ContainsKey(map.FieldId))
                            FillInvoiceItemField(invoiceItem, map.TableField, field.FieldType, rowValueDic[map.FieldId]);
                        else if (field == null)
                            FillInvoiceItemSpecialField(invoiceItem, map.FieldId);
                    }

                    // Rows that IsEmpty reports as empty are not added to the invoice.
                    if (!invoiceItem.IsEmpty())
                        invoice.Items.Add(invoiceItem);
                }
            }

            return invoice;
        }

        private void FillInvoiceField(SAPB1ARInvoice invoice, string name, FieldTypeId fieldType, FormValue value)
        {
            // A null value, or a name not listed below, leaves the invoice unchanged.
            if (value == null) return;

            switch (name)
            {
                case "PostingDate": invoice.PostingDate = FormHelper.ConvertToDate(value.GetObject()); break;
                case "CustomerId": invoice.CustomerId = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Code", "Name"); break;
                case "CustomerRefNo": invoice.CustomerRefNo = value.GetText(); break;
                case "PurchaseOrderNo": invoice.PurchaseOrderNo = value.GetText(); break;
                case "DueDate": invoice.DueDate = FormHelper.ConvertToDate(value.GetObject()); break;
                case "Description": invoice.Description = value.GetText(); break;
                case "DiscountPercent": invoice.DiscountPercent = FormHelper.GetDecimal(value); break;
                case "Total": invoice.Total = FormHelper.GetDecimal(value); break;
                case "SalesEmployee": invoice.SalesPerson = value.GetText(); break;
            }
        }

        private void FillInvoiceItemField(SAPB1ARInvoiceItem invoiceItem, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null) return;

            switch (name)
            {
                case "ItemCode":
                    // Catalog fields supply both the code (column 0) and the name (column 1).
                    if (fieldType == FieldTypeId.Catalog)
                    {
                        invoiceItem.ItemCode = FormHelper.GetCatalogColumnValue(value, 0, "Code");
                        invoiceItem.ItemName = FormHelper.GetCatalogColumnValue(value, 1, "Name");
                    }
                    else
                    {
                        invoiceItem.ItemCode = value.GetText();
                    }         
                    break;
                // Text names apply only while no ItemCode is set, so an ItemName mapping processed
                // after an ItemCode mapping is ignored. If it comes first, a later catalog
                // ItemCode overwrites it.
                case "ItemName": if (invoiceItem.ItemCode == null) invoiceItem.ItemName = value.GetText(); break;
                case "WarehouseCode": invoiceItem.WarehouseCode = value.GetText(); break;
                case "TaxCode": invoiceItem.TaxCode = value.GetText(); break;  
                case "Price": invoiceItem.Price = FormHelper.GetDecimal(value); break;
                case "Qty": invoiceItem.Qty = FormHelper.GetDecimal(value); break;
                case "PriceFt": invoiceItem.Price_Ft = FormHelper.GetDecimal(value); break;
                case "QtyFt": invoiceItem.Qty_Ft = FormHelper.GetDecimal(value); break;
                case "PurchaseOrderNo": invoiceItem.PurchaseOrderNo = value.GetText(); break;
                case "WorkOrder": invoiceItem.WorkOrder = value.GetText(); break;
                case "BatchNumber": invoiceItem.BatchNumberTemplate = value.GetText(); break;
            }
        }

        private void FillInvoiceItemSpecialField(SAPB1ARInvoiceItem invoiceItem, int fieldId)
        {
            // The id divided by 10000 picks the special field. For example, 10005 gives 1 and sets
            // the batch template, while 25000 gives 2, which has no case and changes nothing.
            if (fieldId >= 10000)
            {
                switch (fieldId / 10000)
                {
                    // Doubled braces in the interpolated string produce literal braces, so the
                    // stored template is {PO#}-{ITEMPART}-{WO#}.
                    case 1: invoiceItem.BatchNumberTemplate = $"{{PO#}}-{{ITEMPART}}-{{WO#}}"; break;
                }
            }
        }
    }
}
