/*
 * Keeps an editable list of custom field mapping rows, each pairing an external field id with a
 * field chosen from the form's field list. SetFields rebuilds the rows from saved mappings, and
 * GetMapping turns the rows back into an array. Validate first rejects partly filled rows. It then
 * checks uniqueness on one side, chosen by the export flag, and stops at the first problem with a
 * message box. Every change to Items raises change notification for HasItems.
 */
using TalroRio.Commands;
using TalraVan.DataContract;
using TalraVan.Models;
using TalraVan.Resources;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace TalroRio.ViewModel
{
    internal class CustomFieldsMappingViewModel : NoParentBaseViewModel
    {
        /// <summary>
        /// Chooses the uniqueness check in Validate: external field ids must be unique when true,
        /// mapped form fields when false.
        /// </summary>
        private readonly bool _isExport;
        /// <summary>
        /// Field list handed to each row built by SetFields or AddItem; SetFields replaces it
        /// before rebuilding the rows.
        /// </summary>
        private List<FieldMetaData> _formFields;
        public CustomFieldsMappingViewModel(List<FieldMetaData> formFields, bool isExport)
        {
            _formFields = formFields;
            _isExport = isExport;

            Items = new System.Collections.ObjectModel.ObservableCollection<CustomFieldMappingViewModel>();
            // Subscribed once here so HasItems bindings refresh on every add, remove and clear.
            Items.CollectionChanged += OnItemsChanged;

            AddCommand = new Command(e => AddItem()) { IsEnabled = true };
        }

        public System.Collections.ObjectModel.ObservableCollection<CustomFieldMappingViewModel> Items { get; }

        public bool HasItems => Items.Count > 0;

        public Command AddCommand { get; }

        public void SetFields(List<FieldMetaData> formFields, CustomFieldMapping[] mapping)
        {
            _formFields = formFields;
            // Clearing comes before the null check, so a null mapping leaves the list empty rather
            // than unchanged.
            Items.Clear();
            if (mapping == null)
                return;

            foreach (var m in mapping)
            {
                var item = new CustomFieldMappingViewModel(this, _formFields)
                {
                    ExternalFieldId = m.ExternalFieldId,
                };
                item.FieldSelector.SetFieldMapping(m.LorlerexFieldId);
                // An entry whose field id gives no mapped field in the new list is skipped
                // silently, so it disappears on the next GetMapping.
                if (!item.FieldSelector.GetMappedField().HasValue)
                    continue;

                Items.Add(item);
            }
        }

        public CustomFieldMapping[] GetMapping()
        {
            var result = new List<CustomFieldMapping>();
            foreach (var i in Items)
            {
                // Rows whose GetMapping returns null are left out, so the array can be shorter
                // than Items.
                var m = i.GetMapping();
                if (m != null)
                    result.Add(m);
            }
            return result.ToArray();
        }

        public bool Validate()
        {
            // Partly filled rows are reported before any duplicate check, and only the first one
            // found, so one call shows at most one message.
            var incomplete = Items.FirstOrDefault(m => m.IsFilledPartially);
            if (incomplete != null)
            {
                ShowValidationError(string.Format(SyncText.CustomFieldMappingIncomplete, "'" + incomplete.Identifier + "'"));
                return false;
            }

            return _isExport ? ValidateUniqueExternalFields() : ValidateUniqueLorlerexFields();
        }

        private bool ValidateUniqueExternalFields()
        {
            // Only rows with an identifier take part, and ids are compared after Trim with the
            // default case-sensitive string comparison. For example, "Code " and "Code" clash and
            // are reported as 'Code', while "code" and "Code" do not clash.
            var duplicateExternalFields = Items.Where(m => m.HasIdentifier)
                .GroupBy(m => m.ExternalFieldId.Trim())
                .FirstOrDefault(g => g.Count() > 1)?.Key;
            if (duplicateExternalFields == null)
                return true;

            ShowValidationError(string.Format(SyncText.CustomFieldMappingDuplicateExternalField, "'" + duplicateExternalFields + "'"));
            return false;
        }

        private bool ValidateUniqueLorlerexFields()
        {
            // Rows with no mapped field are excluded, so several empty rows never count as
            // duplicates. The first row of the first clashing group supplies the name for the
            // message.
            var conflictedFields = Items.Where(m => m.FieldSelector.GetMappedField().HasValue)
                .GroupBy(m => m.FieldSelector.GetMappedField())
                .FirstOrDefault(g => g.Count() > 1);
            var duplicateLorlerexField = (conflictedFields == null) ? null : conflictedFields.FirstOrDefault();
            if (duplicateLorlerexField == null)
                return true;

            // If that row has no SelectedField, the message shows empty quotes ''.
            ShowValidationError(string.Format(SyncText.CustomFieldMappingDuplicateLorlerexField, "'" + duplicateLorlerexField.FieldSelector.SelectedField?.Name + "'"));
            return false;
        }

        private void AddItem()
        {
            Items.Add(new CustomFieldMappingViewModel(this, _formFields));
        }

        internal void RemoveItem(CustomFieldMappingViewModel item)
        {
            // Removing an item that is not in the list changes nothing and raises no
            // CollectionChanged.
            Items.Remove(item);
        }

        private void OnItemsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(HasItems));
        }

        private static void ShowValidationError(string message)
        {
            // Modal and blocking until dismissed; Validate returns false only after the user
            // closes it.
            MessageBox.Show(message, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
