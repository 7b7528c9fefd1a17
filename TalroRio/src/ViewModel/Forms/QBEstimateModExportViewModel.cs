/*
 * Edits the settings of a QB Desktop export that modifies an existing estimate. The form that
 * hosts it is passed in as the parent. One constructor loads a saved SyncConfig, rejects any other
 * integration type, and copies the stored ExportSettings into the child view models through
 * ApplySettings. The other constructor fills defaults for a new export. Saving runs
 * ValidateBeforeSave and then BuildConfig, which reads the child view models back into a
 * JsonSettings. CleanTemp discards unsaved edits by applying ExportSettings again.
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
	[Description("pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Export Estimate Modification")]
	internal class QBEstimateModExportViewModel : QBBaseExportViewModel {
		/// <summary>
		/// Every child view model is created before ApplySettings runs, because ApplySettings
		/// writes into RunSchedule, AutoCloseTask, ErrorAction, SourceDocumentField and
		/// FieldMapping. ErrorAction gets -1 and false here, while a new export passes the current
		/// user's id and true.
		/// </summary>
		public QBEstimateModExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config) {
			ExportSettings = config.GetSettings().GetExportSettings();
			if (ExportSettings.IntegrationType != IntegrationType.QBEstimateModExport) throw new Exception("invalid config");
			FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
			StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
			RunSchedule = new RunScheduleViewModel();
			AutoCloseTask = new AutoCloseTaskViewModel();
			ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
			FieldMapping = new ExportFieldMappingViewModel();
			// Only string-typed form fields are offered as the field that holds the estimate
			// number.
			SourceDocumentField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.String, SyncText.QB_EstimateNumberFieldNotSpecified);
			ApplySettings();
			SetConnectionStatus(false, null);
		}

		/// <summary>
		/// For a new export, the data source entry whose Id is null is selected, the file name is
		/// empty, the last step is preselected and the mapping comes from the code-built default.
		/// </summary>
		public QBEstimateModExportViewModel(FormViewModel parent): base(parent) {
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
			SourceDocumentField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.String, SyncText.QB_EstimateNumberFieldNotSpecified);
			// This must come before InitMapping, which loads settings.QBMapping into FieldMapping.
			ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
			InitMapping(ExportSettings);
			SetConnectionStatus(false, null);
		}

		public override void DataUpdated() {
			// Reselects the current data source against the refreshed shared list before the base
			// class handles the update.
			QBDataSourcesSelectedItem = UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, QBDataSourcesSelectedItem);
			base.DataUpdated();
		}

		/// <summary>
		/// When the saved QBDataSourceId matches no entry, for example because the source was
		/// removed, the entry with a null Id is selected instead. The connection text then uses the
		/// source's Name only when the selected Id is non-empty. For example, a source named Main
		/// gives "To Main"; otherwise the QB file's short name is used.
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
			SourceDocumentField.SetFieldMapping(ExportSettings.SourceDocumentFieldId);
			ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
			ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
			ErrorAction.SetSkipOtherStepsRerequest(ExportSettings.SkipOtherStepsRerequest);
			SyncItemConnectionText = $"To {(!string.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id) ? QBDataSourcesSelectedItem.Name : QBFileShortName)}";
			InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
			// Settings saved without a mapping get the default mapping, so InitMapping always has
			// a mapping to load.
			if (ExportSettings.QBMapping == null) ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
			InitMapping(ExportSettings);
		}

		private FieldSelectorViewModel _sourceDocumentField;
		public FieldSelectorViewModel SourceDocumentField {
			get => _sourceDocumentField;
			set => ChangePropertyValue(ref _sourceDocumentField, value);
		}

		private ExportFieldMappingViewModel _fieldMapping;
		public ExportFieldMappingViewModel FieldMapping {
			get => _fieldMapping;
			set => ChangePropertyValue(ref _fieldMapping, value);
		}

		/// <summary>
		/// The checks run in order and stop at the first failure. A null ErrorAction already fails
		/// the approval-person check, so the next comparison with false only rejects an explicit
		/// false. An empty mapping is reported with its own message before the mapping's own
		/// Validate runs.
		/// </summary>
		public override bool ValidateBeforeSave() {
			if (!ValidateFileSource()) return false;
			if (!ValidateApprovalStep(SelectedStepName)) return false;
			if (ErrorAction?.ValidateApprovalPerson() != true) return false;
			if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) == false) return false;
			if (!SourceDocumentField.Validate()) return false;
			if (!FieldMapping.GetMapping().Any()) {
				MessageBox.Show(
					SyncText.QB_EstimateModFieldsNotMapped,
					SyncText.ErrorTitle,
					MessageBoxButton.OK,
					MessageBoxImage.Stop,
					MessageBoxResult.OK);
				return false;
			}
			if (FieldMapping?.Validate() != true) return false;
			return true;
		}

		/// <summary>
		/// Every value except Name is read from the current child view models, not from
		/// ExportSettings. UpdateSchedule then adds the schedule from RunSchedule to the export
		/// settings.
		/// </summary>
		protected override JsonSettings BuildConfig() {
			var model = new JsonSettings {
				IntegrationType = JsonIntegrationType.QBEstimateModExport,
				Name = ExportSettings.Name,
				Database = QBFileName,
				ExportSettings = new JsonExportSettings() {
					StepNo = SelectedStepName?.Id,
					ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
					ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
					SkipOtherStepsRerequest = ErrorAction.SkipOtherStepsRerequest,
					QBDataSourceId = QBDataSourcesSelectedItem?.Id,
					QBDataSourceFieldId = QBDataSourceField.GetMappedField(),
					SourceDocumentFieldId = SourceDocumentField.GetMappedField(),
					QBMapping = JsonSettings.CreateJsonQBMapping(FieldMapping.GetMapping()),
					CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
				},
			};

			UpdateSchedule(model.ExportSettings, RunSchedule);
			return model;
		}

		protected override bool IsExport { get; } = true;

		public override string CustomRunText { get; } = "Custom Export";

		private void InitMapping(ExportSettings settings) => SetFieldsMapping(FieldMapping, settings, true);

		/// <summary>
		/// Any pending connection test is cancelled before the saved settings are applied again
		/// over the edited state.
		/// </summary>
		public override void CleanTemp() {
			CancelTestQBConnection();
			ApplySettings();
			base.CleanTemp();
		}

		/// <summary>
		/// These are the QB fields offered for mapping in an estimate modification.
		/// </summary>
		protected override ExtSourceField[] ExternalFields => QBFields.EstimateModExport_Fields;
	}
}
