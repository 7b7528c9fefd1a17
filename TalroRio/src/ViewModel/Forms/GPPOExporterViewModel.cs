/*
 * Holds the editable settings of a Great Plains PO receipt export. The constructor that takes a
 * config reads its export settings and refuses any other integration type. The parent-only
 * constructor starts from empty settings. ApplySettings copies the settings into bindable
 * properties, and OnSaved and CleanTemp call it again so the properties go back to the last loaded
 * settings. UpdateEditableConfig turns the current properties and field mappings into a
 * JsonSettings serialized into EditableConfig. RunNow instead deserializes CurrentConfig and
 * starts an export job for the parent form.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using TalroRio.Models;
using TalroRio.View.Setting;
using TalraVan;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;
using System.Windows;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/logo_greatplains_text.png", "GP: PO Receipt (eConnect)", true)]
    internal class GPPOExporterViewModel : BaseGPViewModel
    {
        /// <summary>
        /// Last settings read from a config; OnSaved replaces it and CleanTemp applies it again.
        /// </summary>
        private ExportSettings _settings;

        private string _name;
        private string _payAccountNumber;

        public GPPOExporterViewModel(FormViewModel parent, CsvConfig config) : base(parent, config)
        {
            _settings = config.GetSettings().GetExportSettings();

            // A config of another integration type aborts construction with an exception.
            if (_settings.IntegrationType != IntegrationType.GPPOExporter)
                throw new Exception("invalid config");

            _name = _settings.Name;

            ApplySettings(_settings);

            InitFieldMapping(_settings);

            // The view model starts marked as disconnected.
            SetConnectionStatus(false);

            // The connection test starts only when sync is enabled, and it is not awaited, so
            // construction does not wait on the server.
            if (IsSyncEnabled)
                TestGPConnectionAsync(GPServer, GPDatabase);
        }

        public GPPOExporterViewModel(FormViewModel parent) : base(parent)
        {
            // A new exporter has no stored config, so empty settings feed the field mapping and
            // both text fields start as empty strings rather than null.
            _settings = new ExportSettings();
            _name = GetName("GP PO exporter");
            PayAccountNumber = string.Empty;
            BatchNameTemplate = string.Empty;

            InitFieldMapping(_settings);

            SetConnectionStatus(false);
        }

        

        protected override void InitFieldMapping(BaseSettings settings)
        {
            // Sorting by table, then by description, keeps each table's target fields together in
            // the mapping list.
            var fields = GPFields.POExport_Fields.OrderBy(m => m.Table).ThenBy(m => m.Description).ToArray();

            FieldsMappingModel = new ExternalFieldsMappingListViewModel(Parent.Model.Fields,
                fields,
                settings.GPMapping);
        }

        public string PayAccountNumber
        {
            get { return _payAccountNumber; }
            set { ChangePropertyValue(ref _payAccountNumber, value); }
        }

        public override bool ValidateBeforeSave()
        {
            // The account number is checked only after the base checks pass.
            if (!base.ValidateBeforeSave())
                return false;

            if (!ValidateAccountNumber())
                return false;

            return true;
        }

        private bool ValidateAccountNumber()
        {
            // Trimming makes an account of only spaces count as empty, and the null-conditional
            // lets a null value reach the same empty check.
            var accNum = PayAccountNumber?.Trim();
            string erroText = null;

            if (string.IsNullOrEmpty(accNum))
                erroText = SyncText.GP_EmptyAccountNumber;         
            
            if (erroText != null)
            {
                MessageBox.Show(erroText, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Hand,
                   MessageBoxResult.OK);

                return false;
            }

            return true;
        }

        protected override void UpdateEditableConfig()
        {
            // Only fields with a chosen mapping are kept, and each becomes an
            // ExternalSourceMapping of field id, table and table field.
            var fields = FieldsMappingModel.Fields.Where(x => x.CurrentMapping != null).
                Select(x => x.CurrentMapping).
                Select(x => new TalraVan.DataContract.ExternalSourceMapping
                {
                    FieldId = x.FieldId,
                    Table = x.Table,
                    TableField = x.TableField
                }).ToArray();


            // The pay account is stored trimmed. A step, approval person or return step that is
            // not selected is stored as a null id.
            JsonConfig = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.GPPOExporter,
                Id = JsonSettingsId,
                Name = _name,
                ExportSettings = new JsonExportSettings
                {
                    StepNo = SelectedStepName?.Id,
                    PayAccountNumber = PayAccountNumber?.Trim(),
                    BatchNameTemplate = BatchNameTemplate,
                    ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                    ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,

                    GPSettings = new JsonGPSettings
                    {
                        Server = GPServer,
                        Database = GPDatabase
                    },

                    GPMapping = JsonSettings.CreateJsonGPMapping(fields)
                }
            };

            // The schedule is written into the export settings before serializing, so it ends up
            // inside EditableConfig.
            UpdateSchedule(JsonConfig.ExportSettings, RunSchedule);

            EditableConfig = JsonConvert.SerializeObject(JsonConfig);
        }



        public string ButtonText => "Run";

        protected override BaseSettings GetSettings()
        {
            // Reads CurrentConfig, not the properties being edited.
            return JsonConvert.DeserializeObject<JsonSettings>(CurrentConfig).GetExportSettings();
        }

        public override bool CanRunNow(object param = null)
        {
            return true;
        }

        public override async void RunNow(object param = null)
        {
            // A fresh object is deserialized from CurrentConfig, so clearing ScheduledRealtime
            // changes only the settings sent with this job.
            var settings = JsonConvert.DeserializeObject<JsonSettings>(CurrentConfig).GetExportSettings();
            settings.ScheduledRealtime = null;

            ExportJob job = new ExportJob
            {
                FormId = Parent.Model.Id.Value,
                Settings = settings
            };

            await AsyncServiceClient.StartExport(job);
        }

        /// <summary>
        /// Определение того, что пользователь менеджер для формы.
        /// </summary>
        public bool IsManager => Parent.Model?.IsManager ?? false;

        public override string CustomRunText
        {
            get { return "Custom"; }
        }

        public override bool DropDownButtonVisible => false;

        public override void OnSaved(CsvConfig config)
        {
            // Reloading from the saved config lets later CleanTemp calls restore to what was
            // saved.
            _settings = config.GetSettings().GetExportSettings();
            ApplySettings(_settings);
        }

        public override void CleanTemp()
        {
            base.CleanTemp();
            ApplySettings(_settings);
        }

        private void ApplySettings(ExportSettings settings)
        {
            // The base applies the shared settings, then the two export-specific properties are
            // set.
            base.ApplySettings(settings);
            PayAccountNumber = settings.PayAccountNumber;
            BatchNameTemplate = settings.BatchNameTemplate;
        }
    }
}
