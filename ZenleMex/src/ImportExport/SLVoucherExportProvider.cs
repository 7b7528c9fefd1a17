/*
 * Exports one task as a voucher: it reads the form values and any catalog selections, fills a
 * DynSLVoucher header plus one transaction per table row, and posts it through DynSLHelper.
 * ExportTaskAsync drives the run in order. It fetches the full task to collect catalog values
 * keyed by field and row (GetCatalogFieldsValues), and builds the voucher with CreateVoucher.
 * CreateVoucher routes each mapped value by its target name through FillVoucherField or
 * FillVoucherTransactionField. A voucher whose header Total differs from its LinesTotal is
 * rejected before posting, and the posted document number is reported back as the success message
 * and an optional form change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using LorlerexApiClient;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Sync;
using FormField = TalraVan.Models.LorlerexApi.FormField;
using Catalog = LorlerexApiClient.Catalog;
using FormFieldType = TalraVan.Models.LorlerexApi.FormFieldType;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Export provider for voucher documents; field routing depends on the string names in
    /// Settings.FieldsMapping (TableField) and on the mapping's Table being "" for header fields or
    /// "Item" for line fields.
    /// </summary>
    public class SLVoucherExportProvider : ExportProvider
    {
        public SLVoucherExportProvider(
            int formId,
            IReadOnlyCollection<FieldMetaData> form,
            ExportSettings settings,
            ApiCommunicator api,
            SyncItemsContainerManager containerManager,
            IWorkerLogger logger,
            bool isRealTime
        ) : base(
            formId,
            form,
            settings,
            api,
            containerManager,
            logger,
            isRealTime
        )
        {
            // The approval flag follows the step setting: ApproveAfterExport is true exactly when
            // StepFieldValue has a value, and it is fixed here for the life of the provider.
            Settings.ApproveAfterExport = Settings.StepFieldValue.HasValue;
        }

        protected override async Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.SL_ExportProcessTask, task.Id, Settings.SLSettings?.Server, Settings.SLSettings?.SystemDatabase, Settings.SLSettings?.CompanyName );

            var parentDic = FormHelper.GetTableDic(Form);
            var formValueCodes = FormHelper.GetFormValueCodes(parentDic, Form, task);
            // The full task is fetched again here because its typed fields carry the catalog
            // objects, including multi-row selections, that the flat form values do not expose.
            var taskResponse = await Api.GetTaskV4Async(task.Id);
            var newCatalogFieldsValues = GetCatalogFieldsValues(taskResponse);
            var voucher = CreateVoucher(Form, task, parentDic, Settings.FieldsMapping, newCatalogFieldsValues);
            // Balance check: the header Total must equal the sum the voucher reports as
            // LinesTotal, otherwise nothing is posted and the task export fails with an exception.
            if (voucher.Total != voucher.LinesTotal)
                throw new Exception(SyncText.DynSL_InvoiceNotBalanced);
            DynSLHelper.PostVoucher(Settings.SLSettings, voucher);
            // The success message and result field are only set when posting produced a
            // DocRefNumber; the method returns true either way once PostVoucher has not thrown.
            if (!string.IsNullOrEmpty(voucher.DocRefNumber))
            {
                SuccessExportMessage = string.Format(SyncText.SL_ResultAPVoucherDocument, voucher.DocRefNumber, voucher.DocBatchNumber);
                if (Settings.ResultTxnIDFieldId.HasValue)
                    SuccessExportFormChanges.Add(new FormFieldValue { FieldId = Settings.ResultTxnIDFieldId.Value, Text = voucher.DocRefNumber });
            }
            return true;
        }

        /// <summary>
        /// Builds a map from catalog field id to the catalog values it holds, each tagged with the
        /// table row id it came from or null for a top-level field. Example: top-level field 12 and
        /// a table whose rows 1 and 2 each hold catalog cell 30 give {12: [(null, c12)], 30: [(1,
        /// cA), (2, cB)]}.
        /// </summary>
        private Dictionary<int, List<Tuple<int?, Catalog>>> GetCatalogFieldsValues(TaskResponse taskResponse)
        {
            var catalogFieldValues = new Dictionary<int, List<Tuple<int?, Catalog>>>();
            var formFields = taskResponse?.Task?.Fields;
            foreach (var formField in formFields ?? Enumerable.Empty<LorlerexApiClient.FormField>())
            {
                if (formField is FormFieldCatalog formFieldCatalog)
                {
                    // Dictionary.Add throws ArgumentException if this id is already a key, so a
                    // top-level catalog field id must not repeat or appear earlier as a table cell
                    // id.
                    catalogFieldValues.Add(formField.Id.Value, new List<Tuple<int?, Catalog>> { Tuple.Create<int?, Catalog>(null, formFieldCatalog.Value) });
                    continue;
                }

                if (formField is FormFieldTable formFieldTable)
                {
                    foreach (var row in formFieldTable.Value ?? Enumerable.Empty<LorlerexApiClient.TableRow>())
                    {
                        foreach (var cell in row.Cells ?? Enumerable.Empty<LorlerexApiClient.FormField>())
                        {
                            if (cell is FormFieldCatalog fff)
                            {
                                // Table cells share one field id across rows, so later rows append
                                // to the existing list instead of adding a new key.
                                if (catalogFieldValues.TryGetValue(cell.Id.Value, out var thing))
                                {
                                    thing.Add(Tuple.Create<int?, Catalog>(row.RowId, fff.Value));
                                }
                                else
                                {
                                    catalogFieldValues.Add(cell.Id.Value, new List<Tuple<int?, Catalog>> { Tuple.Create<int?, Catalog>(row.RowId, fff.Value) });
                                }
                            }
                        }
                    }
                }
            }

            return catalogFieldValues;
        }

        protected DynSLVoucher CreateVoucher(
            IReadOnlyCollection<FieldMetaData> form,
            TaskWithNotes task,
            Dictionary<int, FieldMetaData> parentDic,
            ExternalSourceMapping[] mapping,
            Dictionary<int, List<Tuple<int?, Catalog>>> newCatalogFieldsValues
        )
        {
            // Captured once so every templated constant, header and line alike, is built with the
            // same timestamp.
            var taskStartEnqueueTime = DateTime.Now;
            var formValuesDic = FormHelper.GetFormValues(parentDic, task);
            var voucher = new DynSLVoucher();
            //common fields
            foreach (var map in mapping.Where(m => m.Table == ""))
            {
                var pyrusFieldId = map.FieldId;
                var fieldMetaData = form.FirstOrDefault(f => f.LocalId == pyrusFieldId);//flat Lorlerex form
                // A mapped field that is absent from the metadata or has no value in the task is
                // skipped, leaving the voucher property at its default.
                if (fieldMetaData != null && formValuesDic.ContainsKey(map.FieldId))
                {
                    FillVoucherField(voucher, map.TableField, fieldMetaData.FieldType, formValuesDic[map.FieldId]);
                }
                else if (pyrusFieldId == 0 && map.ConstantValue != null)
                {
                    string text = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, taskStartEnqueueTime);
                    FillVoucherField(voucher, map.TableField, FieldTypeId.Text, new FormValue { Field = new FormField { Type = FormFieldType.Text }, Text = text });
                }
            }

            // Collects the LocalIds of the parent tables of fields mapped to "Item". A mapped
            // field with no entry in parentDic adds nothing, so a table is exported only if at
            // least one of its own fields is mapped.
            var mapItemTable = new HashSet<int?>(
                mapping.Where(m => m.Table == "Item")//only do the ones in the Item table.
                    .Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : (int?)null)
                    .Where(m => m.HasValue));
            //table fields
            foreach (var table in form.Where(f => f.IsTable && mapItemTable.Contains(f.LocalId)))
            {
                var formValue = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);
                // A table with no rows in the submitted task contributes no transactions.
                if (formValue?.Rows == null)
                    continue;

                foreach (var row in formValue.Rows)
                {
                    var voucherItem = new DynSLVoucherTransaction();
                    // Row values are read for this table and row only, so each row's transaction
                    // gets the values from its own cells.
                    var rowDic = FormHelper.GetFormValues(parentDic, task, table.LocalId, row.Id);
                    var tableMappings = mapping.Where(m => m.Table == "Item");
                    foreach (var map in tableMappings)
                    {
                        var pyrusFieldId = map.FieldId;
                        var formFieldMetaData = form.FirstOrDefault(f => f.LocalId == pyrusFieldId);
                        if (formFieldMetaData != null && rowDic.ContainsKey(map.FieldId))
                        {
                            Catalog catalog = null;
                            // The catalog entry is matched by row id; entries collected from
                            // top-level fields carry a null row id and so do not match here.
                            if (newCatalogFieldsValues.TryGetValue(map.FieldId, out var catalogValues))
                            {
                                catalog = catalogValues
                                    .FirstOrDefault(v => v.Item1 == row.Id)
                                    ?.Item2;
                            }

                            FillVoucherTransactionField(voucherItem, map.TableField, formFieldMetaData.FieldType, rowDic[map.FieldId], catalog);
                        }
                        else if (pyrusFieldId == 0 && map.ConstantValue != null)
                        {
                            // Constant templates receive the row id too, so a template can render
                            // per-row text.
                            string text = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, taskStartEnqueueTime, row.Id);
                            FillVoucherTransactionField(voucherItem, map.TableField, FieldTypeId.Text, new FormValue { Field = new FormField { Type = FormFieldType.Text }, Text = text }, null);
                        }
                    }

                    // Rows whose mapped values left the transaction empty are dropped instead of
                    // producing blank lines.
                    if (!voucherItem.IsEmpty())
                        voucher.Transactions.Add(voucherItem);
                }
            }

            // Runs after all rows are added so that transactions carrying AdditionalReceipts from
            // a "Receipt2" mapping can be expanded into further lines before the balance check in
            // ExportTaskAsync.
            voucher.ExpandLinesForMultipleReceipts();

            return voucher;
        }

        /// <summary>
        /// Sets one header property by target name. A null value or an unrecognized name leaves the
        /// voucher unchanged without an error. Dates go through ConvertToDate, amounts and
        /// User3/User4 through GetDecimal, and the rest are taken as text.
        /// </summary>
        private void FillVoucherField(DynSLVoucher voucher, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;
            switch (name)
            {
                case "PostingDate":
                    voucher.PostingDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "VendorId":
                    // VendorId accepts either a catalog field, whose id column value is used, or a
                    // plain text field.
                    voucher.VendorId = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value);
                    break;
                case "Terms":
                    voucher.TermsId = value.GetText();
                    break;
                case "PostPeriod":
                    voucher.PostPeriod = value.GetText();
                    break;
                case "DueDate":
                    voucher.DueDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "InvoiceDate":
                    voucher.InvoiceDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                // Both spellings are accepted and write the same DiscountDate property, so
                // existing mappings that use either name keep working.
                case "DicountDate": /* spelled wrong */
                case "DiscountDate":
                    voucher.DiscountDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "PayDate":
                    voucher.PayDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "CheckDate":
                    voucher.CheckDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "Total":
                    voucher.Total = FormHelper.GetDecimal(value);
                    break;
                case "Discount":
                    voucher.Discount = FormHelper.GetDecimal(value);
                    break;
                case "InvoiceNumber":
                    voucher.InvoiceNumber = value.GetText();
                    break;
                case "PONumber":
                    voucher.PONumber = value.GetText();
                    break;
                case "SubContract":
                    voucher.SubContract = value.GetText();
                    break;
                case "DocDescription":
                    voucher.DocDescription = value.GetText();
                    break;
                case "BatchDescription":
                    voucher.BatchDescription = value.GetText();
                    break;
                case "User1":
                    voucher.User1 = value.GetText();
                    break;
                case "User2":
                    voucher.User2 = value.GetText();
                    break;
                case "User3":
                    voucher.User3 = FormHelper.GetDecimal(value);
                    break;
                case "User4":
                    voucher.User4 = FormHelper.GetDecimal(value);
                    break;
                case "User5":
                    voucher.User5 = value.GetText();
                    break;
                case "User6":
                    voucher.User6 = value.GetText();
                    break;
                case "User7":
                    voucher.User7 = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "User8":
                    voucher.User8 = FormHelper.ConvertToDate(value.GetObject());
                    break;
            }
        }

        /// <summary>
        /// Sets one line property by target name, with the same null and unknown-name behaviour as
        /// FillVoucherField. Catalog-backed ids read the named column of the selected catalog row,
        /// or the field text when the field is not a catalog. multichoiceCatalogValue is only used
        /// by "Receipt2".
        /// </summary>
        private void FillVoucherTransactionField(DynSLVoucherTransaction voucherItem, string name, FieldTypeId fieldType, FormValue value, Catalog multichoiceCatalogValue)
        {
            if (value == null)
                return;
            switch (name)
            {
                case "AccountId":
                    voucherItem.AccountId = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "GL Code");
                    break;
                case "SubAccountId":
                    voucherItem.SubAccountId = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Sub");
                    break;
                case "ProjectId":
                    voucherItem.ProjectId = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Project", "Id");
                    break;
                case "Description":
                    voucherItem.Description = value.GetText();
                    break;
                case "LineType":
                    voucherItem.LineType = value.GetText();
                    break;
                case "Price":
                    voucherItem.Price = FormHelper.GetDecimal(value);
                    break;
                case "Quantity":
                    voucherItem.Qty = FormHelper.GetDecimal(value, 2);
                    break;
                case "Total":
                    voucherItem.Total = FormHelper.GetDecimal(value);
                    break;
                case "EmployeeId":
                    voucherItem.EmployeeId = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Project Manager");
                    break;
                case "TaskId":
                    voucherItem.TaskId = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Task"); ;
                    break;
                case "1099Box":
                    voucherItem.Ten99Box = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value);
                    break;
                case "User1":
                    voucherItem.User1 = value.GetText();
                    break;
                case "User2":
                    voucherItem.User2 = value.GetText();
                    break;
                case "User3":
                    voucherItem.User3 = FormHelper.GetDecimal(value);
                    break;
                case "User4":
                    voucherItem.User4 = FormHelper.GetDecimal(value);
                    break;
                case "User5":
                    voucherItem.User5 = value.GetText();
                    break;
                case "User6":
                    voucherItem.User6 = value.GetText();
                    break;
                case "User7":
                    voucherItem.User7 = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "User8":
                    voucherItem.User8 = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case "Receipt2":
                    // Receipts are ordered by numeric receipt number, then by numeric line
                    // reference, and a value that does not parse counts as 0. Example: receipt
                    // numbers "105", "98" and "x" sort as x, 98, 105.
                    var receipts = GetReceiptsFromMultichoiceCatalogValue(multichoiceCatalogValue).OrderBy(r => int.TryParse(r.RcptNbr, out int nbr) ? nbr : 0).ThenBy(r => int.TryParse(r.RcptLineRef, out int nbrLineRef) ? nbrLineRef : 0).ToArray();
                    if (receipts.Any())
                    {
                        // The highest-ordered receipt becomes the line's Receipt and all earlier
                        // ones go to AdditionalReceipts. In the example, 105 is the Receipt and x
                        // and 98 are additional; a single receipt leaves AdditionalReceipts
                        // untouched.
                        voucherItem.AdditionalReceipts.AddRange(receipts.Take(receipts.Length - 1));
                        voucherItem.Receipt = receipts.Last();
                    }

                    break;
            }
        }

        /// <summary>
        /// Turns each row of a multi-select catalog value into a Receipt by header name; a null
        /// catalog yields nothing. The sequence is lazy, so rows are read only when the caller
        /// enumerates it, which here is the ToArray in the "Receipt2" case.
        /// </summary>
        private static IEnumerable<Receipt> GetReceiptsFromMultichoiceCatalogValue(Catalog multichoiceCatalogValue)
        {
            string GetValue(string[] row, string header)
            {
                // The header index is looked up on every read. Every header used below must exist
                // in Headers, because FindIndex returns -1 for a missing one and indexing the row
                // with -1 throws.
                var ind = multichoiceCatalogValue.Headers.FindIndex(h => h == header);
                return row[ind];
            }

            decimal? GetDecimalValue(string[] row, string header)
            {
                // Parsing uses decimal.TryParse with the current culture; an empty or unparseable
                // cell gives null instead of failing the export.
                return decimal.TryParse(GetValue(row, header), out var d) ? d : (decimal?)null;
            }

            foreach (var row in multichoiceCatalogValue?.Rows ?? Enumerable.Empty<string[]>())
            {
                var r = new Receipt
                {
                    InvtId = GetValue(row, "Inventory ID"),
                    POLineRef = GetValue(row, "PO Line Ref"),
                    PONbr = GetValue(row, "PO Number"),
                    POQty = GetDecimalValue(row, "PO Quantity"),
                    RcptNbr = GetValue(row, "Receipt Number"),
                    RcptQty = GetDecimalValue(row, "Receipt Quantity"),
                    SiteId = GetValue(row, "Site ID"),
                    UnitDesc = GetValue(row, "Unit Description"),
                    CuryPOUnitPrice = GetDecimalValue(row, "CuryUnitCost"),
                    POUnitPrice = GetDecimalValue(row, "Unit Cost"),
                    RcptLineRef = GetValue(row, "Receipt Line Ref"),
                    CuryExtCost = GetDecimalValue(row, "CuryExtCost"),
                    ExtCost = GetDecimalValue(row, "ExtCost"),
                };
                // Each receipt is yielded as soon as its row is read; the columns are copied as
                // text, and the quantity and cost columns as nullable decimals.
                yield return r;
            };
        }
    }
}
