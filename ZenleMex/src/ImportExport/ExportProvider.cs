/*
 * Exports workflow tasks to external accounting and file targets. It picks a concrete provider for
 * each integration type and runs the shared per-task cycle that subclasses plug into through
 * ExportTaskAsync. For each task, DoExportAsync skips tasks already pending, reads the task again
 * if the provider asks for that, checks the task is open and on the requested step, and calls the
 * subclass export. It then posts a success comment, closing or approving the task as configured,
 * or posts an error comment, marks error fields and resets approvers. The per-task SuccessExport*
 * buffers are how the subclass export passes its message, field changes and attachments to the
 * success step. The rest of the file turns mapped form fields into text or typed values for the
 * output columns, including constant templates, dates, numbers, catalogs and downloaded
 * attachments.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Connector;
using Connector.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraVan.DataContract;
using TalraVan.Exceptions;
using TalraVan.Extensions;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.LorlerexApi;
using TalraVan.Resources;
using ZenleMex.Api;
using ZenleMex.Api.Requests;
using ZenleMex.Helpers;
using ZenleMex.Sync;

namespace ZenleMex.ImportExport
{
	/// <summary>
	/// Subclasses supply ExportTaskAsync, which returns true when the task was exported and false
	/// when it must stay pending. They may override ReadTaskOnExport, the catalog and radio value
	/// readers, and the after-failure step.
	/// </summary>
	public abstract class ExportProvider
	{
		/// <summary>
		/// Holds the shared sync container, which records pending tasks and sync state. It is also
		/// saved to file whenever the import/export sync state changes.
		/// </summary>
		private readonly SyncItemsContainerManager _containerManager;

		protected abstract Task<bool> ExportTaskAsync(TaskWithNotes task);

		protected int FormId { get; }
		protected ExportSettings Settings { get; }
		protected ApiCommunicator Api { get; }
		protected IReadOnlyCollection<FieldMetaData> Form { get; }
		protected IWorkerLogger Logger { get; }
		protected bool IsRealTime { get; }
		protected SyncItemsContainerV2 Container => _containerManager.Container;
		/// <summary>
		/// When true, DoExportAsync reads each task from the API again before export. When false,
		/// it uses the enumerated task as is and first skips tasks the sync user has already
		/// approved on the configured step.
		/// </summary>
		protected virtual bool ReadTaskOnExport => true;

		/// <summary>
		/// Success, Errors and Pending are set to zero only in the constructor, so they add up
		/// across every DoExportAsync call on the same instance.
		/// </summary>
		public int Success { get; protected set; }
		public int Errors { get; protected set; }
		public int Pending { get; protected set; }
		/// <summary>
		/// SuccessExportMessage, SuccessExportFormChanges and SuccessExportCommentAttachments are
		/// cleared before each ExportTaskAsync call. The subclass fills them during that call, and
		/// the success step reads them afterwards.
		/// </summary>
		protected string SuccessExportMessage { get; set; }
		protected List<FormFieldValue> SuccessExportFormChanges { get; } = new List<FormFieldValue>();
		protected List<string> SuccessExportCommentAttachments { get; } = new List<string>();

		/// <summary>
		/// Maps Settings.IntegrationType to a concrete provider. The QuickBooks bill and invoice
		/// types and their payment types share one class, told apart by the final boolean. Any
		/// unlisted type becomes an Access provider when Settings.Database is an Access database,
		/// and a CSV provider otherwise.
		/// </summary>
		public static ExportProvider Create(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings,
			ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime)
		{
			switch (settings.IntegrationType)
			{
				case IntegrationType.QBBill:
					return new QBBillExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultQBExportExporterFactory(), false);
				case IntegrationType.QBBillPayment:
					return new QBBillExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultQBExportExporterFactory(), true);
				case IntegrationType.QBInvoice:
					return new QBInvoiceExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultQBExportExporterFactory(), false);
				case IntegrationType.QBInvoicePayment:
					return new QBInvoiceExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultQBExportExporterFactory(), true);
				case IntegrationType.QBPO:
					return new QBPOExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultQBExportExporterFactory());
				case IntegrationType.QBBillCheckingPaid:
					return new QBBillCheckingPaidProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultQBExportExporterFactory());
				case IntegrationType.QBTimesheet:
					return new QBTimesheetExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultQBExportExporterFactory(), false);
				case IntegrationType.QBSalesOrder:
					return new QBSalesOrderExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultQBExportExporterFactory(), false);
				case IntegrationType.QBEstimate:
					return new QBEstimateExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultQBExportExporterFactory(), false);
				case IntegrationType.QBEstimateMod:
					return new QBEstimateModExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultQBExportExporterFactory(), false);
				case IntegrationType.QBSalesOrderMod:
					return new QBSalesOrderModExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultQBExportExporterFactory(), false);
				case IntegrationType.QBPOMod:
					return new QBPOModExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultQBExportExporterFactory(), false);
				case IntegrationType.GPInvoice:
					return new GPInvoiceExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultEConnectExporterFactory());
				case IntegrationType.SAP:
					return new SAPExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultSAPExporterFactory());
				case IntegrationType.SAPCheckingPay:
					return new SAPCheckingPaidProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultSAPExporterFactory());
				case IntegrationType.GPPO:
					// GP purchase-order export has no provider, so asking for it fails here with
					// NotSupportedException rather than falling through to CSV.
					throw new NotSupportedException("GP PO Export is not supported.");
				case IntegrationType.Invoice1C:
					return new OneSPaymentOrderExportProvider(formId, form, settings, api, containerManager, logger, isRealTime);
				case IntegrationType.Saleofservice1C:
					return new OneSSaleOfServiceExportProvider(formId, form, settings, api, containerManager, logger, isRealTime);
				case IntegrationType.Contractor1C:
					return new OneSContractorExportProvider(formId, form, settings, api, containerManager, logger, isRealTime);
				case IntegrationType.SAPB1APInvoice:
					return new SAPB1APInvoiceExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultSAPB1ExporterFactory());
				case IntegrationType.SAPB1GR:
					return new SAPB1GoodsReceiptExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultSAPB1ExporterFactory());
				case IntegrationType.SAPB1ARInvoice:
					return new SAPB1ARInvoiceExportProvider(formId, form, settings, api, containerManager, logger, isRealTime, new DefaultSAPB1ExporterFactory());
				case IntegrationType.InvoiceXML:
					return new InvoiceXMLExportProvider(formId, form, settings, api, containerManager, logger, isRealTime);
				case IntegrationType.DorraRioInvoice:
					return new DorraRioInvoiceExportProvider(formId, form, settings, api, containerManager, logger, isRealTime);
				case IntegrationType.DorraRioCheckingPaid:
					return new DorraRioCheckingPaidProvider(formId, form, settings, api, containerManager, logger, isRealTime);
				case IntegrationType.SLVoucher:
					return new SLVoucherExportProvider(formId, form, settings, api, containerManager, logger, isRealTime);
				case IntegrationType.InfVInvoice:
					return new InfVInvoiceExportProvider(formId, form, settings, api, containerManager, logger, isRealTime);
				case IntegrationType.InfVInvoicePaid:
					return new InfVInvoiceCheckingPaidProvider(formId, form, settings, api, containerManager, logger, isRealTime);
				default:
					if (AccessExportProvider.IsAccessDatabase(settings.Database))
						return new AccessExportProvider(formId, form, settings, api, containerManager, logger, isRealTime);
					return new CsvExportProvider(formId, form, settings, api, containerManager, logger, isRealTime,
						new DefaultCsvExportExporterFactory());
			}
		}

		protected ExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings,
			ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger, bool isRealTime)
		{
			FormId = formId;
			Settings = settings;
			Api = api;
			_containerManager = containerManager;
			Logger = logger;
			Form = form;
			IsRealTime = isRealTime;
			Success = 0;
			Errors = 0;
			Pending = 0;
		}

		/// <summary>
		/// The do/while reads Current before calling MoveNext, so the first task is processed
		/// without advancing. An enumerator with no tasks must not be passed in.
		/// </summary>
		public virtual async Task DoExportAsync(IEnumerator<TaskWithNotes> tasks)
		{
			// The worker hands the enumerator over already on the first task.
			do
			{
				var task = tasks.Current;
				Logger.Log($"Processing task {task.Id}.");

				// Every path through the body reaches a break, so each task gets exactly one pass
				// through this loop.
				for (var attemptNumber = 0; ; attemptNumber++)
				{
					try
					{
						// A task already recorded as pending in the container is skipped. It is
						// counted as neither success, pending nor error.
						if (Container.PendingTasks.IsPending(FormId, task.Id))
						{
							Logger.Log($"Task {task.Id} is already being exported, skipping.");
							break;
						}

						// In real-time mode, AddIfNotPending both checks and registers the task. A
						// second real-time pass for the same task then stops here.
						if (IsRealTime && !Container.PendingRealTimeTasks.AddIfNotPending(FormId, task.Id))
						{
							Logger.Log($"Task {task.Id} is already being processed in real time, skipping.");
							break;
						}

						if (ReadTaskOnExport)
						{
							// Read task to get latest fields state before export.
							task = await TaskHelper.ReadTaskAsync(task.Id, Api, Logger)
								?? throw new Exception($"Failed to read task #{task.Id}");
							Logger.Log($"Task {task.Id} was read.");
						}
						else if (TaskHelper.IsApprovedOnStep(task, Settings.StepFieldValue, Container?.User?.Id))
						{
							Logger.Log($"Task {task.Id} is already approved on step {Settings.StepFieldValue?.ToString() ?? "<any>"} by the sync user, skipping export.");
							break;
						}

						// CheckTaskOpened and CheckRequestedStep log their own reason for refusing
						// a task, so this code just leaves the loop without counting it.
						if (!TaskHelper.CheckTaskOpened(task, Logger))
							break;
						if (!RegisterHelper.CheckRequestedStep(Settings, task, Logger))
							break;

						// Clearing the buffers here keeps one task's message, field changes or
						// attachments from leaking into the next task's success comment.
						SuccessExportMessage = null;
						SuccessExportFormChanges.Clear();
						SuccessExportCommentAttachments.Clear();
						var exportResult = await ExportTaskAsync(task);
						if (exportResult)
						{
							Logger.Log(SyncText.ExportTaskSaved, task.Id);
							try
							{
                                Logger.Log($"Processing task #{task.Id} after successful export.");
                                // A failure while posting the success comment or closing the task
                                // is rethrown as a DetailsException. The outer catch then counts
                                // it as an error instead of a success and runs the failure
                                // handling for a task that was already exported.
                                await ProcessTaskAfterSuccessExportAsync(task.Id);
                            }

                            catch (Exception e)
							{
								throw new DetailsException(string.Format(SyncText.ProcessTaskExceptionShort, task.Id),
									string.Format(SyncText.ProcessTaskException, task.Id, e.Message), e);
							}

							Success++;
						}
						else
						{
							// A false result from ExportTaskAsync means the task was neither
							// exported nor failed. No comment is posted and it is only counted as
							// pending.
							Pending++;
						}
					}
					catch (Exception ex)
					{
						var detEx = ex as DetailsException;
						// DetailsException carries a prepared detailed message. Other exceptions
						// are flattened with GetFullExceptionMessage, including inner exceptions,
						// and that text goes into the log and the task comment.
						var fullExceptionMessage = detEx?.MessageDetails ?? ex.GetFullExceptionMessage();
						await Logger.LogErrorAsync(SyncText.ExportTaskAborted, task?.Id + "", fullExceptionMessage);
						Errors++;
						var rejectOnStepException = ex as RejectOnStepException;
						// A RejectOnStepException names the step the task should return to, which
						// overrides Settings.ReturnStepOnError in the failure handling. Any other
						// exception passes null.
						var rejectOnStep = rejectOnStepException?.Step;

						// Errors from the failure handling are only logged, never rethrown, so one
						// failing task cannot stop the rest of the cycle.
						try
						{
							Logger.Log($"Processing task #{task.Id} after export failure.");
							await ProcessTaskAfterFailureExportAsync(task, fullExceptionMessage, rejectOnStep: rejectOnStep);
						}
						catch (Exception ex2)
						{
							await Logger.LogErrorAsync(string.Format(SyncText.ProcessTaskException, task.Id, ex2.Message), ex2);
							await Logger.LogErrorAsync(SyncText.ProcessTaskExceptionShort, task.Id);
						}
					}
					break;
				}
			} while (tasks.MoveNext());

			Logger.Log($"Export cycle finished. Completed: {Success}, pending: {Pending}, errors: {Errors}.");
		}
		protected virtual async Task<bool> ProcessTaskAfterSuccessExportAsync(int taskId)
		{
			// Empty buffers are passed as null rather than as empty arrays, so the comment call
			// gets no field changes or attachments.
			var changes = SuccessExportFormChanges.Any()
				? SuccessExportFormChanges.ToArray()
				: null;

			return await ProcessTaskAfterSuccessExportAsync(taskId,
				Settings.CloseAfterExport,
				Settings.ApproveAfterExport,
				SuccessExportMessage,
				changes,
				Settings.IncludeFinishedTasks,
				SuccessExportCommentAttachments.Any() ? SuccessExportCommentAttachments.ToArray() : null);
		}

		protected Task<bool> ProcessTaskAfterSuccessExportAsync(int taskId, bool closeAfterExport,
			bool approveAfterExport, string successMessage, FormFieldValue[] changes = null, bool includeFinishedTasks = false,
			string[] attachmentGuids = null)
		{
			return ProcessTaskAfterSuccessExportAsync(
				taskId,
				closeAfterExport,
				approveAfterExport,
				successMessage,
				changes, Api, Logger,
				_containerManager,
				Settings.StepFieldValue,
				Settings.ErrorApprovalPerson,
				Settings.ReturnStepOnError,
				Settings.SkipOtherStepsRerequest,
				includeFinishedTasks,
				Settings.SyncId,
				attachmentGuids);
		}

		/// <summary>
		/// The comment is posted inside try. Closing, approving and clearing the sync state run in
		/// finally, so they still happen when the comment call throws. That exception then reaches
		/// the caller after those steps.
		/// </summary>
		protected static async Task<bool> ProcessTaskAfterSuccessExportAsync(int taskId, bool closeAfterExport,
			bool approveAfterExport, string successMessage, FormFieldValue[] changes, ApiCommunicator api,
			IWorkerLogger logger, SyncItemsContainerManager containerManager,
			int? stepFieldValue, int? errorApprovalPerson, int? returnStepOnError, bool skipOtherStepsRerequest,
			bool includeFinishedTasks, SyncId exportId, string[] attachmentGuids = null)
		{

			try
			{
				await api.AddCommentExtendedAsync(taskId, successMessage, changes, attachmentGuids, exportId);
				logger.Log(SyncText.ExportTaskSuccessful, taskId);
				return true;
			}
			finally
			{
				if (closeAfterExport)
				{
					await api.CloseTaskAsync(taskId);
				}

				if (approveAfterExport)
				{
					await api.ApproveTaskSkipErrorsAsync(taskId, true);
				}

				// Sets this export's sync state to false and saves the container to file, both
				// after success and after failure.
				SetImportExportSyncState(containerManager, exportId, false);
			}
		}

		protected virtual Task<bool> ProcessTaskAfterFailureExportAsync(TaskWithNotes task, string message,
			int? rejectOnStep = default)
		{
			// The error message also goes into whichever form field is mapped to the GP mapping
			// column named "System Message", if there is one.
			var messageFieldId = Settings?.GPMapping?.FirstOrDefault(x => x.TableField == "System Message")?.FieldId;
			var changes = messageFieldId.HasValue
				? new List<FormFieldValue> { new FormFieldValue { FieldId = messageFieldId.Value, Text = message } }
				: new List<FormFieldValue>();

			// A form field with code "SAPExportError" is set to Checked as an error flag. A null
			// id compares as not greater than 0, so the step is skipped when the form has no such
			// field.
			var errorCheckMarkId = Form?.FirstOrDefault(x => x.Code == "SAPExportError")?.LocalId;

			if (errorCheckMarkId > 0 && changes.All(x => x.FieldId != errorCheckMarkId))
				changes.Add(new FormFieldValue { FieldId = errorCheckMarkId ?? 0, CheckMark = Checkmark.Checked });

			return ProcessTaskAfterFailureExportAsync(task.Id, message, changes.ToArray(), rejectOnStep);
		}

		protected Task<bool> ProcessTaskAfterFailureExportAsync(int taskId, string message, FormFieldValue[] changes,
			int? rejectOnStep = default, string[] attachmentFilePaths = null)
		{
			return ProcessTaskAfterFailureExportAsync(taskId,
				Settings.StepFieldValue,
				Settings.ErrorApprovalPerson,
				Settings.ReturnStepOnError,
				Settings.SkipOtherStepsRerequest,
				message,
				changes, Api, Logger,
				_containerManager,
				Settings.SyncId,
				rejectOnStep,
				attachmentFilePaths);
		}

		/// <summary>
		/// The outer catch turns any failure into logged errors and a false result. The inner
		/// finally still refreshes the task's approvers and clears the sync state when posting the
		/// comment or assigning the error fails.
		/// </summary>
		protected static async Task<bool> ProcessTaskAfterFailureExportAsync(int taskId, int? approveStep,
			int? errorApprovalPerson,
			int? returnStepOnError, bool skipOtherStepsRerequest, string message, FormFieldValue[] changes,
			ApiCommunicator api, IWorkerLogger logger,
			SyncItemsContainerManager containerManager, SyncId exportId, int? rejectOnStep = default,
			string[] attachmentFilePaths = null)
		{
			try
			{
				try
				{
					string[] attachmentUids = null;
					// Local files are uploaded first, so the comment can refer to them by the
					// returned attachment ids.
					if (attachmentFilePaths != null)
						attachmentUids = await api.UploadAttachmentsAsync(attachmentFilePaths);

					await api.AddCommentExtendedAsync(taskId, message, changes, attachmentUids, exportId);
					// Runs after the comment, so the task is assigned for error handling only once
					// the error text is on it.
					await TaskHelper.DedicateErrorAsync(taskId, approveStep, errorApprovalPerson, api, logger);
				}
				finally
				{
					var taskInfo = TaskHelper.EnshureRead(await api.GetTaskAsync(taskId));

					// Builds one array per approval step holding the person ids that did not
					// abstain, which is the shape GetLastApprovedStep expects.
					var taskApprovals = taskInfo?.Approvals?.Select(x =>
						x?.Where(m => m.Choice != ApprovalChoice.Abstained)?.Select(m => m.Person.Id)?.ToArray()
					)?.ToArray();

					// Falls back to step 1 when no earlier step has approvers or the task could
					// not be read.
					var lastApprovedStep = GetLastApprovedStep(taskApprovals, approveStep) ?? 1;

					var stepToRedirectTo = rejectOnStep ?? returnStepOnError;

					// Approvers are moved only when the task should return to a step after the
					// last approved one. Example: last approved step 2 and redirect step 4. Steps
					// 2 and 3 (indexes 1 and 2) have their approvers collected and marked
					// Abstained. Collected people not already listed on step 2 are then added to
					// step 2. Abstained entries are dropped from the update, so step 2 keeps only
					// the people moved up from step 3, and step 3 ends up empty.
					if (skipOtherStepsRerequest && taskInfo != null && stepToRedirectTo > lastApprovedStep)
					{
						var approversOnSteps = new List<PersonApproval>();
						for (var i = lastApprovedStep; i < stepToRedirectTo; i++)
						{
							// The length check keeps i - 1 inside the Approvals array. Steps with
							// no approvers are left unchanged.
							if (taskInfo.Approvals.Length >= i && taskInfo.Approvals[i - 1].Length > 0)
							{
								approversOnSteps.AddRange(taskInfo.Approvals[i - 1].Where(x => x.Choice != ApprovalChoice.Abstained));

								taskInfo.Approvals[i - 1] = taskInfo.Approvals[i - 1]
									.Select(m => new PersonApproval {Person = m.Person, Choice = ApprovalChoice.Abstained})
									.ToArray();
							}
						}

						var approverIds = approversOnSteps.Select(x => x.Person.Id).ToHashSet();

						// Compares by Person.Id against step lastApprovedStep as it stands after
						// the loop, so nobody is added to that step twice.
						var approversForNextStep =
							approversOnSteps.Where(a => taskInfo.Approvals[lastApprovedStep - 1].All(a1 => a1.Person.Id != a.Person.Id));

						taskInfo.Approvals[lastApprovedStep - 1] =
							taskInfo.Approvals[lastApprovedStep - 1].Concat(approversForNextStep).ToArray();
						var taskUpdater = new UpdateTask
						{
							Task_approvals = taskInfo.Approvals.Select(m =>
								m?.Where(x => x.Choice != ApprovalChoice.Abstained)?.Select(n => n.Person.Id)?.ToArray()
							)?.ToArray()
						};

						var res = await api.PostDataAsync<AddTaskResponse>($"tasks/{taskId}", taskUpdater);

						// A failed update throws into the outer catch. The result is then false,
						// but the comment has already been posted by then.
						if (res.ApiError != null)
							throw new Exception(string.Format(SyncText.FailedToResetApproversAtSteps, taskId,
								res.ApiError.Code, res.ApiError.Message));
					}

					SetImportExportSyncState(containerManager, exportId, false);
				}

				return true;
			}
			catch (Exception ex)
			{
				await logger.LogErrorAsync(string.Format(SyncText.ProcessTaskException, taskId, ex.Message), ex);
				await logger.LogErrorAsync(string.Format(SyncText.ProcessTaskExceptionShort, taskId));
			}

			return false;
		}
		
		/// <summary>
		/// Returns the 1-based number of the last step before approveStep that has any approver.
		/// Example: four steps and approveStep 3 give stepsCount = min(2, 4) = 2, so indexes 1 and
		/// then 0 are checked, and a non-empty step 2 returns 2. Without approveStep, every step is
		/// searched from the last one.
		/// </summary>
		private static int? GetLastApprovedStep(int[][] taskApprovals, int? approveStep)
		{
			if (taskApprovals == null)
				return null;

			var stepsCount = approveStep.HasValue ? Math.Min(approveStep.Value - 1, taskApprovals.Length) : taskApprovals.Length;
			for (var i = (stepsCount - 1); i >= 0; i--)
			{
				if (taskApprovals[i] != null && taskApprovals[i].Length > 0)
				{
					return i + 1;
				}
			}

			return null;
		}

		/// <summary>
		/// Looks up the column map by output header, returning an empty string when the header is
		/// not mapped. The raw value then passes through each transform rule in array order.
		/// </summary>
		protected async Task<string> FindValueAsync(int taskId, ColumnMap[] map, string header,
			Dictionary<int, FormValue> taskValues)
		{
			var columnMap = map.FirstOrDefault(x => x.CsvColumnName == header);
			if (columnMap == null)
				return "";

			return TransformFieldValue(await GetMapValueAsync(columnMap, taskId, map, taskValues), columnMap.Transforms);
		}

		private string TransformFieldValue(string value, FieldValueTransformRule[] transforms)
		{
			if (transforms is null || !transforms.Any())
				return value;

			foreach (var transform in transforms)
				value = transform.TransformFieldValue(value);

			return value;
		}

		/// <summary>
		/// Special column types that need no task field (unsupported, constant, today's date)
		/// return before the form value lookup. A task field with no value gives an empty string.
		/// </summary>
		private async Task<string> GetMapValueAsync(ColumnMap columnMap, int taskId, ColumnMap[] map,
			Dictionary<int, FormValue> taskValues)
		{
			if (columnMap.Type == ColumnType.UnsupportedType)
				return SyncText.ExportUnsupportedFieldType;

			if (columnMap.Type == ColumnType.Const)
				return await GetConstAsync(taskId, map, taskValues, columnMap);

			if (columnMap.Type == ColumnType.TodayDate)
				return DateTime.Now.ToString("s");

			if (columnMap.Type == ColumnType.TodayDateNoTime)
				return DateTime.Now.Date.ToString("yyyy-MM-dd");

			// The row number is the value whose field id is 0. When there is none, execution
			// continues to the normal field lookup below.
			if (columnMap.Type == ColumnType.LineNumber)
			{
				var valueWithRowNumber = taskValues.Values.FirstOrDefault(v => v.Field?.Id == 0);
				if (valueWithRowNumber != null)
				{
					return valueWithRowNumber.Text;
				}
			}

			var formValue = taskValues.FirstOrDefault(x => x.Key == columnMap.LorlerexFieldId).Value;

			if (formValue == null)
				return "";

			switch (columnMap.Type)
			{
				case ColumnType.STRING:
					return FormatStringValue(columnMap, formValue, string.Empty);
				case ColumnType.NUMBER:
					return FindNumberValue(columnMap, formValue);
				case ColumnType.TimeOnly:
					var time = GetTimeValue(formValue);
					return time.ToShortTimeString();
				case ColumnType.DDMMYYYY:
					return GetFormattedDate(formValue, columnMap, "dd.MM.yyyy");
				case ColumnType.YYMMDD:
					return GetFormattedDate(formValue, columnMap, "yyyy-MM-dd");
				case ColumnType.MMddyy:
					return GetFormattedDate(formValue, columnMap, "MM/dd/yy", true);
				case ColumnType.MMddyyyy:
					return GetFormattedDate(formValue, columnMap, "MM/dd/yyyy", true);
				case ColumnType.yyyyMMdd:
					return GetFormattedDate(formValue, columnMap, "yyyyMMdd");
				case ColumnType.AttachedFile:
					return await GetFileValueAsync(columnMap, formValue, Settings.SkipExportFiles);
				case ColumnType.CURRENCY:
					// The comma-to-dot replace keeps a dot decimal separator under cultures that
					// format with a comma. For example, 1234.5 becomes "1234,50" and then
					// "1234.50". The format has no group separator, so only the decimal comma is
					// affected.
					return formValue.Decimal.HasValue
						? string.Format("{0:#0.00}", formValue.Decimal).Replace(",", ".")
						: columnMap.DefaultValue ?? "";
				case ColumnType.Catalog:
					return GetCatalogValue(columnMap, formValue);
				case ColumnType.CatalogHash:
					var value = GetCatalogValue(columnMap, formValue);
					// A catalog value of "0", ignoring surrounding spaces, counts as no selection
					// and gives an empty string.
					return value.Trim() == "0" ? "" : value;
				case ColumnType.Project:
					return GetProject(formValue);
				case ColumnType.yyyymmdd:
					return GetFormattedDate(formValue, columnMap, "yyyyMMdd");
				case ColumnType.ddmmyyyyHHmm:
					return GetFormattedDate(formValue, columnMap, "dd.MM.yyyy HH:mm");
				case ColumnType.OwnerName:
					return formValue.ApprovalPerson?.GetFullName() ?? columnMap.DefaultValue ?? "";
				case ColumnType.mmddyyhhmm:
					return GetFormattedDate(formValue, columnMap, "MM/dd/yy HH:mm");
				case ColumnType.Checkbox:
					return FormHelper.IsBoxChecked(formValue) ? SyncText.Yes : SyncText.No;
				case ColumnType.Seal:
					return formValue.Flag == FlagType.Star ? "v" : "";
				case ColumnType.FormName:
					return formValue.Field.Name;
				case ColumnType.Radiogroup:
					return GetRadioButtonValue(formValue);
				case ColumnType.Author:
					return (formValue.Person?.FirstName + " " + formValue.Person?.LastName).Trim();
				case ColumnType.FormLink:
					return GetFormLinkValue(formValue);
				case ColumnType.Phone:
					return formValue.Phone?.Number;
				default:
					throw new Exception(string.Format("Could not get value. Unsupported field type '{0}' for export.",
						columnMap.Type));
			}
		}

		private async Task<string> GetFileValueAsync(ColumnMap columnMap, FormValue formValue, bool skipExport)
		{
			if (skipExport)
			{
				// With downloads skipped, the column lists the attachments' download URLs instead
				// of local file names.
				return formValue.Files?.Length > 0
					? JoinFilePaths(formValue.Files.Select(f => f.DownloadUrl), Settings.Delimiter)
					: "";
			}

			// Files already on disk with the expected size are not downloaded again. Unless
			// FileNameOnly is set, each name gets the FilesPath folder in front of it.
			var result = await DownloadAttachmentsAndGetNamesAsync(formValue.Files, columnMap.UseOriginalFileName);
			if (!columnMap.FileNameOnly)
				result = result.Select(p => Path.Combine(Settings.FilesPath, p)).ToArray();

			return JoinFilePaths(result, Settings.Delimiter);
		}

		/// <summary>
		/// Typed version of FindValueAsync for targets that take native values. It returns
		/// DateTime, decimal, long or string instead of formatted text, and null where the string
		/// version returns an empty string.
		/// </summary>
		protected async Task<object> FindValueObjectAsync(int taskId, ColumnMap[] map, string header,
			Dictionary<int, FormValue> taskValues, bool isTimeToLocal = false)
		{
			var columnMap = map.FirstOrDefault(x => x.CsvColumnName == header);
			if (columnMap == null)
				return null;

			if (columnMap.Type == ColumnType.UnsupportedType)
				return SyncText.ExportUnsupportedFieldType;

			if (columnMap.Type == ColumnType.Const)
			{
				var cnst = await GetConstAsync(taskId, map, taskValues, columnMap);
				// The constants "0" and "0.00" become a long 0 and a decimal 0. Every other
				// constant stays a string.
				if (cnst == "0")
					return 0L;
				if (cnst == "0.00")
					return 0.00m;
				return cnst;
			}

			if (columnMap.Type == ColumnType.TodayDate)
				return DateTime.Now;

			if (columnMap.Type == ColumnType.TodayDateNoTime)
				return DateTime.Now.Date;

			var formValue = taskValues.FirstOrDefault(x => x.Key == columnMap.LorlerexFieldId).Value;

			if (formValue == null)
				return null;

			DateTime GetDate()
			{
				var dt = formValue.GetDateValue();
				// Convert.ToDateTime on a null default gives DateTime.MinValue. A field without a
				// date and without a default therefore yields MinValue, not an exception.
				return dt ?? Convert.ToDateTime(columnMap.DefaultValue);
			}

			DateTime GetLocalDate()
			{
				if (isTimeToLocal)
				{
					// A stored date is kept with the same clock value and marked Local, not
					// shifted. Only the fallback date is converted with ToLocalTime.
					return formValue.Date.HasValue
						? DateTime.SpecifyKind(formValue.Date.Value, DateTimeKind.Local)
						: GetDate().ToLocalTime();
				}

				return GetDate();
			}

			switch (columnMap.Type)
			{
				case ColumnType.STRING:
					return FormatStringValue(columnMap, formValue, null);
				case ColumnType.NUMBER:
					return FindNumberValue(columnMap, formValue, null);
				case ColumnType.TimeOnly:
					return GetTimeValue(formValue);
				case ColumnType.DDMMYYYY:
				case ColumnType.YYMMDD:
				case ColumnType.yyyymmdd:
				case ColumnType.MMddyy:
				case ColumnType.MMddyyyy:
					return GetLocalDate();
				case ColumnType.yyyyMMdd:
					// This type is still returned as a formatted string, unlike the other date
					// types here.
					return GetFormattedDate(formValue, columnMap, "yyyyMMdd");
				case ColumnType.yyyymmdd1:
					return GetLocalDate().Date;
				case ColumnType.AttachedFile:
					return await GetFileValueAsync(columnMap, formValue, false);
				case ColumnType.CURRENCY:
					// Convert.ToDecimal on a null default gives 0, so an empty currency field
					// without a default exports as 0.
					return formValue.Decimal ?? Convert.ToDecimal(columnMap.DefaultValue);
				case ColumnType.Catalog:
					return GetCatalogValue(columnMap, formValue);
				case ColumnType.Project:
					return GetProject(formValue);
				case ColumnType.ddmmyyyyHHmm:
				case ColumnType.mmddyyhhmm:
					return GetDate();
				case ColumnType.OwnerName:
					return formValue.ApprovalPerson?.GetFullName() ?? columnMap.DefaultValue ?? "";
				case ColumnType.Checkbox:
					return FormHelper.IsBoxChecked(formValue) ? SyncText.Yes : SyncText.No;
				case ColumnType.Seal:
					return formValue.Flag == FlagType.Star ? "v" : "";
				case ColumnType.FormName:
					return formValue.Field.Name;
				case ColumnType.Radiogroup:
					return GetRadioButtonValue(formValue);
				case ColumnType.Author:
					return (formValue.Person?.FirstName + " " + formValue.Person?.LastName).Trim();
				case ColumnType.FormLink:
					return GetFormLinkValue(formValue);
				case ColumnType.Phone:
					return formValue.Phone?.Number;
				default:
					throw new Exception(string.Format("Unsupported field type '{0}' for export.", columnMap.Type));
			}
		}

		/// <summary>
		/// Joins the catalog item values from index SkipCatalogItemCount, taking
		/// GetCatalogItemCount items or all the rest. Example: values A, B, C, D with skip 1 and no
		/// count give "B | C | D". When the skip index is out of range, the column default or an
		/// empty string is used.
		/// </summary>
		protected virtual string GetCatalogValue(ColumnMap columnMap, FormValue formValue)
		{
			return !formValue.ContainsCatalogValuesIndex((int) columnMap.SkipCatalogItemCount)
				? columnMap.DefaultValue ?? ""
				: string.Join(" | ", formValue.CatalogItemValues, (int) columnMap.SkipCatalogItemCount,
					(int) (columnMap.GetCatalogItemCount ?? (formValue.CatalogItemValues.Length - columnMap.SkipCatalogItemCount)));
		}

		protected virtual string GetRadioButtonValue(FormValue formValue)
		{
			return formValue.Text;
		}

		private static string GetFormLinkValue(FormValue formValue)
		{
			return formValue.TaskIds is null || formValue.TaskIds.Length == 0
				? ""
				: string.Join(" | ", formValue.TaskIds);
		}

		/// <summary>
		/// The number of decimals comes from the form metadata of the value's field, with invariant
		/// culture so the separator is a dot. Example: NumberDecimals 2 and 3.456 give "3.46".
		/// Without a decimal, the first present of Number, ApprovalStep and the column default is
		/// used, and the defaultValue argument comes last.
		/// </summary>
		private string FindNumberValue(ColumnMap columnMap, FormValue formValue, string defaultValue = "")
		{
			var fieldMeta = Form?.FirstOrDefault(f => f.LocalId == formValue.Field?.Id);
			int numberDecimals = fieldMeta?.NumberDecimals ?? 0;

			return formValue.DecimalNumber?.ToString("#0." + new string('0', numberDecimals), CultureInfo.InvariantCulture)
				?? formValue.Number?.ToString()
				?? formValue.ApprovalStep?.ToString()
				?? columnMap.DefaultValue ?? defaultValue;
		}

		/// <summary>
		/// A phone number takes priority and is written as prefix plus number with no separator.
		/// Otherwise the trimmed text is used. The column default replaces an empty result.
		/// </summary>
		private static string FormatStringValue(ColumnMap columnMap, FormValue formValue, string defaultValue)
		{
			var result = defaultValue;
			if (formValue?.Phone?.Number != null)
				result = formValue.Phone.Prefix + formValue.Phone.Number;
			else if (!string.IsNullOrWhiteSpace(formValue?.Text))
				result = formValue.Text.Trim();

			return string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(columnMap.DefaultValue)
				? columnMap.DefaultValue
				: result;
		}

		/// <summary>
		/// Expands a constant template. "$${TaskId}" becomes the task id. "$${Now}" becomes the
		/// current UTC date, in the format given in brackets or by culture. Each "${name}" is
		/// resolved through another map entry or a field name, and "${name}[a:b]" takes a substring
		/// of the resolved value.
		/// </summary>
		protected async Task<string> GetConstAsync(int taskId, ColumnMap[] map, Dictionary<int, FormValue> taskValues,
			ColumnMap columnMap)
		{
			if (!columnMap.LorlerexColumnName.Contains("$")) return columnMap.LorlerexColumnName;
			var sb = new StringBuilder(columnMap.LorlerexColumnName);
			sb.Replace("$${TaskId}", taskId.ToString());
			// Example: "$${Now}[yyyyMMdd]" formats UTC now as yyyyMMdd after the brackets are
			// stripped. Bare "$${Now}" gives MM/dd/yy under en-US and dd.MM.yyyy under any other
			// culture.
			var dateReg = new Regex(@"\$\${Now}(\[.*\])?");
			var matchDate = dateReg.Match(sb.ToString());
			if (matchDate.Success)
				sb.Replace(matchDate.Groups[0].Value,
					DateTime.UtcNow.ToString(string.IsNullOrWhiteSpace(matchDate.Groups[1].Value)
						? CultureInfo.CurrentCulture.Name == "en-US" ? "MM/dd/yy" : "dd.MM.yyyy"
						: matchDate.Groups[1].Value.Substring(1, matchDate.Groups[1].Value.Length - 2)));
			var reg = new Regex(@"\${(.*?)}");
			var match = reg.Match(sb.ToString());

			// After each replacement the template is searched again from the start. A placeholder
			// therefore counts as handled only once its text is gone from the builder.
			while (match.Success)
			{
				string value;

				var name = match.Groups[1].Value;
				// A name that matches another map entry's LorlerexColumnName is resolved
				// recursively through that entry's header, including its transforms. Otherwise the
				// text of the task field with that display name is used, or an empty string.
				var mathedElem = map.FirstOrDefault(x => x.LorlerexColumnName == name);

				if (mathedElem != null)
					value = await FindValueAsync(taskId, map, mathedElem.CsvColumnName, taskValues);
				else
					value = taskValues.FirstOrDefault(tv => tv.Value?.Field?.Name == name).Value?.GetText() ??
					        string.Empty;

				var subReg = new Regex(@"\${" + Regex.Escape(name) + @"}\[(-?\d*)\:(-?\d*)\]");
				var subMatch = subReg.Match(sb.ToString());

				// The index check makes sure the substring pattern belongs to this exact
				// placeholder occurrence and not to a later one with the same name.
				if (subMatch.Success && subMatch.Index == match.Index)
					sb.Replace(subMatch.Value, GetSubString(value, subMatch));
				else
					sb.Replace(match.Value, value);

				match = reg.Match(sb.ToString());
			}

			var result = sb.ToString();

			// Prefixed results are passed to custom formatters. Substring(9, Length - 10) drops
			// the 9-character prefix and the final character, so "=AMINUSB(5,3)" passes "5,3".
			if (result.StartsWith("=AMINUSB("))
				return SylaRioCustomFormat.Minus(result.Substring(9, result.Length - 10));
			if (result.StartsWith("=SDA_GLC("))
				return SylaRioCustomFormat.ChargesGlCode(result.Substring(9, result.Length - 10));
			if (result.StartsWith("=SDA_CMP("))
				return SylaRioCustomFormat.MapCompanyCode(result.Substring(9, result.Length - 10));
			if (result.StartsWith("=SDA_MAP("))
				return SylaRioCustomFormat.MapGlCode(result.Substring(9, result.Length - 10));

			return result;
		}

		protected async Task<IReadOnlyList<string>> DownloadAttachmentsAndGetNamesAsync(Attachment[] files,
			bool useOriginalFileName)
		{
			if (files == null || files.Length == 0)
				return Array.Empty<string>();

			var result = new List<string>();
			foreach (var file in files)
			{
				// Without the original-name option, the attachment id goes in front, keeping files
				// that share a name apart. For example, id 42 and "a.pdf" give "42_a.pdf".
				var fileName = useOriginalFileName ? file.Name : $"{file.Id}_{file.Name}";
				result.Add(fileName);

				var filePath = Path.Combine(Settings.FilesPath, FileHelper.SafeFileName(fileName));
				if (File.Exists(filePath) && ((new FileInfo(filePath))).Length == file.Size)
				{
					continue;
				}

				try
				{
					await Api.DownloadFileAsync(file.DownloadUrl, filePath, canOverwrite:true);
				}
				catch (Exception ex)
				{
					// A failed download becomes a LineAbortException carrying the URL, target path
					// and the underlying error.
					throw new LineAbortException(string.Format(SyncText.ExportUnableToDownloadFile, file.DownloadUrl,
						filePath, ex.Message, ex.StackTrace));
				}
			}

			return result;
		}

		protected Dictionary<int, string> GetStringValues(ExportTaskValues taskValues, bool isMainForm)
		{
			return taskValues.Values.ToDictionary(itm => itm.Key, itm => FormValueToString(itm.Value, isMainForm));
		}

		/// <summary>
		/// On the main form, a table field gives its text or, without text, its trimmed name
		/// followed by the row count. Example: "Items[3]". On other forms only the trimmed name is
		/// returned.
		/// </summary>
		protected string FormValueToString(FormValue value, bool isMainForm = false)
		{
			switch (value.Field.Type)
			{
				case FormFieldType.Table:
					return !isMainForm ? value.Field.Name?.Trim() : value.Text ?? $"{value.Field.Name?.Trim()}[{value.Rows?.Length ?? 0}]";
				case FormFieldType.Text:
					return !string.IsNullOrWhiteSpace(value.Text) ? value.Text.Trim() : "";
				case FormFieldType.Phone:
					return value.Phone?.Prefix + value.Phone?.Number;
				case FormFieldType.Number:
					return value.Number.HasValue ? value.GetText() : "";
				case FormFieldType.Date:
					return value.Date != null ? value.Date.Value.ToString("dd.MM.yyyy") : "";
				case FormFieldType.Checkmark:
					return value.Checkmark == Checkmark.Checked ? "true" : "false";
				default:
					return value.GetText();
			}
		}

		/// <summary>
		/// Positions are 1-based and inclusive. Negative values count from the end, and an empty
		/// bound means start or end. Example with "ABCDEF": [2:4] gives "BCD", and [-3:] gives
		/// start 6 + 1 - 3 = 4 and end 6, so "DEF". Ranges that end up empty or reversed return an
		/// empty string.
		/// </summary>
		protected static string GetSubString(string abcd, Match subMatch)
		{
			var startP = 1;
			var endP = abcd.Length;
			if (subMatch.Groups[1].Value != "")
				startP = Convert.ToInt32(subMatch.Groups[1].Value);
			if (subMatch.Groups[2].Value != "")
				endP = Convert.ToInt32(subMatch.Groups[2].Value);
			if (startP < 0)
				startP = abcd.Length + 1 + startP;
			if (startP <= 0) startP = 1;
			if (endP < 0) endP = abcd.Length + 1 + endP;
			if (endP > abcd.Length) endP = abcd.Length;
			if (endP > 0 && startP <= abcd.Length && startP <= endP)
				return abcd.Substring(startP - 1, endP - startP + 1);
			return "";
		}

		protected static string GetProject(FormValue formValue)
		{
			if (formValue.Projects == null || formValue.Projects.Length == 0)
				return "";
			return formValue.Projects[0].Name ?? "";
		}

		/// <summary>
		/// A field whose code is "u_" plus the code wins over one whose code matches exactly. Both
		/// comparisons ignore case under the invariant culture.
		/// </summary>
		protected static FieldMetaData FindFieldByCode(IEnumerable<FieldMetaData> form, string code)
		{
			if (form == null)
				throw new ArgumentNullException(nameof(form));

			return form.FirstOrDefault(f => f?.Code?.Equals("u_" + code, StringComparison.InvariantCultureIgnoreCase) == true)
				?? form.FirstOrDefault(f => f?.Code?.Equals(code, StringComparison.InvariantCultureIgnoreCase) == true);
		}

		/// <summary>
		/// Nothing is set when the result has no DocumentId. With a DocNum, the credit memo or
		/// invoice message is formatted with it and the number is also written to the result field.
		/// Without a DocNum, a message quoting DocumentId is used instead.
		/// </summary>
		protected void SetSuccessInfo(bool isCreditMemo, Connector.Interfaces.SAPB1_PostInvoiceResult exportResult, string memoSuccessMessage, string invoiceSuccessMessage)
		{
			if (!string.IsNullOrEmpty(exportResult?.DocumentId))
			{
				if (exportResult.DocNum.HasValue)
				{
					SuccessExportMessage = string.Format(isCreditMemo ? memoSuccessMessage : invoiceSuccessMessage, exportResult.DocNum.Value);

					if (Settings.ResultTxnIDFieldId.HasValue)
					{
						SuccessExportFormChanges.Add(new FormFieldValue { FieldId = Settings.ResultTxnIDFieldId.Value, Text = exportResult.DocNum.Value.ToString() });
					}
				}
				else
					SuccessExportMessage = $"New document was successfully created, but TalroRio failed to get new Document Number from SAP B1. DocumentId: {exportResult.DocumentId}.";
			}
		}

		private static void SetImportExportSyncState(SyncItemsContainerManager containerManager, SyncId syncId,
			bool isEnabled)
		{
			containerManager.Container.SetImportExportSyncState(syncId, isEnabled);
			containerManager.SaveLocalSettingsToFile();
		}

		/// <summary>
		/// A null culture formats with the current culture. US formats force en-US so that "/" in
		/// the pattern is printed as a slash and not the local date separator.
		/// </summary>
		private string GetFormattedDate(FormValue formValue, ColumnMap map, string format, bool usLocale = false)
		{
			return formValue.GetDateValue()?.ToString(format,
					usLocale ? new CultureInfo("en-US") : null) ??
				map.DefaultValue ?? "";
		}

		/// <summary>
		/// Only the UTC hour and minute are kept, on date 0001-01-01. A missing time gives
		/// midnight.
		/// </summary>
		private DateTime GetTimeValue(FormValue formValue)
		{
			return new DateTime(1, 1, 1, formValue.Time?.UtcHour ?? 0, formValue.Time?.UtcMinute ?? 0, 0,
				DateTimeKind.Utc);
		}

		/// <summary>
		/// Multiple paths are joined with "," when the column delimiter is ";" and with ";"
		/// otherwise. With either of those two delimiters, the list never uses the column delimiter
		/// itself.
		/// </summary>
		private static string JoinFilePaths(IEnumerable<string> paths, string delimiter)
		{
			return string.Join(delimiter == ";" ? "," : ";", paths);
		}
	}
}
