using System;
using System.Collections.Generic;
using TalroRio.Commands;

namespace TalroRio.ViewModel
{
    /// <summary>
    /// Элемент в списке контролов пересинхронизации пользователей
    /// так же может быть заголовком - чекбокс, обрабатывающий выбор юзеров текущей компании
    /// или выделять отображение пользователя, которого не нашли в уже синхронизирвоанном списке
    /// </summary>
    internal class ADExceptionUserModel : NoParentBaseViewModel
    {

        public event EventHandler OnCheckedChanged;
        public event EventHandler OnHeaderCheckboxClick;    // событие нажатия на чекбокс-заголовок

        public List<ADSyncUserModel> Items { get; private set; }

        /// <summary>
        /// Reading UsersHeaderCheckboxClick creates the command, so header clicks are relayed as
        /// OnHeaderCheckboxClick from construction on.
        /// </summary>
        public ADExceptionUserModel()
        {
            UsersHeaderCheckboxClick.OnCommand += UsersHeaderCheckboxClick_OnCommand;
            Items = new List<ADSyncUserModel>(1);
        }

        private void UsersHeaderCheckboxClick_OnCommand(object sender, EventArgs e)
        {
            // Sender is this row and the event arguments are null, so handlers must not read them.
            OnHeaderCheckboxClick?.Invoke(this, null);
        }

        #region public members
        private bool _isChecked;
        /// <summary>
        /// Raises OnCheckedChanged only when the value actually changes; assigning the same value
        /// raises nothing.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return this._isChecked;
            }
            set
            {
                if (SetChecked(value))
                    OnCheckedChanged?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Returns true only on a real change. Raises PropertyChanged but never OnCheckedChanged,
        /// so a row's check mark can be updated without running checked-change handlers.
        /// </summary>
        public bool SetChecked(bool value)
        {
            if (this._isChecked == value)
                return false;

            this._isChecked = value;
            OnPropertyChanged(nameof(IsChecked));
            return true;
        }

        public string Email { get; set; }
        public bool IsHeader { get; set; }  // true, если это строка-заголовок
        public string Caption { get; set; } // название отображается в заголовке, значение для пользователя - емэйл
        public string NoUsersFoundCaption { get; set; } // скоуп без юзеров

        private int _usersTotal;      // количество юзеров общее
        /// <summary>
        /// The counts are set from outside; this class does not derive them from Items or the
        /// header state.
        /// </summary>
        public int UsersTotal
        {
            get => _usersTotal;
            set => ChangePropertyValue(ref _usersTotal, value, null, nameof(UsersTotal));
        }

        private int _usersChecked; // количество юзеров с признаком синхронизации
        public int UsersChecked
        {
            get => _usersChecked;
            set => ChangePropertyValue(ref _usersChecked, value, null, nameof(UsersChecked));
        }

        private bool? _headerCheckboxState; // состояние заголовка (true - смешанное, false - всех, null - ничего)
        public bool? HeaderCheckboxState
        {
            get => _headerCheckboxState;
            set => ChangePropertyValue(ref _headerCheckboxState, value, null, nameof(HeaderCheckboxState));
        }

        private bool _isNoUsersShow;  // признак, что для этого скопа не было найдено ни одного юзера из AD
        public bool IsNoUsersShow
        {
            get => _isNoUsersShow;
            set => ChangePropertyValue(ref _isNoUsersShow, value, null, nameof(IsNoUsersShow));
        }
        #endregion public members

        #region public commands

        /// <summary>
        /// Both commands are created on first read and reused; the header command gets null, the
        /// remove command gets this row.
        /// </summary>
        private ClickCommand _usersHeaderCheckboxClick;
        public ClickCommand UsersHeaderCheckboxClick
        {
            get => _usersHeaderCheckboxClick ?? (_usersHeaderCheckboxClick = new ClickCommand(null));
        }

        private ClickCommand _removeFromExceptionCommand;
        public ClickCommand RemoveFromExceptionCommand
        {
            get => _removeFromExceptionCommand ??
                   (_removeFromExceptionCommand = new ClickCommand(this));
        }

        #endregion public commands
    }
}
