/*
 * Walks the tasks of a form's register and, for each one that is neither pending nor already
 * approved on the configured step, builds a QuickBooks estimate import request from the task's
 * mapped fields and hands it to a service callback client from the exporter factory. The task is
 * marked pending in the shared container before the handoff. The mark is removed right away if the
 * handoff throws, or otherwise in the static ProcessResultAsync once a result comes back.
 * ProcessResultAsync reloads the task, turns reported errors into task failures, and otherwise
 * writes estimate lines into mapped table rows and approves the task.
 */
using Connector.Interfaces;
using TalraVan.DataContract;
using TalraVan.Models;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using ZenleMex.Sync;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using ApprovalChoice = TalraVan.Models.LorlerexApi.ApprovalChoice;

namespace ZenleMex.ImportExport
{
	/// <summary>
	/// Import provider that only queues requests; the actual QuickBooks work happens elsewhere, and
	/// its outcome is applied by ProcessResultAsync.
	/// </summary>
	internal class QBEstimateImportProvider : ImportProvider, IImportProvider, IDisposable
	{
		private readonly int _formId;
		private readonly List<FieldMetaData> _form;
		private readonly TalraVan.Models.Import.ImportSettings _settings;
		private readonly ApiCommunicator _api;
		private readonly TalraVan.Models.SyncItemsContainerV2 _container;
		private readonly ExceptionProcessor _logger;
		private readonly IQBExporterFactory _exporterFactory;
		private bool _hasModifiedTasks = false;
		public bool HasModifiedTasks => _hasModifiedTasks;

		public QBEstimateImportProvider(
			int formId, List<FieldMetaData> form,
			TalraVan.Models.Import.ImportSettings settings,
			ApiCommunicator api, TalraVan.Models.SyncItemsContainerV2 container,
			ExceptionProcessor logger, IQBExporterFactory exporterFactory)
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
		/// Holds no unmanaged resources, so there is nothing to release.
		/// </summary>
		public void Dispose()
		{
		}

		public async Task DoImportAsync()
		{
			// The callback runs once per register task. A JobAbortException is reported on the
			// task and rethrown to the enumerator. Any other exception is reported on the task and
			// logged, without being rethrown.
			await RegisterHelper.EnumerateRegisterTasks(_formId, _form, _settings, _api, _logger, async task =>
			{
				// Stays null until the full task is loaded, so the error handlers fall back to the
				// lighter register task object.
				TalraVan.Models.LorlerexApi.TaskWithNotes currentTask = null;
				try
				{
					// Prevents queuing a second request for a task whose earlier request has not
					// produced a result yet.
					if (_container.PendingTasks.IsPending(_formId, task.Id))
					{
						_logger.Log($"Task {task.Id} is already being imported, skipping.");
						return;
					}

					GetTaskResponse taskResponse = null;
					// Fetch exceptions are swallowed on purpose: a missing response or a missing
					// TaskWithNotes both end up as the same JobAbortException below.
					try
					{
						taskResponse = await _api.GetTaskOrThrowAsync(task.Id);
					}
					catch (Exception) { }
					if (taskResponse?.TaskWithNotes == null)
						throw new TalraVan.Exceptions.JobAbortException(
							string.Format(TalraVan.Resources.SyncText.MatchTaskGetError, task.Id));
					currentTask = taskResponse.TaskWithNotes;

					// Tasks already approved on the configured step are skipped silently; the user
					// id may be null when the container has no user.
					if (!TaskHelper.IsApprovedOnStep(taskResponse.TaskWithNotes, _settings.StepFieldValue, _container?.User?.Id))
					{
						_logger.Log($"Task #{task.Id} found. Processing import...");

						++LineWasReadCount;

						await DoEstimateImportAsync(taskResponse.TaskWithNotes);
					}
				}
				catch (TalraVan.Exceptions.JobAbortException ex)
				{
					await FinishImportWithErrorAsync(currentTask ?? task, ex.Message);
					throw;
				}
				catch (Exception ex)
				{
					await FinishImportWithErrorAsync(currentTask ?? task, ex.Message);
					await _logger.LogErrorAsync(ex.ToString());
				}
			}, TalraVan.Resources.SyncText.MatchTaskFetchError);
		}

