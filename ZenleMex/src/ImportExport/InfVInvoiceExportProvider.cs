/*
 * Exports a task as an invoice through a connector proxy. ExportTaskAsync looks up the configured
 * data source, builds the invoice from the task's form values with CreateInvoice, and fills in
 * missing line amounts. It then asks the connector about each referenced purchase order to find
 * lines awaiting inspection or already invoiced in full, and only after that creates the invoice.
 * Any failure is raised as an exception. On success the voucher id goes into the inherited success
 * message and, if configured, into a form field change.
 */
using Connector.Client;
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
    public class InfVInvoiceExportProvider : ExportProvider
    {
        public InfVInvoiceExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime)
            : base(formId, form, settings, api, containerManager, logger, isRealTime)
        {
            // Approval after export is forced on exactly when a step field value is configured,
            // and off otherwise, whatever the incoming settings held.
            Settings.ApproveAfterExport = Settings.StepFieldValue != null;
        }

        protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
        {
            Logger.Log(SyncText.InfV_ExportProcessTask, task.Id);
            // The data source must exist before anything is built, so a missing source fails the
            // task without touching the connector.
            var dataSource = Container.FindInfVDataSource(Settings.DataSourceId);
            if (dataSource == null)
                throw new Exception(SyncText.DataSourceNotFound);

            var parentDic = FormHelper.GetTableDic(Form);
            var invoice = CreateInvoice(Form, task, parentDic, Settings.FieldsMapping);
            foreach (var item in invoice.Items)
            {
                // An amount is derived only when none was mapped and both price and quantity
                // exist, e.g. UnitPrice 12.3456 × Qty 3 = 37.0368, stored as 37.04; a midpoint
                // such as 0.125 rounds to 0.13.
                if (!item.Amount.HasValue && item.UnitPrice.HasValue && item.Qty.HasValue)
                    item.Amount = Math.Round(item.UnitPrice.Value * item.Qty.Value, 2, MidpointRounding.AwayFromZero);
            }

            var connectionSettings = InfVHelper.BuildConnectionSettings(dataSource);
            // The proxy is disposed at the end of this block, so the purchase order checks and the
            // invoice creation all run through the same proxy and connection settings.
            using (var proxy = ConnectorFactory.CreateProxy<Connector.Interfaces.IInfVProviderAsync>(Connector.Client.PlatformBitness.MicrosoftDirectComPlus))
            {
                var poCheckResult = CheckPurchaseOrderLines(invoice, proxy, connectionSettings);
                // One over-invoiced line aborts the whole export before any invoice is created;
                // the message lists every offending line as its PO and line number.
                if (poCheckResult.OverInvoicedItems.Any())
                {
                    var messages = poCheckResult.OverInvoicedItems.Select(m => $"PO:{m.PurchaseOrderID}, LineNo:{m.PurchaseOrderLineNo}");
                    throw new Exception(string.Format(SyncText.InfV_AlreadyInvoiced, string.Join("; ", messages)));
                }

                // Pay status follows the purchase order check: a receipt line with quantity under
                // inspection puts the entire invoice on hold.
                invoice.PayStatus = poCheckResult.IsOnHold ? InfVInvoicePayStatus.onhold : InfVInvoicePayStatus.readytobepaid;
                var result = proxy.Connector.CreateInvoice(invoice, true, connectionSettings);
                // The error message is checked before duplicates, and both throw, so a voucher id
                // from such a result is never recorded.
                if (result.ErrorMessage != null)
                    throw new Exception(string.Format(SyncText.InfV_FailedCreateInvoice, task.Id, result.ErrorMessage));
                if (result.DuplicateInvoices != null)
                    throw new Exception(string.Format(SyncText.InfV_DuplicateInvoiceFound, task.Id, string.Join(",", result.DuplicateInvoices)));

                // With an empty voucher id the export still succeeds, but no success message or
                // form change is set.
                if (!string.IsNullOrEmpty(result.VoucherId))
                {
                    SuccessExportMessage = string.Format(SyncText.InfV_ResultInvoiceDocument, result.VoucherId);
                    if (Settings.ResultTxnIDFieldId.HasValue)
                    {
                        SuccessExportFormChanges.Add(new FormFieldValue { FieldId = Settings.ResultTxnIDFieldId.Value, Text = result.VoucherId });
                    }
                }
            }

            // Reaching this line means success; every failure above leaves by an exception, never
            // by returning false.
            return Task.FromResult(true);
        }

		/// <summary>
		/// Accumulates results across all purchase orders of one invoice: IsOnHold only ever turns
		/// on, and flagged items are appended per order.
		/// </summary>
		private class CheckPurchaseOrderLinesResult
		{
			public bool IsOnHold { get; set; }
			public List<InfVInvoiceItem> OverInvoicedItems { get; } = new List<InfVInvoiceItem>();
		}

		/// <summary>
		/// Looks up each distinct purchase order once with receipts and invoice lines loaded, then
		/// checks only the invoice items pointing at that order.
		/// </summary>
		private CheckPurchaseOrderLinesResult CheckPurchaseOrderLines(InfVInvoice invoice, ConnectorProxy<IInfVProviderAsync> proxy, InfVConnectionSettings connectionSettings)
		{
			var result = new CheckPurchaseOrderLinesResult();

			// Blank PO ids are dropped and duplicates merged, so an invoice with no PO references
			// makes no connector calls and returns an empty result.
			var purchaseOrderIds = invoice.Items.Select(m => m.PurchaseOrderID).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct().ToArray();
			if (purchaseOrderIds.Any())
			{
				foreach(var purchaseOrderId in purchaseOrderIds)
				{
					var findPORequest = new InfVFindPurchaseOrderRequest
					{
						PurchaseOrderID = purchaseOrderId,
						LoadPurchaseReceipts = true,
						LoadInvoicesLines = true
					};

					var findPOResult = proxy.Connector.FindPurchaseOrder(findPORequest, connectionSettings);
					// An order that returns an error, is not found or has no receipts is passed
					// over and adds nothing to either check.
					if (findPOResult.ErrorMessage == null && !findPOResult.NotFound && findPOResult.PurchaseReceipts != null)
					{
						bool isOnHold = invoice.Items.Where(m => m.PurchaseOrderID == purchaseOrderId && m.PurchaseOrderLineNo.HasValue)
							.Any(m =>
							{
								var row = findPOResult.PurchaseReceipts.FirstOrDefault(r => r.PurchaseOrderID == m.PurchaseOrderID && r.PurchaseOrderLineNo == m.PurchaseOrderLineNo);
								// When no receipt row matches, the lifted comparison null > 0 is
								// false, so that item does not put the invoice on hold.
								return row?.InspectQty > 0;
							});
						if (isOnHold)
							result.IsOnHold = true;

						result.OverInvoicedItems.AddRange(invoice.Items
							.Where(m => m.PurchaseOrderID == purchaseOrderId)
							.Where(m => m.PurchaseOrderLineNo != null)
							.Where(m =>
							{
								// Open quantity is ordered quantity minus quantity on invoice
								// lines with pay status "P"; e.g. ordered 10, invoiced 6, item Qty
								// 5 gives 5 > 4, so the item is flagged.
								var poQty = findPOResult.PurchaseOrder.Items?.Where(l => l.LineNo == m.PurchaseOrderLineNo).Sum(l => l.Qty) ?? 0;
								var invoicedQty = findPOResult.InvoicesLines?.Where(l => l.PurchaseOrderID == purchaseOrderId && l.PurchaseOrderLineNo == m.PurchaseOrderLineNo && l.PayStatus == "P").Sum(l => l.Qty) ?? 0;
								// An item without a quantity compares as false and is never
								// flagged.
								return m.Qty > poQty - invoicedQty;
							})
							.ToArray());
					}
				}
			}

			return result;
		}

		private InfVInvoice CreateInvoice(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task, Dictionary<int, FieldMetaData> parentDic, ExternalSourceMapping[] mapping)
        {
            var valuesDic = FormHelper.GetFormValues(parentDic, task, null);
            var invoice = new InfVInvoice();
            // One timestamp is taken so every constant template in this invoice, header and rows
            // alike, sees the same time.
            var now = DateTime.Now;
            // Header mappings are those whose Table is the empty string; item mappings use "Item".
            string tableForRecord = "";
            foreach (var map in mapping.Where(m => m.Table == tableForRecord))
            {
                var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                if (field != null && valuesDic.ContainsKey(map.FieldId))
                    FillInvoiceField(invoice, map.TableField, field.FieldType, valuesDic[map.FieldId]);
                else if (map.FieldId == 0 && map.ConstantValue != null)
                {
                    var value = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, now);
                    FillInvoiceField(invoice, map.TableField, FieldTypeId.Text, new FormValue { Field = new FormField { Type = FormFieldType.text }, Text = value });
                }
            }

            // parentDic maps a field id to its parent table, so this collects the ids of tables
            // that contain at least one Item-mapped field; fields with no parent are dropped.
            var mapItemTable = mapping
                .Where(m => m.Table == "Item")
                .Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : default(int?))
                .Where(m => m.HasValue)
                .ToHashSet();
            // Rows from every such table become items, appended in the order the tables appear in
            // the form.
            foreach (var table in form.Where(f => f.IsTable && mapItemTable.Contains(f.LocalId)))
            {
                var taskTable = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);
                if (taskTable?.Rows != null)
                {
                    foreach (var row in taskTable.Rows)
                    {
                        var invoiceItem = new InfVInvoiceItem();
                        var rowValuesDic = FormHelper.GetFormValues(parentDic, task, table.LocalId, row.Id);
                        foreach (var map in mapping.Where(m => m.Table == "Item"))
                        {
                            var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
                            if (field != null && rowValuesDic.ContainsKey(map.FieldId))
                                FillInvoiceItemField(invoiceItem, map.TableField, field.FieldType, rowValuesDic[map.FieldId]);
                            else if (map.FieldId == 0 && map.ConstantValue != null)
                            {
                                // The row id is passed so that tokens in the template can resolve
                                // against the current row.
                                var value = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, now, row.Id);
                                FillInvoiceItemField(invoiceItem, map.TableField, FieldTypeId.Text, new FormValue { Field = new FormField { Type = FormFieldType.text }, Text = value });
                            }
                        }

                        // Rows for which IsEmpty reports true are not added as invoice items.
                        if (!invoiceItem.IsEmpty())
                            invoice.Items.Add(invoiceItem);
                    }
                }
            }

            return invoice;
        }

        /// <summary>
        /// A null value or a name not listed below leaves the invoice unchanged.
        /// </summary>
        private void FillInvoiceField(InfVInvoice invoice, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;

            switch (name)
            {
                case "SiteID": invoice.SiteID = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
                case "VoucherID": invoice.VoucherID = value.GetText(); break;
                case "VendorID": invoice.VendorID = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value); break;
                case "InvoiceID": invoice.InvoiceID = value.GetText(); break;
                case "InvoiceDate": invoice.InvoiceDate = FormHelper.ConvertToDate(value?.GetObject()); break;
                case "PaymentDate": invoice.PaymentDate = FormHelper.ConvertToDate(value?.GetObject()); break;
                case "PostingDate": invoice.PostingDate = FormHelper.ConvertToDate(value?.GetObject()); break;
                case "Total": invoice.Total = FormHelper.GetDecimal(value, 2); break;
                case "DiscountTaken": invoice.DiscountTaken = FormHelper.GetDecimal(value); break;
                case "CurrencyID": invoice.CurrencyID = value.GetText(); break;
                // TermID reads the "Name" column and PayableAccount reads the "GL Code" column
                // when the field is a catalog.
                case "TermID": invoice.TermID = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, new[] { "Name" }); break;
                case "PayableAccount": invoice.PayableAccount = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, new[] { "GL Code" }); break;
            }
        }

        private void FillInvoiceItemField(InfVInvoiceItem invoiceItem, string name, FieldTypeId fieldType, FormValue value)
        {
            if (value == null)
                return;

            switch (name)
            {
                case "UnitPrice": invoiceItem.UnitPrice = FormHelper.GetDecimal(value, 4); break;
                case "Qty": invoiceItem.Qty = FormHelper.GetDecimal(value, 2); break;
                case "Amount": invoiceItem.Amount = FormHelper.GetDecimal(value, 2); break;
                case "Reference": invoiceItem.Reference = value.GetText(); break;
                case "GLAccountID": invoiceItem.GLAccountID = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, new[] { "GL Code" }); break;
                case "DutyGLAccountID": invoiceItem.DutyGLAccountID = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, new[] { "GL Code" }); break;
                case "FixedCharge": invoiceItem.FixedCharge = FormHelper.GetDecimal(value); break;
                case "SalesDiscountAllowed": invoiceItem.SalesDiscountAllowed = value.GetText(); break;
                // The plain PO field fills PurchaseOrderID only when it is still empty, while a PO
                // id carried in the line number marker always overwrites it, so the marker wins
                // whichever mapping runs first.
                case "PurchaseOrderID": if (invoiceItem.PurchaseOrderID == null) invoiceItem.PurchaseOrderID = value.GetText()?.Trim(); break;
                case "PurchaseOrderLineNo":
                    // The marker text splits into a line number and an optional purchase order id.
                    var lineNo = InfVMultiNumberPOHelper.SplitLineNoMarker(value.GetText());
                    invoiceItem.PurchaseOrderLineNo = lineNo.LineNo;
                    if (lineNo.PurchaseOrderId != null)
                        invoiceItem.PurchaseOrderID = lineNo.PurchaseOrderId;
                    break;
                case "ReceiverID": invoiceItem.ReceiverID = value.GetText(); break;
                case "ReceiverLineNo": invoiceItem.ReceiverLineNo = FormHelper.ConvertToInt(value.GetObject()); break;
            }
        }
    }
}
