/*
 * Edits the settings of a QB Desktop export that creates sales orders. Saved configurations of any
 * other integration type are rejected. One constructor loads a saved SyncConfig and applies it to
 * the child view models through ApplySettings. The other fills defaults for a new export. After a
 * run, ResultTxnID and ResultRefNumber name the form fields that receive the transaction id and
 * the reference number. BuildConfig writes those fields back, together with step, error handling,
 * data source, mapping and schedule.
 */
using System;
using System.CodeDom;
using System.Linq;
using TalraVan.DataContract;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using System.Windows;
using TalroRio.Models;
using TalraVan.Models;

namespace TalroRio.ViewModel.Forms {
	[Description("pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Export Sales Order")]
	internal class QBSalesOrderExportViewModel : QBBaseExportViewModel {
		/// <summary>
		/// The child view models, including FieldMapping, must exist before ApplySettings, which
		/// writes into them. The connection status starts as not connected.
		/// </summary>
		public QBSalesOrderExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config) {
			ExportSettings = config.GetSettings().GetExportSettings();
			// A config of any other integration type stops construction with an exception.
			if (ExportSettings.IntegrationType != IntegrationType.QBSalesOrderExport) throw new Exception("invalid config");
			FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
			StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
			RunSchedule = new RunScheduleViewModel();
			AutoCloseTask = new AutoCloseTaskViewModel();
			ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
			FieldMapping = new ExportFieldMappingViewModel();
			ApplySettings();
			SetConnectionStatus(false, null);
		}

		/// <summary>
		/// For a new export, the current user's id becomes the default error approver, the last
		/// step is preselected and the mapping starts from the code-built default.
		/// </summary>
		public QBSalesOrderExportViewModel(FormViewModel parent): base(parent) {
			ExportSettings = new ExportSettings();
			ExportSettings.Name = GetExportName();
			var approverID = Parent.User?.Id;
			FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
			QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == null);
			QBFileName = string.Empty;
			StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
			SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
			RunSchedule = new RunScheduleViewModel();
			AutoCloseTask = new AutoCloseTaskViewModel();
			ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, approverID, true);
			FieldMapping = new ExportFieldMappingViewModel();
			// The default mapping is stored in ExportSettings first, because InitMapping reads it
			// from there.
			ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
			InitMapping(ExportSettings);
			SetConnectionStatus(false, null);
		}

		public override void DataUpdated() {
			// Keeps the selected data source consistent with the refreshed shared list.
			QBDataSourcesSelectedItem = UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, QBDataSourcesSelectedItem);
			base.DataUpdated();
		}

		/// <summary>
		/// When no entry matches the saved data source id, the entry with a null Id is selected.
		/// Both result-field selectors are restored from their saved field ids. Settings that have
		/// no mapping get the code-built default before it is loaded.
		/// </summary>
		protected override void ApplySettings() {
			QBDataSourcesSelectedItem =
				QBDataSources?.FirstOrDefault(m => m.Id == ExportSettings.QBDataSourceId)
				?? QBDataSources.FirstOrDefault(m => m.Id == null);
			QBFileName = ExportSettings.Database;
			QBDataSourceField.SetFieldMapping(ExportSettings.QBDataSourceFieldId);
			SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
			RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
			AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;
			ResultTxnID.SetFieldMapping(ExportSettings.ResultTxnIDFieldId);
			ResultRefNumber.SetFieldMapping(ExportSettings.ResultRefNumberFieldId);
			ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
			ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
			ErrorAction.SetSkipOtherStepsRerequest(ExportSettings.SkipOtherStepsRerequest);
			// A selected source with a non-empty Id shows its Name; otherwise the QB file's short
			// name is shown.
			SyncItemConnectionText = $"To {(!string.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id) ? QBDataSourcesSelectedItem.Name : QBFileShortName)}";
			InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
			if (ExportSettings.QBMapping == null) ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
			InitMapping(ExportSettings);
		}

		private ExportFieldMappingViewModel _fieldMapping;
		public ExportFieldMappingViewModel FieldMapping {
			get => _fieldMapping;
			set => ChangePropertyValue(ref _fieldMapping, value);
		}

		/// <summary>
		/// Unlike the estimate modification export, an empty mapping is not rejected here; only the
		/// mapping's own Validate decides.
		/// </summary>
		public override bool ValidateBeforeSave() {
			if (!ValidateFileSource()) return false;
			if (!ValidateApprovalStep(SelectedStepName)) return false;
			if (ErrorAction?.ValidateApprovalPerson() != true) return false;
			if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) == false) return false;
			if (FieldMapping?.Validate() != true) return false;
			return true;
		}

		/// <summary>
		/// Values come from the live child view models. Only Name is taken from ExportSettings.
		/// UpdateSchedule appends the schedule afterwards.
		/// </summary>
		protected override JsonSettings BuildConfig() {
			var model = new JsonSettings {
				IntegrationType = JsonIntegrationType.QBSalesOrderExport,
				Name = ExportSettings.Name,
				Database = QBFileName,
				ExportSettings = new JsonExportSettings() {
					StepNo = SelectedStepName?.Id,
					ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
					ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
					SkipOtherStepsRerequest = ErrorAction.SkipOtherStepsRerequest,
					QBDataSourceId = QBDataSourcesSelectedItem?.Id,
					QBDataSourceFieldId = QBDataSourceField.GetMappedField(),
					QBMapping = JsonSettings.CreateJsonQBMapping(FieldMapping.GetMapping()),
					CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
					ResultTxnIDFieldId = ResultTxnID.GetMappedField(),
					ResultRefNumberFieldId = ResultRefNumber.GetMappedField(),
				},
			};

			UpdateSchedule(model.ExportSettings, RunSchedule);
			return model;
		}

		protected override bool IsExport { get; } = true;

		public override string CustomRunText { get; } = "Custom Export";

		/// <summary>
		/// Both constructors and ApplySettings load the mapping through this helper.
		/// </summary>
		private void InitMapping(ExportSettings settings) => SetFieldsMapping(FieldMapping, settings, true);

		/// <summary>
		/// The pending connection test is cancelled first, then the saved settings replace unsaved
		/// edits, then the base class cleans up.
		/// </summary>
		public override void CleanTemp() {
			CancelTestQBConnection();
			ApplySettings();
			base.CleanTemp();
		}

		/// <summary>
		/// These are the QB fields available for mapping in a sales order export.
		/// </summary>
		protected override ExtSourceField[] ExternalFields => QBFields.SalesOrderExport_Fields;
	}
}
