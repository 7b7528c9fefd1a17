/*
 * Edits a Great Plains purchase-order import configuration on top of BaseGPViewModel. The config
 * constructor rejects any settings that are not a GP PO import and then loads them. The empty
 * constructor starts from new ImportSettings with a generated name. The field-mapping list is
 * built from the sorted GP PO fields, and BuildConfig turns the mapped rows, server settings and
 * schedule back into JsonSettings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using TalroRio.Commands;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/logo_greatplains_text.png", "GP: Import Purchase Order")]
    internal class GPPOMatcherViewModel : BaseGPViewModel
    {
        public GPPOMatcherViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            ImportSettings = config.GetSettings()?.GetImportSettings();
            // Missing settings give a null IntegrationType, which also fails this check and
            // throws.
            if (ImportSettings?.IntegrationType != IntegrationType.GPPOImport)
                throw new Exception("invalid config");

            ApplySettings(ImportSettings);
            InitFieldMapping(ImportSettings);
            SetConnectionStatus(false);
        }

        public async Task TestConnectionIfEnabledAsync()
        {
            // Runs only when sync is enabled, and passes false so no dialog is shown.
            if (IsSyncEnabled)
                await TestGPConnectionAsync(GPServer, GPDatabase, false);
        }

        public GPPOMatcherViewModel(FormViewModel parent)
            : base(parent)
        {
            ImportSettings = new ImportSettings();
            // A new import has no saved settings to apply, so only the mapping and the offline
            // status are set up.
            ImportSettings.Name = GetName("GP PO matching");

            InitFieldMapping(ImportSettings);
            SetConnectionStatus(false);
        }

        protected override void ApplySettings()
        {
            ApplySettings(ImportSettings);
        }

        protected override void InitFieldMapping(BaseSettings settings)
        {
            // Sorting by table and then description keeps fields of the same table together in the
            // mapping list.
            var sortedFields = GPFields.PO_Fields.OrderBy(m => m.Table).ThenBy(m => m.Description).ToArray();
            FieldsMappingModel = new ExternalFieldsMappingListViewModel(Parent.Model.Fields, sortedFields, settings.GPMapping);
        }

        protected override JsonSettings BuildConfig()
        {
            // Only rows with a current mapping are saved; unmapped fields are left out of the
            // config.
            var gpMapping = FieldsMappingModel.Fields.Where(x => x.CurrentMapping != null)
                .Select(x => x.CurrentMapping)
                .Select(x => new ExternalSourceMapping { FieldId = x.FieldId, Table = x.Table, TableField = x.TableField }).ToArray();

            var config = new JsonSettings
            {
                IntegrationType = JsonIntegrationType.GPPOImport,
                Name = ImportSettings.Name,
                ImportSettings = new JsonImportSettings
                {
                    StepNo = SelectedStepName?.Id,
                    ErrorApprovalPerson = ErrorAction.SelectedApprovalPerson?.Id,
                    ReturnStepOnError = ErrorAction.SelectedReturnStepOnError?.Id,
                    GPSettings = new JsonGPSettings
                    {
                        Server = GPServer,
                        Database = GPDatabase,
                        ImportOpenPOLinesOnly = ImportOpenPOLinesOnly
                    },
                    GPMapping = JsonSettings.CreateJsonGPMapping(gpMapping)
                }
            };

            // The schedule is written into the import settings after the object is built.
            UpdateSchedule(config.ImportSettings, RunSchedule);
            return config;
        }

        protected override bool IsExport => false;

        public override string CustomRunText => "Custom";

        public override void CleanTemp()
        {
            // Here the base cleanup runs before the saved import settings are restored.
            base.CleanTemp();
            ApplySettings(ImportSettings);
        }

        public override bool DropDownButtonVisible => false;
    }
}
