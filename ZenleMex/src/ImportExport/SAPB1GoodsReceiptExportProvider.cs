/*
 * Turns one task's form values into a goods receipt document and posts it through a provider
 * wrapper that the injected factory creates for each export. ExportTaskAsync builds the document
 * with CreateGoodsReceipt. That method fills header properties from mappings whose Table is empty,
 * and one item per table row from mappings whose Table is "Item", passing each mapped value to a
 * fill method chosen by its target field name. If the provider returns an error, the error and the
 * document as JSON are logged and an exception is thrown. Otherwise the returned document id
 * becomes the success message and, optionally, a form change.
 */
using Connector.Interfaces;
using Newtonsoft.Json;
using TalraVan;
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
using System.Text;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Export provider that writes goods receipts, using settings from the base class and a factory
    /// that creates a provider wrapper for each task.
    /// </summary>
    public class SAPB1GoodsReceiptExportProvider : ExportProvider
    {
        protected readonly ISAPB1ExporterFactory _exporterFactory;

        public SAPB1GoodsReceiptExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ApiCommunicator api,
            SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime, ISAPB1ExporterFactory exporterFactory)
            : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            _exporterFactory = exporterFactory;
            // Approval after export is switched on exactly when a step field value is configured,
            // overwriting whatever value the settings already held.
            Settings.ApproveAfterExport = Settings.StepFieldValue != null;
        }

        protected override async Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.SAPB1_ExportProcessTask, task.Id, Settings.SAPB1Settings?.Server, Settings.SAPB1Settings?.CompanyDB);

            // This field-id-to-metadata dictionary is reused for the header value lookup and for
            // every per-row lookup below.
            var parentDic = FormHelper.GetTableDic(Form);

            var goodsReceipt = CreateGoodsReceipt(Form, task, parentDic, Settings.SAPB1Mapping);

            // The using block disposes the wrapper even when the error branch below throws.
            using (ISAPB1ProviderWrapper sapB1Provider = _exporterFactory.CreateSAPB1Provider(Settings.SAPB1Settings))
            {
                var exportResult = sapB1Provider.PostGoodsReceipt(goodsReceipt);

                // Because of the null-conditional checks, a null result skips both branches and
                // the method still returns true.
                if (exportResult?.ErrorMessage != null)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Export GoodsReceipt to SAPB1 error: " + exportResult.ErrorMessage);
                    sb.AppendLine("Exception: " + exportResult.Exception);
                    if (exportResult.TimeMarks != null)
                    {
                        sb.AppendLine("Time marks:");
                        foreach (var mark in exportResult.TimeMarks)
                            sb.AppendLine($"{mark.Elapsed}: {mark.Label}");
                    }
                    sb.AppendLine("Source data:");
                    sb.AppendLine(JsonConvert.SerializeObject(goodsReceipt));

                    // The error is logged before the throw, so the time marks and the source
                    // document reach the log even if the caller handles the exception.
                    await Logger.LogErrorAsync(sb.ToString());
                    throw new DetailsException(exportResult.ErrorMessage, exportResult.Exception, false);
                }
                if (!string.IsNullOrEmpty(exportResult?.DocumentId))
                {
                    SuccessExportMessage = String.Format(SyncText.SAPB1_ResultGoodsReceiptDocument, exportResult.DocumentId);
                    // A form change carrying the document id is only queued when a result field id
                    // is configured. The message above is set either way.
                    if (exportResult.DocumentId != null && Settings.ResultTxnIDFieldId != null)
                    {
                        SuccessExportFormChanges.Add(new FormFieldValue { FieldId = Settings.ResultTxnIDFieldId.Value, Text = exportResult.DocumentId });
                    }
                }
            }

            return true;
        }


        protected SAPB1GoodsReceipt CreateGoodsReceipt(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task,
            Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping)
        {
            var mainDict = FormHelper.GetFormValues(parentDic, task);

            var result = new SAPB1GoodsReceipt();
            // Header mappings are skipped when their field is not in the form or when the task
            // holds no value for it.
            foreach (var map in mapping.Where(m => m.Table == ""))
            {
                var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                if (field == null) continue;

                if (mainDict.ContainsKey(map.FieldId))
                    FillGoodsReceiptField(result, map.TableField, field.FieldType, mainDict[map.FieldId]);
            }

            // select items table fields
            var mapItemTable = mapping.Where(m => m.Table == "Item").Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : null)
                .Where(m => m != null).ToHashSet();

            // Only table fields whose LocalId appears in mapItemTable are read. That set holds the
            // LocalId that parentDic gives for each item-mapped field, with nulls removed.
            var tables = form.Where(f => f.IsTable && mapItemTable.Contains(f.LocalId));
            foreach (var table in tables)
            {
                // A table that is missing from the task, or that has null Rows, adds no items.
                var formTable = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);
                if (formTable?.Rows != null)
                {
                    foreach (var row in formTable.Rows)
                    {
                        var resultItem = new SAPB1GoodsReceiptItem();

                        // Values are read per row, keyed by field id, so each row yields its own
                        // item.
                        var rowValuesDic = FormHelper.GetFormValues(parentDic, task, table.LocalId, row.Id);
                        // A mapped field that exists in the form and has a value is filled
                        // normally. A field id not found in the form goes to the special-field
                        // handler. A form field with no value in this row is left unset.
                        foreach (var map in mapping.Where(m => m.Table == "Item"))
                        {
                            var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                            if (field != null && rowValuesDic.ContainsKey(map.FieldId))
                                FillGoodsReceiptItemField(resultItem, map.TableField, field.FieldType, rowValuesDic[map.FieldId]);
                            // values without current form
                            else if (field == null)
                                FillGoodsReceiptItemSpecialField(resultItem, map.FieldId);
                        }

                        // Rows for which IsEmpty returns true are dropped, so the receipt may end
                        // up with no items.
                        if (!resultItem.IsEmpty())
                            result.Items.Add(resultItem);
                    }
                }
            }

            return result;
        }

        private void FillGoodsReceiptField(SAPB1GoodsReceipt gr, string name, FieldTypeId fieldType, FormValue value)
        {
            // A null value leaves the property unchanged, and target names not listed below are
            // ignored.
            if (value == null) return;

            switch (name)
            {
                case nameof(gr.PostingDate):
                    gr.PostingDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case nameof(gr.TaxDate):
                    gr.TaxDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case nameof(gr.ReferenceDoc):
                    gr.ReferenceDoc = value.GetText();
                    break;
                case nameof(gr.Remarks):
                    gr.Remarks = value.GetText();
                    break;
                case nameof(gr.JournalRemarks):
                    gr.JournalRemarks = value.GetText();
                    break;
                case nameof(gr.PurchaseOrderNo):
                    gr.PurchaseOrderNo = value.GetText();
                    break;
                // The target name "Buyer" differs from the property BuyerPerson, so it is matched
                // as a literal string.
                case "Buyer":
                    gr.BuyerPerson = value.GetText();
                    break;
            }
        }

        private void FillGoodsReceiptItemField(SAPB1GoodsReceiptItem grItem, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null) return;

            switch (name)
            {
                case nameof(grItem.ItemCode):
                    // For a catalog field, the "Id" and "Name" columns at index 0 fill both the
                    // code and the name from one value.
                    if (fieldType == FieldTypeId.Catalog)
                    {
                        grItem.ItemCode = FormHelper.GetCatalogColumnValue(value, 0, "Id");
                        grItem.ItemName = FormHelper.GetCatalogColumnValue(value, 0, "Name");
                    }
                    else
                        grItem.ItemCode = value.GetText();
                    break;
                case nameof(grItem.ItemName):
                    // This depends on mapping order. If ItemCode comes first as a catalog field,
                    // this text is ignored. If ItemName comes first, its text is set and may later
                    // be overwritten by the catalog name.
                    if (grItem.ItemCode == null)
                        grItem.ItemName = value.GetText();
                    break;
                case nameof(grItem.UnitPrice):
                    grItem.UnitPrice = FormHelper.GetDecimal(value);
                    break;
                // These three target names differ from their properties (Qty, UnitPrice_Ft,
                // Qty_Ft), so literal strings are used.
                case "Quantity":
                    grItem.Qty = FormHelper.GetDecimal(value);
                    break;
                case "PriceFt":
                    grItem.UnitPrice_Ft = FormHelper.GetDecimal(value);
                    break;
                case "QtyFt":
                    grItem.Qty_Ft = FormHelper.GetDecimal(value);
                    break;
                case nameof(grItem.WarehouseCode):
                    grItem.WarehouseCode = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value);
                    break;
                case nameof(grItem.WorkOrder):
                    grItem.WorkOrder = value.GetText();
                    break;
                case nameof(grItem.PurchaseOrderNo):
                    grItem.PurchaseOrderNo = value.GetText();
                    break;
                case nameof(grItem.VendorName):
                    // The vendor name is read from the catalog at index 1 using the "Name" or
                    // "Code" column, or from the text, depending on the field type.
                    grItem.VendorName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 1, "Name", "Code");
                    break;
            }
        }

        private void FillGoodsReceiptItemSpecialField(SAPB1GoodsReceiptItem grItem, int fieldId)
        {
            // Ids below 10000 do nothing. Above that, the category is the id divided by 10000 with
            // integer division. For example, 10000 through 19999 give 1 and set the batch
            // template, while 25000 gives 2, which has no case.
            if (fieldId < 10_000) return;

            var cat = fieldId / 10_000;
            switch (cat)
            {
                case 1: //BatchNumberTemplate
                    // A fixed template is set whatever the row's values are. The verbatim string
                    // keeps the braces and placeholders as literal text.
                    grItem.BatchNumberTemplate = @"{PO#}-{ITEMPART}-{WO#}";
                    break;
            }
        }
    }
}
