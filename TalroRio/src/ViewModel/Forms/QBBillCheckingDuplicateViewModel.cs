/*
 * Backs the QuickBooks Desktop form that configures checking for duplicate bills. A saved
 * SyncConfig must hold settings of that integration type, and ApplySettings loads them into the
 * data source selection, company file name, step, schedule, error action and field mapping. A new
 * item instead starts with the data source entry whose Id is null, an empty file name, the last
 * step and a default code-based mapping. Both constructors finish with SetConnectionStatus(false).
 * ValidateBeforeSave gates saving, BuildConfig writes the current state to JsonSettings, and
 * DataUpdated and CleanTemp refresh the selection or restore stored values.
 */
using TalroRio.Models;
using TalraVan;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using System;
using System.Linq;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/quickbooks-text.png", "QB Desktop: Checking for duplicate bills")]
    class QBBillCheckingDuplicateViewModel : QBBaseViewModel
    {
        /// <summary>
        /// Holds the field mapping editor; it is assigned only through the FieldMapping setter.
        /// </summary>
        ExportFieldMappingViewModel _fieldMapping;

        //начальная инициализация полей вьюмодели из конфига
        public QBBillCheckingDuplicateViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            ExportSettings = config.GetSettings()?.GetExportSettings();
            // A null settings object also throws, because a null IntegrationType never matches the
            // expected type.
            if (ExportSettings?.IntegrationType != TalraVan.Models.Import.IntegrationType.QBBillCheckingDuplicate) //не тот тип
                throw new Exception("invalid config");

            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);

            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1);
            FieldMapping = new ExportFieldMappingViewModel();

            ApplySettings();
            SetConnectionStatus(false);
        }

        //вызов формы добавления без конфига, методы вызываются в base конструкторе
        public QBBillCheckingDuplicateViewModel(FormViewModel parent) : base(parent)
        {
            ExportSettings = new ExportSettings
            {
                Name = GetName("Checking for duplicate bills"),
            };

            var currentUserId = Parent.User?.Id;
            FillQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources);
            // The null-Id entry is the default choice; ApplySettings falls back to the same entry,
            // and the connection text then shows the file name instead of a source name.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == null);
            QBFileName = string.Empty;

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);

            RunSchedule = new RunScheduleViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, currentUserId, true);
            FieldMapping = new ExportFieldMappingViewModel();

            // The default mapping is stored in ExportSettings first so that InitMapping loads it
            // into FieldMapping the same way saved settings are loaded.
            ExportSettings.QBMapping = BuildDefaultMappingBasedOnCode(); // выбрана вкладка по умолчанию (code)

            InitMapping(ExportSettings);
            SetConnectionStatus(false);
        }

        public override void DataUpdated()
        {
            // UpdateQBDataSources receives the current selection and its result replaces it,
            // before the base update runs.
            QBDataSourcesSelectedItem = UpdateQBDataSources(SyncItemsContainerHolder.Instance?.QBDataSources?.DataSources, QBDataSourcesSelectedItem);
            base.DataUpdated();
        }

        protected override void ApplySettings()
        {
            // A saved id that matches no source falls back to the null-Id entry, and with an empty
            // or null list the selection is null.
            QBDataSourcesSelectedItem = QBDataSources?.FirstOrDefault(m => m.Id == ExportSettings.QBDataSourceId) ?? QBDataSources?.FirstOrDefault(m => m.Id is null);
            QBFileName = ExportSettings.Database;
            QBDataSourceField.SetFieldMapping(ExportSettings.QBDataSourceFieldId);

            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);
            ErrorAction.SetSkipOtherStepsRerequest(ExportSettings.SkipOtherStepsRerequest);

            // A selected source with a non-empty Id and Name "Main" gives "To Main"; a null or
            // empty Id gives "To " followed by QBFileShortName.
            SyncItemConnectionText = string.Format("To {0}", !string.IsNullOrEmpty(QBDataSourcesSelectedItem?.Id) ? QBDataSourcesSelectedItem.Name : QBFileShortName);
            InitSyncItemScheduleText(SelectedStepName, "Checking duplicate", false, RunSchedule);

            InitMapping(ExportSettings);
        }

        public ExportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => ChangePropertyValue(ref _fieldMapping, value);
        }

        /// <summary>
        /// Shared by the add constructor and ApplySettings so both load the mapping from settings
        /// the same way.
        /// </summary>
        void InitMapping(ExportSettings settings)
        {
            SetFieldsMapping(FieldMapping, settings);
        }

        public override bool ValidateBeforeSave()
        {
            // Checks run in order and the first failure returns false; a null ErrorAction or
            // FieldMapping also fails, because the null result is compared with != true.
            if (!ValidateFileSource())
                return false;
            else if (!ValidateApprovalStep(SelectedStepName))
                return false;
            else if (ErrorAction?.ValidateApprovalPerson() != true)
                return false;
            else if (ErrorAction?.ValidateReturnStepOnError(SelectedStepName?.Id, true) != true)
                return false;
            else if (FieldMapping?.Validate() != true)
                return false;

            return true;
        }

        protected override JsonSettings BuildConfig()
        {
            // Database carries the company file name at the top level, outside ExportSettings,
            // while the mapping is converted from FieldMapping.GetMapping.
            var result = new JsonSettings
            {
                IntegrationType = TalraVan.Models.Import.JsonIntegrationType.QBBillCheckingDuplicate,
                Name = ExportSettings.Name, //имя настройки - вводится пользователем
                Database = QBFileName,

                ExportSettings = new JsonExportSettings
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

            UpdateSchedule(result.ExportSettings, RunSchedule);

            return result;
        }

        protected override bool IsExport => true;

        public override string CustomRunText => "Custom checking";

        public override void CleanTemp()
        {
            // Any pending connection test is cancelled before the stored settings are reapplied
            // and the base cleanup runs.
            CancelTestQBConnection();
            ApplySettings();
            base.CleanTemp();
        }

        /// <summary>
        /// Overrides the base's external field list with the set for bill duplicate checking.
        /// </summary>
        protected override ExtSourceField[] ExternalFields => TalraVan.Models.QBFields.BillCheckDuplicate_Fields;
    }
}
