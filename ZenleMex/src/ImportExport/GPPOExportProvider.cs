/*
 * Exports a task's receiving and invoice form to GP as a matched purchase invoice through
 * eConnect. The constructor turns the configured GP mapping into form field ids. ExportTask reads
 * the PO, vendor, invoice, item rows, freight and tax from the task. It checks each selected row
 * against the PO and receipt lines read from GP, then calls PostReceivePOItmes to build the
 * header, line, tax and distribution entries and post them. ExportTask stores the returned receipt
 * number in _lastResult, and ProcessTaskAfterSuccessExport later writes it back to the task as an
 * approval comment, so the two must run in that order for each task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Connector;
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Export;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using TalraVan.Extensions;
using TalraVan.Exceptions;
using ZenleMex.ImportExport.GP;
using ZenleMex.Api;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Holds the field ids resolved once per provider, and per-export state that ExportTask fills
    /// in and ProcessTaskAfterSuccessExport reads.
    /// </summary>
    public class GPPOExportProvider: ExportProvider
    {
        /// <summary>
        /// Each id comes from the first GPMapping entry with the matching TableField; it is null
        /// when settings or the mapping are missing or no entry matches.
        /// </summary>
        private readonly int? _poFieldId;
        private readonly int? _vendorFieldId;
        private readonly int? _invoiceFieldId;
        private readonly int? _invoiceDateFieldId;
        private readonly int? _itemIdFieldId;
        private readonly int? _itemQtyFieldId;
        private readonly int? _itemCostFieldId;
        private readonly int? _itemTotalFieldId;
        /// <summary>
        /// The line id and line number fields give two ways to tie a form row to a GP PO line; see
        /// the lookup in ExportTask.
        /// </summary>
        private readonly int? _itemLineId;
        private readonly int? _itemLineNo;
        private readonly int? _itemGlCodeFieldId;
        private readonly int? _freightFieldId;
        private readonly int? _taxFieldId;
        private readonly int? _msgFieldId;
        private readonly int? _freightGLAccountFieldId;
        private readonly int? _taxGLAccountFieldId;
        private readonly int? _taxScheduleFieldId;
        private readonly int? _taxDetailFieldId;
        /// <summary>
        /// Built once from the GP server and database settings; both the data provider and the
        /// connector calls use it.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Token template for the batch number; it is filled from the task and _now when each task
        /// is posted.
        /// </summary>
        private readonly string _batchNameTemplate;
        IeConnectExporterFactory _exporterFactory;
        /// <summary>
        /// Re-resolved at the start of every ExportTask call from the form metadata.
        /// </summary>
        FieldMetaData _poField;
        FieldMetaData _invoiceField;
        FieldMetaData _vendorField;
        /// <summary>
        /// Fixed at construction, so every task exported by this instance uses the same time when
        /// its batch name is built.
        /// </summary>
        DateTime _now;
        /// <summary>
        /// Receipt number of the most recent successful post; ProcessTaskAfterSuccessExport puts it
        /// in the comment text and the message field.
        /// </summary>
        string _lastResult;
        /// <summary>
        /// Resolves all mapping ids up front; the item-level fields also require Table == "Items"
        /// so a header field with the same name is not picked by mistake.
        /// </summary>
        public GPPOExportProvider(
            int formId,
            List<FieldMetaData> form,
            ExportSettings settings,
            Api.ApiCommunicator api,
            SyncItemsContainerV2 container,
            IWorkerLogger logger,
            bool isRealTime,
            IeConnectExporterFactory exporterFactory) : base(formId, form, settings, api, container, logger, isRealTime)
        {
            _lastResult = null;
            _poFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "PO Number")?.FieldId;
            _vendorFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Vendor")?.FieldId;
            _invoiceFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Invoice Number")?.FieldId;
            _invoiceDateFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Invoice Date")?.FieldId;
            _itemIdFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Id" && x.Table == "Items")?.FieldId;
            _itemQtyFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Qty Receipt" && x.Table == "Items")?.FieldId;
            _itemCostFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Price" && x.Table == "Items")?.FieldId;
            _itemTotalFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Total" && x.Table == "Items")?.FieldId;
            _itemLineId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "LineId" && x.Table == "Items")?.FieldId;
            _itemLineNo = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "LineNo" && x.Table == "Items")?.FieldId;
            _itemGlCodeFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "GL Code" && x.Table == "Items")?.FieldId;
            _freightFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Freight")?.FieldId;
            _taxFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Tax")?.FieldId;
            _msgFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "System Message")?.FieldId;
            _freightGLAccountFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Freight GL Account")?.FieldId;
            _taxGLAccountFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Tax GL Account")?.FieldId;
            _taxScheduleFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Tax Schedule ID")?.FieldId;
            _taxDetailFieldId = _settings?.GPMapping?.FirstOrDefault(x => x.TableField == "Tax Detail ID")?.FieldId;
            // With no server configured the connection string falls back to "localhost"; the
            // database name is passed as given, even when null.
            _connectionString = GPHelper.BuildConnectionString(settings?.GPSettings?.Server ?? "localhost", settings?.GPSettings?.DataBase);

            _exporterFactory = exporterFactory;
            // Default batch template when settings give none, made of date and hour tokens.
            _batchNameTemplate = settings.BatchNameTemplate ?? "{MMddyyyy}_{HH}00";
            _now = DateTime.Now;
            //to get PO (not available by default in notes)
            _readTaskOnExport = true;
        }

        /// <summary>
        /// Reads the task, checks it against GP and posts it; any problem aborts by throwing, so
        /// the method returns true only once the invoice has been created.
        /// </summary>
        protected override bool ExportTask(TaskWithNotes task)
        {
            // Cleared first, so an export that throws leaves no receipt number from an earlier
            // task behind.
            _lastResult = null;
            // A field matches either by its Code or by the mapped local id; when several match,
            // the first in form order wins.
            _poField = _form.FirstOrDefault(x => x.Code == "PO Number" || x.LocalId == _poFieldId);
            _vendorField = _form.FirstOrDefault(x => x.Code == "Vendor" || x.LocalId == _vendorFieldId);
            _invoiceField = _form.FirstOrDefault(x => x.Code == "Invoice Number" || x.LocalId == _invoiceFieldId);
            var freightField = _form.FirstOrDefault(x => x.Code == "Freight" || x.LocalId == _freightFieldId);
            var taxField = _form.FirstOrDefault(x => x.Code == "Tax" || x.LocalId == _taxFieldId);
            var dateField = _form.FirstOrDefault(x => x.Code == "Invoice Date" || x.LocalId == _invoiceDateFieldId);


            // PO, item id, item quantity, invoice and vendor are required; freight, tax, date,
            // cost, total and GL fields are optional and default below.
            if (_poField == null)
                throw new JobAbortException(SyncText.GP_POFieldNotFound);
            if (_itemIdFieldId == null)
                throw new JobAbortException(SyncText.GP_ItemIdFieldNotFound);
            if (_itemQtyFieldId == null)
                throw new JobAbortException(SyncText.GP_ItemQtyReceiptNotFound);
            if (_invoiceField == null)
                throw new JobAbortException(SyncText.GP_InvoiceFieldNotFound);
            if (_vendorField == null)
                throw new JobAbortException(SyncText.GP_VendorNotFound);

            // Each value is the first task form value whose field id equals the resolved field's
            // local id; header fields are not tied to a table row.
            string poNumber = task?.Form?.FirstOrDefault(x => x?.Field?.Id == _poField.LocalId)?.Text;
            string invNumber = task?.Form?.FirstOrDefault(x => x?.Field?.Id == _invoiceField.LocalId)?.Text;
            // With no invoice date field or no value, the receipt date falls back to today.
            DateTime receiptDate = task?.Form?.FirstOrDefault(x => x?.Field?.Id == dateField?.LocalId)?.Date ?? DateTime.Today;
            // The vendor is the first catalog value of the vendor field, not its text.
            string vendor = task?.Form?.FirstOrDefault(x => x?.Field?.Id == _vendorField.LocalId)?.CatalogItemValues?.FirstOrDefault();
            // The items table is found through the item id field's parent: the task value whose
            // field id equals that parent id carries the table rows.
            TableRow[] itemsTable = task?.Form?.FirstOrDefault(x => x != null && x.Field?.Id !=null &&
                x?.Field.Id == _form?.FirstOrDefault(y => y?.LocalId == _itemIdFieldId)?.ParentId)?.Rows;
            // Numeric fields are read as Decimal first and fall back to Number when Decimal is
            // null.
            decimal? freightAmount = task?.Form?.FirstOrDefault(x => x?.Field?.Id == freightField?.LocalId)?.Decimal ?? task?.Form?.FirstOrDefault(x => x?.Field?.Id == freightField?.LocalId)?.Number;
            // GL accounts and tax ids come from named catalog columns of their fields, found by
            // GetCatalogItemValue; either is null when the field or column is absent.
            string freightGLAccount = GetCatalogItemValue(task?.Form?.FirstOrDefault(x => x?.Field?.Id == _freightGLAccountFieldId), "GL Code");
            decimal? taxAmount = task?.Form?.FirstOrDefault(x => x?.Field?.Id == taxField?.LocalId)?.Decimal ?? task?.Form?.FirstOrDefault(x => x?.Field?.Id == taxField?.LocalId)?.Number;
            string taxGLAccount = GetCatalogItemValue(task?.Form?.FirstOrDefault(x => x?.Field?.Id == _taxGLAccountFieldId), "GL Code");
            string taxScheduleID = GetCatalogItemValue(task?.Form?.FirstOrDefault(x => x?.Field?.Id == _taxScheduleFieldId), "Id");
            string taxDetailID = GetCatalogItemValue(task?.Form?.FirstOrDefault(x => x?.Field?.Id == _taxDetailFieldId), "Id");

            // The data provider is disposed at the end of the block, after posting, so the GP
            // lookups and the post share it.
            using (IeConnectDataProvider dataProvider = _exporterFactory.CreateEConnectDataProvider(this._connectionString))
            {
                // The PO header with its line items, used to validate rows and to resolve line ids
                // from line numbers.
                var poInfo = dataProvider.FindPOByNumber(poNumber);
                // Receipt lines for the PO, which give the shipped, invoiced and shipment document
                // values checked below.
                var receiptItems = dataProvider.GetReceiptPOItems(poNumber);
                //manuala control (instead of econnect's, auto receipt only from rows with qty > 0
                //selected rows (we can not rely on  PO number - can be only lines item id, line number)
                if (poInfo == null)
                    throw new JobAbortException(string.Format(SyncText.GP_PONotFoundInGP, poNumber));
                // Only rows with a positive quantity are collected; a row with no id is skipped.
                var selItems = new List<GPPOLineItem>();
                if (itemsTable != null)
                    foreach (TableRow row in itemsTable)
                    {
                        int? rowId = row?.Id;
                        if (rowId == null)
                            continue;
                        // Every item value is looked up by both field id and row id, so each cell
                        // belongs to the current row.
                        string itemNumber = task?.Form?.FirstOrDefault(x => x?.Field?.Id == _itemIdFieldId && (x?.RowId == rowId))?.Text;
                        decimal? itemQty = task?.Form?.FirstOrDefault(x => x?.Field?.Id == _itemQtyFieldId && (x?.RowId == rowId))?.Decimal ??
                            task?.Form?.FirstOrDefault(x => x?.Field?.Id == _itemQtyFieldId && (x?.RowId == rowId))?.Number;
                        decimal? itemCost = task?.Form?.FirstOrDefault(x => x?.Field?.Id == _itemCostFieldId && (x?.RowId == rowId))?.Decimal ??
                            task?.Form?.FirstOrDefault(x => x?.Field?.Id == _itemCostFieldId && (x?.RowId == rowId))?.Number;
                        decimal? itemTotal = task?.Form?.FirstOrDefault(x => x?.Field?.Id == _itemTotalFieldId && (x?.RowId == rowId))?.Decimal ??
                            task?.Form?.FirstOrDefault(x => x?.Field?.Id == _itemTotalFieldId && (x?.RowId == rowId))?.Number;
                        FormValue itemGLCode = task?.Form?.FirstOrDefault(x => x?.Field?.Id == _itemGlCodeFieldId && (x?.RowId == rowId));
                        FormValue itemLineId = task?.Form?.FirstOrDefault(x => x?.Field?.Id == _itemLineId && (x?.RowId == rowId));
                        FormValue itemLineNo = task?.Form?.FirstOrDefault(x => x?.Field?.Id == _itemLineNo && (x?.RowId == rowId));
                        // lineId stays 0 and lineNo stays null when the row has no such value or
                        // it cannot be converted, because the exception is swallowed.
                        int lineId = 0;
                        int? lineNo = null;
                        try
                        {
                            lineId = Convert.ToInt32(itemLineId.Number);
                        }
                        catch (Exception)
                        {
                        }
                        try
                        {
                            lineNo = Convert.ToInt32(itemLineNo.Number);
                        }
                        catch (Exception)
                        {
                        }

                        // A null quantity compares false here, so rows without a quantity are left
                        // out like rows with zero.
                        if (itemQty > 0)
                        {
                            // When a row has a line number but no line id, the line id is taken
                            // from the PO line with that number, or stays 0 if none matches.
                            if (lineId == 0 && lineNo != null)
                                lineId = poInfo.LineItems?.FirstOrDefault(m => m.LineNo == lineNo.Value)?.LineId ?? 0;
                            selItems.Add(new GPPOLineItem()
                            {
                                ItemId = itemNumber?.Trim(),
                                ItemQty = itemQty.Value,
                                ItemPrice = itemCost ?? decimal.Zero,
                                ItemTotal = itemTotal ?? decimal.Zero,
                                LineId = lineId,
                                ItemGLCode = itemGLCode?.TryGetCatalogValue(0)
                            });
                        }
                    }
                List<string> errors = new List<string>();
                foreach (GPPOLineItem item in selItems)
                {
                    // Matches by item and line id first, then by item alone, which takes the first
                    // PO line for that item when line ids differ.
                    GPPOLineItem gpItem = poInfo.LineItems?.FirstOrDefault(x => x.ItemId == item.ItemId && x.LineId == item.LineId);
                    if (gpItem == null)
                        gpItem = poInfo.LineItems?.FirstOrDefault(x => x.ItemId == item.ItemId );
                    // Receipt lines are matched the same way, line id first and item alone second.
                    GPPOLineItem gpRepItem = receiptItems?.FirstOrDefault(x => x.ItemId == item.ItemId && x.LineId == item.LineId);
                    if (gpRepItem == null)
                        gpRepItem = receiptItems?.FirstOrDefault(x => x.ItemId == item.ItemId);
                    if (gpItem == null)
                        errors.Add($"Item '{item.ItemId}' not found in {poInfo.PONumber}");
                    else
                    {
                        decimal ordered = gpItem.ItemOrdered - gpItem.ItemCanceled;
                        if (item.ItemQty < decimal.Zero)
                        {
                            errors.Add($"Item '{item.ItemId}' qty should be positive.");
                            continue;
                        }
                        // The quantity must fit in shipped minus already invoiced; with no receipt
                        // line that is 0, so the row fails here. Example: shipped 10, invoiced 4,
                        // quantity 7 fails because 7 > 6, while quantity 5 passes on to the next
                        // check.
                        if (item.ItemQty > ((gpRepItem?.ItemShipped - gpRepItem?.ItemInvoiced) ?? 0))
                            errors.Add($"Item '{item.ItemId}' not receipt : value = {item.ItemQty:0.00}, ordered: {gpItem.ItemOrdered:0.00}, canceled: {gpItem.ItemCanceled:0.00}, shipped: {(gpRepItem?.ItemShipped ?? 0):0.00}, previously invoiced:{(gpRepItem?.ItemInvoiced ?? 0):0.00}.");
                        else
                        if (item.ItemQty + (gpRepItem?.ItemInvoiced ?? 0) > (gpItem.ItemOrdered - gpItem.ItemCanceled))
                            errors.Add($"Item '{item.ItemId}' receipt more then ordered: value = {item.ItemQty:0.00}, ordered: {gpItem.ItemOrdered:0.00}, canceled: {gpItem.ItemCanceled:0.00}, shipped: {gpRepItem?.ItemShipped:0.00}, previously invoiced:{gpRepItem?.ItemInvoiced:0.00}.");
                        else
                        {
                            // Reaching this branch means the shipped check found a receipt line,
                            // so gpRepItem is not null here.
                            item.ShippementDoc = gpRepItem.ShippementDoc;
                            item.ItemIsNonInv = gpItem.ItemIsNonInv;
                            item.VendorItemNum = gpItem.VendorItemNum;
                        }
                    }
                }
                // All row errors are gathered before aborting, so one message lists every failing
                // item and nothing is posted to GP.
                if (errors.Count > 0)
                {
                    var str = SyncText.GP_POMatchingError + Environment.NewLine + string.Join(Environment.NewLine, errors);
                    throw new JobAbortException(str);
                }
                // The batch number comes from the template, the task and the time fixed at
                // construction.
                string batchNumber = TokenStringBuilder.BuildStringForTemplate(_batchNameTemplate, task, _now);
                // The receipt number returned after posting becomes the result used by
                // ProcessTaskAfterSuccessExport.
                _lastResult = PostReceivePOItmes(dataProvider, batchNumber, poNumber, invNumber, vendor, receiptDate, selItems, freightAmount, freightGLAccount, taxAmount, 
                    taxGLAccount, taxScheduleID, taxDetailID, _logger);
            }
            return true;
        }

        /// <summary>
        /// Returns the catalog value in the column whose header equals columnName, ignoring case;
        /// the first matching header wins. It returns null when the value, its headers or the
        /// column is missing.
        /// </summary>
        private string GetCatalogItemValue(FormValue formValue, string columnName)
        {
            if (formValue?.CatalogHeaders != null)
            {
                for (int i = 0; i < formValue.CatalogHeaders.Length; i++)
                {
                    if (string.Equals(formValue?.CatalogHeaders[i], columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        return formValue.TryGetCatalogValue(i);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Approves the task with a comment whose text is the receipt number and, when a message
        /// field is mapped, also writes that number into the field.
        /// </summary>
        protected override bool ProcessTaskAfterSuccessExport(int taskId)
        {
            // The call blocks on the async result inside Util.RunWithRetry, and each exception
            // message is passed to the logger as a warning.
            var resultCommentTask = Util.RunWithRetry(
                () => _api.AddCommentAsync(new AddCommentParams()
                {
                    TaskId = taskId,
                    ApprovalChoice = ApprovalChoice.Approved,
                    Text = _lastResult,
                    FormChanges = _msgFieldId != null ? new FormFieldValue[] { new FormFieldValue() { FieldId = (int)_msgFieldId, Text = _lastResult } } : null
                }).Result?.TaskWithNotes,
                ex => _logger.LogWarning(ex.Message)
            );

            // A null result means no task came back from the comment call; this is logged and
            // reported as a failed step.
            if (resultCommentTask == null)
            {
                _logger.LogError(SyncText.ExportServerError, taskId);
                return false;
            }

            return true;

        }

        /// <summary>
        /// Add invoice via econnect
        /// </summary>
        private string PostReceivePOItmes(
            IeConnectDataProvider dataProvider,
            string batchNumber,
            string poNumber,
            string invNumber,
            string vendor,
            DateTime receiptDate,
            List<GPPOLineItem> receiptItems,
            decimal? freightAmount,
           string freightGLAccount,
            decimal? taxAmount,
           string taxGLAccount,
            string taxScheduleID,
           string taxDetailID,
           IWorkerLogger _logger)
        {
            // The connector is disposed when posting ends, whether it succeeds or throws.
            using (var conn = _exporterFactory.CreateGPConnector())
            {
                //Global API call.
                var rcptNumberResult = conn.GetNextPOPReceiptNumber(this._connectionString);

                // If no receipt number can be obtained, an exception is thrown before anything is
                // built or sent.
                if (rcptNumberResult.ErrorMessage != null)
                {
                    throw new Exception(rcptNumberResult.ErrorMessage);
                }

                // Subtotal is the sum of the row totals, not quantity times price; rows without a
                // total count as zero.
                decimal subtotal = receiptItems.Sum(x => x.ItemTotal);
                // amount becomes the payables total. Freight and tax are added below.
                decimal amount = subtotal;
                    
                // One header ties all entries to the new receipt number; the date is sent as
                // yyyy-MM-dd without a time, and a missing invoice number is sent as an empty
                // string.
                var newIvoiceMatchParams = new GP_POPEnterMatchInvoiceType
                {
                    PopEnterMatchInvHdr = new GP_PopEnterMatchInvHdr
                    {
                        POPRCTNM = rcptNumberResult.ReceiptNumber,
                        VNDDOCNM = invNumber ?? "",
                        BACHNUMB = batchNumber,
                        receiptdate = receiptDate.Date.ToString("yyyy-MM-dd"),
                        SUBTOTAL = subtotal,
                        VENDORID = vendor,
                        Purchase_Freight_Taxable = 2,
                        Purchase_Misc_Taxable = 2,
                        CREATEDIST = 0,
                        USINGHEADERLEVELTAXES = 1,
                        FRTAMNT = freightAmount ?? decimal.Zero,
                        TAXAMNT = taxAmount ?? decimal.Zero,
                        TAXSCHID = taxScheduleID
                    }
                };


                // Each selected row becomes one match line that carries its PO line number and
                // shipment document, taken from the validation step in ExportTask.
                foreach (var item in receiptItems)
                {
                    newIvoiceMatchParams.PopEnterMatchInvLine_Items.Add(
                    new GP_PopEnterMatchInvLine_ItemsTaPopEnterMatchInvLine()
                    {
                        PONUMBER = poNumber,
                        QTYINVCD = item.ItemQty,
                        ITEMNMBR = item.ItemId,
                        VENDORID = vendor,
                        UNITCOST = item.ItemPrice,
                        EXTDCOST = item.ItemTotal,
                        POPRCTNM = rcptNumberResult.ReceiptNumber,
                        NONINVEN = (short)(item.ItemIsNonInv ? 1 : 0),
                        POPMtchShpRcpt = item.ShippementDoc,
                        POLNENUM = item.LineId,
                        Purchase_IV_Item_Taxable = 3
                    }
                    );
                    // Rows without a GL code get no distribution line of their own.
                    if (!string.IsNullOrEmpty(item.ItemGLCode))
                    {
                        newIvoiceMatchParams.PopDistribution_Items.Add(
                        new GP_PopDistribution_ItemsTaPopDistribution()
                        {
                            POPTYPE = 2,
                            POPRCTNM = rcptNumberResult.ReceiptNumber,
                            VENDORID = vendor,
                            DISTTYPE = 9,
                            DEBITAMT = item.ItemTotal > decimal.Zero ? item.ItemTotal : decimal.Zero,
                            CRDTAMNT = item.ItemTotal < decimal.Zero ? -item.ItemTotal : decimal.Zero,
                            ACTNUMST = item.ItemGLCode
                        }
                        );
                    }
                }

                // Freight is added to amount and distributed only when it is greater than zero; a
                // null value counts as zero.
                if (freightAmount.GetValueOrDefault() > decimal.Zero)
                {
                    amount += freightAmount.Value;
                    newIvoiceMatchParams.PopDistribution_Items.Add(
                    new GP_PopDistribution_ItemsTaPopDistribution()
                    {
                        POPTYPE = 2,
                        POPRCTNM = rcptNumberResult.ReceiptNumber,
                        VENDORID = vendor,
                        DISTTYPE = 3,
                        DEBITAMT = freightAmount.Value > decimal.Zero ? freightAmount.Value : decimal.Zero,
                        CRDTAMNT = freightAmount.Value < decimal.Zero ? -freightAmount.Value : decimal.Zero,
                        ACTNUMST = freightGLAccount
                    }
                    );
                }

                // Tax adds a tax line and a distribution only when it is greater than zero.
                // TOTPURCH and TAXPURCH take amount before the tax is added, so with subtotal 100
                // and freight 10 both are 110.
                if (taxAmount.GetValueOrDefault() > decimal.Zero)
                {
                    newIvoiceMatchParams.PopRcptLineTaxInsert_Items.Add(
                        new GP_PopRcptLineTaxInsert_ItemsTaPopRcptLineTaxInsert()
                        {
                            VENDORID = vendor,
                            POPRCTNM = rcptNumberResult.ReceiptNumber,
                            TAXDTLID = taxDetailID,
                            TAXTYPE = 0,
                            TAXAMNT = taxAmount.Value,
                            TOTPURCH = amount,
                            TAXPURCH = amount
                        }
                        );

                    newIvoiceMatchParams.PopDistribution_Items.Add(
                    new GP_PopDistribution_ItemsTaPopDistribution()
                    {
                        POPTYPE = 2,
                        POPRCTNM = rcptNumberResult.ReceiptNumber,
                        VENDORID = vendor,
                        DISTTYPE = 5,
                        DEBITAMT = taxAmount.Value > decimal.Zero ? taxAmount.Value : decimal.Zero,
                        CRDTAMNT = taxAmount.Value < decimal.Zero ? -taxAmount.Value : decimal.Zero,
                        ACTNUMST = taxGLAccount
                    }
                    );
                    // The tax is added after the tax line is built; continuing the example, a tax
                    // of 5 makes the payables amount 115.
                    amount += taxAmount.Value;
                }

                // The payables entry is skipped when the total is zero or no payables account is
                // set. It credits subtotal plus freight and tax.
                if (amount != decimal.Zero && !string.IsNullOrEmpty(_settings?.PayAccountNumber))
                {
                    // The payables line credits the full amount; if the amount is negative it is
                    // moved to debit as a positive number, so the distribution balances.
                    newIvoiceMatchParams.PopDistribution_Items.Add(
                    new GP_PopDistribution_ItemsTaPopDistribution()
                    {
                        POPTYPE = 2,
                        POPRCTNM = rcptNumberResult.ReceiptNumber,
                        VENDORID = vendor,
                        DISTTYPE = 7,
                        DEBITAMT = amount < decimal.Zero ? -amount : decimal.Zero,
                        CRDTAMNT = amount >= decimal.Zero ? amount : decimal.Zero,
                        ACTNUMST = _settings.PayAccountNumber
                    }
                    );
                }

                //Global API call.
                var result = conn.CreateMatchInvoiceTransactionEntity(_connectionString, newIvoiceMatchParams);

                // A failed post throws with GP's message, so _lastResult stays null and no
                // approval comment is written.
                if (result.ErrorMessage != null)
                {
                    throw new Exception(result.ErrorMessage);
                }
                return rcptNumberResult.ReceiptNumber;
            }
        }
    }
}
