/*
 * Builds an invoice or credit memo from a task's form data and queues it for export to QuickBooks
 * through a service callback. ExportTaskAsync gathers the settings, resolves the company file and
 * builds the memo template. It then asks CreateInvoice to map header fields and table rows into a
 * QBInvoiceAdd. CreateInvoice routes each mapped value through FillInvoiceField or
 * FillInvoiceItemField and appends optional mark-up and fee lines. The sign of the total decides
 * between invoice and credit memo. Container.PendingTasks holds the task as pending while it is
 * queued and releases it again if the queuing call throws.
 */
using Connector.Interfaces;
using ZenleMex.Api;
using ZenleMex.Sync;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using System;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace ZenleMex.ImportExport
{
    /// <summary>
    /// Export provider for invoices. All form-to-invoice mapping lives here, and the base class
    /// supplies Form, Settings, Container, Logger and the exporter factory.
    /// </summary>
    public class QBInvoiceExportProvider : QBExportProvider
    {
        /// <summary>
        /// Fixed at construction. When set, the chosen export type becomes the "AndCheckDuplicate"
        /// variant of invoice or credit memo instead of the plain add.
        /// </summary>
        private bool _isCheckingDuplicateOnly;

        /// <summary>
        /// Passes everything except the duplicate-check flag straight to the base provider. The
        /// flag defaults to false, which gives plain add exports.
        /// </summary>
        public QBInvoiceExportProvider(
            int formId
            , IReadOnlyCollection<FieldMetaData> form
            , ExportSettings settings
            , ApiCommunicator api
            , SyncItemsContainerManager containerManager
            , IWorkerLogger logger
            , bool isRealTime
            , IQBExporterFactory exporterFactory
            , bool isCheckingDuplicateOnly = false)
            : base(formId, form, settings, api, containerManager, logger
                  , isRealTime, exporterFactory)
        {
            _isCheckingDuplicateOnly = isCheckingDuplicateOnly;
        }

        /// <summary>
        /// Builds the export request for one task and hands it to the exporter callback. Every path
        /// that returns gives false, including the successful queuing path, so the result never
        /// signals completion. Exceptions other than an aborted channel, and the customer-required
        /// check, surface to the caller.
        /// </summary>
        protected override async Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.ExportProcessTask, task.Id);

            // The table dictionary is built once. It feeds both the value codes here and
            // CreateInvoice as its parentDic, so header and row lookups resolve fields the same
            // way.
            var tableDic = FormHelper.GetTableDic(Form);
            var formValues = FormHelper.GetFormValueCodes(tableDic, Form, task);

            // Result field ids are found by exact field Code. A form without a field of that code
            // leaves the id null, and the matching result is not written back.
            var exportRequest = new QBExportRequest
            {
                ResultARInvoiceNumberFieldId = Form
                    .FirstOrDefault(f => f.Code == "AR Invoice Number")?.LocalId,
                ResultGnCMemoFieldId = Form
                    .FirstOrDefault(f => f.Code == "GnC Memo")?.LocalId,
                ResultARInvoiceTxnDateFieldId = Form
                    .FirstOrDefault(f => f.Code == "AR Invoice Date")?.LocalId,
                ResultARInvoiceDueDateFieldId = Form
                    .FirstOrDefault(f => f.Code == "AR Invoice Due Date")?.LocalId,
                ResultARInvoiceTermsFieldId = Form
                    .FirstOrDefault(f => f.Code == "AR Invoice Term")?.LocalId,
                TaskId = task.Id,
                FormId = FormId,
                FormName = Settings.Name,
                SyncId = Settings.Id,
                CloseAfterExport = Settings.CloseAfterExport,
                ApproveAfterExport = Settings.ApproveAfterExport,
                StepFieldValue = Settings.StepFieldValue,
                ErrorApprovalPerson = Settings.ErrorApprovalPerson,
                ReturnStepOnError = Settings.ReturnStepOnError,
                SkipOtherStepsRerequest = Settings.SkipOtherStepsRerequest
            };

            // With a data source configured, both the file name and the company name come from
            // that source. Otherwise only the file name is taken from the form values, and
            // CompanyName stays unset.
            if (Settings.QBDataSourceId != null)
            {
                QBHelper.GetCompanyFileNameForFormWithDataSource(Form, task, Settings.QBDataSourceId,
                    Settings.QBDataSourceFieldId, Container,
                    out string fileName, out string companyName);

                exportRequest.FileName = fileName;
                exportRequest.CompanyName = companyName;
            }
            else
            {
                exportRequest.FileName = QBHelper.GetCompanyFileNameFromForm(formValues, Settings);

                // Logs only when the form chose a company file other than the default
                // Settings.Database.
                if (exportRequest.FileName != Settings.Database)
                    Logger.Log($"Export task #{exportRequest.TaskId} using '{exportRequest.FileName}'" +
                        " company file.");
            }

            // The memo template is built only when a GnC Memo result field exists. "{0}" stays as
            // a placeholder for later formatting, followed by the customer (if the catalog lookup
            // returns one) and a link to the task. For example, customer "Acme" on task 42 yields
            // "{0} – Acme – " plus the task link.
            if (exportRequest.ResultGnCMemoFieldId != null)
            {
                var memoTaskTemplate = "{0}";
                var customer = formValues.CatalogFormValueByCode("Customer", 2);
                if (customer != null) memoTaskTemplate += " – " + customer;
                memoTaskTemplate += $" – https://pyrus.com/t#id{task.Id}";
                exportRequest.ResultGnCMemoTemplate = memoTaskTemplate;
            }

            // A missing QBBuildMemoType setting falls back to memo type 1.
            var memoType = (QBBuildMemoType)(Settings.QBBuildMemoType ?? 1);

            var invoice = CreateInvoice(Form, task, tableDic, Settings.QBMapping
                , await GetMemo(memoType, tableDic, Form, task));

            // A customer is required by id or by name. Either one alone is enough, and a null
            // invoice also fails here.
            if (string.IsNullOrEmpty(invoice?.CustomerId)
                && string.IsNullOrEmpty(invoice?.CustomerName))
                throw new DetailsException(SyncText.QBCannotCreateInvoice, SyncText.QBInvoiceCustomerRequired);

            // An explicit TotalAmount decides the sign when present. Otherwise each line uses
            // Amount, or Rate×Quantity when Amount is null. Lines with neither count as nothing,
            // and all-null lines sum to 0. Example: one line with Rate 5 and Quantity -2 and no
            // Amount gives -10, so the task becomes a credit memo.
            var isDebit = invoice.TotalAmount.HasValue
                ? invoice.TotalAmount.Value < 0
                : (invoice.Items?.Sum(m => m.Amount
                    ?? ((m.Rate.HasValue && m.Quantity.HasValue)
                        ? m.Rate.Value * m.Quantity.Value : (decimal?)null))
                    ?? 0M) < 0;
            
            // A negative total is exported as a credit memo rather than an invoice.
            if (isDebit)
            {
                invoice.Items = invoice.Items ?? new List<QBInvoiceAddItem>();
                // On credit memos the tax line is added only for a non-zero tax, and as its
                // absolute value. A tax of -3.50 becomes a 3.50 line, because the credit memo
                // itself carries the sign.
                if (invoice.AVATaxAmount != null && invoice.AVATaxAmount != 0)
                {
                    invoice.Items.Add(new QBInvoiceAddItem
                    {
                        ItemName = "Total AvaTax",
                        Description = "Total sales tax calculated by AvaTax",
                        Amount = Math.Abs(invoice.AVATaxAmount.Value)
                    });
                }

                exportRequest.ExportType = _isCheckingDuplicateOnly
                    ? QBExportType.AddCreditMemoAndCheckDuplicate
                    : QBExportType.AddCreditMemo;
                exportRequest.Invoice = invoice;
                exportRequest.IsCheckDuplicate = true;

            }
            else
            {
                // Items may be null after CreateInvoice, so a list is ensured before the tax line
                // is appended.
                invoice.Items = invoice.Items ?? new List<QBInvoiceAddItem>();

                // On invoices any non-null tax, including zero, is added with its sign unchanged.
                if (invoice.AVATaxAmount != null)
                    invoice.Items.Add(new QBInvoiceAddItem
                    {
                        ItemName = "Total AvaTax",
                        Description = "Total sales tax calculated by AvaTax",
                        Amount = invoice.AVATaxAmount
                    });

                exportRequest.ExportType = _isCheckingDuplicateOnly
                    ? QBExportType.AddInvoiceAndCheckDuplicate
                    : QBExportType.AddInvoice;
                exportRequest.Invoice = invoice;
                exportRequest.IsCheckDuplicate = true;
            }

            // The duplicate search window is unbounded (null) when IsUniqueCheck is set. Otherwise
            // it starts CheckDuplicateInterval before the current local time.
            if (exportRequest.IsCheckDuplicate)
            {
                exportRequest.CheckDuplicateSinceModifiedDate = Settings.IsUniqueCheck
                    ? (DateTime?)null
                    : DateTime.Now.Add(-CheckDuplicateInterval);
            }

            // A null callback means nothing is queued, and the method still returns false.
            var exporterCallback = _exporterFactory.GetServiceClientCallback();

            // AddIfNotPending gates the call, so a task already pending for this form is not
            // queued a second time.
            if (exporterCallback != null && Container.PendingTasks
                .AddIfNotPending(FormId, task.Id))
            {
                try
                {
                    exporterCallback.DoQuickBooksExport(exportRequest);
                }
                catch (Exception ex)
                {
                    // The pending mark is dropped on any failure so the task can be picked up
                    // again on a later pass.
                    Container.PendingTasks.Remove(FormId, task.Id);

                    // An aborted channel is not rethrown. The cached callback is cleared so the
                    // factory can supply a fresh one, and the task is simply not exported this
                    // time.
                    if (ex is CommunicationObjectAbortedException)
                    {
                        _exporterFactory.ClearServiceClientCallback();
                        return false;
                    }

                    throw;
                }

                Logger.Log($"Task {task.Id} queued for invoice export to QuickBooks.");
            }

            return false;
        }

        /// <summary>
        /// Maps the task into a QBInvoiceAdd. Mappings whose Table is empty fill the header.
        /// Mappings whose Table is "Item" fill one line per table row. Optional mark-up and fee
        /// lines are then appended. A mapping with FieldId 0 and a ConstantValue is expanded as a
        /// template and treated as a title field.
        /// </summary>
        private QBInvoiceAdd CreateInvoice(
            IReadOnlyCollection<FieldMetaData> form
            , TaskWithNotes task
            , Dictionary<int, FieldMetaData> parentDic
            , ExternalSourceMapping[] mapping
            , string memo)
        {
            // One timestamp is taken up front so every constant template in this invoice, header
            // and rows alike, expands with the same date.
            var date = DateTime.Now;

            var values = FormHelper.GetFormValues(parentDic, task);

            // заполняем инвойс
            var invoice = new QBInvoiceAdd { Memo = memo };
            // A mapping is used only if its field exists on the form and has a value, or if it is
            // a FieldId-0 constant. Any other mapping is skipped silently.
            foreach (var map in mapping.Where(m => m.Table == ""))
            {
                var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);

                if (field != null && values.ContainsKey(map.FieldId))
                {
                    FillInvoiceField(invoice, map.TableField, field.FieldType, values[map.FieldId]);
                }
                else if (map.FieldId == 0 && map.ConstantValue != null)
                {
                    var formValue = TokenStringBuilder
                        .BuildStringForTemplate(map.ConstantValue, task, date);

                    FillInvoiceField(invoice, map.TableField, FieldTypeId.Title,
                        new FormValue {
                            Field = new FormField { Type = FormFieldType.Title },
                            Text = formValue
                        }
                    );
                }
            }

            // Collects the LocalIds that parentDic gives for each item-mapped field. Only form
            // tables in this set are turned into invoice lines, and fields missing from parentDic
            // are dropped.
            var mapInvoiceTable = mapping.Where(m => m.Table == "Item")
                .Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : default(int?))
                .Where(m => m.HasValue)
                .ToHashSet();

            var splitMarkupField = ExportProvider.FindFieldByCode(form, "split_markup");
            var markupField = ExportProvider.FindFieldByCode(form, "markup");
            var amountWithMarkupField = ExportProvider.FindFieldByCode(form, "ap_price");
            // When no "ap_amount" field exists, the amount falls back to a field coded "Item
            // Total", matched case-insensitively.
            var amountField = ExportProvider.FindFieldByCode(form, "ap_amount") 
                ?? form?.FirstOrDefault(x => x?.Code?.Equals("Item Total", StringComparison.InvariantCultureIgnoreCase) == true);

            // Splitting the mark-up needs the checkbox plus both amount fields. If any of the
            // three fields is absent the feature stays off, whatever the checkbox says.
            var enableSplitMarkup =
                splitMarkupField != null
                && amountWithMarkupField != null
                && amountField != null
                && FormHelper.IsBoxChecked(
                    task.Form.FirstOrDefault(x => x.Field?.Id == splitMarkupField.LocalId));

            decimal markupTotal = 0m;
            QBInvoiceAddItem newLineForMarkup = null;

            // заполняем строки
            foreach (var table in form.Where(f => f.IsTable && mapInvoiceTable.Contains(f.LocalId)))
            {
                // A table field with no rows in the task produces no lines.
                var formTable = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);
                if (formTable?.Rows == null) continue;

                foreach (var row in formTable.Rows)
                {
                    var invoiceItem = new QBInvoiceAddItem();
                    // Row values are read per row id, so each item mapping resolves against its
                    // own row.
                    var rowValues = FormHelper.GetFormValues(parentDic, task, table.LocalId, row.Id);

                    foreach (var map in mapping.Where(m => m.Table == "Item"))
                    {
                        var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);

                        if (field != null && rowValues.ContainsKey(map.FieldId))
                        {
                            FillInvoiceItemField(invoiceItem, map.TableField,
                                field.FieldType, rowValues[map.FieldId]);
                        }
                        else if (map.FieldId == 0 && map.ConstantValue != null)
                        {
                            var formValue = TokenStringBuilder
                                .BuildStringForTemplate(map.ConstantValue, task, date, row.Id);

                            FillInvoiceItemField(invoiceItem, map.TableField,
                                FieldTypeId.Title, new FormValue
                            {
                                Field = new FormField { Type = FormFieldType.Title },
                                Text = formValue
                            });
                        }
                    }

                    // A row without a value in the markup field is left as mapped, even when
                    // splitting is enabled.
                    var markupValues = markupField != null && rowValues.ContainsKey(markupField.LocalId)
                        ? rowValues[markupField.LocalId] : null;

                    if (enableSplitMarkup
                        && markupValues != null)
                    {
                        var amountWithMarkup = amountWithMarkupField != null
                            && rowValues.ContainsKey(amountWithMarkupField.LocalId)
                                ? rowValues[amountWithMarkupField.LocalId]?.Decimal
                                    ?? 0M
                                : 0M;

                        var amount = amountField != null
                            && rowValues.ContainsKey(amountField.LocalId)
                                ? rowValues[amountField.LocalId]?.Decimal
                                    ?? 0M
                                : 0M;

                        // Example: a mapped Amount of 110 with ap_amount 100 gives diff 10. The
                        // line's Amount becomes 100, its Rate becomes the ap_price value, and 10
                        // is added to markupTotal. Rows whose ap_amount is 0 or missing keep their
                        // mapped values.
                        if (amount > 0M)
                        {
                            var diff = invoiceItem.Amount.GetValueOrDefault() - amount;

                            // The mark-up line is cloned from the first split row before that
                            // row's Amount is overwritten. Later rows only add to the total.
                            if (newLineForMarkup == null)
                                newLineForMarkup = QBInvoiceAddItem.CreateFrom(invoiceItem);

                            invoiceItem.Amount = amount;
                            invoiceItem.Rate = amountWithMarkup;
                            markupTotal += diff;
                        }
                    }

                    // Empty lines and lines with zero or no quantity are left out.
                    // AddAdditionalFeeLines still runs for that row, so its fee can appear without
                    // the item.
                    if (!invoiceItem.IsEmpty() && !invoiceItem.IsQTYZeroOrEmpty())
                        invoice.Items.Add(invoiceItem);

                    AddAdditionalFeeLines(form, invoice, invoiceItem, rowValues);
                }
            }

            // The combined mark-up line is appended after all rows, and only when the summed
            // difference is positive. Its unit of measure is cleared so it posts as a plain
            // amount.
            if (enableSplitMarkup && markupTotal > 0M && newLineForMarkup != null)
            {
                newLineForMarkup.Description = "Mark-Up Total";
                newLineForMarkup.UnitOfMeasure = null;
                newLineForMarkup.Amount = markupTotal;
                invoice.Items.Add(newLineForMarkup);
            }

            return invoice;
        }

        /// <summary>
        /// Appends one fee line per row when the form has both "fee_type" and "fee_amount" fields
        /// and the row's fee amount is above zero. The line is cloned from the row's item and then
        /// stripped of rate, quantity and unit so only the fee amount remains.
        /// </summary>
        private static void AddAdditionalFeeLines(IReadOnlyCollection<FieldMetaData> form,
            QBInvoiceAdd invoice, QBInvoiceAddItem invoiceItem, Dictionary<int, FormValue> rowValues)
        {
            var feeType = ExportProvider.FindFieldByCode(form, "fee_type");
            var feeAmount = ExportProvider.FindFieldByCode(form, "fee_amount");

            if (feeType != null && feeAmount != null)
            {
                var feeTypeValue = rowValues.ContainsKey(feeType.LocalId)
                    ? rowValues[feeType.LocalId] : null;

                var feeAmountValue = rowValues.ContainsKey(feeAmount.LocalId)
                    ? rowValues[feeAmount.LocalId] : null;

                if (feeAmountValue != null && feeAmountValue.Decimal > 0)
                {
                    var newInvoiceItem = QBInvoiceAddItem.CreateFrom(invoiceItem);
                    newInvoiceItem.ItemName = "Lumber Assessment - CA";
                    // The description is the lumber text when any catalog value of the fee type
                    // contains "lumber", compared after lower-casing. Any other fee type, or none,
                    // gives "Additional fee".
                    newInvoiceItem.Description = feeTypeValue?.CatalogItemValues?
                        .Any(x => x?.ToLowerInvariant().Contains("lumber") ?? false) == true
                            ? "1% CA Lumber Assessment"
                            : "Additional fee";

                    newInvoiceItem.Amount = feeAmountValue.Decimal;
                    newInvoiceItem.UnitOfMeasure = null;
                    newInvoiceItem.Rate = null;
                    newInvoiceItem.Quantity = null;
                    invoice.Items.Add(newInvoiceItem);
                }
            }
        }

        /// <summary>
        /// Writes one mapped form value into the header property named by the mapping's TableField.
        /// A null value leaves the property untouched, and names with no matching case are ignored.
        /// </summary>
        private void FillInvoiceField(QBInvoiceAdd invoice, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;

            switch (name)
            {
                case "CustomerRef":
                    // Catalog values supply both the id, with its company suffix stripped, and the
                    // name. Plain text supplies only the name, so any id set earlier is kept.
                    if (fieldType == FieldTypeId.Catalog)
                    {
                        invoice.CustomerId = QBCatalogKey.StripCompanySuffix(
                            value.GetCatalogColumnValue(0, "Id"));
                        invoice.CustomerName = value.GetCatalogColumnValue(1,
                            "Full name", "Name");
                    }
                    else
                        invoice.CustomerName = value.GetText();
                    break;
                // This mapping fills the APAccountId and APAccountName properties.
                case "ARAccountRef":
                    if (fieldType == FieldTypeId.Catalog)
                    {
                        invoice.APAccountId = QBCatalogKey.StripCompanySuffix(
                            value.GetCatalogColumnValue(0, "Id"));
                        invoice.APAccountName = value.GetCatalogColumnValue(1,
                            "Full name", "Name");
                    }
                    else
                        invoice.APAccountName = value.GetText();
                    break;
                case "TxnDate":
                    invoice.TxnDate = value.GetObject().ConvertToDate();
                    break;
                case "RefNumber":
                    invoice.RefNumber = value.GetText();
                    break;
                case "PONumber":
                    invoice.PONumber = value.GetText();
                    break;
                case "Terms":
                    invoice.Terms = FormHelper.GetCatalogColumnOrTextValue(fieldType, value,
                        0, "Full name", "Name");
                    break;
                case "DueDate":
                    invoice.DueDate = value.GetObject().ConvertToDate();
                    break;
                case "Memo":
                    invoice.Memo = value.GetText();
                    break;
                case "SalesRep":
                    invoice.SalesRep = FormHelper.GetCatalogColumnOrTextValue(fieldType, value,
                        0, "Initial");
                    break;
                case "SalesTax":
                    // A text value clears SalesTaxID so the text name is not paired with an id
                    // from an earlier catalog mapping.
                    if (fieldType == FieldTypeId.Catalog)
                    {
                        invoice.SalesTaxID = QBCatalogKey.StripCompanySuffix(
                            value.GetCatalogColumnValue(0, "Id"));
                        invoice.SalesTaxName =
                            value.GetCatalogColumnValue(0, "Full name", "Name");
                    }
                    else
                    {
                        invoice.SalesTaxID = null;
                        invoice.SalesTaxName = value.GetText();
                    }
                    break;
                case "CustomerMsg":
                    invoice.CustomerMsg = FormHelper.GetCatalogColumnOrTextValue(fieldType, value,
                        0, "Full name", "Name");
                    break;
                case "Other":
                    invoice.Other = value.GetText();
                    break;
                case "FOB":
                    invoice.FOB = value.GetText();
                    break;
                // Both spellings map to the same tax amount, which ExportTaskAsync later turns
                // into a "Total AvaTax" line.
                case "AVA Tax":
                case "AVATax":
                    invoice.AVATaxAmount = value.GetObject(2).ConvertToDecimal();
                    break;
                // A mapped TotalAmount decides invoice versus credit memo in ExportTaskAsync,
                // overriding the line sum.
                case "TotalAmount":
                    invoice.TotalAmount = value.GetObject(2).ConvertToDecimal();
                    break;
            }
        }

        /// <summary>
        /// Line-level counterpart of FillInvoiceField for one table row. It follows the same rules:
        /// a null value leaves the line unchanged, and unknown names are ignored.
        /// </summary>
        private void FillInvoiceItemField(QBInvoiceAddItem invoiceItem, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;

            switch (name)
            {
                // As with CustomerRef, a catalog value sets the stripped id and the name, while
                // text sets only the name.
                case "ItemRef":
                    if (fieldType == FieldTypeId.Catalog)
                    {
                        invoiceItem.ItemId = QBCatalogKey.StripCompanySuffix(value.GetCatalogColumnValue(0, "Id"));
                        invoiceItem.ItemName = value.GetCatalogColumnValue(1,
                            "Full name", "Name");
                    }
                    else
                        invoiceItem.ItemName = value.GetText();
                    break;
                case "Desc":
                    invoiceItem.Description = value.GetText();
                    break;
                case "Quantity":
                    invoiceItem.Quantity = value.GetObject(5).ConvertToDecimal();
                    break;
                case "Rate":
                    invoiceItem.Rate = value.GetObject(5).ConvertToDecimal();
                    break;
                // A mapped Amount takes precedence over Rate×Quantity when ExportTaskAsync decides
                // the sign. Split mark-up subtracts ap_amount from this value.
                case "Amount":
                    invoiceItem.Amount = value.GetObject(2).ConvertToDecimal();
                    break;
                case "ServiceDate":
                    invoiceItem.ServiceDate = value.GetObject().ConvertToDate();
                    break;
                case "SalesTaxCode":
                    invoiceItem.SalesTaxCode = FormHelper.GetCatalogColumnOrTextValue(fieldType, value,
                        0, "Full name", "Name");
                    break;
                case "UnitOfMeasure":
                    invoiceItem.UnitOfMeasure = FormHelper.GetCatalogColumnOrTextValue(fieldType, value,
                        0, "Full name", "Name");
                    break;
                case "Class.FullName":
                    invoiceItem.ClassName = FormHelper.GetCatalogColumnOrTextValue(fieldType, value,
                        0, "Full name", "Name");
                    break;
                case "Other1":
                    invoiceItem.Other1 = FormHelper.GetCatalogColumnOrTextValue(fieldType, value,
                        0, "Full name", "Name");
                    break;
                case "Other2":
                    invoiceItem.Other2 = FormHelper.GetCatalogColumnOrTextValue(fieldType, value,
                        0, "Full name", "Name");
                    break;
            }
        }
    }
}
