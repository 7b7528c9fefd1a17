/*
 * Turns one filled-in form task into an XML invoice batch file. ExportTaskAsync first calls
 * CreateXMLInvoice, which uses the field mappings to read header values and one transaction per
 * table row. It then calls BuildXml, which splits the rows into invoices by their per-row invoice
 * ID and numbers transactions and descriptions. BuildXml also adds a balancing line per invoice
 * when a GL account is set for the opposite side, and writes Transaction, Invoice and Description
 * elements under a Batch root. A transaction counter and a description dictionary are shared
 * across every group in one BuildXml call, so IDs run on through the whole file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using System.Xml.Linq;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Exceptions;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Sync;

namespace ZenleMex.ImportExport
{
    public class InvoiceXMLExportProvider : ExportProvider
    {
        /// <summary>
        /// Sets ApproveAfterExport to true whenever StepFieldValue is set and to false when it is
        /// null, overriding any value the settings already held.
        /// </summary>
        public InvoiceXMLExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ApiCommunicator api,
            SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime)
            : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            Settings.ApproveAfterExport = Settings.StepFieldValue != null;
        }

        protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.XMLInvoice_ExportProcessTask, task.Id);
            // Fails before anything is built, because the output path is derived from this
            // template.
            if (string.IsNullOrEmpty(Settings.FilesPath))
                throw new DetailsException(SyncText.XMLInvoice_FilePathNotSpecified);
            var parentDic = FormHelper.GetTableDic(Form);
            // The whole invoice model, header and rows, is built in memory before any file is
            // touched.
            var invoice = CreateXMLInvoice(Form, task, parentDic, Settings.XMLMapping);
            
            // Expands the path template with values from the task and the current local time, so
            // one template can give each task its own file.
            var path = TokenStringBuilder.BuildStringForTemplate(Settings.FilesPath, task, DateTime.Now);
            var dir = Path.GetDirectoryName(path);
            // Creates missing folders so the write below does not fail on a new target path.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            var xmls = BuildXml(invoice);
            // File.WriteAllText replaces any existing file at the same path; the task then reports
            // success synchronously.
            File.WriteAllText(path, xmls);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Mappings whose Table is "Invoice" or "Total" fill the single header, and "Transaction"
        /// mappings fill one item per row of each mapped table. A mapping with FieldId 0 and a
        /// ConstantValue supplies the same text to the header or to every row. Mappings whose field
        /// is unknown or has no value are skipped.
        /// </summary>
        public static XMLInvoice CreateXMLInvoice(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task, Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping)
        {
            // Header values are read once, keyed by field LocalId.
            var formValues = FormHelper.GetFormValues(parentDic, task);
            var invoice = new XMLInvoice();
            foreach (var map in mapping.Where(m => m.Table == "Invoice" || m.Table == "Total"))
            {
                var fieldMeta = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                if (fieldMeta != null && formValues.ContainsKey(map.FieldId))
                {
                    FillInvoiceField(invoice, map.TableField, fieldMeta.FieldType, formValues[map.FieldId]);
                }
                else if (map.FieldId == 0 && map.ConstantValue != null)
                {
                    // Constants go through the same setter as form values, with
                    // FieldTypeId.Unknown and a Text-type field, so they are handled as plain
                    // text.
                    FillInvoiceField(invoice, map.TableField, FieldTypeId.Unknown, new FormValue
                        {
                            // Свойство Field null, эмулируем его сущестование
                            Field = new FormField
                                {
                                    Type = FormFieldType.Text
                                },
                            Text = map.ConstantValue
                        });
                }
            }
            // Collects the LocalIds of the entries that parentDic holds for the transaction-mapped
            // fields; these pick the tables whose rows become transactions. Field ids that are not
            // in parentDic, or whose entry is null, drop out.
            var mapItemTable = mapping.Where(m => m.Table == "Transaction").Select(m =>
            {
                if (!parentDic.ContainsKey(m.FieldId))
                    return (int?)null;
                return parentDic[m.FieldId]?.LocalId;
            }).Where(m => m.HasValue).ToHashSet();
            // Only table fields of the form whose LocalId is in that set are walked; each of their
            // rows is read on its own.
            foreach (var table in form.Where(f => f.IsTable && mapItemTable.Contains(f.LocalId)))
            {
                // A table with no value in the task, or with null Rows, adds no transactions.
                var tableValue = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);
                if (tableValue?.Rows != null)
                {
                    var tableFormValues = tableValue.Rows.Select(row => FormHelper.GetFormValues(parentDic, task, table.LocalId, row.Id)).ToList();
                    foreach (var formValue in tableFormValues)
                    {
                        var invoiceItem = new XMLInvoiceTransaction();
                        // Every Transaction mapping is tried against every row, so constants are
                        // repeated on each row item.
                        foreach (var map in mapping.Where(m => m.Table == "Transaction"))
                        {
                            var fieldMeta = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                            if (fieldMeta != null && formValue.ContainsKey(map.FieldId))
                            {
                                FillInvoiceTransactionField(invoiceItem, map.TableField, fieldMeta.FieldType, formValue[map.FieldId]);
                            }
                            else if (map.FieldId == 0 && map.ConstantValue != null)
                            {
                                FillInvoiceTransactionField(invoiceItem, map.TableField, FieldTypeId.Unknown, new FormValue
                                {
                                    // Свойство Field null, эмулируем его сущестование
                                    Field = new FormField
                                    {
                                        Type = FormFieldType.Text
                                    },
                                    Text = map.ConstantValue
                                });
                            }
                        }
                        // Items that IsEmpty reports as empty are dropped, so only those it
                        // reports as non-empty reach BuildXml.
                        if (!invoiceItem.IsEmpty())
                            invoice.Transactions.Add(invoiceItem);
                    }
                }
            }
            return invoice;
        }

        /// <summary>
        /// Sets the header property whose name equals the mapping's TableField. Names that match no
        /// case, and null values, leave the invoice unchanged.
        /// </summary>
        private static void FillInvoiceField(XMLInvoice invoice, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value==null)
                return;
            
            switch (name)
            {
                case nameof(invoice.ID):                        invoice.ID = value.GetText(); break;
                case nameof(invoice.ID_Template):               invoice.ID_Template = value.GetText(); break;
                // Catalog-style properties go through GetCatalogIdColumnValueOrText, which is
                // given the field type; plain identifiers use the value's text.
                case nameof(invoice.Fund):                      invoice.Fund = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
                case nameof(invoice.Department):                invoice.Department = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
                // Dates are converted from the raw value object, and amounts are read as decimals.
                case nameof(invoice.InvoiceDate):               invoice.InvoiceDate = FormHelper.ConvertToDate(value.GetObject()); break;
                case nameof(invoice.Vendor):                    invoice.Vendor = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
                case nameof(invoice.Dollars):                   invoice.Dollars = FormHelper.GetDecimal(value); break;
                case nameof(invoice.DueDate):                   invoice.DueDate = FormHelper.ConvertToDate(value.GetObject()); break;
                case nameof(invoice.VendorAccount):             invoice.VendorAccount = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
                case nameof(invoice.VendorInvoice):             invoice.VendorInvoice = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
                case nameof(invoice.TotalDebitGLAccount):       invoice.TotalDebitGLAccount = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
                case nameof(invoice.TotalCreditGLAccount):      invoice.TotalCreditGLAccount = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
            }
        }

        /// <summary>
        /// Per-row counterpart of FillInvoiceField, with the same name matching and null handling.
        /// </summary>
        private static void FillInvoiceTransactionField(XMLInvoiceTransaction invoiceItem, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;

            switch (name)
            {
                case nameof(invoiceItem.DocumentType):          invoiceItem.DocumentType = value.GetText(); break;
                case nameof(invoiceItem.DocumentNumber):        invoiceItem.DocumentNumber = value.GetText(); break;
                case nameof(invoiceItem.DocumentNumber_Template):        invoiceItem.DocumentNumber_Template = value.GetText(); break;
                    case nameof(invoiceItem.Vendor):            invoiceItem.Vendor = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
                case nameof(invoiceItem.Fund):                  invoiceItem.Fund = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
                case nameof(invoiceItem.Department):            invoiceItem.Department = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
                case nameof(invoiceItem.LineItemAccount):       invoiceItem.LineItemAccount = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
                case nameof(invoiceItem.Dollars):               invoiceItem.Dollars = FormHelper.GetDecimal(value); break;
                case nameof(invoiceItem.Description):           invoiceItem.Description = value.GetText(); break;
                // These three dotted names let a row carry its own invoice ID, date and total;
                // BuildXml groups rows by the InvoiceID set here.
                case "Invoice.ID":                              invoiceItem.InvoiceID = value.GetText(); break;
                case "Invoice.Date":                            invoiceItem.InvoiceDate = FormHelper.ConvertToDate(value.GetObject()); break;
                case "Invoice.Total":                           invoiceItem.InvoiceTotal = FormHelper.GetDecimal(value); break;
            }
        }

        /// <summary>
        /// Returns null for a null value; LINQ to XML ignores null content, so the attribute is
        /// left out of the element instead of being written empty.
        /// </summary>
        private XAttribute BuildXAttribute(string name, object value)
        {
            return value == null ? null : new XAttribute(name, value);
        }

        /// <summary>
        /// One output entry holding either a transaction or an invoice header. The list order
        /// decides the element order in the file.
        /// </summary>
        private class XML_Line
        {
            public XMLInvoiceTransaction Transaction { get; set; }
            public XMLInvoice Invoice { get; set; }
        }

        /// <summary>
        /// For each group the order is: its transactions, then the optional balancing line, then
        /// its Invoice header. Groups with a row invoice ID come first, in order of first
        /// appearance, and the group without one comes last.
        /// </summary>
        private string BuildXml(XMLInvoice invoice)
        {
            var elements = new List<XElement>();
            var xmlLines = new List<XML_Line>();
            // Maps each distinct description text to its number, shared by all groups.
            var descriptions = new Dictionary<string, int>();
            // Both counters start at 1 and run on across groups, so numbers are not restarted per
            // invoice.
            var transactionID = 1;
            var descriptionID = 1;

            // Заполнение транзакций, выделенных к шаблонам накладных - содержащие идентификатор веера накладных
            var invoices = invoice.Transactions.GroupBy(m => m.InvoiceID).ToArray();
            // Each keyed group becomes its own invoice, starting from a copy of the shared header
            // with the key as its ID.
            foreach (var invoiceGroup in invoices.Where(m => m.Key != null))
            {
                var xmlInvoice = CopyInvoiceFields(invoice);
                xmlInvoice.XmlID = invoiceGroup.Key;
                // The first row of the group is the fallback source for the header's Fund and
                // Department below.
                var firstTransaction = invoiceGroup.FirstOrDefault();
                foreach (var transaction in invoiceGroup)
                {
                    ApplyTransactionID(transaction, ref transactionID);
                    ApplyDescriptionID(transaction, descriptions, ref descriptionID);
                    // Every row takes the side of the sign of its own amount. The side is set
                    // before ApplyGLAccount, which reads IsCredit.Value.
                    transaction.IsCredit = (transaction.Dollars ?? 0) < 0;
                    ApplyGLAccount(transaction, invoice);
                    transaction.XmlInvoiceID = xmlInvoice.XmlID;
                    ApplyCommonFields(transaction, invoice, firstTransaction);
                    xmlLines.Add(new XML_Line() { Transaction = transaction });
                }
                // The counter passed here already points past the group's last transaction; it is
                // passed by value, so it is advanced here when a balancing line is written.
                ApplyReverseTransaction(xmlLines, invoiceGroup, invoice, transactionID);
                if (GetGLAccountForDebitCredit(invoice, !IsCreditInvoiceGroup(invoiceGroup)) != null) transactionID++;

                // Header values win; the first row fills only what the header left null.
                xmlInvoice.Fund = xmlInvoice.Fund ?? firstTransaction?.Fund;
                xmlInvoice.Department = xmlInvoice.Department ?? firstTransaction?.Department;
                // A keyed invoice's amount is always the sum of its rows' Invoice.Total values,
                // replacing any Dollars copied from the header. Rows without a total count as 0.
                xmlInvoice.Dollars = invoiceGroup.Sum(m => m.InvoiceTotal ?? 0);

                xmlLines.Add(new XML_Line() { Invoice = xmlInvoice });
            }
            // Заполнение транзакций, выделенных к общему шаблону накладной - не содержащие идентификатор веера накладных
            var invoiceGroupNull = invoices.FirstOrDefault(m => m.Key == null);
            // Rows without a row-level invoice ID are written under the shared header itself
            // rather than under a copy.
            if (invoiceGroupNull != null)
            {
                // The shared invoice's ID is its ID passed through ID_Template; see
                // FormatTemplate.
                invoice.XmlID = FormatTemplate(invoice.ID_Template, invoice.ID);
                var firstTransaction = invoiceGroupNull.FirstOrDefault();
                foreach (var transaction in invoiceGroupNull)
                {
                    ApplyTransactionID(transaction, ref transactionID);
                    ApplyDescriptionID(transaction, descriptions, ref descriptionID);
                    // Same side rule as in keyed groups: negative amounts are credits, and zero or
                    // missing amounts are debits.
                    transaction.IsCredit = (transaction.Dollars ?? 0) < 0;
                    ApplyGLAccount(transaction, invoice);
                    transaction.XmlInvoiceID = invoice.XmlID;
                    ApplyCommonFields(transaction, invoice, firstTransaction);
                    xmlLines.Add(new XML_Line() { Transaction = transaction });
                }
                ApplyReverseTransaction(xmlLines, invoiceGroupNull, invoice, transactionID);

                // Эти 2 свойства заполняются и в общем заголовке (примяется в случае если "в 1 накладной только построчные данные"), и в случае "каждая транзакция - отдельной накладной"  
                invoice.Fund = invoice.Fund ?? firstTransaction?.Fund;
                invoice.Department = invoice.Department ?? firstTransaction?.Department;
                // Here the header amount is kept when it was mapped; only when unset is it the sum
                // of the row amounts.
                if (!invoice.Dollars.HasValue)
                    invoice.Dollars = invoiceGroupNull.Sum(m => m.Dollars ?? 0);
                xmlLines.Add(new XML_Line() { Invoice = invoice });
            }

            foreach (var line in xmlLines)
            {
                if (line.Transaction != null)
                {
                    var transaction = line.Transaction;
                    // Amounts are written as absolute values, and the sign goes into DebitCredit
                    // as C or D. For example, -30 becomes Dollars 30.00 with C. The document
                    // number passes through its template.
                    elements.Add(new XElement("Transaction",
                            BuildXAttribute("ID", transaction.ID),
                            BuildXAttribute("DocumentType", transaction.DocumentType),
                            BuildXAttribute("DocumentNumber", FormatTemplate(transaction.DocumentNumber_Template, transaction.DocumentNumber)),
                            BuildXAttribute("Vendor", transaction.Vendor),
                            BuildXAttribute("Fund", transaction.Fund),
                            BuildXAttribute("InvoiceID", transaction.XmlInvoiceID),
                            BuildXAttribute("Dollars", transaction.Dollars.HasValue ? ToXMLAmount(Math.Abs(transaction.Dollars.Value)) : null),
                            BuildXAttribute("DebitCredit", transaction.IsCredit == true ? "C" : transaction.IsCredit == false ? "D" : null),
                            BuildXAttribute("GLAccount", transaction.GLAccount),
                            BuildXAttribute("Department", transaction.Department),
                            BuildXAttribute("LineItemAccount", transaction.LineItemAccount),
                            BuildXAttribute("DescriptionID", transaction.DescriptionID)
                        )
                    );
                }
                if (line.Invoice != null)
                {
                    var xmlInvoice = line.Invoice;
                    // The header element uses XmlID, not the mapped ID. Dates use M/d/yyyy, and a
                    // missing date omits the attribute.
                    elements.Add(new XElement("Invoice",
                            BuildXAttribute("ID", xmlInvoice.XmlID),
                            BuildXAttribute("Fund", xmlInvoice.Fund),
                            BuildXAttribute("Department", xmlInvoice.Department),
                            BuildXAttribute("InvoiceDate", ToXMLDate(xmlInvoice.InvoiceDate)),
                            BuildXAttribute("Vendor", xmlInvoice.Vendor),
                            BuildXAttribute("Dollars", xmlInvoice.Dollars.HasValue ? ToXMLAmount(Math.Abs(xmlInvoice.Dollars.Value)) : null),
                            BuildXAttribute("DueDate", ToXMLDate(xmlInvoice.DueDate)),
                            BuildXAttribute("VendorAccount", xmlInvoice.VendorAccount),
                            BuildXAttribute("VendorInvoice", xmlInvoice.VendorInvoice)
                        )
                    );
                }
            }

            // Descriptions are listed once each, in the order they were numbered. Transactions
            // refer to them through DescriptionID.
            foreach (var description in descriptions.OrderBy(m => m.Value))
            {
                elements.Add(new XElement("Description",
                        BuildXAttribute("ID", description.Value.ToString("D6")),
                        BuildXAttribute("Description", description.Key)
                    )
                );
            }

            var doc = new XDocument(new XElement("Batch", elements));
            // XDocument.ToString does not emit a declaration, so a minimal one is prepended by
            // hand.
            var xml = "<?xml version=\"1.0\"?>" + Environment.NewLine + doc.ToString(SaveOptions.None);

            return xml;
        }

        /// <summary>
        /// Copies the mapped header fields into a fresh invoice. XmlID is not copied, and the new
        /// object gets no transactions from the source.
        /// </summary>
        private XMLInvoice CopyInvoiceFields(XMLInvoice invoice)
        {
            if (invoice == null)
                return null;
            return new XMLInvoice()
            {
                ID = invoice.ID,
                ID_Template = invoice.ID_Template,
                InvoiceDate = invoice.InvoiceDate,
                DueDate = invoice.DueDate,
                Fund = invoice.Fund,
                Department = invoice.Department,
                Vendor = invoice.Vendor,
                VendorAccount = invoice.VendorAccount,
                VendorInvoice = invoice.VendorInvoice,
                Dollars = invoice.Dollars,
                TotalDebitGLAccount = invoice.TotalDebitGLAccount,
                TotalCreditGLAccount = invoice.TotalCreditGLAccount
            };
        }

        /// <summary>
        /// Заполнение незаполненные значения 
        /// </summary>
        private void ApplyCommonFields(XMLInvoiceTransaction transaction, XMLInvoice invoice, XMLInvoiceTransaction firstTransaction)
        {
            // Row values win; the header fills only row fields left null.
            transaction.Vendor = transaction.Vendor ?? invoice.Vendor;
            transaction.Fund = transaction.Fund ?? invoice.Fund;
            transaction.Department = transaction.Department ?? invoice.Department;
        }

        private void ApplyGLAccount(XMLInvoiceTransaction transaction, XMLInvoice invoice)
        {
            // Needs IsCredit to be set, since .Value throws on null. A row's own GL account is
            // kept; otherwise the header's total account for the row's side is used.
            if (transaction.GLAccount == null)
                transaction.GLAccount = GetGLAccountForDebitCredit(invoice, transaction.IsCredit.Value);
        }

        /// <summary>
        /// Создаем дополнительную транзакцию с обратной суммой
        /// </summary>
        private void ApplyReverseTransaction(List<XML_Line> xmlLines, IGrouping<string, XMLInvoiceTransaction> invoiceGroup, XMLInvoice invoice, int transactionID)
        {
            // The balancing line takes the side opposite the group's net sign and is added only if
            // the group has rows and the header has a GL account for that side.
            var isCreditInvoiceGroup = IsCreditInvoiceGroup(invoiceGroup);
            if (invoiceGroup.Any() && GetGLAccountForDebitCredit(invoice, !isCreditInvoiceGroup) != null)
            {
                // Built from the group's first row through the XMLInvoiceTransaction constructor,
                // so row values such as vendor or fund can carry over.
                var reverseTransaction = new XMLInvoiceTransaction(invoiceGroup.First());
                // Uses the counter value the caller passed, which is one past the group's last
                // transaction ID.
                reverseTransaction.ID = transactionID.ToString("D6");
                reverseTransaction.LineItemAccount = null;
                // LineItemAccount is cleared and the side is flipped. Example: rows 100 and -30
                // net to 70, a debit group, so this line is a credit of 70 on
                // TotalCreditGLAccount.
                reverseTransaction.IsCredit = !isCreditInvoiceGroup;
                reverseTransaction.GLAccount = GetGLAccountForDebitCredit(invoice, !isCreditInvoiceGroup);
                // The net sum keeps the group's sign; only its absolute value is written, and the
                // side comes from IsCredit.
                reverseTransaction.Dollars = invoiceGroup.Sum(m => m.Dollars ?? 0);
                xmlLines.Add(new XML_Line() { Transaction = reverseTransaction });
            }
        }
        
        /// <summary>
        /// A net total of exactly zero counts as a debit group.
        /// </summary>
        private bool IsCreditInvoiceGroup(IGrouping<string, XMLInvoiceTransaction> invoiceGroup)
        {
            return invoiceGroup.Sum(m => m.Dollars ?? 0) < 0;
        }

        /// <summary>
        /// Empty or null descriptions get no ID. Equal texts share one number, given in first-seen
        /// order and padded to six digits, such as 000001.
        /// </summary>
        private void ApplyDescriptionID(XMLInvoiceTransaction transaction, Dictionary<string, int> descriptions, ref int descriptionID)
        {
            if (!string.IsNullOrEmpty(transaction.Description))
            {
                if (!descriptions.ContainsKey(transaction.Description))
                {
                    descriptions[transaction.Description] = descriptionID++;
                }
                transaction.DescriptionID = descriptions[transaction.Description].ToString("D6");
            }
        }

        /// <summary>
        /// Missing IDs get the padded counter. A numeric existing ID pushes the counter up to at
        /// least that value. Example: counter 1 and ID "5" leave the counter at 6, so the next
        /// blank row gets 000006.
        /// </summary>
        private void ApplyTransactionID(XMLInvoiceTransaction transaction, ref int transactionID)
        {
            if (transaction.ID == null)
                transaction.ID = transactionID.ToString("D6");
            else if (int.TryParse(transaction.ID, out var id))
                transactionID = Math.Max(id, transactionID);
            // The counter advances after every row, whether its ID was assigned or kept.
            transactionID++;
        }

        /// <summary>
        /// Applies a template only when it is not blank and the value parses as a long; otherwise
        /// the value is returned unchanged.
        /// </summary>
        private string FormatTemplate(string template, string value)
        {
            if (!string.IsNullOrWhiteSpace(template) && long.TryParse(value, out var intValue))
            {
                // Turns each brace placeholder into an argument-0 format item. Example:
                // "INV-{00000}" with 42 gives "INV-00042".
                var templateFormat = template.Replace("{", "{0:");
                // Each replaced brace adds two characters, so a length gain of less than 2 means
                // the template had no placeholder.
                if (templateFormat.Length < template.Length + 2)
                    return value;
                return string.Format(templateFormat, intValue);
            }
            return value;
        }

        /// <summary>
        /// Picks the header's total credit or total debit GL account for the given side; null means
        /// none is configured.
        /// </summary>
        private string GetGLAccountForDebitCredit(XMLInvoice invoice, bool isCredit)
        {
            return isCredit ? invoice.TotalCreditGLAccount : invoice.TotalDebitGLAccount;
        }

        private static string ToXMLDate(DateTime? value)
        {
            // "M/d/yyyy" gives no leading zeros, for example 3/5/2024. The separator is always
            // a slash, whatever the current culture.
            return value.HasValue ? value.Value.ToString("M/d/yyyy", CultureInfo.InvariantCulture) : null;
        }
        private static string ToXMLAmount(decimal? value)
        {
            // Rounds half away from zero to two places, so 12.345 becomes 12.35. A comma decimal
            // separator from the current culture is turned into a dot.
            return value.HasValue ? Math.Round(value.Value, 2, MidpointRounding.AwayFromZero).ToString("0.00").Replace(',', '.') : null;
        }
    }
}
