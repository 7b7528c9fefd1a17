/*
 * Backs the employee-card settings dialog. The caller passes in the available forms, then calls
 * ApplySettings to restore a saved mapping, which selects the matching form and fills the field
 * mapping. Each time a form is chosen, the field-mapping list is rebuilt from that form's fields,
 * and the saved mapping is reused only when the form id matches the saved one. BuildSettings reads
 * the selection and mapping back into a new mapping object. Validate checks that object and
 * reports any problem in a message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TalroRio.View;
using TalroRio.ViewModel.Forms;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Resources;

namespace TalroRio.ViewModel
{
    internal class OneSHRMEmployeeCardSettingsViewModel : NoParentBaseViewModel, IValidatable
    {
        /// <summary>
        /// Saved settings from ApplySettings. The SelectedForm setter reads them on every change,
        /// so they must be assigned before the form is selected.
        /// </summary>
        private OneSHRMEmployeeCardMapping _settings = null;

        public OneSHRMEmployeeCardSettingsViewModel(
            IEnumerable<OneSHRMEmployeeCardForm> forms)
        {
            this.Forms = new ObservableCollection<OneSHRMEmployeeCardForm>(forms ?? Array.Empty<OneSHRMEmployeeCardForm>());
            this.FieldMapping = new ImportFieldMappingViewModel() { SkipFieldsOrder = true };
        }

        private ObservableCollection<OneSHRMEmployeeCardForm> _forms;
        public ObservableCollection<OneSHRMEmployeeCardForm> Forms
        {
            get => _forms;
            set => ChangePropertyValue(ref _forms, value);
        }

        private OneSHRMEmployeeCardForm _selectedForm;
        public OneSHRMEmployeeCardForm SelectedForm
        {
            get => _selectedForm;
            set
            {
                ChangePropertyValue(ref _selectedForm, value);
                // Any other form starts from an empty mapping rather than the saved one.
                var externalSourceMappings = _selectedForm?.Id == _settings?.FormId ? _settings?.Mapping : null;
                // The production-calendar field is never offered for mapping. With no form
                // selected, or a form without fields, an empty list clears the mapping.
                var fields = _selectedForm?.Fields?.Where(m => m.Code != "ProductionCalendar").ToList() ?? new List<FieldMetaData>();
                this.FieldMapping.SetFieldsMapping(fields, OneSFields.HRMEmployeeCard_Fields, externalSourceMappings);
            }
        }

        private ImportFieldMappingViewModel _fieldMapping;
        public ImportFieldMappingViewModel FieldMapping
        {
            get => _fieldMapping;
            set => ChangePropertyValue(ref _fieldMapping, value);
        }

        public void ApplySettings(OneSHRMEmployeeCardMapping settings)
        {
            _settings = settings;
            // If the saved form id is not found in Forms, nothing is selected.
            this.SelectedForm = settings?.FormId != null ? this.Forms.FirstOrDefault(m => m.Id == settings.FormId.Value) : null;
        }

        public OneSHRMEmployeeCardMapping BuildSettings()
        {
            return new OneSHRMEmployeeCardMapping
            {
                FormId = this.SelectedForm?.Id,
                Mapping = this.FieldMapping.GetMapping()
            };
        }

        public bool Validate()
        {
            var settings = BuildSettings();

            if (settings.FormId == null)
            {
                MessageBoxShower.ShowError(SyncText.EmployeeCardFormRequired);
                return false;
            }

            if (!this.FieldMapping.Validate())
                return false;

            // Rejects a mapping in which two entries target the same table and field, grouped by
            // the key Table.TableField.
            if (settings.Mapping.GroupBy(m => $"{m.Table}.{m.TableField}")
                .Any(m => m.Count() > 1))
            {
                MessageBoxShower.ShowError(SyncText.EmployeeCardMultipleMapping);
                return false;
            }

            return true;
        }
    }
}
