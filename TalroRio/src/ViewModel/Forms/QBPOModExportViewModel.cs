/*
 * Form model for exporting purchase order modifications to QuickBooks Desktop, built on the shared
 * QB export base. One constructor loads an existing SyncConfig and rejects it unless it is a
 * POModQB config. It then builds the child view models and calls ApplySettings to push the saved
 * values into them. The other constructor starts a new export with a generated name, the data
 * source whose Id is null, the last step, and a mapping built from code defaults.
 * ValidateBeforeSave gates saving, and BuildConfig reads the live child view models back into
 * JsonSettings.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using TalroRio.Models;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{
	[Description("pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Export Purchase Order Modification")]
	internal class QBPOModExportViewModel : QBBaseExportViewModel
	{
		/// <summary>
		/// Selector for the form text field that holds the purchase order number.
		/// </summary>
		private FieldSelectorViewModel _sourceDocumentField;
		private ExportFieldMappingViewModel _fieldMapping;

		public QBPOModExportViewModel(FormViewModel parent, SyncConfig config)
			: base(parent, config)
		{
			// Settings must be loaded first, since the type check and ApplySettings both read
			// them.
			ExportSettings = config.GetSettings().GetExportSettings();
			if (ExportSettings.IntegrationType != IntegrationType.POModQB) throw new Exception("invalid config");
			FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
			StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
			RunSchedule = new RunScheduleViewModel();
			AutoCloseTask = new AutoCloseTaskViewModel();
			ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
			FieldMapping = new ExportFieldMappingViewModel();
			// Only Text-type form fields can be picked. The text for an unset PO number field is
			// handed to the selector.
			SourceDocumentField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text, SyncText.QB_PONumberFieldNotSpecified);
			// Must come after every child view model is created, because ApplySettings writes into
			// each of them.
			ApplySettings();
			SetConnectionStatus(false);
		}

		public QBPOModExportViewModel(FormViewModel parent)
			: base(parent)
		{
			ExportSettings = new ExportSettings { Name = GetExportName() };
			var userId = Parent.User?.Id;
			FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
			// The entry whose Id is null stands for having no named data source. It is also the
			// fallback in ApplySettings.
			QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == null);
			QBFileName = String.Empty;

			StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
			SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
			RunSchedule = new RunScheduleViewModel();
			AutoCloseTask = new AutoCloseTaskViewModel();




			ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, true);
			FieldMapping = new ExportFieldMappingViewModel();
			SourceDocumentField = new FieldSelectorViewModel( Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text, SyncText.QB_PONumberFieldNotSpecified);
			// A new export has no stored mapping, so defaults built in code are set before
			// InitMapping loads them into FieldMapping.
			ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
			InitMapping(ExportSettings);
			SetConnectionStatus(false);
		}

		public override void DataUpdated()
		{
			// Rebuilds the data source list while keeping the current selection through the value
			// UpdateQBDataSources returns.
			QBDataSourcesSelectedItem = UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, QBDataSourcesSelectedItem);
			base.DataUpdated();
		}

		protected override void ApplySettings()
		{
			// If the saved data source id matches nothing in the list, the null-Id entry is
			// selected instead.
			QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == ExportSettings.QBDataSourceId) ?? QBDataSources.FirstOrDefault(m => m.Id == null);
			QBFileName = ExportSettings.Database;
			QBDataSourceField.SetFieldMapping(ExportSettings.QBDataSourceFieldId);
			SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
			RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
			AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;
			SourceDocumentField.SetFieldMapping(ExportSettings.SourceDocumentFieldId);
			ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
			ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
			ErrorAction.SetSkipOtherStepsRerequest(ExportSettings.SkipOtherStepsRerequest);
			// The data source name is shown only when the selected item has a non-empty Id. With a
			// null or empty Id, the short QB file name is shown.
			SyncItemConnectionText = String.Format("To {0}", !String.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id)
				? QBDataSourcesSelectedItem.Name
				: QBFileShortName);
			InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);

			// Settings saved without a mapping get code defaults here, so InitMapping always has a
			// mapping to load.
			if (ExportSettings.QBMapping == null) ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
			InitMapping(ExportSettings);
		}


		public FieldSelectorViewModel SourceDocumentField
		{
			get { return _sourceDocumentField; }
			set { this.ChangePropertyValue(ref _sourceDocumentField, value); }
		}

		public ExportFieldMappingViewModel FieldMapping
		{
			get { return _fieldMapping; }
			set { this.ChangePropertyValue(ref _fieldMapping, value); }
		}

		/// <summary>
		/// Checks run in order and stop at the first failure.
		/// </summary>
		public override bool ValidateBeforeSave()
		{
			if (!ValidateFileSource()) return false;
			if (!ValidateApprovalStep(SelectedStepName)) return false;
			if (ErrorAction?.ValidateApprovalPerson() != true) return false;
			if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) != true) return false;
			if (!SourceDocumentField.Validate()) return false;
			// At least one mapped field is required. An empty mapping is rejected with a message
			// box before the per-row validation runs.
			if (!FieldMapping.GetMapping().Any())
			{
				MessageBox.Show(SyncText.QB_POModFieldsNotMapped, SyncText.ErrorTitle,
					MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
				return false;
			}
			if (FieldMapping?.Validate() != true) return false;
			return true;
		}

		/// <summary>
		/// Apart from Name, every value comes from the live child view models rather than
		/// ExportSettings, so unsaved edits are included.
		/// </summary>
		protected override JsonSettings BuildConfig()
		{
			var syncConfig = new JsonSettings
			{
				IntegrationType = JsonIntegrationType.POModQB,
				Name = ExportSettings.Name,
				Database = QBFileName,
				ExportSettings = new JsonExportSettings
				{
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

			// The schedule is written onto the export settings after they are built.
			UpdateSchedule(syncConfig.ExportSettings, RunSchedule);

			return syncConfig;
		}

		protected override bool IsExport => true;
		public override string CustomRunText => "Custom Export";

		private void InitMapping(ExportSettings settings)
		{
			SetFieldsMapping(FieldMapping, settings, true);
		}

		/// <summary>
		/// Cancels any running QB connection test, then reapplies the stored settings, which
		/// discards unsaved edits in the child view models.
		/// </summary>
		public override void CleanTemp()
		{
			CancelTestQBConnection();
			ApplySettings();
			base.CleanTemp();
		}

		protected override ExtSourceField[] ExternalFields => QBFields.POModExport_Fields;
	}
}
