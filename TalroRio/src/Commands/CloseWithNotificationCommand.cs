using System;
using TalroRio.ViewModel;

namespace TalroRio.Commands
{
    /// <summary>
    /// CloseWindowCommand, который выпускает уведомление при закрытии диалога
    /// </summary>
    class CloseWithNotificationCommand : CloseWindowCommand
    {
        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="result">Результат, с которым закрывается диалог</param>
        public CloseWithNotificationCommand(bool result = false) : base(result)
        {
        }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="vm">Представление окна, которое нужно закрыть</param>
        /// <param name="getResult">Колбэк, получающий результат работы диалога</param>
        /// <param name="closeIfBad">Флаг, указывающий на следует ли закрывать окно при неудачном результате</param>
        public CloseWithNotificationCommand(ClosableViewModel vm, Func<bool> getResult, bool closeIfBad) : base(vm, getResult, closeIfBad)
        {
        }

        /// <summary>
        /// Событие закрытия диалога
        /// </summary>
        public event Action Closing;

        /// <inheritdoc />
        public override void Execute(object parameter)
        {
            // Closing is raised after base.Execute returns, on every call, so subscribers see the
            // state the base command left. If base.Execute throws, Closing is not raised.
            base.Execute(parameter);
            Closing?.Invoke();
        }
    }
}
