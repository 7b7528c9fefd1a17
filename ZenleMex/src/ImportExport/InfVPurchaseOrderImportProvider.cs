/*
 * Reconciles invoice tasks against purchase orders fetched through a connector proxy, then writes
 * the results back into each task's form. DoImportAsync walks the register tasks, skips those
 * already approved on the configured step, and passes each remaining task to
 * DoPurchaseOrderImportAsync. That method loads the referenced orders only when the vendor field
 * is empty or the invoice total disagrees with its rows. Invoiceable order lines are matched to
 * invoice rows, and a variance under 1 becomes an extra line. The mapped fields and a difference
 * checkbox are saved, or the task is finished with an error when the variance is 1 or more.
 */
using Connector.Client;
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Extensions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    internal class InfVPurchaseOrderImportProvider : ImportProvider, IImportProvider, IDisposable
    {
        /// <summary>
        /// Token that marks a part number in an invoice description. The same text is written back
        /// by the PartIDAndDescription mapping, so descriptions built here can be parsed again by
        /// ParsePOPartNumber.
        /// </summary>
        private const string PartPrefix = "PART#:";

        /// <summary>
        /// Name used to look up the checkbox field that records whether the PO total and the
        /// invoice total still differ after matching.
        /// </summary>
        private const string HasDiffBetweenPOTotalAndInvoiceTotalCode = "u_HasDiffBetweenPOTotalAndInvoiceTotal";

        /// <summary>
        /// The field mapping with this TableField fills the vendor field once per task, and it is
        /// excluded from the per-line mapping pass so it is not filled twice.
        /// </summary>
        private const string VendorMappingName = "VendorID";

        /// <summary>
        /// Form identifier passed to the register enumeration.
        /// </summary>
        private int _formId;
        /// <summary>
        /// Form field metadata, used to resolve invoice fields by id or name and to find the vendor
        /// field.
        /// </summary>
        private List<FieldMetaData> _form;
        /// <summary>
        /// Import settings, which supply field mappings, the data source id, the approval step
        /// value and the error-handling options used when finishing a task.
        /// </summary>
        private ImportSettings _settings;
        private ApiCommunicator _api;
        /// <summary>
        /// Supplies the current user id for the approval check and resolves the data source by id.
        /// The member accesses in this file would throw if it were null.
        /// </summary>
        private SyncItemsContainerV2 _container;
        private ExceptionProcessor _logger;

        /// <summary>
        /// Stores the collaborators as given, without validation. Their first use is in
        /// DoImportAsync, where the invoice fields are resolved from the form and settings.
        /// </summary>
        public InfVPurchaseOrderImportProvider(int formId, List<FieldMetaData> form, ImportSettings settings,
            ApiCommunicator api, SyncItemsContainerV2 container, ExceptionProcessor logger)
        {
            _formId = formId;
            _form = form;
            _settings = settings;
            _api = api;
            _container = container;
            _logger = logger;
        }

        /// <summary>
        /// Always false, because this provider only updates existing tasks and reports no
        /// modified-task state.
        /// </summary>
        public bool HasModifiedTasks => false;

        public async Task DoImportAsync()
        {
            // Invoice field metadata is resolved once, before any task is processed. A missing PO
            // number field therefore aborts the whole run with JobAbortException before the
            // enumeration starts.
            InvoiceFormFields invoiceFormFields = GetInvoiceFormFields();

            await RegisterHelper.EnumerateRegisterTasks(_formId, _form, _settings, _api, _logger,
                async task =>
                {
                    TaskWithNotes currentTask = null;
                    try
                    {
                        GetTaskResponse taskResponse = null;
                        try
                        {
                            // Any failure to fetch the task is swallowed here. It is reported
                            // below as a read error through the null check.
                            taskResponse = await _api.GetTaskOrThrowAsync(task.Id);
                        }
                        catch (Exception)
                        {
                            //task may be deleted
                        }

                        TaskWithNotes t = taskResponse?.TaskWithNotes;
                        if (t == null)
                            throw new JobAbortException(string.Format(SyncText.ReadTaskError, task.Id));

                        currentTask = t;
                        // Tasks already approved on the configured step by the container user are
                        // skipped entirely and are not counted as read.
                        if (!TaskHelper.IsApprovedOnStep(currentTask, _settings.StepFieldValue, _container?.User?.Id))
                        {
                            LineWasReadCount++;

                            await DoPurchaseOrderImportAsync(currentTask, invoiceFormFields);

                            _logger.Log($"Import finished for task {task.Id}");
                        }
                    }
                    catch (JobAbortException ex)
                    {
                        // For a JobAbortException, the task is finished with an error first and
                        // the exception is rethrown to the register enumeration. If the task could
                        // not be read, the register entry is used instead.
                        await FinishImportWithErrorAsync(currentTask ?? task, ex.Message);
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception also finishes the task with an error, but it is only
                        // logged, so the callback returns normally to the enumeration.
                        await FinishImportWithErrorAsync(currentTask ?? task, ex.Message);
                        await _logger.LogErrorAsync(ex.ToString());
                    }
                }, SyncText.ImportTaskFetchError);
        }

        /// <summary>
        /// Builds the list of form changes and a text report for one task. Purchase orders are
        /// loaded only when the vendor is missing or the invoice rows do not add up to the invoice
        /// total. Order lines are refreshed only in the totals case. Whatever path is taken, the
        /// difference checkbox is always written. The task is then either updated or finished with
        /// an error, depending on the remaining variance.
        /// </summary>
        private async Task DoPurchaseOrderImportAsync(TaskWithNotes task, InvoiceFormFields invoiceFormFields)
        {
            var changes = new List<FormFieldValue>();

            string message = null;
            var report = new StringBuilder();

            bool totalHasDiff = false;

            // A null result means no PO number was given. In that case only the message, the
            // report and an unchecked difference checkbox are saved.
            string[] poNumbers = InfVMultiNumberPOHelper.ParseNumbers(TaskHelper.GetTextByFieldId(task, invoiceFormFields.PONumber.LocalId));
            if (poNumbers == null)
                message = SyncText.PONumberNotSpecified;
            else
            {
                report.AppendLine("Processing report:");
                report.AppendLine("PO numbers: " + string.Join(",", poNumbers) + ".");

                var vendorIsEmpty = false;
                // When no vendor mapping is configured, vendorIsEmpty stays false, and only a
                // totals discrepancy can trigger the order lookup.
                ExternalSourceMapping vendorMapping = _settings.FieldsMapping.FirstOrDefault(m => m.TableField == VendorMappingName);
                if (vendorMapping != null)
                {
                    FormValue fv = TaskHelper.GetFormValueByFieldId(task, vendorMapping.FieldId);
                    vendorIsEmpty = fv == null || !fv.HasCatalogValues();
                }

                decimal? invoiceTotal = TaskHelper.GetDecimalByFieldId(task, invoiceFormFields.InvoiceTotal.LocalId);
                InvoiceDetailsRow[] invoiceRows = GetInvoiceDetailsRows(task, invoiceFormFields);
                // A missing invoice total always counts as a discrepancy. Otherwise, the rows'
                // quantity times price sum is compared within 0.01.
                var totalsDiscrepancy = !invoiceTotal.HasValue || !CheckLinesTotalAndInvoiceTotalAreEqual(invoiceTotal, invoiceRows);

                report.AppendLine("Invoice lines:");
                foreach (InvoiceDetailsRow row in invoiceRows)
                    report.AppendLine(
                        $" Line #{row.RowId}, Description: {row.PO_PartDescription}, Qty: {row.PO_Qty}, Price: {row.PO_Price}, GL Code: {row.HasGLCode}");

                report.AppendLine("Vendor is specified " + (vendorIsEmpty ? "No" : "Yes"));
                report.AppendLine($"Invoice total {invoiceTotal.GetValueOrDefault()}, Totals discrepancy {(totalsDiscrepancy ? "Yes" : "No")}");

                if (vendorIsEmpty || totalsDiscrepancy)
                {
                    // The data source is needed only when orders must be loaded, so a missing data
                    // source fails only these tasks. The resulting plain Exception is logged
                    // without aborting the run.
                    InfVDataSource dataSource = _container.FindInfVDataSource(_settings.DataSourceId) ??
                                                throw new Exception(SyncText.DataSourceNotFound);

                    // One proxy serves all PO numbers of this task and is disposed after the lines
                    // are built.
                    using (ConnectorProxy<IInfVProviderAsync> proxy = ConnectorFactory.CreateProxy<IInfVProviderAsync>())
                    { 
                        var loadedOrders = new List<InfVFindPurchaseOrderResult>();
                        foreach (string poNumber in poNumbers)
                        {
                            var findRequest = new InfVFindPurchaseOrderRequest
                            {
                                PurchaseOrderID = poNumber,
                                LoadPurchaseReceipts = true,
                                LoadInvoicesLines = true
                            };
                            // Each PO number is fetched separately with receipts and invoice lines
                            // included. Those are presumably what CanBeInvoiced uses later to
                            // decide which items remain open.
                            InfVFindPurchaseOrderResult result =
                                proxy.Connector.FindPurchaseOrder(findRequest, InfVHelper.BuildConnectionSettings(dataSource));
                            // A connector error and a PO that was not found fail only this task.
                            // An empty PurchaseOrder raises JobAbortException instead, which the
                            // caller rethrows to the enumeration.
                            if (result.ErrorMessage != null)
                                throw new Exception(string.Format(SyncText.InfV_FailedToGetPurchaseOrder, task.Id,
                                    result.ErrorMessage));
                            if (result.NotFound)
                                throw new DetailsException(string.Format(SyncText.PODocsNotFoundWithNumber, poNumber));

                            if (result.PurchaseOrder == null)
                                throw new JobAbortException("Find purchase order is empty for " + poNumber);

                            loadedOrders.Add(result);
                        }

                        report.AppendLine($"Loaded {loadedOrders.Count} purchase order(s).");

                        InfVPurchaseOrder[] ordersArray = loadedOrders.Select(m => m.PurchaseOrder).ToArray();
                        // Several PO numbers may be combined on one invoice, but only if they all
                        // share a single vendor. Orders with two different VendorID values abort
                        // the run.
                        if (ordersArray.Select(o => o.VendorID).Distinct().Count() > 1)
                            throw new JobAbortException("Different vendors found in requested purchase orders");

                        // The vendor field is refilled whenever orders are loaded, even when the
                        // only trigger was a totals discrepancy.
                        if (vendorMapping != null)
                        {
                            FieldMetaData vendorField = _form.FirstOrDefault(f => f.LocalId == vendorMapping.FieldId);
                            if (vendorField != null)
                            {
                                changes.Add(BuildFormFieldValue(vendorField, vendorMapping, ordersArray));
                            }
                        }

                        if (totalsDiscrepancy)
                        {
                            // Only items that the find result reports as invoiceable become
                            // candidate lines, each tagged with its order id.
                            PurchaseOrderImportLine[] poLines = BuildPurchaseOrderImportLines(loadedOrders);
                            if (!poLines.Any())
                                message = "No Non-Vouchered line items in the PO have been found.";

                            report.AppendLine("Non-Vouchered PO lines:");
                            foreach (PurchaseOrderImportLine poLine in poLines)
                                report.AppendLine(
                                    $" OrderID: {poLine.PurchaseOrderId}, LineNo: {poLine.POItem.LineNo}, Description: {poLine.POItem.PartDescription}, Qty: {poLine.POItem.Qty}, Price: {poLine.POItem.UnitPrice}, PartID: {poLine.POItem.PartID}");

                            // Matching fills InvoiceRow on the poLines objects themselves. That is
                            // why the report above lists the lines before the matches are
                            // recorded.
                            List<PurchaseOrderImportLine> lines = GetMatchedPOLines(invoiceRows, poLines);

                            report.AppendLine("Matched PO lines:");
                            foreach (PurchaseOrderImportLine poLine in lines)
                                report.AppendLine(
                                    $" OrderID: {poLine.PurchaseOrderId}, LineNo: {poLine.POItem.LineNo}, Invoice line #{poLine.InvoiceRow?.RowId}, Invoice description: {poLine.InvoiceRow?.PO_PartDescription}");

                            decimal poVariance = POLinesTotalAndInvoiceTotalVariance(invoiceTotal, lines);
                            report.AppendLine($"Variance: {poVariance}");

                            if (poVariance != 0)
                            {
                                if (Math.Abs(poVariance) < 1.0m)
                                    lines.Add(CreateVarianceLine(poVariance));
                                else
                                    totalHasDiff = true;
                            }

                            // The count is taken before filling so the report shows only fields
                            // added by FillMappedFields, excluding the vendor value already in the
                            // list.
                            var filledFieldCount = changes.Count;
                            // Line-level values are produced for lines.Count rows. That count
                            // includes any variance line, so a variance line also receives mapped
                            // item values.
                            ImportHelper.FillMappedFields(changes, _form, task,
                                _settings.FieldsMapping.Where(m => m.TableField != VendorMappingName).ToArray(),
                                lines.Count,
                                (field, mapping, rowId, lineIndex) =>
                                    BuildFormFieldValue(field, mapping, ordersArray, lines, rowId, lineIndex));

                            report.AppendLine($"Form fields filled: {changes.Count - filledFieldCount}");
                        }
                    }
                }
            }

            // The checkbox is appended on every path, including when no PO number was found, in
            // which case it is unchecked.
            changes.Add(new FormFieldValue
            {
                FieldId = invoiceFormFields.HasDiffBetweenPOTotalAndInvoiceTotal.LocalId,
                CheckMark = totalHasDiff.ToCheckmark()
            });

            // The message is placed ahead of the report so it appears first in the saved text.
            if (message != null) 
                report.Insert(0, message + "\r\n\r\n");

            // A variance of 1 or more sends the task back through the error path, which still
            // saves all collected field changes. Otherwise the form is simply updated with the
            // report.
            if (totalHasDiff)
                await ImportHelper.FinishImportWithErrorAsync(_api, task, report.ToString(), _settings.StepFieldValue,
                    _settings.ErrorApprovalPerson, _settings.ReturnStepOnError, _settings.SkipOtherStepsRerequest, null,
                    changes.ToArray());
            else
                await ImportHelper.UpdateTaskFormAsync(_api, task.Id, report.ToString(), changes.ToArray());
        }

        /// <summary>
        /// The line has no LineNo and no invoice row, so its PO_Qty falls back to the item quantity
        /// of 1. Its total equals poVariance, which makes the line absorb the variance exactly in
        /// POLinesTotalAndInvoiceTotalVariance.
        /// </summary>
        private PurchaseOrderImportLine CreateVarianceLine(decimal poVariance)
        {
            const int quantity = 1;

            return new PurchaseOrderImportLine
            {
                POItem = new InfVPurchaseOrderItem
                {
                    LineNo = null,
                    Qty = quantity,
                    UnitPrice = poVariance,
                    TotalOrdered = poVariance,
                    PartDescription = "Variance",
                    GLExpenseAccountID = "6955"
                }
            };
        }

        /// <summary>
        /// Invoice rows are visited in ascending row id. When several rows match the same PO line,
        /// the lowest-numbered row wins. One row may be assigned to several PO lines.
        /// </summary>
        private List<PurchaseOrderImportLine> GetMatchedPOLines(InvoiceDetailsRow[] invoiceRows, PurchaseOrderImportLine[] poLines)
        {
            if (!poLines.Any())
            {
                return new List<PurchaseOrderImportLine>();
            }

            foreach (var invoiceRow in invoiceRows)
            {
                foreach (var matchedLine in FindPOLinesForInvoiceRow(poLines, invoiceRow))
                {
                    // Assign the first matching invoice line to a PO line.
                    if (matchedLine.InvoiceRow == null)
                        matchedLine.InvoiceRow = invoiceRow;
                }
            }

            // If we've matched any lines, return them
            var matchedLines = poLines.Where(m => m.InvoiceRow != null).ToList();
            if (matchedLines.Count > 0)
            {
                return matchedLines;
            }

            // If not, return all the PO lines that are available and hope a manual person can match them
            return new List<PurchaseOrderImportLine>(poLines);
        }

        /// <summary>
        /// Description matching takes priority. Quantity and price are used when the description
        /// finds nothing, or to narrow several description hits. If narrowing removes every hit,
        /// all description hits are kept.
        /// </summary>
        private PurchaseOrderImportLine[] FindPOLinesForInvoiceRow(PurchaseOrderImportLine[] poLines, InvoiceDetailsRow invoiceRow)
        {
            PurchaseOrderImportLine[] linesByDescription = FindPOLinesByDescription(poLines, invoiceRow);

            if (!linesByDescription.Any())
                return FindPOLinesByQuantityAndPrice(poLines, invoiceRow).ToArray();

            if (linesByDescription.Length > 1)
            {
                PurchaseOrderImportLine[] refinedLines = FindPOLinesByQuantityAndPrice(linesByDescription, invoiceRow).ToArray();
                if (refinedLines.Any())
                    return refinedLines;
            }

            return linesByDescription;
        }

        /// <summary>
        /// The three strategies are tried in order, and the first one that yields any line wins. A
        /// later strategy runs only when the earlier ones found nothing.
        /// </summary>
        private PurchaseOrderImportLine[] FindPOLinesByDescription(
            PurchaseOrderImportLine[] poLines, InvoiceDetailsRow invoiceRow)
        {
            string[] parts = SplitDescription(invoiceRow.PO_PartDescription);
            PurchaseOrderImportLine[] foundLines = Array.Empty<PurchaseOrderImportLine>();

            // 1. Try parse from part prefix, e.g. "PART#: L11752NL REPAIR [OB]"
            string parsedPartNumber = ParsePOPartNumber(parts);
            if (parsedPartNumber != null)
                foundLines = poLines.Where(x => x.POItem.PartID == parsedPartNumber).ToArray();

            // 2. Try find by long part in whole description line, e.g. 22191
            if (!foundLines.Any())
                foundLines = FindPOLinesByNumericPart(poLines, parts).ToArray();

            // 3. Try find by words in whole description line, e.g. "Alaris", "6000"
            if (!foundLines.Any())
                foundLines = MatchPOLinesByPartDescription(poLines, parts).ToArray();

            return foundLines;
        }

        /// <summary>
        /// Both values must match exactly. A null invoice quantity or price matches only a PO item
        /// whose value is also null.
        /// </summary>
        private IEnumerable<PurchaseOrderImportLine> FindPOLinesByQuantityAndPrice(
            PurchaseOrderImportLine[] poLines, InvoiceDetailsRow invoiceRow)
        {
            return poLines.Where(l => l.POItem.Qty == invoiceRow.PO_Qty && l.POItem.UnitPrice == invoiceRow.PO_Price);
        }

        /// <summary>
        /// A null description becomes an empty array. Splitting on spaces is why the prefix must
        /// stand as its own token to be recognised.
        /// </summary>
        private static string[] SplitDescription(string description)
        {
            return (description ?? "")
                .Split(new[] { ' ', '\n', '\r', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        //parse text from part prefix, e.g. "PART#: L11752NL REPAIR [OB]"
        private string ParsePOPartNumber(string[] parts)
        {
            // Only the first prefix occurrence with a following token is used.
            for (var i = 0; i < parts.Length; i++)
            {
                if (parts[i] == PartPrefix && i + 1 < parts.Length)
                    return parts[i + 1];
            }

            return null;
        }

        /// <summary>
        /// Only tokens longer than four characters that parse as a long are used, and they are
        /// normalised through ToString. Example: "0022191" becomes "22191", while "1234" is ignored
        /// for length.
        /// </summary>
        private IEnumerable<PurchaseOrderImportLine> FindPOLinesByNumericPart(
            PurchaseOrderImportLine[] poLines, string[] tokens)
        {
            var numericTokens = new HashSet<string>(tokens
                .Where(m => m.Length > 4)
                .Select(m => long.TryParse(m, out var value) ? value : (long?) null)
                .Where(m => m.HasValue)
                .Select(m => m.Value.ToString()));

            if (numericTokens.Any())
            {
                // PartID is compared as an exact string against the normalised numbers.
                return poLines.Where(m => numericTokens.Contains(m.POItem.PartID));
            }

            return Enumerable.Empty<PurchaseOrderImportLine>();
        }

        /// <summary>
        /// A PO line matches only when every invoice token longer than four characters appears
        /// among its description tokens, ignoring case. Example: "Alaris pump" checks only
        /// "Alaris", which matches the PO line "ALARIS PUMP MODULE".
        /// </summary>
        private IEnumerable<PurchaseOrderImportLine> MatchPOLinesByPartDescription(
            PurchaseOrderImportLine[] poLines, string[] tokens)
        {
            var matchTokens = tokens.Where(m => m.Length > 4).ToArray();
            if (matchTokens.Any())
            {
                return poLines.Where(
                    m =>
                    {
                        var descriptionTokens = new HashSet<string>(
                            SplitDescription(m.POItem.PartDescription),
                            StringComparer.OrdinalIgnoreCase);

                        return matchTokens.All(t => descriptionTokens.Contains(t));
                    });
            }

            return Enumerable.Empty<PurchaseOrderImportLine>();
        }

        private InvoiceDetailsRow[] GetInvoiceDetailsRows(TaskWithNotes task, InvoiceFormFields invoiceFormFields)
        {
            // A row exists only where the description or quantity field has a value in it. Rows
            // holding only a price or GL code are not read.
            var fields = new HashSet<int>
            {
                invoiceFormFields.ItemDescription.LocalId, invoiceFormFields.ItemQuantity.LocalId
            };
            // Row ids are deduplicated and sorted, which fixes the order used when matching and
            // when reporting.
            int[] formRowIds = task.Form
                .Where(m => fields.Contains(m.Field.Id) && m.RowId != null)
                .Select(m => m.RowId.Value)
                .Distinct()
                .OrderBy(m => m)
                .ToArray();

            var result = new List<InvoiceDetailsRow>();
            foreach (int rowId in formRowIds)
            {
                result.Add(new InvoiceDetailsRow
                {
                    RowId = rowId,
                    PO_PartDescription = TaskHelper.GetFormValueByFieldId(task, invoiceFormFields.ItemDescription.LocalId, rowId)?.GetText(),
                    PO_Qty = FormHelper.ConvertToDecimal(TaskHelper.GetFormValueByFieldId(task, invoiceFormFields.ItemQuantity.LocalId, rowId)?.GetObject(2)),
                    PO_Price = FormHelper.ConvertToDecimal(TaskHelper.GetFormValueByFieldId(task, invoiceFormFields.ItemPrice.LocalId, rowId)?.GetObject(4)),
                    HasGLCode = TaskHelper.GetFormValueByFieldId(task, invoiceFormFields.ItemGLCode.LocalId, rowId)?.HasCatalogValues() == true
                });
            }

            return result.ToArray();
        }

        /// <summary>
        /// Null quantities or prices count as zero in the rows' sum, and the comparison allows a
        /// difference under 0.01.
        /// </summary>
        private bool CheckLinesTotalAndInvoiceTotalAreEqual(decimal? invoiceTotal, InvoiceDetailsRow[] lines)
        {
            return AreEqual(invoiceTotal, lines.Sum(x => x.PO_Qty.GetValueOrDefault() * x.PO_Price.GetValueOrDefault()));
        }

        /// <summary>
        /// Uses each line's PO_Qty, which comes from the invoice when that quantity is non-zero,
        /// times the PO unit price. The result is signed: positive when the invoice exceeds the
        /// lines.
        /// </summary>
        private decimal POLinesTotalAndInvoiceTotalVariance(decimal? invoiceTotal, List<PurchaseOrderImportLine> lines)
        {
            return invoiceTotal.GetValueOrDefault() - lines.Sum(x => x.PO_Qty.GetValueOrDefault() * x.POItem.UnitPrice.GetValueOrDefault());
        }

        /// <summary>
        /// Nulls count as zero. Example: 100.00 and 99.995 differ by 0.005 and are treated as
        /// equal.
        /// </summary>
        private bool AreEqual(decimal? amountA, decimal? amountB)
        {
            return Math.Abs(amountA.GetValueOrDefault() - amountB.GetValueOrDefault()) < 0.01m;
        }

        /// <summary>
        /// The PO number field is located by the configured field id, and the other fields by their
        /// names. If the form is null, the PO number lookup yields null and aborts the run.
        /// </summary>
        private InvoiceFormFields GetInvoiceFormFields()
        {
            return new InvoiceFormFields
            {
                PONumber = _form?.FirstOrDefault(x => x.LocalId == _settings.SourceNumberFieldId)
                           ?? throw new JobAbortException(SyncText.PONumberFieldNotMapped),
                ItemDescription = FormHelper.GetFieldMetadataWithCheck(_form,"Item Description"),
                ItemQuantity = FormHelper.GetFieldMetadataWithCheck(_form,"Item Qty"),
                ItemPrice = FormHelper.GetFieldMetadataWithCheck(_form,"Item Price"),
                ItemGLCode = FormHelper.GetFieldMetadataWithCheck(_form,"Item GL Code"),
                InvoiceTotal = FormHelper.GetFieldMetadataWithCheck(_form,"Invoice Total"),
                HasDiffBetweenPOTotalAndInvoiceTotal = FormHelper.GetFieldMetadataWithCheck(_form,HasDiffBetweenPOTotalAndInvoiceTotalCode)
            };
        }

        /// <summary>
        /// Order and item sequence are preserved across orders, and items rejected by CanBeInvoiced
        /// are dropped.
        /// </summary>
        private PurchaseOrderImportLine[] BuildPurchaseOrderImportLines(IEnumerable<InfVFindPurchaseOrderResult> orders)
        {
            return orders.SelectMany(
                    data => data.PurchaseOrder.Items
                        .Where(m => data.CanBeInvoiced(m))
                        .Select(m => new PurchaseOrderImportLine
                        {
                            PurchaseOrderId = data.PurchaseOrder.OrderID,
                            POItem = m
                        }))
                .ToArray();
        }

        /// <summary>
        /// Snapshot of one invoice form row, read once per task and then shared with the matched PO
        /// lines.
        /// </summary>
        private class InvoiceDetailsRow
        {
            public int RowId { get; set; }
            public string PO_PartDescription { get; set; }
            public decimal? PO_Qty { get; set; }
            public decimal? PO_Price { get; set; }
            public bool HasGLCode { get; set; }
        }

        /// <summary>
        /// A candidate purchase order item, together with the invoice row it was matched to, if
        /// any.
        /// </summary>
        private class PurchaseOrderImportLine
        {
            public string PurchaseOrderId { get; set; }

            public InfVPurchaseOrderItem POItem { get; set; }

            public InvoiceDetailsRow InvoiceRow { get; set; }

            /// <summary>
            /// The invoice quantity overrides the PO quantity when it is non-zero. With no row, or
            /// a zero or null invoice quantity, the PO item's Qty is used.
            /// </summary>
            public decimal? PO_Qty => (InvoiceRow?.PO_Qty).GetValueOrDefault() != 0 ? InvoiceRow.PO_Qty : POItem?.Qty;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// There is nothing to report after the import, because each task is updated as it is
        /// processed.
        /// </summary>
        public Task NotifyImportResultAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Finishes the task with the settings' error step options but without field changes,
        /// unlike the variance path, which passes its collected changes.
        /// </summary>
        private Task FinishImportWithErrorAsync(TaskWithNotes task, string message) => ImportHelper.FinishImportWithErrorAsync(_api, task, message,
            _settings.StepFieldValue, _settings.ErrorApprovalPerson, _settings.ReturnStepOnError,
            _settings.SkipOtherStepsRerequest);

        /// <summary>
        /// Builds one form value from a mapping. An empty Table takes the value from the order
        /// header, combined across all loaded orders. The "Item" table takes it from the line at
        /// lineIndex. An unknown table or field leaves the value null, but a form value is still
        /// built for it.
        /// </summary>
        private static FormFieldValue BuildFormFieldValue(
            FieldMetaData field,
            ExternalSourceMapping mapping,
            InfVPurchaseOrder[] purchaseOrders,
            List<PurchaseOrderImportLine> lines = null, int? rowId = null, int? lineIndex = null)
        {
            if (mapping == null)
                return null;

            bool isMultiplePurchases = purchaseOrders.Length > 1;

            object value = null;
            if (mapping.Table == "")
            {
                switch (mapping.TableField)
                {
                    case "SiteID":
                        // Header text and dates from several orders are joined by the helper,
                        // whereas TotalOrdered and TotalReceived are summed.
                        value = InfVMultiNumberPOHelper.JoinText(purchaseOrders.Select(m => m.SiteID));
                        break;
                    case "OrderDate":
                        value = InfVMultiNumberPOHelper.JoinDates(purchaseOrders.Select(m => m.OrderDate));
                        break;
                    case "OrderID":
                        value = InfVMultiNumberPOHelper.JoinText( purchaseOrders.Select(m => m.OrderID));
                        break;
                    case "VendorID":
                        value = InfVMultiNumberPOHelper.JoinText(purchaseOrders.Select(m => m.VendorID));
                        break;
                    case "CreateDate":
                        value = InfVMultiNumberPOHelper.JoinDates(purchaseOrders.Select(m => m.CreateDate));
                        break;
                    case "DesiredRecvDate":
                        value = InfVMultiNumberPOHelper.JoinDates(purchaseOrders.Select(m => m.DesiredRecvDate));
                        break;
                    case "PromiseDeliveryDate":
                        value = InfVMultiNumberPOHelper.JoinDates(purchaseOrders.Select(m => m.PromiseDeliveryDate));
                        break;
                    case "PromiseShipDate":
                        value = InfVMultiNumberPOHelper.JoinDates(purchaseOrders.Select(m => m.PromiseShipDate));
                        break;
                    case "WarehouseID":
                        value = InfVMultiNumberPOHelper.JoinText(purchaseOrders.Select(m => m.WarehouseID));
                        break;
                    case "CurrencyID":
                        value = InfVMultiNumberPOHelper.JoinText(purchaseOrders.Select(m => m.CurrencyID));
                        break;
                    case "VendorBankID":
                        value = InfVMultiNumberPOHelper.JoinText(purchaseOrders.Select(m => m.VendorBankID));
                        break;
                    case "EnteredBy":
                        value = InfVMultiNumberPOHelper.JoinText(purchaseOrders.Select(m => m.EnteredBy));
                        break;
                    case "TermID":
                        value = InfVMultiNumberPOHelper.JoinText(purchaseOrders.Select(m => m.TermID));
                        break;
                    case "TotalOrdered":
                        value = purchaseOrders.Sum(m => m.TotalOrdered);
                        break;
                    case "TotalReceived":
                        value = purchaseOrders.Sum(m => m.TotalReceived);
                        break;
                    case "Status":
                        value = InfVMultiNumberPOHelper.JoinText(purchaseOrders.Select(m => m.Status));
                        break;
                    case "LastReceivedDate":
                        value = InfVMultiNumberPOHelper.JoinDates(purchaseOrders.Select(m => m.LastReceivedDate));
                        break;
                }
            }
            else if (mapping.Table == "Item")
            {
                // Indexes past the prepared lines yield no value at all, rather than an empty
                // value.
                if (lineIndex == null || lineIndex >= lines.Count)
                    return null;
                var line = lines[lineIndex.Value];

                switch (mapping.TableField)
                {
                    case "LineNo":
                    case "LileNo":
                        value = !isMultiplePurchases ? line.POItem?.LineNo.ToString() : $"{line.POItem?.LineNo}:{line.PurchaseOrderId}";
                        break;
                    case "LineStatus":
                        value = line.POItem?.LineStatus;
                        break;
                    case "Qty":
                        // Uses the invoice quantity when present, so the form reflects the
                        // invoiced amount rather than the ordered amount.
                        value = line.PO_Qty;
                        break;
                    case "QtyReceived":
                        value = line.POItem?.QtyReceived;
                        break;
                    case "QtyUserReceived":
                        value = line.POItem?.QtyUserReceived;
                        break;
                    case "LastReceivedDate":
                        value = line.POItem?.LastReceivedDate;
                        break;
                    case "PurchaseUM":
                        value = line.POItem?.PurchaseUM;
                        break;
                    case "UnitPrice":
                        value = line.POItem?.UnitPrice;
                        break;
                    case "SiteID":
                        value = line.POItem?.SiteID;
                        break;
                    case "TotalOrdered":
                        value = line.POItem?.TotalOrdered;
                        break;
                    case "TotalReceived":
                        value = line.POItem?.TotalReceived;
                        break;
                    case "PartID":
                        value = line.POItem?.PartID;
                        break;
                    case "PartDescription":
                        value = line.POItem?.PartDescription;
                        break;
                    case "PartIDAndDescription":
                        // Example: PartID "L11752NL" with description "REPAIR" gives "PART#:
                        // L11752NL REPAIR". Either part is omitted when it is blank.
                        value = $"{(!string.IsNullOrWhiteSpace(line.POItem?.PartID) ? $"{PartPrefix} " + line.POItem.PartID : "")}{(!string.IsNullOrWhiteSpace(line.POItem?.PartDescription) ? $" {line.POItem?.PartDescription}" : "")}";
                        break;
                    case "VendorPartID":
                        value = line.POItem?.VendorPartID;
                        break;
                    case "WarehouseID":
                        value = line.POItem?.WarehouseID;
                        break;
                    case "GLExpenseAccountID":
                        value = line.POItem?.GLExpenseAccountID;
                        break;
                }
            }

            var formFieldValue = new FormFieldValue { FieldId = field.LocalId, RowId = rowId };

            // The raw value is converted to the field's type by the helper, keyed on the field
            // type and name.
            ImportHelper.FillFormFieldValue(formFieldValue, field.FieldType, field.Name, value);
            return formFieldValue;
        }

        /// <summary>
        /// Field metadata resolved once per import run and passed to each task's processing.
        /// </summary>
        private class InvoiceFormFields
        {
            public FieldMetaData PONumber { get; set; }
            public FieldMetaData ItemDescription { get; set; }
            public FieldMetaData ItemQuantity { get; set; }
            public FieldMetaData ItemPrice { get; set; }
            public FieldMetaData ItemGLCode { get; set; }
            public FieldMetaData HasDiffBetweenPOTotalAndInvoiceTotal { get; set; }
            public FieldMetaData InvoiceTotal { get; set; }
        }
    }
}
