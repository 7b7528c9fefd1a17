/*
 * Posts a task's invoice to SAP and writes the outcome back to the task's form. ExportTaskAsync
 * builds an invoice from the header fields and one item per "Invoice Details" row, then posts it
 * through a wrapper from the injected factory. It stores the document number, the log file path
 * and the form field ids in instance fields. The success and failure handlers read those fields,
 * so they rely on ExportTaskAsync having run first for the same task. Both handlers turn the
 * stored ids into form value changes and always delete the local log file when they finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Interfaces;
using TalraVan;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Sync;
using Serilog;

namespace ZenleMex.ImportExport
{
    public class SAPExportProvider : ExportProvider
    {
        /// <summary>
        /// Every date sent to SAP is a plain eight-digit year-month-day string with no separators.
        /// </summary>
        private const string dateFormat = "yyyyMMdd";
        private readonly ISAPExporterFactory _exporterFactory;
        /// <summary>
        /// The four ids are looked up again for each task and stay null when the form lacks the
        /// field; a null id makes its change builder return an empty array.
        /// </summary>
        private int? _systemMessageFormFieldId = null;
        private int? _documentNumberFormFieldId = null;
        private int? _invoicePostedCheckmarkFieldId = null;
        private int? _invoicePostedDateFieldId = null;

        /// <summary>
        /// Holds the last posted document number between ExportTaskAsync and the success handler.
        /// </summary>
        private string ExportDocumentNumber = null;

        /// <summary>
        /// Path of the connector's request log for the current task; both handlers read it, and
        /// both delete the file afterwards.
        /// </summary>
        private string _logFilePath = null;

        public SAPExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ApiCommunicator api, SyncItemsContainerManager containerManager,
                                 IWorkerLogger logger, bool isRealTime, ISAPExporterFactory exporterFactory)
            : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            // Missing SAP settings abort the job before any task is processed.
            if (settings.SAPSettings == null) throw new JobAbortException(SyncText.ExportSAPSettingsNotSpecified);
            _exporterFactory = exporterFactory;

            // Approval after export is switched on only when a step field value is configured, and
            // this replaces whatever value the setting held before.
            Settings.ApproveAfterExport = Settings.StepFieldValue != null;
        }

        protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.ExportProcessTaskSAP, task.Id, Settings.SAPSettings.Server, Settings.SAPSettings.SystemId, Settings.SAPSettings.ClientId);
            // Reset so that a failure before posting cannot attach or delete the previous task's
            // log file.
            _logFilePath = null;

            var tablesDic = FormHelper.GetTableDic(Form);
            var values = FormHelper.GetFormValueCodes(tablesDic, Form, task, null, -1);
            // BuildSAPInvoice throws when the company code is empty, so such a task fails before
            // any connection to SAP is opened.
            var invoice = BuildSAPInvoice(values, task.Id);

            _systemMessageFormFieldId = Form.FirstOrDefault(m => m.Code == "System Message")?.LocalId;
            _documentNumberFormFieldId = Form.FirstOrDefault(m => m.Code == "Document Number")?.LocalId;
            _invoicePostedCheckmarkFieldId = FindFieldByCode(Form, "IsInvoiceExported")?.LocalId;
            _invoicePostedDateFieldId = FindFieldByCode(Form, "InvoiceExportDate")?.LocalId;
            foreach (var table in Form.Where(f => f.IsTable && f.Code == "Invoice Details"))
            {
                var formItems = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);
                if (formItems?.Rows != null)
                {
                    foreach (var row in formItems.Rows)
                    {
                        var rowValues = FormHelper.GetFormValueCodes(tablesDic, Form, task, table.LocalId, row.Id);
                        // A row with no cost center and no WBS element receives the cost center id
                        // from the settings as a default.
                        var item = BuildSAPInvoiceItem(rowValues, Settings.SAPSettings.CostCenterId);
                        // Rows that BuildSAPInvoiceItem finds empty come back as null and are left
                        // out of the invoice.
                        if (item != null) invoice.Items.Add(item);
                    }
                }
            }

            using (var exportProvider = _exporterFactory.CreateSAPProvider(Settings.SAPSettings))
            {
                var result = exportProvider.PostInvoice(invoice, Settings.SAPSettings.RequestLogging);
                // Stored before the result is checked, so the failure handler can attach the log
                // even when posting fails.
                _logFilePath = result.LogFilePath;
                if (result.NoFundsAvailable)
                {
                    // A lack of funds is treated as a rejection instead of a plain error; the
                    // errors are joined one per line, or the message is empty if there are none.
                    throw new RejectOnStepException(string.Join(Environment.NewLine, result.Errors ?? Enumerable.Empty<string>()), 6);
                }
                if (result.ErrorMessage != null) throw new Exception(result.ErrorMessage);
                // Union drops duplicates while keeping order. For example, Messages ["A"] and
                // Errors ["A","B"] give the text "A", newline, "B".
                if (result.Errors?.Length > 0) throw new Exception(string.Join(Environment.NewLine, (result.Messages ?? new string[0]).Union(result.Errors)));
                // Only set when SAP returned messages; otherwise SuccessExportMessage keeps
                // whatever value it already had.
                if (result.Messages?.Length > 0) SuccessExportMessage = string.Join(Environment.NewLine, result.Messages);
                ExportDocumentNumber = result.DocumentNumber;
            }

            return Task.FromResult(true);
        }

        protected override async Task<bool> ProcessTaskAfterSuccessExportAsync(int taskId)
        {
            var changes = new List<FormFieldValue>();
            changes.AddRange(BuildSystemMessageChanges(SuccessExportMessage));
            changes.AddRange(BuildDocumentNumberChanges(ExportDocumentNumber));
            changes.AddRange(BuildInvoicePostedChanges(true));
            // When no change remains, null is passed below instead of an empty array.
            var requestChanges = changes.Where(m => m != null).ToArray();

            // A failed upload only logs and returns null, so the task still completes without the
            // attachment.
            var attachmentGuids = await UploadLogFileAsync();
            try
            {
                return await ProcessTaskAfterSuccessExportAsync(taskId, Settings.CloseAfterExport, Settings.ApproveAfterExport, SuccessExportMessage,
                                                               requestChanges.Any() ? requestChanges : null, false, attachmentGuids);
            }
            finally
            {
                // Runs even if the base call throws, so the local log file is removed on every
                // outcome.
                ApiHelpers.DeleteFiles(string.IsNullOrEmpty(_logFilePath) ? null : new[] { _logFilePath });
            }
        }

        protected override async Task<bool> ProcessTaskAfterFailureExportAsync(TaskWithNotes task, string message, int? rejectOnStep = null)
        {
            var changes = new List<FormFieldValue>();
            changes.AddRange(BuildSystemMessageChanges(message));
            changes.AddRange(BuildInvoicePostedChanges(false));
            var requestChanges = changes.Where(m => m != null).ToArray();

            // On failure the log path goes to the base handler directly instead of being uploaded
            // here first.
            var logFilePaths = string.IsNullOrEmpty(_logFilePath) ? null : new[] { _logFilePath };
            try
            {
                return await ProcessTaskAfterFailureExportAsync(task.Id, message, requestChanges, rejectOnStep, logFilePaths);
            }
            finally
            {
                ApiHelpers.DeleteFiles(logFilePaths);
            }
        }

        private async Task<string[]> UploadLogFileAsync()
        {
            if (!string.IsNullOrEmpty(_logFilePath))
            {
                try
                {
                    return await ApiHelpers.UploadFilesWithRetryAsync(Api, new[] { _logFilePath });
                }
                catch (Exception ex)
                {
                    // The path, the full message and the stack trace are all written, because the
                    // exception is swallowed here.
                    Logger.Log(string.Format(SyncText.ImportUploadFileError, _logFilePath, ex.GetFullMessage(), ex.StackTrace));
                }
            }
            return null;
        }

        /// <summary>
        /// Empty text is written when the message is null, which clears any message left by an
        /// earlier export.
        /// </summary>
        private FormFieldValue[] BuildSystemMessageChanges(string message)
        {
            return _systemMessageFormFieldId != null
                ? new[]
                  {
                      new FormFieldValue
                      {
                          FieldId = _systemMessageFormFieldId.Value,
                          Text = message ?? string.Empty
                      }
                  }
                : new FormFieldValue[0];
        }

        private FormFieldValue[] BuildDocumentNumberChanges(string documentNumber)
        {
            return _documentNumberFormFieldId != null
                ? new[]
                  {
                      new FormFieldValue
                      {
                          FieldId = _documentNumberFormFieldId.Value,
                          Text = documentNumber ?? string.Empty
                      }
                  }
                : new FormFieldValue[0];
        }

        /// <summary>
        /// A true value ticks the checkmark and stamps the local current date. A false value clears
        /// both fields, so a failed retry undoes an earlier posted state.
        /// </summary>
        private FormFieldValue[] BuildInvoicePostedChanges(bool isPosted)
        {
            var changes = new List<FormFieldValue>();
            if (_invoicePostedCheckmarkFieldId != null)
            {
                changes.Add(new FormFieldValue
                {
                    FieldId = _invoicePostedCheckmarkFieldId.Value,
                    CheckMark = isPosted.ToCheckmark()
                });
            }
            if (_invoicePostedDateFieldId != null)
            {
                changes.Add(new FormFieldValue
                {
                    FieldId = _invoicePostedDateFieldId.Value,
                    Date = isPosted ? Util.PrepareDateForApi(DateTime.Now.Date) : (DateTime?)null
                });
            }

            return changes.ToArray();
        }

        /// <summary>
        /// Posting date defaults to today when empty, and currency defaults to USD when it is empty
        /// or null. A bank type starting with "--" is treated as no value. SAP duplicate checking
        /// is on only when the checkmark is explicitly true, and null counts as off.
        /// </summary>
        private SAPInvoice BuildSAPInvoice(Dictionary<string, FormValue> values, int taskId)
        {
            var invoice = new SAPInvoice
            {
                PostingDate = values.DateFormValueByCode("PostingDate", dateFormat) ?? DateTime.Now.ToString(dateFormat),
                CompanyCode = values.CatalogFormValueByCode("Company code", "Code") ?? throw new ArgumentException("Field 'Company code' must have value."),
                CreateDate = values.DateFormValueByCode("Create Date", dateFormat),
                VendorId = values.CatalogFormValueByCode("Vendor", "Id"),
                InvoiceNumber = values.StringFormValueByCode("Invoice Number"),
                InvoiceDate = values.DateFormValueByCode("Invoice Date", dateFormat),
                DueDate = values.DateFormValueByCode("Due Date", dateFormat),
                PONumber = values.StringFormValueByCode("PO Number"),
                Total = values.DecimalFormValueByCodeOrDefault("Invoice Total"),
                Currency = values.StringFormValueByCode("Currency") is string currency && !string.IsNullOrEmpty(currency) ? currency : "USD",

                TaxCode = values.StringFormValueByCode("Tax Code"),
                Tax = values.DecimalFormValueByCodeOrDefault("Tax"),
                Freight = values.DecimalFormValueByCodeOrDefault("Freight"),

                VendorBankType = values.CatalogFormValueByCode("VendorBankCode", "BankType") is string vendorBankType ? (vendorBankType.StartsWith("--") ? null : vendorBankType) : null,

                TaxJurisdiction = values.CatalogFormValueByCode("TaxJur", 0),

                Description = values.StringFormValueByCode("Invoice Description"),
                RefTaskId = taskId,
                AccountPayableLineText = values.StringFormValueByCode("Account Payable Text"),
                VendorTerms = values.CatalogFormValueByCode("VendorTerms", 0),
                PaymentTerms = values.CatalogFormValueByCode("PaymentTerms", 0),
                IsSAPDuplicationCheckEnabled = values.CheckmarkFormValueByCode("RunSAPDeduplication") == true
            };

            return invoice;
        }

        /// <summary>
        /// The default cost center applies only when both the cost center and the WBS element are
        /// empty. A row that has only a WBS element keeps an empty cost center.
        /// </summary>
        private SAPInvoiceItem BuildSAPInvoiceItem(Dictionary<string, FormValue> values, string costCenterId)
        {
            var invoiceItem = new SAPInvoiceItem
            {
                ItemNo = values.StringFormValueByCode("Item No"),
                GLAccountId = values.CatalogFormValueByCode("Item GL Code", "GL Code"),
                Total = values.DecimalFormValueByCodeOrDefault("Item Total"),
                Amount = values.DecimalFormValueByCodeOrDefault("Item Price"),
                Qty = values.DecimalFormValueByCodeOrDefault("Item Qty"),
                Description = values.StringFormValueByCode("Item Description"),
                WBSElementId = values.CatalogFormValueByCode("Item WBS Element", "Id"),
                GRDocNo = values.StringFormValueByCode("Item GR No"),
                CostCenterId = values.CatalogFormValueByCode("Item Cost Center", "Id"),
                OrderId = values.StringFormValueByCode("Item Order Id"),
                WorkOrderId = values.StringFormValueByCode("Item WorkOrder Id"),
                ProfitCenterId = values.StringFormValueByCode("Item Profit Center")
            };
            // Items that IsEmpty reports as empty are dropped before the default cost center is
            // applied, so blank rows do not become lines carrying only that default.
            if (invoiceItem.IsEmpty()) return null;
            if (string.IsNullOrEmpty(invoiceItem.CostCenterId) && string.IsNullOrEmpty(invoiceItem.WBSElementId)) invoiceItem.CostCenterId = costCenterId;
            return invoiceItem;
        }
    }
}
