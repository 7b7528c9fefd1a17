/*
 * Runs goods-receipt matching for invoice tasks on a form: tasks are enumerated and filtered
 * first, and then each remaining task is checked against purchase orders and receipts fetched
 * through a connector proxy. DoImportAsync collects the tasks that are not yet approved on the
 * configured step. It then builds the field metadata, the data source and the connection settings
 * once, and passes them to DoGRMatchingAsync for every collected task. DoGRMatchingAsync writes
 * the receipt values into the mapped form fields, and it approves or rejects a task or leaves it
 * waiting. In real-time mode, waiting tasks are recorded in the container's shared pending set so
 * that later real-time runs skip them until a decision is made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Connector.Client;
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using DataContract = TalraVan.DataContract;

namespace ZenleMex.ImportExport
{
	internal class InfVGRMatchingProvider : ImportProvider, IImportProvider, IDisposable
	{
		readonly int _formId;
		readonly List<FieldMetaData> _form;
		readonly ImportSettings _settings;
		readonly ApiCommunicator _api;
		readonly SyncItemsContainerV2 _container;
		readonly ExceptionProcessor _logger;
		readonly bool _isRealTime;

		public InfVGRMatchingProvider(
			int formId,
			List<FieldMetaData> form,
			ImportSettings settings,
			ApiCommunicator api,
			SyncItemsContainerV2 container,
			ExceptionProcessor logger,
			bool isRealTime)
		{
			_formId = formId;
			_form = form;
			_settings = settings;
			_api = api;
			_container = container;
			_logger = logger;
			_isRealTime = isRealTime;
		}

		/// <summary>
		/// This provider never reports modified tasks; its changes go straight to the API through
		/// ImportHelper.UpdateTaskFormAsync.
		/// </summary>
		public bool HasModifiedTasks => false;

		public async Task DoImportAsync()
		{
			var matchingTasks = new List<TaskWithNotes>();

			await RegisterHelper.EnumerateRegisterTasks(_formId, _form, _settings, _api, _logger, async task =>
			{
				TaskWithNotes currentTask = null;

				try
				{
					// Real-time runs skip tasks already recorded as waiting for receipts. Other
					// runs still process them and remove them from the set once they are decided.
					if (_isRealTime && _container.PendingPaidStatusTasks.IsPending(_formId, task.Id))
						return;

					GetTaskResponse taskResponse = null;

					// A failed fetch is swallowed here so that it surfaces below as a
					// JobAbortException with the ReadTaskError text, which aborts the whole run.
					try
					{
						taskResponse = await _api.GetTaskOrThrowAsync(task.Id);
					}
					catch (Exception)
					{
					}

					currentTask = taskResponse?.TaskWithNotes
					              ?? throw new JobAbortException(string.Format(SyncText.ReadTaskError, task.Id), (Exception)null);

					// Only tasks for which IsApprovedOnStep returns false for the container user
					// are counted and matched.
					if (TaskHelper.IsApprovedOnStep(currentTask, _settings.StepFieldValue, _container?.User?.Id) == false)
					{
						LineWasReadCount++;

						matchingTasks.Add(currentTask);
					}
				}
				catch (JobAbortException ex)
				{
					// The task is finished with an error first, and then the abort is rethrown to
					// stop the enumeration. Other exceptions only fail this one task and are
					// logged.
					await FinishImportWithErrorAsync(currentTask ?? task, ex.Message);
					throw;
				}
				catch (Exception ex)
				{
					await FinishImportWithErrorAsync(currentTask ?? task, ex.Message);
					await _logger.LogErrorAsync(ex.ToString());
				}
			}, SyncText.MatchTaskFetchError);

			// Nothing to match, so no data source lookup or proxy creation happens.
			if (matchingTasks.Any() == false)
				return;

			try
			{
				var invoiceFormFields = GetInvoiceFormFields();
				var dataSource = _container.FindInfVDataSource(_settings.DataSourceId)
				         ?? throw new Exception(SyncText.DataSourceNotFound);
				var connectionSettings = InfVHelper.BuildConnectionSettings(dataSource);

				// One X86 proxy is shared by all matching tasks and is disposed after the loop.
				using (var proxy = ConnectorFactory.CreateProxy<IInfVProviderAsync>(PlatformBitness.X86))
				{
					foreach (var task in matchingTasks)
					{
						try
						{
							var isOk = await DoGRMatchingAsync(task, invoiceFormFields, proxy.Connector, connectionSettings);

							// A true result means the task was approved or rejected, so it leaves
							// the pending set. A task still waiting is added only in real-time
							// mode.
							if (isOk)
								_container.PendingPaidStatusTasks.Remove(_formId, task.Id);
							else if (_isRealTime)
								_container.PendingPaidStatusTasks.AddIfNotPending(_formId, task.Id);
						}
						catch (JobAbortException ex)
						{
							await FinishImportWithErrorAsync(task, ex.Message);
							throw;
						}
						catch (Exception ex)
						{
							await FinishImportWithErrorAsync(task, ex.Message);
							await _logger.LogErrorAsync(ex.ToString());
						}
					}
				}
			}
			catch (JobAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				await _logger.LogErrorAsync(ex.ToString());
			}
		}

		/// <summary>
		/// Passes the step, the error approver, the return step and the rerequest settings so that
		/// every failure path finishes the task the same way.
		/// </summary>
		Task FinishImportWithErrorAsync(TaskWithNotes task, string message) =>
			ImportHelper.FinishImportWithErrorAsync(
				_api,
				task,
				message,
				_settings.StepFieldValue,
				_settings.ErrorApprovalPerson,
				_settings.ReturnStepOnError,
				_settings.SkipOtherStepsRerequest);

		/// <summary>
		/// Returns true only when the task was approved or rejected; false means it is still
		/// waiting. Lookup failures and missing orders throw to the caller.
		/// </summary>
		async Task<bool> DoGRMatchingAsync(
			TaskWithNotes task,
			InvoiceFormFields invoiceFormFields,
			IInfVProviderAsync connector,
			InfVConnectionSettings connectionSettings)
		{
			var changes = new List<FormFieldValue>();
			var approval = ApprovalChoice.Waiting;
			string message = null;

			var poNumberFormValue = TaskHelper.GetTextByFieldId(task, invoiceFormFields.PONumber.LocalId)?.Trim();

			// A null result means no usable PO number. The task then stays waiting with a message,
			// and the timeout check below can still reject it.
			var poNumbers = InfVMultiNumberPOHelper.ParseNumbers(poNumberFormValue);

			if (poNumbers == null)
			{
				message = SyncText.PONumberNotSpecified;
			}
			else
			{
				var loadedOrders = new List<InfVFindPurchaseOrderResult>();

				foreach (var poNumber in poNumbers)
				{
					var findRequest = new InfVFindPurchaseOrderRequest
					{
						PurchaseOrderID = poNumber,
						LoadPurchaseReceipts = true,
						LoadInvoicesLines = true,
					};

					var result = connector.FindPurchaseOrder(findRequest, connectionSettings);

					// A connector error and a missing order both fail the whole task, so matching
					// never runs against a partial set of orders.
					if (result.ErrorMessage != null)
						throw new Exception(string.Format(SyncText.InfV_FailedToGetPurchaseOrder, task.Id, result.ErrorMessage));

					if (result.NotFound)
						throw new DetailsException(string.Format(SyncText.PODocsNotFoundWithNumber, poNumber));

					loadedOrders.Add(result);
				}

				var invoiceRows = GetInvoiceDetailsRows(task, invoiceFormFields, poNumberFormValue);

				foreach (var invoiceRow in invoiceRows)
				{
					// Rows without a line number keep a null Receipt, so their mapped fields
					// resolve to null and they are left out of the arrival check.
					if (invoiceRow.Item_LineNo != null)
					{
						var loadedOrder = loadedOrders
							.FirstOrDefault(m => m.PurchaseOrder.OrderID == invoiceRow.Item_PurchaseOrderID);

						if (loadedOrder == null)
							throw new DetailsException(string.Format(SyncText.InfV_OrderIsNotLoaded, invoiceRow.Item_LineNo, invoiceRow.Item_PurchaseOrderID));

						// Takes the first receipt for this order line that the loaded order does
						// not already count as invoiced.
						invoiceRow.Receipt = loadedOrder.PurchaseReceipts?
							.Where(m => m.PurchaseOrderLineNo == invoiceRow.Item_LineNo && loadedOrder.IsReceiptInvoiced(m) == false)
							.FirstOrDefault();
					}

					var rowChanges = _settings.FieldsMapping
						.Select(m =>
						{
							var field = _form?.FirstOrDefault(x => x.LocalId == m.FieldId);

							if (field != null)
							{
								var formFieldValue = BuildFormFieldValue(field, m, invoiceRow.Receipt, invoiceRow.RowId, out var isNullValue);
								var changedFormValue = task.Form.FirstOrDefault(f => f.Field.Id == field.LocalId && f.RowId == invoiceRow.RowId);

								// A null value for a field that has no existing value produces no
								// change, so empty fields are not written.
								if (isNullValue && changedFormValue == null)
									return null;

								// Only values that are new or differ from the current form value
								// are queued, which keeps repeated runs from rewriting unchanged
								// data.
								if (changedFormValue == null || ImportHelper.FieldValuesAreEqual(changedFormValue, formFieldValue) == false)
									return formFieldValue;
							}

							return null;
						})
						.ToArray();

					changes.AddRange(rowChanges.Where(m => m != null));
				}

				// Approved when there are no detail rows, or when every row with a line number has
				// an arrived receipt. Otherwise the task keeps waiting.
				if (invoiceRows.Any() == false || invoiceRows.Where(m => m.Item_LineNo != null).All(m => IsReceiptArrived(m)))
					approval = ApprovalChoice.Approved;
			}

			var startWaitingDate = task.FindStartWaitingDate(_container.User?.Id);

			// A task that started waiting 62 days ago exceeds the 61-day timeout and is rejected.
			// The rejection text is appended to any earlier message on a new line.
			if (approval == ApprovalChoice.Waiting && startWaitingDate != null &&
			    startWaitingDate.Value.Add(OnStepWaitingTimeout) < DateTime.UtcNow)
			{
				message += (message != null ? "\r\n" : "") + string.Format(SyncText.InfVWaitMatchingTimeout,
					           startWaitingDate.Value.ToString("d"));
				approval = ApprovalChoice.Rejected;
			}

			// The task is written when there are field changes, when a decision was made, or when
			// there is a message. A waiting task with nothing new is left untouched.
			if ((changes.Any() == false && approval == ApprovalChoice.Waiting) == false || message != null)
				await ImportHelper.UpdateTaskFormAsync(_api, task.Id, message, changes.ToArray(), approval, false);

			return approval != ApprovalChoice.Waiting;
		}

		/// <summary>
		/// A row with quantity 10 and received quantity 8 is not arrived, while a row with no
		/// quantity is arrived as soon as a receipt exists.
		/// </summary>
		static bool IsReceiptArrived(InvoiceDetailsRow m) =>
			m.Receipt != null &&
			(m.Item_Qty == null ||
			 m.Receipt.ReceivedQty >= m.Item_Qty);

		InvoiceDetailsRow[] GetInvoiceDetailsRows(TaskWithNotes task, InvoiceFormFields invoiceFormFields,
			string poNumberFormValue)
		{
			var fields = new HashSet<int>
			{
				invoiceFormFields.ItemLineNo.LocalId,
				invoiceFormFields.ItemQty.LocalId,
			};

			// Row ids come from cells of the line-number or quantity fields, without duplicates
			// and in ascending order, so each row is built once.
			var rows = task.Form
				.Where(m => fields.Contains(m.Field.Id) && m.RowId != null)
				.Select(m => m.RowId.Value)
				.Distinct()
				.OrderBy(m => m)
				.ToArray();

			var data = new List<InvoiceDetailsRow>();

			foreach (var rowId in rows)
			{
				var row = new InvoiceDetailsRow
				{
					RowId = rowId,
				};

				var lineNoValue = task.Form.FirstOrDefault(m => m.Field.Id == invoiceFormFields.ItemLineNo.LocalId && m.RowId == rowId)?
					.GetText();

				// The line-number text can carry its own order id. When it does not, the row falls
				// back to the whole PO field value.
				var marker = InfVMultiNumberPOHelper.SplitLineNoMarker(lineNoValue);

				row.Item_LineNo = marker.LineNo;

				if (marker.PurchaseOrderId != null)
					row.Item_PurchaseOrderID = marker.PurchaseOrderId;
				else
					row.Item_PurchaseOrderID = poNumberFormValue;

				row.Item_Qty = FormHelper.ConvertToDecimal(task.Form
					.FirstOrDefault(m => m.Field.Id == invoiceFormFields.ItemQty.LocalId && m.RowId == rowId)?.GetObject());

				data.Add(row);
			}

			return data.ToArray();
		}

		InvoiceFormFields GetInvoiceFormFields()
		{
			var formFields = new InvoiceFormFields();

			// A missing PO number field throws a JobAbortException, which the caller rethrows to
			// abort the run.
			formFields.PONumber = _form?.FirstOrDefault(x => x.LocalId == _settings.SourceNumberFieldId) ??
			                      throw new JobAbortException(SyncText.PONumberFieldNotMapped, (Exception)null);

			formFields.ItemLineNo = FormHelper.GetMappedFieldMetadata(_form, _settings.FieldsMapping,
				InfVFields.GRMatching_Fields, "Item", "LineNo");

			formFields.ItemQty = FormHelper.GetMappedFieldMetadata(_form, _settings.FieldsMapping,
				InfVFields.GRMatching_Fields, "Item", "Qty");

			return formFields;
		}

		public void Dispose()
		{}

		public Task NotifyImportResultAsync()
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Only the Item table with the listed Receipt fields produces a value; any other mapping
		/// returns null. isNullValue tells the caller whether the receipt value was missing, for
		/// example when there is no receipt at all.
		/// </summary>
		static FormFieldValue BuildFormFieldValue(FieldMetaData field, DataContract.ExternalSourceMapping mapping,
			InfVPurchaseReceiptItem receipt, int rowId, out bool isNullValue)
		{
			isNullValue = true;

			if (mapping == null)
				return null;

			object value = null;

			switch (mapping?.Table)
			{
				case "Item":
				{
					switch (mapping?.TableField)
					{
						case "Receipt:ReceiverID":
							value = receipt?.ReceiverID;
							break;
						case "Receipt:LineNo":
							value = receipt?.LineNo;
							break;
						case "Receipt:LocationID":
							value = receipt?.LocationID;
							break;
						case "Receipt:UnitPrice":
							value = receipt?.UnitPrice;
							break;
						case "Receipt:WarehouseID":
							value = receipt?.WarehouseID;
							break;
						case "Receipt:ReceivedQty":
							value = receipt?.ReceivedQty;
							break;
						case "Receipt:UserReceivedQty":
							value = receipt?.UserReceivedQty;
							break;
						case "Receipt:RejectedQty":
							value = receipt?.RejectedQty;
							break;
						case "Receipt:TransactionID":
							value = receipt?.TransactionID;
							break;
						case "Receipt:ReceivedDate":
							value = receipt?.ReceivedDate;
							break;
						default:
							return null;
					}

					break;
				}

				default:
					return null;
			}

			isNullValue = value == null;

			var formFieldValue = new FormFieldValue
			{
				FieldId = field.LocalId,
				RowId = rowId,
			};

			// The value is converted according to the field's type and attached to the row, so
			// every returned value targets a single table row.
			ImportHelper.FillFormFieldValue(formFieldValue, field.FieldType, field.Name, value);

			return formFieldValue;
		}

		class InvoiceFormFields
		{
			public FieldMetaData PONumber { get; set; }

			public FieldMetaData ItemLineNo { get; set; }

			public FieldMetaData ItemQty { get; set; }
		}

		class InvoiceDetailsRow
		{
			public int RowId { get; set; }

			public int? Item_LineNo { get; set; }

			public string Item_PurchaseOrderID { get; set; }

			public decimal? Item_Qty { get; set; }

			public InfVPurchaseReceiptItem Receipt { get; set; }
		}

		/// <summary>
		/// The wait is measured from the date that FindStartWaitingDate returns for the container
		/// user.
		/// </summary>
		private static TimeSpan OnStepWaitingTimeout = TimeSpan.FromDays(61);
	}
}