		private Task DoEstimateImportAsync(TalraVan.Models.LorlerexApi.TaskWithNotes task)
		{
			// The customer is the first catalog value of the field mapped to CustomerRef; a
			// missing mapping throws inside GetFieldIdFromMapping, and a missing value throws just
			// below.
			var customerValue = task.Form?.FirstOrDefault(x => x.Field.Id == GetFieldIdFromMapping("CustomerRef", true))?.CatalogItemValues?.FirstOrDefault();
			if (string.IsNullOrWhiteSpace(customerValue))
				throw new TalraVan.Exceptions.JobAbortException(
					string.Format(TalraVan.Resources.SyncText.EmptyRequiredField, "CustomerRef"));

			var request = new TalraVan.Models.QBEstimateImportRequest
			{
				TaskId = task.Id,
				FormId = _formId,
				FormName = _settings.Name,
				SyncId = _settings.Id,
				CustomerId = QBCatalogKey.StripCompanySuffix(customerValue),
			};
			// TxnDate is optional: without a mapping or a date value, the request keeps its
			// default TxnDate.
			var txnDate = task.Form?.FirstOrDefault(x => x.Field.Id == GetFieldIdFromMapping("TxnDate"))?.Date;
			if (txnDate.HasValue)
				request.TxnDate = txnDate.Value;

			// The company file comes either from a data-source lookup that also yields the company
			// name, or from the form's value codes, in which case CompanyName is left unset.
			if (_settings.QBDataSourceId != null)
			{
				QBHelper.GetCompanyFileNameForFormWithDataSource(_form, task, _settings.QBDataSourceId, _settings.QBDataSourceFieldId, _container,
					out string fileName, out string compName);
				request.FileName = fileName;
				request.CompanyName = compName;
			}
			else
			{
				request.FileName = QBHelper.GetCompanyFileNameFromForm(
					FormHelper.GetFormValueCodes(FormHelper.GetTableDic(_form), _form, task), _settings);
				if (request.FileName != _settings.Database)
					_logger.Log($"Import Estimates for task #{request.TaskId} using '{request.FileName}' company file.");
			}

			// The whole mapping travels with the request so ProcessResultAsync can later map the
			// returned estimate lines back to form fields.
			request.Mapping = _settings.QBMapping;

			// With no callback client, nothing is sent and the task is not marked pending, so a
			// later run will pick it up again.
			var taskExporter = _exporterFactory.GetServiceClientCallback();
			if (taskExporter != null)
			{
				// Marking pending before the call closes the gap between the check in
				// DoImportAsync and the handoff; if another request already holds the mark, this
				// one is dropped.
				if (_container.PendingTasks.AddIfNotPending(_formId, task.Id))
				{
					try
					{
						taskExporter.DoQuickBooksEstimateImport(request);
					}
					catch (Exception ex)
					{
						// The pending mark must be cleared on failure, or the task would be
						// skipped forever. An aborted channel clears the cached client and ends
						// quietly, while other errors reach DoImportAsync's handler.
						_container.PendingTasks.Remove(_formId, task.Id);
						if (ex is CommunicationObjectAbortedException)
						{
							_exporterFactory.ClearServiceClientCallback();
							return Task.CompletedTask;
						}
						throw;
					}

					_logger.Log($"Task {task.Id} is queued for import estimates from QuickBooks.");
				}
			}
			return Task.CompletedTask;
		}

		private int? GetFieldIdFromMapping(string name, bool isRequiredField = false)
		{
			// Uses the first mapping whose TableField matches; optional lookups return null
			// instead of throwing.
			var result = _settings.QBMapping?.FirstOrDefault(x => x.TableField == name)?.FieldId;
			if (!result.HasValue && isRequiredField)
				throw new TalraVan.Exceptions.JobAbortException(
					string.Format(TalraVan.Resources.SyncText.MatchFieldCodeNotFound, name));
			return result;
		}

		/// <summary>
		/// Routes the failure using this sync's step, approver and return-step settings.
		/// </summary>
		private Task FinishImportWithErrorAsync(TalraVan.Models.LorlerexApi.TaskWithNotes task, string message)
			=> ImportHelper.FinishImportWithErrorAsync(_api, task, message, _settings.StepFieldValue,
				_settings.ErrorApprovalPerson, _settings.ReturnStepOnError, _settings.SkipOtherStepsRerequest);

		/// <summary>
		/// Nothing to send here; results are applied per task through ProcessResultAsync.
		/// </summary>
		public Task NotifyImportResultAsync()
		{
			return Task.CompletedTask;
		}

