using TalroRio.Commands;
using TalraVan.DataContract;
using TalraVan.Models;

namespace TalroRio.ViewModel
{
    /// <summary>
    /// Модель источника данных
    /// </summary>
    abstract class DataSourceItemViewModel : InfoViewModel
    {
        /// <summary>
        /// Backing fields for the bindable properties below; each setter notifies the binding on
        /// change.
        /// </summary>
        private bool _isDeleteCommandVisible;
        private string _firstLineDescription;
        private string _secondLineDescription;
        private bool _isPermissionDenied;

        /// <summary>
        /// Модель списка источников данных
        /// </summary>
        protected DataSourceListViewModel ParentDataSourceList { get; private set; }

        /// <summary>
        /// Идентификатор источника данных
        /// </summary>
        public string Id { get; protected set; }

        /// <summary>
        /// Создает экземпляр класса DataSourceItemViewModel.
        /// </summary>
        /// <param name="parent">Модель списка источников данных.</param>
        /// <param name="name">Имя модели.</param>
        public DataSourceItemViewModel(DataSourceListViewModel parent, string name)
            : base(name)
        {
            // Kept so derived items can reach the list they belong to.
            ParentDataSourceList = parent;
        }

        /// <summary>
        /// Обновляет данные источника данных.
        /// </summary>
        public virtual void UpdateDataSource(object configDataSource)
        {
        }

        /// <summary>
        /// Обновляет права пользователя.
        /// </summary>
        public virtual void UpdatedUserRights(UserInfo user)
        { }

        /// <summary>
        /// Команда сохранения данных источника.
        /// </summary>
        public Command SaveCommand { get; set; }

        /// <summary>
        /// Показывать ли кнопку удаления
        /// </summary>
        public bool IsDeleteCommandVisible
{
            // Controls only the visibility of the button, not whether DeleteCommand can run.
            get
            {
                return _isDeleteCommandVisible;
            }
            set
            {
                ChangePropertyValue(ref _isDeleteCommandVisible, value);
            }
        }

        /// <summary>
        /// Команда удаления источника данных.
        /// </summary>
        public Command DeleteCommand { get; set; }

        /// <summary>
        /// Команда смены источника данных.
        /// </summary>
        public Command ChangeDataSourceCommand { get; set; }

        /// <summary>
        /// Заголовок который показывается жирным шрифтом в первой строке
        /// </summary>
        public virtual string FirstLineTitle => null;

        /// <summary>
        /// Описание которое показывается в первой строке после заголовка
        /// </summary>
        public string FirstLineDescription
         {
            get
            {
                return _firstLineDescription;
            }
            set
            {
                ChangePropertyValue(ref _firstLineDescription, value);
            }
        }

        /// <summary>
        /// Заголовок который показывается жирным шрифтом во второй строке
        /// </summary>
        public virtual string SecondLineTitle => null;

        /// <summary>
        /// Описание которое показывается во второй строке после заголовка
        /// </summary>
        public string SecondLineDescription
        {
            get
            {
                return _secondLineDescription;
            }
            set
            {
                ChangePropertyValue(ref _secondLineDescription, value);
            }
        }

        /// <summary>
        /// True if user have no permission access to the connection string
        /// </summary>
        public bool IsPermissionDenied
        {
            // Set from outside. The base class never derives it from the user's rights.
            get
            {
                return _isPermissionDenied;
            }
            set
            {
                ChangePropertyValue(ref _isPermissionDenied, value);
            }
        }
    }
}
