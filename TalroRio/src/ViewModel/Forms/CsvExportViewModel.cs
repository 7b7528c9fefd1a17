/*
 * Builds the view model for one CSV export configuration. It either loads the settings stored in
 * an existing SyncConfig or, for a new export, creates a default JSON config with one column for
 * each exportable field of the form. The new-export path walks the form's fields as a tree, turns
 * each field into a column map and serializes the result into EditableConfig for editing.
 * ValidateBeforeSave and BuildConfig both deserialize EditableConfig back into JsonSettings. The
 * folder chooser writes the picked folder into LocalCsvPath.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;
using TalroRio.Commands;
using TalroRio.Models;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Resources;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/logo_csv.png", "CSV File")]
    class CsvExportViewModel:BaseImportExportViewModel
    {
        /// <summary>
        /// Existing export: the settings come from the stored config, and ApplySettings copies them
        /// into the bound path and name properties.
        /// </summary>
        public CsvExportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            ExportSettings = config.GetSettings().GetExportSettings();
            ApplySettings();
            ChooseCsvFileCommand.FolderChoosen += s => LocalCsvPath = s;
        }

        public CsvExportViewModel(FormViewModel parent) : base(parent)
        {
            ExportSettings = new ExportSettings();
            var jsonMaps = new List<JsonColumnMap>
            {
                new JsonColumnMap {CsvColumn = "TaskId", CustomFormat = "${TaskId}"}
            };
            // With no parent or no model, the field list is empty and the config holds only the
            // TaskId column.
            FieldMetaData[] sortFields = SortFields(parent?.Model?.Fields ?? new List<FieldMetaData>());
            // Sections and types that map to ColumnType.None are dropped. A name shared by several
            // fields gets its LocalId appended, so two fields named Amount with ids 5 and 9 become
            // Amount[5] and Amount[9].
            jsonMaps.AddRange(sortFields.Where(x => x.FieldType != FieldTypeId.Section &&
                    IsSupportedTypeForExport(x.FieldType))
                .Select(x => new JsonColumnMap
                {
                    LorlerexField = x.Name,
                    LorlerexFieldId = x.LocalId,
                    CsvColumn = parent.Model.Fields.Count(f=>f.Name == x.Name) > 1 ? $"{x.Name}[{x.LocalId}]" : x.Name,
                }));
            
            // Delimiter is the list separator from the current App's UserDefault culture, or null
            // if the application is not a TalroRio.App.
            var csvConfig = new JsonSettings
            {
                Name = GetExportName(),
                Id = JsonSettingsId.Value,
                Path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal),
                Delimiter = (System.Windows.Application.Current as TalroRio.App)?.UserDefault?.TextInfo.ListSeparator,
                ExportSettings = new JsonExportSettings
                {
                    ExportRules = new []{new JsonExportRule {ColumnMap = jsonMaps.ToArray()}},
                    SkipExportFiles = true,
                }
            };
            EditableConfig = JsonConvert.SerializeObject(csvConfig, Formatting.Indented);
            ChooseCsvFileCommand.FolderChoosen += s => LocalCsvPath = s;
        }

        /// <summary>
        /// Orders the fields so that each parent precedes its children. Roots (ParentId null) are
        /// sorted by Index, and each root is expanded depth-first. Example: roots A (Index 0) with
        /// child C, and B (Index 1), give A, C, B.
        /// </summary>
        private FieldMetaData[] SortFields(IReadOnlyCollection<FieldMetaData> fields)
        {
            return fields.Where(f => f.ParentId == null)
                .OrderBy(f => f.Index)
                .SelectMany(f => GetSelfAndChildren(fields, f))
                .ToArray();
        }

        /// <summary>
        /// Returns the field followed by its descendants. At every level the children are found by
        /// scanning the whole collection for a matching ParentId and are ordered by Index.
        /// </summary>
        private IEnumerable<FieldMetaData> GetSelfAndChildren(IReadOnlyCollection<FieldMetaData> fields, FieldMetaData field)
        {
            var result = new List<FieldMetaData>{field};
            FieldMetaData[] children = fields.Where(f => f.ParentId == field.LocalId)
                .OrderBy(f => f.Index)
                .SelectMany(f => GetSelfAndChildren(fields, f))
                .ToArray();
            result.AddRange(children);
            return result;
        }

        private bool IsSupportedTypeForExport(FieldTypeId fieldType)
        {
            var columnType = fieldType.ToColumnType();
            return columnType != ColumnType.None;
        }

        /// <summary>
        /// If Description is null the text starts with ": ", because concatenating a null string
        /// adds nothing.
        /// </summary>
        protected override void ApplySettings()
        {
            LocalCsvPath = ExportSettings.Path;
            LocalFilesPath = ExportSettings.FilesPath;
            DescriptionName = Description?.Name + ": " + ExportSettings?.Name ;
        }

        private ChooseFolderCommand _chooseCsvFolderCommand;

        public ChooseFolderCommand ChooseCsvFileCommand
        {
            // Created lazily on first access, so both constructors subscribe to the same instance.
            get { return _chooseCsvFolderCommand ?? (_chooseCsvFolderCommand = new ChooseFolderCommand(2000)); }
        }

        protected override BaseSettings GetSettings()
        {
            // Reads CurrentConfig, whereas BuildConfig and ValidateBeforeSave read EditableConfig.
            return JsonConvert.DeserializeObject<JsonSettings>(CurrentConfig).GetExportSettings();
        }

        protected override bool CheckPath(string path)
        {
            // An export path counts as valid only if the directory already exists.
            return System.IO.Directory.Exists(path);
        }

        protected override bool IsExport => true;

        public override string CustomRunText => "Custom Export";

        /// <summary>
        /// Shows the validation messages in an error box and returns false, which blocks the save.
        /// Otherwise it returns true.
        /// </summary>
        public override bool ValidateBeforeSave()
        {
            var settings = JsonConvert.DeserializeObject<JsonSettings>(EditableConfig).GetExportSettings();
            if (!settings.ValidateSettings(out var validParams))
            {
                MessageBox.Show(validParams, SyncText.ErrorTitle,MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return false;
            }

            return true;
        }
        

        protected override JsonSettings BuildConfig() => JsonConvert.DeserializeObject<JsonSettings>(EditableConfig);
    }
}