		/// <summary>
		/// Applies one import result to its task; the request carries the step and error-routing
		/// settings because no provider instance is available here.
		/// </summary>
		public static async Task ProcessResultAsync(
			ApiCommunicator api, TalraVan.Models.SyncItemsContainerV2 container,
			TalraVan.Models.QBEstimateImportResult importResult, int logFormHash)
		{
			if (importResult == null) throw new ArgumentNullException(nameof(importResult));
			if (importResult.Request == null) throw new ArgumentNullException(nameof(importResult.Request));

			var capturedScreenFiles = importResult.CapturedScreenFiles;
			TalraVan.Models.LorlerexApi.TaskWithNotes currentTask = null;
			try
			{
                // On a connection error the task is left untouched; only the finally block runs,
                // clearing the pending mark so the task can be queued again.
                if (importResult.ErrorCode != QBProcessorError.ConnectionError)
                {
                    GetTaskResponse taskResponse = null;
                    try
                    {
                        // A failed reload becomes a JobRetryException, which the catch below
                        // reports with currentTask still null.
                        taskResponse = await api.GetTaskOrThrowAsync(importResult.Request.TaskId);
                    }
                    catch (Exception) { }
                    if (taskResponse?.TaskWithNotes == null)
                        throw new TalraVan.Exceptions.JobRetryException($"Cannot get task {importResult.Request.TaskId}.");
                    currentTask = taskResponse.TaskWithNotes;

                    // An error code takes precedence over a plain error message; either one sends
                    // the task down the error path.
                    if (importResult.ErrorCode.HasValue)
                        throw new Exception(TalraVan.QBExport.QBTools.BuildErrorDescription(
                            importResult.ErrorCode.Value, importResult.ErrorMessage, TalraVan.Resources.SyncText.QB_UnablePOImportWithDetails));
                    if (importResult.ErrorMessage != null)
                        throw new TalraVan.Exceptions.DetailsException(
                            string.Format(TalraVan.Resources.SyncText.QB_UnablePOImportWithDetails, importResult.ErrorMessage));

                    // A result with no matching estimate is reported as an error on the task, not
                    // approved.
                    if (importResult.EstimateNotFound)
                    {
                        var message = $"Estimate for '{importResult.Request.CustomerId}', '{importResult.Request.TxnDate:g}' not found.";
                        await ImportHelper.FinishImportWithErrorAsync(api, currentTask, message,
                            importResult.Request.StepFieldValue, importResult.Request.ErrorApprovalPerson,
                            importResult.Request.ReturnStepOnError, importResult.Request.SkipOtherStepsRerequest);
                    }
                    else
                    {
                        var formId = importResult.Request.FormId;
                        var formInformation = await container.FindFormAsync(formId, () => api.GetFormsAsync());
                        if (formInformation == null)
                            throw new TalraVan.Exceptions.JobAbortException(TalraVan.Resources.SyncText.ImportFormAccessError, formId);

                        // Only one estimate is used when several match: for example, dates 1st/B,
                        // 1st/A and 5th/C sort to 1st/A, so only A is kept.
                        var estimatesToProcess = importResult.Estimates?.Count > 1
                            ? importResult.Estimates.OrderBy(x => x.TxnDate).ThenBy(x => x.RefNumber).Take(1).ToList()
                            : importResult.Estimates;

                        // Only Item mappings are passed on, since estimate lines are the only data
                        // written back.
                        var mappings = importResult.Request.Mapping.Where(x => x.Table == "Item").ToArray();
                        List<TalraVan.Models.FormFieldValue> changes = new List<TalraVan.Models.FormFieldValue>();
                        FillMappedFields(changes, formInformation.Fields, currentTask, mappings, estimatesToProcess, importResult.Request.CompanyName);

                        var message = "Items were imported from estimates " + string.Join(", ", estimatesToProcess.Select(x => "#" + x.RefNumber)) + ".";
                        // Writing the changes and approving happen in one update, which moves the
                        // task past the step.
                        await ImportHelper.UpdateTaskFormAsync(api, importResult.Request.TaskId, message, changes.ToArray(),
                            ApprovalChoice.Approved);
                    }
                }
			}
			catch (Exception ex)
			{
				// Every failure inside the try, including a retry exception, is logged and
				// reported on the task here rather than rethrown.
				var errLogMessage = $"Unable to import estimates for '{importResult.Request.CustomerId}', '{importResult.Request.TxnDate:g}', task #{importResult?.Request?.TaskId}: {ex.Message}";
				TalraVan.Logging.Logger.Error(errLogMessage, logFormHash);
				await ImportHelper.FinishImportWithErrorAsync(api, currentTask, ex.Message,
					importResult.Request.StepFieldValue, importResult.Request.ErrorApprovalPerson,
					importResult.Request.ReturnStepOnError, importResult.Request.SkipOtherStepsRerequest, capturedScreenFiles);
			}
			finally
			{
				// Runs on every path, so captured screenshots are deleted and the pending mark is
				// cleared even after an error.
				ApiHelpers.DeleteFiles(capturedScreenFiles);
				container.PendingTasks.Remove(importResult.Request.FormId, importResult.Request.TaskId);
			}
		}

