/*
 * Imports purchase orders found through an SAPB1 provider into the forms of register tasks.
 * DoImportAsync resolves the form field that holds the PO number and how that number is read, then
 * hands each register task to DoPurchaseOrderImportAsync through RegisterHelper. For each task a
 * fresh provider is created from the factory, the order is looked up, and header and line values
 * are mapped into form field changes. An optional check then compares a reference total with the
 * sum of the order lines. The task is then written back as Approved, or with only a message when
 * it has no PO number.
 */
using Connector.Interfaces;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TaskWithNotes = TalraVan.Models.LorlerexApi.TaskWithNotes;
using System.Runtime.CompilerServices;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Exceptions;

namespace ZenleMex.ImportExport
{
	internal class SAPB1PurchaseOrderImportProvider : ImportProvider, IImportProvider
	{
		/// <summary>
		/// Set once by the constructor and only read afterwards, so every task in a run shares the
		/// same form metadata, settings and factory.
		/// </summary>
		private int _formId;
		private List<FieldMetaData> _form;
		private ImportSettings _settings;
		private ApiCommunicator _api;
		private SyncItemsContainerV2 _container;
		private ExceptionProcessor _logger;
		private ISAPB1ExporterFactory _exporterFactory;

		public SAPB1PurchaseOrderImportProvider(
			   int formId,
			   List<FieldMetaData> form,
			   ImportSettings settings,
			   ApiCommunicator api,
			   SyncItemsContainerV2 container,
			   ExceptionProcessor logger,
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

		/// <summary>
		/// Always false, so callers are never told that tasks were modified.
		/// </summary>
		public bool HasModifiedTasks => false;

		public async Task DoImportAsync()
		{
			// Resolved once before any task is enumerated, so a null form or an unmapped number
			// field aborts the whole job instead of failing each task.
			var poNumberField = _form?.FirstOrDefault(x => x.LocalId == _settings.SourceNumberFieldId);
			if (poNumberField == null) throw new JobAbortException(SyncText.PONumberFieldNotMapped);
			// With no configured source, the number is matched against NumAtCard.
			var poNumberSource = (SAPB1PONumberSource?)_settings.SourceNumberSource ?? SAPB1PONumberSource.J_SAP_Field;

			await RegisterHelper.EnumerateRegisterTasks(_formId, _form, _settings, _api, _logger, async task =>
			{
				await DoPurchaseOrderImportAsync(task, poNumberField, poNumberSource);
			},
			SyncText.ImportTaskFetchError).ConfigureAwait(false);
		}

		private Task FinishImportWithErrorAsync(TaskWithNotes task, string message)
		{
			return ImportHelper.FinishImportWithErrorAsync(_api, task, message, _settings.StepFieldValue, _settings.ErrorApprovalPerson, _settings.ReturnStepOnError, _settings.SkipOtherStepsRerequest);
		}

		/// <summary>
		/// A blank PO number is not an error here: the task is still updated, with the message set
		/// and an empty change list. Exceptions thrown during lookup leave this method before the
		/// update.
		/// </summary>
		private async Task DoPurchaseOrderImportAsync(TaskWithNotes task, FieldMetaData poNumberField, SAPB1PONumberSource poNumberSource)
		{
			var changes = new List<FormFieldValue>();
			string message = null;
			var poNumber = task.Form?.FirstOrDefault(m => m.Field.Id == poNumberField.LocalId)?.Text;
			if (string.IsNullOrWhiteSpace(poNumber))
			{
				message = SyncText.PONumberNotSpecified;
			}
			else
			{
				// Each task gets its own provider, which is disposed at the end of this block.
				using (var sapB1Provider = _exporterFactory.CreateSAPB1Provider(_settings.SAPB1Settings))
				{
					var findRequest = new SAPB1FindDocumentRequest();
					switch (poNumberSource)
					{
						case SAPB1PONumberSource.J_SAP_Field:
							// NumAtCard is searched with the trimmed text, and the DocNum path
							// needs an integer. For example, "4512" sets DocNum to 4512, while
							// "PO-4512" throws.
							findRequest.NumAtCard = poNumber.Trim();
							break;
						case SAPB1PONumberSource.J_DocEntry:
							if (int.TryParse(poNumber, out var number)) findRequest.DocNum = number;
							else throw new Exception("Doc Num should be a number");
							break;
						default:
							throw new Exception($"Unsupported PO Number source '{poNumberSource}'");
					}

					var findResult = sapB1Provider.FindPurchaseOrder(findRequest);
					// A null result aborts the whole job, while the other lookup failures below
					// throw DetailsException.
					if (findResult == null) throw new JobAbortException("Find purchase order result is empty");
					if (findResult.ErrorMessage != null)
						throw new DetailsException(findResult.ErrorMessage, findResult.Exception);
					if (findResult.IsMultipleDocFound) throw new DetailsException(string.Format(SyncText.MultiplePODocsFoundWithNumber, findRequest.GetSearchNumberForLog()));
					if (!findResult.IsSingleDocFound || findResult.PurchaseOrder == null)
						throw new DetailsException(string.Format(SyncText.PODocsNotFoundWithNumber, findRequest.GetSearchNumberForLog()));

					var purchaseOrder = findResult.PurchaseOrder;
					// Only an order that is both closed and cancelled is rejected; a closed order
					// that is not cancelled is still imported.
					if ((purchaseOrder.Status ?? "").Equals("Close", StringComparison.InvariantCultureIgnoreCase) && purchaseOrder.Cancelled)
						throw new DetailsException(SyncText.PODocIsCancelled);

					// The line count lets FillMappedFields produce values for each order line. The
					// callback builds each single value.
					ImportHelper.FillMappedFields(changes, _form, task, _settings.SAPB1Mapping, purchaseOrder.Lines.Count,
						(field, mapping, rowId, lineIndex) => BuildFormFieldValue(field, mapping, purchaseOrder, rowId, lineIndex)
					);
					// Runs after the mapped fields so that it can reuse the header Total value
					// those fields produced.
					BuildForCheckTotalEquals(changes, task, purchaseOrder);
				}
			}

			await ImportHelper.UpdateTaskFormAsync(_api, task.Id, message, changes.ToArray(), ApprovalChoice.Approved,
				false);
		}

		/// <summary>
		/// Does nothing unless some header mapping targets CheckEqTotalResult. The reference total
		/// comes from the change built for the Total mapping (Amount, then Number). Without that
		/// change, it comes from the task's form field mapped as CheckEqTotalValue (Decimal, then
		/// DecimalNumber).
		/// </summary>
		private void BuildForCheckTotalEquals(List<FormFieldValue> changes, TaskWithNotes task, SAPB1_PurchaseOrder purchaseOrder)
		{
			var mappingsForCheckResult = _settings.SAPB1Mapping?.Where(m => m.TableField == "CheckEqTotalResult" && m.Table == "");
			if (mappingsForCheckResult?.Any() == true)
			{
				decimal? sapPOTotal = null;

				var totalMapping = _settings.SAPB1Mapping?.FirstOrDefault(m => m.TableField == "Total" && m.Table == "");
				var fromTas = changes.FirstOrDefault(m => m.FieldId == totalMapping?.FieldId);
				if (fromTas != null)
				{
					sapPOTotal = fromTas.Amount ?? fromTas.Number;
				}
				else
				{
					var totalReadMapping = _settings.SAPB1Mapping?.FirstOrDefault(m => m.TableField == "CheckEqTotalValue" && m.Table == "");
					var formVal = task.Form.FirstOrDefault(f => f.Field.Id == totalReadMapping?.FieldId);
					if (formVal != null)
					{
						sapPOTotal = formVal.Decimal ?? formVal.DecimalNumber;
					}
				}

				// Each line counts its Total, or Quantity times Price with missing parts as 0, and
				// the comparison is exact. For example, a line with Total 100 and a line with no
				// Total, quantity 2 and price 25 sum to 150, so a reference of 150 gives true. A
				// missing reference always gives false.
				var result = (sapPOTotal != null) && (sapPOTotal == purchaseOrder.Lines.Sum(m => m.Total ?? (m.Quantity ?? 0) * (m.Price ?? 0)));

				foreach (var eqTotalsMapping in mappingsForCheckResult)
				{
					var targetField = _form?.FirstOrDefault(x => x.LocalId == eqTotalsMapping.FieldId);
					// Only Checkmark and Text targets receive the result, as a checkmark or as
					// "Yes"/"No"; other field types are skipped.
					if (targetField?.FieldType == FieldTypeId.Checkmark)
						changes.Add(new FormFieldValue() { FieldId = eqTotalsMapping.FieldId, CheckMark = result.ToCheckmark() });
					else if (targetField?.FieldType == FieldTypeId.Text)
						changes.Add(new FormFieldValue() {  FieldId = eqTotalsMapping.FieldId, Text = result ? "Yes" : "No"});
				}
			}
		}
		/// <summary>
		/// Holds no resources, since each provider is disposed inside DoPurchaseOrderImportAsync.
		/// </summary>
		public void Dispose()
		{
		}

		public Task NotifyImportResultAsync()
		{
			// Nothing is reported after the import.
			return Task.CompletedTask;
		}

		/// <summary>
		/// Maps a single header field or order-line field to a form value. It returns null for a
		/// missing mapping, for the CheckEq keys (filled by BuildForCheckTotalEquals) and for a
		/// line index that is absent or out of range. An unrecognized table or field still yields a
		/// value built from a null raw value.
		/// </summary>
		private static FormFieldValue BuildFormFieldValue(FieldMetaData field, ExternalSourceMapping mapping, SAPB1_PurchaseOrder purchaseOrder, int? rowId, int? lineIndex)
		{
			if (mapping == null) return null;
			object rawValue = null;
			if (mapping.Table == "")
			{
				switch (mapping.TableField)
				{
					case "PurchaseOrderNo": rawValue = purchaseOrder?.PurchaseOrderNo; break;
					case "DocEntryID":      rawValue = purchaseOrder?.Id; break;
					case "DocNum":          rawValue = purchaseOrder?.DocNum; break;
					// Catalog fields take the vendor id, and other field types take the name,
					// falling back to the id when the name is null.
					case "Vendor":          rawValue = field.FieldType == FieldTypeId.Catalog ? purchaseOrder?.VendorId : (purchaseOrder?.VendorName ?? purchaseOrder?.VendorId); break;
					case "PostingDate":     rawValue = purchaseOrder?.CreationDate; break;
					case "DueDate":         rawValue = purchaseOrder?.DueDate; break;
					case "DocDate":         rawValue = purchaseOrder?.DocumentDate; break;
					case "Remarks":         rawValue = purchaseOrder?.Remarks; break;
					case "Total":           rawValue = purchaseOrder?.Total; break;
					case "TotalDiscount":   rawValue = purchaseOrder?.TotalDiscount; break;
					case "DiscountPercent": rawValue = purchaseOrder?.DiscountPercent; break;
					case "Status":          rawValue = purchaseOrder?.Status; break;
					// As with Vendor, Catalog fields take the branch id and other field types take
					// the branch name, but here there is no fallback to the id.
					case "Branch":          rawValue = field.FieldType == FieldTypeId.Catalog ? purchaseOrder?.BranchId : purchaseOrder?.BranchName; break;
					case "CheckEqTotalValue":
					case "CheckEqTotalResult":
						return null;
				}
			}
			else if (mapping.Table == "Item")
			{
				// ReSharper disable once PossibleNullReferenceException
				if (lineIndex == null || lineIndex >= purchaseOrder.Lines.Count) return null;

				// The index was bounds-checked just above, but the line object itself may still be
				// null, hence the null-conditional reads.
				var item = purchaseOrder.Lines[(int)lineIndex];
				switch (mapping.TableField)
				{
					case "LineNo": rawValue = item?.LineNo; break;
					case "Status": rawValue = item?.Status; break;
					case "ItemCode": rawValue = item?.ItemCode; break;
					case "ItemDescription": rawValue = item?.ItemDescription; break;
					case "WarehouseCode": rawValue = item?.WarehouseCode; break;
					case "Quantity": rawValue = item?.Quantity; break;
					case "Price": rawValue = item?.Price; break;
					case "Total": rawValue = item?.Total; break;
					case "TaxCode": rawValue = item?.TaxCode; break;
					case "TaxTotal": rawValue = item?.TaxTotal; break;
					case "PurchaseOrderNo": rawValue = item?.PurchaseOrderNo; break;
					case "BatchNumber": rawValue = item?.BatchNumber; break;
					case "BatchQuantity": rawValue = item?.BatchQuantity; break;
					case "AccountCode": rawValue = item?.AccountCode; break;
					// OpenQuantity is read from RemainingOpenQuantity.
					case "OpenQuantity": rawValue = item?.RemainingOpenQuantity; break;
					case "UnitsOfMeasurment": rawValue = item?.UnitsOfMeasurment; break;
					case "UoMCode": rawValue = item?.UoMCode; break;
					case "Unit": rawValue = item?.Unit; break;
				}
			}

			var result = new FormFieldValue
			{
				FieldId = field.LocalId,
				RowId = rowId,
			};
			// Converts the raw value according to the field's type, with the field name passed
			// along.
			ImportHelper.FillFormFieldValue(result, field.FieldType, field.Name, rawValue);
			return result;
		}
	}
}
