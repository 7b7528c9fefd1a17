/*
 * View model for a wizard that maps an SQL query onto one table field of a form. Setting
 * SelectedForm looks up a stored mapping for that form in the shared SyncItemsContainerHolder. If
 * one is found, its field, query and connection are restored; otherwise a fresh connection view
 * model is built and the form's first table field is selected. The save and delete commands are
 * created on first use and receive this view model, and validation reports errors only once
 * ShouldValidate is set.
 */
using System.Linq;
using TalroRio.Commands;
using TalroRio.Models;
using TalraVan.Models;

namespace TalroRio.ViewModel
{
    internal class SqlToTableWizardViewModel : PreviewViewModel
    {
        private SaveSqlAutoFillingSettingsCommand _saveSettings;
        private DeleteSqlAutoFillingSettingsCommand _deleteSettings;

        private FieldMetaData _selectedField;
        private Form _selectedForm;
        private bool _shouldValidate;
        private bool _isDeleteCommandEnabled;

        /// <summary>
        /// This goes through the SelectedForm setter, so settings load at once. A null form makes
        /// the setter return early, because the field is already null, so nothing loads.
        /// </summary>
        public SqlToTableWizardViewModel(Form form)
        {
            SelectedForm = form;
        }

        public bool ShouldValidate
        {
            get => _shouldValidate;
            set => ChangePropertyValue(ref _shouldValidate, value, null, nameof(ShouldValidate));
        }

        public string Name => SelectedForm.Name;

        public Form SelectedForm
        {
            get => _selectedForm;
            set
            {
                // Re-selecting the same form skips the reload, which keeps any query or connection
                // edits already made.
                if (_selectedForm == value) return;
                _selectedForm = value;
                // Settings are reloaded before the notifications, so listeners see the new form's
                // field and connection together.
                UpdateSettings();
                OnPropertyChanged(nameof(SelectedForm));
                OnPropertyChanged(nameof(Fields));
            }
        }

        public bool IsDeleteCommandEnabled
        {
            get => _isDeleteCommandEnabled;
            set => ChangePropertyValue(ref _isDeleteCommandEnabled, value, null, nameof(IsDeleteCommandEnabled));
        }

        public FieldMetaData SelectedField
        {
            get => _selectedField;
            set => ChangePropertyValue(ref _selectedField, value, null, nameof(SelectedField));
        }

        public SaveSqlAutoFillingSettingsCommand SaveSettings => _saveSettings ??
                                                                 (_saveSettings =
                                                                     new SaveSqlAutoFillingSettingsCommand(this));

        public DeleteSqlAutoFillingSettingsCommand DeleteSettings => _deleteSettings ??
                                                                     (_deleteSettings =
                                                                         new DeleteSqlAutoFillingSettingsCommand(
                                                                             this));

        /// <summary>
        /// Holds only the fields flagged IsTable. It is null when there is no form or no field
        /// list, and it is rebuilt as a new list on every read.
        /// </summary>
        public System.Collections.Generic.List<FieldMetaData> Fields =>
            SelectedForm?.Fields?.Where(f => f.IsTable).ToList();

        /// <summary>
        /// The query text is not checked here, only the form, the field and the connection string.
        /// </summary>
        public bool IsConfigurationValid => SelectedForm != null && SelectedField != null &&
                                            ConnectionString != null;

        private void UpdateSettings()
        {
            var mapping =
                SyncItemsContainerHolder.Instance.SqlToTableMappings.FirstOrDefault(
                    m => m.FormId == SelectedForm.Id);
            // With no stored mapping, the connection starts empty and the first table field is
            // picked by default.
            if (mapping == null)
            {
                ConnectionViewModel = new ConnectionWizardViewModel(null, false, true);
                SelectedField = Fields != null && Fields.Any() ? Fields[0] : null;
            }
            else
            {
                // This becomes null if the stored field id no longer matches any table field of
                // the form.
                SelectedField = Fields?.FirstOrDefault(f => f.LocalId == mapping.FieldId);
                Query = mapping.SqlQuery;
                ConnectionViewModel = new ConnectionWizardViewModel(mapping.ConnectionString,
                    SelectedForm.ConnectionStatus, true);
            }
        }

        protected override string Validate(string properyName)
        {
            // Until ShouldValidate is set, every property reports no error.
            if (!ShouldValidate) return string.Empty;
            var baseErrors = base.Validate(properyName);

            switch (properyName)
            {
                case nameof(SelectedForm):
                    if (SelectedForm == null) return Error;
                    break;
                case nameof(SelectedField):
                    if (SelectedField == null) return Error;
                    break;
                default:
                    // For properties other than the form and field, only the base validation
                    // result is returned.
                    return baseErrors;
            }
            return baseErrors;
        }
    }
}