		/// <summary>
		/// Groups mapped fields by their parent table (null for top-level fields). For each
		/// estimate and table it adds one new row per estimate line, and it ends with one
		/// FormFieldValue per table that lists only the new rows.
		/// </summary>
		private static void FillMappedFields(List<TalraVan.Models.FormFieldValue> changes, List<FieldMetaData> form,
			TalraVan.Models.LorlerexApi.TaskWithNotes task, ExternalSourceMapping[] mappings, ICollection<Connector.Interfaces.QBEstimate> estimates, string companyName)
		{
			if (mappings == null)
				return;
			if (estimates == null || estimates.Count == 0)
				return;

			var mappedFormFields = form.Where(f => mappings.Any(m => m.FieldId == f.LocalId));
			var mappedFormFieldsByTable = mappedFormFields.GroupBy(f => ToParentTable(form, f.ParentId)).ToArray();
			Dictionary<int, List<TalraVan.Models.RowInfo>> tableRows = new Dictionary<int, List<TalraVan.Models.RowInfo>>();
			foreach (var estimate in estimates)
			{
				foreach (var mappedFormFieldGroup in mappedFormFieldsByTable)
				{
					if (!mappedFormFieldGroup.Key.HasValue)
					{
						var values = mappedFormFieldGroup.Select(f => BuildFormFieldValue(f, mappings.FirstOrDefault(m => m.FieldId == f.LocalId && m.Table == ""), estimate, null, null, companyName)).ToArray();
						changes.AddRange(values.Where(v => v != null));
						continue;
					}
					if (!tableRows.TryGetValue(mappedFormFieldGroup.Key.Value, out var allRows))
					{
						allRows = new List<TalraVan.Models.RowInfo>();
						tableRows.Add(mappedFormFieldGroup.Key.Value, allRows);
					}
					int rowId;
					if (allRows.Count == 0)
					{
						rowId = task.Form.FirstOrDefault(f => f.Field.Id == mappedFormFieldGroup.Key.Value)?.Rows?.Select(r => r.Id).OrderByDescending(x => x).FirstOrDefault() ?? -1;
					}
					else
					{
						// Later estimates in the same table continue after the rows already added,
						// so ids never collide.
						rowId = allRows.Max(r => r.Id);
					}
					foreach (var line in estimate.Lines)
					{
						allRows.Add(new TalraVan.Models.RowInfo { Id = ++rowId });
						var values = mappedFormFieldGroup.Select(f => BuildFormFieldValue(f, mappings.FirstOrDefault(m => m.FieldId == f.LocalId), estimate, rowId, line, companyName)).ToArray();
						changes.AddRange(values.Where(v => v != null));
					}
					// Redundant for a fresh list but harmless, since allRows is the same reference
					// already stored in the dictionary.
					tableRows[mappedFormFieldGroup.Key.Value] = allRows;
				}
			}
			foreach (var tableRow in tableRows)
			{
				changes.Add(new TalraVan.Models.FormFieldValue
				{
					FieldId = tableRow.Key,
					Rows = tableRow.Value.ToArray()
				});
			}
		}

		/// <summary>
		/// A parent that is not a table counts as no table, so its child fields are treated as
		/// top-level.
		/// </summary>
		private static int? ToParentTable(List<FieldMetaData> form, int? parentId)
			=> parentId.HasValue && form.FirstOrDefault(f => f.LocalId == parentId.Value)?.IsTable == true ? parentId : null;

		/// <summary>
		/// Returns null when the field has no mapping, and callers drop those nulls. Only three
		/// Item columns produce a value, and any other mapped column passes null to
		/// FillFormFieldValue.
		/// </summary>
		private static TalraVan.Models.FormFieldValue BuildFormFieldValue(
			FieldMetaData field, ExternalSourceMapping mapping,
			Connector.Interfaces.QBEstimate estimate, int? rowId,
			Connector.Interfaces.QBEstimateLine line, string companyName)
		{
			if (mapping == null)
				return null;
			object fieldValue = null;
			if (mapping.Table == "Item")
			{
				switch (mapping.TableField)
				{
					// Item ids get the company name attached, the counterpart of stripping the
					// suffix from the customer id when the request is built.
					case "ItemRef.ListID": fieldValue = QBCatalogKey.BuildForCompany(line.ItemId, companyName); break;
					case "Quantity": fieldValue = line.Quantity; break;
					case "UnitOfMeasure": fieldValue = line.UnitOfMeasure; break;
				}
			}
			var result = new TalraVan.Models.FormFieldValue { FieldId = field.LocalId, RowId = rowId };
			ImportHelper.FillFormFieldValue(result, field.FieldType, field.Name, fieldValue);
			return result;
		}
	}
}
