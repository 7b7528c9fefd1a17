/*
 * View model for a form that sets up a bill export to a QB data source or company file, built on
 * QBBaseExportViewModel, whose data source list, connection status and mapping helpers it uses.
 * One constructor reopens a saved bill-export config and applies it. The other starts a new export
 * with the null-Id data source entry, the last step and a mapping built from code. ApplySettings
 * copies ExportSettings into the properties and mapping, and CleanTemp reuses it to discard edits
 * after cancelling a connection test. BuildConfig writes the properties back as JSON settings.
 */
using System;
using System.Linq;
using System.Windows;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.ViewModel.Primitives;
using TalroRio.ViewModel.Primitives.ConnectionTesting;
using TalraVan;
using TalraVan.Logging;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{
	[Description("pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Export Bill")]
	internal class QBBillExportViewModel : QBBaseExportViewModel
	{
		/// <summary>
		/// The sub-view-models must be created before ApplySettings, which writes into RunSchedule,
		/// DeduplicateSettings, AutoCloseTask, ErrorAction and FieldMapping.
		/// </summary>
		public QBBillExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
		{
			ExportSettings = config.GetSettings().GetExportSettings();
			if (ExportSettings.IntegrationType != IntegrationType.BillExport)
				throw new Exception("invalid config");

			// Data sources are filled before ApplySettings because it selects among them by id.
			FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);

			StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
			RunSchedule = new RunScheduleViewModel();
			DeduplicateSettings = new DeduplicateSettingsViewModel();
			AutoCloseTask = new AutoCloseTaskViewModel();
			ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames);
			FieldMapping = new ExportFieldMappingViewModel();
			ApplySettings();
			SetConnectionStatus(false);
		}

		public QBBillExportViewModel(FormViewModel parent) : base(parent)
		{
			ExportSettings = new ExportSettings();
			ExportSettings.Name = GetExportName();

			var userId = Parent.User?.Id;

			FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);

			// The entry whose Id is null is the default choice, the same fallback ApplySettings
			// uses.
			QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == null);

			QBFileName = string.Empty;

			StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
			SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
			RunSchedule = new RunScheduleViewModel();
			DeduplicateSettings = new DeduplicateSettingsViewModel();
			AutoCloseTask = new AutoCloseTaskViewModel();
			ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, true);
			FieldMapping = new ExportFieldMappingViewModel();

			// A new export has no stored mapping, so a default built from code is stored in
			// ExportSettings and then loaded into FieldMapping.
			ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
			InitMapping(ExportSettings);

			SetConnectionStatus(false);
		}

		/// <summary>
		/// When shared data is refreshed, the selection is re-resolved against the new data source
		/// list before the base update runs.
		/// </summary>
		public override void DataUpdated()
		{
			QBDataSourcesSelectedItem = UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, QBDataSourcesSelectedItem);
			base.DataUpdated();
		}

		protected override void ApplySettings()
		{
			// When no entry matches the saved id, the entry with a null Id is selected.
			QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == ExportSettings.QBDataSourceId) ?? QBDataSources.FirstOrDefault(m => m.Id == null);
			QBFileName = ExportSettings.Database;
			QBDataSourceField.SetFieldMapping(ExportSettings.QBDataSourceFieldId);

			SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
			RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
			// A stored memo type takes priority. When none is stored, the index defaults to 1 for
			// one specific model id and to 0 for all others.
			BuildMemoSelectedIndex = ExportSettings.QBBuildMemoType ?? (Parent.Model.Id == 53834 ? 1 : 0);
			DeduplicateSettings.IsUniqueCheck = ExportSettings.IsUniqueCheck;
			AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;
			ResultTxnID.SetFieldMapping(ExportSettings.ResultTxnIDFieldId);

			ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
			ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
			ErrorAction.SetSkipOtherStepsRerequest(ExportSettings.SkipOtherStepsRerequest);
			// The summary names the selected data source when its id is non-empty, and otherwise
			// the short file name.
			SyncItemConnectionText = $"To {(!string.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id) ? QBDataSourcesSelectedItem.Name : QBFileShortName)}";
			InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);

			// Configs saved without a mapping get the default built from code, so InitMapping has
			// a mapping to load.
			if (ExportSettings.QBMapping == null)
				ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();

			InitMapping(ExportSettings);
		}

		private int _buildMemoSelectedIndex;
		public int BuildMemoSelectedIndex
		{
			get => _buildMemoSelectedIndex;
			set => ChangePropertyValue(ref _buildMemoSelectedIndex, value);
		}

		private DeduplicateSettingsViewModel _deduplicateSettings;
		public DeduplicateSettingsViewModel DeduplicateSettings
		{
			get => _deduplicateSettings;
			set => ChangePropertyValue(ref _deduplicateSettings, value);
		}

		private ExportFieldMappingViewModel _fieldMapping;
		public ExportFieldMappingViewModel FieldMapping
		{
			get => _fieldMapping;
			set => ChangePropertyValue(ref _fieldMapping, value);
		}

		/// <summary>
		/// Stops at the first failing check. A null ErrorAction or FieldMapping counts as a failure
		/// through the != true comparisons.
		/// </summary>
		public override bool ValidateBeforeSave()
		{
			if (!ValidateFileSource())
				return false;

			if (!ValidateApprovalStep(SelectedStepName))
				return false;

			if (ErrorAction?.ValidateApprovalPerson() != true)
				return false;

			if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id) != true)
				return false;

			if (FieldMapping?.Validate() != true)
				return false;

			return true;
		}

		/// <summary>
		/// Reverses ApplySettings: the file name goes to Database and the memo index to
		/// QBBuildMemoType, so a saved index is reloaded unchanged next time.
		/// </summary>
		protected override JsonSettings BuildConfig()
		{
			var config = new JsonSettings()
			{
				IntegrationType = JsonIntegrationType.BillExport,
				Name = ExportSettings.Name,
				Database = QBFileName,
				ExportSettings = new JsonExportSettings()
				{
					StepNo = SelectedStepName?.Id,
					ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
					ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
					SkipOtherStepsRerequest = ErrorAction.SkipOtherStepsRerequest,
					QBDataSourceId = QBDataSourcesSelectedItem?.Id,
					QBDataSourceFieldId = QBDataSourceField.GetMappedField(),
					QBMapping = JsonSettings.CreateJsonQBMapping(FieldMapping.GetMapping()),
					CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
					ResultTxnIDFieldId = ResultTxnID.GetMappedField(),
					IsUniqueCheck = DeduplicateSettings.IsUniqueCheck,
					QBBuildMemoType = BuildMemoSelectedIndex,
				}
			};
			UpdateSchedule(config.ExportSettings, RunSchedule);

			return config;
		}

		protected override bool IsExport => true;

		public override string CustomRunText => "Custom Export";

		/// <summary>
		/// Loads the settings' mapping into FieldMapping through the base helper SetFieldsMapping.
		/// </summary>
		private void InitMapping(ExportSettings settings)
		{
			SetFieldsMapping(FieldMapping, settings, true);
		}

		public override void CleanTemp()
		{
			CancelTestQBConnection();
			ApplySettings();
			base.CleanTemp();
		}

		/// <summary>
		/// Supplies the bill field list as this form's ExternalFields.
		/// </summary>
		protected override ExtSourceField[] ExternalFields => QBFields.Bill_Fields;
	}
}
