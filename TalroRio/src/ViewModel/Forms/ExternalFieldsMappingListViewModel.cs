/*
 * Builds the rows of a field-mapping grid, one row per form field, each offering the same list of
 * external source fields, with an empty first choice that means no mapping. The list model filters
 * and orders the form fields, looks up any saved mapping by field id, and hands both to a row
 * model. The row model turns the saved mapping into a selected index, and turns later index
 * changes back into a new mapping object exposed as CurrentMapping.
 */
using TalraVan.DataContract;
using TalraVan.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using TalraVan.Models.Import;

namespace TalroRio.ViewModel.Forms
{
    class ExternalFieldsMappingListViewModel : NoParentBaseViewModel
    {
        /// <summary>
        /// Every instance shares this lock, and EnableCollectionSynchronization uses it so Fields
        /// can be changed off the UI thread while it is bound.
        /// </summary>
        static readonly object _syncLock = new object();
        readonly ExtSourceField[] fields;

        public ExtSourceField[] SourceFields { get; }

        public ExternalFieldsMappingListViewModel(List<FieldMetaData> formFields,
            IEnumerable<ExtSourceField> sourceFields, ExternalSourceMapping[] mapping)
        {
            SourceFields = sourceFields.ToArray();

            Fields = new ObservableCollection<ExternalFieldMapViewModel>();
            BindingOperations.EnableCollectionSynchronization(Fields, _syncLock);

            // Index 0 is null and shows as an empty entry, so row indexes are one higher than
            // SourceFields indexes. Union also drops source fields that compare equal.
            fields = new ExtSourceField[] { null }.Union(SourceFields).ToArray();

            // First pass takes fields that are not tables and not children of a table. A field
            // whose ParentId matches no entry gets null from FirstOrDefault, fails the == false
            // test, and appears in neither pass.
            foreach (var f in formFields
                .Where(a => !a.IsTable && (!a.ParentId.HasValue || formFields?.FirstOrDefault(x => x.LocalId == a.ParentId)?.IsTable == false))
                .Where(a => a.FieldType != FieldTypeId.AddressBlock && a.FieldType != FieldTypeId.SharedLocation)
                .OrderBy(a => a.Index)
                .ThenBy(a => a.LocalId))
            {
                Fields.Add(new ExternalFieldMapViewModel(f.LocalId, f.Name, f.IsTable, fields, FindMapping(mapping, f.LocalId)));
            }

            // Second pass adds each table followed at once by its own children, so child rows sit
            // under their table. These children skip the address-block and shared-location filter.
            foreach (var table in formFields.Where(a => a.IsTable).OrderBy(a => a.Index).ThenBy(a => a.LocalId))
            {
                Fields.Add(new ExternalFieldMapViewModel(table.LocalId, table.Name, table.IsTable, fields, FindMapping(mapping, table.LocalId)));

                foreach (var f in formFields
                    .Where(a => a.ParentId == table.LocalId)
                    .OrderBy(a => a.Index)
                    .ThenBy(a => a.LocalId))
                    Fields.Add(new ExternalFieldMapViewModel(f.LocalId, f.Name, f.IsTable, fields, FindMapping(mapping, f.LocalId)));
            }
        }

        private ExternalSourceMapping FindMapping(ExternalSourceMapping[] mapping, int fieldId)
        {
            return mapping?.FirstOrDefault(m => m.FieldId == fieldId);
        }

        public ObservableCollection<ExternalFieldMapViewModel> Fields { get; }
    }

    class ExternalFieldMapViewModel : NoParentBaseViewModel
    {
        private string _name;
        private int _selectedIndex;
        private bool _isTable;
        private ExternalSourceMapping _currentMapping;
        private ExtSourceField[] _fields;

        public ExternalFieldMapViewModel(int id, string name, bool isTable,
            ExtSourceField[] fields,
            ExternalSourceMapping fieldMapping)
        {
            _fields = fields;
            Name = name;
            Id = id;
            MappingFields = new ObservableCollection<string>(fields.Select(m => m?.Description ?? ""));

            // Picks the first source entry whose Table and TableField both equal the saved ones.
            // The null entry at index 0 has null for both, so a saved mapping with both null
            // selects the empty choice.
            var found = -1;
            if (fieldMapping != null)
                found = _fields.Select((m, i) => new { m, i })
                               .FirstOrDefault(m => m.m?.Table == fieldMapping.Table &&
                                                    m.m?.TableField == fieldMapping.TableField)?.i ?? -1;
            // Id is set above because UpdateCurrentMapping copies it into the new mapping.
            // _selectedIndex starts at 0, so a found index of 0 makes the setter return early and
            // CurrentMapping stays null, which matches the empty choice.
            SelectedIndex = found < 0 ? -1 : found;
            IsTable = isTable;
        }

        public int Id { get; private set; }
        public string Name
        {
            get => _name;
            set => this.ChangePropertyValue(ref _name, value);
        }

        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex == value)
                    return;
                _selectedIndex = value;
                UpdateCurrentMapping(_selectedIndex);
                OnPropertyChanged(nameof(SelectedIndex));
            }
        }

        public bool IsTable
        {
            get => _isTable;
            set => this.ChangePropertyValue(ref _isTable, value);
        }

        public ObservableCollection<string> MappingFields { get; private set; }

        public ExternalSourceMapping CurrentMapping
        {
            get => _currentMapping;
            set => this.ChangePropertyValue(ref _currentMapping, value);
        }

        /// <summary>
        /// For example, picking index 2 builds a mapping with this row's Id and the Table and
        /// TableField of _fields[2]. Index 0 (the null entry) or -1 clears it. The index must be -1
        /// or fall within _fields, which MappingFields mirrors one to one.
        /// </summary>
        private void UpdateCurrentMapping(int index)
        {
            if (index < 0)
                CurrentMapping = null;
            else
            {
                var map = _fields[index];
                CurrentMapping = map == null ? null : new ExternalSourceMapping
                {
                    FieldId = Id,
                    Table = map.Table,
                    TableField = map.TableField
                };
            }
        }
    }
}
