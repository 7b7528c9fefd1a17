/*
 * Base for commands whose availability is IsEnabled and not IsExecuting, raising CanExecuteChanged
 * only when that combined value actually flips. Subclasses implement Execute and toggle
 * IsExecuting around their work, and calls through ICommand are refused while the command is
 * unavailable.
 */
using System;
using System.Windows;
using System.Windows.Input;
using TalraVan.Logging;
using TalraVan.Resources;

namespace TalroRio.Commands
{
    public abstract class MvvmCommand : ICommand
    {
        public abstract void Execute(object parameter);

        private bool _isExecuting;

        protected bool IsExecuting
        {
            get => _isExecuting;
            set
            {
                if (_isExecuting == value)
                    return;
                // The old availability is captured before the field changes so
                // RaiseCanExecuteChangedIfNeeded can compare them; for example, setting
                // IsExecuting true while IsEnabled is false leaves availability false and raises
                // nothing.
                bool canExecute = CanExecute;
                _isExecuting = value;
                RaiseCanExecuteChangedIfNeeded(canExecute);
            }
        }

        /// <summary>
        /// _isEnabled starts false, so a new command stays unavailable until a subclass or caller
        /// sets IsEnabled.
        /// </summary>
        private bool _isEnabled;

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled == value)
                    return;
                bool canExecute = CanExecute;
                _isEnabled = value;
                RaiseCanExecuteChangedIfNeeded(canExecute);
            }
        }

        private bool CanExecute => IsEnabled && !IsExecuting;

        private event EventHandler CanExecuteChanged;

        event EventHandler ICommand.CanExecuteChanged
        {
            add => CanExecuteChanged += value;
            remove => CanExecuteChanged -= value;
        }

        bool ICommand.CanExecute(object parameter) => CanExecute;

        /// <summary>
        /// Calls through ICommand while unavailable throw InvalidOperationException instead of
        /// running.
        /// </summary>
        void ICommand.Execute(object parameter)
        {
            if (!CanExecute)
                throw new InvalidOperationException("Execution of this command is not allowed");
            Execute(parameter);
        }

        private void RaiseCanExecuteChangedIfNeeded(bool oldCanExecute)
        {
            if (CanExecute != oldCanExecute)
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        protected static void ShowAndLogException(Exception e)
        {
            MessageBox.Show(e.Message, SyncText.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Hand,
                MessageBoxResult.OK);
            Logger.Error(e);
        }
    }
}
