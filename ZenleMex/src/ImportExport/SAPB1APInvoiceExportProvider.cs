/*
 * Exports a task as an SAP Business One accounts-payable invoice, or as a credit memo when its
 * amounts are negative. ExportTaskAsync builds the document through CreateAPInvoice. That method
 * maps header fields and the rows of mapped tables through FillInvoiceField and
 * FillInvoiceItemField. ExportTaskAsync then posts the document through a connector from the
 * injected factory and records the result. When unique checking is enabled, a seven-day cutoff is
 * sent along for duplicate detection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Connector.Interfaces;
using TalraVan.Exceptions;
using TalraVan.Extensions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using TalraVan.Utils;
using ZenleMex.Api;
using ZenleMex.Sync;

namespace ZenleMex.ImportExport
{
	public class SAPB1APInvoiceExportProvider : ExportProvider
	{
		/// <summary>
		/// Creates one disposable connector for each exported task.
		/// </summary>
		protected readonly ISAPB1ExporterFactory _exporterFactory;
		protected readonly TimeSpan CheckDuplicateInterval = TimeSpan.FromDays(7);

		public SAPB1APInvoiceExportProvider(int formId,
			IReadOnlyCollection<FieldMetaData> form, ExportSettings settings, ApiCommunicator api,
			SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime, ISAPB1ExporterFactory exporterFactory)
			 : base(formId, form, settings, api, containerManager, logger, isRealTime)
		{
			_exporterFactory = exporterFactory;
			// Approval after export is turned on only when a step field value is configured,
			// overriding whatever the settings held.
			Settings.ApproveAfterExport = Settings.StepFieldValue != null;
		}

		protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
		{
			Logger.Log(SyncText.SAPB1_ExportProcessTask, task.Id, Settings.SAPB1Settings?.Server, Settings.SAPB1Settings?.CompanyDB);

			var tableDic = FormHelper.GetTableDic(Form);
			var values = FormHelper.GetFormValueCodes(tableDic, Form, task);
			var invoice = CreateAPInvoice(Form, task, tableDic, Settings.SAPB1Mapping);

			// An explicit header Total decides on its own. Otherwise item Totals are summed with
			// null as 0, and then Total or Price*Qty is summed. Example: one item with null Total,
			// Price 10 and Qty -2 gives a first sum of 0, which is not negative, and a second of
			// -20, so a credit memo is posted.
			var isCredit = invoice.Total.HasValue
				? invoice.Total.Value < 0
				: (invoice.Items?.Sum(m => m.Total.GetValueOrDefault()) ?? 0) < 0
					|| invoice.Items?.Sum(m => m.Total ?? m.Price * m.Qty) < 0;

			using (var connector = _exporterFactory.CreateSAPB1Provider(Settings.SAPB1Settings))
			{
				// The cutoff is now minus seven days; null means no duplicate check is requested.
				var uniqueCheckDate = Settings.IsUniqueCheck ? DateTime.Now.Add(-CheckDuplicateInterval) : (DateTime?)null;

				SAPB1_PostInvoiceResult result = null;

				if (isCredit)
				{
					result = connector.PostAPCreditMemo(invoice, uniqueCheckDate);
				}
				else
				{
					result = connector.PostAPInvoice(invoice, uniqueCheckDate);
				}

				// A reported error becomes a DetailsException, so the export fails instead of
				// recording success.
				if (result?.ErrorMessage != null) throw new DetailsException(result.ErrorMessage, result.Exception);
				SetSuccessInfo(isCredit, result, SyncText.SAPB1_ResultAPCreditMemoDocument, SyncText.SAPB1_ResultAPInvoiceDocument);
			}

			return Task.FromResult(true);
		}

		/// <summary>
		/// Header mappings have an empty Table and line mappings have Table "Item". When itemsRow
		/// is given, it collects the row id of each line actually added, in order.
		/// </summary>
		public static SAPB1APInvoice CreateAPInvoice(IReadOnlyCollection<FieldMetaData> form, TaskWithNotes task,
			Dictionary<int, FieldMetaData> parentDic, TalraVan.DataContract.ExternalSourceMapping[] mapping, List<int> itemsRow = null)
		{
			var values = FormHelper.GetFormValues(parentDic, task);
			var invoice = new SAPB1APInvoice();

			foreach (var map in mapping.Where(m => m.Table == ""))
			{
				var field = form.FirstOrDefault(f => f.LocalId == map.FieldId);
				// A mapping applies only when its field exists in the form and the task has a
				// value for it.
				if (field != null && values.ContainsKey(map.FieldId)) FillInvoiceField(invoice, map.TableField, field.FieldType, values[map.FieldId]);
			}

			// Each item mapping's field is resolved through parentDic to its parent table, giving
			// the set of tables that hold mapped columns. Fields missing from parentDic are
			// dropped.
			var mapItemTable = mapping.Where(m => m.Table == "Item").Select(m => parentDic.ContainsKey(m.FieldId) ? parentDic[m.FieldId]?.LocalId : (int?) null).Where(m => m.HasValue).ToHashSet();

			foreach (var table in form.Where(f => f.IsTable && mapItemTable.Contains(f.LocalId)))
			{
				// Only the first form value for the table is read.
				var tableValue = task.Form.FirstOrDefault(f => f.Field?.Id == table.LocalId);

				if (tableValue?.Rows != null)
				{
					foreach (var r in tableValue.Rows)
					{
						var item = new SAPB1APInvoiceItem();
						// Values here are limited to the current table and row.
						var items = FormHelper.GetFormValues(parentDic, task, table.LocalId, r.Id);
						
						foreach (var map in mapping.Where(m => m.Table == "Item"))
						{
							var tableField = form.FirstOrDefault(f => f.LocalId == map.FieldId);
							if (tableField != null && items.ContainsKey(map.FieldId)) FillInvoiceItemField(item, map.TableField, tableField.FieldType, items[map.FieldId]);
						}

						// Rows that fill no invoice field are skipped, and their ids are not
						// recorded.
						if (!item.IsEmpty())
						{
							invoice.Items.Add(item);
							itemsRow?.Add(r.Id);
						}
					}
				}
			}

			return invoice;
		}

		private static void FillInvoiceField(SAPB1APInvoice invoice, string name, FieldTypeId fieldType, FormValue value)
		{
			// A null value leaves the field unchanged. Names not listed below are ignored.
			if (value == null) return;
			switch (name)
			{
				case "VendorId":
					invoice.VendorId = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value);
					break;

				case "PostingDate":
					invoice.PostingDate = FormHelper.ConvertToDate(value.GetObject());
					break;

				case "DueDate":
					invoice.DueDate = FormHelper.ConvertToDate(value.GetObject());
					break;

				case "InvoiceNumber":
					invoice.InvoiceNumber = value.GetText();
					break;

				case "Description":
					invoice.Description = value.GetText();
					break;

				case "DiscountPercent":
					invoice.DiscountPercent = FormHelper.GetDecimal(value);
					break;

				case "Total":
					invoice.Total = FormHelper.GetDecimal(value);
					break;

				case "PurchaseOrderNo":
					invoice.PurchaseOrderNo = value.GetText();
					break;

				case "PurchaseOrderDocNo":
					invoice.PurchaseOrderDocNo = FormHelper.ConvertToInt(value.GetObject());
					break;

				case "Buyer":
					invoice.BuyerPerson = value.GetText();
					break;

				case "Branch":
					if (fieldType == FieldTypeId.Catalog)
					{
						// A non-numeric "Id" column leaves BranchId unset; BranchName is not used
						// for catalog fields.
						if (int.TryParse(FormHelper.GetCatalogColumnValue(value, "Id"), out var code)) invoice.BranchId = code;
					}
					else
					{
						invoice.BranchName = value.GetText();
					}

					break;
			}
		}

		private static void FillInvoiceItemField(SAPB1APInvoiceItem invoiceItem, string name, FieldTypeId fieldType, FormValue value)
		{
			if (value == null) return;
			switch (name)
			{
				case "GLAccountId":
					invoiceItem.GLAccountId = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "GL Code", "Id");
					break;
				case "ItemCode":
					if (fieldType == FieldTypeId.Catalog)
					{
						// A catalog item fills both the code and the description from the "Id" and
						// "Name" columns.
						invoiceItem.ItemCode = FormHelper.GetCatalogColumnValue(value, 0, "Id");
						invoiceItem.ItemDescription = FormHelper.GetCatalogColumnValue(value, 0, "Name");
					}
					else
					{
						invoiceItem.ItemCode = value.GetText();
					}
					break;

				case "ItemDescription":
					// The result depends on mapping order. Once an earlier ItemCode mapping has
					// set a code, this mapping is ignored. If this mapping runs first, a later
					// catalog ItemCode overwrites the description.
					if(invoiceItem.ItemCode == null)
						invoiceItem.ItemDescription = value.GetText();
					break;

				case "Quantity":
					invoiceItem.Qty = FormHelper.GetDecimal(value, 3);
					break;

				case "Price":
					invoiceItem.Price = FormHelper.GetDecimal(value, 5);
					break;

				case "Total":
					invoiceItem.Total = FormHelper.GetDecimal(value);
					break;

				case "WarehouseCode":
					invoiceItem.WarehouseCode = FormHelper.GetCatalogIdColumnValueOrText(fieldType, value);
					break;

				case "BaseGRDocNum":
					invoiceItem.BaseGRDocNum = FormHelper.ConvertToInt(value.GetObject());
					break;

				case "BaseGRLineNo":
					invoiceItem.BaseGRLineNo = FormHelper.ConvertToInt(value.GetObject());
					break;
				case "TaxCode":
					invoiceItem.TaxCode = FormHelper.GetCatalogColumnOrTextValue(fieldType, value, 0, "Code", "Id");
					break;

				case "BatchNumber":
					invoiceItem.BatchNumber = value.GetText();
					break;

				case "BasePONumber":
					invoiceItem.BasePONumber = value.GetText();
					break;

				case "BasePODocNum":
					invoiceItem.BasePODocNum = FormHelper.ConvertToInt(value.GetObject());
					break;

				case "POLineNo":
					invoiceItem.POLineNo = FormHelper.ConvertToInt(value.GetObject());
					break;

				case "SkipPOLineLinking":
					// A null result, or a value that cannot be converted, becomes false.
					invoiceItem.SkipPOLineLinking = FormHelper.ConvertToBoolean(value.GetObject()) ?? false;
					break;
			}
		}
	}
}
