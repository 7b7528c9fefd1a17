/*
 * Edits the settings of a QuickBooks Desktop purchase-order import. The loading constructor
 * rejects any SyncConfig whose import settings are not of the QBDesktopPurchaseOrders type, then
 * copies the stored values into the controls through ApplySettings. The other constructor creates
 * fresh settings with defaults: the last step, the current user as error approver, the null-Id
 * data source and a field mapping built in code. ValidateBeforeSave decides whether saving may go
 * ahead, and BuildConfig reads the controls back into a JsonSettings. CleanTemp resets the
 * controls from the stored ImportSettings.
 */
using TalroRio.Models;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using System;
using System.Linq;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Import Purchase Order")]
    class QBPOImportViewModel : QBBaseViewModel
    {
        ImportFieldMappingViewModel _fieldMapping;

        public QBPOImportViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            // If the settings or their import part are null, ImportSettings is null; the check
            // below then sees null != QBDesktopPurchaseOrders and throws.
            ImportSettings = config.GetSettings()?.GetImportSettings();

            if (ImportSettings?.IntegrationType != IntegrationType.QBDesktopPurchaseOrders)
                throw new Exception("invalid config");

            // The data sources are filled before ApplySettings so the stored QBDataSourceId has a
            // list to be matched against.
            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);

            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1, false);
            FieldMapping = new ImportFieldMappingViewModel();
            
            // This call writes into RunSchedule, ErrorAction and FieldMapping, so all three must
            // be created above it. It also replaces the approver, return step and skip flag with
            // the stored values.
            ApplySettings();

            SetConnectionStatus(false);
        }

        public QBPOImportViewModel(FormViewModel parent)
            : base(parent)
        {
            ImportSettings = new ImportSettings { Name = GetName("PO Import") };
            var currentUserId = Parent.User?.Id;
            
            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
            // The entry with a null Id is also the fallback ApplySettings picks when no stored id
            // matches.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == null);

            QBFileName = string.Empty;
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);
            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, currentUserId, true);
            FieldMapping = new ImportFieldMappingViewModel();
            // The default mapping is stored on ImportSettings first so that InitMapping loads it
            // into FieldMapping.
            ImportSettings.QBMapping = BuildDefaultMappingBasedOnCode();
            InitMapping(ImportSettings);
            SetConnectionStatus(false);
        }

        public override void DataUpdated()
        {
            // The current choice and the holder's latest data sources go to UpdateQBDataSources,
            // and its result replaces the selection before the base refresh runs.
            QBDataSourcesSelectedItem = UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, QBDataSourcesSelectedItem);
            base.DataUpdated();
        }

        protected override void ApplySettings()
        {
            // If the stored QBDataSourceId is not in the list, the entry with a null Id is
            // selected instead.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == ImportSettings.QBDataSourceId)
                ?? QBDataSources.FirstOrDefault(m => m.Id == null);
            
            QBFileName = ImportSettings.Database;
            QBDataSourceField.SetFieldMapping(ImportSettings.QBDataSourceFieldId);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ImportSettings.StepFieldValue);

            RunSchedule.SetScheduledTimes(ImportSettings.ScheduledTimes);
            ErrorAction.SelectErrorApprovalPerson(ImportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ImportSettings.ReturnStepOnError);
            ErrorAction.SetSkipOtherStepsRerequest(ImportSettings.SkipOtherStepsRerequest);
            // Shows the source name when the selection has a non-empty Id; otherwise it shows
            // QBFileShortName, as happens for the null-Id entry.
            SyncItemConnectionText = $"To {(!string.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id) ? QBDataSourcesSelectedItem?.Name : QBFileShortName)}";
            InitSyncItemScheduleText(SelectedStepName, "Import PO", true, RunSchedule);
            InitMapping(ImportSettings);
        }
        void InitMapping(ImportSettings settings)
        {
            SetFieldsMapping(FieldMapping, settings);
        }

        public ImportFieldMappingViewModel FieldMapping
        {
            get { return _fieldMapping; }
            set { this.ChangePropertyValue(ref _fieldMapping, value); }
        }

        /// <summary>
        /// The checks run in order and stop at the first failure. A null ErrorAction fails because
        /// null != true.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            if (!ValidateFileSource())
                return false;
            if (!ValidateApprovalStep(SelectedStepName))
                return false;
            if (ErrorAction?.ValidateApprovalPerson() != true)
                return false;
            if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) != true)
                return false;

            return true;
        }

        protected override JsonSettings BuildConfig()
        {
            var jsonConfig = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.QBDesktopPurchaseOrders,
                Name = ImportSettings.Name,
                Database = QBFileName,
                ImportSettings = new JsonImportSettings
                {
                    StepNo = SelectedStepName?.Id,
                    ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                    ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                    SkipOtherStepsRerequest = ErrorAction.SkipOtherStepsRerequest,
                    QBDataSourceId = QBDataSourcesSelectedItem?.Id,
                    QBDataSourceFieldId = QBDataSourceField.GetMappedField(),
                    QBMapping = JsonSettings.CreateJsonQBMapping(FieldMapping.GetMapping())
                }
            };

            // Schedule values are added after construction, taken from the RunSchedule control and
            // not from the stored settings.
            BaseImportExportViewModel.UpdateSchedule(jsonConfig.ImportSettings, RunSchedule);

            return jsonConfig;
        }

        protected override bool IsExport
        {
            get { return false; }
        }

        public override string CustomRunText
        {
            get { return "Custom Import"; }
        }

        /// <summary>
        /// Any pending connection test is cancelled before the controls are reset from the stored
        /// ImportSettings and the base cleanup runs.
        /// </summary>
        public override void CleanTemp()
        {
            CancelTestQBConnection();
            ApplySettings();
            base.CleanTemp();
        }

        protected override TalraVan.Models.ExtSourceField[] ExternalFields => TalraVan.Models.QBFields.POImport_Fields;
    }	
}
