/*
 * Builds a QuickBooks purchase-order modification request from one task's form values and hands it
 * to a service callback for export. ExportTaskAsync reads the PO reference number and resolves the
 * company file. It then builds the field mapping if none is stored yet, and calls
 * CreatePurchaseOrderMod, which routes each mapped value through FillPurchaseOrderModField. The
 * task is marked pending in the shared container before the callback runs and is unmarked if the
 * call throws.
 */
using Connector.Interfaces;
using TalraVan;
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
using System.ServiceModel;
using System.Threading.Tasks;

namespace ZenleMex.ImportExport
{
	public class QBPOModExportProvider : QBExportProvider
	{
		public QBPOModExportProvider(int formId, IReadOnlyCollection<FieldMetaData> form, ExportSettings settings,
			ApiCommunicator api, SyncItemsContainerManager containerManager, IWorkerLogger logger,
			bool isRealTime, IQBExporterFactory exporterFactory, bool isCheckingDuplicateOnly = false)
			: base(formId, form, settings, api, containerManager, logger, isRealTime, exporterFactory)
		{
		}

		/// <summary>
		/// Every return yields false, whether the request was sent, skipped, or the callback
		/// channel was aborted.
		/// </summary>
		protected override Task<bool> ExportTaskAsync(TaskWithNotes task)
		{
			Logger.Log(SyncText.ExportProcessTask, task.Id);

			var parentDic = FormHelper.GetTableDic(Form);
			var values = FormHelper.GetFormValues(parentDic, task);
			var refNumber = FormHelper.GetFormValue(values, Settings.SourceDocumentFieldId)?.GetText();
			// A blank or whitespace-only reference number stops the export before any request is
			// built or queued.
			if (string.IsNullOrWhiteSpace(refNumber))
				throw new Exception(SyncText.QB_PONumberFieldNotSpecified);

			var request = new QBExportRequest
			{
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

			if (Settings.QBDataSourceId != null)
			{
				QBHelper.GetCompanyFileNameForFormWithDataSource(Form, task,
					Settings.QBDataSourceId, Settings.QBDataSourceFieldId, Container,
					out string fileName, out string companyName);
				request.FileName = fileName;
				request.CompanyName = companyName;
			}
			else
			{
				var checkCodes = FormHelper.GetFormValueCodes(parentDic, Form, task);
				request.FileName = QBHelper.GetCompanyFileNameFromForm(checkCodes, Settings);

				// Logs only when the company file resolved from the form differs from the
				// configured default database.
				if (request.FileName != Settings.Database)
					Logger.Log(
						$"Export task #{request.TaskId} using '{request.FileName}' company file.");
			}

			// The mapping is built once and stored on Settings, so later tasks reuse it.
			if (Settings.QBMapping == null)
				Settings.QBMapping = BaseSettings.BuildMappingForFormFields(Form, QBFields.POModExport_Fields);

			request.ExportType = QBExportType.PurchaseOrderMod;
			request.PurchaseOrderMod = CreatePurchaseOrderMod(task, parentDic, Settings.QBMapping, refNumber);

			var callback = _exporterFactory.GetServiceClientCallback();

			// Without a callback, the task is never marked pending. A task already pending is
			// skipped, so it is not sent twice.
			if (callback != null
				&& Container.PendingTasks.AddIfNotPending(FormId, task.Id))
			{
				try
				{
					callback.DoQuickBooksExport(request);
				}
				catch (Exception ex)
				{
					// The pending mark is removed first, so a failed send does not leave the task
					// blocked from a later retry.
					Container.PendingTasks.Remove(FormId, task.Id);
					if (ex is CommunicationObjectAbortedException)
					{
						// The cached callback is cleared so the next export fetches a new one. The
						// aborted call ends with false instead of an exception.
						_exporterFactory.ClearServiceClientCallback();
						return Task.FromResult(false);
					}
					throw;
				}
				Logger.Log($"Task {task.Id} queued for purchase order modification export to QuickBooks.");
			}
			return Task.FromResult(false);
		}

		private QBPurchaseOrderMod CreatePurchaseOrderMod(TaskWithNotes task,
			Dictionary<int, FieldMetaData> parentDic,
			ExternalSourceMapping[] mapping,
			string refNumber)
		{
			// Captured once, so every constant template in the same order expands with the same
			// timestamp.
			var now = DateTime.Now;
			var values = FormHelper.GetFormValues(parentDic, task);

			var purchaseOrderMod = new QBPurchaseOrderMod
			{
				RefNumber = refNumber
			};

			foreach (var map in mapping.Where(m => m.Table == ""))
			{
				var pField = Form.FirstOrDefault(f => f.LocalId == map.FieldId);
				// A form value takes priority. A constant is used only when FieldId is 0. A
				// mapping whose nonzero field is absent from the form contributes nothing.
				if (pField != null && values.ContainsKey(map.FieldId))
					FillPurchaseOrderModField(purchaseOrderMod, map.TableField, values[map.FieldId]);
				else if (map.FieldId == 0 && map.ConstantValue != null)
				{
					var value = TokenStringBuilder.BuildStringForTemplate(map.ConstantValue, task, now);
					FillPurchaseOrderModField(purchaseOrderMod, map.TableField,
						new FormValue
						{
							Field = new FormField
							{
								Type = FormFieldType.Text
							},
							Text = value
						});
				}
			}

			return purchaseOrderMod;
		}

		private void FillPurchaseOrderModField(QBPurchaseOrderMod purchaseOrderMod, string name, FormValue value)
		{
			if (value == null)
				return;

			// Only "Memo" is recognised; any other mapped name is ignored.
			switch (name)
			{
				case "Memo":
					purchaseOrderMod.Memo = value.GetText();
					break;
			}
		}
	}
}
