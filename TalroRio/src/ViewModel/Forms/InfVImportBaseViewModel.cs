/*
 * Shared base for InfV import editors: it takes the import settings from a loaded config or starts
 * empty ones, holds the import field mapping control, and marks the UI as an import with its own
 * custom run label. A subclass must assign ImportFieldMapping before calling InitMapping.
 */
using System.Windows;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;

namespace TalroRio.ViewModel.Forms
{
    internal abstract class InfVImportBaseViewModel : InfVBaseViewModel
    {
        #region Constructors

        #region Load config
        public InfVImportBaseViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            // Null when the config has no settings or no import part.
            ImportSettings = config.GetSettings()?.GetImportSettings();
        }
        #endregion
        #region Create new
        public InfVImportBaseViewModel(FormViewModel parent)
            : base(parent)
        {
            ImportSettings = new ImportSettings();
        }
        #endregion
        #endregion

        #region Properties

        private ImportFieldMappingViewModel _importFieldMapping;
        public ImportFieldMappingViewModel ImportFieldMapping
        {
            get => _importFieldMapping;
            set => ChangePropertyValue(ref _importFieldMapping, value);
        }

        #endregion

        protected void InitMapping(ImportSettings settings)
        {
            // Unlike the export base, this passes no extra flags to SetFieldsMapping.
            ImportFieldMapping.SetFieldsMapping(Parent.Model?.Fields, ExternalFields, settings.FieldsMapping);
        }

        #region CleanTemp
        public override void CleanTemp()
        {
            // The stored settings are applied again before the base cleanup runs.
            ApplySettings();
            base.CleanTemp();
        }
        #endregion


        #region UI options

        protected override bool IsExport => false;

        public override string CustomRunText => "Custom Import";

        #endregion
    }
}
