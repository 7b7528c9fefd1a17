/*
 * Drives the CSV import form. One constructor loads a saved import configuration and applies its
 * paths; the other builds a JSON template from the parent form's fields for the user to edit. The
 * template maps each importable field before the first divider to a placeholder CSV column. At run
 * time, GetSettings parses CurrentConfig and BuildConfig parses EditableConfig, both as
 * JsonSettings.
 */
using TalroRio.Commands;
using TalraVan.Models;
using TalraVan.Models.Import;
using TalraVan.Models.Settings;
using TalraVan.Odbc;
using System;
using System.Collections.Generic;
using System.Linq;
using TalraVan.Resources;
using TalraVan.Utils;
using Newtonsoft.Json;
using Connector.Client;

namespace TalroRio.ViewModel.Forms
{
    /// <summary>
    /// Supplies the icon and display name whose Name is used in DescriptionName.
    /// </summary>
    [Description("pack://application:,,,/Images/logo_csv.png", "CSV File")]
    class CsvImportViewModel : BaseImportExportViewModel
    {
        public CsvImportViewModel(FormViewModel parent, SyncConfig config) : base(parent, config)
        {
            ImportSettings = config.GetSettings().GetImportSettings();
            ApplySettings();
            // Picking a file in the dialog replaces LocalCsvPath with the chosen path.
            ChooseCsvFileCommand.FileChosen += (file) => LocalCsvPath = file;
        }

        public CsvImportViewModel(FormViewModel parent) : base(parent)
        {
            ImportSettings = new ImportSettings { Name = "" };
            var defaultCfg = GetDefaultImportCfg(parent);
            // The template is shown as indented JSON so the user can replace its placeholders.
            EditableConfig = JsonConvert.SerializeObject(defaultCfg, Formatting.Indented);
            ChooseCsvFileCommand.FileChosen += (file) => LocalCsvPath = file;
        }

        private JsonSettings GetDefaultImportCfg(FormViewModel parent)
        {
            // dividerIndex is the Index of the first divider in list order. With fields at indexes
            // 0, 1, 2 and a divider at 3, only 0 to 2 are kept. With no divider, TakeWhile stops
            // at once and the list is empty.
            var dividerIndex = parent?.Model?.Fields?.FirstOrDefault(f => f.FieldType == FieldTypeId.Divider)?.Index;
            var listFormFieldsWithoutLastDivider = parent?.Model?.Fields?.OrderBy(f => f.Index).TakeWhile(f =>
            {
                if (dividerIndex != null) return f.Index < dividerIndex;
                return false;
            }).Where(x => IsSupportedTypeForImport(x, parent.Model.Fields)).ToList() ?? new List<FieldMetaData>();
            var retval = new JsonSettings
            {
                Name = GetImportName(),
                Path = "<Replace with the path to the csv file>",
                ImportSettings = new JsonImportSettings
                {
                    JustImport = true,
                    ImportRules = new[] {new JsonImportRule
                    {
                        ColumnMap = listFormFieldsWithoutLastDivider.Select(x=> new JsonColumnMap
                        {
                            LorlerexField = x.Name,
                            CsvColumn = "<Replace with real csv column name>",
                            CustomFormat = (x.FieldType == FieldTypeId.Date || x.FieldType == FieldTypeId.DueDate) ? "DateMMDDYYYY" : null
                        }).ToArray()
                    }}
                }
            };
            // The files path placeholder appears only when some mapped field is a File field.
            if (listFormFieldsWithoutLastDivider.Any(f => f.FieldType == FieldTypeId.File))
                retval.ImportSettings.FilesPath = "<Replace with the path to files>";
            return retval;
        }

        private bool IsSupportedTypeForImport(FieldMetaData field, List<FieldMetaData> formFields)
        {
            var fieldTypeId = field.FieldType;
            // These field types are never offered for import, and neither is any type whose column
            // type is Binary.
            if (fieldTypeId == FieldTypeId.Checkmark || fieldTypeId == FieldTypeId.Footnote || fieldTypeId == FieldTypeId.Catalog7 || fieldTypeId == FieldTypeId.Title ||
                fieldTypeId == FieldTypeId.FullText || fieldTypeId == FieldTypeId.Catalog)
                return false;
            var columnType = fieldTypeId.ToColumnType();
            if (columnType == ColumnType.Binary) return false;
            // A top-level field is accepted. A child field is accepted only when its parent, found
            // by LocalId, is a Catalog field that is not a table.
            if (field.ParentId == null) return true;
            var catalogFieldLinkedToCurrentRadioCell = formFields.FirstOrDefault(y => y.LocalId == field.ParentId);
            return catalogFieldLinkedToCurrentRadioCell != null && catalogFieldLinkedToCurrentRadioCell.FieldType == FieldTypeId.Catalog && !catalogFieldLinkedToCurrentRadioCell.IsTable;
        }

        protected override void ApplySettings()
        {
            LocalCsvPath = ImportSettings.Path;
            LocalFilesPath = ImportSettings.FilesPath;
            // Joins the description name and the import name with a colon. A null description
            // leaves the text starting with ": ".
            DescriptionName = $"{Description?.Name}: {ImportSettings?.Name}";
        }

        private ChooseFileCommand _chooseCsvFileCommand;

        /// <summary>
        /// Created on first access and reused afterwards, so the FileChosen handlers attached in
        /// the constructors stay on the same instance.
        /// </summary>
        public ChooseFileCommand ChooseCsvFileCommand => _chooseCsvFileCommand ?? (_chooseCsvFileCommand =
             new ChooseFileCommand("Csv File (*.csv)|*.csv", 2500));

        protected override BaseSettings GetSettings()
           => JsonConvert.DeserializeObject<JsonSettings>(CurrentConfig).GetImportSettings();

        protected override bool CheckPath(string path) => TalraVan.Utils.Util.SourceExists(path);

        protected override bool IsExport => false;

        public override string CustomRunText => "Custom Import";

        protected override JsonSettings BuildConfig()
        {
            return JsonConvert.DeserializeObject<JsonSettings>(EditableConfig);
        }
    }
}
