/*
 * Command that keeps the LogViewModel it is constructed with and reports itself executable for any
 * parameter.
 */
using System;
using System.Windows.Input;
using TalroRio.ViewModel;

namespace TalroRio.Commands
{
    internal class CreateTaskCommand : ICommand
    {
        private readonly LogViewModel _vm;

        public CreateTaskCommand(LogViewModel vm)
        {
            _vm = vm;
        }

        /// <summary>
        /// Returns true for every parameter, so bound controls stay enabled.
        /// </summary>
        public bool CanExecute(object parameter) => true;

        public event EventHandler CanExecuteChanged;

        public async void Execute(object parameter)
        {
        }
    }
}
