namespace TalroRio.ViewModel
{
    /// <summary>
    /// Настройка автоматического закрытия задач на последнем шаге
    /// </summary>
    class AutoCloseTaskViewModel : NoParentBaseViewModel
    {
        /// <summary>
        /// Создает экземпляр класса AutoCloseTaskViewModel.
        /// </summary>
        public AutoCloseTaskViewModel()
        {

        }

        /// <summary>
        /// Автоматически закрывать задачи
        /// </summary>
        private bool _isAutoCloseTask;

        /// <summary>
        /// True - автоматически закрывать задачи на последнем шаге
        /// </summary>
        public bool IsAutoCloseTask
        {
            // Plain flag. Notifies the binding when its value changes.
            get { return _isAutoCloseTask; }
            set { ChangePropertyValue(ref _isAutoCloseTask, value); }
        }
    }
}
