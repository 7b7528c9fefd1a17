/*
 * Holds one row of the exception-rule list, and the constructor that is used decides which
 * commands the row has. The single-action constructor gives a row that opens the full filter list.
 * The four-action constructor gives an editor row with save, cancel, delete and change. The
 * two-action constructor gives a filter-value row with add and remove-all. Commands that the
 * chosen constructor does not set stay null. Each command passes the row itself to its callback,
 * so one handler can serve many rows. Changing FilterSelectedIndex, directly or through
 * ShowActiveFiltersOnly, raises OnExceptionFilterChanged so listeners can re-filter.
 */
using System;

namespace TalroRio.ViewModel
{
    internal class ADExceptionRuleModel : NoParentBaseViewModel
    {
        private bool _isEditMode;
        private bool _isNew;
        private string _editCaption;
        private bool _isTextFocused;
        private int _filterSelectedIndex;
        private bool _isRemoveAllEnable;

        /// <summary>
        /// Raised with null event args on every set of FilterSelectedIndex, including sets that do
        /// not change the value.
        /// </summary>
        public event EventHandler OnExceptionFilterChanged;

        /// <summary>
        /// Creates a row with all seven command properties left null, such as a plain header or
        /// data row.
        /// </summary>
        public ADExceptionRuleModel() { }

        public ADExceptionRuleModel(Action<ADExceptionRuleModel> showAllFiltersAction)
        {
            if (showAllFiltersAction == null) throw new ArgumentNullException(nameof(showAllFiltersAction));
            // The lambda captures this, so the callback gets the row that owns the command;
            // IsEnabled is set at construction, so the command is usable at once.
            ShowAllFiltersCommand = new Commands.Command(e => showAllFiltersAction(this)) { IsEnabled = true };
        }

        public ADExceptionRuleModel(
            Action<ADExceptionRuleModel> saveAction,
            Action<ADExceptionRuleModel> cancelAction,
            Action<ADExceptionRuleModel> deleteAction,
            Action<ADExceptionRuleModel> changeAction)
        {
            // All four arguments are checked before any command is built, so a null throws before
            // the row has any commands.
            if (saveAction == null) throw new ArgumentNullException(nameof(saveAction));
            if (cancelAction == null) throw new ArgumentNullException(nameof(cancelAction));
            if (deleteAction == null) throw new ArgumentNullException(nameof(deleteAction));
            if (changeAction == null) throw new ArgumentNullException(nameof(changeAction));

            SaveCommand = new Commands.Command(e => saveAction(this)) { IsEnabled = true };
            CancelCommand = new Commands.Command(e => cancelAction(this)) { IsEnabled = true };
            DeleteCommand = new Commands.Command(e => deleteAction(this)) { IsEnabled = true };
            ChangeCommand = new Commands.Command(e => changeAction(this)) { IsEnabled = true };
        }

        public ADExceptionRuleModel(
            Action<ADExceptionRuleModel> addFilterValueAction,
            Action<ADExceptionRuleModel> removeAllFilterValuesAction)
        {
            // Both actions are checked before either command is built; the other five command
            // properties stay null on this row.
            if (addFilterValueAction == null) throw new ArgumentNullException(nameof(addFilterValueAction));
            if (removeAllFilterValuesAction == null) throw new ArgumentNullException(nameof(removeAllFilterValuesAction));

            AddFilterValueCommand = new Commands.Command(e => addFilterValueAction(this)) { IsEnabled = true };
            RemoveAllFilterValuesCommand = new Commands.Command(e => removeAllFilterValuesAction(this)) { IsEnabled = true };
        }

        /// <summary>
        /// The header flags are plain auto-properties with no change notification, so they must be
        /// set before the row is bound.
        /// </summary>
        public bool IsHeader { get; set; }

        public bool IsAllExceptionsHeader { get; set; }

        public bool IsMoreHeader { get; set; }

        public string PropertyName { get; set; }

        public string Caption { get; set; }

        public bool IsEditMode
        {
            get => _isEditMode;
            set
            {
                // The setters below raise PropertyChanged on every assignment, even when the value
                // stays the same.
                if (_isEditMode != value) _isEditMode = value;
                OnPropertyChanged(nameof(IsEditMode));
            }
        }

        public bool IsNew
        {
            get => _isNew;
            set
            {
                if (_isNew != value) _isNew = value;
                OnPropertyChanged(nameof(IsNew));
            }
        }

        public string EditCaption
        {
            get => _editCaption;
            set
            {
                if (_editCaption != value) _editCaption = value;
                OnPropertyChanged(nameof(EditCaption));
            }
        }

        public bool IsTextFocused
        {
            get => _isTextFocused;
            set
            {
                if (_isTextFocused != value) _isTextFocused = value;
                OnPropertyChanged(nameof(IsTextFocused));
            }
        }

        public int FilterSelectedIndex
        {
            get => _filterSelectedIndex;
            set
            {
                if (_filterSelectedIndex != value) _filterSelectedIndex = value;
                OnPropertyChanged(nameof(FilterSelectedIndex));
                // Listeners are told after PropertyChanged, so a handler reading
                // FilterSelectedIndex sees the new value.
                OnExceptionFilterChanged?.Invoke(this, null);
            }
        }

        public bool IsRemoveAllEnable
        {
            get => _isRemoveAllEnable;
            set
            {
                if (_isRemoveAllEnable != value) _isRemoveAllEnable = value;
                OnPropertyChanged(nameof(IsRemoveAllEnable));
            }
        }

        /// <summary>
        /// Index 0 means active filters only. Setting false writes 1, and any index other than 0
        /// (for example 2) reads back as false. Setting goes through FilterSelectedIndex, so it
        /// also raises OnExceptionFilterChanged.
        /// </summary>
        public bool ShowActiveFiltersOnly
        {
            get => FilterSelectedIndex == 0;
            set => FilterSelectedIndex = value ? 0 : 1;
        }

        /// <summary>
        /// Plain auto-property with no change notification, so replacing the array does not update
        /// a bound view.
        /// </summary>
        public ADExceptionRuleModel[] MoreItems { get; set; }

        public Commands.Command AddFilterValueCommand { get; }

        public Commands.Command SaveCommand { get; }

        public Commands.Command CancelCommand { get; }

        public Commands.Command DeleteCommand { get; }

        public Commands.Command ChangeCommand { get; }

        public Commands.Command ShowAllFiltersCommand { get; }

        public Commands.Command RemoveAllFilterValuesCommand { get; }
    }
}
