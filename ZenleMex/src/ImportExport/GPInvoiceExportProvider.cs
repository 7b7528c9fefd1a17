/*
 * Exports each task as a GP payables transaction: header values and per-row distribution lines are
 * read from the task's form, checked against the GP database, given a voucher number and inserted
 * through a connector from the injected factory. File attachments are then copied onto the new
 * document. Field lookups use the settings' field mapping when one exists and otherwise fall back
 * to fixed field codes. Each table row yields an item-account line and a pay-account line whose
 * amounts mirror each other. The constructor fixes the server, connection string, pay account and
 * batch time shared by every task this instance exports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Connector.Interfaces;
using TalraVan;
using TalraVan.Exceptions;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.ImportExport.GP;
using ZenleMex.Sync;
using TalraVan.Models;

#nullable enable

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// One instance checks its settings once, then handles every task passed to ExportTaskAsync
    /// with the same connection string, pay account and batch timestamp.
    /// </summary>
    public class GPInvoiceExportProvider : ExportProvider
    {
        /// <summary>
        /// Used for the invoice, due and posting dates and passed to the duplicate-invoice check,
        /// so all date text sent to GP has the form four-digit year, month, day separated by
        /// dashes.
        /// </summary>
        private const string dateFormat = "yyyy-MM-dd";
        /// <summary>
        /// Retry schedule handed to RunHelper.RunWithRetryAsync; how its three values are used is
        /// decided by that helper.
        /// </summary>
        private static int[] ExportRetryTimes = new[] { 1, 5, 15 };
        private readonly IeConnectExporterFactory _exporterFactory;
        private readonly string _connectionString;
        private readonly string _payAccountNumber;
        private readonly string _batchNameTemplate;
        /// <summary>
        /// Set once in the constructor, so every batch name this instance builds from the template
        /// uses the same time, even when tasks are exported at different moments.
        /// </summary>
        private readonly DateTime _batchTime;
        private readonly string _server;

        public GPInvoiceExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings,
            ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime, 
            IeConnectExporterFactory exporterFactory)
            : base(formId, form, settings, api,
                containerManager, logger, isRealTime)
        {
            // Fails the whole job up front rather than per task, because no connection string can
            // be built without a database name.
            if (string.IsNullOrEmpty(Settings.Database))
                throw new JobAbortException(SyncText.ExportGPDatabaseNotSpecified);
            // A pay account set in settings always wins; the fallbacks below apply only when it is
            // null or empty.
            if (!string.IsNullOrEmpty(settings.PayAccountNumber))
                _payAccountNumber = settings.PayAccountNumber;
            else
            {
                if (formId == 462131) //Hardcode this form since it is only for one client
                    _payAccountNumber = "2001-10-L099-333";
                else
                    _payAccountNumber = "000-2100-00";
            }

            _batchNameTemplate = settings.BatchNameTemplate;
            _batchTime = DateTime.Now;
            _exporterFactory = exporterFactory;
            // Only null is replaced by localhost; an empty server string is kept as it is.
            _server = settings.Server ?? "localhost";
            _connectionString = GPHelper.BuildConnectionString(_server, Settings.Database, false);
            // Approval after export is switched on exactly when a step field value is configured,
            // overriding whatever the setting held before.
            Settings.ApproveAfterExport = Settings.StepFieldValue.HasValue;
        }

        /// <summary>
        /// Each attempt rebuilds the transaction from scratch through ExportTaskInternalAsync, so
        /// nothing from a failed attempt is reused. The callback logs every error and rethrows
        /// GPValidationException from inside itself; what the retry loop then does with each kind
        /// is up to RunHelper.
        /// </summary>
        protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            return RunHelper.RunWithRetryAsync(() => ExportTaskInternalAsync(Form, task),
                ExportRetryTimes, async ex =>
                {
                    if (Logger != null)
                        await Logger.LogErrorAsync(ex.Message);
                    if (ex is GPValidationException ve)
                        throw ve;
                });
        }

        /// <summary>
        /// Builds the header, then two distribution lines per table row, validates, obtains a
        /// voucher, inserts, and finally attaches files. Validation runs before the voucher is
        /// requested, so a rejected task never asks for one. Returns true whenever no exception
        /// escapes, including when attachments fail.
        /// </summary>
        private async Task<bool> ExportTaskInternalAsync(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task)
        {
            Logger.Log(SyncText.ExportProcessTaskGP, task.Id, _server, Settings.Database);
            var parentDic = FormHelper.GetTableDic(form);
            // The template is filled from the task and the fixed batch time; an empty result later
            // becomes the batch name SAVE in BuildPMTransaction.
            var batchName = TokenStringBuilder.BuildStringForTemplate(_batchNameTemplate, task, _batchTime, null);

            // In the mapping set up below, header fields are looked up with an empty table name
            // and item fields under Items. Any id left null makes the builders fall back to a
            // fixed field code such as Invoice Number.
            var transaction = new GP_PMTransactionType();

            //Assign supported fields
            var mappedFields = new MappedFields
            {
                InvoiceNumberFieldId = FindFieldIdInMapping("InvoiceNumber"),
                InvoiceDateFieldId = FindFieldIdInMapping("InvoiceDate"),
                DueDateFieldId = FindFieldIdInMapping("DueDate"),
                PONumberFieldId = FindFieldIdInMapping("PONumber"),
                TaxFieldId = FindFieldIdInMapping("Tax"),
                FreightFieldId = FindFieldIdInMapping("Freight"),
                A1099FieldId = FindFieldIdInMapping("A1099"),
                InvoiceTotalFieldId = FindFieldIdInMapping("InvoiceTotal"),
                InvoiceDescriptionFieldId = FindFieldIdInMapping("InvoiceDescription"),
                VendorFieldId = FindFieldIdInMapping("Vendor"),
                ItemAccountFieldId = FindFieldIdInMapping("ItemAccount", "Items"),
                ItemQtyFieldId = FindFieldIdInMapping("ItemQty", "Items"),
                ItemPriceFieldId = FindFieldIdInMapping("ItemPrice", "Items"),
                ItemTotalFieldId = FindFieldIdInMapping("ItemTotal", "Items"),
                DistRefFieldId = FindFieldIdInMapping("DistRef", "Items")
            };

            // Header values are fetched twice, keyed by field id and by field code, so each getter
            // can use whichever key the mapping provides.
            var taskValues = FormHelper.GetFormValues(parentDic, task);
            var taskCodeValues = FormHelper.GetFormValueCodes(parentDic, form, task);
            //No voucher here. createPMTransaction sp will assign a voucher to the transaction below.
            transaction.PMTransactionInsert = BuildPMTransaction(taskValues, taskCodeValues, null,
                await GetTaskUrl(task), batchName, mappedFields);
            
            // Collects the LocalIds that Items-mapped field ids resolve to through parentDic,
            // skipping ids not present there or resolving to null. With no settings or no mappings
            // the set is empty.
            var tableMappings = (Settings?.FieldsMapping?.Where(m => m.Table == "Items")
                .Select(m => parentDic.ContainsKey(m.FieldId) ? (int?) parentDic[m.FieldId]?.LocalId : null)
                .Where(m => m.HasValue).Select(m => m.Value) ?? Enumerable.Empty<int>()).ToHashSet();
            // The conditional operator binds after &&, so a table field is chosen by membership in
            // that set only when the set is non-empty. Otherwise, and for any field that is not a
            // table, a field is chosen when its code is Invoice Details.
            var tables = form.Where(f =>
                f.IsTable && tableMappings.Any()
                    ? tableMappings.Contains(f.LocalId)
                    : f.Code == "Invoice Details");
            foreach (var table in tables)
            {
                var tableValue = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);
                // A selected table with no value or no rows adds no distribution lines.
                if (tableValue?.Rows != null)
                {
                    foreach (var row in tableValue.Rows)
                    {
                        var values = FormHelper.GetFormValues(parentDic, task, table.LocalId, row.Id);
                        var codeValues = FormHelper.GetFormValueCodes(parentDic, form, task, table.LocalId, row.Id);
                        // Each row adds an item-account line, then a pay-account line with
                        // mirrored amounts. A row total of 100 gives debit 100 on the first line
                        // and credit 100 on the second; -40 gives credit 40 on the first and debit
                        // 40 on the second.
                        transaction.PMDistribution_Items.Add(BuildPMDistribution(values, codeValues, null, mappedFields));
                        transaction.PMDistribution_Items.Add(BuildPMPayDistribution(values, codeValues, null, mappedFields));
                    }
                }
            }
            
            // Throws GPValidationException on the first problem found; nothing has been written to
            // GP at this point.
            ValidateTransaction(transaction);

            using (var exporter = _exporterFactory.CreateGPConnector())
            {
                //Get a voucher number from a stored procedure. Use that instead of querying the the DB.
                var nextVoucherResult = exporter.GetPMNextVoucherNumber(_connectionString);
                // A non-null error message aborts the task with a plain Exception, which the retry
                // callback logs.
                if (nextVoucherResult.ErrorMessage != null)
                    throw new Exception(nextVoucherResult.ErrorMessage);
                //Assign the voucherNumber to the transaction and its sub items
                transaction.PMTransactionInsert.VCHNUMWK = nextVoucherResult.VoucherNumber;
                // The same voucher number is stamped on the header and on every distribution line,
                // tying them into one transaction.
                transaction.PMDistribution_Items.ForEach(m => m.VCHRNMBR = nextVoucherResult.VoucherNumber);

                var result = exporter.CreatePMTransactionEntity(_connectionString, transaction);
                // Insert failures surface in the same way as voucher failures.
                if (result.ErrorMessage != null)
                    throw new Exception(result.ErrorMessage);
            }
            // Attachments
            try
            {
                // Gathers files from every form value that has a file list, whether it is a header
                // field or not.
                var attachments = task.Form?.Where(m => m.Files != null).SelectMany(m => m.Files).ToArray();
                if (attachments?.Any() == true)
                {
                    // One data provider is opened for all attachments and disposed when the block
                    // ends.
                    using var provider = _exporterFactory.CreateEConnectDataProvider(_connectionString);
                    foreach (var attachment in attachments)
                    {
                        var fileBytes = await Api.DownloadDataAsync(attachment.DownloadUrl);
                        // Attachments are keyed by the invoice number in DOCNUMBR, not by the
                        // voucher.
                        provider.AttachDocument(transaction.PMTransactionInsert.DOCNUMBR, attachment.Name, fileBytes);
                    }
                }
            }
            catch (Exception e)
            {
                // Attachment errors are only logged, so the task still reports success once the
                // transaction is inserted. An error on one file skips the files after it.
                Logger.Log($"Failed to attach document to GP invoice '{transaction?.PMTransactionInsert?.DOCNUMBR}' from task '{task?.Id}': {e.Message}");
            }
            return true;
        }

        /// <summary>
        /// Turns the task's web URL into host-and-path text, which serves as the invoice
        /// description when none is found.
        /// </summary>
        private async Task<string> GetTaskUrl(TaskWithNotes task)
        {
            var endpoints = await Api.GetEndpoints();
            var webTaskPattern = endpoints.Base.GetWebTaskUrl(task.Id);
            var withoutProtocol = webTaskPattern.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? webTaskPattern.Substring("https://".Length)
                : webTaskPattern.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    ? webTaskPattern.Substring("http://".Length)
                    : webTaskPattern;
            return withoutProtocol;
        }

        /// <summary>
        /// Returns the FieldId of the first mapping whose TableField and Table both match exactly.
        /// It returns null when settings, the mapping list or a match is missing. The default empty
        /// table selects header mappings.
        /// </summary>
        private int? FindFieldIdInMapping(string mappingName, string table = "")
            => Settings?.FieldsMapping?.FirstOrDefault(x => x.TableField == mappingName && x.Table == table)?.FieldId;

        /// <summary>
        /// Checks run in a fixed order: required header values, duplicate invoice, vendor status,
        /// then each distribution's GL code. Pay-account lines are checked too, since their
        /// ACTNUMST holds the configured pay account.
        /// </summary>
        private void ValidateTransaction(GP_PMTransactionType transaction)
        {
            if (string.IsNullOrWhiteSpace(transaction.PMTransactionInsert?.VENDORID))
                throw new GPValidationException(SyncText.GPEmptyVendor);
            if (string.IsNullOrWhiteSpace(transaction.PMTransactionInsert?.DOCNUMBR))
                throw new GPValidationException(SyncText.GPEmptyDocNumber);
            if (string.IsNullOrWhiteSpace(transaction.PMTransactionInsert?.DOCDATE))
                throw new GPValidationException(SyncText.GPEmptyDocDate);

            using (var exporter = _exporterFactory.CreateEConnectDataProvider(_connectionString))
            {
                // A non-null result names the clashing document; the current process id is
                // appended to the message.
                var documentIdDuplication = exporter.CheckInvoiceDuplication(transaction.PMTransactionInsert, dateFormat);
                if (documentIdDuplication != null)
                {
                    throw new GPValidationException($"{string.Format(SyncText.GPDuplicateFound, documentIdDuplication)} TalroRio process ID: {Process.GetCurrentProcess().Id}.");
                }

                // The vendor must both exist and be active; the message shows the id trimmed of
                // surrounding spaces.
                var vendorCodeStatus = exporter.CheckVendorExists(transaction.PMTransactionInsert.VENDORID);
                if (vendorCodeStatus == CheckStatus.NotFound)
                    throw new GPValidationException(string.Format(SyncText.GPInvalidVendorCode,
                        transaction.PMTransactionInsert.VENDORID?.Trim()));
                if (vendorCodeStatus == CheckStatus.Inactive)
                    throw new GPValidationException(string.Format(SyncText.GPInactiveVendorCode,
                        transaction.PMTransactionInsert.VENDORID?.Trim()));

                if (transaction.PMDistribution_Items != null)
                {
                    foreach (var item in transaction.PMDistribution_Items)
                    {
                        // A line with a blank account fails before any database lookup is made for
                        // it.
                        if (string.IsNullOrWhiteSpace(item.ACTNUMST))
                            throw new GPValidationException(SyncText.GPEmptyGLCode);

                        var glCodeStatus = exporter.CheckGLCodeExists(item.ACTNUMST);
                        if (glCodeStatus == CheckStatus.NotFound)
                            throw new GPValidationException(string.Format(SyncText.GPInvalidGLCode, item.ACTNUMST?.Trim()));
                        if (glCodeStatus == CheckStatus.Inactive)
                            throw new GPValidationException(string.Format(SyncText.GPInactiveGLCode, item.ACTNUMST?.Trim()));
                    }
                }
            }

        }

        #region GP Constructors
        /// <summary>
        /// The voucher is passed as null here and overwritten once one is obtained from GP.
        /// </summary>
        private GP_PMTransactionInsert BuildPMTransaction(Dictionary<int, FormValue> values, Dictionary<string, FormValue> codeValues,
                string voucher,
                string taskUrl,
                string batchName,
                MappedFields mappedFields)
        {
            var transaction = new GP_PMTransactionInsert();
            // An empty or null batch name falls back to SAVE.
            transaction.BACHNUMB = !string.IsNullOrEmpty(batchName) ? batchName : "SAVE";
            transaction.VENDORID = GetCatalogFieldValue(values, codeValues, mappedFields.VendorFieldId,
                "Vendor", "Id");
            transaction.VCHNUMWK = voucher;
            transaction.DOCNUMBR = GetStringFieldValue(values, codeValues, mappedFields.InvoiceNumberFieldId,
                "Invoice Number");
            transaction.DOCDATE = GetDateFieldValue(values, codeValues, mappedFields.InvoiceDateFieldId,
                "Invoice Date");
            transaction.DUEDATE = GetDateFieldValue(values, codeValues, mappedFields.DueDateFieldId,
                "Due Date");
            transaction.PORDNMBR = GetStringFieldValue(values, codeValues, mappedFields.PONumberFieldId,
                "PO Number");
            // A missing tax, freight, 1099 amount or invoice total counts as 0.
            transaction.TAXAMNT = GetDecimalFieldValue(values, codeValues, mappedFields.TaxFieldId,
                "Tax", 0);
            transaction.FRTAMNT = GetDecimalFieldValue(values, codeValues, mappedFields.FreightFieldId,
                "Freight", 0);
            transaction.TEN99AMNT = GetDecimalFieldValue(values, codeValues, mappedFields.A1099FieldId,
                "1099 Amount", 0);
            var invoiceTotal = GetDecimalFieldValue(values, codeValues, mappedFields.InvoiceTotalFieldId,
                "Invoice Total", 0);
            // A total of zero or more gives DOCTYPE 1 with PRCHAMNT equal to the total. A negative
            // total gives DOCTYPE 5 and the positive amount, so -250 becomes 250.
            if (invoiceTotal >= 0)
            {
                transaction.DOCTYPE = 1;
                transaction.PRCHAMNT = invoiceTotal;
            }
            else
            {
                transaction.DOCTYPE = 5;
                transaction.PRCHAMNT = -invoiceTotal;
            }

            var invoiceDescription = GetStringFieldValue(values, codeValues,
                mappedFields.InvoiceDescriptionFieldId, "Invoice Description");
            // A mapped or coded description wins over the task URL; if both are null, TRXDSCRN is
            // left unset.
            if (invoiceDescription != null)
                transaction.TRXDSCRN = invoiceDescription;
            else if (taskUrl != null)
                transaction.TRXDSCRN = taskUrl;

            transaction.CASHAMNT = 0;
            transaction.CHEKAMNT = 0;
            transaction.CRCRDAMT = 0;
            transaction.DISTKNAM = 0;
            transaction.TRDISAMT = 0;
            transaction.MSCCHAMT = 0;
            // With the other amounts zeroed above, DOCAMNT is purchase plus tax plus freight, and
            // CHRGAMNT equals DOCAMNT. Purchase 100, tax 8 and freight 5 give 113 for both.
            transaction.DOCAMNT = transaction.MSCCHAMT + transaction.PRCHAMNT + transaction.TAXAMNT + transaction.FRTAMNT - transaction.TRDISAMT;
            transaction.CHRGAMNT = transaction.DOCAMNT - transaction.CASHAMNT - transaction.CHEKAMNT - transaction.CRCRDAMT - transaction.DISTKNAM;
            transaction.CREATEDIST = 0;
            // The posting date is the moment the header is built, not the batch time.
            transaction.PSTGDATE = DateTime.Now.ToString(dateFormat);
            return transaction;
        }

        /// <summary>
        /// Shared base for both line kinds: DOCTYPE is set to 1 and the vendor is read from the row
        /// values. DistRef is read only by mapped id, with no code fallback, and is null when
        /// unmapped or absent.
        /// </summary>
        private GP_PMDistribution_ItemsTaPMDistribution BuildDistribution(Dictionary<int, FormValue> values, Dictionary<string, FormValue> codeValues,
            string voucher,
            MappedFields mappedFields)
        {
            var distItem = new GP_PMDistribution_ItemsTaPMDistribution
            {
                DOCTYPE = 1,
                VCHRNMBR = voucher,
                VENDORID = GetCatalogFieldValue(values, codeValues, mappedFields.VendorFieldId,
                    "Vendor", "Id"),
                DistRef = mappedFields.DistRefFieldId == null
                    ? null
                    : values.TryGetValue(mappedFields.DistRefFieldId.Value, out var distRef)
                        ? distRef?.GetText()
                        : null
            };
            return distItem;
        }

        /// <summary>
        /// The item account comes from the GL Code column of the catalog value. The sign of the row
        /// total decides whether the amount lands in DEBITAMT or CRDTAMNT, and the other side is 0.
        /// </summary>
        private GP_PMDistribution_ItemsTaPMDistribution BuildPMDistribution(Dictionary<int, FormValue> values, Dictionary<string, FormValue> codeValues,
            string voucher,
            MappedFields mappedFields)
        {
            var distItem = BuildDistribution(values, codeValues, voucher, mappedFields);
            distItem.DISTTYPE = 6;
            distItem.ACTNUMST = GetCatalogFieldValue(values, codeValues, mappedFields.ItemAccountFieldId,
                "Item GL Code", "GL Code");
            var itemTotal = GetItemTotal(values, codeValues, mappedFields);
            distItem.DEBITAMT = itemTotal >= 0 ? itemTotal : 0;
            distItem.CRDTAMNT = itemTotal < 0 ? -itemTotal : 0;
            return distItem;
        }

        #region helpers
        /// <summary>
        /// An explicit item total takes precedence, even when it is 0. Only a missing total falls
        /// back to quantity (default 1) times price (default 0): price 12.5 with no quantity gives
        /// 12.5, and no values at all give 0.
        /// </summary>
        private static decimal GetItemTotal(Dictionary<int, FormValue> values, Dictionary<string, FormValue> codeValues,
            MappedFields mappedFields)
        {
            var itemTotal = GetDecimalFieldValue(values, codeValues,
                mappedFields.ItemTotalFieldId, "Item Total");
            if (itemTotal != null)
                return itemTotal.Value;
            var itemQty = GetDecimalFieldValue(values, codeValues, mappedFields.ItemQtyFieldId,
                "Item Qty", 1);
            var itemPrice = GetDecimalFieldValue(values, codeValues, mappedFields.ItemPriceFieldId,
                "Item Price", 0);
            return itemQty * itemPrice;
        }



        #endregion
        /// <summary>
        /// Mirrors BuildPMDistribution on the configured pay account, so each row's two lines
        /// balance: a total of 100 credits the pay account 100.
        /// </summary>
        private GP_PMDistribution_ItemsTaPMDistribution BuildPMPayDistribution(Dictionary<int, FormValue> values, Dictionary<string, FormValue> codeValues,
            string voucher,
            MappedFields mappedFields)
        {
            var distItem = BuildDistribution(values, codeValues, voucher, mappedFields);
            distItem.DISTTYPE = 2;
            distItem.ACTNUMST = _payAccountNumber;
            var itemTotal = GetItemTotal(values, codeValues, mappedFields);
            distItem.DEBITAMT = itemTotal < 0 ? -itemTotal : 0;
            distItem.CRDTAMNT = itemTotal >= 0 ? itemTotal : 0;
            return distItem;
        }

        /// <summary>
        /// A mapped id takes precedence; the field code is used only when the mapping is absent,
        /// not when the mapped value is empty.
        /// </summary>
        private static string GetStringFieldValue(Dictionary<int, FormValue> values, Dictionary<string, FormValue> codeValues,
                    int? fieldId, string fieldCode)
        {
            return fieldId.HasValue
                        ? values.StringFormValueById(fieldId.Value)
                        : codeValues.StringFormValueByCode(fieldCode);
        }

        /// <summary>
        /// Dates are returned as text in dateFormat.
        /// </summary>
        private static string GetDateFieldValue(Dictionary<int, FormValue> values, Dictionary<string, FormValue> codeValues,
            int? fieldId, string fieldCode)
        {
            return fieldId.HasValue
                        ? values.DateFormValueById(fieldId.Value, dateFormat)
                        : codeValues.DateFormValueByCode(fieldCode, dateFormat);
        }

        /// <summary>
        /// The column argument picks which catalog column is read, such as Id for vendors or GL
        /// Code for accounts.
        /// </summary>
        private static string GetCatalogFieldValue(Dictionary<int, FormValue> values, Dictionary<string, FormValue> codeValues,
            int? fieldId, string fieldCode, string column)
        {
            return fieldId.HasValue
                        ? values.CatalogFormValueById(fieldId.Value, column)
                        : codeValues.CatalogFormValueByCode(fieldCode, column);
        }

        /// <summary>
        /// Returns null when the value is missing, so callers can tell an absent value from zero.
        /// </summary>
        private static decimal? GetDecimalFieldValue(Dictionary<int, FormValue> values, Dictionary<string, FormValue> codeValues,
            int? fieldId, string fieldCode)
        {
            return fieldId.HasValue
                        ? values.DecimalFormValueById(fieldId.Value)
                        : codeValues.DecimalFormValueByCode(fieldCode);
        }

        /// <summary>
        /// Replaces a missing value with the given default, for amounts where absence should count
        /// as a number.
        /// </summary>
        private static decimal GetDecimalFieldValue(Dictionary<int, FormValue> values, Dictionary<string, FormValue> codeValues,
            int? fieldId, string fieldCode, decimal defaultValue)
        {
            var value = GetDecimalFieldValue(values, codeValues, fieldId, fieldCode);
            return value ?? defaultValue;
        }

        /// <summary>
        /// Holds the field ids resolved from settings once per task. A null property means that
        /// field is read by its fixed code instead.
        /// </summary>
        private class MappedFields
        {
            public int? InvoiceNumberFieldId { get; set; }
            public int? InvoiceDateFieldId { get; set; }
            public int? DueDateFieldId { get; set; }
            public int? PONumberFieldId { get; set; }
            public int? TaxFieldId { get; set; }
            public int? FreightFieldId { get; set; }
            public int? A1099FieldId { get; set; }
            public int? InvoiceTotalFieldId { get; set; }
            public int? InvoiceDescriptionFieldId { get; set; }
            public int? VendorFieldId { get; set; }
            public int? ItemAccountFieldId { get; set; }
            public int? ItemQtyFieldId { get; set; }
            public int? ItemPriceFieldId { get; set; }
            public int? ItemTotalFieldId { get; set; }
            public int? DistRefFieldId { get; set; }
        }
    }
        #endregion
}
