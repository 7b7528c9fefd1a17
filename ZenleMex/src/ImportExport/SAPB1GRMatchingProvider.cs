/*
 * Matches supplier invoice tasks against goods receipts in SAP Business One and writes the matched
 * receipt references back into the task's item table. For each register task, an AP invoice is
 * built from the form, the purchase order is looked up by its card number or document number, and
 * the goods receipts for that order are fetched. Depending on settings, invoice lines are matched
 * one by one against the PO and GR lines, or whole GR documents are chosen by invoice total and
 * their lines are assigned to rows. The item table field ids are cached on the instance before
 * matching, and BuildLineChanges reads them afterwards. Collected errors finish the task with an
 * error; otherwise the task is approved along with the field changes.
 */
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    internal class SAPB1GRMatchingProvider : ImportProvider, IImportProvider
    {
        private int _formId;
        private List<FieldMetaData> _form;
        private ImportSettings _settings;
        private ApiCommunicator _api;
        private SyncItemsContainerV2 _container;
        private ExceptionProcessor _logger;
        private ISAPB1ExporterFactory _exporterFactory;

        /// <summary>
        /// Set in DoGRMatchingAsync from the mapping before either match routine runs; a null id
        /// means that column is not mapped, and BuildLineChanges then skips it.
        /// </summary>
        private int? _baseGRDocNumFieldId;
        private int? _baseGRLineNoFieldId;
        private int? _receivedQuantityFieldId;
        private int? _batchNumberFieldId;
        /// <summary>
        /// Set only by MatchGoodsReceiptByInvoiceTotal, the only caller that passes copyLineInfo as
        /// true to BuildLineChanges.
        /// </summary>
        private int? _itemCodeFieldId;

        public SAPB1GRMatchingProvider(int formId, List<FieldMetaData> form, ImportSettings settings,
            ApiCommunicator api, SyncItemsContainerV2 container, ExceptionProcessor logger,
            ISAPB1ExporterFactory exporterFactory)
        {
            _formId = formId;
            _form = form;
            _settings = settings;
            _api = api;
            _container = container;
            _logger = logger;
            _exporterFactory = exporterFactory;
        }

        public bool HasModifiedTasks => false;

        public async Task DoImportAsync()
        {
            // Runs DoGRMatchingAsync once for each register task of the form; MatchTaskFetchError
            // is the text used when fetching the tasks fails.
            await RegisterHelper.EnumerateRegisterTasks(_formId, _form, _settings, _api, _logger,
                async task => { await DoGRMatchingAsync(task); },
                SyncText.MatchTaskFetchError);
        }

        private async Task DoGRMatchingAsync(TaskWithNotes task)
        {
            Dictionary<int, FieldMetaData> parentDic = FormHelper.GetTableDic(_form);
            // CreateAPInvoice fills this with row ids, which both match routines index in parallel
            // with invoice.Items.
            List<int> itemsRow = new List<int>();
            SAPB1APInvoice invoice = SAPB1APInvoiceExportProvider.CreateAPInvoice(_form, task, parentDic, _settings.SAPB1Mapping, itemsRow);
            // When Total is mapped, missing line totals are derived so that MatchGoodsReceipt
            // matches those lines by total; for example, price 2.5 and quantity 4 gives a total of
            // 10.
            if (GetItemTableFieldId("Total") != null)
            {
                foreach (var item in invoice.Items)
                {
                    if (!item.Total.HasValue)
                        item.Total = item.Price * item.Qty;
                }
            }

            SAPB1FindDocumentRequest request = new SAPB1FindDocumentRequest();

            // A purchase order number searched as NumAtCard takes precedence over the document
            // number; with neither set, no SAP call is made.
            if (!string.IsNullOrEmpty(invoice.PurchaseOrderNo))
                request.NumAtCard = invoice.PurchaseOrderNo;
            else if (invoice.PurchaseOrderDocNo != null)
                request.DocNum = invoice.PurchaseOrderDocNo;
            else
                throw new GRMatchingException("Purchase Order No is not specified");

            List<FormFieldValue> changes = new List<FormFieldValue>();

            using (ISAPB1ProviderWrapper sapProvider = _exporterFactory.CreateSAPB1Provider(_settings.SAPB1Settings))
            {
                SAPB1_FindPurchaseOrderResult poResult = sapProvider.FindPurchaseOrder(request);
                // Both lookups use the same request and run before either result is checked.
                SAPB1_FindGRForPurchaseOrderResult grResult = sapProvider.FindGRForPurchaseOrder(request);

                // An empty result aborts the job, while lookup problems raise GRMatchingException.
                if (poResult == null)
                    throw new JobAbortException("Find purchase order result is empty");

                if (poResult.ErrorMessage != null)
                    throw new GRMatchingException(poResult.ErrorMessage);

                if (poResult.IsMultipleDocFound)
                    throw new GRMatchingException(string.Format(SyncText.MultiplePODocsFoundWithNumber, request.GetSearchNumberForLog()));

                if (!poResult.IsSingleDocFound || poResult.PurchaseOrder == null)
                    throw new GRMatchingException(string.Format(SyncText.PODocsNotFoundWithNumber, request.GetSearchNumberForLog()));

                if (grResult == null)
                    throw new JobAbortException("Find goods receipt result is empty");

                if (grResult.ErrorMessage != null)
                    throw new GRMatchingException(grResult.ErrorMessage);

                if (grResult.GoodsReceipts == null || grResult.GoodsReceipts.Any() == false)
                    throw new GRMatchingException($"No GRs found for PO Number '{request.GetSearchNumberForLog()}'.");

                // These ids must be cached before matching because BuildLineChanges reads them
                // from the fields instead of taking parameters.
                _baseGRDocNumFieldId = GetItemTableFieldId("BaseGRDocNum");
                _baseGRLineNoFieldId = GetItemTableFieldId("BaseGRLineNo");
                _receivedQuantityFieldId = GetItemTableFieldId("ReceivedQuantity");
                _batchNumberFieldId = GetItemTableFieldId("BatchNumber");

                GRMatchResult matchResult = _settings.MatchLogicByInvoiceTotal
                    ? MatchGoodsReceiptByInvoiceTotal(
                        invoice,
                        grResult.GoodsReceipts,
                        itemsRow)
                    : MatchGoodsReceipt(
                        invoice,
                        poResult.PurchaseOrder,
                        grResult.GoodsReceipts,
                        itemsRow);

                if (matchResult?.Changes != null)
                    changes.AddRange(matchResult.Changes);

                // On errors, the changes gathered so far are still written with the error finish,
                // and the method returns before the success update.
                if (matchResult.Errors?.Any() == true)
                {
                    string errorMessage = string.Join(Environment.NewLine, matchResult.Errors);
                    await FinishMatchingWithErrorAsync(task, errorMessage, changes);
                    await _logger.LogErrorAsync(errorMessage);
                    return;
                }
            }

            // Only reached when no matching errors were collected.
            await ImportHelper.UpdateTaskFormAsync(_api, task.Id, "Matching finished successfully",
                changes.ToArray(), ApprovalChoice.Approved, false);
        }

        /// <summary>
        /// Finds the PO line for each invoice line by item code, checks quantities, and picks a
        /// single GR line to write back. Quantity problems are recorded without stopping the line,
        /// while a GRMatchingException abandons only the current line.
        /// </summary>
        private GRMatchResult MatchGoodsReceipt(SAPB1APInvoice invoice, SAPB1_PurchaseOrder poDocument,
            SAPB1_PurchaseOrder[] grDocuments, List<int> itemsRow)
        {
            List<string> errors = new List<string>();
            List<FormFieldValue> changes = new List<FormFieldValue>();

            if (invoice.Items?.Any() != true)
                errors.Add("No items found");
            else
            {
                // With POLineNo mapped, an item that is missing from the PO and has no PO line
                // number is skipped instead of reported.
                bool hasPOLineNoField = GetItemTableFieldId("POLineNo") != null;
                for (int i = 0; i < invoice.Items.Count; i++)
                {
                    var invoiceItem = invoice.Items[i];
                    int rowId = itemsRow[i];
                    try
                    {
                        if (invoiceItem.ItemCode == null)
                            throw new GRMatchingException($"Item Code for line #{i + 1} is not specified");

                        // If the PO has several lines with this item code, only the first one is
                        // checked.
                        var poItem = poDocument.Lines?.FirstOrDefault(m => m.ItemCode == invoiceItem.ItemCode);

                        if (poItem == null)
                        {
                            if (hasPOLineNoField && invoiceItem.POLineNo == null)
                                continue;
                            throw new GRMatchingException($"Item '{invoiceItem.ItemCode}' not found in PO");
                        }

                        if (poItem.Quantity < invoiceItem.Qty)
                            errors.Add($"Item '{invoiceItem.ItemCode}': PO quantity is less than invoice quantity ({poItem.Quantity} vs {invoiceItem.Qty})");

                        if (poItem.RemainingOpenQuantity < invoiceItem.Qty)
                            errors.Add($"Item '{invoiceItem.ItemCode}': PO open quantity is less than invoice quantity ({poItem.RemainingOpenQuantity} vs {invoiceItem.Qty})");

                        // Flattens the lines with this item code from every GR document, pairing
                        // each line with its document number.
                        var grLines = grDocuments
                            .Where(m => m.Lines != null)
                            .SelectMany(m => m.Lines
                                .Where(l => l.ItemCode == invoiceItem.ItemCode)
                                .Select(l => new GRLineInfo() { DocNum = m.DocNum, Line = l }))
                            .ToArray();

                        if (grLines == null || grLines.Any() == false)
                            throw new GRMatchingException($"Item '{invoiceItem.ItemCode}' not found in GR documents");

                        GRLineInfo grLine = null;

                        // With a total, exactly one GR line must carry the same total; for
                        // example, two GR lines that both total 10 make invoice total 10 ambiguous
                        // and raise an error.
                        if (invoiceItem.Total != null)
                        {
                            var matchedLines = grLines
                                .Where(m => m.Line.Total == invoiceItem.Total.Value)
                                .ToArray();

                            if (matchedLines.Length == 0)
                                throw new GRMatchingException($"Item {invoiceItem.ItemCode} with Total Amount {invoiceItem.Total} not found in GR documents");

                            if (matchedLines.Length == 1)
                                grLine = matchedLines.First();
                            else
                                throw new GRMatchingException($"Multiple items {invoiceItem.ItemCode} with Total Amount {invoiceItem.Total} found in GR documents");
                        }
                        else
                        {
                            // Open quantities sorted ascending (null as 0), choosing the smallest
                            // that covers the invoice quantity; for open quantities 3, 8, 12 and
                            // quantity 5, the line with 8 is picked.
                            var grLinesSorted = grLines.OrderBy(m => m.Line.InventoryOpenQuantity ?? 0).ToArray();
                            grLine = grLinesSorted.FirstOrDefault(m => (m.Line.InventoryOpenQuantity ?? 0) >= invoiceItem.Qty);

                            if (grLine == null)
                            {
                                grLine = grLinesSorted.Last();

                                if (invoiceItem.Qty != null)
                                    errors.Add($"Item '{invoiceItem.ItemCode}': receipt open quantity is less than invoice quantity ({grLine.Line.InventoryOpenQuantity.GetValueOrDefault()} vs {invoiceItem.Qty})");
                            }
                        }

                        // Can be turned off by MatchSkipCheckReceiptOpenQuantity.
                        if (grLine.Line.InventoryOpenQuantity > poItem.Quantity && !_settings.MatchSkipCheckReceiptOpenQuantity)
                            errors.Add($"Item '{invoiceItem.ItemCode}': receipt open quantity is greater than PO ordered quantity ({grLine.Line.InventoryOpenQuantity} vs {poItem.Quantity})");

                        if (grLine != null)
                            BuildLineChanges(changes, rowId, grLine);
                    }
                    catch (GRMatchingException e)
                    {
                        // Keeps one bad line from stopping the other lines.
                        errors.Add(e.Message);
                    }
                }
            }

            // Errors stays null when empty, which DoGRMatchingAsync tests with Errors?.Any().
            return new GRMatchResult()
            {
                Errors = (errors.Any() ? errors.ToArray() : null),
                Changes = changes.ToArray()
            };
        }

        /// <summary>
        /// Picks GR documents by the invoice total, assigns lines of the first document to invoice
        /// rows with the same item code, and may append unassigned GR lines as new rows.
        /// </summary>
        private GRMatchResult MatchGoodsReceiptByInvoiceTotal(SAPB1APInvoice invoice,
            SAPB1_PurchaseOrder[] grDocuments, List<int> itemsRow)
        {
            if (invoice.Total == null)
                return BuildFailedResult("Invoice Total is empty.");

            if (invoice.Items?.Any() != true)
                return BuildFailedResult("No items found.");

            List<string> errors = new List<string>();
            List<FormFieldValue> changes = new List<FormFieldValue>();

            _itemCodeFieldId = GetItemTableFieldId("ItemCode");

            // Item1 holds the candidate documents, and Item2 tells whether any of them matched the
            // invoice total.
            var matchingDocs = GetMatchingDocuments(invoice, grDocuments);

            var filteredGrDocuments = matchingDocs.Item1;
            var allIsFound = matchingDocs.Item2;

            if (filteredGrDocuments.Length == 0)
                return BuildFailedResult("GR Documents found but do not have filled Lines.");

            // New rows get ids above the highest existing row id; for example, rows 1, 2 and 5
            // give new rows 6, 7 and so on.
            int currentRowId = itemsRow.Max();

            // Only the first candidate document is used to match existing invoice rows.
            var firstDocument = filteredGrDocuments.First();

            var grLineList = firstDocument.Lines.Select(l => new GRLineInfo() { DocNum = firstDocument.DocNum, Line = l }).ToList();

            for (int i = 0; i < invoice.Items.Count; i++)
            {
                var invoiceItem = invoice.Items[i];
                int rowId = itemsRow[i];
                try
                {
                    if (invoiceItem.ItemCode == null)
                        throw new GRMatchingException($"Item Code for line #{i + 1} is not specified.");

                    // Each GR line is removed once used, so a second invoice row with the same
                    // item code takes the next line with that code.
                    var matchingGrLine = grLineList.FirstOrDefault(x => x.Line.ItemCode == invoiceItem.ItemCode);
                    // An invoice row with no remaining GR line is left unchanged and is not
                    // reported.
                    if (matchingGrLine == null)
                        continue;

                    BuildLineChanges(changes, rowId, matchingGrLine);
                    grLineList.Remove(matchingGrLine);
                }
                catch (GRMatchingException e)
                {
                    errors.Add(e.Message);
                }
            }

            // When no document total equalled the invoice total, the first document's leftover
            // lines and all lines of the other candidates become new rows with their item code
            // copied. When a total did match, the leftover lines are dropped.
            if (!allIsFound)
            {
                var remainderGrWithAdditionalDocs = filteredGrDocuments.Skip(1)
                    .SelectMany(m => m.Lines.Select(l => new GRLineInfo() { DocNum = m.DocNum, Line = l }).ToArray());

                // GRLineInfo defines no equality, so Union compares references, and each of these
                // separately created lines is kept.
                foreach (var grLine in grLineList.Union(remainderGrWithAdditionalDocs))
                {
                    itemsRow.Add(++currentRowId);
                    BuildLineChanges(changes, currentRowId, grLine, copyLineInfo: true);
                }
            }

            // Lists every row id on the item table's parent field, including appended rows; it
            // needs ItemCode mapped to a field that has a ParentId.
            changes.Add(new FormFieldValue()
            {
                FieldId = _form.First(x => x.LocalId == GetItemTableFieldId("ItemCode")).ParentId.Value,
                Rows = itemsRow.Select(i => new RowInfo() { Id = i }).ToArray()
            });

            return new GRMatchResult()
            {
                Errors = errors.Any() ? errors.ToArray() : null,
                Changes = changes.ToArray()
            };
        }

        /// <summary>
        /// Used for early failures in total matching; an empty change array means nothing is
        /// written besides the error.
        /// </summary>
        private static GRMatchResult BuildFailedResult(string message)
        {
            return new GRMatchResult
            {
                Errors = new[] { message },
                Changes = Array.Empty<FormFieldValue>()
            };
        }

        /// <summary>
        /// Prefers documents whose total equals the invoice total and which have lines. For
        /// example, with invoice total 100 and GR totals 100, 60 and 40, only the first is returned
        /// with true; with totals 60 and 40, both are returned with false.
        /// </summary>
        private static (SAPB1_PurchaseOrder[], bool) GetMatchingDocuments(SAPB1APInvoice invoice, SAPB1_PurchaseOrder[] grDocuments)
        {
            var primary = grDocuments
                .Where(x => x.Total == invoice.Total && x.Lines?.Any() == true)
                .ToArray();

            bool isPrimaryMatch = primary.Length > 0;

            return (
                isPrimaryMatch
                    ? primary
                    : grDocuments
                        .Where(x => x.Lines?.Any() == true)
                        .ToArray(),
                isPrimaryMatch
            );
        }

        /// <summary>
        /// Adds one change per mapped item table column for the given row, taking the document
        /// number, line number, batch and open quantity from the GR line. copyLineInfo also writes
        /// the item code for rows created during matching.
        /// </summary>
        private void BuildLineChanges(List<FormFieldValue> changes, int rowId, GRLineInfo grLine, bool copyLineInfo = false)
        {
            if (_baseGRDocNumFieldId != null)
            {
                changes.Add(new FormFieldValue
                {
                    FieldId = _baseGRDocNumFieldId.Value,
                    RowId = rowId,
                    Text = grLine.DocNum.ToString()
                });
            }

            if (_baseGRLineNoFieldId != null)
            {
                changes.Add(new FormFieldValue
                {
                    FieldId = _baseGRLineNoFieldId.Value,
                    RowId = rowId,
                    Text = grLine.Line.LineNo.ToString()
                });
            }

            if (_batchNumberFieldId != null)
            {
                changes.Add(new FormFieldValue
                {
                    FieldId = _batchNumberFieldId.Value,
                    RowId = rowId,
                    Text = grLine.Line.BatchNumber
                });
            }

            if (_receivedQuantityFieldId != null)
            {
                // The GR open quantity is what gets written as the received quantity.
                changes.Add(new FormFieldValue
                {
                    FieldId = _receivedQuantityFieldId.Value,
                    RowId = rowId,
                    Number = grLine.Line.InventoryOpenQuantity
                });
            }

            if (copyLineInfo)
            {
                changes.Add(new FormFieldValue
                {
                    FieldId = _itemCodeFieldId.Value,
                    RowId = rowId,
                    Text = grLine.Line.ItemCode
                });
            }
        }

        /// <summary>
        /// Looks up the form field mapped to an Item table column; it gives null when the mapping
        /// is missing or has no such entry.
        /// </summary>
        private int? GetItemTableFieldId(string fieldName)
            => _settings.SAPB1Mapping?.FirstOrDefault(m => m.Table == "Item" && m.TableField == fieldName)?.FieldId;

        public void Dispose() { }

        public Task NotifyImportResultAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Passes the step, approval person and return settings to the shared error finish; a null
        /// change list is sent as empty.
        /// </summary>
        private Task FinishMatchingWithErrorAsync(TaskWithNotes task, string message, List<FormFieldValue> errorChanges)
        {
            var errorChangesArray = errorChanges ?? new List<FormFieldValue>();
            return ImportHelper.FinishImportWithErrorAsync(_api, task, message, _settings.StepFieldValue,
                _settings.ErrorApprovalPerson, _settings.ReturnStepOnError, _settings.SkipOtherStepsRerequest, null, errorChangesArray.ToArray());
        }

        /// <summary>
        /// Pairs a GR line with the DocNum of its document, which BuildLineChanges writes into the
        /// row.
        /// </summary>
        private class GRLineInfo
        {
            public int DocNum { get; set; }

            public SAPB1_PurchaseOrderLine Line { get; set; }
        }

        /// <summary>
        /// Errors is null when matching succeeded; Changes holds the form field updates collected
        /// so far.
        /// </summary>
        private class GRMatchResult
        {
            public string[] Errors;

            public FormFieldValue[] Changes;
        }
    }
}
