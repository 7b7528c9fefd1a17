/*
 * Form model for exporting sales order modifications to QuickBooks Desktop, built on the shared QB
 * export base. The constructor that loads a SyncConfig accepts only a SalesOrderModQB config and
 * creates all child view models. Only after that does it call ApplySettings, which writes saved
 * values into them. The new-form constructor selects the null-Id data source, an empty file name
 * and the last step, and builds the field mapping from code defaults. ValidateBeforeSave decides
 * whether saving may proceed. BuildConfig turns the current child state into JsonSettings, and
 * CleanTemp resets that state to the stored settings.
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
	[Description("pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Export Sales Order Modification")]
	internal class QBSalesOrderModExportViewModel : QBBaseExportViewModel
	{
		/// <summary>
		/// Selector for the form text field that holds the sales order number.
		/// </summary>
		private FieldSelectorViewModel _sourceDocumentField;
		private ExportFieldMappingViewModel _fieldMapping;

		public QBSalesOrderModExportViewModel(FormViewModel parent, SyncConfig config)
			: base(parent, config)
		{
			// Loaded before anything else, because the type check and ApplySettings depend on it.
			ExportSettings = config.GetSettings().GetExportSettings();
			if (ExportSettings.IntegrationType != IntegrationType.SalesOrderModQB) throw new Exception("invalid config");

			FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);

			StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
			RunSchedule = new RunScheduleViewModel();
			AutoCloseTask = new AutoCloseTaskViewModel();
			// The loading constructor passes -1 and false here, while the new-form constructor
			// passes the current user's id and true. Saved selections are then applied by
			// ApplySettings.
			ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
			FieldMapping = new ExportFieldMappingViewModel();
			// Only form fields of type Text are offered. The selector is given the text for an
			// unset sales order number field.
			SourceDocumentField = new FieldSelectorViewModel(Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text, SyncText.QB_SalesOrderNumberFieldNotSpecified);
			// Runs last, after RunSchedule, AutoCloseTask, ErrorAction, FieldMapping and
			// SourceDocumentField exist, since it sets values on all of them.
			ApplySettings();
			SetConnectionStatus(false);
		}

		public QBSalesOrderModExportViewModel(FormViewModel parent)
			: base(parent)
		{
			ExportSettings = new ExportSettings {Name = GetExportName()};
			var userId = Parent.User?.Id;
			FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
			// Starts on the entry with a null Id, which means no named QB data source is chosen.
			QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == null);
			QBFileName = String.Empty;

			StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
			SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
			RunSchedule = new RunScheduleViewModel();
			AutoCloseTask = new AutoCloseTaskViewModel();




			ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId, true);
			FieldMapping = new ExportFieldMappingViewModel();
			SourceDocumentField = new FieldSelectorViewModel( Parent.Model?.Fields, m => m.FieldType == FieldTypeId.Text, SyncText.QB_SalesOrderNumberFieldNotSpecified);
			// Without a stored mapping, the code defaults are assigned first so InitMapping has
			// something to load.
			ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
			InitMapping(ExportSettings);
			SetConnectionStatus(false);
		}

		public override void DataUpdated()
		{
			// Refreshes the available data sources and keeps whichever item UpdateQBDataSources
			// returns as the selection.
			QBDataSourcesSelectedItem = UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, QBDataSourcesSelectedItem);
			base.DataUpdated();
		}

		protected override void ApplySettings()
		{
			// A saved data source id that is no longer in the list falls back to the null-Id
			// entry.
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
			// Example: a selected item with Id "abc" shows its Name. An item with a null or empty
			// Id shows the short QB file name.
			SyncItemConnectionText = String.Format("To {0}", !String.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id)
				? QBDataSourcesSelectedItem.Name
				: QBFileShortName);
			InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);

			// Guarantees ExportSettings.QBMapping is non-null before the mapping view model is
			// filled.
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
		/// Stops at the first failed check. The empty-mapping case shows its own error box.
		/// </summary>
		public override bool ValidateBeforeSave()
		{
			if (!ValidateFileSource()) return false;
			if (!ValidateApprovalStep(SelectedStepName)) return false;
			if (ErrorAction?.ValidateApprovalPerson() != true) return false;
			if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) != true) return false;
			if (!SourceDocumentField.Validate()) return false;
			// An empty mapping is rejected before FieldMapping's own validation runs.
			if (!FieldMapping.GetMapping().Any())
			{
				MessageBox.Show(SyncText.QB_SalesOrderModFieldsNotMapped, SyncText.ErrorTitle,
										MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
				return false;
			}
			if (FieldMapping?.Validate() != true) return false;
			return true;
		}

		/// <summary>
		/// Reads the live child view models rather than ExportSettings, except for Name, so values
		/// not yet saved are what gets serialized.
		/// </summary>
		protected override JsonSettings BuildConfig()
		{
			var syncConfig = new JsonSettings
			{
				IntegrationType = JsonIntegrationType.SalesOrderModQB,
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

			// Schedule fields are added to the export settings only after the object is built.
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
		/// Cancels an active QB connection test before reapplying the stored settings, which undoes
		/// unsaved edits, then runs the base cleanup.
		/// </summary>
		public override void CleanTemp()
		{
			CancelTestQBConnection();
			ApplySettings();
			base.CleanTemp();
		}

		protected override ExtSourceField[] ExternalFields => QBFields.SalesOrderModExport_Fields;
	}
}
