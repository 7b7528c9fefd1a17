/*
 * Imports QuickBooks purchase orders into task forms in two phases that share the container's
 * pending-task set as a lock. DoImportAsync walks the register's tasks and re-fetches each one.
 * For each task that TaskHelper.IsApprovedOnStep does not report as approved, it reads the PO
 * number, marks the task pending and sends a request through the exporter factory's callback.
 * ProcessResultAsync later receives the result and re-fetches the task. It either writes mapped
 * header and line values into the form or finishes the task with an error, and it always deletes
 * captured screen files and clears the pending mark.
 */
using Connector.Interfaces;
using Newtonsoft.Json;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.QBExport;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using ZenleMex.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
	/// <summary>
	/// Settings, form metadata and the API are fixed at construction; the only per-run state is the
	/// inherited LineWasReadCount and the container's pending set.
	/// </summary>
	class QBPOImportProvider : ImportProvider, IImportProvider, IDisposable
	{
		private readonly int _formId;
		private readonly List<FieldMetaData> _form;
		private readonly ImportSettings _settings;
		private readonly ApiCommunicator _api;
		private readonly SyncItemsContainerV2 _container;
		private readonly ExceptionProcessor _logger;
		private readonly IQBExporterFactory _exporterFactory;
		private bool _hasModifiedTasks = false;

		public QBPOImportProvider(
			int formId,
			List<FieldMetaData> form,
			ImportSettings settings,
			ApiCommunicator api,
			SyncItemsContainerV2 container,
			ExceptionProcessor logger,
			IQBExporterFactory exporterFactory)
		{
			_formId = formId;
			_form = form;
			_settings = settings;
			_api = api;
			_container = container;
			_logger = logger;
			_exporterFactory = exporterFactory;
		}

		public bool HasModifiedTasks => _hasModifiedTasks;

		public async Task DoImportAsync()
		{
			// Each register task goes through this callback; SyncText.MatchTaskFetchError is
			// handed to the enumerator as the message for a failed fetch.
			await RegisterHelper.EnumerateRegisterTasks(_formId, _form, _settings, _api, _logger, async task =>
			{
				TaskWithNotes currentTask = null;
				try
				{
					// A task stays pending from the moment its request is sent until
					// ProcessResultAsync removes it, so later passes skip it instead of queueing a
					// second request.
					if (_container.PendingTasks.IsPending(_formId, task.Id))
					{
						_logger.Log($"Task {task.Id} is already being imported, skipping.");
						return;
					}

					GetTaskResponse taskResponse = null;
					try
					{
						// Any fetch exception is discarded here; it and an empty response both end
						// up as the JobAbortException below, carrying the task id.
						taskResponse = await _api.GetTaskOrThrowAsync(task.Id);
					}
					catch (Exception) { }

					if (taskResponse?.TaskWithNotes == null)
						throw new JobAbortException(string.Format(SyncText.MatchTaskGetError, task.Id));

					currentTask = taskResponse.TaskWithNotes;
					// Only tasks for which IsApprovedOnStep, checked against the current user's
					// id, returns false are imported and counted in LineWasReadCount; the others
					// are passed over without a log line.
					if (!TaskHelper.IsApprovedOnStep(
						taskResponse.TaskWithNotes, _settings.StepFieldValue, _container?.User?.Id))
					{
						_logger.Log($"Task #{task.Id} found. Processing import...");
						LineWasReadCount++;
						await DoPOImportAsync(taskResponse.TaskWithNotes);
					}
				}
				catch (JobAbortException ex)
				{
					// If the fetch failed, currentTask is still null, so the register's own task
					// object is finished with the error. The abort is then rethrown out of the
					// callback.
					await FinishImportWithErrorAsync(currentTask ?? task, ex.Message);
					throw;
				}
				catch (Exception ex)
				{
					// Any other failure finishes the task with its message and is logged in full,
					// and the callback returns normally.
					await FinishImportWithErrorAsync(currentTask ?? task, ex.Message);
					await _logger.LogErrorAsync(ex.ToString());
				}
			}, SyncText.MatchTaskFetchError);
		}

		/// <summary>
		/// Uses the configured step value, error approver, return step and re-request flag, the
		/// same values copied into each request for ProcessResultAsync.
		/// </summary>
		private Task FinishImportWithErrorAsync(TaskWithNotes task, string message)
		{
			return ImportHelper.FinishImportWithErrorAsync(
				_api, task, message,
				_settings.StepFieldValue, _settings.ErrorApprovalPerson,
				_settings.ReturnStepOnError, _settings.SkipOtherStepsRerequest);
		}
		/// <summary>
		/// A form without a "PO Number" field code throws JobAbortException from GetFieldByCode,
		/// which DoImportAsync rethrows after finishing the task. A blank PO number skips
		/// QuickBooks and updates the task form with no changes and a null message, as approved and
		/// left open.
		/// </summary>
		private async Task DoPOImportAsync(TaskWithNotes task)
		{
			int poNumberFieldId = GetFieldByCode("PO Number");
			List<FormFieldValue> changes = new List<FormFieldValue>();
			string message = null;

			// Find PO number
			string poNumber = task.Form?.FirstOrDefault(m => m.Field.Id == poNumberFieldId)?.Text;
			if (!string.IsNullOrWhiteSpace(poNumber))
			{
				// Maps table fields for GetFormValueCodes, which supplies the form values used to
				// pick the company file.
				Dictionary<int, FieldMetaData> parentDic = FormHelper.GetTableDic(_form);
				QBPOImportRequest request = new QBPOImportRequest();
				request.PONumber = poNumber;
				request.TaskId = task.Id;

				request.FormId = _formId;
				request.FormName = _settings.Name;
				request.SyncId = _settings.Id;

				// With a data source configured, the file and company names come from the task and
				// the container. Otherwise only the file name is derived from the form values and
				// settings, and CompanyName stays unset.
				if (_settings.QBDataSourceId != null)
				{
					QBHelper.GetCompanyFileNameForFormWithDataSource(_form, task, _settings.QBDataSourceId,
						_settings.QBDataSourceFieldId, _container, out string requestFileName, out string requestCompanyName);
					request.FileName = requestFileName;
					request.CompanyName = requestCompanyName;
				}
				else
				{
					request.FileName = QBHelper.GetCompanyFileNameFromForm(
					FormHelper.GetFormValueCodes(parentDic, _form, task), _settings);
					if (request.FileName != _settings.Database)
						_logger.Log($"Import PO for task #{request.TaskId} using '{request.FileName}' company file.");
				}

				// These settings travel in the request because the static ProcessResultAsync has
				// no access to this instance's settings.
				request.StepFieldValue = _settings.StepFieldValue;
				request.ErrorApprovalPerson = _settings.ErrorApprovalPerson;
				request.ReturnStepOnError = _settings.ReturnStepOnError;
				request.SkipOtherStepsRerequest = _settings.SkipOtherStepsRerequest;
				request.Mapping = _settings.QBMapping;

				var callback = _exporterFactory.GetServiceClientCallback();
				// AddIfNotPending both checks and takes the lock. If there is no callback, or the
				// task is already pending, nothing is sent and nothing is logged.
				if (callback != null && _container.PendingTasks.AddIfNotPending(_formId, task.Id))
				{
					try
					{
						callback.DoQuickBooksPOImport(request);
					}
					catch (Exception ex)
					{
						// The lock is released on a failed send so a later pass can retry. An
						// aborted channel also drops the cached callback and ends quietly. Other
						// errors reach DoImportAsync's general catch.
						_container.PendingTasks.Remove(_formId, task.Id);
						if (ex is System.ServiceModel.CommunicationObjectAbortedException)
						{
							_exporterFactory.ClearServiceClientCallback();
							return;
						}
						else
						{
							throw;
						}
					}
					// Logged only after the send returned without throwing.
					_logger.Log($"Task {task.Id} is queued for import purchase order from QuickBooks");
				}
			}
			else
			{
				// Clear field messages
				await ImportHelper.UpdateTaskFormAsync(_api, task.Id, message,
					changes.ToArray(), ApprovalChoice.Approved, closeAfterImport: false);
			}
		}

		/// <summary>
		/// Matches on the metadata Code and returns its LocalId, or null when no field has that
		/// code.
		/// </summary>
		private int? FindFieldByCode(string code)
		{
			var metaData = _form.FirstOrDefault(x => x.Code == code);
			return metaData?.LocalId;
		}

		/// <summary>
		/// The throwing form of FindFieldByCode, for fields the import cannot run without.
		/// </summary>
		private int GetFieldByCode(string code)
		{
			var id = FindFieldByCode(code);
			if (!id.HasValue)
				throw new JobAbortException(string.Format(SyncText.MatchFieldCodeNotFound, code));
			return id.Value;
		}

		/// <summary>
		/// Holds no resources of its own, so there is nothing to release.
		/// </summary>
		public void Dispose()
		{
		}

		/// <summary>
		/// Results arrive through ProcessResultAsync instead, so there is nothing to report here.
		/// </summary>
		public Task NotifyImportResultAsync()
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Both the result and its Request must be non-null, because the finally block reads
		/// Request to release the lock. An InvalidNetworkObject error skips all task work, but the
		/// files are still deleted and the lock is still released.
		/// </summary>
		public static async Task ProcessResultAsync(ApiCommunicator api, SyncItemsContainerV2 container,
			QBPOImportResult importResult, int logFormHash)
		{
			if (importResult == null)
				throw new ArgumentNullException(nameof(importResult));
			if (importResult.Request == null)
				throw new ArgumentNullException(nameof(importResult.Request));

			// Read before the try so the finally block can delete the screenshots on every path,
			// including after they are attached to an error.
			string[] capturedScreenFiles = importResult.CapturedScreenFiles;
			TaskWithNotes currentTask = null;
			try
			{
				// An error code becomes an exception built by QBTools.BuildErrorDescription, and a
				// bare message becomes a DetailsException. Both land in the catch below, which
				// attaches the screenshots.
				if (importResult.ErrorCode != Connector.Interfaces.QBProcessorError.InvalidNetworkObject)
				{
					// Get task
					GetTaskResponse taskResponse = null;
					Exception error = null;
					try
					{
						taskResponse = await api.GetTaskOrThrowAsync(importResult.Request.TaskId);
					}
					catch (Exception ex)
					{
						error = ex;
					}
					// A fetch failure is turned into a JobRetryException with the underlying
					// message appended, and the catch below handles it like any other error.
					if (taskResponse?.TaskWithNotes == null)
						throw new JobRetryException($"Cannot get task {importResult.Request.TaskId}" +
							(error == null ? string.Empty : ": " + error.Message));
					currentTask = taskResponse.TaskWithNotes;

					// Write to Lorlerex form row
					if (importResult.ErrorCode != null || importResult.ErrorMessage != null)
					{
						// Error: write an error message
						if (importResult.ErrorCode != null)
							throw new Exception(QBTools.BuildErrorDescription(importResult.ErrorCode.Value,
								importResult.ErrorMessage, SyncText.QB_UnablePOImportWithDetails));
						throw new DetailsException(string.Format(SyncText.QB_UnablePOImportWithDetails,
							importResult.ErrorMessage));
					}
					else if (importResult.PurchaseOrderNotFound)
					{
						// A missing PO finishes the task with its own message and no screenshot
						// attachments, and it is not logged as an error.
						string message = "PO number " + importResult.Request.PONumber + " not found";
						await ImportHelper.FinishImportWithErrorAsync(api, currentTask, message,
							importResult.Request.StepFieldValue, importResult.Request.ErrorApprovalPerson,
							importResult.Request.ReturnStepOnError, importResult.Request.SkipOtherStepsRerequest);
					}
					else
					{
						// Get form
						int formId = importResult.Request.FormId;
						// Looks the form up through the container, giving it api.GetFormsAsync as
						// the loader; the container's metadata is used rather than this
						// instance's.
						var formInformation = await container.FindFormAsync(formId, () => api.GetFormsAsync());
						if (formInformation == null)
							throw new JobAbortException(SyncText.ImportFormAccessError, formId);

						// Fill form with mapped fields
						List<FormFieldValue> changes = new List<FormFieldValue>();
						FillMappedFields(changes, formInformation.Fields, currentTask, importResult.Request.Mapping,
							importResult.PurchaseOrder, importResult.Request.CompanyName);

						await ImportHelper.UpdateTaskFormAsync(api, importResult.Request.TaskId,
							null, changes.ToArray(), ApprovalChoice.Approved, closeAfterImport: false);
					}
				}
			}
			catch (Exception ex)
			{
				// Both the log line and the task note cover every failure inside the try,
				// including the JobRetryException above.
				var message = $"Unable to import PO '{importResult?.Request?.PONumber}'" +
					$", task #{importResult?.Request?.TaskId}: {ex.Message}";
				TalraVan.Logging.Logger.Error(message, logFormHash);

				await ImportHelper.FinishImportWithErrorAsync(api, currentTask, ex.Message,
					importResult.Request.StepFieldValue, importResult.Request.ErrorApprovalPerson,
					importResult.Request.ReturnStepOnError, importResult.Request.SkipOtherStepsRerequest,
					attachments: capturedScreenFiles);
			}
			finally
			{
				// Remove captured screen files
				ApiHelpers.DeleteFiles(capturedScreenFiles);

				// Unlock task
				container.PendingTasks.Remove(importResult.Request.FormId, importResult.Request.TaskId);
			}
		}

		/// <summary>
		/// Does nothing if there are no mappings or no purchase order. Mapped fields are grouped by
		/// their parent table, and fields outside any table share the null key.
		/// </summary>
		private static void FillMappedFields(List<FormFieldValue> changes, List<FieldMetaData> form,
			TaskWithNotes task, ExternalSourceMapping[] mappings, QBPurchaseOrder purchaseOrder, string companyName)
		{
			if (mappings == null)
				return;
			if (purchaseOrder == null)
				return;

			// Group mapped fields by table id
			var mappedFormFieldGroups = form
				.Where(f => mappings.Any(m => m.FieldId == f.LocalId))
				.GroupBy(f => ToParentTable(form, f.ParentId))
				.ToArray();

			// Fill form
			foreach (var mappedFormFieldGroup in mappedFormFieldGroups)
			{
				// Top-level fields use only mappings whose Table is "", so a field mapped solely
				// to an Item column gets a null mapping and is dropped.
				if (mappedFormFieldGroup.Key == null)
				{
					// Not in table field
					// Fill simple field
					var changedFormValues = mappedFormFieldGroup
						.Select(f => BuildFormFieldValue(f, mappings.FirstOrDefault(
							m => m.FieldId == f.LocalId && m.Table == ""), purchaseOrder, null, null, companyName))
						.ToArray();

					changes.AddRange(changedFormValues.Where(v => v != null));
				}
				else
				{
					// In table field
					// Fetch table rows
					var taskFormValue = task.Form.FirstOrDefault(f => f.Field.Id == mappedFormFieldGroup.Key.Value);
					// Existing row ids are reused in order; a table with no value or no rows
					// starts empty.
					var rowInfos = taskFormValue?.Rows?.Select(m => new RowInfo() { Id = m.Id }).ToList();
					if (rowInfos == null)
					{
						// Not found
						// Start with an empty row list
						rowInfos = new List<RowInfo>();
					}

					// Trace: existing rows [5, 9] with 3 items gives rowId 5, then 9, then a new
					// row 10. With no rows it gives 0, 1, 2. The final row list keeps ids up to
					// the last rowId, so rows [5, 9, 12] with 2 items keep 5 and 9 and leave out
					// 12.
					int rowId = -1;

					// Fill dictionary row ids
					for (int i = 0; i < purchaseOrder.Items.Count; i++)
					{
						if (i < rowInfos.Count)
							rowId = rowInfos[i].Id;
						else
						{
							// New ids continue one past the last id used, starting at 0 when the
							// table had no rows.
							rowInfos.Add(new RowInfo() { Id = ++rowId });
						}

						// Fill simple field
						var changedFormValues = mappedFormFieldGroup
							.Select(f => BuildFormFieldValue(f, mappings.FirstOrDefault(m => m.FieldId == f.LocalId),
							purchaseOrder, rowId, purchaseOrder.Items[i], companyName))
							.ToArray();
						// Column mappings here are matched by field id alone, so a header mapping
						// on a column repeats the PO header value in every row. Columns with no
						// mapping return null and are left out.
						changes.AddRange(changedFormValues.Where(v => v != null));
					}

					// Build changed rows
					changes.Add(new FormFieldValue()
					{
						FieldId = mappedFormFieldGroup.Key.Value,
						Rows = rowInfos.Where(m => m.Id <= rowId).ToArray(),
					});
				}
			}
		}

		/// <summary>
		/// Returns the parent id only when that parent exists in the form and is a table. A nested
		/// non-table parent counts as top-level.
		/// </summary>
		private static int? ToParentTable(List<FieldMetaData> form, int? parentId)
		{
			if (parentId == null)
				return null;
			if (form.FirstOrDefault(f => f.LocalId == parentId)?.IsTable != true)
				return null;
			return parentId;
		}

		/// <summary>
		/// A null mapping means the field is not mapped. An unknown Table or TableField still
		/// builds a value, with a null content.
		/// </summary>
		private static FormFieldValue BuildFormFieldValue(FieldMetaData field, ExternalSourceMapping mapping,
			QBPurchaseOrder purchaseOrder, int? rowId, QBPurchaseOrderItem purchaseOrderItem, string companyName)
		{
			if (mapping == null)
				return null; // Unused field

			object fieldValue = null;
			// Header values come from the purchase order. ListID-style keys go through
			// QBCatalogKey.BuildForCompany with the company name, which can be null when no data
			// source is set.
			if (mapping.Table == "")
			{
				switch (mapping.TableField)
				{
					case "TimeCreated":
						fieldValue = purchaseOrder?.TimeCreated;
						break;
					case "TimeModified":
						fieldValue = purchaseOrder?.TimeModified;
						break;
					case "VendorRef.ListID":
						fieldValue = QBCatalogKey.BuildForCompany(purchaseOrder?.VendorID, companyName);
						break;
					case "VendorRef.FullName":
						fieldValue = purchaseOrder?.VendorName;
						break;
					case "DueDate":
						fieldValue = purchaseOrder?.DueDate;
						break;
					case "ExpectedDate":
						fieldValue = purchaseOrder?.ExpectedDate;
						break;
					case "TotalAmount":
						fieldValue = purchaseOrder?.TotalAmount;
						break;
					case "Memo":
						fieldValue = purchaseOrder?.Memo;
						break;
					case "Transaction":
						fieldValue = purchaseOrder?.Transaction;
						break;
					case "VendorMsg":
						fieldValue = purchaseOrder?.VendorMessage;
						break;
					case "ShipToAddress":
						fieldValue = purchaseOrder?.ShipToAddress;
						break;
					case "ShipToCity":
						fieldValue = purchaseOrder?.ShipToCity;
						break;
					case "ShipToState":
						fieldValue = purchaseOrder?.ShipToState;
						break;
					case "ShipToPostalCode":
						fieldValue = purchaseOrder?.ShipToPostalCode;
						break;
					case "ShipToCountry":
						fieldValue = purchaseOrder?.ShipToCountry;
						break;
					case "ShipToNote":
						fieldValue = purchaseOrder?.ShipToNote;
						break;
					case "LinesTotalAmount":
						fieldValue = purchaseOrder?.LinesTotalAmount;
						break;
					case "ShipToEntityRef.FullName":
						fieldValue = purchaseOrder?.DropShipToName;
						break;
					case "Terms.ListID":
						fieldValue = QBCatalogKey.BuildForCompany(purchaseOrder?.TermsID, companyName);
						break;
					case "Terms.FullName":
						fieldValue = purchaseOrder?.TermsName;
						break;
				}
			}
			else if (mapping.Table == "Item")
			{
				switch (mapping.TableField)
				{
					case "TxnLineID":
						fieldValue = purchaseOrderItem?.LineID;
						break;
					case "ItemRef.ListID":
						fieldValue = QBCatalogKey.BuildForCompany(purchaseOrderItem?.ID, companyName);
						break;
					case "ItemRef.FullName":
						fieldValue = purchaseOrderItem?.Name;
						break;
					case "Desc":
						fieldValue = purchaseOrderItem?.Description;
						break;
					case "Rate":
						fieldValue = purchaseOrderItem?.Rate;
						break;
					case "Amount":
						fieldValue = purchaseOrderItem?.Amount;
						break;
					case "Quantity":
						fieldValue = purchaseOrderItem?.Quantity;
						break;
					case "ReceivedQuantity":
						fieldValue = purchaseOrderItem?.ReceivedQuantity;
						break;
					case "UnbilledQuantity":
						fieldValue = purchaseOrderItem?.UnbilledQuantity;
						break;
					case "Customer.ListID":
						fieldValue = QBCatalogKey.BuildForCompany(purchaseOrderItem?.CustomerID, companyName);
						break;
					case "Customer.FullName":
						fieldValue = purchaseOrderItem?.CustomerName;
						break;
					case "Class.ListID":
						fieldValue = QBCatalogKey.BuildForCompany(purchaseOrderItem?.ClassID, companyName);
						break;
					case "Class.FullName":
						fieldValue = purchaseOrderItem?.ClassName;
						break;
					case "UnitOfMeasure":
						fieldValue = purchaseOrderItem?.UnitOfMeasure;
						break;
					case "ManufacturerPartNumber":
						fieldValue = purchaseOrderItem?.ManufacturerPartNumber;
						break;
					case "ServiceDate":
						fieldValue = purchaseOrderItem?.ServiceDate;
						break;
					case "SalesTaxCode.FullName":
						fieldValue = purchaseOrderItem?.SalesTaxCodeName;
						break;
					case "InventorySiteLocation.FullName":
						fieldValue = purchaseOrderItem?.InventorySiteLocationName;
						break;
					case "IsBilled":
						fieldValue = purchaseOrderItem?.IsBilled;
						break;
					case "OverrideUOMSet.FullName":
						fieldValue = purchaseOrderItem?.OverrideUOMSetName;
						break;
					case "Other1":
						fieldValue = purchaseOrderItem?.Other1;
						break;
					case "Other2":
						fieldValue = purchaseOrderItem?.Other2;
						break;
					// Trace: Description "Widget" with Other2 "Blue" gives "Widget", a newline,
					// then "Blue". A blank Other2 gives just "Widget".
					case "Desc+Other2":
						fieldValue = purchaseOrderItem?.Description +
							(string.IsNullOrWhiteSpace(purchaseOrderItem?.Other2)
							? "" : Environment.NewLine + purchaseOrderItem?.Other2);
						break;
					// Trace: Quantity 10 and ReceivedQuantity 4 give 6. If either one is null, the
					// result is null.
					case "Backordered":
						fieldValue = purchaseOrderItem?.Quantity != null && purchaseOrderItem?.ReceivedQuantity != null
							? purchaseOrderItem.Quantity.Value - purchaseOrderItem.ReceivedQuantity.Value
							: (decimal?)null;
						break;
				}
			}

			// Build changed row
			var changedValue = new FormFieldValue() { FieldId = field.LocalId, RowId = rowId };
			ImportHelper.FillFormFieldValue(changedValue, field.FieldType, field.Name, fieldValue);
			return changedValue;
		}
	}
}
