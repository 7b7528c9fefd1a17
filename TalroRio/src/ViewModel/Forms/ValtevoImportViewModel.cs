/*
 * Edits a folder-based document import for a form: chosen folders collect in AddedPaths, and
 * ListViewModel maps form fields to Valtevo field names. Save writes the paths into the form model
 * and merges AddedMappings into this form's mapping held by SyncItemsContainerHolder. It sends
 * both to the service and refills the container from the reply. DataUpdated keeps the mapping list
 * in step with the form's current fields. RunNow toggles the form's AutoSync through the service,
 * and Delete clears the import settings after the user confirms.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using TalroRio.Commands;
using TalroRio.Models;
using TalroRio.View.Misc;
using TalraVan.Models;
using TalraVan.Resources;
using Microsoft.Win32;
using System.Windows;

namespace TalroRio.ViewModel.Forms
{
    [Description("pack://application:,,,/Images/valtevo.png", "Valtevo Docs", true)]
    class ValtevoImportViewModel : BaseImportExportViewModel
    {
        private ICommand _openFolderCommand;
        private ICommand _removePathCommand;
        /// <summary>
        /// Path selected in the list of added folders; setting it refreshes whether
        /// OpenFolderCommand can run.
        /// </summary>
        private string _selectedAddedPath;

        /// <summary>
        /// Folder last returned by the chooser.
        /// </summary>
        private string _selectedPath;

        private ICommand _addPathCommand;
        private ChooseFolderCommand _chooseFolderCommand;
        /// <summary>
        /// Form model taken at construction and refreshed in DataUpdated; CanRunNow, RunNow and
        /// Save all work on it.
        /// </summary>
        private TalraVan.Models.Form _model;

        public ValtevoImportViewModel(FormViewModel parent, string name) : base(parent, name)
        {
            // The leading empty entry lets a field stay unmapped, and Union also drops duplicate
            // display names.
            ListViewModel = new FieldsMappingListViewModel(parent.Model.Fields,
                new[] {""}.Union(ValtevoFields.Fields.Select(x => x.DisplayName)),
                parent.Model.Id.GetValueOrDefault(),
                this);

            // The chooser's event sets SelectedPath, which in turn adds the path.
            ChooseFolderCommand.FolderChoosen += OnFolderChoosen;


            // The model's paths are copied, or the list starts empty when there are none, so edits
            // stay local until Save.
            AddedPaths = new ObservableCollection<string>(parent.Model.Paths ?? new List<string>());
            AddedMappings = new List<Mapping>();

            _model = parent.Model;
        }

        public ValtevoImportViewModel(FormViewModel parent)
            : this(parent, "Valtevo Docs Import")
        {
        }

        public ObservableCollection<string> AddedPaths { get; }
        public List<Mapping> AddedMappings { get; }

        public ChooseFolderCommand ChooseFolderCommand => _chooseFolderCommand ?? 
            (_chooseFolderCommand = new ChooseFolderCommand());

        public ICommand AddPathCommand => _addPathCommand ?? (_addPathCommand = new AddPathCommand(this));
        public ICommand OpenFolderCommand => _openFolderCommand ?? (_openFolderCommand = new RunProcessWithCheckCommand());
        public ICommand RemovePathCommand => _removePathCommand ?? (_removePathCommand = new RemovePathCommand(this));


        private void OnFolderChoosen(string path)
        {
            SelectedPath = path;
        }

        public override void DataUpdated()
        {
            if (ListViewModel == null)
                return;

            _model = Parent.Model;

            var currentFields = _model.Fields.Select(ff => ff.LocalId);
            // ToList takes a copy so rows can be removed without changing the collection being
            // enumerated.
            var fieldstoremove = ListViewModel.Fields.Where(f => !currentFields.Contains(f.Id)).ToList();
            foreach (var fld in fieldstoremove)
                ListViewModel.Fields.Remove(fld);

            // For example, form fields 1 and 2 against list rows 2 and 3: row 3 was removed above,
            // field 1 is added, and row 2 takes field 2's current name.
            foreach (var fld in _model.Fields)
            {
                if (ListViewModel.Fields.All(fl => fl.Id != fld.LocalId))
                    ListViewModel.AddNew(fld);
                else
                    ListViewModel.Fields.First(fl => fl.Id == fld.LocalId).Name = fld.Name;
            }
        }

        public string SelectedPath
        {
            get { return _selectedPath; }
            set
            {
                // In the callback, the add command's can-execute is refreshed and a non-blank path
                // is added at once, so choosing a folder needs no separate click.
                ChangePropertyValue(ref _selectedPath, value, () =>
                {
                    ((AddPathCommand)AddPathCommand).RaiseCanExecute();
                    if (!string.IsNullOrWhiteSpace(_selectedPath))
                        AddPathCommand.Execute(this); 
                });
            }
        }

        public string SelectedAddedPath
        {
            get { return _selectedAddedPath; }
            set { ChangePropertyValue(ref _selectedAddedPath, value, () => ((RunProcessWithCheckCommand)OpenFolderCommand).RaiseCanExecute()); }
        }

        public override bool CanRunNow(object param = null)
        {
            // Only paths already stored on the model count; unsaved AddedPaths do not enable a
            // run.
            return _model?.Paths != null && _model.Paths.Any();
        }

        public override async void RunNow(object param = null)
        {
            var form = _model;
            if (form == null)
                return;

            // Each run flips AutoSync, so repeated runs switch syncing on and off.
            form.AutoSync = !form.AutoSync;

            SyncItemsContainerHolder.Instance.Fill(await AsyncServiceClient.ChangeFormSyncSettings(form));
        }

        public override string RunNowText => "Import";

        public override async void Save()
        {
            // A form without an id has nothing to attach paths or a mapping to, so nothing is
            // saved.
            if (!_model.Id.HasValue)
                return;

            if (_model.Paths == null)
                _model.Paths = new List<string>();

            // Stored paths are replaced, not merged.
            _model.Paths.Clear();
            _model.Paths.AddRange(AddedPaths);

            _model.AutoSync = true;

            // ToDictionary needs the stored field ids of this form to be unique.
            var current = SyncItemsContainerHolder.Instance.Mapping[_model.Id.Value]
                .ToDictionary(x => x.FieldId, x => x.TagName);

            // Stored entries for fields no longer on the form are dropped.
            var keysToRemove = current.Select(c => c.Key).Where(c => _model.Fields.All(f => f.LocalId != c)).ToArray();
            foreach (var k in keysToRemove)
                current.Remove(k);

            // Added mappings override stored ones, but only for fields still on the form. For
            // example, stored {3:A} with added {3:B, 9:C} and form field 3 only gives {3:B}.
            foreach (var mapping in AddedMappings.Where(am => _model.Fields.Any(f => f.LocalId == am.FieldId)))
                current[mapping.FieldId] = mapping.TagName;

            // Blank tag names are left out, which is how a field becomes unmapped; the entries are
            // ordered by field id.
            List<Mapping> newMapping = current
                .Where(x => !string.IsNullOrWhiteSpace(x.Value))
                .OrderBy(x => x.Key)
                .Select(x => new Mapping
                {
                    FieldId = x.Key,
                    TagName = x.Value
                }).ToList();

            var container = SyncItemsContainerHolder.Instance;
            var syncItems = await AsyncServiceClient.ChangeMapping(
                _model.Id.Value,
                _model.AutoSync,
                _model.Paths,
                newMapping);

            container.Fill(syncItems);

            // Only one Valtevo-type import is kept per form, XML imports included, since
            // XmlImportViewModel derives from this class.
            if (Parent.Imports.Any(i => i is ValtevoImportViewModel)) return;

            Parent.Imports.Add(this);
        }

        public FieldsMappingListViewModel ListViewModel { get; }

        public override bool CanDelete()
        {
            // Only saved imports can be deleted, and only by managers.
            return !IsNew && Parent.Model.IsManager;
        }

        public override async void Delete()
        {
            // The dialog defaults to No, and nothing is cleared when the form has no id.
            if (MessageBox.Show(SyncText.ImportDeleteConfirmation, "Question", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
                if (Parent.Model.Id != null)
                    await AsyncServiceClient.ClearValtevoImportSettings(Parent.Model.Id.Value);
        }
    }
}
