/*
 * Turns one task's form values into a single-voucher invoice batch and posts it to a remote
 * accounting API. ExportTaskAsync gets a field lookup from FormHelper and passes it to
 * CreateInvoice, which runs the configured mapping over header fields and table rows to build a
 * GO_Invoice. BuildInvoiceBatch then reshapes that invoice into the nested batch, voucher, invoice
 * and distribution objects that the client sends. FillInvoiceField and FillInvoiceItemField route
 * each value to a property by the mapping's target name, and mapping entries with FieldId 0 supply
 * fixed text instead of a form value. A failed send is logged with the serialized batch and
 * rethrown as DetailsException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using ZenleMex.Api;
using ZenleMex.Sync;
using TaskWithNotes = TalraVan.Models.LorlerexApi.TaskWithNotes;
using SyncText = TalraVan.Resources.SyncText;

namespace ZenleMex.ImportExport
{
    public class DorraRioInvoiceExportProvider : ExportProvider
    {
        public DorraRioInvoiceExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form,
            ExportSettings settings, ApiCommunicator api, SyncItemsContainerManager containerManager,
            IWorkerLogger logger, bool isRealTime)
            : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            // ApproveAfterExport becomes true when StepFieldValue is non-null and false otherwise,
            // replacing whatever value the incoming settings carried.
            Settings.ApproveAfterExport = Settings.StepFieldValue != null;
        }

        /// <summary>
        /// Returns true after a successful send and never returns false; a failure comes back as an
        /// exception instead. Building the invoice and the batch happens outside the try block, so
        /// exceptions from those steps propagate unwrapped and unlogged here.
        /// </summary>
        protected override async Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.ExportProcessTask, task.Id);
            // The same dictionary serves two jobs in CreateInvoice: looking up form values, and
            // working out which table fields the Item mappings point at.
            var parentDic = FormHelper.GetTableDic(Form);
            var invoice = CreateInvoice(Form, task, parentDic, Settings.GOMapping);
            // A new client is created for every exported task from the server URL, API key and
            // client id in the settings.
            var client = new DorraRioApiClient(Settings.GOSettings.ServerUrl, Settings.GOSettings.APIKey,
                Settings.GOSettings.ClientID);
            // The task id is passed in so that it becomes the voucher's externalNumber.
            var invoiceBatch = BuildInvoiceBatch(invoice, task.Id);
            // The whole batch is logged before sending, so the payload is on record even if the
            // call never returns.
            Logger.Log($"DorraRio invoice export for task {task.Id}: {JsonConvert.SerializeObject(invoiceBatch)}");
            try
            {
                // The result is not inspected; reaching the next line without an exception is what
                // counts as success.
                var invoiceResult = await client.SaveInvoiceBatchAsync(invoiceBatch);

                SuccessExportMessage = "Invoice is successfully exported.";
            }
            catch (Exception ex)
            {
                await Logger.LogErrorAsync(
                    $"Failed to export invoice for task {task.Id}:{ex.Message}\r\nInvoice: {JsonConvert.SerializeObject(invoiceBatch)}");
                // The original exception is kept as the inner exception, so its message and stack
                // stay available to the caller.
                throw new DetailsException("Failed to export invoice.", ex);
            }

            return true;
        }

        /// <summary>
        /// Builds a batch holding exactly one voucher and one invoice, and fills in values that the
        /// mapping left unset.
        /// </summary>
        private GO_InvoiceBatch BuildInvoiceBatch(GO_Invoice invoice, int taskId)
        {
            // A missing posting date falls back to local DateTime.Now, and only its month and year
            // are sent, so such a batch lands in the current posting period.
            var postingDate = invoice.PostingDate ?? DateTime.Now;
            // An explicit header Total wins; otherwise item totals are summed with null counted as
            // 0. For example, with no header total and items of 100.00 and 25.50, the result is
            // 125.50, which is used for both batchAmount and invoiceAmount.
            var total = invoice.Total ?? invoice.Items.Sum(m => m.Total ?? 0);
            // termsCode and invoiceDescription turn null into an empty string, while other text
            // fields stay null. is1099Invoice is "Y" only when Code1099 holds non-whitespace text.
            // Dates pass through FormatDate.
            var batch = new GO_InvoiceBatch
            {
                companyCode = invoice.CompanyCode,
                batchAmount = total,
                numberOfInvoices = 1,
                description = invoice.BatchDescription,
                locationCode = invoice.LocationCode,
                postingMonth = postingDate.Month,
                postingYear = postingDate.Year,
                vouchers = new[]
                {
                    new GO_InvoiceBatchVoucher
                    {
                        // The voucher takes the header-level GL and level codes. Each distribution
                        // carries its own per-item codes through Convert, which Select calls with
                        // its index overload, so the items get sequence numbers 0, 1, 2 in list
                        // order.
                        vendorCode = invoice.VendorCode,
                        externalNumber = taskId,
                        glDate = FormatDate(invoice.GLDate),
                        level3Code = invoice.Level3Code,
                        level2Code = invoice.Level2Code,
                        level1Code = invoice.Level1Code,
                        glAccountCode = invoice.GLAccountCode,
                        invoice = new GO_InvoiceBatchInvoice
                        {
                            invoiceNumber = invoice.InvoiceNumber,
                            invoiceDate = FormatDate(invoice.InvoiceDate),
                            invoiceAmount = total,
                            discountAmount = invoice.DiscountAmount,
                            discountPercent = invoice.DiscountPercent,
                            discountDate = FormatDate(invoice.DiscountDate),
                            dueDate = FormatDate(invoice.DueDate),
                            termsCode = invoice.TermsCode ?? "",
                            termsDescription = invoice.TermsDescription,
                            invoiceDescription = invoice.InvoiceDescription ?? "",
                            invoiceDescription2 = invoice.InvoiceDescription2,
                            comments = invoice.Comments,
                            is1099Invoice = string.IsNullOrWhiteSpace(invoice.Code1099) ? "N" : "Y",
                            code1099 = invoice.Code1099,
                            purchaseOrderNumber = invoice.PurchaseOrderNumber,
                            distributions = invoice.Items
                                .Select(Convert).ToArray(),
                        }
                    }
                }
            };
            return batch;
        }

        /// <summary>
        /// sequenceNumber is the zero-based position that Select supplies. A null item Total is
        /// sent as 0.
        /// </summary>
        private static GO_InvoiceBatchDistribution Convert(GO_InvoiceItem item, int sequenceNumber)
        {
            var distribution = new GO_InvoiceBatchDistribution
            {
                sequenceNumber = sequenceNumber,
                level3Code = item.Level3Code,
                level2Code = item.Level2Code,
                level1Code = item.Level1Code,
                glAccountCode = item.GLAccountCode,
                distributionAmount = item.Total ?? 0,
                lotCode = item.LotCode
            };

            // Only items with a non-whitespace TrackId get distributionType "T" and a
            // distributionCode; otherwise both keep the defaults set by the initializer.
            if (!string.IsNullOrWhiteSpace(item.TrackId))
            {
                distribution.distributionType = "T";
                distribution.distributionCode = item.TrackId;
            }

            return distribution;
        }

        /// <summary>
        /// A null date stays null. The invariant format info fixes the separator to "/" whatever
        /// the thread culture is, so the fifth of March becomes "03/05" followed by the four-digit
        /// year.
        /// </summary>
        private string FormatDate(DateTime? date)
        {
            return date?.ToString("MM/dd/yyyy", DateTimeFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Mapping entries whose Table is "" fill the invoice header, and those whose Table is
        /// "Item" fill one GO_InvoiceItem per table row. When itemsRow is given, it receives the
        /// row id of each item actually added, in the same order as invoice.Items.
        /// </summary>
        public static GO_Invoice CreateInvoice(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task,
            Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping,
            List<int> itemsRow = null)
        {
            var formValues = FormHelper.GetFormValues(parentDic, task);

            var invoice = new GO_Invoice();
            // A header mapping uses the form value only when the field exists in the form and the
            // task has a value for it. Otherwise a FieldId of 0 with a ConstantValue supplies
            // fixed text, passed with field type 0 and a Text form field. Any other mapping leaves
            // the property null.
            foreach (var map in mapping
                         .Where(m => m.Table == ""))
            {
                var matchingField = form.FirstOrDefault(f => f.LocalId == map.FieldId);

                if (matchingField != null &&
                    formValues.ContainsKey(map.FieldId)) // if field is not empty - fill df header with it
                    FillInvoiceField(invoice, map.TableField,
                        matchingField.FieldType, formValues[map.FieldId]);
                else if (map.FieldId == 0 && map.ConstantValue != null)
                    FillInvoiceField(invoice, map.TableField,
                        0, new FormValue
                        {
                            Field = new FormField { Type = FormFieldType.Text },
                            Text = map.ConstantValue
                        });
            }

            // Collects the LocalIds that parentDic gives for the field ids in the Item mappings,
            // dropping ids missing from parentDic and entries whose LocalId is null; the next loop
            // keeps only table fields whose LocalId is in this set.
            var mapItemTable = mapping.Where(m => m.Table == "Item")
                .Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : null).Where(m => m.HasValue).ToHashSet();
            foreach (var table in form.Where(f => f.IsTable && mapItemTable.Contains(f.LocalId)))
            {
                // Rows are read from the task's form entry whose Field Id equals the table's
                // LocalId. A table with no such entry, or with null Rows, is skipped.
                var tableRows = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId)?.Rows;
                if (tableRows == null)
                    continue;
                foreach (var row in tableRows) // get every table row
                {
                    var itemLine = new GO_InvoiceItem();

                    // Values are fetched per row, so each item line sees only the cells of its own
                    // row.
                    var rowFormValues = FormHelper.GetFormValues(parentDic, task, table.LocalId, row.Id);

                    // Applies the same present-value-or-constant rule as the header loop to every
                    // Item mapping, once per row.
                    foreach (var map in mapping
                                 .Where(m => m.Table == "Item"))
                    {
                        var matchingField = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                        if (matchingField != null &&
                            rowFormValues.ContainsKey(map.FieldId)) // if field is not empty - fill df header with it
                            FillInvoiceItemField(itemLine, map.TableField,
                                matchingField.FieldType, rowFormValues[map.FieldId]);
                        else if (map.FieldId == 0 && map.ConstantValue != null)
                            FillInvoiceItemField(itemLine, map.TableField,
                                0, new FormValue
                                {
                                    Field = new FormField { Type = FormFieldType.Text },
                                    Text = map.ConstantValue
                                });
                    }

                    // A row is dropped when it has no GL account code or no total, and its id is
                    // then not added to itemsRow either.
                    if (!itemLine.IsEmpty())
                    {
                        invoice.Items.Add(itemLine);
                        itemsRow?.Add(row.Id);
                    }
                }
            }

            return invoice;
        }

        /// <summary>
        /// The name is compared with GO_Invoice property names through nameof, so renaming a
        /// property changes which mapping target it accepts. Unknown names and null values leave
        /// the invoice unchanged.
        /// </summary>
        private static void FillInvoiceField(GO_Invoice invoice, string name, FieldTypeId fieldType,
            FormValue value)
        {
            if (value == null)
                return;

            switch (name)
            {
                case nameof(GO_Invoice.VendorCode):
                    // Catalog-backed codes read the "Code" column, or the plain text for
                    // non-catalog fields, as chosen by fieldType.
                    invoice.VendorCode = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Code");
                    break;
                // Every date target goes through ConvertToDate on the raw object value, and every
                // amount target goes through GetDecimal.
                case nameof(GO_Invoice.PostingDate):
                    invoice.PostingDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case nameof(GO_Invoice.InvoiceDate):
                    invoice.InvoiceDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case nameof(GO_Invoice.GLDate):
                    invoice.GLDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case nameof(GO_Invoice.CompanyCode):
                    invoice.CompanyCode = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Code");
                    break;
                case nameof(GO_Invoice.LocationCode):
                    invoice.LocationCode = value.GetText();
                    break;
                case nameof(GO_Invoice.Total):
                    invoice.Total = FormHelper.GetDecimal(value);
                    break;
                case nameof(GO_Invoice.BatchDescription):
                    invoice.BatchDescription = value.GetText();
                    break;
                case nameof(GO_Invoice.Level3Code):
                    invoice.Level3Code = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Code");
                    break;
                case nameof(GO_Invoice.Level2Code):
                    invoice.Level2Code = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Code");
                    break;
                case nameof(GO_Invoice.Level1Code):
                    invoice.Level1Code = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Code");
                    break;
                case nameof(GO_Invoice.GLAccountCode):
                    // The GL account reads the "Account Number" column rather than "Code", unlike
                    // the level and vendor codes.
                    invoice.GLAccountCode = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Account Number");
                    break;
                case nameof(GO_Invoice.InvoiceNumber):
                    invoice.InvoiceNumber = value.GetText();
                    break;
                case nameof(GO_Invoice.DiscountAmount):
                    invoice.DiscountAmount = FormHelper.GetDecimal(value);
                    break;
                case nameof(GO_Invoice.DiscountPercent):
                    invoice.DiscountPercent = FormHelper.GetDecimal(value);
                    break;
                case nameof(GO_Invoice.DiscountDate):
                    invoice.DiscountDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case nameof(GO_Invoice.DueDate):
                    invoice.DueDate = FormHelper.ConvertToDate(value.GetObject());
                    break;
                case nameof(GO_Invoice.TermsCode):
                    invoice.TermsCode = value.GetText();
                    break;
                case nameof(GO_Invoice.TermsDescription):
                    invoice.TermsDescription = value.GetText();
                    break;
                case nameof(GO_Invoice.InvoiceDescription):
                    invoice.InvoiceDescription = value.GetText();
                    break;
                case nameof(GO_Invoice.InvoiceDescription2):
                    invoice.InvoiceDescription2 = value.GetText();
                    break;
                case nameof(GO_Invoice.Comments):
                    invoice.Comments = value.GetText();
                    break;
                case nameof(GO_Invoice.Code1099):
                    invoice.Code1099 = value.GetText();
                    break;
                case nameof(GO_Invoice.PurchaseOrderNumber):
                    invoice.PurchaseOrderNumber = value.GetText();
                    break;
            }
        }

        /// <summary>
        /// Works on the same name-matching rule as FillInvoiceField, but for row-level properties;
        /// unknown names and null values are ignored.
        /// </summary>
        private static void FillInvoiceItemField(GO_InvoiceItem invoiceItem, string name, FieldTypeId fieldType,
            FormValue value)
        {
            if (value == null)
                return;

            switch (name)
            {
                case nameof(GO_InvoiceItem.GLAccountCode):
                    invoiceItem.GLAccountCode = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Account Number");
                    break;
                case nameof(GO_InvoiceItem.Level3Code):
                    invoiceItem.Level3Code = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Code");
                    break;
                case nameof(GO_InvoiceItem.Level2Code):
                    invoiceItem.Level2Code = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Code");
                    break;
                case nameof(GO_InvoiceItem.Level1Code):
                    invoiceItem.Level1Code = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Code");
                    break;
                case nameof(GO_InvoiceItem.Total):
                    invoiceItem.Total = FormHelper.GetDecimal(value);
                    break;
                case nameof(GO_InvoiceItem.Description):
                    invoiceItem.Description = value.GetText();
                    break;
                case nameof(GO_InvoiceItem.LotCode):
                    invoiceItem.LotCode = value.GetText();
                    break;
                case nameof(GO_InvoiceItem.TrackId):
                    // TrackId uses the catalog id rather than a named column, falling back to
                    // text, and Convert later sends it as the distributionCode.
                    invoiceItem.TrackId = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value);
                    break;
            }
        }
    }

    /// <summary>
    /// Header values collected from the form. Nullable dates and amounts stay null when nothing was
    /// mapped, so BuildInvoiceBatch can apply its fallbacks.
    /// </summary>
    public class GO_Invoice
    {
        public DateTime? PostingDate { get; set; }
        public string CompanyCode { get; set; }
        public string LocationCode { get; set; }
        public decimal? Total { get; set; }
        public string BatchDescription { get; set; }
        public string VendorCode { get; set; }
        public DateTime? GLDate { get; set; }
        public string Level3Code { get; set; }
        public string Level2Code { get; set; }
        public string Level1Code { get; set; }
        public string GLAccountCode { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime? InvoiceDate { get; set; }
        public decimal? DiscountAmount { get; set; }
        public decimal? DiscountPercent { get; set; }
        public DateTime? DiscountDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string TermsCode { get; set; }
        public string TermsDescription { get; set; }
        public string InvoiceDescription { get; set; }
        public string InvoiceDescription2 { get; set; }
        public string Comments { get; set; }
        public string Code1099 { get; set; }
        public string PurchaseOrderNumber { get; set; }
        public List<GO_InvoiceItem> Items { get; set; }

        public GO_Invoice()
        {
            // Items starts non-null, so CreateInvoice can Add to it and BuildInvoiceBatch can Sum
            // it without a null check.
            Items = new List<GO_InvoiceItem>();
        }
    }

    /// <summary>
    /// One table row's mapped values, which becomes one distribution line in the batch.
    /// </summary>
    public class GO_InvoiceItem
    {
        public string GLAccountCode { get; set; }
        public string Level3Code { get; set; }
        public string Level2Code { get; set; }
        public string Level1Code { get; set; }
        public decimal? Total { get; set; }
        public string Description { get; set; }
        public string LotCode { get; set; }
        public string TrackId { get; set; }

        /// <summary>
        /// Treats the line as empty when GLAccountCode is null or "" or Total is null. A Total of 0
        /// with an account code counts as not empty, and so does a whitespace-only account code.
        /// </summary>
        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(GLAccountCode) || Total == null;
        }
    }
}
