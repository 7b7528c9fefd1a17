using TalroRio.ViewModel.Forms;
using TalraVan.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace TalroRio.ViewModel
{
    /// <summary>
    /// Error-handling settings: who is added to approval on error, and which step the task returns
    /// to.
    /// </summary>
    class ErrorActionViewModel : NoParentBaseViewModel
    {
        /// <summary>
		/// Пользователь, добавляемый на согласование при ошибке.
		/// </summary>
        private PersonItem _selectedApprovalPerson;

        /// <summary>
        /// Выбранный шаг возврата.
        /// </summary>
        private StepNameItem _selectedReturnStepOnError;

        /// <summary>
		/// Создает экземпляр класса ErrorActionViewModel.
		/// </summary>
        public ErrorActionViewModel(IEnumerable<Person> persons, IEnumerable<string> stepNames, int? userId = -1, bool skipOtherStepsRerequestVisible = false)
        {
            // The person list is built before the selection below, which searches it.
            this.ApprovalPersons = ViewModelHelper.BuildPersonList(persons);
            // With the default userId of -1, the selection is whichever person has Id -1, or null
            // if none does. A null userId selects a person only if one has a null Id.
            this.SelectedApprovalPerson = ApprovalPersons.FirstOrDefault(m => m.Id == userId);

            // Step names are set before the default selection below, which reads them.
            this.StepNames = ViewModelHelper.GetStepNameList(stepNames);
            // Defaults to the first step. The selection is null only when there are no steps.
            this.SelectedReturnStepOnError = this.StepNames.Count > 0 
				? this.StepNames[0] : null;

            // This option is hidden unless the caller asks for it, or until
            // SetSkipOtherStepsRerequest is called.
            this.SkipOtherStepsRerequestVisible = skipOtherStepsRerequestVisible;
        }

        /// <summary>
        /// Список пользователей для согласования.
        /// </summary>
        public ObservableCollection<PersonItem> ApprovalPersons { get; private set; }

        /// <summary>
        /// Пользователь, добавляемый на согласование при ошибке.
        /// </summary>
        public PersonItem SelectedApprovalPerson
        {
            get
            {
                return _selectedApprovalPerson;
            }
            set
            {
                ChangePropertyValue(ref _selectedApprovalPerson, value);
            }
        }

        /// <summary>
        /// Выбирает пользователя для согласования при ошибке.
        /// </summary>
        /// <param name="person">Пользователь.</param>
        public void SelectErrorApprovalPerson(int? person)
        {
            // An Id not found in the list clears the selection to null instead of keeping the
            // previous person.
            SelectedApprovalPerson = ApprovalPersons.FirstOrDefault(m => m.Id == person);
        }

        /// <summary>
        /// Список шагов.
        /// </summary>
        public ObservableCollection<StepNameItem> StepNames { get; private set; }

        /// <summary>
        /// Шаг для возврата в случае ошибки.
        /// </summary>
        public StepNameItem SelectedReturnStepOnError
        {
            get
            {
                return _selectedReturnStepOnError;
            }
            set
            {
                ChangePropertyValue(ref _selectedReturnStepOnError, value);
            }
        }

        /// <summary>
        /// Задает шаг возврата.
        /// </summary>
        /// <param name="step">Шаг.</param>
        public void SelectReturnStep(int? step)
        {
            // As with persons, an unknown step Id clears the selection to null.
            SelectedReturnStepOnError = StepNames.FirstOrDefault(m => m.Id == step);
        }

        /// <summary>
        /// Пропустить последующие запросы согласования.
        /// </summary>
        private bool _skipOtherStepsRerequest;

        /// <summary>
        /// Пропускать последующие шаги при повторном запросе согласования.
        /// </summary>
        public bool SkipOtherStepsRerequest
        {
            get
            {
                return this._skipOtherStepsRerequest;
            }
            set
            {
                ChangePropertyValue(ref _skipOtherStepsRerequest, value);
            }
        }

        /// <summary>
        /// Флаг видимости опции пропуска последующих шагов при повторном запросе согласования.
        /// </summary>
        private bool _skipOtherStepsRerequestVisible;

        public bool SkipOtherStepsRerequestVisible
        {
            get { return this._skipOtherStepsRerequestVisible; }
            set
            {
                ChangePropertyValue(ref _skipOtherStepsRerequestVisible, value);
            }
        }

        /// <summary>
        /// Задает пропуск последующих шагов при повторном согласовании и показывает эту опцию.
        /// </summary>
        /// <param name="shouldSkip">True - пропускать.</param>
        public void SetSkipOtherStepsRerequest(bool shouldSkip)
        {
            this.SkipOtherStepsRerequest = shouldSkip;
            // Setting a value always makes the option visible, even when the value is false.
            this.SkipOtherStepsRerequestVisible = true;
        }


        /// <summary>
        /// Проверяет выбор персоны.
        /// </summary>
        public bool ValidateApprovalPerson()
        {
            // A selected person whose Id is null is treated the same as no selection.
            string message =
                !(SelectedApprovalPerson?.Id).HasValue
                ? TalraVan.Resources.SyncText.FieldInvalidPerson

                : null;
            if (message != null)
            {
                MessageBox.Show(message, TalraVan.Resources.SyncText.ErrorTitle, MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Проверяет выбор шага возврата в случае ошибки.
        /// </summary>
        /// <param name="minStep">Минимальный шаг.</param>
        /// <param name="isImport">True - import, иначе - не import.</param>
        public bool ValidateReturnStepOnError(int? minStep, bool isImport = false)
        {
            // The return step must exist and have an Id less than minStep. For example, with
            // minStep 3, step 2 passes and step 3 fails.
            var stepId = SelectedReturnStepOnError?.Id;
            // When minStep is null, the comparison is false, so any selected step passes.
            string message =
                !stepId.HasValue
                    ? TalraVan.Resources.SyncText.InvalidReturnStep
                    : stepId >= minStep
                        ? isImport ? TalraVan.Resources.SyncText.InvalidImportReturnStepShouldBeLess :
                            TalraVan.Resources.SyncText.InvalidExportReturnStepShouldBeLess
                        : null;
            
            if (message != null)
            {
                MessageBox.Show(message, TalraVan.Resources.SyncText.ErrorTitle, MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Короткое описание действия при ошибке.
        /// </summary>
        public string ActionDescription
        {
            get
            {
                // Empty unless both a person and a step are selected.
                return  this.SelectedApprovalPerson != null && this.SelectedReturnStepOnError != null
                    ? $"If error add {SelectedApprovalPerson?.Name} to the step {SelectedReturnStepOnError?.Name}"
                    : string.Empty;
            }
        }
    }
}
