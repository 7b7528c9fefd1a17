/*
 * Backs one row of an export mapping editor, pairing an external source field with either a form
 * field or a typed constant. The constructor turns a saved ExternalSourceMapping back into a
 * selection from MappingFields, and GetMapping turns the current selection into a mapping again.
 * Selecting an entry flagged IsConstantValue shows the constant input, and ConstantInput then
 * supplies the value that GetMapping stores.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TalraVan;
using TalraVan.DataContract;
using TalraVan.Models;

namespace TalroRio.ViewModel.Forms
{
    internal class ExternalFieldExportMapViewModel : NoParentBaseViewModel
    {
        private string _name;
        private bool _isTable;
        private bool _isRequired;
        private bool _isConstantInputVisible;
        private string _constantInput;

        /// <summary>
        /// The external field whose Table and TableField are copied into each mapping GetMapping
        /// builds; when it is null, GetMapping returns null.
        /// </summary>
        private readonly ExtSourceField _exField;
        private FormFieldInfo _selectedMappingField;
        public ExternalFieldExportMapViewModel(string name, bool isTable, ExtSourceField exField, List<FormFieldInfo> mappingFields = null, ExternalSourceMapping fieldMapping = null, bool isRequired = false)
        {
            Name = name;
            IsTable = isTable;
            IsRequired = isRequired;
            _exField = exField;
            // A null list becomes an empty collection, so the lookups below yield null instead of
            // throwing.
            MappingFields = new ObservableCollection<FormFieldInfo>(mappingFields ?? new List<FormFieldInfo>());
            if (fieldMapping != null)
            {
                // A saved mapping with FieldId 0 and a non-null ConstantValue is read as a
                // constant; if the list has no constant entry, the selection stays null but the
                // text is still restored.
                if (fieldMapping.FieldId == 0 && fieldMapping.ConstantValue != null)
                {
                    SelectedMappingField = MappingFields.FirstOrDefault(m => m.IsConstantValue);
                    ConstantInput = fieldMapping.ConstantValue;
                }
                else
                {
                    // Saved FieldId 7 with no matching entry falls back to the first entry whose
                    // FieldId is null, or to no selection if there is none.
                    var item = MappingFields.FirstOrDefault(m => m.FieldId == fieldMapping.FieldId);
                    if (item == null)
                    {
                        item = MappingFields.FirstOrDefault(m => m.FieldId == null);
                    }
                    SelectedMappingField = item;
                }
            }
            else
                SelectedMappingField = MappingFields.FirstOrDefault(m => m.FieldId == null);
        }
        public string Name
        {
            get => _name;
            set => ChangePropertyValue(ref _name, value);
        }
        public FormFieldInfo SelectedMappingField
        {
            get => _selectedMappingField;
            // The callback derives IsConstantInputVisible from the new selection: true only for an
            // entry flagged IsConstantValue, false for any other entry or for null.
            set => ChangePropertyValue(ref _selectedMappingField, value, () => IsConstantInputVisible = _selectedMappingField?.IsConstantValue ?? false);
        }

        public bool IsTable
        {
            get => _isTable;
            set => ChangePropertyValue(ref _isTable, value);
        }

        public bool IsRequired
        {
            get => _isRequired;
            set => ChangePropertyValue(ref _isRequired, value);
        }
        public bool IsConstantInputVisible
        {
            get => _isConstantInputVisible;
            set => ChangePropertyValue(ref _isConstantInputVisible, value);
        }

        public string ConstantInput
        {
            get => _constantInput;
            set => ChangePropertyValue(ref _constantInput, value);
        }
        public ObservableCollection<FormFieldInfo> MappingFields
        {
            get;
            private set;
        }

        public ExternalSourceMapping GetMapping()
        {
            if (_exField != null)
            {
                // A field id takes precedence over the constant flag, so an entry carrying both
                // produces a field mapping.
                if (SelectedMappingField?.FieldId != null)
                    return new ExternalSourceMapping
                    {
                        FieldId = SelectedMappingField.FieldId.Value,
                        Table = _exField.Table,
                        TableField = _exField.TableField
                    };
                if (SelectedMappingField?.IsConstantValue == true)
                    return new ExternalSourceMapping
                    {
                        ConstantValue = ConstantInput??"",
                        Table   = _exField.Table,
                        TableField = _exField.TableField
                    };
            }

            // Reached with no external field, no selection, or a selection with neither a field id
            // nor the constant flag.
            return null;
        }
        /// <summary>
        /// Immutable list option; ToString returns Name, so list controls that display the object
        /// show its name.
        /// </summary>
        public class FormFieldInfo
        {
            public string Name { get; private set; }
            public int? FieldId { get; private set; }
            public bool IsConstantValue { get; private set; }
            public FormFieldInfo(string name, int? fieldId = null, bool isConstantValue = false)
            {
                this.Name = name;
                this.FieldId = fieldId;
                this.IsConstantValue = isConstantValue;
            }

            public override string ToString()
            {
                return Name;
            }
        }

    }
}
