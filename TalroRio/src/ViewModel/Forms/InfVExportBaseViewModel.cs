/*
 * Shared base for InfV export editors: it takes the export settings from a loaded config or starts
 * empty ones, holds the export field mapping control, and marks the UI as an export with its own
 * custom run label. A subclass must assign ExportFieldMapping before calling InitMapping.
 */
using System.Runtime.CompilerServices;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;

namespace TalroRio.ViewModel.Forms
{
    internal abstract class InfVExportBaseViewModel : InfVBaseViewModel
    {

        #region Constructors

        #region Load config
        public InfVExportBaseViewModel(FormViewModel parent, SyncConfig config)
            : base(parent, config)
        {
            // Null when the config has no settings or no export part.
            ExportSettings = config.GetSettings()?.GetExportSettings();
        }
        #endregion
        #region Create new
        public InfVExportBaseViewModel(FormViewModel parent)
            : base(parent)
        {
            ExportSettings = new ExportSettings();
        }
        #endregion
        #endregion

        #region Properties


        private ExportFieldMappingViewModel _exportFieldMapping;
        public ExportFieldMappingViewModel ExportFieldMapping
        {
            get => _exportFieldMapping;
            set => ChangePropertyValue(ref _exportFieldMapping, value);
        }



        #endregion

        protected void InitMapping(ExportSettings settings)
        {
            // Pairs the form's fields with ExternalFields using the stored FieldsMapping; throws
            // if ExportFieldMapping is still unset.
            ExportFieldMapping.SetFieldsMapping(Parent.Model?.Fields, ExternalFields, settings.FieldsMapping, true, true);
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

        protected override bool IsExport => true;

        public override string CustomRunText => "Custom Export";

        #endregion
    }
}
