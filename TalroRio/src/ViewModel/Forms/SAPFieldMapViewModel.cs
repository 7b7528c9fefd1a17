/*
 * Holds one form field's mapping to an SAP field. MappingFields shows each SAP field's
 * description, and the selected index is what CurrentMapping is rebuilt from. The constructor
 * preselects the first SAP field whose Table and TableField equal the given mapping. Each later
 * change of SelectedIndex replaces CurrentMapping with a new ExternalSourceMapping carrying this
 * view model's Id, or with null.
 */
using Connector.Interfaces;
using TalraVan.DataContract;
using System.Linq;

using System.Collections.ObjectModel;

namespace TalroRio.ViewModel.Forms
{
    internal class SAPFieldMapViewModel : NoParentBaseViewModel
    {
        string _name;
        int _selectedIndex = -1;
        bool _isTable;
        ExternalSourceMapping _currentMapping;
        private SAPField[] _sapFields;

        public SAPFieldMapViewModel(int id, string name, bool isTable, SAPField[] sapFields, ExternalSourceMapping fieldMapping)
        {
            _sapFields = sapFields;
            Name = name;
            Id = id;
            // Null entries show as empty strings so that list positions stay aligned with the
            // indexes of _sapFields.
            MappingFields = new ObservableCollection<string>(sapFields.Select(m => m?.Description ?? ""));
            var currentIndex = -1;
            if (fieldMapping != null)
                currentIndex = _sapFields.Select((m, i) => new { m, i }).FirstOrDefault(m => m.m?.Table == fieldMapping.Table && m.m?.TableField == fieldMapping.TableField)?.i ?? -1;
            // SelectedIndex starts at -1, so the setter runs for every start except -1; with no
            // match and no earlier value, CurrentMapping stays null anyway.
            SelectedIndex = currentIndex < 0 ? -1 : currentIndex;
            IsTable = isTable;
        }
        public int Id { get; private set; }
        public string Name
        {
            get { return _name; }
            set { this.ChangePropertyValue(ref _name, value); }
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                // An unchanged value returns early, so no mapping is rebuilt and no change is
                // announced.
                if (_selectedIndex == value)
                    return;

                _selectedIndex = value;

                UpdateCurrentMapping(_selectedIndex);
                OnPropertyChanged(nameof(SelectedIndex));
            }
        }

        public bool IsTable
        {
            get { return _isTable; }
            set { this.ChangePropertyValue(ref _isTable, value); }
        }

        public ObservableCollection<string> MappingFields { get; private set; }

        public ExternalSourceMapping CurrentMapping
        {
            get { return _currentMapping; }
            set { this.ChangePropertyValue(ref _currentMapping, value); }
        }

        private void UpdateCurrentMapping(int index)
        {
            if (index < 0)
                CurrentMapping = null;
            else
            {
                // Only negative indexes are handled above, so callers must keep the index below
                // the field count; a larger index throws IndexOutOfRangeException.
                var field = _sapFields[index];
                // A null SAP entry clears the mapping, the same as an index of -1.
                CurrentMapping = field == null ? null : new ExternalSourceMapping { FieldId = this.Id, Table = field.Table, TableField = field.TableField };
            }
        }
    }
}
