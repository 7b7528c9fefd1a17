/*
 * Backs the form that sets up exporting contractors to 1C. It is built either from a saved
 * SyncConfig, whose export settings must be of the contractors-export type, or empty for a new
 * item with a default name and the first known 1C data source. ApplySettings copies the stored
 * ExportSettings into the schedule, auto-close and error-action child view models and into the
 * summary texts. BuildConfig goes the other way, gathering the current selections into a
 * JsonSettings, and CleanTemp reruns ApplySettings so unsaved edits give way to the stored values.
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
    [Description("pack://application:,,,/Images/logo_ones_wide_color.png", "Контрагенты в 1С")]
    class OneSContractorsExportViewModel : OneSBaseViewModel
    {
        //начальная инициализация полей вьюмодели из конфига
        public OneSContractorsExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            ExportSettings = config.GetSettings()?.GetExportSettings();
            // A null settings object also throws here, because a null IntegrationType never equals
            // the expected value.
            if (ExportSettings?.IntegrationType != TalraVan.Models.Import.IntegrationType.OneSContractorsExport) //не тот тип
                throw new Exception("invalid config");

            DataSource = SyncItemsContainerHolder.Instance?.OneSDataSources?.DataSources?.FirstOrDefault(m => m.Id == ExportSettings.OneSDataSourceId);

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);

            RunSchedule = new RunScheduleViewModel();
            AutoCloseTask = new AutoCloseTaskViewModel();
            // The saved-config path passes -1 where the add path passes the current user's id.
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1);

            ApplySettings();
        }

        //вызов формы добавления без конфига
        public OneSContractorsExportViewModel(FormViewModel parent) : base(parent)
        {
            ExportSettings = new ExportSettings
            {
                Name = GetName("Контрагенты в 1С"),
            };

            var currentUserId = Parent.User?.Id;
            // Falls back to null when no 1C data sources are loaded; BuildConfig then stores a
            // null OneSDataSourceId.
            DataSource = SyncItemsContainerHolder.Instance?.OneSDataSources?.DataSources?.FirstOrDefault();

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            // A new item starts on the last step of the list.
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);

            RunSchedule = new RunScheduleViewModel();
            AutoCloseTask = new AutoCloseTaskViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, currentUserId);
        }

        protected override void ApplySettings()
        {
            // The data source is looked up by id again on every call, so a source that has left
            // the container becomes null.
            DataSource = SyncItemsContainerHolder.Instance?.OneSDataSources?.DataSources?.FirstOrDefault(m => m.Id == ExportSettings.OneSDataSourceId);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);

            // Summary texts are filled only for a configured data source; otherwise the connection
            // text shows a fixed marker and the schedule text is cleared.
            if (OneSDataSource.IsConfigured(DataSource))
            {
                SyncItemConnectionText = DataSource.BuildSyncConnectionText(false);
                InitSyncItemScheduleTextAsExport(SelectedStepName, RunSchedule);
            }
            else
            {
                SyncItemConnectionText = "Not configured";
                SyncItemScheduleText = string.Empty;
            }

            DescriptionName = ExportSettings.Name; //название в форме лога
        }

        /// <summary>
        /// Reads the current child view model selections rather than ExportSettings, except for the
        /// name, and any unselected step, person or source becomes a null id.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var result = new JsonSettings
            {
                IntegrationType = TalraVan.Models.Import.JsonIntegrationType.OneSContractorsExport,
                Name = ExportSettings.Name, //имя настройки - вводится пользователем
                ExportSettings = new JsonExportSettings
                {
                    StepNo = SelectedStepName?.Id,
                    CloseAfterExport = AutoCloseTask.IsAutoCloseTask,

                    ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                    ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,

                    OneSDataSourceId = DataSource?.Id,
                }
            };

            // The schedule is added after the object is built, into the same ExportSettings
            // instance.
            UpdateSchedule(result.ExportSettings, RunSchedule);

            return result;
        }

        public override void CleanTemp()
        {
            ApplySettings();
            base.CleanTemp();
        }
    }
}
