/*
 * Backs the form that sets up exporting payment orders to 1C, with the same flow as the
 * contractors export. A saved SyncConfig is checked for the payment-order integration type and
 * loaded through ApplySettings, while a new item gets a default name, the first 1C data source and
 * the last step. Unlike the contractors form, ApplySettings also fills a capitalised 1C schedule
 * text and the error action description. BuildConfig turns the current selections back into a
 * JsonSettings, and CleanTemp restores the stored values.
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
    [Description("pack://application:,,,/Images/logo_ones_wide_color.png", "Платежное поручение в 1С")]
    class OneSPaymentOrderExportViewModel : OneSBaseViewModel
    {
        //начальная инициализация полей вьюмодели из конфига
        public OneSPaymentOrderExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            ExportSettings = config.GetSettings()?.GetExportSettings();
            // A null settings object also throws, since a null IntegrationType never equals the
            // payment-order type.
            if (ExportSettings?.IntegrationType != TalraVan.Models.Import.IntegrationType.OneSPaymentOrderExport) //не тот тип
                throw new Exception("invalid config");

            DataSource = SyncItemsContainerHolder.Instance?.OneSDataSources?.DataSources?.FirstOrDefault(m => m.Id == ExportSettings.OneSDataSourceId);

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);

            RunSchedule = new RunScheduleViewModel();
            AutoCloseTask = new AutoCloseTaskViewModel();
            // The saved-config path passes -1 where the add path passes the current user's id.
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1);

            ApplySettings();
        }

        //вызов формы добавления без конфига, методы вызываются в base конструкторе
        public OneSPaymentOrderExportViewModel(FormViewModel parent) : base(parent)
        {
            ExportSettings = new ExportSettings
            {
                Name = GetName("Платежное поручение в 1С"),
            };

            var currentUserId = Parent.User?.Id;
            // Falls back to null when no 1C data sources are loaded, which BuildConfig saves as a
            // null OneSDataSourceId.
            DataSource = SyncItemsContainerHolder.Instance?.OneSDataSources?.DataSources?.FirstOrDefault();

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);

            RunSchedule = new RunScheduleViewModel();
            AutoCloseTask = new AutoCloseTaskViewModel();
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, currentUserId);
        }

        protected override void ApplySettings()
        {
            // The data source is looked up by id again on each call, so a source that has left the
            // container becomes null.
            DataSource = SyncItemsContainerHolder.Instance?.OneSDataSources?.DataSources?.FirstOrDefault(m => m.Id == ExportSettings.OneSDataSourceId);
            SelectedStepName = ViewModelHelper.FindStepName(StepNames, ExportSettings.StepFieldValue);
            RunSchedule.SetScheduledTimes(ExportSettings.ScheduledTimes);
            AutoCloseTask.IsAutoCloseTask = ExportSettings.CloseAfterExport;
            ErrorAction.SelectErrorApprovalPerson(ExportSettings.ErrorApprovalPerson);
            ErrorAction.SelectReturnStep(ExportSettings.ReturnStepOnError);

            if (OneSDataSource.IsConfigured(DataSource))
            {
                SyncItemConnectionText = DataSource.BuildSyncConnectionText();

                // The schedule text is built once and reused for both the item summary and the
                // 1C-specific text.
                var shedText = RunSchedule.BuildSyncScheduleText();
                InitSyncItemScheduleTextAsExport(SelectedStepName, shedText);
                // Upper-cases only the first character, so "every day at 9:00" becomes "Every day
                // at 9:00" and the rest is kept as is.
                SyncItemOneSScheduleText = shedText.Substring(0, 1).ToUpper() + shedText.Substring(1);
                SyncItemOneSErrorAction = ErrorAction.ActionDescription;
            }
            else
            {
                SyncItemConnectionText = "Not configured";
                // The chained assignment clears all three texts to empty in one statement.
                SyncItemOneSScheduleText = SyncItemOneSErrorAction = SyncItemScheduleText = string.Empty;
            }

            DescriptionName = ExportSettings.Name; //название в форме лога
        }

        /// <summary>
        /// Only the name comes from ExportSettings; every other value is read from the current
        /// selections, and an unselected item yields a null id.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var result = new JsonSettings
            {
                IntegrationType = TalraVan.Models.Import.JsonIntegrationType.OneSPaymentOrderExport,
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

            // The schedule is written into the already built ExportSettings instance.
            UpdateSchedule(result.ExportSettings, RunSchedule);

            return result;
        }

        public override void CleanTemp()
        {
            // Reapplying the stored settings first discards unsaved edits before the base cleanup
            // runs.
            ApplySettings();
            base.CleanTemp();
        }
    }
}
