using System;
using System.Windows.Input;

namespace TalroRio.Commands
{
    /// <summary>
    /// A command that relays its execution as the OnCommand event, with the owner as sender.
    /// </summary>
    internal class ClickCommand : ICommand
    {
        private readonly object _owner;

        public ClickCommand(object owner)
        {
            _owner = owner;
        }

        public event EventHandler OnCommand;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            OnCommand?.Invoke(_owner ?? parameter, EventArgs.Empty);
        }
    }
}
