/*
 * Editor for a DorraRio integration that exports invoices. The load constructor accepts only
 * configs whose export settings use the invoice integration type, then builds its controls and
 * applies the saved settings. The create constructor starts with empty connection values,
 * preselects the last step and loads a default field mapping built from the form. BuildConfig
 * turns the controls into a JsonSettings carrying the step, error handling, field mapping,
 * auto-close flag, connection values and schedule.
 */
using TalraVan.Models.Settings;
using System;
using System.ComponentModel;
using TalraVan;
using TalraVan.Models;
using TalraVan.Models.Import;
using System.Windows;
using TalraVan.DataContract;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/logo-dorrario.png", "DorraRio API: Export Invoice")]
    internal class GOInvoiceExportViewModel : GOBaseViewModel
    {
        #region Contructors
        public GOInvoiceExportViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            ExportSettings = config.GetSettings()?.GetExportSettings();
            // Missing export settings or another integration type abort construction.
            if (ExportSettings == null || ExportSettings.IntegrationType != IntegrationType.GInvoice_API)
                throw new Exception("invalid config");


            // prepare StepNames
            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);

            // These controls must exist before ApplySettings, since ApplyControlSettings uses
            // AutoCloseTask and InitMapping uses FieldMapping without null checks.
            RunSchedule = new RunScheduleViewModel();

            AutoCloseTask = new AutoCloseTaskViewModel();


            // Unlike the create constructor, this path passes -1 rather than a user id and sets no
            // SelectedStepName here.
            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, -1);
            FieldMapping =  new ExportFieldMappingViewModel(); //for applysettings and init

            ApplySettings();

            SetConnectionStatus(false);
        }

        public GOInvoiceExportViewModel(FormViewModel parent)
            : base(parent)
        {
            ExportSettings = new ExportSettings();
            ExportSettings.Name = GetName("DorraRio Invoice Export");
            var userId = Parent.User?.Id;
            ExportSettings.GOSettings = new DorraRioConnectionSettings() { ServerUrl = "", APIKey = "", ClientID = "" };

            StepNames = ViewModelHelper.GetStepNameList(Parent.Model?.StepNames);
            SelectedStepName = ViewModelHelper.GetLastStep(StepNames);

            RunSchedule = new RunScheduleViewModel();
            AutoCloseTask = new AutoCloseTaskViewModel();


            ErrorAction = new ErrorActionViewModel(Parent.GetPersons(), Parent.Model?.StepNames, userId);
            FieldMapping = new ExportFieldMappingViewModel();

            #region Prepare Mapping
            #region Fields Mapping
            
            // The default mapping goes onto the settings before InitMapping reads
            // settings.GOMapping into FieldMapping.
            ExportSettings.GOMapping = BaseSettings.BuildMappingForFormFields(Parent?.Model, GOFields.GOInvoice_Fields);
            InitMapping(ExportSettings);

            #endregion
            #endregion

            SetConnectionStatus(false);
        }

        #endregion

        /// <summary>
        /// Only the auto-close flag is restored; this export has no result-field selectors.
        /// </summary>
        protected override void ApplyControlSettings(ExportSettings settings)
        {
            AutoCloseTask.IsAutoCloseTask = settings.CloseAfterExport;

        }

        protected override void InitMapping(ExportSettings settings)
        {
            FieldMapping.SetFieldsMapping(Parent.Model?.Fields, GOFields.GOInvoice_Fields, settings.GOMapping, true, true);
        }

        /// <summary>
        /// Null step or error-action selections become null ids in the serialized settings.
        /// </summary>
        protected override JsonSettings BuildConfig()
        {
            var result = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.GInvoice_API,
                Name = ExportSettings.Name,
                ExportSettings = new JsonExportSettings()
                {
                    StepNo = SelectedStepName?.Id,

                    ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                    ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                    GOMapping = JsonSettings.CreateGOMapping(FieldMapping.GetMapping()),
                    CloseAfterExport = AutoCloseTask.IsAutoCloseTask,
                    GOSettings = new JsonDorraRioSettings()
                    {
                        ServerUrl = ServerUrl,
                        APIKey = APIKey,
                        ClientID = ClientID
                    }
                }
            };
            // The run schedule is added only after the settings object exists.
            UpdateSchedule(result.ExportSettings, RunSchedule);

            return result;
        }
    }
}
