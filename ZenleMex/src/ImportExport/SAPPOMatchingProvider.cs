/*
 * Matches each register task against its purchase order in SAP and writes the result back into the
 * task form. DoImportAsync hands every task to DoPOMatchingAsync. That method reads the PO number
 * from the task, fetches the order through a provider from the exporter factory and dumps the raw
 * result to a JSON log file. It then turns header values, item rows, goods-receipt sub-rows and a
 * computed invoice total into form field changes, and sends them with a message, approval choice
 * and re-request list. Form metadata, settings, the API and the logger come from the base
 * constructor.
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
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    class SAPPOMatchingProvider : SAPMatchingProviderBase, IImportProvider, IDisposable
    {
        private bool _hasModifiedTasks = false;

        public SAPPOMatchingProvider(
            int formId,
            List<FieldMetaData> form,
            ImportSettings settings,
            ApiCommunicator api,
            SyncItemsContainerV2 container,
            ExceptionProcessor logger,
            ISAPExporterFactory exporterFactory) :
            base(formId, form, settings, api, container, logger, exporterFactory)
        {
        }

        public bool HasModifiedTasks => _hasModifiedTasks;

        public async Task DoImportAsync()
        {
            // DoPOMatchingAsync is passed as the per-task callback; SyncText.MatchTaskFetchError
            // is handed along as the message text for task fetch failures.
            await RegisterHelper.EnumerateRegisterTasks(
                _formId,
                _form,
                _settings,
                _api,
                _logger,
                async task => await DoPOMatchingAsync(task),
                SyncText.MatchTaskFetchError);
        }

        /// <summary>
        /// Matches SAP purchase order with the current task in Lorlerex.
        /// </summary>
        /// <param name="task">A task to match with its PO from SAP.</param>
        /// <exception cref="POMatchingException"></exception>
        async Task DoPOMatchingAsync(TaskWithNotes task)
        {
            var poNumberFieldId = GetPONumberFieldId();
            var changes = new List<FormFieldValue>();

            string message = null;
            // The PO number is the Text of the task's value for the PO number field; a null form
            // or a missing field gives null here.
            var poNumber = task.Form
                ?.FirstOrDefault(m => m.Field.Id == poNumberFieldId)
                ?.Text;

            // A blank or missing PO number ends this task with an exception before SAP is queried.
            if (string.IsNullOrWhiteSpace(poNumber))
                throw new POMatchingException(SyncText.MatchPONotSpecified);

            ApprovalChoice? approvalChoice = null;
            // This stays false only when the PO has no items; otherwise it is whatever
            // FillMappedFieldsAsync returns, which is true or null.
            bool? isService = false;
            SAP_PurchaseOrderResult purchaseOrderResult;
            // The using block disposes the SAP provider at its end, also when one of the throws
            // below leaves it.
            using (var sapProvider = _exporterFactory.CreateSAPProvider(_settings.SAPSettings))
            {
                purchaseOrderResult = sapProvider.GetPurchaseOrder(poNumber, _settings.MatchMultipleGRDocs);

                // The raw result is logged before it is checked, so failed lookups are recorded as
                // well.
                LogResult(purchaseOrderResult);

                if (purchaseOrderResult.PurchaseOrder != null)
                {
                    _logger.Log($"PO {poNumber}. Got {purchaseOrderResult.PurchaseOrder.Items?.Count ?? 0} items.");
                    try
                    {
                        isService = await FillMappedFieldsAsync(
                            changes,
                            task,
                            ConfigureMapping(_form, _settings.SAPMapping),
                            purchaseOrderResult.PurchaseOrder);
                    }
                    catch (PONoItemsException ex)
                    {
                        // A PO without items does not abort the task: the message is kept and the
                        // task is still updated, with approval set to Rejected.
                        message = ex.Message;
                        approvalChoice = ApprovalChoice.Rejected;
                    }
                    // Warnings are appended after the mapping step, so they follow any no-items
                    // message.
                    concatLines(purchaseOrderResult.Warnings);
                }
                else
                {
                    // With no purchase order, the error message and error lines are combined and
                    // thrown, so no form update is sent for this task.
                    if (purchaseOrderResult.ErrorMessage != null)
                        message = purchaseOrderResult.ErrorMessage;
                    concatLines(purchaseOrderResult.Errors);
                    throw new POMatchingException(message);
                }

                // Appends lines to the captured message, adding a newline first only if the
                // message already has text; for example "A" plus ["B", "C"] becomes "A", "B" and
                // "C" on three lines.
                void concatLines(ICollection<string> lines)
                {
                    if (lines == null || lines.Count == 0)
                        return;
                    if (!string.IsNullOrWhiteSpace(message))
                        message += Environment.NewLine;
                    message += string.Join(Environment.NewLine, lines);
                }
            }

            var systemMessageChanges = BuildSystemMessageErrorChanges(
                    message,
                    setGRCheckmark: false,
                    isService);

            // System message changes are merged into the mapped changes: non-empty text is
            // appended with a space to an existing change for the same field; otherwise the change
            // is added as its own entry, even when that field already has one.
            foreach (var change in systemMessageChanges)
            {
                if (change == null)
                    continue;
                var currentValue = changes.FirstOrDefault(m => m.FieldId == change.FieldId);
                if (currentValue != null && !string.IsNullOrEmpty(change.Text))
                {
                    currentValue.Text += " " + change.Text;
                }
                else
                    changes.Add(change);
            }

            var rerequestBySteps = BuildRerequestArray(task, _settings.StepFieldValue);

            // The trace file name from the SAP result travels with the update together with the
            // combined message.
            await UpdateTaskFormAsync(
                task.Id,
                message,
                changes.ToArray(),
                rerequestBySteps,
                approvalChoice,
                purchaseOrderResult.TraceFileName);
        }

        /// <summary>
        /// Builds one list of approver person ids per approval stage, filled only for stages at or
        /// after approveOnStage. With three stages, approveOnStage 1 and approvers [5], [7, 8], []
        /// the result is [[], [7, 8], []]. A null approveOnStage makes every comparison false, so
        /// all lists stay empty. If no stage yields any id, or the task has no approvals, null is
        /// returned instead of an array of empty arrays.
        /// </summary>
        int[][] BuildRerequestArray(TaskWithNotes task, int? approveOnStage)
        {
            var rerequestArrays = new List<List<int>>();
            for (int stage = 0; stage < task?.Approvals?.Length; stage++)
            {
                if (stage >= approveOnStage)
                {
                    var @as = task.Approvals[stage]?.Select(x => x?.Person?.Id).Where(x => x.HasValue)?.Select(x => x.Value)?.ToList() ?? new List<int>();
                    rerequestArrays.Add(@as);
                }
                else
                    rerequestArrays.Add(new List<int>());
            }
            if (rerequestArrays?.SelectMany(x => x)?.Any() == true)
                return rerequestArrays.Select(x => x.ToArray()).ToArray();
            return null;
        }

        /// <summary>
        /// Configures the PO mapping with instruction to collect item No to meet the necessity of item match process.
        /// </summary>
        /// <param name="form">The task form.</param>
        /// <param name="mapping">The mapping of PO fields.</param>
        /// <returns>The mapping with item No mapping added.</returns>
        static ExternalSourceMapping[] ConfigureMapping(List<FieldMetaData> form, ExternalSourceMapping[] mapping)
        {
            // Works on a copy, so the settings array is not changed, and a null mapping becomes an
            // empty list; the result is never null.
            var configuredMapping = new List<ExternalSourceMapping>(mapping ?? new ExternalSourceMapping[0]);
            var itemNoField = form.FirstOrDefault(f => f.Code == "Item No");
            // The Item No field is mapped to the item value PO_ITEM only if the form has a field
            // with that code and no mapping for it exists yet.
            if (itemNoField != null &&
                !configuredMapping.Any(m => m.FieldId == itemNoField.LocalId))
            {
                configuredMapping.Add(new ExternalSourceMapping
                {
                    FieldId = itemNoField.LocalId,
                    Table = "I",
                    TableField = "PO_ITEM",
                });
            }
            return configuredMapping.ToArray();
        }

        async Task<bool?> FillMappedFieldsAsync(List<FormFieldValue> changes, TaskWithNotes task, ExternalSourceMapping[] mappings, SAP_PurchaseOrder purchaseOrder)
        {
            bool? isService = null;
            if (mappings == null)
            {
                return await Task.FromResult(isService);
            }

            // Throws the exception that DoPOMatchingAsync catches to reject the task.
            if ((purchaseOrder.Items?.Count ?? 0) == 0)
                throw new PONoItemsException(SyncText.MatchPONoItemsToImport);

            // Goods-receipt history rows are produced only when both settings are on.
            var needIncludePOItemHistoryData =
               _settings.MatchMultipleGRDocs &&
                    _settings.IncludePOItemHistoryData;
            List<SAP_PurchaseOrderItem> items = purchaseOrder.Items;
            var itemTotalFieldId = GetItemTotalFieldId();
            decimal linesTotal = 0;
            // Mapped form fields are grouped by their parent table; fields with no parent, or
            // whose parent is not a table, fall into the null-key header group.
            var groupedByParent = _form
                .Where(f => mappings.Any(m => m.FieldId == f.LocalId))
                .GroupBy(f => ToParentTable(f.ParentId))
                .ToArray();

            foreach (var mappedFormFieldGroup in groupedByParent)
            {
                if (!mappedFormFieldGroup.Key.HasValue)
                {
                    // Header fields only use mappings whose Table is empty and read from the PO
                    // header values; fields with no such mapping or value produce nothing.
                    var changedValues = mappedFormFieldGroup
                        .Select(f => BuildFormFieldValue(f, mappings.FirstOrDefault(m => m.FieldId == f.LocalId && m.Table == ""), purchaseOrder.Values))
                        .ToArray();
                    changes.AddRange(changedValues.Where(v => v != null));
                }
                else
                {
                    // Existing row ids of the table are reused in order, so refilled rows keep
                    // their ids.
                    var parentForm = task.Form.FirstOrDefault(f => f.Field.Id == mappedFormFieldGroup.Key.Value);
                    List<RowInfo> parentTableRows =
                            parentForm?.Rows?
                            .Select(m => new RowInfo
                            {
                                Id = m.Id,
                            }).ToList()
                            ?? new List<RowInfo>();
                    // rowId is the id of the row being filled; rowIndex is the position of the
                    // next existing row to reuse.
                    int rowId = 0;
                    int rowIndex = 0;
                    // Evaluated after all items are filled, so existing rows with ids above the
                    // last filled row are dropped. With rows [1, 2, 3, 4] and two filled rows,
                    // only [1, 2] remain.
                    bool FilterRowByRowId(RowInfo m) => m.Id <= rowId;
                    void fillBody(SAP_PurchaseOrderItem poItem)
                    {
                        // With history enabled and receipts present, one row is filled per unpaid
                        // material document item instead of one per PO item. Sorting by item
                        // length before item text puts "9" ahead of "10".
                        if (needIncludePOItemHistoryData && poItem.HasGoodsReceipts)
                        {
                            var grItems = poItem
                                .UnpaidMatDocItems
                                .OrderBy(x => x.MatDocNo)
                                .ThenBy(x => x.MatDocItem?.Length)
                                .ThenBy(x => x.MatDocItem);
                            foreach (var grItem in grItems)
                            {
                                fillRow(poItem);
                                // GR cells are set through fillCell, so they replace any value
                                // mapped to the same field for this row.
                                fillCell(GetItemGRNumberFieldId()).Text = grItem.MatDocNo;
                                fillCell(GetItemGRQuantityFieldId()).Number = grItem.Quantity;
                                fillCell(GetItemGRAmountFieldId()).Amount = grItem.Amount;
                            }
                        }
                        else
                        {
                            fillRow(poItem);
                        }
                    }
                    void fillRow(SAP_PurchaseOrderItem poItem)
                    {
                        // Rows beyond the existing ones get the previous id plus one; existing
                        // [10, 20] with three filled rows gives ids 10, 20 and 21.
                        if (rowIndex < parentTableRows.Count)
                        {
                            rowId = parentTableRows[rowIndex].Id;
                        }
                        else
                        {
                            parentTableRows.Add(new RowInfo { Id = ++rowId });
                        }
                        rowIndex++;

                        var changedValues = mappedFormFieldGroup
                            .Select(f => BuildFormFieldTableValue(f, rowId, mappings.FirstOrDefault(m => m.FieldId == f.LocalId), purchaseOrder.Values, poItem, purchaseOrder.CompanyCode))
                            .Where(x => x != null)
                            .ToArray();
                        changes.AddRange(changedValues);

                        // The item total cell feeds the invoice total, using Amount, then Number,
                        // then 0.
                        var totalCost = changedValues
                            .FirstOrDefault(x => x?.FieldId == itemTotalFieldId);

                        linesTotal += totalCost?.Amount ?? totalCost?.Number ?? 0;
                    }

                    // Finds or creates the cell for a field in the current row, so each field gets
                    // at most one cell per row here.
                    FormFieldValue fillCell(int id)
                    {
                        var cell = changes.FirstOrDefault(x => x.FieldId == id && x.RowId ==rowId);
                        if (cell == null)
                        {
                            cell = new FormFieldValue { FieldId = id, RowId = rowId };
                            changes.Add(cell);
                        }
                        return cell;
                    }

                    foreach (var item in items)
                    {
                        // The item number is used only for the log line.
                        object itemNo;
                        if (!item.Values.TryGetValue("PO_ITEM", out itemNo))
                            itemNo = "unknown";
                        _logger.Log($"Filling fields for item {itemNo}.");

                        object typeOfPOItem;
                        // Items with category D or 9, in either case, count as services and always
                        // get rows, skipping the goods-receipt check below.
                        if (item.Values.TryGetValue("ITEM_CAT", out typeOfPOItem) &&
                            new string[] { "D", "9" }.Contains(typeOfPOItem?.ToString()?.ToUpper()))
                        {
                            isService = true;
                            fillBody(item);
                            continue;
                        }

                        object gr_ind;
                        // Other items get a row only if GR_IND is "X", or if their receipt history
                        // is unknown while history rows are enabled; all other items are left out
                        // of the table.
                        if ((item.Values.TryGetValue("GR_IND", out gr_ind) && gr_ind.ToString() == "X") ||
                            (item.ItemType == SAP_POType.UnknownReceiptHistory && needIncludePOItemHistoryData))
                        {
                            fillBody(item);
                        }
                    }

                    // The table's own value lists its kept rows and is added after that table's
                    // cells.
                    changes.Add(new FormFieldValue
                    {
                        FieldId = mappedFormFieldGroup.Key.Value,
                        Rows = parentTableRows
                                .Where(FilterRowByRowId)
                                .ToArray()
                    });
                }
            }

            // Автоматический расчет поля "Сумма сф".

            var invoiceTaxFieldId = GetInvoiceTaxFieldId();
            // The invoice total is the sum of line totals plus the tax and freight already on the
            // task; lines of 100 and 50 with tax 15 and freight 5 give 170.
            var invoiceFreightFieldId = GetInvoiceFreightFieldId();
            var invoiceTax = task.DecimalFormValue(invoiceTaxFieldId);
            var invoiceFreight = task.DecimalFormValue(invoiceFreightFieldId);

            // This runs after all groups, so the total field is written even when no table was
            // mapped.
            var invoiceTotalField = _form.FirstOrDefault(x => x.LocalId == GetInvoiceTotalFieldId());
            var invoiceTotalChanged = new FormFieldValue { FieldId = invoiceTotalField.LocalId };
            FillFormFieldValue(invoiceTotalChanged, invoiceTotalField.FieldType, invoiceTotalField.Name, linesTotal + invoiceTax + invoiceFreight);
            changes.Add(invoiceTotalChanged);

            return await Task.FromResult(isService);
        }

        /// <summary>
        /// Returns null when there is no mapping or the key is absent; a key that is present with a
        /// null value gives a change that clears the field.
        /// </summary>
        FormFieldValue BuildFormFieldValue(FieldMetaData field, ExternalSourceMapping mapping, Dictionary<string, object> values)
        {
            if (mapping == null)
                return null;
            object value;
            if (!values.TryGetValue(mapping.TableField, out value))
                return null;

            var result = new FormFieldValue { FieldId = field.LocalId };
            FillFormFieldValue(result, field.FieldType, field.Name, value);
            return result;
        }

        FormFieldValue BuildFormFieldTableValue(FieldMetaData field, int rowId, ExternalSourceMapping mapping, Dictionary<string, object> values, SAP_PurchaseOrderItem item, string companyCode)
        {
            if (mapping == null)
                return null;

            object value = null;
            // The Table code picks the source: "" is the PO header, "I" item values, "IA" item
            // account values and "IB" only the budget owner name. Any other code maps nothing.
            if (mapping.Table == "")
            {
                if (!values.TryGetValue(mapping.TableField, out value))
                    return null;
            }
            else if (mapping.Table == "I")
            {
                if (item.Values == null || !item.Values.TryGetValue(mapping.TableField, out value))
                    return null;
            }
            else if (mapping.Table == "IA")
            {
                if (item.AccountValues == null || !item.AccountValues.TryGetValue(mapping.TableField, out value))
                    return null;
            }
            else if (mapping.Table == "IB")
            {
                if (mapping.TableField == "BUDGET_OWNER_NAME")
                    value = item.BudgetOwnerName;
                else
                    return null;
            }
            else
                return null;
            // Catalog adjustments are applied to table cells only, not to header fields.
            value = TableCatalogValueHack(field.Code, value, companyCode);

            var result = new FormFieldValue
            {
                FieldId = field.LocalId,
                RowId = rowId
            };

            FillFormFieldValue(result, field.FieldType, field.Name, value);

            return result;
        }

        /// <summary>
        /// Adjusts values for catalog fields by field code, ignoring case. A WBS element loses its
        /// dots, so "A.01.2" becomes "A012". A non-blank GL code or cost center gets the company
        /// code prefix, so "400100" with company code "1000" becomes "1000-400100". Other values
        /// pass through unchanged.
        /// </summary>
        object TableCatalogValueHack(string fieldCode, object value, string companyCode)
        {
            // WBS ID в справочнике всегда без точек.
            if (string.Equals("Item WBS Element", fieldCode, StringComparison.InvariantCultureIgnoreCase) &&
                value is string projectValue)
            {
                return projectValue.Replace(".", "");
            }
            else if (string.Equals("Item GL Code", fieldCode, StringComparison.InvariantCultureIgnoreCase) &&
                value is string glCodeValue &&
                string.IsNullOrWhiteSpace(glCodeValue) == false)
            {
                return $"{companyCode}-{value}";
            }
            else if (string.Equals("Item Cost Center", fieldCode, StringComparison.InvariantCultureIgnoreCase) &&
                value is string costCenterValue &&
                string.IsNullOrWhiteSpace(costCenterValue) == false)
            {
                return $"{companyCode}-{value}";
            }
            else
                return value;
        }

        /// <summary>
        /// Stores the value in the property that matches the field type. Durations go to DueDate,
        /// flags to ChoiceValue as an integer, and anything unlisted to Text. Null clears the typed
        /// property.
        /// </summary>
        void FillFormFieldValue(FormFieldValue result, FieldTypeId fieldType, string fieldName, object value)
        {
            try
            {
                switch (fieldType)
                {
                    case FieldTypeId.Date:
                    case FieldTypeId.Time:
                    case FieldTypeId.Datetime:
                        result.Date = value != null ? Convert.ToDateTime(value) : (DateTime?)null;
                        break;
                    case FieldTypeId.Amount:
                        result.Amount = value != null ? Convert.ToDecimal(value) : (decimal?)null;
                        break;
                    case FieldTypeId.Numeric:
                        result.Number = value != null ? Convert.ToDecimal(value) : (decimal?)null;
                        break;
                    case FieldTypeId.Duration:
                        result.DueDate = value != null ? Convert.ToDateTime(value) : (DateTime?)null;
                        break;
                    case FieldTypeId.Flag:
                        result.ChoiceValue = value != null ? Convert.ToInt32(value) : (int?)null;
                        break;
                    default:
                        result.Text = value?.ToString();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Conversion failures are rethrown as POMatchingException naming the value, field
                // and type, which ends matching for the task.
                throw new POMatchingException(string.Format("Failed to convert '{0}' to '{1}' field ({2}) value: {3}",
                    value?.ToString() ?? "(null)", fieldName ?? "", fieldType, ex.Message));
            }
        }

        /// <summary>
        /// Returns the parent id only when that parent is a table field of the form; otherwise it
        /// returns null, which puts the field in the header group.
        /// </summary>
        int? ToParentTable(int? parentId)
        {
            if (!parentId.HasValue)
                return null;
            return _form.FirstOrDefault(f => f.LocalId == parentId.Value)?.IsTable == true
                ? parentId
                : (int?)null;
        }

        public void Dispose()
        {
            // Ничего не делаем.
        }

        public Task NotifyImportResultAsync()
        {
            // Has no result to report, so it completes at once.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes the whole SAP result as JSON to a time-stamped file under the log folder. Two
        /// results in the same second share a file name, and the later one overwrites the earlier.
        /// </summary>
        void LogResult(SAP_PurchaseOrderResult purchaseOrderResult)
        {
            var logFolder = Util.LogFolder;
            var folderName = @"SAPPOMatching";
            var folder = System.IO.Path.Combine(logFolder, folderName);
            // Serialization runs before the try, so only folder and file errors are swallowed.
            var txt = JsonConvert.SerializeObject(purchaseOrderResult);
            try
            {
                if (!System.IO.Directory.Exists(folder))
                    System.IO.Directory.CreateDirectory(folder);
                var fileName =
                    System.IO.Path.Combine(folder, $"sap-po-{System.DateTime.Now:yyyyMMdd-HHmmss}.json");
                System.IO.File.WriteAllText(fileName, txt ?? "null");
            }
            catch { }
        }
    }
}
